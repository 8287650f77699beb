using System;
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;

namespace Codon.Application.Delivery;

/// <summary>
/// Bind-on-clone: a brand-new PC's first invocation for this user+(project, milestone) creates the run+job
/// (external=local, no repo setup job). Returns the run id for the claim path.
/// </summary>
public sealed record BindLocalRunCommand(
    string UserExternalId, ProjectId ProjectId, MilestoneId MilestoneId, string CheckoutPath)
    : ICommand<Guid>;
