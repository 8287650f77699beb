using Codon.Contracts.Providers;

namespace Codon.Application.Providers;

/// <summary>
/// Browses a provider project's repository through the provider's API: refs, commits, diffs, file
/// history, blame, files and comparisons.
/// </summary>
public interface IGitRepositoryBrowser
{
    /// <summary>Resolves a ref name to its commit SHA.</summary>
    Task<GitCodeResult<string>> ResolveRefAsync(string projectId, string reference, CancellationToken cancellationToken = default);

    /// <summary>One commit with its files; the diffs come from <see cref="GetCommitDiffsAsync" />.</summary>
    Task<GitCodeResult<GitCommitDetail>> GetCommitAsync(string projectId, string reference, CancellationToken cancellationToken = default);

    /// <summary>The commit's file diffs.</summary>
    Task<GitCodeResult<IReadOnlyList<GitFileDiff>>> GetCommitDiffsAsync(string projectId, string commit, CancellationToken cancellationToken = default);

    /// <summary>The commits that touched one file.</summary>
    Task<GitCodeResult<IReadOnlyList<GitCommitInfo>>> GetFileHistoryAsync(
        string projectId, string reference, string path, CancellationToken cancellationToken = default);

    /// <summary>Per-line blame for a file, as hunks.</summary>
    Task<GitCodeResult<IReadOnlyList<GitBlameHunk>>> BlameFileAsync(
        string projectId, string reference, string path, CancellationToken cancellationToken = default);

    /// <summary>The project's tags.</summary>
    Task<GitCodeResult<IReadOnlyList<GitTag>>> ListTagsAsync(string projectId, CancellationToken cancellationToken = default);

    /// <summary>The diff between two refs.</summary>
    Task<GitCodeResult<IReadOnlyList<GitFileDiff>>> CompareRefsAsync(
        string projectId, string fromReference, string toReference, CancellationToken cancellationToken = default);

    /// <summary>Branches and tags of the project.</summary>
    Task<GitCodeResult<GitRefListing>> ListRefsAsync(string projectId, CancellationToken cancellationToken = default);

    /// <summary>One file read back over the API.</summary>
    Task<GitCodeResult<GitFile>> ReadFileAsync(
        string projectId, string reference, string path, CancellationToken cancellationToken = default);

    /// <summary>One file as raw bytes.</summary>
    Task<GitCodeResult<GitRawFile>> ReadRawFileAsync(
        string projectId, string reference, string path, CancellationToken cancellationToken = default);
}
