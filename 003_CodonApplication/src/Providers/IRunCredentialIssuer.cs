namespace Codon.Application.Providers;

/// <summary>
/// Mints and revokes run-scoped clone credentials through the git provider.
/// </summary>
public interface IRunCredentialIssuer
{
    /// <summary>Mints a credential that expires after <paramref name="validity" /> for the workspace's starter.</summary>
    Task<RunCloneCredential> IssueAsync(
        string projectId, string starterExternalId, string label, TimeSpan validity, CancellationToken cancellationToken = default);

    /// <summary>Revokes the credential through the provider.</summary>
    Task RevokeAsync(string projectId, string tokenId, CancellationToken cancellationToken = default);
}
