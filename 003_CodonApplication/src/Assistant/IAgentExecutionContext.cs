using Codon.Domain.Common;

namespace Codon.Application.Assistant;

/// <summary>The trusted facts bound before a Copilot session starts and observed through AsyncLocal
/// by intercepted agent tools, so engineer-supplied arguments cannot replace the authenticated user
/// or authorize a different repository.</summary>
public interface IAgentExecutionContext
{
    /// <summary>
    /// Null until Assign has run in the current asynchronous flow.
    /// </summary>
    string? UserExternalId { get; }
    ProjectId? TrustedProjectId { get; }
    /// <summary>
    /// Call this before the Copilot session starts, so intercepted tools see it.
    /// </summary>
    void Assign(string userExternalId, ProjectId trustedProjectId);
}
