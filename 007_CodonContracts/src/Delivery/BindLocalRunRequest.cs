using System;

namespace Codon.Contracts.Delivery;

/// <summary>
/// Request to bind a local run to a project and milestone.
/// </summary>
/// <param name="Token">The authentication token for binding.</param>
/// <param name="ProjectId">The unique identifier of the project.</param>
/// <param name="MilestoneId">The unique identifier of the milestone.</param>
/// <param name="CheckoutPath">The local filesystem path for project checkout.</param>
public sealed record BindLocalRunRequest(string Token, string ProjectId, Guid MilestoneId, string CheckoutPath);
