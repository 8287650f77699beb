#nullable enable

using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Providers;
using Codon.Domain.Common;

namespace Codon.Application.Providers;

/// <summary>Read a paginated listing beneath an optional path at a branch, tag, or commit.</summary>
public sealed record GetRepositoryTreeQuery(
    ProjectId ProjectId,
    string? Reference,
    string? Path,
    int Offset,
    int Limit) : IQuery<GitCodeResult<GitTreeListing>>;
