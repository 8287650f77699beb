/*
 * Represents a request to move one work item to a new status, identified by its id, yielding no
 * result value.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed record ChangeWorkItemStatusCommand(WorkItemId WorkItemId, WorkItemStatus Status) : ICommand<Unit>;
