namespace Codon.Contracts.Delivery;

/// <summary>
/// The code-activity picture for a project (ADR-0064): the Codon jobs doing — or having done —
/// work in this project right now, grouped under the work items placed here, plus the in-flight
/// files they're touching (from the edit-event stream). Metadata-only (ADR-0005): work-item titles,
/// branch names, phases and file paths — never file contents. Lives in <c>Codon.Contracts</c> so the
/// PWA's typed envelope read and the ADR-0066 browser micro-app share one identity (no anonymous-type
/// casts). Also the shape of the <c>code.activity</c> typed hub push (ADR-0067).
/// </summary>
public sealed record ProjectCodeActivityView(
    DateTimeOffset AsOf,
    IReadOnlyList<CodeActivityJobView> Jobs,
    IReadOnlyList<CodeActivityFileView> Files);

/// <summary>
/// One Codon job working this project's slices. <see cref="Active"/> when it is not yet done
/// (ADR-0064 #3): <see cref="CompletedAt"/> null OR status Queued/Running; <see cref="Stale"/> when
/// active yet <see cref="LastActivityAt"/> has not advanced within the freshness window.
/// </summary>
/// <param name="Kind">kind, not stage: Agent | Shell | Pipeline (+ Script | Confidential).</param>
/// <param name="Active">
/// The CANONICAL "working on something" signal (ADR-0064 #3): <c>CompletedAt</c> null OR status is
/// Queued/Running — NOT a raw JobStatus. <c>ai.implement.direct</c> sits in Succeeded for ~80 min
/// while mutating the repo, so keying off status alone would read it as "done". Computed server-side
/// (one rule); the PWA and the micro-app read this flag rather than reimplementing the rule.
/// </param>
/// <param name="Stale">Active yet <c>LastActivityAt</c> has not advanced within the freshness window.</param>
public sealed record CodeActivityJobView(
    Guid Id,
    Guid? WorkItemId,
    string? WorkItemTitle,
    string Kind,
    string Status,
    string? Phase,
    string? Branch,
    string? BaseBranch,
    bool Active,
    bool Stale,
    DateTimeOffset? CompletedAt,
    long LastSeq,
    DateTimeOffset LastActivityAt);

/// <summary>
/// A file a job's stream reports editing — path-only (never contents, ADR-0005/0064 #5). The (by
/// convention) latest edit-shaped event per (job, path) is "in flight", not committed; never asserted
/// complete. Uncommitted edits are durable in the Job record, so a relaunched app reads a still-on job
/// back via <c>GET /api/project-code-activity</c>.
/// </summary>
/// <param name="Status">create | modify | delete | rename. Unknown path shapes are skipped, not guessed.</param>
/// <param name="Committed">True once a Committed event covers this path (the latest event of any shape).</param>
public sealed record CodeActivityFileView(
    Guid JobId,
    string Path,
    string Status,
    bool Committed,
    long Seq,
    DateTimeOffset At);
