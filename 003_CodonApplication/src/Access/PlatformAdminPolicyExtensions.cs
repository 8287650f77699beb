using Codon.Domain.Common;

namespace Codon.Application.Access;

/// <summary>Extra convenience methods layered over <see cref="IPlatformAdminPolicy"/>.</summary>
public static class PlatformAdminPolicyExtensions
{
    /// <summary>
    /// Throws <see cref="AccessDeniedException"/> when the current caller is not a platform admin.
    /// </summary>
    public static async Task EnsureAdminAsync(this IPlatformAdminPolicy policy, string action, CancellationToken cancellationToken = default)
    {
        // The action completes the sentence: "manage users" gives "Only platform administrators
        // can manage users."
        if (!await policy.IsAdminAsync(cancellationToken))
        {
            throw new AccessDeniedException($"Only platform administrators can {action}.");
        }
    }
}
