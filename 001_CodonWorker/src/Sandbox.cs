namespace Codon.Worker;

using System.Text.RegularExpressions;

/// <summary>
/// The project sandbox: an optional <c>codon-sandbox.dockerfile</c> in the project repository the Worker
/// builds into a per-project image under Docker, plus the shared default image and the feature layers
/// (desktop, browser) built on top of a base image. Always Linux — the dockerfiles describe a Linux
/// environment regardless of the host the Worker runs on.
/// </summary>
internal static class Sandbox
{
    /// <summary>The dockerfile's name at a repository root.</summary>
    public const string Dockerfile = "codon-sandbox.dockerfile";

    /// <summary>The default image tag's name.</summary>
    public const string DefaultImageTag = "codon-default:latest";

    /// <summary>
    /// sharing=locked makes concurrent builds wait for each other on the shared apt cache instead
    /// of colliding on apt's own lock files.
    /// </summary>
    private const string AptCacheMount =
        "--mount=type=cache,target=/var/cache/apt,sharing=locked --mount=type=cache,target=/var/lib/apt,sharing=locked";

    /// <summary>A buildx probe's verdict, cached for the process's lifetime.</summary>
    private static Task<bool>? _buildxAvailable;

    private const string GitMissingHint =
        "git is missing from the rebuilt image — base it on codon-default:latest (which bakes in git and curl) or install git in your dockerfile, because your git tools require it.";

    private const string BuildxMissingHint =
        "The build output mentions buildx and buildx is missing on this host, so the fallback build (without BuildKit caching) is used; to restore build caching, install the buildx component (e.g. `apt install docker-buildx`).";

    private const string BuildxPresentHint =
        "The build output mentions buildx: install the buildx component (e.g. `apt install docker-buildx`) to restore build caching.";

    /// <summary>Whether <paramref name="workspace"/> ships a sandbox dockerfile.</summary>
    public static bool HasDockerfile(string workspace)
        => File.Exists(Path.Combine(workspace, Dockerfile));

    /// <summary>Whether Docker is installed and its daemon is reachable.</summary>
    public static Task<bool> DockerAvailableAsync(CancellationToken cancellationToken)
        => ProbeAsync("docker", ["info"], cancellationToken);

    /// <summary>
    /// The Docker daemon's data root — what its filesystem utilization is measured in — or null when the
    /// daemon is unreachable or leaves the path blank (a missing value must not silently
    /// turn the disk guard off).
    /// </summary>
    public static async Task<string?> DockerRootAsync(CancellationToken cancellationToken)
    {
        try
        {
            var probe = await ProcessRunner.RunAsync(
                "docker", ["info", "--format", "{{.DriverRoot}}"], cancellationToken, TimeSpan.FromSeconds(10));
            var root = probe.Output.Trim();
            // A failed probe or blank output both give null, so the caller cannot mistake an
            // unknown root for a valid path.
            return probe.Ok && root.Length > 0 ? root : null;
        }
        catch (Exception e) when (e is IOException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>Whether <paramref name="image"/> ships git on its PATH (the tooling requires it).</summary>
    public static Task<bool> ImageHasGitAsync(string image, CancellationToken cancellationToken)
        => ProbeAsync("docker", ["run", "--rm", image, "sh", "-c", "command -v git"], cancellationToken);

    /// <summary>Whether a Docker image exists locally.</summary>
    public static Task<bool> ImageExistsAsync(string image, CancellationToken cancellationToken)
        => ProbeAsync("docker", ["image", "inspect", image], cancellationToken);

    /// <summary>Runs a command, answering whether it succeeded within 10 seconds (for the dependency checks).</summary>
    public static async Task<bool> ProbeAsync(
        string executable, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        try
        {
            // Only failures to start the executable become false. Cancellation and other
            // exceptions propagate to the caller.
            var probe = await ProcessRunner.RunAsync(
                executable, arguments, cancellationToken, TimeSpan.FromSeconds(10));
            return probe.Ok;
        }
        catch (Exception e) when (e is IOException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Whether this host's docker client can drive buildx — the modern builder that carries the dockerfiles'
    /// apt/npm cache mounts. Probed once per process: a host where it is missing (e.g. the legacy
    /// docker.io apt package) must be built without BuildKit instead of failing on the first mount.
    /// </summary>
    public static Task<bool> BuildxAvailableAsync()
        => _buildxAvailable ??= ProbeAsync("docker", ["buildx", "version"], CancellationToken.None);

    /// <summary>
    /// The build to run: when buildx is unavailable (legacy build path) the cache-mount directives are
    /// removed and the builder is pinned off BuildKit; otherwise the dockerfile is used as it is.
    /// </summary>
    public static (string Dockerfile, IReadOnlyList<(string Key, string Value)>? Environment)
        SelectBuild(string dockerfile, bool buildxAvailable)
        => buildxAvailable
            ? (dockerfile, null)
            : (SanitizeDockerfile(dockerfile), ClassicBuildEnvironment);

    /// <summary>Drops the version pin and the cache-mount lines a classic (legacy-builder) build cannot run.</summary>
    public static string SanitizeDockerfile(string dockerfile)
    {
        // Line endings are normalised and trailing newlines trimmed, so the result always ends in
        // exactly one newline. "# syntax=" lines are dropped, and each whitespace-led cache-mount
        // token is stripped: "RUN --mount=type=cache,target=/root/.npm
        // --mount=type=cache,target=/var/cache/apt npm i" becomes "RUN npm i".
        var lines = dockerfile.Replace("\r\n", "\n").TrimEnd('\n').Split('\n')
            .Where(line => !line.TrimStart().StartsWith("# syntax=", StringComparison.OrdinalIgnoreCase))
            .Select(line => line.Contains("--mount=type=cache", StringComparison.Ordinal)
                ? CacheMountDirective.Replace(line, string.Empty)
                : line);
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>Clears the cached probe verdict (tests only).</summary>
    internal static void ResetBuildxProbe() => _buildxAvailable = null;

    /// <summary>
    /// Shared failure tails keyed on the build output: which buildx hint depends on whether this host provides buildx.
    /// </summary>
    public static string BuildFailureSuffix(string output, bool buildxAvailable)
    {
        // Any case-insensitive mention of buildx in the output triggers a hint; otherwise nothing
        // is appended.
        if (!output.Contains("buildx", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }
        // The leading newline puts the hint on its own line when it is appended to the build
        // output.
        return buildxAvailable ? "\n" + BuildxPresentHint : "\n" + BuildxMissingHint;
    }

    /// <summary>The git-requirement hint, or empty when git is on the image's PATH.</summary>
    public static string GitNote(bool gitPresent)
        => gitPresent ? string.Empty : "\n" + GitMissingHint;

    /// <summary>A fresh temporary directory path for a generated dockerfile.</summary>
    private static string TempDirectory(string name)
        => Path.Combine(Path.GetTempPath(), name, Guid.NewGuid().ToString("n"));

    /// <summary>The per-project image's tag — deterministic per project so a rebuild replaces it.</summary>
    public static string ImageTag(string projectId)
        => "codon-sandbox-" + Sanitize(projectId);

    /// <summary>Canonical reference with default <c>:latest</c> when unspecified.</summary>
    public static string TagReference(string name)
        => name.Contains(':', StringComparison.Ordinal) ? name : name + ":latest";

    /// <summary>
    /// Builds the shared default image from the selected base: <c>git</c> and <c>curl</c> for the Worker's
    /// git tools. When docker build fails is the caller's to decide.
    /// </summary>
    public static async Task<ProcessResult> BuildDefaultAsync(
        string baseImage, CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        var source = BuildDefaultDockerfile(baseImage);
        // The scratch directory serves as both context and dockerfile location. The generated
        // dockerfile copies nothing, so the otherwise empty context suffices.
        var (dockerfile, environment) = SelectBuild(source, await BuildxAvailableAsync());
        var directory = TempDirectory("codon-default");
        return await RunBuildAsync(
            directory, directory, DefaultImageTag, dockerfile, environment, timeout, cancellationToken);
    }

    private static string BuildDefaultDockerfile(string baseImage)
        => "# syntax=docker/dockerfile:1\n" +
           $"FROM {baseImage}\n" +
           $"RUN {AptCacheMount} apt-get update && " +
           "apt-get install -y --no-install-recommends git curl ca-certificates\n";

    /// <summary>
    /// Builds the project's image from <c>codon-sandbox.dockerfile</c>; when docker build fails is the caller's to decide.
    /// </summary>
    public static async Task<ProcessResult> BuildAsync(
        string workspace, string tag, CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        // The dockerfile must exist. On this path the legacy branch reads it and throws if it is
        // absent.
        var dockerfile = Path.Combine(workspace, Dockerfile);
        if (await BuildxAvailableAsync())
        {
            // The workspace doubles as the build context: the dockerfile's COPY/ADD directives resolve
            // against the worktree.
            return await ProcessRunner.RunAsync(
                "docker", ["build", "-f", dockerfile, "-t", tag, workspace],
                cancellationToken, timeout);
        }

        // Legacy docker.io builds (e.g. a host without the buildx component) choke on the cache mounts and
        // the syntax directive: a sanitized copy is written to a scratch directory and handed to the
        // builder instead — the project's own dockerfile stays untouched.
        var (sanitized, environment) = SelectBuild(
            await File.ReadAllTextAsync(dockerfile, cancellationToken), buildxAvailable: false);
        // The build context stays the workspace, so COPY/ADD still resolve against the worktree.
        // Only the sanitized dockerfile lives in the scratch directory.
        return await RunBuildAsync(workspace, TempDirectory("codon-sandbox"), tag, sanitized, environment, timeout, cancellationToken);
    }

    /// <summary>Builds from a dockerfile written into a scratch directory, which is removed afterwards.</summary>
    private static async Task<ProcessResult> RunBuildAsync(
        string context, string dockerfileDirectory, string tag, string dockerfile,
        IReadOnlyList<(string Key, string Value)>? environment, TimeSpan? timeout, CancellationToken cancellationToken)
    {
        // The directory is created outside the try: if creation fails there is nothing to clean
        // up.
        Directory.CreateDirectory(dockerfileDirectory);
        try
        {
            // The file is always named Dockerfile, so each scratch directory holds exactly one
            // build recipe.
            var path = Path.Combine(dockerfileDirectory, "Dockerfile");
            await File.WriteAllTextAsync(path, dockerfile, cancellationToken);
            return await ProcessRunner.RunAsync(
                "docker", ["build", "-f", path, "-t", tag, context],
                cancellationToken, timeout, environment: environment);
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so scratch directories do not
            // accumulate in the temp path.
            TryDeleteContext(dockerfileDirectory);
        }
    }

    /// <summary>
    /// The image tag for a full sandbox: deterministic per base image and switch combination, so the
    /// requirements install is reused across jobs until either changes.
    /// </summary>
    public static string FeatureImageTag(string baseImage, bool desktop, bool browser)
    {
        // Desktop and browser give "db", one switch gives "d" or "b", neither gives "". For
        // example, base "ubuntu:24.04" with both switches gives "codon-feat-ubuntu-24-04-db".
        var mode = (desktop ? "d" : "") + (browser ? "b" : "");
        return "codon-feat-" + Sanitize(baseImage) + "-" + mode;
    }

    /// <summary>
    /// Builds the feature layer on top of the base image: the virtual display server + window manager /
    /// screenshot utilities for the desktop and Node + Playwright + headless Chromium for the browser —
    /// whichever the flags enable.
    /// </summary>
    public static async Task<ProcessResult> BuildFeaturesAsync(
        string baseImage, string tag, bool desktop, bool browser,
        CancellationToken cancellationToken, TimeSpan? timeout = null)
    {
        var source = BuildFeatureDockerfile(baseImage, desktop, browser);
        var (dockerfile, environment) = SelectBuild(source, await BuildxAvailableAsync());
        var directory = TempDirectory("codon-feat");
        return await RunBuildAsync(
            directory, directory, tag, dockerfile, environment, timeout, cancellationToken);
    }

    private static string BuildFeatureDockerfile(string baseImage, bool desktop, bool browser)
    {
        var dockerfile = new System.Text.StringBuilder();
        // On the legacy path, SanitizeDockerfile drops this line together with the cache mounts.
        dockerfile.Append("# syntax=docker/dockerfile:1\n");
        dockerfile.Append($"FROM {baseImage}\n");
        // apt needs root, and the base image may have switched to another user.
        dockerfile.Append("USER root\n");
        // Keeps apt packages from waiting on interactive prompts during the build.
        dockerfile.Append("ENV DEBIAN_FRONTEND=noninteractive\n");
        if (desktop)
        {
            dockerfile.Append($"RUN {AptCacheMount} apt-get update && apt-get install -y --no-install-recommends " +
                "xvfb x11-utils fluxbox scrot imagemagick\n");
            // A container-wide default display: the boot command serves :99, so a spawned
            // process's windows land on it without any wrapper having to export the variable.
            dockerfile.Append("ENV DISPLAY=:99\n");
        }
        if (browser)
        {
            // Node is installed only when the base image lacks it, so an image's own Node is kept.
            dockerfile.Append(
                $"RUN {AptCacheMount} if ! command -v node >/dev/null 2>&1; then " +
                "apt-get update && apt-get install -y --no-install-recommends ca-certificates curl gnupg && " +
                "curl -fsSL https://deb.nodesource.com/setup_22.x | bash - && apt-get install -y --no-install-recommends nodejs; fi\n");
            // The npm cache mount is stripped along with the apt ones on the legacy path, because
            // the pattern matches every cache target.
            dockerfile.Append(
                $"RUN --mount=type=cache,target=/root/.npm {AptCacheMount} " +
                "npm install -g playwright@1.47.0 && npx --yes playwright install --with-deps chromium\n");
        }
        return dockerfile.ToString();
    }

    /// <summary>The container's boot command: the desktop needs an X display and window manager running.</summary>
    public static string[] BootCommand(bool desktop)
        => desktop
            ? ["sh", "-lc", "Xvfb :99 -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 & fluxbox >/dev/null 2>&1 & sleep infinity"]
            : ["sleep", "infinity"];

    /// <summary>
    /// Starts the detached sandbox container for a project's worktree snapshot: the Worker root process
    /// stays on the host, and every command the Worker runs later is dispatched to the container via
    /// <c>docker exec</c>. The snapshot is mounted rather than copied into the image, so every job starts
    /// from a container whose contents are exactly the source it was given.
    /// </summary>
    /// <remarks>
    /// The environment variables are set on the container itself with <c>-e</c>, so every later
    /// <c>docker exec</c> inherits them.
    /// </remarks>
    public static Task<ProcessResult> StartAsync(
        string container,
        string workspace,
        string image,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null,
        bool desktop = false,
        IReadOnlyList<(string Key, string Value)>? environment = null)
    {
        // Each variable becomes its own "-e KEY=VALUE" pair, passed as separate arguments, so
        // values are not shell-split.
        var environmentArguments = environment is null || environment.Count == 0
            ? Array.Empty<string>()
            : environment.SelectMany(variable => new[] { "-e", $"{variable.Key}={variable.Value}" }).ToArray();
        // The container runs as root with the snapshot at /workspace as its working directory.
        // That is why files in it can end up root-owned and need the purge fallback.
        var arguments = new List<string> { "run", "-d", "--name", container, "--user", "root", "-v", $"{workspace}:/workspace", "-w", "/workspace" };
        arguments.AddRange(environmentArguments);
        // Options must precede the image: docker run treats everything after the image as the
        // container's command.
        arguments.Add(image);
        arguments.AddRange(BootCommand(desktop));
        var commandLine = arguments.ToArray();
        return ProcessRunner.RunAsync("docker", commandLine, cancellationToken, timeout);
    }

    /// <summary>Removes the sandbox container started with <see cref="StartAsync"/>.</summary>
    public static Task<ProcessResult> RemoveAsync(
        string container, CancellationToken cancellationToken, TimeSpan? timeout = null)
        => ProcessRunner.RunAsync("docker", ["rm", "-f", container], cancellationToken, timeout);

    /// <summary>
    /// Removes a job's materialized workspace snapshot. Files the sandbox container wrote as root, which
    /// the Worker's own account may not be able to unlink, are removed through the job's sandbox image:
    /// a quick container run as root over the parent directory. Only workspaces below the configured
    /// root are touched that way.
    /// </summary>
    public static async Task PurgeWorkspaceAsync(
        string workspace,
        string workspaceRoot,
        string jobImage,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null)
    {
        // A workspace that is already gone is a no-op, so purging twice is harmless.
        if (!Directory.Exists(workspace))
        {
            return;
        }
        try
        {
            // A plain delete is tried first; the container fallback runs only when this throws.
            Directory.Delete(workspace, recursive: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A root-owned file survived: remove the snapshot through a container mounting its parent.
            var full = Path.GetFullPath(workspace);
            var root = Path.GetFullPath(workspaceRoot);
            var name = Path.GetFileName(full);
            var directory = Path.GetDirectoryName(full);
            // The separator on the prefix keeps a sibling such as "/ws2/x" from matching root
            // "/ws". It also rejects the root itself. The comparison is ordinal and
            // case-sensitive, so a root given with different casing than the workspace skips the
            // container removal.
            if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(name) ||
                !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                return;
            }

            await ProcessRunner.RunAsync(
                "docker",
                ["run", "--rm", "--user", "root", "-v", $"{directory}:/purge", jobImage, "rm", "-rf", "/purge/" + name],
                cancellationToken,
                timeout);
        }
    }

    /// <summary>Best-effort removal of the temporary dockerfile context: a locked file is not worth failing a build over.</summary>
    private static void TryDeleteContext(string path)
    {
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static string Sanitize(string value)
    {
        var sanitized = new System.Text.StringBuilder(value.Length);
        var separated = false;
        // Lowercased because Docker repository names must be lowercase.
        foreach (var c in value.ToLowerInvariant())
        {
            if (char.IsAsciiLetterOrDigit(c))
            {
                // Checking the length drops leading separators. Trailing ones never appear because
                // a dash is only written just before the next kept character.
                if (separated && sanitized.Length > 0)
                {
                    sanitized.Append('-');
                }
                sanitized.Append(c);
                separated = false;
            }
            else
            {
                separated = true;
            }
        }
        // Collapses each run of characters other than ASCII letters and digits into one dash, with
        // none leading or trailing; for example, "My_Project..V2" gives "my-project-v2". An input
        // with no letters or digits, including an empty one, gives "default", so the tag never
        // ends in a bare prefix.
        return sanitized.Length == 0 ? "default" : sanitized.ToString();
    }

    /// <summary>The classic builder's environment: BuildKit switched off for the legacy path.</summary>
    private static readonly IReadOnlyList<(string Key, string Value)> ClassicBuildEnvironment =
        [("DOCKER_BUILDKIT", "0")];

    /// <summary>
    /// Cache-mount directives on a dockerfile line, one token with optional arguments (a line may chain
    /// several; only the directives are removed).
    /// </summary>
    private static readonly Regex CacheMountDirective = new(@"\s+--mount=type=cache\S*", RegexOptions.Compiled);
}
