#nullable enable

using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Providers;
using Codon.Domain.Common;

namespace Codon.Application.Providers;

/// <summary>Search files of the project's repository at a branch, tag, or commit.</summary>
public sealed record GetRepositorySearchQuery(
    ProjectId ProjectId,
    string? Reference,
    string? Query) : IQuery<GitCodeResult<GitSearchListing>>;
