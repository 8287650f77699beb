/*
 * Runs a job's agent inside one Docker container and handles that container's whole life.
 * PrepareAsync has to start the container before any other call: it tries the repository's sandbox
 * dockerfile first, layers the requested desktop or browser features on top, and falls back to the
 * default image when the build or the start fails. ExecAsync goes through ContainerExec, which
 * adds the restart recovery. WriteTextAsync and CopyOutAsync move file contents through host temp
 * files with `docker cp`. The optional ledger is told about each image built or started, and
 * CleanupAsync removes the container, then purges the workspace unless it must be kept.
 */
using Codon.Worker.Contracts;

namespace Codon.Worker;

/// <summary>
/// Runs the agent's commands inside a Docker container (docs/SECURITY.md, isolation layer 2).
/// </summary>
public sealed class DockerExecutionBackend(
    string container, string workspace, WorkerOptions options,
    IReadOnlyList<Variable> environment, ResourceLedger? ledger = null) : IExecutionBackend
{
    /// <summary>
    /// HostPath and ParentDirectory treat this as a Unix path with no trailing slash.
    /// </summary>
    public string WorkDir => "/workspace";
    public string HostWorkDir => workspace;
    public string TerminalDir => "/tmp/codon-term";
    public bool IsContainer => true;
    /// <summary>
    /// Makes the shell a login shell (`bash -lc &lt;command&gt;`) inside the container.
    /// </summary>
    public string ShellFlags => "-lc";
    public HostAccess HostAccess => HostAccess.Unrestricted;
    /// <summary>The container's name — what a sandbox tool's recovery points the agent at.</summary>
    public string ContainerName => container;
    public string EnvironmentPhrase => "inside the project's container";

    public string EnvironmentPrompt =>
        "You work entirely inside one Docker container. `/workspace` is your project — the git checkout — and\n" +
        "your default location: a bare path like `src/App.cs` is relative to `/workspace`, and you reach\n" +
        "anything else in the container with an absolute path (for example `/tmp` for scratch space). The file\n" +
        "tools (`read`, `write`, `create`, `edit`, `list`, `grep`) and `bash` operate on the same container\n" +
        "filesystem, so an edit is immediately visible to `bash` and vice versa. Read and edit with the file\n" +
        "tools; build, test and run with `bash`.";

    public string SandboxPrompt =>
        "Your sandbox:\n" +
        $"- You work inside a Docker container built from `{Sandbox.Dockerfile}` at the repository root.\n" +
        "  That file defines the tooling available to your `bash` (SDKs, compilers, package managers, CLIs).\n" +
        $"- If a tool you need is missing, do not install it ad-hoc for this run only. Instead edit (or create)\n" +
        $"  `{Sandbox.Dockerfile}` to include it, then call `recreate_sandbox` so it is baked into the image\n" +
        "  and cached for every future run. Base it on `ubuntu` unless the project needs otherwise. Commit the\n" +
        "  dockerfile with your work.\n" +
        "- Keep rebuilds fast: start the dockerfile with `# syntax=docker/dockerfile:1` and wrap every apt install in\n" +
        "  a BuildKit cache mount so downloaded packages persist across builds, for example\n" +
        "  `RUN --mount=type=cache,target=/var/cache/apt,sharing=locked --mount=type=cache,target=/var/lib/apt,sharing=locked apt-get update && apt-get install -y --no-install-recommends <packages>`.\n" +
        "  When you use the cache mount, do not `rm -rf /var/lib/apt/lists/*`. Cache other package managers the same\n" +
        "  way (`/root/.npm`, `/root/.cache/pip`, `/root/.cargo` and so on).\n" +
        "- Use `docker_status` to inspect your own container. You can only affect your own sandbox.\n" +
        "- Any command that runs longer than a minute (a dev server, a `watch` build) is automatically\n" +
        "  detached into a background terminal and hands you its id; never wait on such a task. Inspect\n" +
        "  it with `read_terminal`, send input with `run_in_terminal`, and stop it with `kill_terminal`\n" +
        "  once you are done — don't leave servers running.";

    /// <param name="reporter">
    /// Shown in the chat as live status: a sandbox image build is minutes of wall time with no tool
    /// activity.
    /// </param>
    public async Task<string?> PrepareAsync(AssignJob job, JobReporter reporter, CancellationToken cancellationToken)
    {
        // Holds the reason the project sandbox was abandoned. It stays null when the repository
        // has no dockerfile, so the default-image path then returns null.
        string? sandboxError = null;
        if (Sandbox.HasDockerfile(workspace))
        {
            var tag = Sandbox.ImageTag(job.ProjectId);
            // The build output is posted as a terminal event, cut to 4000 characters by Trim.
            var build = await reporter.WhileWorkingAsync("Building sandbox image from " + Sandbox.Dockerfile, token =>
                Sandbox.BuildAsync(workspace, tag, token, options.BuildTimeout), cancellationToken);
            await reporter.EventAsync("terminal", Trim(build.Output), cancellationToken);
            if (build.Ok)
            {
                ledger?.TrackImage(Sandbox.TagReference(tag));
                // The returned image is the feature image tag when provisioning succeeded, and
                // otherwise the plain sandbox tag with featuresReady false.
                var (image, featuresReady) = await ApplyFeaturesAsync(job, tag, reporter, cancellationToken);
                await reporter.EventAsync("log", "Starting container from the project sandbox…", cancellationToken);
                var sgo = await Sandbox.StartAsync(container, workspace, image, cancellationToken, options.CommandTimeout, job.DesktopEnvironment, SandboxEnvironment);
                if (sgo.Ok)
                {
                    // Touches the image that was actually started, which may be the feature tag
                    // rather than the sandbox tag.
                    ledger?.TouchImage(Sandbox.TagReference(image));
                    DisableUnavailableFeatures(job, featuresReady);
                    return null;
                }
                sandboxError = sgo.Output;
                await reporter.EventAsync("error", "Sandbox container failed to start; falling back to the default image.", cancellationToken);
                // Removes the half-started container before the fallback start below, which reuses
                // the same container name.
                await Sandbox.RemoveAsync(container, cancellationToken, options.CommandTimeout);
            }
            else
            {
                // Surface the real failure — compile/pull errors or the missing-BuildKit hint — so the agent
                // can fix it.
                var failure = build.Output;
                var buildx = build.Output;
                // Whether buildx is available chooses the hint that BuildFailureSuffix appends to
                // the raw build output.
                var buildxAvailable = await Sandbox.BuildxAvailableAsync();
                sandboxError = failure + Sandbox.BuildFailureSuffix(buildx, buildxAvailable);
                await reporter.EventAsync("error", "Sandbox build failed; falling back to the default image.", cancellationToken);
            }
        }

        // Default image (explicit fallback, recorded in the transcript).
        var defaultImage = await EnsureDefaultImageAsync(reporter, cancellationToken);
        var (defaultFeatureImage, defaultReady) = await ApplyFeaturesAsync(job, defaultImage, reporter, cancellationToken);
        await reporter.EventAsync("log", "Starting container from " + defaultImage + "…", cancellationToken);
        // The log names the default image, but the container starts from the feature image built
        // on top of it when provisioning succeeded.
        var go = await Sandbox.StartAsync(container, workspace, defaultFeatureImage, cancellationToken, options.CommandTimeout, job.DesktopEnvironment, SandboxEnvironment);
        // The fallback has no further fallback, so a failed start here ends preparation with an
        // exception instead of a diagnostic.
        if (!go.Ok) throw new InvalidOperationException("Container start failed: " + go.Output);
        ledger?.TouchImage(Sandbox.TagReference(defaultFeatureImage));
        DisableUnavailableFeatures(job, defaultReady);
        // A non-null value here means the container is running, but from the default image instead
        // of the project's sandbox.
        return sandboxError;
    }

    public async Task CleanupAsync(bool preserveWorkspace, CancellationToken cancellationToken)
    {
        // The container is removed in every case; the workspace is purged only when the caller
        // does not need its files for the answer.
        await Sandbox.RemoveAsync(container, cancellationToken, options.CommandTimeout);
        if (!preserveWorkspace)
            await Sandbox.PurgeWorkspaceAsync(workspace, options.WorkspaceRoot, options.JobImage, cancellationToken, options.CommandTimeout);
    }

    /// <summary>
    /// Recovery's `docker start` uses the worker's CommandTimeout, while the exec and re-exec use
    /// the caller's timeout.
    /// </summary>
    public Task<ProcessResult> ExecAsync(string file, IReadOnlyList<string> args, CancellationToken cancellationToken, TimeSpan? timeout = null) =>
        ContainerExec.ExecAsync(container, file, args, timeout, options.CommandTimeout,
            (f, a, t, b) => ProcessRunner.RunAsync(f, a, t, b), cancellationToken);

    /// <summary>
    /// For example, "/workspace" maps to the workspace itself and "/workspace/src/App.cs" maps to
    /// workspace combined with "src/App.cs". "/tmp/x" and "/workspaceX" both give null, because of
    /// the "/" after WorkDir.
    /// </summary>
    public string? HostPath(string environmentPath) =>
        environmentPath == WorkDir ? workspace
            : environmentPath.StartsWith(WorkDir + "/", StringComparison.Ordinal)
                ? Path.Combine(workspace, environmentPath[(WorkDir.Length + 1)..])
                : null;

    public async Task<string?> WriteTextAsync(string environmentPath, string content, CancellationToken cancellationToken)
    {
        // Container paths are Unix paths - Path.GetDirectoryName mangles them on a Windows host.
        var directory = ParentDirectory(environmentPath);
        // The "--" stops a directory name that starts with "-" from being read as an option to
        // mkdir.
        var mkdir = await ExecAsync("mkdir", ["-p", "--", directory], cancellationToken, options.CommandTimeout);
        if (!mkdir.Ok) return "Could not create the directory " + directory + " in the container.";

        // Probe the target: a directory, an existing file's owner and mode, or nothing yet.
        var target = await ExecAsync("sh",
            ["-c", """
            if [ -d "$1" ]; then echo directory
            elif [ -e "$1" ]; then stat -c '%u %g %a' -- "$1"
            else echo absent
            fi
            """, "_", environmentPath], cancellationToken, options.CommandTimeout);
        // The probe gets the path as $1 (with "_" as $0), so the path is never pasted into the
        // script. The existing owner and mode come from the `stat` line the probe prints for a
        // file that already exists.
        var (kind, existing) = ContainerWriteProbe.Classify(target.Output.Trim());
        if (kind == ContainerWriteTarget.Directory)
            return environmentPath + " is a directory, not a file; write a path that names a file.";
        if (kind == ContainerWriteTarget.Unknown)
            return $"Could not write {environmentPath} in the container: its owner and mode could not be determined ({target.Output}).";
        // A GUID in the name gives each write its own staging file, so concurrent writes never
        // share one.
        var host = Path.Combine(Path.GetTempPath(), $"codon-file-{Guid.NewGuid():n}");
        try
        {
            try
            {
                await File.WriteAllTextAsync(host, content, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A local staging failure is a normal per-file write outcome, returned like every
                // other failure of this method.
                return $"Could not stage the contents of {environmentPath} for the container ({ex.GetType().Name}: {ex.Message}).";
            }
            // Copies straight through ProcessRunner instead of ExecAsync, so a stopped container
            // gets no restart recovery on this step.
            var cp = await ProcessRunner.RunAsync("docker",
                ["cp", host, container + ":" + environmentPath], cancellationToken, options.CommandTimeout);
            if (!cp.Ok) return "Could not write " + environmentPath + " in the container.";
            // Owner and mode are restored only for a file that existed before the write; a new
            // file keeps whatever `docker cp` gives it.
            return existing is null ? null : await RestoreOwnershipAsync(existing, environmentPath, cancellationToken);
        }
        finally
        {
            // Runs on every exit, including the early returns above, so no staging file is left in
            // the temp directory.
            TryDelete(host);
        }
    }

    private async Task<string?> RestoreOwnershipAsync(Ownership ownership, string environmentPath, CancellationToken ct)
    {
        // The uid, gid and mode are placed into the script text, while the path is passed as $1.
        // chmod runs only when chown succeeded.
        var id = await ExecAsync("sh",
            ["-c", $"chown {ownership.Uid}:{ownership.Gid} -- \"$1\" && chmod {ownership.Mode} -- \"$1\"", "_", environmentPath], ct, options.CommandTimeout);
        return id.Ok ? null : $"Wrote {environmentPath} in the container but could not restore its owner and mode ({id.Output}).";
    }

    public async Task<byte[]?> CopyOutAsync(string environmentPath, CancellationToken cancellationToken)
    {
        // The file is copied to a uniquely named host temp file, read, and then deleted.
        var host = Path.Combine(Path.GetTempPath(), $"codon-copy-{Guid.NewGuid():n}");
        var cp = await ProcessRunner.RunAsync("docker",
            ["cp", container + ":" + environmentPath, host], cancellationToken, options.CommandTimeout);
        // Null when `docker cp` fails or leaves no file on the host; the finally still deletes any
        // partial copy.
        try { return cp.Ok && File.Exists(host) ? await File.ReadAllBytesAsync(host, cancellationToken) : null; }
        finally { TryDelete(host); }
    }

    /// <summary>
    /// Bakes DE and browser into the sandbox image so the container boots with them. A failure here
    /// is reported honestly and falls back to the base image rather than failing the whole run.
    /// </summary>
    private async Task<(string Image, bool Ready)> ApplyFeaturesAsync(
        AssignJob job, string baseImage, JobReporter reporter, CancellationToken ct)
    {
        // With neither feature requested, the base image is used unchanged and counts as ready.
        if (!job.DesktopEnvironment && !job.BrowserAutomation) return (baseImage, true);
        var tag = Sandbox.FeatureImageTag(baseImage, job.DesktopEnvironment, job.BrowserAutomation);
        // The description lists only the requested features, for example "virtual desktop and
        // headless browser" when both are on.
        var features = string.Join(" and ", new[]
        {
            job.DesktopEnvironment ? "virtual desktop" : null,
            job.BrowserAutomation ? "headless browser" : null,
        }.Where(feature => feature is not null));
        var build = await reporter.WhileWorkingAsync("Provisioning " + features, token =>
            Sandbox.BuildFeaturesAsync(baseImage, tag, job.DesktopEnvironment, job.BrowserAutomation, token, options.BuildTimeout), ct);
        // Same terminal card the sandbox build above posts.
        await reporter.EventAsync("terminal", Trim(build.Output), ct);
        if (build.Ok)
        {
            ledger?.TrackImage(Sandbox.TagReference(tag));
            return (tag, true);
        }
        // Run without the features instead — losing them costs less than refusing to start the job.
        await reporter.EventAsync("error", "Provisioning " + features + " failed; continuing without it.", ct);
        // Returning false leads DisableUnavailableFeatures to clear both job flags, even when only
        // one feature was requested.
        return (baseImage, false);
    }

    private async Task<string> EnsureDefaultImageAsync(JobReporter reporter, CancellationToken ct)
    {
        // Success yields the fixed tag "codon-default:latest"; failure falls back to
        // options.JobImage as it is, with only a log event.
        var ok = (await reporter.WhileWorkingAsync("Preparing default image (git, curl)", token =>
            Sandbox.BuildDefaultAsync(options.JobImage, token, options.BuildTimeout), ct)).Ok;
        if (ok)
        {
            ledger?.TrackImage("codon-default:latest");
            return "codon-default:latest";
        }
        await reporter.EventAsync("log", "Could not add tools to the default image; using the base image.", ct);
        return options.JobImage;
    }

    /// <summary>
    /// Rebuilt on each access from the constructor's variables as (name, value) pairs for
    /// StartAsync.
    /// </summary>
    private IReadOnlyList<(string Name, string Value)> SandboxEnvironment =>
        [.. environment.Select(variable => (variable.Key, variable.Value))];

    private static void DisableUnavailableFeatures(AssignJob job, bool featuresReady)
    {
        // When the features are ready the job's flags stay as they were; otherwise both are
        // cleared so the rest of the run sees them as absent.
        if (featuresReady) return;
        job.DesktopEnvironment = false;
        job.BrowserAutomation = false;
    }

    private static string ParentDirectory(string environmentPath)
    {
        var slash = environmentPath.LastIndexOf('/');
        // "/workspace/src/a.cs" gives "/workspace/src". "/a.txt" (slash at 0) and "a.txt" (no
        // slash, -1) both give "/".
        return slash > 0 ? environmentPath[..slash] : "/";
    }

    private static void TryDelete(string path)
    {
        // Deleting the local staging file is best-effort: a filesystem refusal here (antivirus lock,
        // permissions) must not erase a write that already succeeded in the container — so it never escapes.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Text of up to 4000 characters passes through unchanged; longer text is cut to its first 4000
    /// characters and "…" is appended.
    /// </summary>
    private static string Trim(string text) => text.Length <= 4000 ? text : text[..4000] + "…";
}
