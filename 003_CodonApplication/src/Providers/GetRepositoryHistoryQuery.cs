/*
 * Requests a project's history listing at an optional reference and path, with integer offset and
 * limit.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Providers;
using Codon.Domain.Common;

namespace Codon.Application.Providers;

public sealed record GetRepositoryHistoryQuery(
    ProjectId ProjectId,
    string? Reference,
    string? Path,
    int Offset,
    int Limit) : IQuery<GitCodeResult<GitHistoryListing>>;
