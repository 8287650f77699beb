using System.ComponentModel;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

/// <summary>
/// The tools an agentic strategy may use in a job: git operations on the job's workspace (status, diff,
/// commit, verified push), management of the job's own sandbox container, declaring that no change is
/// needed, and replying to a review. The push target is always the job's own branch.
/// </summary>
public sealed class JobTools(
    string workspace,
    IExecutionBackend backend,
    string authUrl,
    string branch,
    string sandboxImage,
    WorkerOptions options,
    JobReporter reporter,
    IReadOnlyList<Codon.Worker.Contracts.Variable> environment,
    ChangeReasons? reasons = null)
{
    private readonly ReasonTools _reasonReader = new(workspace, options);
    private readonly Terminals _terminals = new(backend, authUrl, options, reporter);
    /// <summary>
    /// Parsed once from the authenticated URL; every push targets this remote.
    /// </summary>
    private readonly GitRemote _remote = GitRemote.FromUrl(authUrl);

    /// <summary>The job's environment as the sandbox launch carries it.</summary>
    private IReadOnlyList<(string Key, string Value)> SandboxEnvironment =>
        [.. environment.Select(variable => (variable.Key, variable.Value))];

    /// <summary>Runs git against the job's workspace: it always names the workspace with -C, so every subcommand acts on the repository rather than the process's working directory.</summary>
    private Task<ProcessResult> GitAsync(IReadOnlyList<string> args, CancellationToken cancellationToken) =>
        ProcessRunner.RunAsync(
            "git",
            ["-C", workspace, .. args],
            cancellationToken,
            options.CommandTimeout);

    /// <summary>Shows the working tree's status — the files changed, staged and untracked — without changing anything.</summary>
    /// <remarks>Declared as tool <c>git_status</c>: the output is the status text verbatim, capped; an empty tree reports <c>clean</c>.</remarks>
    public async Task<string> GitStatusAsync(CancellationToken cancellationToken)
    {
        ProcessResult result = await GitAsync(["status", "--short", "--branch"], cancellationToken);
        return string.IsNullOrWhiteSpace(result.Output) ? "clean" : OutputCap.Cap(result.Output);
    }

    /// <summary>Shows the uncommitted changes as a diff, optionally limited to a path.</summary>
    /// <remarks>Declared as tool <c>git_diff</c> with its one visible failure: the diff command could not be run (git reported an error along with its text).</remarks>
    public async Task<string> GitDiffAsync([Description("An optional path to limit the diff to; omit for the whole tree.")] string? path = null, CancellationToken cancellationToken = default)
    {
        // The "--" separates the path from options, so a path starting with '-' is not read as a
        // flag. Comparing against HEAD shows staged and unstaged changes together, but not
        // untracked files.
        string[] args = string.IsNullOrWhiteSpace(path) ? ["diff", "HEAD"] : ["diff", "HEAD", "--", path];
        ProcessResult result = await GitAsync(args, cancellationToken);
        if (!result.Ok)
        {
            // The prefix lets the model tell a failed diff apart from an actual diff.
            return "git reported an error:\n" + OutputCap.Cap(result.Output);
        }

        return string.IsNullOrWhiteSpace(result.Output) ? "no changes" : OutputCap.Cap(result.Output);
    }

    /// <summary>Stages all changes and commits them to the job branch with the given message.</summary>
    /// <remarks>
    /// Declared as tool <c>git_commit</c>. When change reasons are recorded, the success output is followed
    /// by a note that storing them failed, if it did, and by the changed paths nobody recorded a reason for.
    /// The visible failures are that staging failed, that nothing was changed, and that the commit failed.
    /// </remarks>
    public async Task<string> GitCommitAsync([Description("The commit message describing the change.")] string message, CancellationToken cancellationToken)
    {
        // The -A flag stages deletions and untracked files too, so the commit takes the whole
        // working tree.
        ProcessResult add = await GitAsync(["add", "-A"], cancellationToken);
        if (!add.Ok)
        {
            return OutputCap.Cap(add.Output);
        }

        ProcessResult status = await GitAsync(["status", "--porcelain"], cancellationToken);
        // Returning here avoids calling commit with nothing staged, which git would report as a
        // failure.
        if (string.IsNullOrWhiteSpace(status.Output))
        {
            return "nothing to commit";
        }

        // The staged change, captured raw while it is still staged, is what the change reasons are derived from.
        ProcessResult diff = await GitAsync(["-c", "core.quotepath=false", "diff", "--cached", "-U0", "--no-ext-diff", "--no-textconv", "--no-color"], cancellationToken);
        // The commit runs only after the staged diff has been read: once committed, the index
        // matches HEAD and `diff --cached` would come back empty, leaving nothing to derive
        // reasons from.
        ProcessResult commit = await GitAsync(["commit", "-m", message], cancellationToken);
        if (!commit.Ok)
        {
            return OutputCap.Cap(commit.Output);
        }

        // Only the commit output is capped, so the reasons suffix is always shown in full after
        // it.
        string output = OutputCap.Cap(commit.Output) + await ReasonsSuffix(diff.Output, cancellationToken);
        return output;
    }

    /// <summary>Derives and records the just-made commit's change reasons, and reports them.</summary>
    private async Task<string> ReasonsSuffix(string diffOutput, CancellationToken cancellationToken)
    {
        if (reasons is null)
        {
            return string.Empty;
        }

        ChangeNote note = reasons.BuildNote(StagedDiff.Parse(diffOutput));
        string suffix = string.Empty;
        // With no reason lines, no note is written to the commit.
        if (note.Lines.Count > 0)
        {
            // No eager push: the notes are pushed together with the branch.
            ProcessResult noted = await CodonNotes.AddAsync(workspace, "HEAD", note.Lines, options.CommandTimeout, cancellationToken);
            if (noted.Ok)
            {
                // The full sha is read only after the note is stored. If rev-parse fails, the
                // reasons are not reported, but the note stays on the commit.
                ProcessResult head = await GitAsync(["rev-parse", "HEAD"], cancellationToken);
                if (head.Ok)
                {
                    // Trim drops the newline rev-parse prints after the sha.
                    await reporter.ReasonsAsync(head.Output.Trim(), string.Join("\n", note.Lines), cancellationToken);
                }
            }
            else
            {
                // The commit itself landed, so say the note was lost rather than presenting a clean commit.
                suffix = "\nStoring the reasons as a note on the commit failed: " + OutputCap.Cap(noted.Output);
            }
        }

        // Unattributed paths are reported whether or not the note was stored, and even when no
        // reason lines were built.
        if (note.Unattributed.Count > 0)
        {
            suffix += "\nUnattributed paths (changed without a recorded reason): " + string.Join(", ", note.Unattributed);
        }

        return suffix;
    }

    /// <summary>
    /// Pushes the job branch to the remote, renders the outcome ("pushed", "already-current", or the
    /// remote's reported reason for the failure), and returns the result to the model.
    /// </summary>
    /// <remarks>
    /// Declared as tool <c>git_push</c>: it returns the verified outcome rather than merely attempting.
    /// Success reports the remote branch's sha and the local HEAD, and says whether the push moved it
    /// (<c>pushed</c>) or the remote already had it (<c>already-current</c>); failure names the kind of the
    /// remote's reported reason. It must not push any other branch — the target is entirely determined by
    /// the job's own branch.
    /// </remarks>
    public async Task<string> GitPushAsync(CancellationToken cancellationToken)
    {
        VerifiedPush outcome = await PushAsync(cancellationToken);
        return PushVerdict(outcome);
    }

    /// <summary>
    /// Pushes the job branch, plus the reason notes as one more ref in the same request so they land
    /// with it. When the branch was pushed but the notes ref was not, that is logged as a job event.
    /// </summary>
    public async Task<VerifiedPush> PushAsync(CancellationToken cancellationToken)
    {
        // The notes refspecs are gathered here and passed into the same push request as the
        // branch, so the notes travel with it and are not pushed separately.
        IReadOnlyList<string> notesRef = await CodonNotes.PushRefSpecsAsync(workspace, branch, includeNotes: true, options.CommandTimeout, cancellationToken);
        VerifiedPush outcome = await CodonNotes.VerifiedPushAsync(workspace, _remote, branch, notesRef, options.CommandTimeout, cancellationToken);
        // Ok with a non-null NotesPush means the branch landed but the notes ref did not. The push
        // is still reported to the model as a success, and only the job event records the lost
        // notes.
        if (outcome.Ok && outcome.NotesPush is not null)
        {
            // Redacted because push output can echo the authenticated remote URL.
            await reporter.EventAsync("log", "Pushing the notes ref failed, so the branch was pushed without it: " + Redact(outcome.NotesPush.Value.Output), cancellationToken);
        }

        return outcome;
    }

    /// <summary>Renders the push verdict (the GitPushAsync contract) from a verified push's outcome.</summary>
    private string PushVerdict(VerifiedPush outcome)
    {
        // `[rejected]` is reported for a branch the remote refused even when the push command succeeded.
        bool rejected = !outcome.Ok || outcome.Output.Contains("[rejected]", StringComparison.Ordinal);
        if (rejected)
        {
            string reason = CodonNotes.PushFailureKind(outcome.Output) switch
            {
                PushFailure.NonFastForward => "push failed (non-fast-forward): the remote branch has moved past the commit the push includes",
                PushFailure.Permission => "push failed (permission): the remote rejected the credential, which has no permission to push this branch",
                PushFailure.Network => "push failed (network): the remote could not be reached",
                _ => "push failed (rejected): the remote rejected the push",
            };

            // Redact runs before Cap, so capping cannot cut the authenticated URL partway and
            // leave a fragment the redactor no longer matches.
            return reason + ".\ngit said:\n" + OutputCap.Cap(Redact(outcome.Output));
        }

        // Success without both shas is treated as unverified, never as landed.
        if (outcome.RemoteSha is null || outcome.LocalSha is null)
        {
            return "push unverified: the push reported success, but its shas could not be read back from the remote, so do not assume the commit landed.\ngit said:\n" + OutputCap.Cap(Redact(outcome.Output));
        }

        if (outcome.RemoteSha != outcome.LocalSha)
        {
            return $"push unverified: the push reported success, but the remote branch is at {outcome.RemoteSha} while the local HEAD is at {outcome.LocalSha} — the commit did not land.";
        }

        // A null RemoteShaBefore means the branch's earlier remote sha is unknown, which counts as
        // "pushed". For example, before abc1, local abc1 gives already-current; before abc1, local
        // def2 gives pushed.
        bool alreadyCurrent = outcome.RemoteShaBefore is not null && outcome.RemoteShaBefore == outcome.LocalSha;
        string state = alreadyCurrent ? "already-current" : "pushed";
        return $"{state}:\nremote branch {branch}: {outcome.RemoteSha}\nlocal HEAD: {outcome.LocalSha}";
    }

    /// <summary>Rebuilds the sandbox image from the project's sandbox dockerfile and recreates the container, with the job's source mounted again.</summary>
    /// <remarks>
    /// Declared as tool <c>recreate_sandbox</c>. The success output includes the build's output. A missing
    /// dockerfile is not a visible failure: the container is recreated from the project's sandbox image,
    /// then the default image, then the base image, and the output says which. The visible failures are
    /// that this backend has no sandbox to manage, that the build failed (with a suffix drawn from the
    /// buildx availability check), and that the new image started no container, in which case the base
    /// image is started instead where possible.
    /// </remarks>
    public async Task<string> RecreateSandboxAsync(CancellationToken cancellationToken)
    {
        // Only a Docker backend has a container to rebuild. The same check also guards calls that
        // bypass the IsContainer gate in ToFunctions.
        if (backend is not DockerExecutionBackend docker)
        {
            return "Sandbox management is only available for container-based jobs.";
        }

        if (!Sandbox.HasDockerfile(workspace))
        {
            return await RecreateFromImageAsync(docker, cancellationToken);
        }

        // Builds run under the longer BuildTimeout rather than CommandTimeout, and are shown as
        // ongoing work while they run.
        ProcessResult build = await reporter.WhileWorkingAsync(
            "Rebuilding sandbox image",
            token => Sandbox.BuildAsync(workspace, sandboxImage, token, options.BuildTimeout),
            cancellationToken);
        if (!build.Ok)
        {
            string cappedOutput = OutputCap.Cap(build.Output);
            // The uncapped output goes to the suffix check because capping could drop the text it
            // looks for.
            string rawOutput = build.Output;
            bool buildxReady = await Sandbox.BuildxAvailableAsync();
            // The build happens before any container is removed, so a failed build leaves the
            // running container untouched, which is what this message promises.
            return "Sandbox build failed; your current container is unchanged:\n" + cappedOutput
                + Sandbox.BuildFailureSuffix(rawOutput, buildxReady);
        }

        // Checked before the old container is removed, so the success message can warn when the
        // new image lacks git.
        bool gitPresent = await Sandbox.ImageHasGitAsync(sandboxImage, cancellationToken);

        // The old container holds the stale image, so it is always removed before the new one starts.
        await Sandbox.RemoveAsync(docker.ContainerName, cancellationToken, options.CommandTimeout);
        // The container name is reused, so docker_status and later commands still find the
        // recreated container. The job environment is passed again because a new container does
        // not inherit it.
        ProcessResult run = await Sandbox.StartAsync(docker.ContainerName, workspace, sandboxImage, cancellationToken, options.CommandTimeout, environment: SandboxEnvironment);
        if (run.Ok)
        {
            return "Sandbox rebuilt and container recreated:\n" + OutputCap.Cap(build.Output) + Sandbox.GitNote(gitPresent);
        }

        // The new image would not start: recreate from the base image the worker started from.
        await Sandbox.RemoveAsync(docker.ContainerName, cancellationToken, options.CommandTimeout);
        ProcessResult restored = await Sandbox.StartAsync(docker.ContainerName, workspace, options.JobImage, cancellationToken, options.CommandTimeout, environment: SandboxEnvironment);

        // Both messages show run.Output, the new image's start failure, because that explains why
        // the rebuilt sandbox is not running.
        return restored.Ok
            ? "Sandbox built but the container failed to start; recreated on the default image instead:\n" + OutputCap.Cap(run.Output)
            : "Sandbox built but neither it nor the default image would start; you have no running container:\n" + OutputCap.Cap(run.Output);
    }

    /// <summary>
    /// Recreates the container from the nearest available image when the repository has no sandbox
    /// dockerfile. The output names the image source used and says that no image was rebuilt.
    /// </summary>
    private async Task<string> RecreateFromImageAsync(DockerExecutionBackend docker, CancellationToken cancellationToken)
    {
        (string image, string source) = await SelectRecreateImageAsync(cancellationToken);

        // The old container holds a stale image by definition, so it always goes before the new one starts.
        await Sandbox.RemoveAsync(docker.ContainerName, cancellationToken, options.CommandTimeout);
        ProcessResult run = await Sandbox.StartAsync(docker.ContainerName, workspace, image, cancellationToken, options.CommandTimeout, environment: SandboxEnvironment);

        return run.Ok
            ? $"No codon-sandbox.dockerfile at the repository root, so no image was rebuilt; the container was recreated from {source}:\n" +
              OutputCap.Cap(run.Output)
            : $"No codon-sandbox.dockerfile at the repository root and the container could not be recreated from {source}:\n" +
              OutputCap.Cap(run.Output);
    }

    /// <summary>
    /// The image a dockerfile-less RecreateSandboxAsync starts from: the project's sandbox image when it
    /// is present locally, otherwise the default image when present, otherwise the base image the worker
    /// started from. The description is the success output's phrase for the chosen source.
    /// </summary>
    private async Task<(string Image, string Description)> SelectRecreateImageAsync(CancellationToken cancellationToken)
    {
        // The order of preference runs from the project's own image, to the shared default, to the
        // worker's base image.
        if (await Sandbox.ImageExistsAsync(sandboxImage, cancellationToken))
        {
            return (sandboxImage, $"the project's sandbox image {sandboxImage}");
        }

        if (await Sandbox.ImageExistsAsync("codon-default:latest", cancellationToken))
        {
            return ("codon-default:latest", "the default image codon-default:latest");
        }

        // The base image is used without an existence check; it is the last resort, and a failed
        // start is reported by the caller.
        return (options.JobImage, $"the base image {options.JobImage}");
    }

    /// <summary>Shows the status of this job's own container.</summary>
    public async Task<string> DockerStatusAsync(CancellationToken cancellationToken)
    {
        if (backend is not DockerExecutionBackend docker)
        {
            return "Sandbox management is only available for container-based jobs.";
        }

        // Docker's name filter matches substrings, so the pattern is anchored with ^ and $ to list
        // only this job's container and not one whose name merely contains it. The -a flag keeps a
        // stopped or dead container in the listing.
        ProcessResult result = await ProcessRunner.RunAsync("docker", ["ps", "-a", "--filter", $"name=^{docker.ContainerName}$", "--format", "{{.Names}}\t{{.Status}}\t{{.Image}}"], cancellationToken, options.CommandTimeout);
        return string.IsNullOrWhiteSpace(result.Output) ? "container not found" : OutputCap.Cap(result.Output);
    }

    /// <summary>True when the workspace has uncommitted changes.</summary>
    public async Task<bool> HasUncommittedChangesAsync(CancellationToken cancellationToken)
    {
        // Porcelain output also lists untracked files, so a new file that was never added still
        // counts as a change.
        ProcessResult status = await GitAsync(["status", "--porcelain"], cancellationToken);
        return !string.IsNullOrWhiteSpace(status.Output);
    }

    private string? _noChangesReason;

    /// <summary>True when the model has declared that the work item needs no change.</summary>
    public bool NoChangesDeclared => _noChangesReason is not null;

    /// <summary>The reason the model gave for declaring no changes, when it has.</summary>
    public string? NoChangesReason => _noChangesReason;

    /// <summary>
    /// Declares that the work item is already satisfied and that the job should complete with no change.
    /// </summary>
    /// <remarks>
    /// Declared as tool <c>declare_no_changes</c>. The output is a fixed sentence telling the model not to
    /// commit; the declared reason is kept and logged as a job event. A reason that is empty or only
    /// whitespace is rejected as a visible failure.
    /// </remarks>
    public async Task<string> DeclareNoChangesAsync([Description("One or two sentences explaining why the work item is already satisfied and no change is needed.")] string reason, CancellationToken cancellationToken)
    {
        // Checked before trimming, so the trimmed reason stored below is never empty and
        // NoChangesDeclared is true only with a real reason.
        if (string.IsNullOrWhiteSpace(reason))
        {
            return "A one or two sentence reason is required to declare no changes.";
        }

        // A later call replaces the earlier reason; the declaration is never withdrawn.
        _noChangesReason = reason.Trim();
        await reporter.EventAsync("log", "No changes needed: " + _noChangesReason, cancellationToken);
        return "No changes declared. Do not commit; finish the job now.";
    }

    /// <summary>
    /// Records the executor's written reply to a review as a job note.
    /// </summary>
    /// <remarks>
    /// Declared as tool <c>reply_to_review</c>. The output is only the message <c>reply recorded</c>.
    /// </remarks>
    public async Task<string> ReplyToReviewAsync([Description("Your reply to the reviewer: what you changed, or why a flag does not apply.")] string text, CancellationToken cancellationToken)
    {
        await reporter.NoteAsync("reply", text, cancellationToken);
        return "reply recorded";
    }

    /// <summary>
    /// The declared no-changes tool on its own, for steps that offer it alongside other tools.
    /// </summary>
    public AIFunction NoChangesFunction => CreateNoChangesFunction();

    [System.Diagnostics.CodeAnalysis.RequiresUnreferencedCode("Builds the AI function from the tool method via reflection.")]
    private AIFunction CreateNoChangesFunction() =>
        AIFunctionFactory.Create(
            DeclareNoChangesAsync,
            new AIFunctionFactoryOptions
            {
                Name = "declare_no_changes",
                Description = "Declares that the work item is already satisfied and no change is needed. Call this instead of committing when there is nothing to implement; the job completes as 'no changes needed'.",
            });

    /// <summary>This surface's functions: the terminal and reason-reading tools, followed by the git, sandbox and review tools.</summary>
    [System.Diagnostics.CodeAnalysis.RequiresUnreferencedCode("Builds AI functions from tool methods via reflection.")]
    public IReadOnlyList<AIFunction> ToFunctions()
    {
        // The terminal and reason-reading tools come first, and the git, sandbox and review tools
        // are appended after them. The capacity is only a starting size, and the list grows past
        // it.
        IReadOnlyList<AIFunction> terminals = _terminals.ToFunctions();
        IReadOnlyList<AIFunction> reads = _reasonReader.ToFunctions();
        var functions = new List<AIFunction>(4 + terminals.Count + reads.Count);
        foreach (AIFunction terminal in terminals)
        {
            functions.Add(terminal);
        }

        foreach (AIFunction read in reads)
        {
            functions.Add(read);
        }

        functions.Add(AIFunctionFactory.Create(
            GitStatusAsync,
            new AIFunctionFactoryOptions
            {
                Name = "git_status",
                Description = "Show the repository's working-tree status.",
            }));
        functions.Add(AIFunctionFactory.Create(
            GitDiffAsync,
            new AIFunctionFactoryOptions
            {
                Name = "git_diff",
                Description = "Show the current changes as a diff, optionally limited to a path.",
            }));
        functions.Add(AIFunctionFactory.Create(
            GitCommitAsync,
            new AIFunctionFactoryOptions
            {
                Name = "git_commit",
                Description = "Stage all changes and commit them to the job branch with the given message.",
            }));
        functions.Add(AIFunctionFactory.Create(
            GitPushAsync,
            new AIFunctionFactoryOptions
            {
                Name = "git_push",
                Description = "Push committed work to the job branch on the remote. The target branch is fixed to the job branch. The result is the truth of what landed: it names the remote branch's sha and the local HEAD, and says whether the push moved it (pushed) or the remote already had it (already-current); on failure it states the remote's reason. Trust it; never push again with a guessed refspec.",
            }));
        // The sandbox tools are offered only to container jobs, so other jobs never see tools that
        // would just refuse.
        if (backend.IsContainer)
        {
            functions.Add(AIFunctionFactory.Create(
                RecreateSandboxAsync,
                new AIFunctionFactoryOptions
                {
                    Name = "recreate_sandbox",
                    Description = "Rebuild your sandbox image from codon-sandbox.dockerfile and recreate your container — or, when the repository has no dockerfile, recreate the container from the project's sandbox image when it exists, otherwise from the default image, and report which image it used. Call this after editing the dockerfile so your new tooling takes effect, or when the container has died and cannot be restarted. Affects only your own container. The image must provide git (use codon-default:latest as the base or install git in the dockerfile).",
                }));
            functions.Add(AIFunctionFactory.Create(
                DockerStatusAsync,
                new AIFunctionFactoryOptions
                {
                    Name = "docker_status",
                    Description = "Show the status of your own job container (name, state and image).",
                }));
        }

        functions.Add(AIFunctionFactory.Create(
            ReplyToReviewAsync,
            new AIFunctionFactoryOptions
            {
                Name = "reply_to_review",
                Description = "Reply on the shared review thread when addressing the reviewer's flags: state what you changed, or why a flag does not apply. Use once after fixing the flagged issues.",
            }));

        return functions;
    }

    /// <summary>Strips the authenticated remote URL from output before it is returned to the model or written as a job event.</summary>
    private string Redact(string text) => Secrets.Redact(text, authUrl, "<remote>");
}
