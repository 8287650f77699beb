using System;
using System.Collections.Generic;

namespace Codon.Contracts.Delivery;

/// <summary>
/// Token consumption for one work item: the worker LLM runs the item's stages
/// consumed against, the review-side LLM runs (architect + quality review, and
/// their navigator continuations) that executed in its owning run, and the
/// item's remaining headroom against its budget ceiling. A run-level shared-
/// base milestone does not attribute consumption to one item, so its items
/// report a zero spend. Carries ids, tokens, and the enforcement status only;
/// no prompt, response, transcript, or secret material.
/// </summary>
public sealed record ItemSpendView(
    Guid WorkItemId,
    long SpentTokens,
    long ReviewTokens,
    long? CeilingTokens,
    long? RemainingTokens,
    SpendStatus Status);

/// <summary>
/// Token consumption attributed to one stage of a run, the dominant axis of a
/// coding loop. Reports the stage's counter when one exists and zero otherwise,
/// so the per-stage series sums to the run total. Carries stage identity and
/// a token count only, never a prompt, response, or transcript.
/// </summary>
public sealed record StageSpendView(string Stage, long SpentTokens);

/// <summary>
/// Token consumption for one run: the run total, the run's own ceiling and
/// remaining headroom, the separate review-side ceiling, and a per-item and
/// per-stage breakdown. In-memory meters are the running truth, recorded from
/// the worker runner's observed spend; durable budget records are the
/// authoritative fallback for state the service has no in-memory meter for.
/// Per-run by nature, so its identity is a run, milestone, or (later)
/// work-item id, never a project slug; the view holds no token or secret
/// material and never a prompt or response.
/// </summary>
public sealed record RunSpendView(
    Guid RunId,
    Guid MilestoneId,
    long SpentTokens,
    long? CeilingTokens,
    long? RemainingTokens,
    SpendStatus Status,
    long? ReviewCeilingTokens,
    IReadOnlyList<ItemSpendView> Items,
    IReadOnlyList<StageSpendView> Stages);

/// <summary>
/// Running token consumption for the personal project as a whole: the sum of
/// the workspace's visible run-level rollups, which a run updates when it
/// completes but not while it is still in flight. Per-project by nature, so it
/// carries no run, milestone, or work-item identity; never a token or secret
/// value, never a prompt or response.
/// </summary>
public sealed record ProjectSpendView(long SpentTokens);

/// <summary>
/// The bounded set of reclaim scopes the personal worker's storage endpoints
/// accept. Each name is a fixed vocabulary entry recognized straight off the
/// request; the endpoints reject any name outside this set before touching
/// Docker.
/// </summary>
public static class ReclaimScopes
{
    /// <summary>Containers no <c>codon/run-id</c>-labeled run still owns.</summary>
    public const string OrphanContainers = "orphan-containers";

    /// <summary>Non-dangling codon images no live container still uses.</summary>
    public const string StaleImages = "stale-images";

    /// <summary>Dangling (untagged) codon layers no live container still uses.</summary>
    public const string DanglingImages = "dangling-images";

    /// <summary>Reclaimable BuildKit build cache.</summary>
    public const string BuildCache = "build-cache";

    /// <summary>Container log files of removed codon containers.</summary>
    public const string ContainerLogs = "container-logs";

    /// <summary>
    /// Codon-owned run workspaces whose run reached a terminal status
    /// (lifecycle retention, ADR 0019 W5). ADR 0022 P2: an explicit, scoped
    /// operator pass over terminal-run workspaces only. A non-terminal or
    /// still-reserved run's ownership-marked workspace is never deleted; the
    /// scope's outcome carries the retained and deleted counts.
    /// </summary>
    public const string Workspaces = "workspaces";

    /// <summary>
    /// Returns whether a scope name is one the endpoints recognize.
    /// </summary>
    /// <param name="scope">The scope name to check.</param>
    public static bool IsKnown(string scope)
    {
        // String equality here is ordinal and case-sensitive, so "Workspaces" or
        // "orphan-containers " with a trailing space is not recognized and the endpoint rejects
        // it; callers must pass the exact vocabulary entry. A null or empty scope compares unequal
        // to every constant and returns false rather than throwing. The list must stay in step
        // with the constants above: a new scope constant not added to this chain is never
        // accepted, however it is spelled.
        return scope == OrphanContainers
            || scope == StaleImages
            || scope == DanglingImages
            || scope == BuildCache
            || scope == ContainerLogs
            || scope == Workspaces;
    }
}

/// <summary>
/// The bounded, actionable outcome of attempting one reclaim scope. The
/// <c>Status</c> value is one of <c>AlreadyClean</c>, <c>Reclaimed</c>,
/// <c>RuntimeUnavailable</c>, <c>ExternalConsumer</c>, <c>CapExceeded</c>, or
/// <c>NotSupported</c>; a declining status names the refusing external
/// consumer in <c>Detail</c> when the runtime reported one. Carries scope
/// names, counts, and status detail only, never prompt, response, transcript,
/// or credential-shaped material.
/// </summary>
public sealed record ReclaimScopeOutcome(
    string Scope,
    string Status,
    long BytesReclaimed,
    string Detail);

/// <summary>
/// One byte-usage category of the personal worker's own storage. The set is
/// bounded and fixed: images, workspaces, and data, in that order.
/// </summary>
public sealed record WorkerStorageCategoryView(string Name, long Bytes);
