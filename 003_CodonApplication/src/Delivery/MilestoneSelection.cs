using System.Globalization;
using System.Text.RegularExpressions;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Delivery;

/// <summary>
/// The milestone delivery cursor (design §7.1). A milestone is developable when it is
/// <see cref="MilestoneState.Open"/>, when every one of its blockers is
/// <see cref="MilestoneState.Delivered"/>, <b>and</b> when it carries any open implementation
/// work. A blocker that has vanished from the project entirely counts as settled: it will never
/// deliver, so waiting on it would strand the cursor forever. The candidate is the oldest by
/// title version, then by id; milestones without a version come last.
/// </summary>
public static class MilestoneSelection
{
    /// Picks the oldest unblocked, open milestone, or <see langword="null"/> when there is nothing
    /// developable. A milestone with no open implementation work is settled, not developable: with
    /// nothing left for the cycle to do, selecting it would write an empty review package and hold
    /// the cursor on it until a human intervened.
    public static Milestone? NextDevelopable(
        IReadOnlyCollection<Milestone> milestones,
        IReadOnlyCollection<WorkItem> items) =>
        Select(milestones, items, []).Candidate;

    /// <summary>
    /// Picks the developable milestone and reports every developable milestone stranded behind a
    /// blocker with nothing left to run it. <paramref name="milestonesWithActiveRuns"/> lists
    /// milestones that have planning in flight but are not open themselves — a proposal that has
    /// generated work but has not closed yet — so a blocker still being planned counts as
    /// resolving rather than stranding. Only open, developable-but-unselectable milestones are
    /// flagged; the rest are parked correctly behind their blockers.
    /// </summary>
    public static MilestoneSelectionOutcome Select(
        IReadOnlyCollection<Milestone> milestones,
        IReadOnlyCollection<WorkItem> items,
        IReadOnlyCollection<MilestoneId> milestonesWithActiveRuns)
    {
        // ToDictionary throws if two milestones share an id.
        var byId = milestones.ToDictionary(milestone => milestone.Id);
        // Proposals and closed items are not open work, so a milestone holding only those is never
        // selected or reported as stranded.
        var withOpenWork = items
            .Where(item => item.MilestoneId is { } parent
                && item.Type != WorkItemType.Proposal
                && item.Status != WorkItemStatus.Closed)
            .Select(item => item.MilestoneId!.Value)
            .ToHashSet();

        // A blocker missing from the dictionary counts as settled here, the same as a delivered
        // one.
        var unblocked = milestones
            .Where(milestone => milestone.State == MilestoneState.Open)
            .Where(milestone => milestone.BlockedBy.All(blocker =>
                !byId.TryGetValue(blocker, out var resolved) || resolved.State == MilestoneState.Delivered))
            .Where(milestone => withOpenWork.Contains(milestone.Id));

        // False sorts before true, so versioned milestones come first. Parts compare numerically,
        // so "v2.10" (2,10,0) comes after "2.9" (2,9,0). Equal versions fall back to id order.
        var candidate = unblocked
            .Select(milestone => (Milestone: milestone, Version: ParseVersion(milestone.Title)))
            .OrderBy(pair => pair.Version is null)
            .ThenBy(pair => pair.Version ?? (0L, 0L, 0L))
            .ThenBy(pair => pair.Milestone.Id.Value)
            .Select(pair => pair.Milestone)
            .FirstOrDefault();

        var stranded = new List<StrandedMilestone>();
        // GetValueOrDefault returns null for a missing blocker, which fails the pattern match. A
        // milestone is stranded only behind blockers that exist and are not delivered.
        stranded.AddRange(milestones
            .Where(milestone => milestone.State == MilestoneState.Open)
            .Where(milestone => withOpenWork.Contains(milestone.Id))
            .Where(milestone => milestone.BlockedBy.Any(blocker =>
                byId.GetValueOrDefault(blocker) is { State: not MilestoneState.Delivered }))
            .Select(milestone => new StrandedMilestone(milestone.Id, [.. milestone.BlockedBy
                .Where(blocker => byId.GetValueOrDefault(blocker) is { State: not MilestoneState.Delivered })
                .Select(blocker => new BlockerStatus(
                    blocker,
                    Stale: !withOpenWork.Contains(blocker)
                        && !milestonesWithActiveRuns.Contains(blocker)))])));
        return new(candidate, stranded);
    }

    /// <summary>
    /// Only the start of the title is anchored, so trailing text such as "1.2 beta" still matches.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        @"^[vV]?(\d+)(?:\.(\d+))?(?:\.(\d+))?",
        RegexOptions.Compiled);

    /// The version comes from the title's leading <c>X.Y[.Z]</c>; missing parts count as zero.
    private static (long Major, long Minor, long Patch)? ParseVersion(string title)
    {
        var match = VersionPattern.Match(title);
        if (!match.Success)
        {
            return null;
        }

        // A missing minor or patch counts as zero, so "v3" parses as (3,0,0) and ties with
        // "3.0.0".
        var minor = match.Groups[2].Success ? match.Groups[2].Value : "0";
        var patch = match.Groups[3].Success ? match.Groups[3].Value : "0";
        // NumberStyles.None takes plain digits only. A major, minor or patch too large for a long
        // fails to parse, so the whole title counts as unversioned instead of throwing.
        return long.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            && long.TryParse(minor, NumberStyles.None, CultureInfo.InvariantCulture, out var minorParsed)
            && long.TryParse(patch, NumberStyles.None, CultureInfo.InvariantCulture, out var patchParsed)
                ? (major, minorParsed, patchParsed)
                : null;
    }
}

/// <summary>The selection cursor's pick together with every developable milestone it skipped.</summary>
public sealed record MilestoneSelectionOutcome(
    Milestone? Candidate,
    IReadOnlyList<StrandedMilestone> Stranded);

/// <summary>An open, self-work-bearing milestone held below the cursor by an unresolved blocker.</summary>
public sealed record StrandedMilestone(MilestoneId MilestoneId, IReadOnlyList<BlockerStatus> Blockers);

/// <summary>
/// One blocker's standing. <see cref="Stale"/> marks a blocker with no open work and no
/// planning in flight for it — it will never deliver and no cycle can pick it, so retirement or
/// manual intervention is needed. A blocker carrying open work or an active proposal run is
/// simply still settling, and is not stale.
/// </summary>
public sealed record BlockerStatus(MilestoneId BlockerId, bool Stale);
