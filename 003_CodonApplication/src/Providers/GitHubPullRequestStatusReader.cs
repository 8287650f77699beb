#nullable enable

using System;
using System.Text.Json.Serialization;
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;

namespace Codon.Application.Providers;

/// <summary>
/// A merge request snapshot (simplified branch-centric view).
/// </summary>
public sealed record GitMergeRequest(
    long Iid,
    string Title,
    string State,
    string SourceBranch,
    string TargetBranch,
    string AuthorUsername,
    string WebUrl,
    bool Draft,
    DateTimeOffset? UpdatedAt);

/// <summary>
/// Raised when the git provider cannot be reached and project data is temporarily unavailable.
/// </summary>
public sealed class ProviderUnavailableException : Exception
{
    /// <summary>
    /// Carries a fixed retry-later message and no inner exception, so the original provider failure
    /// is never passed along to whoever catches this.
    /// </summary>
    public ProviderUnavailableException()
        : base("The git provider is unreachable; project data is temporarily unavailable. Try again shortly.")
    {
    }
}
