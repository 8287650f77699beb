using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// Version 7 GUIDs embed a timestamp, so later screenshots' ids generally sort after earlier ones.
/// </summary>
public readonly record struct ScreenshotId(Guid Value)
{
    public static ScreenshotId New() => new(Guid.CreateVersion7());
}

/// <summary>
/// One captured image of a running job's desktop or browser (spec 1.19) — the bytes live in the
/// image column; this record is the listing/attribution metadata around them. Oldest screenshots
/// beyond the project's cap (<see cref="ProjectSettings.ScreenshotLimit"/>, defaulting to
/// <see cref="ProjectSettings.DefaultScreenshotLimit"/>) are deleted as new ones are captured.
/// </summary>
public sealed class Screenshot : IProjectScoped
{
    private Screenshot() { }

    public ScreenshotId Id { get; private init; }

    public ProjectId ProjectId { get; private init; }

    public JobId JobId { get; private init; }

    /// <summary>The machine target the image was captured from: <c>desktop</c> or <c>browser</c>.</summary>
    public string Target { get; private init; }

    public string ContentType { get; private init; }

    public byte[] Image { get; private set; }

    public DateTimeOffset CreatedAt { get; private set; }

    public static Screenshot Create(ProjectId projectId, JobId jobId, string target, string contentType, byte[] image)
    {
        var screenshot = new Screenshot
        {
            Id = ScreenshotId.New(),
            ProjectId = projectId,
            JobId = jobId,
            Target = Guard.NotBlank(target),
            ContentType = Guard.NotBlank(contentType),
        };
        // Checked before the image and timestamp are assigned, so an empty capture throws and no
        // screenshot is returned.
        if (image.Length == 0) throw new DomainException("A screenshot must contain image data.");
        screenshot.Image = image;
        // Set once at creation, so it orders a job's screenshots by capture time.
        screenshot.CreatedAt = DateTimeOffset.UtcNow;
        return screenshot;
    }
}
