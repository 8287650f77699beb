namespace Codon.Cli;

/// <summary>Malformed command-line arguments; the message is shown alongside the usage text.</summary>
internal sealed class UsageException(string message) : Exception(message);
