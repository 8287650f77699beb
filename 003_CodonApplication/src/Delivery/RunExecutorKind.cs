namespace Codon.Application.Delivery;

/// <summary>Names of the two run executors a per-run slot can be routed to (see
/// <c>RoutingExecutor</c>). A source-stored discriminant rather than an inline string literal at
/// each construction/comparison site, so a rename refactors cleanly and a typo can't silently
/// route a slot to the wrong executor.</summary>
public enum RunExecutorKind
{
    /// <summary>
    /// Compare against these members, never against string literals, so a typo fails to compile.
    /// </summary>
    Pool,
    Native,
}
