namespace Codon.Contracts.Delivery;

/// <summary>
/// One paired device's connect token: its id, kind (<c>pwa</c> / <c>micro_app</c>), pairing
/// coordinates, and opaque secret. See ADR-0020 (typed delivery contracts).
/// </summary>
public sealed record ConnectTokenParts(
    Guid Id,
    string Kind,
    string ServerUrl,
    string GatewayUrl,
    string Secret);
