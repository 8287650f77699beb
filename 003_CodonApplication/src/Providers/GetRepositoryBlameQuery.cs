/*
 * Names a project, optional reference, file path and optional line range; answered with a blame
 * listing.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Providers;
using Codon.Domain.Common;

namespace Codon.Application.Providers;

public sealed record GetRepositoryBlameQuery(
    ProjectId ProjectId,
    string? Reference,
    string Path,
    int? StartLine,
    int? EndLine) : IQuery<GitCodeResult<GitBlameListing>>;
