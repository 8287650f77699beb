/*
 * Declares the command to turn draining on or off for one worker node by its id; it returns Unit.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed record SetWorkerDrainCommand(WorkerNodeId NodeId, bool Draining) : ICommand<Unit>;
