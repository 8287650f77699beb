/*
 * Reads one file from a project's repository at a given reference and path. The handler awaits the
 * access check first, then hands the raw project id, reference and path to the reader and returns
 * its file as is.
 */
using System.Threading;
using System.Threading.Tasks;
using Codon.Domain.Common;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Providers;

namespace Codon.Application.Providers;

public sealed record ReadRepositoryFileQuery(ProjectId ProjectId, string Reference, string Path) : IQuery<GitFile>;

public sealed class ReadRepositoryFileQueryHandler : IQueryHandler<ReadRepositoryFileQuery, GitFile>
{
    private IGitCodeReader _reader;
    private IProjectAccessPolicy _access;

    public ReadRepositoryFileQueryHandler(IGitCodeReader reader, IProjectAccessPolicy access)
    {
        _reader = reader; _access = access;
    }

    public async Task<GitFile> HandleAsync(ReadRepositoryFileQuery query, CancellationToken cancellationToken)
    {
        // An exception here stops the handler before any file is read.
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        return await _reader.ReadFileAsync(query.ProjectId.Value, query.Reference, query.Path, cancellationToken);
    }
}
