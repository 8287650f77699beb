namespace Codon.Worker;

/// <summary>Runs the docker CLI with separate arguments.</summary>
public interface IDockerRunner
{
    Task<ProcessResult> RunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken);
}
