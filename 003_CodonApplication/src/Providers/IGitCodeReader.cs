using Codon.Contracts.Providers;

namespace Codon.Application.Providers;

/// <summary>Provider-agnostic code browsing for the UI: branches, files, diffs and merge requests.</summary>
public interface IGitCodeReader
{
    /// <summary>Lists the project's branches.</summary>
    Task<IReadOnlyList<GitBranch>> ListBranchesAsync(string projectId, CancellationToken cancellationToken = default);

    /// <summary>Whether a branch, tag or commit reference exists in the project.</summary>
    Task<GitCodeResult<bool>> ReferenceExistsAsync(string projectId, string reference, CancellationToken cancellationToken = default);

    /// <summary>Lists a folder's entries; <paramref name="path" /> is the root folder when empty.</summary>
    Task<GitCodeResult<IReadOnlyList<GitTreeEntry>>> ListTreeAsync(
        string projectId, string reference, string path, CancellationToken cancellationToken = default);

    /// <summary>Searches the project's text files for a term.</summary>
    Task<GitCodeResult<IReadOnlyList<GitSearchMatch>>> SearchContentAsync(
        string projectId, string reference, string query, CancellationToken cancellationToken = default);

    /// <summary>Reads one file at the given ref.</summary>
    Task<GitFile> ReadFileAsync(string projectId, string reference, string path, CancellationToken cancellationToken = default);

    /// <summary>Per-line blame for an inclusive 1-based line range, as contiguous hunks.</summary>
    Task<IReadOnlyList<GitBlameHunk>> BlameRangeAsync(
        string projectId, string reference, string path, int startLine, int endLine, CancellationToken cancellationToken = default);

    /// <summary>Merge requests of a state: opened, merged, closed or all.</summary>
    Task<IReadOnlyList<GitMergeRequest>> ListMergeRequestsAsync(
        string projectId, string state, CancellationToken cancellationToken = default);

    /// <summary>Token-bearing clone URL for the project.</summary>
    Task<string> GetAuthenticatedCloneUrlAsync(string projectId, CancellationToken cancellationToken = default);
}
