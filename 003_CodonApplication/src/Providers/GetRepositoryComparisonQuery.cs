/*
 * Requests a comparison between two required references in a project, with an optional path
 * defaulting to null.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Providers;
using Codon.Domain.Common;

namespace Codon.Application.Providers;

public sealed record GetRepositoryComparisonQuery(
    ProjectId ProjectId,
    string FromReference,
    string ToReference,
    string? Path = null) : IQuery<GitCodeResult<GitRefComparison>>;
