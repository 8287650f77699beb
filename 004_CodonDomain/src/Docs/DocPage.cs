using Codon.Domain.Common;

namespace Codon.Domain.Docs;

/// <summary>
/// A project's documentation page: a durable, editable reference artifact, edited by humans
/// and updated by agents (the assistant and the docs pass). Every edit appends to the page's history.
/// </summary>
public sealed class DocPage : AggregateRoot<DocPageId>, IProjectScoped
{
    /// <summary>
    /// Append-only. ApplyEdit is the only place entries are added, and nothing removes or rewrites
    /// them.
    /// </summary>
    private readonly List<DocPageHistoryEntry> _history = [];

    private DocPage() { }

    public ProjectId ProjectId { get; private init; }
    public string Title { get; private set; } = string.Empty;

    /// <summary>URL-safe slug. The slug is normalized on creation and not changed by edits.</summary>
    public string Slug { get; private set; } = string.Empty;

    public string Body { get; private set; } = string.Empty;

    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }

    /// <summary>Who made the most recent edit.</summary>
    public DocPageEditor EditedBy { get; private set; } = null!;

    /// <summary>Revision number. The initial version is 1 and every edit or restore increments it.</summary>
    public int Version { get; private set; }

    /// <summary>The page's edit log, oldest first.</summary>
    public IReadOnlyList<DocPageHistoryEntry> History => _history;

    /// <summary>Normalizes a slug: trimmed, lower-cased, non-alphanumerics folded to single dashes.</summary>
    public static string NormalizeSlug(string slug)
    {
        // The 80-character limit applies to the trimmed input before folding. Folding maps one
        // character to one and collapsing only shortens, so the result never exceeds 80.
        var trimmed = Guard.NotBlank(slug).Trim().ToLowerInvariant();
        Guard.MaximumLength(trimmed, nameof(slug), 80);
        // char.IsLetterOrDigit accepts any Unicode letter, so non-ASCII letters survive. For
        // example, "  Hello, World!  " folds to "hello--world-".
        var folded = new string(trimmed.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        var normalized = new char[folded.Length];
        var length = 0;
        foreach (var character in folded)
        {
            // Collapses each run of dashes to one. The length check prevents reading index -1 on
            // the first character. For example, "hello--world-" becomes "hello-world-".
            if (character == '-' && length > 0 && normalized[length - 1] == '-') continue;
            normalized[length++] = character;
        }

        // Strips the edge dashes, so "hello-world-" becomes "hello-world". Input made only of
        // punctuation, such as "!!!", ends up empty and throws.
        var result = new string(normalized, 0, length).Trim('-');
        return result.Length == 0
            ? throw new DomainException("slug must contain at least one letter or digit.")
            : result;
    }

    public static DocPage Create(
        ProjectId projectId, string title, string slug, string body, DocPageEditor editor)
    {
        var now = DateTimeOffset.UtcNow;
        var page = new DocPage
        {
            Id = DocPageId.New(),
            ProjectId = projectId,
            Slug = NormalizeSlug(slug),
            CreatedAt = now,
        };
        // Version moves from 0 to 1 before ApplyEdit, so the first history entry records version
        // 1. ApplyEdit captures Version, so the increment must come first.
        page.Version++;
        page.ApplyEdit(title, body, editor, now);
        page.Raise(new DocPageCreated(page.Id, projectId, now));
        return page;
    }

    /// <summary>
    /// Replaces the title and body — the single edit path every editor goes through, recording one
    /// history entry. The slug is not renamed by an edit: deep links must keep working.
    /// </summary>
    public void Update(string title, string body, DocPageEditor editor)
    {
        var now = DateTimeOffset.UtcNow;
        // Incremented before ApplyEdit so the new history entry carries the new revision number.
        Version++;
        ApplyEdit(title, body, editor, now);
        Raise(new DocPageEdited(Id, ProjectId, now));
    }

    /// <summary>
    /// Reverts to an earlier revision's content as a new history entry — restore never rewrites history.
    /// </summary>
    public void RollbackTo(DocPageHistoryEntryId entryId, DocPageEditor editor)
    {
        // Only entries from this page's own history can be restored. An id from another page
        // throws before any state changes.
        var target = _history.FirstOrDefault(history => history.Id == entryId)
            ?? throw new DomainException($"History entry '{entryId.Value}' does not belong to this page.");
        var now = DateTimeOffset.UtcNow;
        Version++;
        // Restore copies only the title and body. The restorer becomes EditedBy, and a new entry
        // is appended rather than earlier entries being trimmed.
        ApplyEdit(target.Title, target.Body, editor, now);
        // A restore raises the same event as an ordinary edit.
        Raise(new DocPageEdited(Id, ProjectId, now));
    }

    /// <summary>Raises the removal event; the persistence layer removes the row.</summary>
    public void MarkDeleted()
    {
        // Changes no state. History and Version stay as they are.
        Raise(new DocPageDeleted(Id, ProjectId, DateTimeOffset.UtcNow));
    }

    private void ApplyEdit(string title, string body, DocPageEditor editor, DateTimeOffset now)
    {
        // The title must not be blank and is limited to 300 characters.
        Title = Guard.NotBlank(title);
        Guard.MaximumLength(Title, nameof(title), 300);
        // Body may be empty; a null body is stored as an empty string.
        Body = body ?? string.Empty;
        UpdatedAt = now;
        EditedBy = editor;
        // Each entry snapshots the validated title, the body and the current Version, so the
        // entry's version matches the page's Version at that edit.
        _history.Add(new DocPageHistoryEntry(
            DocPageHistoryEntryId.New(), Id, Version, Title, Body, editor, now));
    }
}

/// <summary>Who a documentation-page edit is attributed to.</summary>
public sealed record DocPageEditor
{
    public DocPageEditor() { }

    /// <summary>
    /// The id must not be blank. The factory methods below all route through this check.
    /// </summary>
    public DocPageEditor(DocPageEditorKind kind, string id)
    {
        Kind = kind;
        Id = Guard.NotBlank(id);
    }

    public DocPageEditorKind Kind { get; init; }
    public string Id { get; init; } = null!;

    public static DocPageEditor Human(string userId) => new(DocPageEditorKind.Human, userId);
    public static DocPageEditor AgentJob(string jobId) => new(DocPageEditorKind.AgentJob, jobId);
    public static DocPageEditor Assistant(string conversationId) => new(DocPageEditorKind.Assistant, conversationId);
    public static DocPageEditor DocsPass(string runId) => new(DocPageEditorKind.DocsPass, runId);
}

/// <summary>Raised when a documentation page is created.</summary>
public sealed record DocPageCreated(DocPageId DocPageId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;

/// <summary>Raised when a documentation page's content is edited or restored.</summary>
public sealed record DocPageEdited(DocPageId DocPageId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;
