using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>A job found by a search, with its work item's title.</summary>
public sealed record JobSearchMatch(Job Job, string WorkItemTitle);
