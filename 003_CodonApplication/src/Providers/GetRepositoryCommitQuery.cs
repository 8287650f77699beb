/*
 * Requests commit detail for a project at a required, non-nullable reference string.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Providers;
using Codon.Domain.Common;

namespace Codon.Application.Providers;

public sealed record GetRepositoryCommitQuery(
    ProjectId ProjectId,
    string Reference) : IQuery<GitCodeResult<GitCommitDetail>>;
