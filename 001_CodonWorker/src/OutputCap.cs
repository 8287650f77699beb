namespace Codon.Worker;

/// <summary>
/// Caps tool output before it reaches the model.
/// </summary>
internal static class OutputCap
{
    /// <summary>The point at which tool output stops being passed on to the model.</summary>
    public const int Max = 8_000;

    /// <summary>
    /// Caps tool output at <see cref="Max"/> characters.
    /// </summary>
    public static string Cap(string text) => text.Length > Max
        ? text[..Max] + "\n… (truncated)"
        : text;
}
