using System;
using System.Collections.Generic;

namespace Codon.Contracts.Assistant;

/// <summary>
/// A conversation message for display. The author is a structural fact;
/// what an agent does with it (suppressed, echoed as a peer utterance) is the
/// agent's policy, not the wire contract's.
/// </summary>
public sealed record ChatMessageView(
    Guid Id,
    long Seq,
    string Role,
    string Content,
    ChatAuthor Author,
    Guid? RunId,
    DateTimeOffset CreatedAt);

/// <summary>
/// A run event for display. The payload is carried verbatim; the client reads
/// the fields relevant to the kind.
/// </summary>
public sealed record RunEventView(
    Guid RunId,
    long Seq,
    string Kind,
    string? Text,
    string? ToolName,
    string? Data);

/// <summary>The conversation's active (non-terminal) run, with its id for stream attach.</summary>
public sealed record ActiveRunView(Guid Id, string Status);

/// <summary>
/// A terminal (Ended or Failed) run of a conversation.
/// </summary>
public sealed record EndedRunView(Guid Id, string Status, string? Message, DateTimeOffset CreatedAt);

/// <summary>
/// Everything needed to restore a conversation: its messages, whether a run
/// is in flight, and that run's event journal (for resuming at a seq).
/// </summary>
public sealed record ConversationDetail(
    Guid Id,
    string? Title,
    IReadOnlyList<ChatMessageView> Messages,
    ActiveRunView? ActiveRun,
    /// <summary>Events of the active run (replayed live by stream attach), or null.</summary>
    IReadOnlyList<RunEventView>? ActiveRunEvents,
    /// <summary>The terminal runs' token + result, interleaved by time.</summary>
    IReadOnlyList<RunEventView> HistoryEvents,
    IReadOnlyList<EndedRunView> EndedRuns,
    /// <summary>The active run's API tokens for its current iteration. Null before usage is observed.</summary>
    long? ContextUsedTokens,
    /// <summary>The active run profile's context window limit. Null when unknown.</summary>
    long? ContextLimitTokens);

/// <summary>
/// The request to start a conversation carries only an optional title. Title may be null, which
/// matches the nullable Title that ConversationDetail returns for a conversation.
/// </summary>
public sealed record StartConversationRequest(string? Title);
