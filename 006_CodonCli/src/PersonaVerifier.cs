namespace Codon.Cli;

/// <summary>
/// Whether a configured persona still authenticates with the daemon.
/// </summary>
internal sealed record VerifyResult(VerifyStatus Status, VerifiedUser? User, string? Detail)
{
    /// <summary>
    /// Only Valid carries a user and only Unreachable carries a detail; Invalid carries neither.
    /// </summary>
    public static VerifyResult Valid(VerifiedUser user) => new(VerifyStatus.Valid, user, null);

    /// <summary>Refused by the daemon: the token is unknown, revoked, or rotated out.</summary>
    public static VerifyResult Invalid() => new(VerifyStatus.Invalid, null, null);

    /// <summary>
    /// A daemon, proxy, or network fault stopped this read from being answered.
    /// It says nothing about the token itself.
    /// </summary>
    public static VerifyResult Unreachable(string detail) => new(VerifyStatus.Unreachable, null, detail);
}

/// <summary>
/// Unreachable must not be read as Invalid: it says nothing about the token.
/// </summary>
internal enum VerifyStatus
{
    /// <summary>The daemon accepted the token.</summary>
    Valid,

    /// <summary>The daemon refused it.</summary>
    Invalid,

    /// <summary>Nothing — configuration, token storage, or daemon — could answer.</summary>
    Unreachable,
}

/// <summary>A persona the daemon recognized.</summary>
internal sealed record VerifiedUser(string Name, string Label);
