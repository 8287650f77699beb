/*
 * Declares the command to retire one worker node by its id; it returns Unit, carrying no result.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed record RetireWorkerCommand(WorkerNodeId NodeId) : ICommand<Unit>;
