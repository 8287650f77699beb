/*
 * Immutable user record whose two feature flags default to false when omitted.
 */
namespace Codon.Contracts.Auth;

public sealed record CurrentUserResponse(
    string Id,
    string Username,
    string? AvatarUrl,
    bool ReportToolEnabled = false,
    bool IsAdmin = false);
