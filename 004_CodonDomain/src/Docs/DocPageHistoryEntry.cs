namespace Codon.Domain.Docs;

/// <summary>
/// One recorded version of a page: a snapshot driven by the lifecycle of <see cref="DocPage.Create"/>
/// and <see cref="DocPage.Save"/> (Codon.md invariant 9 -- versioning/history). Each entry holds the
/// full Title/Body at that version, the editor that produced it, and when.
/// </summary>
public sealed class DocPageHistoryEntry
{
    // Required for persistence (EF Core) materialization only; code instantiates through
    // DocPage.Create/Save (Codon.md invariant 3: aggregates expose intent-revealing factories and
    // methods, not public setters).
    private DocPageHistoryEntry() { }

    /// <summary>
    /// Every property is init-only, so a snapshot stays exactly as recorded; a later edit appends
    /// another entry instead of changing this one.
    /// </summary>
    public DocPageHistoryEntryId Id { get; init; }
    public DocPageId DocPageId { get; init; }
    /// <summary>
    /// Stored as given: nothing here checks that the version is positive, unique or increasing.
    /// </summary>
    public int Version { get; init; }
    public string Title { get; init; }
    public string Body { get; init; }
    public DocPageEditor Editor { get; init; }
    public DateTimeOffset EditedAt { get; init; }

    /// <summary>Internal factory used by <see cref="DocPage"/> to append a versioned snapshot.</summary>
    internal DocPageHistoryEntry(
        DocPageHistoryEntryId id,
        DocPageId docPageId,
        int version,
        string title,
        string body,
        DocPageEditor editor,
        DateTimeOffset editedAt) =>
        (Id, DocPageId, Version, Title, Body, Editor, EditedAt) =
        (id, docPageId, version, title, body, editor, editedAt);
}
