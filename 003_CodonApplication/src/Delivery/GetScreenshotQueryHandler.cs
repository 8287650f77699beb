/*
 * Returns one screenshot's stored image and content type, after checking access through the
 * screenshot's own project.
 */
namespace Codon.Application.Delivery;

using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Delivery;
using Codon.Domain.Delivery;

/// <summary>
/// Fetches one screenshot's persisted bytes, access-gated via the screenshot's project. Null when
/// the id is unknown.
/// </summary>
public sealed class GetScreenshotQueryHandler : IQueryHandler<GetScreenshotQuery, ScreenshotContent?>
{
    private readonly IScreenshotRepository screenshots;
    private readonly IProjectAccessPolicy access;

    public GetScreenshotQueryHandler(IScreenshotRepository screenshots, IProjectAccessPolicy access)
    {
        this.screenshots = screenshots;
        this.access = access;
    }

    public async Task<ScreenshotContent?> HandleAsync(GetScreenshotQuery query, CancellationToken cancellationToken)
    {
        Screenshot? screenshot = await this.screenshots.GetAsync(query.Id, cancellationToken);
        // An unknown id returns null before any access check, since the project is only known once
        // the screenshot is loaded.
        if (screenshot is null)
        {
            return null;
        }

        await this.access.EnsureCanAccessAsync(screenshot.ProjectId, cancellationToken);
        return new ScreenshotContent(screenshot.Image, screenshot.ContentType);
    }
}
