using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;

namespace Codon.Application.Planning;

/// <summary>Replaces what a milestone is blocked by.</summary>
public sealed record SetMilestoneBlockersCommand(MilestoneId MilestoneId, IReadOnlyList<MilestoneId> BlockedBy)
    : ICommand<Unit>;
