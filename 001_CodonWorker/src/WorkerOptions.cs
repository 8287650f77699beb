namespace Codon.Worker;

/// <summary>
/// Where the agent's tools run: inside the job's Docker container, or directly on the host machine.
/// Any value other than <see cref="Native"/> selects the container backend.
/// </summary>
public enum ExecutionMode
{
    Docker,
    Native,
}

/// <summary>
/// The worker's configuration, read through <c>IOptions&lt;WorkerOptions&gt;</c>; the CLI builds one
/// directly for a single job.
/// </summary>
public sealed class WorkerOptions
{
    /// <summary>The name the worker announces to the gateway.</summary>
    public string Name { get; set; } = Environment.MachineName;

    /// <summary>How many jobs the worker runs at once.</summary>
    public int Capacity { get; set; } = 1;

    /// <summary>The mode used when a job names none or an unknown one.</summary>
    public ExecutionMode ExecutionMode { get; set; } = ExecutionMode.Docker;

    /// <summary>The agent runtime's home directory; null keeps the runtime's own default.</summary>
    public string? CopilotHome { get; set; }

    /// <summary>The directory holding one workspace per job, named by the job's GUID.</summary>
    public string WorkspaceRoot { get; set; } = Path.Combine(Path.GetTempPath(), "codon-workspaces");

    /// <summary>The base image a job's default sandbox is built from; an apt-based Linux image.</summary>
    public string JobImage { get; set; } = "ubuntu:24.04";

    /// <summary>The time budget of one command.</summary>
    public TimeSpan CommandTimeout { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>The time budget of an image build, longer than <see cref="CommandTimeout"/>.</summary>
    public TimeSpan BuildTimeout { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>How long a command runs before it is detached into a background terminal.</summary>
    public int DetachAfterSeconds { get; set; } = 60;

    /// <summary><see cref="DetachAfterSeconds"/> as a time span.</summary>
    public TimeSpan DetachAfter => TimeSpan.FromSeconds(DetachAfterSeconds);

    /// <summary>The longest base64 image a tool result may hand the model.</summary>
    public int MaxScreenshotBase64Length { get; set; } = 3_500_000;

    /// <summary>Whether host-wide docker prunes may run; off by default.</summary>
    public bool AllowHostWideDockerPrune { get; set; }

    /// <summary>How long an unused sandbox image is kept before the disk reclaimer removes it.</summary>
    public TimeSpan ImageRetention { get; set; } = TimeSpan.FromDays(7);

    /// <summary>The most bytes the unused sandbox images may take together; 0 sets no cap.</summary>
    public long MaxImageBytes { get; set; }
}
