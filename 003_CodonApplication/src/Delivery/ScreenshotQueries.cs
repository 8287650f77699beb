using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Screenshots a project's passing runs promoted to its library, as
/// metadata.
/// </summary>
public sealed record ListScreenshotsQuery(ProjectId ProjectId)
    : IQuery<IReadOnlyList<ScreenshotView>>;

/// <summary>One screenshot's content.</summary>
public sealed record GetScreenshotQuery(ScreenshotId Id) : IQuery<ScreenshotContent>;
