#nullable enable

using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Providers;
using Codon.Domain.Common;

namespace Codon.Application.Providers;

/// <summary>Read the selected project's linked repository branches and tags.</summary>
public sealed record GetRepositoryRefsQuery(ProjectId ProjectId) : IQuery<GitCodeResult<GitRefListing>>;
