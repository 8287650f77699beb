using System.ComponentModel.DataAnnotations;

namespace Codon.Contracts.Docs;

/// <summary>
/// Who edited a page (or a page version) last, identified by the kind of
/// actor and its id.
/// </summary>
public sealed record DocPageEditorView(string Kind, string Id);

/// <summary>
/// Lightweight page summary for the index/editor list — no body, which can be
/// large. The body is loaded per-page when a page is opened in the editor.
/// </summary>
public sealed record DocPageListItem(
    Guid Id,
    string Title,
    string Slug,
    DateTimeOffset Updated,
    DocPageEditorView? LastEditedBy);

/// <summary>Full page, including the collaboratively-edited markdown body.</summary>
public sealed record DocPageView(
    Guid Id,
    string Title,
    string Slug,
    string Body,
    DateTimeOffset Created,
    DateTimeOffset Updated,
    int Version,
    DocPageEditorView? LastEditedBy);

/// <summary>
/// One prior version of a page's body, for the edit-history view. Versions
/// are kept as full snapshots.
/// </summary>
public sealed record DocPageHistoryEntryView(
    Guid Id,
    int Version,
    string Title,
    string Body,
    DocPageEditorView? EditedBy,
    DateTimeOffset EditedAt);
