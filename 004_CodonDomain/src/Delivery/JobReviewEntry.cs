using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// One entry of a job's review conversation (spec 1.5). Every entry belongs to a round; a
/// message with a <see cref="File"/> on it is an inline <i>flag</i>, anchorable to a line
/// range. Flags track <see cref="AcknowledgedAt"/> separately, so the assistant can tell new
/// feedback from flags it has already handled round to round.
/// </summary>
public sealed class JobReviewEntry
{
    /// <summary>
    /// Private so entries only come from the factories below, each of which validates the text and,
    /// for flags, the file and line range.
    /// </summary>
    private JobReviewEntry() { }

    public JobReviewEntryId Id { get; private init; }

    public JobId JobId { get; private init; }

    /// <summary>The review↔assistant round this entry belongs to; rounds are 0-based per job.</summary>
    public int Round { get; private init; }

    public ReviewAuthor Author { get; private init; }

    /// <summary>
    /// The external (bot) id of the participant that posted this entry. <see langword="null"/> when
    /// the entry was written by the built-in reviewer/assistant pipeline (spec 1.11); set for
    /// entries a person posts from outside said pipeline (spec 1.16).
    /// </summary>
    public string? PostedByExternalId { get; private init; }

    public ReviewEntryKind Kind { get; private init; }

    /// <summary>The worktree-relative file; set only for flags, <see langword="null"/> for messages.</summary>
    public string? File { get; private init; }

    /// <summary>First line of the flagged range, 1-based; <see langword="null"/> = whole file.</summary>
    public int? StartLine { get; private init; }

    /// <summary>Last line of the flagged range, 1-based, inclusive; defaults to <see cref="StartLine"/>.</summary>
    public int? EndLine { get; private init; }

    /// <summary>The comment text of a flag, or a reviewer/assistant chat message.</summary>
    public string Text { get; private init; }

    public DateTimeOffset CreatedAt { get; private init; }

    /// <summary>Set once a flag has been addressed; always <see langword="null"/> for messages.</summary>
    public DateTimeOffset? AcknowledgedAt { get; private set; }

    /// <summary>
    /// Length limits, each checked only after the value passes Guard.NotBlank.
    /// </summary>
    private const int MaxFileLength = 500;
    private const int MaxTextLength = 20_000;
    private const int MaxPostedByLength = 200;

    /// <summary>Flags a reviewer raised about a change (spec D, 1.5) — attributed to no participant.</summary>
    public static JobReviewEntry Flag(
        JobId jobId, int round, string file, int? startLine, int? endLine, string message) =>
        CreateFlag(jobId, round, ReviewAuthor.Reviewer, null, file, startLine, endLine, message);

    /// <summary>
    /// Flags a person posted via a bot on the job's tracker topic (spec 1.16, e.g. the channel's
    /// <c>!note</c> command): like the reviewer's, unless <see cref="AcknowledgedAt"/> says the
    /// assistant already handled it.
    /// </summary>
    public static JobReviewEntry HumanFlag(
        JobId jobId, int round, string postedByExternalId, string file, int? startLine, int? endLine,
        string text) =>
        CreateFlag(jobId, round, ReviewAuthor.Human, postedByExternalId, file, startLine, endLine, text);

    /// <summary>A flag the assistant raised for itself while working (spec 1.16's <c>flag_file</c> builtin).</summary>
    public static JobReviewEntry AssistantFlag(
        JobId jobId, int round, string postedByExternalId, string file, int? startLine, int? endLine,
        string text) =>
        CreateFlag(jobId, round, ReviewAuthor.Assistant, postedByExternalId, file, startLine, endLine, text);

    /// <summary>Attaches a comment to a round; no file anchor, never acknowledged.</summary>
    public static JobReviewEntry Message(
        JobId jobId, int round, ReviewAuthor author, ReviewEntryKind kind, string text) =>
        new()
        {
            Id = JobReviewEntryId.New(),
            JobId = jobId,
            Round = round,
            Author = author,
            Kind = kind,
            Text = ValidateText(text),
            CreatedAt = DateTimeOffset.UtcNow,
        };

    /// <summary>A person's chat comment via a bot (spec 1.16); never a flag, never anchored to a file.</summary>
    public static JobReviewEntry HumanMessage(
        JobId jobId, int round, string postedByExternalId, string text) =>
        CreateMessage(jobId, round, ReviewAuthor.Human, postedByExternalId, text);

    /// <summary>The assistant's side of the conversation (spec 1.16's <c>post_message</c> builtin).</summary>
    public static JobReviewEntry AssistantMessage(
        JobId jobId, int round, string postedByExternalId, string text) =>
        CreateMessage(jobId, round, ReviewAuthor.Assistant, postedByExternalId, text);

    /// <summary>
    /// Marks a flag as addressed so the next round can distinguish new feedback from handled
    /// flags. Idempotent: re-acknowledging keeps the original timestamp.
    /// </summary>
    public void Acknowledge() => AcknowledgedAt ??= DateTimeOffset.UtcNow;

    /// <summary>
    /// Shared by the person and assistant chat factories. Kind is always Message here, and File,
    /// StartLine, EndLine and AcknowledgedAt stay null.
    /// </summary>
    private static JobReviewEntry CreateMessage(
        JobId jobId, int round, ReviewAuthor author, string? postedByExternalId, string text) =>
        new()
        {
            Id = JobReviewEntryId.New(),
            JobId = jobId,
            Round = round,
            Author = author,
            PostedByExternalId = ValidatePostedBy(postedByExternalId),
            Kind = ReviewEntryKind.Message,
            Text = ValidateText(text),
            CreatedAt = DateTimeOffset.UtcNow,
        };

    /// <summary>
    /// Every flag goes through here, so ValidateFlag checks the file and range before any flag
    /// exists. The line numbers are then stored exactly as passed.
    /// </summary>
    private static JobReviewEntry CreateFlag(
        JobId jobId, int round, ReviewAuthor author, string? postedByExternalId,
        string file, int? startLine, int? endLine, string text) =>
        new()
        {
            Id = JobReviewEntryId.New(),
            JobId = jobId,
            Round = round,
            Author = author,
            PostedByExternalId = ValidatePostedBy(postedByExternalId),
            Kind = ReviewEntryKind.Flag,
            File = ValidateFlag(file, startLine, endLine),
            StartLine = startLine,
            EndLine = endLine,
            Text = ValidateText(text),
            CreatedAt = DateTimeOffset.UtcNow,
        };

    /// <summary>Normalizes an external bot participant id to <see langword="null"/> when absent.</summary>
    private static string? ValidatePostedBy(string? postedByExternalId)
    {
        // Blank and whitespace-only ids become null, the same value the reviewer's Flag passes, so
        // a blank participant reads as the built-in pipeline.
        if (string.IsNullOrWhiteSpace(postedByExternalId)) return null;

        // Trimmed before the length check, so surrounding spaces neither count toward the 200
        // limit nor get stored.
        var id = postedByExternalId.Trim();
        Guard.MaximumLength(id, nameof(postedByExternalId), MaxPostedByLength);
        return id;
    }

    private static string ValidateText(string text)
    {
        var value = Guard.NotBlank(text);
        Guard.MaximumLength(value, nameof(text), MaxTextLength);
        return value;
    }

    private static string ValidateFlag(string file, int? startLine, int? endLine)
    {
        var value = Guard.NotBlank(file);
        Guard.MaximumLength(value, nameof(file), MaxFileLength);
        ValidateLineRange(startLine, endLine);
        return value;
    }

    private static void ValidateLineRange(int? startLine, int? endLine)
    {
        if (startLine is null)
        {
            if (endLine is not null)
                throw new DomainException("endLine requires startLine.");
            return;
        }

        if (startLine < 1)
            throw new DomainException("startLine must be at least 1.");

        if (endLine is not null && endLine < startLine)
            throw new DomainException("endLine must not be before startLine.");
    }
}
