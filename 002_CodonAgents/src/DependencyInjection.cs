/*
 * Binds CopilotAgentOptions through the configure callback and registers the client host and agent
 * runner as singletons, so both live for the container's lifetime.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Codon.Agents;

public static class DependencyInjection
{
    /// <summary>Registers the Codon GitHub Copilot agent runner.</summary>
    public static IServiceCollection AddCopilotAgents(
        this IServiceCollection services,
        Action<Codon.Application.Agents.CopilotAgentOptions> configure)
    {
        services.Configure(configure);
        services.AddSingleton<CopilotClientHost>();
        services.AddSingleton<IAgentRunner, CopilotAgentRunner>();
        return services;
    }
}
