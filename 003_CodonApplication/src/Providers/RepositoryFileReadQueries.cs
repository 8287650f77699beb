#nullable enable

using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Providers;
using Codon.Domain.Common;

namespace Codon.Application.Providers;

/// <summary>Read a bounded file window by line or byte at a branch, tag, or commit.</summary>
public sealed record GetRepositoryFileQuery(
    ProjectId ProjectId,
    string Reference,
    string Path,
    int? StartLine,
    int? LineLimit,
    int? ByteOffset,
    int? ByteLimit) : IQuery<GitCodeResult<GitFileWindow>>;

/// <summary>Read a raw file at a branch, tag, or commit.</summary>
public sealed record GetRepositoryRawFileQuery(
    ProjectId ProjectId,
    string Reference,
    string Path) : IQuery<GitCodeResult<GitRawFile>>;
