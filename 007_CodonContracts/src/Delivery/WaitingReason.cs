/*
 * Holds a four-string record (a kind code, a message, and a next-action label and URL) and a set
 * of fixed lowercase hyphenated code strings.
 */
namespace Codon.Contracts.Delivery;

public sealed record WaitingReason(string Kind, string Message, string NextActionLabel, string NextActionUrl)
{
    /// <summary>
    /// These are plain string constants, and the record never checks that Kind matches one of them.
    /// </summary>
    public const string AwaitingHuman = "awaiting-human";
    public const string AiNotConfigured = "ai-not-configured";
    public const string NoWorkers = "no-workers";
    public const string NoCapableWorker = "no-capable-worker";
    public const string NoFreeCapacity = "no-free-capacity";
    public const string ItemBudgetSpent = "item-budget-spent";
    public const string ReviewBudgetSpent = "review-budget-spent";
    public const string NeedsReview = "needs-review";
}
