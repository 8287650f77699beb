namespace Codon.Worker;

internal static class Secrets
{
    /// <summary>Removes a secret URL, and the credentials inside it, that may have appeared in authentication failure text.</summary>
    public static string Redact(string text, string secretUrl, string placeholder)
    {
        // An empty secret would make Replace throw, so the text is returned unchanged.
        if (string.IsNullOrEmpty(secretUrl))
        {
            return text;
        }
        var redacted = text.Replace(secretUrl, placeholder, StringComparison.Ordinal);
        if (!Uri.TryCreate(secretUrl, UriKind.Absolute, out var parsed) || string.IsNullOrEmpty(parsed.UserInfo))
        {
            return redacted;
        }
        // Credentials are also removed where they appear outside the full URL.
        return redacted.Replace(parsed.UserInfo, "<redacted>", StringComparison.Ordinal);
    }
}
