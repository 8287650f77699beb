/*
 * Query requesting the reasons behind the commits for a line range of a file at a reference.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;

namespace Codon.Application.Delivery;

public sealed record GetCommitReasonsQuery(ProjectId ProjectId, string Reference, string Path, int StartLine, int EndLine) : IQuery<CommitReasonQueryResult>;
