namespace Codon.Worker;

/// <summary>
/// A process's exit code and captured output, with an optional notice.
/// </summary>
public readonly record struct ProcessResult(int ExitCode, string Output, string? Notice = null)
{
    /// <summary>
    /// Only exit code 0 counts. A timeout reports -1, so it never does.
    /// </summary>
    public bool Ok => ExitCode == 0;

    /// <summary>What the model sees: the notice, when there is one, above the output.</summary>
    public string Text => Notice is null ? Output : $"{Notice}\n{Output}";
}
