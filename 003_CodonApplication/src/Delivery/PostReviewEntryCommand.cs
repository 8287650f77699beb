using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <param name="File">Repo-relative; null for overall.</param>
/// <param name="StartLine">1-based, for inline comments.</param>
public sealed record PostReviewEntryCommand(
    ProjectId ProjectId,
    JobId JobId,
    ReviewPostChannel Channel,
    ReviewEntryKind Kind,
    string? File,
    int? StartLine,
    int? EndLine,
    string Text)
    : ICommand<Unit>;
