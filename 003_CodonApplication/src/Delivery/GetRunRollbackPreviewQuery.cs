using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Delivery;
using Codon.Contracts.Providers;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Requests the rollback preview for a development run.
/// </summary>
public sealed record GetRunRollbackPreviewQuery(DevelopmentRunId RunId) : IQuery<GitCodeResult<RunRollbackPreview>>;
