/*
 * Asks to start development of one project milestone, returning a Guid.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;

namespace Codon.Application.Delivery;

public sealed record StartMilestoneDevelopmentCommand(ProjectId ProjectId, MilestoneId MilestoneId) : ICommand<Guid>;
