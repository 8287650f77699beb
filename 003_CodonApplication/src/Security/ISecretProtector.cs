namespace Codon.Application.Security;

/// <summary>
/// Protects small provider secrets at rest. Callers hand back opaque ciphertext and get plaintext only
/// where the secret is used.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// Returns opaque ciphertext to store instead of the plaintext.
    /// </summary>
    string Protect(string plaintext);

    /// <summary>
    /// Reverses Protect, giving back the plaintext.
    /// </summary>
    string Unprotect(string ciphertext);
}
