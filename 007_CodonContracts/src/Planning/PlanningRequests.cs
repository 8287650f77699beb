using System.ComponentModel.DataAnnotations;

namespace Codon.Contracts.Planning;

// Field caps exposed so clients can pre-validate before submit. Server-side
// `[MaxLength]` on these records is the source of truth; this response
// object is a transport of those values.
public sealed record FieldLimitsResponse(
    int MilestoneTitle,
    int MilestoneDescription,
    int WorkItemTitle);

/// <summary>
/// Only Title, Type and Priority carry caps; Description has no MaxLength, so text of any length
/// passes attribute validation.
/// </summary>
public sealed record CreateWorkItemRequest(
    [property: MaxLength(200)] string Title,
    string? Description,
    // free-form; server does not enumerate
    [property: MaxLength(32)] string? Type,
    // free-form; server does not enumerate
    [property: MaxLength(32)] string? Priority);

public sealed record CreateMilestoneRequest(
    [property: MaxLength(200)] string Title,
    string? Description,
    DateOnly? Start,
    DateOnly? End,
    Guid? EpicId,
    // nullable; blocker IDs
    IReadOnlyList<Guid>? BlockedBy);

/// <summary>
/// Keep the 200 Title cap equal to CreateMilestoneRequest's, since clients pre-check both against
/// one MilestoneTitle limit.
/// </summary>
public sealed record UpdateMilestoneRequest(
    [property: MaxLength(200)] string Title,
    string? Description,
    DateOnly? Start,
    DateOnly? End,
    // nullable INTENTIONAL — null moves a milestone out of an epic
    Guid? EpicId,
    // see CreateMilestoneRequest.BlockedBy
    IReadOnlyList<Guid>? BlockedBy);
