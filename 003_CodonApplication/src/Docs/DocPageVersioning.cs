using Codon.Application.Abstractions;
using Codon.Domain.Docs;

namespace Codon.Application.Docs;

/// <summary>
/// Shared optimistic-concurrency check for the doc-page aggregate's own
/// version counter.
///
/// Compares the caller's <c>expectedVersion</c> against the page aggregate's
/// <c>Version</c>, so a single counter covers both a direct edit racing another
/// edit and a rollback racing a direct edit made in between.
/// </summary>
internal static class DocPageVersioning
{
    /// <summary>
    /// Exact equality is required. An expected version of 3 fails against a page at 4, and 5 fails
    /// against 4 as well.
    /// </summary>
    public static void EnsureVersionMatches(DocPage page, int expectedVersion)
    {
        // Callers run this after loading and before any mutation, so a conflict leaves the page
        // and its history untouched.
        if (expectedVersion != page.Version)
        {
            throw new ConcurrencyConflictException(
                $"Version conflict: doc page '{page.Id.Value}' changed after it was read. " +
                $"The write was based on version {expectedVersion}, but the page is now at version {page.Version}. " +
                $"Nothing was saved. Re-read the page and re-apply the change against the current version.");
        }
    }
}
