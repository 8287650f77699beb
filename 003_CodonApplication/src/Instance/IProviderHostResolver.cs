using System.Net;

namespace Codon.Application.Instance;

/// <summary>Resolves a provider URL host's addresses for the connectivity and model-discovery
/// probes' private-range guard. Answers internally: a name the resolver can't answer — or a resolver
/// error — resolves to no addresses, and a host that matches no guard re-resolves harmlessly on the
/// outbound socket. Behind a seam so tests substitute a fake instead of answering DNS.</summary>
public interface IProviderHostResolver
{
    /// <summary>
    /// Callers must handle an empty list. It stands for both an unknown name and a resolver
    /// failure.
    /// </summary>
    Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, CancellationToken cancellationToken);
}
