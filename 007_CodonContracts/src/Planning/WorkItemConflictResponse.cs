/*
 * Pairs an expected version number with a work item's current list-item view.
 */
namespace Codon.Contracts.Planning;

public sealed record WorkItemConflictResponse(int ExpectedVersion, WorkItemListItem Current);
