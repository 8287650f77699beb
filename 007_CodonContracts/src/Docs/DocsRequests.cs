/*
 * Request records for creating, updating and rolling back doc pages, with bounds checked by
 * data-annotation attributes, plus an event record describing a page change.
 */
using System.ComponentModel.DataAnnotations;
namespace Codon.Contracts.Docs;

/// <summary>
/// Slug is optional but, when given, is capped at 300 characters; Title must be 1 to 200
/// characters.
/// </summary>
public sealed record CreateDocPageRequest(
    [Required]
    [StringLength(200, MinimumLength = 1)]
    string Title,
    [StringLength(300)]
    string? Slug,
    [Required]
    [StringLength(200_000, MinimumLength = 0)]
    string Body);

/// <summary>
/// Version is limited to zero or above, so a negative value fails validation.
/// </summary>
public sealed record UpdateDocPageRequest(
    [Required]
    [StringLength(200, MinimumLength = 1)]
    string Title,
    [Required]
    [StringLength(200_000, MinimumLength = 0)]
    string Body,
    [Range(0, int.MaxValue)]
    int Version);

/// <summary>
/// Pairs a non-negative Version with the identifier of the entry to roll back to.
/// </summary>
public sealed record RollbackDocPageRequest(
    [Range(0, int.MaxValue)]
    int Version,
    Guid EntryId);

/// <summary>Emitted whenever a doc page changes.</summary>
public sealed record DocsChangedEvent(
    string ProjectId,
    string PageId,
    string Title,
    string EditorKind,
    string Action);
