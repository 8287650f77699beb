using Codon.Application.Abstractions.Persistence;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Pure arithmetic for the per-item token budget and its legibility read. Ceilings come from project settings, falling back to the instance's delivery defaults.
/// </summary>
public static class RunBudget
{
    // Project settings win outright, then the instance defaults. A null ceiling means no limit - no synthesized defaults anywhere.
    public static (long? ItemCeiling, long? ReviewCeiling, long? MilestoneCeiling) EffectiveCeilings(ProjectSettings? projectSettings, DeliveryOptions delivery)
    {
        // `??` also falls through on a null project value. So a project leaves its ceiling
        // unlimited only when the instance default is null too. For example, a null project value
        // with a 500000 default gives 500000.
        var itemCeiling = projectSettings?.ItemTokenBudget ?? delivery.DefaultItemTokenBudget;
        var reviewCeiling = projectSettings?.ReviewTokenBudget ?? delivery.DefaultReviewTokenBudget;
        var milestoneCeiling = projectSettings?.MilestoneTokenBudget ?? delivery.DefaultMilestoneTokenBudget;
        // Each ceiling keeps null as null; only set values are converted to long.
        return (itemCeiling is null ? null : (long)itemCeiling.Value, reviewCeiling is null ? null : (long)reviewCeiling.Value, milestoneCeiling is null ? null : (long)milestoneCeiling.Value);
    }

    /// <summary>
    /// Loads the project's settings and the instance's delivery options and resolves <see cref="EffectiveCeilings"/> from them.
    /// </summary>
    public static async Task<(long? ItemCeiling, long? ReviewCeiling, long? MilestoneCeiling)> EffectiveCeilingsAsync(
        IProjectSettingsRepository settings,
        Codon.Application.Instance.IInstanceSettingsAccessor instanceSettings,
        ProjectId projectId,
        CancellationToken cancellationToken)
    {
        // The two reads run one after the other. Null project settings fall back entirely to the
        // instance defaults.
        var projectSettings = await settings.GetAsync(projectId, cancellationToken);
        var delivery = await instanceSettings.GetDeliveryAsync(cancellationToken);
        return EffectiveCeilings(projectSettings, delivery);
    }

    public static async Task<long> SpentTokensAsync(IJobRepository jobs, DevelopmentRunId runId, CancellationToken cancellationToken)
    {
        var totals = await jobs.SumTokensByWorkItemAsync(runId, cancellationToken);
        // This sums the rows of every work item in the run, and no rows gives 0. Enumerable.Sum
        // throws OverflowException instead of wrapping.
        return totals.Sum(total => total.TokensUsed);
    }

    /// <summary>
    /// Total spend of a specific item's own jobs, summed from the same <see cref="RunJobTokenTotal"/> rows <see cref="SpentTokensAsync"/> sums.
    /// </summary>
    public static long WorkItemSpent(IReadOnlyList<RunJobTokenTotal> totals, WorkItemId workItemId)
    {
        // Rows for other items are ignored, and an item with no rows yields 0.
        return totals.Where(total => total.WorkItemId == workItemId).Sum(total => total.TokensUsed);
    }

    /// <summary>The <see cref="WorkItemSpent"/> analogue over each row's review-attributed slice.</summary>
    public static long WorkItemReviewSpent(IReadOnlyList<RunJobTokenTotal> totals, WorkItemId workItemId)
    {
        // This uses the same item filter as WorkItemSpent, and an item with no rows yields 0.
        return totals.Where(total => total.WorkItemId == workItemId).Sum(total => total.TokensUsedReviewing);
    }
}
