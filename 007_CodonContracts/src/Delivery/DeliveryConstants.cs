/*
 * Fixed string codes for job failure reasons and reclaim scope results, plus the maximum length
 * allowed for a rollback reason.
 */
using System.ComponentModel.DataAnnotations;
using Codon.Domain;

namespace Codon.Contracts.Delivery;

public static class JobFailureReasons
{
    public const string BudgetReached = "work_item_budget_reached";
    public const string ReviewBudgetReached = "review_budget_reached";
}

public static class ReclaimScopeStatus
{
    public const string Ok = "ok";
    public const string Refused = "refused";
    public const string Failed = "failed";
}

public static class RollbackReason
{
    public const int MaxLength = 1000;
}
