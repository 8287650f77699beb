namespace Codon.Contracts.Delivery;

/// <summary>Result of verifying a device token.</summary>
/// <param name="IsValid">Whether the token was accepted.</param>
/// <param name="UserExternalId">The external id of the user that owns the device.</param>
/// <param name="UserName">The name of the user that owns the device.</param>
/// <param name="Avatar">The avatar of the owning user, if any.</param>
/// <param name="Label">The device label, if any.</param>
public sealed record VerifiedDeviceToken(bool IsValid, string UserExternalId, string UserName, string? Avatar, string? Label);
