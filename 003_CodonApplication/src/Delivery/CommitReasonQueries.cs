using Codon.Application.Providers;
using Codon.Contracts.Delivery;
using Codon.Contracts.Providers;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Shared checks and mapping for the commit reason query handlers.
/// </summary>
internal static class CommitReasonQueries
{
    /// <remarks>The reader returns null for a missing reference as well as for a missing file, so callers that need file-absence detail probe the reference separately.</remarks>
    internal static async Task EnsureReferenceAsync(IGitCodeReader reader, ProjectId projectId, string reference, CancellationToken cancellationToken)
    {
        var probe = await reader.ReferenceExistsAsync(projectId.Value, reference, cancellationToken);
        // Only NotFound means the reference is absent; any other failure is reported as the
        // provider being unavailable.
        if (probe.Failure == GitCodeFailure.NotFound)
        {
            throw new DomainException($"Reference '{reference}' was not found in the project's repository.");
        }

        if (probe.Failure is not null)
        {
            throw new ProviderUnavailableException();
        }
    }

    internal static async Task<GitFile> EnsureFileAsync(IGitCodeReader reader, ProjectId projectId, string reference, string path, CancellationToken cancellationToken)
    {
        if (await reader.ReadFileAsync(projectId.Value, reference, path, cancellationToken) is { } file)
        {
            return file;
        }

        // After a null read, the reference is checked so that a missing reference is reported as
        // such rather than as a missing file.
        await EnsureReferenceAsync(reader, projectId, reference, cancellationToken);
        throw MissingFile(path, reference);
    }

    internal static DomainException MissingFile(string path, string reference) =>
        new($"File '{path}' does not exist at reference '{reference}'.");

    /// <summary>Blame for the range, or <see langword="null"/> when the reference, file, or line range is unknown at it.</summary>
    internal static async Task<IReadOnlyList<GitBlameHunk>?> BlameAsync(IGitCodeReader reader, ProjectId projectId, string reference, string path, int startLine, int endLine, CancellationToken cancellationToken)
    {
        try
        {
            // Timeouts and HTTP failures become null so callers fall back to unfiltered reasons. A
            // cancellation the caller requested still propagates.
            return await reader.BlameRangeAsync(projectId.Value, reference, path, startLine, endLine, cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A timeout, not a client abandonment — fall back rather than failing the query.
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// Bounds are inclusive and a null bound is open. A record 5–open intersects a query for 10–12,
    /// and a record 1–4 does not.
    /// </summary>
    internal static bool Intersects(CommitReason record, int startLine, int endLine) =>
        (record.StartLine is null || record.StartLine <= endLine)
        && (record.EndLine is null || record.EndLine >= startLine);

    internal static CommitReasonView ToView(CommitReason record) => new(
        record.CommitSha,
        record.StartLine,
        record.EndLine,
        record.Reason,
        record.Agent,
        record.JobId?.Value,
        record.WorkItemId?.Value,
        record.RecordedAt);
}
