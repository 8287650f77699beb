namespace Codon.Application.Delivery;

/// <summary>
/// Minting and fingerprinting for no-login workers' static tokens — the application-layer mirror of
/// <see cref="ILlmAuthTokenGenerator"/>, kept separate because a worker token names a *single worker's
/// own* project-access credential (deliberately not the same credential a worker cleans up after itself,
/// see <see cref="JobTokenIngestion"/>'s scope doc), while the LLM token names a per-job credential that
/// worker must delete once its job completes.
/// </summary>
public interface IWorkerTokenGenerator
{
    /// <summary>
    /// Returns the raw secret to hand to the worker. Store only its Hash, since every lookup goes
    /// by the digest.
    /// </summary>
    string NewSecret();

    /// <summary>One-way digest of the presented secret, indexed at rest so a request can pinpoint the
    /// one worker the caller claims without verifying the secret against every worker up front.</summary>
    string Hash(string secret);
}
