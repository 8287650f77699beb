using System.Net;

namespace Codon.Contracts.Providers;

/// <summary>
/// Wire body for a failed git read. <see cref="Reason"/> is one of <see cref="Reasons"/>; the client
/// classifies from this bounded field, never by parsing <see cref="Message"/> (which is operator-facing).
/// </summary>
public sealed record GitCodeFailureResponse(string Reason, string Message)
{
    /// <summary>The bounded reason values carried in <see cref="GitCodeFailureResponse.Reason"/>.</summary>
    public static class Reasons
    {
        /// <summary>
        /// These strings are the wire contract matched by FromReason, so renaming one makes clients
        /// still sending the old value read it as ProviderUnavailable. This value is also the
        /// catch-all: any failure kind not named in Status or For goes out as 503 with this reason.
        /// </summary>
        public const string ProviderUnavailable = "provider_unavailable";
        public const string NotFound = "not_found";
        public const string RateLimited = "rate_limited";
        /// <summary>
        /// Sent with 501 Not Implemented, unlike the 429 and 503 cases; its message carries no
        /// retry hint.
        /// </summary>
        public const string Unsupported = "unsupported";
    }

    /// <summary>HTTP status for a failure kind.</summary>
    public static int Status(GitCodeFailure failure) => failure switch
    {
        GitCodeFailure.NotFound => (int)HttpStatusCode.NotFound,
        GitCodeFailure.RateLimited => (int)HttpStatusCode.TooManyRequests,
        GitCodeFailure.Unsupported => (int)HttpStatusCode.NotImplemented,
        _ => (int)HttpStatusCode.ServiceUnavailable,
    };

    /// <summary>The wire body for a failure kind, with operator-facing prose.</summary>
    public static GitCodeFailureResponse For(GitCodeFailure failure) => failure switch
    {
        GitCodeFailure.NotFound => new GitCodeFailureResponse(
            Reasons.NotFound, "The requested reference, path or tag does not exist in the project's repository."),
        GitCodeFailure.RateLimited => new GitCodeFailureResponse(
            Reasons.RateLimited, "The git provider rate-limited the request. Try again shortly."),
        GitCodeFailure.Unsupported => new GitCodeFailureResponse(
            Reasons.Unsupported, "The git provider does not support this repository read."),
        _ => new GitCodeFailureResponse(
            Reasons.ProviderUnavailable, "The git provider could not be reached or did not answer in time. Try again shortly."),
    };

    /// <summary>Maps a wire <paramref name="reason"/> back to a kind. Unknown reasons read as provider-unavailable.</summary>
    public static GitCodeFailure FromReason(string reason) => reason switch
    {
        Reasons.NotFound => GitCodeFailure.NotFound,
        Reasons.RateLimited => GitCodeFailure.RateLimited,
        Reasons.Unsupported => GitCodeFailure.Unsupported,
        _ => GitCodeFailure.ProviderUnavailable,
    };
}
