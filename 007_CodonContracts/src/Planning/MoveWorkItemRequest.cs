using System.ComponentModel.DataAnnotations;

namespace Codon.Contracts.Planning;

/// <summary>
/// Request to move a work item: specify the destination status and position (0-indexed).
/// </summary>
public sealed record MoveWorkItemRequest(
    [Required]
    string Status,

    [Required]
    [Range(0, int.MaxValue)]
    int Position
);
