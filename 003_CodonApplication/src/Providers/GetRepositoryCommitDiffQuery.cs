/*
 * Requests a commit diff for a project at an optional reference; the path defaults to null.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Providers;
using Codon.Domain.Common;

namespace Codon.Application.Providers;

public sealed record GetRepositoryCommitDiffQuery(
    ProjectId ProjectId,
    string? Reference,
    string? Path = null) : IQuery<GitCodeResult<GitCommitDiff>>;
