/*
 * Query record asking for a project's code activity view, with one long cursor per Guid key.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;

namespace Codon.Application.Delivery;

public sealed record GetProjectCodeActivityQuery(
    ProjectId ProjectId,
    IReadOnlyDictionary<Guid, long> Cursors) : IQuery<ProjectCodeActivityView>;
