using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;

namespace Codon.Application.Planning;

/// <summary>Deletes a milestone.</summary>
public sealed record DeleteMilestoneCommand(MilestoneId MilestoneId) : ICommand<Unit>;
