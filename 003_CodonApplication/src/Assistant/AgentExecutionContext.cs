/*
 * Holds a user external id and a trusted project id, both null until Assign sets them together;
 * each later Assign call overwrites them.
 */
namespace Codon.Application.Assistant;

public sealed class AgentExecutionContext : IAgentExecutionContext
{
    public string? UserExternalId { get; private set; }

    public Domain.Common.ProjectId? TrustedProjectId { get; private set; }

    public void Assign(string userExternalId, Domain.Common.ProjectId trustedProjectId)
    {
        UserExternalId = userExternalId;
        TrustedProjectId = trustedProjectId;
    }
}
