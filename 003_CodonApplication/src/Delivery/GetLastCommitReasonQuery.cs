using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;

namespace Codon.Application.Delivery;

/// <summary>The most recently recorded reason for a file, at any line.</summary>
public sealed record GetLastCommitReasonQuery(ProjectId ProjectId, string Reference, string Path) : IQuery<CommitReasonView?>;
