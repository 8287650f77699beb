/*
 * Lists a project's repository tree at a reference and an optional path, after the access check.
 * The reader returns a result that carries a failure, a truncation flag and the entries. On
 * success the entries are deduplicated by path, and truncation only adds a warning log. Any
 * failure is turned into an exception.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Codon.Domain.Common;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Providers;

namespace Codon.Application.Providers;

public sealed record ListRepositoryTreeQuery(ProjectId ProjectId, string Reference, string? Path) : IQuery<IReadOnlyList<GitTreeEntry>>;

public sealed partial class ListRepositoryTreeQueryHandler : IQueryHandler<ListRepositoryTreeQuery, IReadOnlyList<GitTreeEntry>>
{
    private IGitCodeReader _reader;
    private IProjectAccessPolicy _access;
    private ILogger<ListRepositoryTreeQueryHandler> _logger;

    public ListRepositoryTreeQueryHandler(IGitCodeReader reader, IProjectAccessPolicy access, ILogger<ListRepositoryTreeQueryHandler> logger)
    {
        _reader = reader; _access = access; _logger = logger;
    }

    public async Task<IReadOnlyList<GitTreeEntry>> HandleAsync(ListRepositoryTreeQuery query, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        var result = await _reader.ListTreeAsync(query.ProjectId.Value, query.Reference, query.Path, cancellationToken);

        // A null failure means success, even when the entries were truncated.
        if (result.Failure is null)
        {
            if (result.Truncated)
            {
                // The log template takes a string, so a missing path is logged as empty.
                LogTreeListingTruncated(query.ProjectId, query.Reference, query.Path ?? string.Empty);
            }

            // DistinctBy keeps the first entry for each path, so two entries that are both at path
            // src come back as one. Null entries give an empty list.
            return result.Value?.DistinctBy(entry => entry.Path).ToList() ?? [];
        }

        // NotFound names the path when one was given and otherwise names the reference. Any other
        // failure becomes ProviderUnavailableException.
        throw result.Failure switch
        {
            GitCodeFailure.NotFound => new DomainException(
                query.Path is null
                    ? $"Reference '{query.Reference}' was not found in the project's repository."
                    : $"Path '{query.Path}' was not found at reference '{query.Reference}' in the project's repository."),
            _ => new ProviderUnavailableException()
        };
    }

    /// <summary>
    /// The LoggerMessage attribute supplies this partial method's body, which is why the class is
    /// declared partial.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "Tree listing for project {ProjectId} at {Reference} ({Path}) exceeded the bounded size and was truncated.")]
    private partial void LogTreeListingTruncated(ProjectId projectId, string reference, string path);
}
