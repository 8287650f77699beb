/*
 * Builds one run's spend breakdown. It loads the run, checks access to its project, and resolves
 * the item, review and milestone ceilings through RunBudget. It then sums job token use per work
 * item and per job kind. Work-item rows become per-item spend lines measured against the item
 * ceiling. Stages list Implement and Review first, then run-level job kinds in a fixed order. The
 * run total is measured against the milestone ceiling.
 */
namespace Codon.Application.Delivery;

using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Instance;
using Codon.Contracts.Delivery;
using Codon.Domain.Delivery;
using Codon.Domain.Common;

/// <summary>
/// The result is null when the run id matches no run.
/// </summary>
public sealed record GetRunSpendQuery(DevelopmentRunId RunId) : IQuery<RunSpendView?>;


public sealed class GetRunSpendQueryHandler : IQueryHandler<GetRunSpendQuery, RunSpendView?>
{
    private readonly IDevelopmentRunRepository runs;
    private readonly IJobRepository jobs;
    private readonly IProjectSettingsRepository settings;
    private readonly IInstanceSettingsAccessor instanceSettings;
    private readonly IProjectAccessPolicy access;

    public GetRunSpendQueryHandler(
        IDevelopmentRunRepository runs,
        IJobRepository jobs,
        IProjectSettingsRepository settings,
        IInstanceSettingsAccessor instanceSettings,
        IProjectAccessPolicy access)
    {
        this.runs = runs;
        this.jobs = jobs;
        this.settings = settings;
        this.instanceSettings = instanceSettings;
        this.access = access;
    }

    public async Task<RunSpendView?> HandleAsync(GetRunSpendQuery query, CancellationToken cancellationToken)
    {
        DevelopmentRun? run = await this.runs.GetAsync(query.RunId, cancellationToken);
        // An unknown run returns null before any access check, because the project to check comes
        // from the loaded run.
        if (run is null)
        {
            return null;
        }

        await this.access.EnsureCanAccessAsync(run.ProjectId, cancellationToken);

        (long? itemCeiling, long? reviewCeiling, long? milestoneCeiling) =
            await RunBudget.EffectiveCeilingsAsync(this.settings, this.instanceSettings, run.ProjectId, cancellationToken);

        IReadOnlyList<RunJobTokenTotal> totals = await this.jobs.SumTokensByWorkItemAsync(run.Id, cancellationToken);
        IReadOnlyList<RunJobKindTokenTotal> kindTotals = await this.jobs.SumTokensByKindAsync(run.Id, cancellationToken);
        // The run total sums every row, including rows with no work item. For example, items at
        // 300 and 200 plus an unattached row of 100 give 600, which is more than the item lines
        // add up to.
        long spent = totals.Sum(total => total.TokensUsed);
        // Rows without a work item are left out of the per-item lines and out of the Implement and
        // Review stages.
        List<RunJobTokenTotal> itemTotals = [.. totals.Where(total => total.WorkItemId is not null)];
        // Lines are ordered by the underlying work-item id value, so the list order is stable
        // between calls.
        List<ItemSpendView> items = [.. itemTotals
            .OrderBy(total => total.WorkItemId!.Value.Value)
            .Select(total => new ItemSpendView(
                total.WorkItemId!.Value.Value,
                total.TokensUsed,
                total.TokensUsedReviewing,
                itemCeiling,
                SpendBudget.Remaining(total.TokensUsed, itemCeiling),
                SpendBudget.StatusOf(total.TokensUsed, itemCeiling)))];

        List<StageSpendView> stages = [];
        if (itemTotals.Count > 0)
        {
            // Implement is each item's spend minus its reviewing share. For example, an item that
            // used 500 tokens with 120 of them reviewing adds 380 to Implement and 120 to Review.
            stages.Add(new StageSpendView("Implement", itemTotals.Sum(total => total.TokensUsed - total.TokensUsedReviewing)));
            stages.Add(new StageSpendView("Review", itemTotals.Sum(total => total.TokensUsedReviewing)));
        }

        // Only these kinds become stages, in this order. A kind with no total adds no stage, and
        // kinds outside the list are never shown.
        JobKind[] orderedKinds = [JobKind.Planning, JobKind.Analysis, JobKind.Milestoning, JobKind.Verification, JobKind.Comprehension];
        foreach (JobKind kind in orderedKinds)
        {
            RunJobKindTokenTotal? total = kindTotals.FirstOrDefault(total => total.Kind == kind);
            if (total is not null)
            {
                stages.Add(new StageSpendView(DeliveryViews.JobTitle(kind), total.TokensUsed));
            }
        }

        // The milestone ceiling is measured against the whole run total. The review ceiling is
        // passed through without its own remaining or status values.
        return new RunSpendView(
            run.Id.Value,
            run.MilestoneId.Value,
            spent,
            milestoneCeiling,
            SpendBudget.Remaining(spent, milestoneCeiling),
            SpendBudget.StatusOf(spent, milestoneCeiling),
            reviewCeiling,
            items,
            stages);
    }
}
