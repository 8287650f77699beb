using Codon.Domain.Common;

namespace Codon.Domain.Diagnostics;

/// <summary>Strongly-typed identifier for a <see cref="ToolReport"/>.</summary>
public readonly record struct ToolReportId(Guid Value)
{
    public static ToolReportId New() => new(Guid.CreateVersion7());
}

/// <summary>
/// An agent-filed report that one of Codon's own MCP tools is broken or missing: a data integrity
/// defect, an infrastructure fault, an incorrect or unclear result, a missing capability, or a
/// workflow dead end the agent could not get past (Codon.md section 5.51). The platform class is
/// the report's shape, carried by the filing tool -- <c>report_tool_issue</c> for a tool misbehaving,
/// <c>report_tool_gap</c> for a missing tool.
/// </summary>
/// <remarks>
/// Distinct from the pollable <c>ActivityEvent</c> (automatic, lever-exposed pressure) and from
/// <c>WorkItem</c> (declared, explicitly assigned intended work): a report is an observation an
/// agent files and a maintainer triages. No reporter committee: the filer has done the
/// design-validation thinking and files one report stating their reasoned case.
/// </remarks>
public sealed class ToolReport
{
    /// <summary>
    /// Applied to every non-Open triage, including the optional resolution on a duplicate.
    /// </summary>
    private const int MaxResolutionLength = 4000;
    /// <summary>
    /// Shared by Triage and Repoint so both self-reference rejections read identically.
    /// </summary>
    private const string OwnCanonicalMessage = "A report cannot be its own canonical: name the other report the duplicate subsumes.";

    private ToolReport() { }

    public ToolReportId Id { get; private init; }

    /// <summary>The agent reporting, as recorded on its API key (never self-declared per call).</summary>
    public string Agent { get; private init; }

    /// <summary>The MCP tool reported on.</summary>
    public string ToolName { get; private init; }

    public string Title { get; private set; }
    public string Description { get; private set; }

    /// <summary>
    /// The project context the agent was working in when filing, when there was one; a tool can be
    /// reported on outside any project.
    /// </summary>
    public ProjectId? ProjectId { get; private init; } = null;

    /// <summary>
    /// The user the reporter acts for, as resolved from the agent's key (section 5.46b). Like
    /// <c>ProjectId</c>, a platform-level identity rather than project content, hence no tenant query
    /// filter exists to enforce it (Codon.md section 4.3, <c>AddPlatformEntities</c>).
    /// </summary>
    public string ReporterId { get; private init; }

    public DateTimeOffset CreatedAt { get; private init; }

    public ToolReportStatus Status { get; private set; }
    public string Resolution { get; private set; } = null;

    /// <summary>
    /// The canonical report a <see cref="ToolReportStatus.Duplicate"/> report is filed against
    /// (Codon.md section 5.51), named at triage via <c>canonicalReportId</c>; omitted (null) for
    /// every other status, which has no canonical.
    /// </summary>
    public ToolReportId? CanonicalReportId { get; private set; } = null;

    public DateTimeOffset? StatusChangedAt { get; private set; } = null;
    public string StatusChangedBy { get; private set; } = null;

    /// <summary>
    /// Status is not assigned here, so a new report starts at the enum's default value, and the
    /// triage fields start null.
    /// </summary>
    public static ToolReport Create(
        string agent,
        string toolName,
        string title,
        string description,
        ProjectId? projectId,
        string? reporterId) =>
        new()
        {
            Id = ToolReportId.New(),
            Agent = Guard.NotBlank(agent, nameof(agent)),
            ToolName = Guard.NotBlank(toolName, nameof(toolName)),
            Title = Guard.NotBlank(title, nameof(title)),
            Description = Guard.NotBlank(description, nameof(description)),
            ProjectId = projectId,
            ReporterId = Guard.NotBlank(reporterId, nameof(reporterId)),
            CreatedAt = DateTimeOffset.UtcNow,
        };

    /// <summary>
    /// Allowed in any status; the triage fields and status are left untouched.
    /// </summary>
    public void Amend(string title, string description)
    {
        Title = Guard.NotBlank(title, nameof(title));
        Description = Guard.NotBlank(description, nameof(description));
    }

    /// <remarks>
    /// <paramref name="canonicalReportId"/> is required when <paramref name="status"/> is
    /// <see cref="ToolReportStatus.Duplicate"/> (the report names the one it is filed against), and
    /// ignored otherwise -- it has no meaning for any other status. Reopening (back to
    /// <see cref="ToolReportStatus.Open"/>) always clears the triage fields rather than preserving a
    /// stale determination.
    /// </remarks>
    public void Triage(ToolReportStatus status, string resolution, ToolReportId? canonicalReportId, string actor)
    {
        // Reopening returns before every check below: resolution, canonical and actor are ignored,
        // and StatusChangedBy ends up null, so no one is recorded as having reopened it.
        if (status == ToolReportStatus.Open)
        {
            Resolution = null;
            CanonicalReportId = null;
            StatusChangedAt = null;
            StatusChangedBy = null;
            Status = ToolReportStatus.Open;
            return;
        }

        // Checked before branching, so it caps both a duplicate's optional text and the required
        // resolution of other statuses.
        Guard.MaximumLength(resolution, nameof(resolution), MaxResolutionLength);

        if (status == ToolReportStatus.Duplicate)
        {
            if (canonicalReportId is null)
            {
                throw new DomainException(
                    "A duplicate report requires canonicalReportId: name the canonical report it subsumes.");
            }

            // Lifted equality on the nullable struct; a differing id passes, and whether that
            // report exists is not checked here.
            if (canonicalReportId == Id)
            {
                throw new DomainException(OwnCanonicalMessage);
            }

            CanonicalReportId = canonicalReportId;
            // A duplicate's resolution is optional: null stays null, and whitespace-only becomes
            // an empty string.
            Resolution = resolution?.Trim();
        }
        else
        {
            CanonicalReportId = null;
            // Any closing status other than Duplicate needs a non-blank resolution, and it drops a
            // previous canonical.
            Resolution = Guard.NotBlank(resolution, nameof(resolution));
        }

        StatusChangedAt = DateTimeOffset.UtcNow;
        StatusChangedBy = Guard.NotBlank(actor, nameof(actor));
        // Status is set last, after the timestamp and actor.
        Status = status;
    }

    /// <summary>
    /// Re-points a <see cref="ToolReportStatus.Duplicate"/> report at a different canonical report.
    /// Confined to the duplicate path itself (Codon.md section 5.51): any other attempt, including
    /// one against an already-non-duplicate report, or pointing at this report itself, is rejected
    /// outright.
    /// </summary>
    public void Repoint(ToolReportId canonicalReportId)
    {
        // Repoint changes only the canonical; StatusChangedAt and StatusChangedBy keep the values
        // from the original triage.
        if (Status != ToolReportStatus.Duplicate)
        {
            throw new DomainException("Only a duplicate report can be re-pointed onto another canonical report.");
        }

        if (canonicalReportId == Id)
        {
            throw new DomainException(OwnCanonicalMessage);
        }

        CanonicalReportId = canonicalReportId;
    }

    /// <remarks>
    /// Strips everything but letters and digits, lowercased (Codon.md section 5.51, "reporter-side
    /// textual similarity" during a duplicate check). Case-insensitive by construction, so no separate
    /// <c>StringComparer.OrdinalIgnoreCase</c> pass is needed at the caller -- the normalized value *is*
    /// the comparison key. A title with no letters or digits at all (pure punctuation/whitespace)
    /// normalizes to its own trimmed, lowercased form rather than every such title collapsing to one
    /// empty key.
    /// </remarks>
    public static string NormalizeTitle(string title)
    {
        string trimmed = title.Trim();
        // char.IsLetterOrDigit is Unicode-aware, so accented and non-Latin letters survive. For
        // example, "  Tool-X Fails! " becomes "toolxfails".
        string stripped = new(trimmed.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Fallback example: "  ?!  " gives "?!". A blank or empty title still gives an empty key.
        return stripped.Length > 0 ? stripped : trimmed.ToLowerInvariant();
    }
}
