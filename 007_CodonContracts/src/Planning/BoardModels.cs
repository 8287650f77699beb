/*
 * Immutable records that model a board as lanes, each grouping work item cards under a status.
 */
namespace Codon.Contracts.Planning;

public sealed record LabelView(string Name, string Color);

public sealed record BoardLaneView(
    string Status,
    string Name,
    IReadOnlyList<WorkItemCard> Items);

public sealed record ProjectBoardView(IReadOnlyList<BoardLaneView> Lanes);
