namespace Codon.Application.Delivery;

using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;

/// <summary>Reads a project's total token spend as the AI workers report it (invariant 6).</summary>
public sealed record GetProjectSpendQuery(ProjectId ProjectId) : IQuery<ProjectSpendView>;

/// <summary>
/// Reads the project's spend: every job's reported token use, summed. Access-gated to read,
/// because the numbers are the builder's bill; zero until a worker reports any.
/// </summary>
public sealed class GetProjectSpendQueryHandler : IQueryHandler<GetProjectSpendQuery, ProjectSpendView>
{
    private readonly IJobRepository jobs;
    private readonly IProjectAccessPolicy access;

    public GetProjectSpendQueryHandler(IJobRepository jobs, IProjectAccessPolicy access)
    {
        this.jobs = jobs;
        this.access = access;
    }

    public async Task<ProjectSpendView> HandleAsync(GetProjectSpendQuery query, CancellationToken cancellationToken)
    {
        // The totals are the builder's bill, so access is checked before anything is summed.
        await this.access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        // No ceiling or budget status applies at the project level. The raw sum is returned as is.
        long tokensUsed = await this.jobs.SumTokensByProjectAsync(query.ProjectId, cancellationToken);
        return new ProjectSpendView(tokensUsed);
    }
}
