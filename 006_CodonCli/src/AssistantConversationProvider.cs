using System.Runtime.InteropServices;
using Codon.Contracts.Assistant;

namespace Codon.Cli;

/// <summary>Recoverable failure classes.</summary>
internal enum AssistantErrorKind
{
    Unreachable,
    Unauthorized,
    AccessDenied,
    /// <summary>The same value as AccessDenied, so a refused join stops the watcher like any denial.</summary>
    Forbidden = AccessDenied,
    NotFound,
    BadRequest,
    RateLimited,
    Rejected,
    Failed
}

internal enum AssistantJoinFailure { ConversationNotFound, AccessDenied }

/// <summary>A hub connection for one reserved conversation.</summary>
internal interface IAssistantConversationStream : IAsyncDisposable
{
    Guid ConversationId { get; }

    event Action<IReadOnlyList<RunEventView>> RunEventsReceived;

    /// <summary>
    /// Handlers are awaited as tasks; a null argument reports no join failure.
    /// </summary>
    event Func<AssistantJoinFailure?, Task> Reconnected;

    event Action<Exception> ConnectionLost;
}

internal enum RunOutcome { Completed, Failed }
