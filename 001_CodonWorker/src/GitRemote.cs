using System.Text;

namespace Codon.Worker;

/// <summary>
/// A remote as git is handed it: a URL without credentials, which may be written to a checkout's
/// config and shown in output, and the credential carried separately in the environment of the git
/// process, as an authorization header for that host only.
/// </summary>
/// <param name="Url">The remote URL without its user information.</param>
/// <param name="Environment">The variables that carry the credential; null when the URL has none.</param>
public sealed record GitRemote(string Url, IReadOnlyList<(string Key, string Value)>? Environment)
{
    /// <summary>
    /// Splits an authenticated http(s) URL such as <c>https://user:token@host/repo.git</c> into
    /// <c>https://host/repo.git</c> and a basic-auth header scoped to <c>https://host/</c>, passed
    /// through git's <c>GIT_CONFIG_COUNT</c>/<c>GIT_CONFIG_KEY_n</c>/<c>GIT_CONFIG_VALUE_n</c>. Any
    /// other remote (a path, an ssh address, a URL without credentials) is used as it is.
    /// </summary>
    public static GitRemote FromUrl(string authenticatedUrl)
    {
        if (!Uri.TryCreate(authenticatedUrl, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || string.IsNullOrEmpty(uri.UserInfo))
        {
            return new GitRemote(authenticatedUrl, null);
        }

        // Only the user information between "://" and the first "@" after it is cut out; the rest of
        // the URL is kept exactly as written.
        var start = authenticatedUrl.IndexOf("://", StringComparison.Ordinal) + 3;
        var url = authenticatedUrl[..start] + authenticatedUrl[(authenticatedUrl.IndexOf('@', start) + 1)..];
        var credential = Convert.ToBase64String(Encoding.UTF8.GetBytes(Uri.UnescapeDataString(uri.UserInfo)));
        // Scoped to the host, so submodules on other hosts never receive the header.
        return new GitRemote(url,
        [
            ("GIT_CONFIG_COUNT", "1"),
            ("GIT_CONFIG_KEY_0", $"http.{uri.Scheme}://{uri.Authority}/.extraHeader"),
            ("GIT_CONFIG_VALUE_0", "Authorization: Basic " + credential),
        ]);
    }
}

/// <summary>Why a push failed, by git's own wording (see <c>CodonNotes.PushFailureKind</c>).</summary>
public enum PushFailure
{
    NonFastForward,
    Permission,
    Network,
    Rejected,
}
