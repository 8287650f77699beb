namespace Codon.Application.Instance;

/// <summary>The distinct ways the settings discovery button's probes fail — the panel shows the
/// matching hint. For both Gemini and OpenAI-compatible probes, <c>Unreachable</c> means the provider host didn't
/// resolve or refused the connection (bad base URL), while <c>ProviderError</c> means it resolved
/// but rejected the request — an auth failure names the key.</summary>
public enum ProviderModelsFailure
{
    Unreachable,
    ProviderError,
    /// <summary>
    /// The probe ran out of time. This differs from Unreachable, which means a failed resolution or
    /// a refused connection.
    /// </summary>
    Timeout,
    Unparseable,
}
