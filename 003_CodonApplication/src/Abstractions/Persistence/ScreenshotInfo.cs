using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>Metadata of a screenshot taken for a job.</summary>
public sealed record ScreenshotInfo(
    ScreenshotId Id,
    JobId JobId,
    string Target,
    DateTimeOffset CreatedAt);
