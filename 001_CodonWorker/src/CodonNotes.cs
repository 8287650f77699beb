using System.Text.Json;

namespace Codon.Worker;

/// <summary>
/// Git notes under refs/notes/codon - JSON lines anchored to commits. Notes ride along
/// through integration (whoever integrates pulls notes first). Non-fatal everywhere: a note
/// problem must never fail a job.
/// </summary>
public static class CodonNotes
{
    public const string Ref = "refs/notes/codon";
    public const string Refspec = "refs/notes/codon:refs/notes/codon";
    public const string IncomingRef = "refs/codon/notes-incoming";

    /// <summary>Is there anything to push? git push "branch" fails outright when the notes
    /// refspec names a ref that doesn't exist yet.</summary>
    public static async Task<bool> ExistsAsync(string repository, TimeSpan timeout, CancellationToken cancellationToken)
    {
        return (await ProcessRunner.RunAsync("git",
            ["-C", repository, "rev-parse", "--verify", "--quiet", Ref], cancellationToken, timeout)).Ok;
    }

    public static async Task<IReadOnlyList<string>> PushRefSpecsAsync(string repository, string branch, bool includeNotes, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var refSpecs = new List<string> { "HEAD:refs/heads/" + branch };
        // Only add the notes refspec once the local notes ref exists, since pushing an absent ref
        // fails the whole push.
        if (includeNotes && await ExistsAsync(repository, timeout, cancellationToken)) refSpecs.Add(Refspec);
        return refSpecs;
    }

    /// <summary>The agent's note for a commit (or plain "HEAD"), or null if none.</summary>
    public static async Task<string?> NoteAsync(string repository, string reference, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ProcessResult result = await ProcessRunner.RunAsync(
            "git",
            ["-C", repository, "notes", "--ref=" + Ref, "show", "--", reference],
            cancellationToken,
            timeout);
        // A failed show (no note for that commit) and an empty or whitespace-only note both come
        // back as null.
        return result.Ok && !string.IsNullOrWhiteSpace(result.Output) ? result.Output : null;
    }

    /// <summary>
    /// Merge fetched notes UNION-wise (cat_sort_uniq dedupes identical lines).
    /// </summary>
    public static Task<ProcessResult> MergeIncomingAsync(string repository, string incomingRef, TimeSpan timeout, CancellationToken cancellationToken)
    {
        return ProcessRunner.RunAsync(
            "git",
            ["-C", repository, "notes", "--ref=" + Ref, "merge", "-s", "cat_sort_uniq", incomingRef],
            cancellationToken,
            timeout);
    }

    /// <summary>Add the given JSON lines as a commit's note.</summary>
    public static Task<ProcessResult> AddAsync(string repository, string reference, IReadOnlyList<string> lines, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // git notes add without -f fails when the commit already has a note, so this never
        // overwrites one.
        return ProcessRunner.RunAsync(
            "git",
            ["-C", repository, "notes", "--ref=" + Ref, "add", "-m", string.Join("\n", lines), reference],
            cancellationToken,
            timeout);
    }

    public static async Task<(ProcessResult Push, ProcessResult? NotesPush)> PushAsync(string repository, GitRemote remote, IReadOnlyList<string> refSpecs, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var args = new List<string> { "-C", repository, "push", remote.Url };
        args.AddRange(refSpecs);
        ProcessResult push = await ProcessRunner.RunAsync("git", args, cancellationToken, timeout, environment: remote.Environment);
        // Retry only happens when the notes refspec was included. refSpecs[0] is the branch
        // refspec from PushRefSpecsAsync, so the branch still lands even if the notes push is
        // refused.
        if (!push.Ok && refSpecs.Count > 1)
        {
            ProcessResult consistenceOnly = await ProcessRunner.RunAsync(
                "git",
                ["-C", repository, "push", remote.Url, refSpecs[0]],
                cancellationToken,
                timeout,
                environment: remote.Environment);
            // Push then holds the branch-only retry and NotesPush the failed combined attempt. A
            // caller reads notes failure from NotesPush and the branch outcome from Push.
            return (consistenceOnly, push);
        }
        return (push, null);
    }

    /// <summary>
    /// Push, then report the remote's actual branch tip after the push. The tip lives in the
    /// remote we push to - the fork for forked repos, owned by another account - so verifying
    /// from the origin *checkout* after integration would read a repo that may not have the
    /// commit at all.
    /// </summary>
    public static async Task<VerifiedPush> VerifiedPushAsync(string repository, GitRemote remote, string branch, IReadOnlyList<string> refSpecs, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ProcessResult head = await ProcessRunner.RunAsync("git", ["-C", repository, "rev-parse", "HEAD"],
            cancellationToken, timeout);
        string? local = head.Ok ? head.Output.Trim() : null;
        string? before = await RemoteBranchShaAsync(remote, branch, timeout, cancellationToken);
        (ProcessResult push, ProcessResult? notesPush) = await PushAsync(repository, remote, refSpecs, timeout, cancellationToken);
        // After a failed push the remote is not queried again: the tip reported is the one read
        // before pushing. If ls-remote fails, after is null and the tracking ref is left alone.
        string? after = push.Ok
            ? await RemoteBranchShaAsync(remote, branch, timeout, cancellationToken)
            : before;
        await RefreshTrackingRefAsync(repository, remote, branch, after, timeout, cancellationToken);
        return new VerifiedPush(push, notesPush, after, local, before);
    }

    /// <summary>
    /// Keep the integrator's origin/&lt;branch&gt; tracking ref in step with what we just
    /// pushed. The push made that commit real, but if we don't say so the checkout still
    /// remembers the old tip - and its very next sync decides "diverged" and resets away a
    /// perfectly good commit.
    /// Only when origin really is the repo we pushed (update-ref never fetches - if the tip
    /// is somewhere unknown that is the sync's business, not ours).
    /// </summary>
    private static async Task RefreshTrackingRefAsync(string repository, GitRemote remote, string branch, string? sha, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (sha is null)
        {
            return;
        }

        ProcessResult current = await ProcessRunner.RunAsync("git", ["-C", repository, "remote", "get-url", "origin"],
            cancellationToken, timeout);
        // The URL is compared as plain text. Any difference, or a missing origin, means the
        // tracking ref is not ours to move.
        if (!current.Ok || current.Output != remote.Url)
        {
            return;
        }

        await ProcessRunner.RunAsync("git", ["-C", repository, "update-ref", "refs/remotes/origin/" + branch, sha],
            cancellationToken, timeout);
    }

    /// <summary>
    /// Classify a failed push by git's own wording, first matching group wins. Deliberately not
    /// transient-vs-permanent in one bucket: a divergence heals with one re-integration, a
    /// rights problem never heals and must not be retried, a network problem may pass, and
    /// anything else is a plain rejection.
    /// </summary>
    internal static PushFailure PushFailureKind(string output)
    {
        // Groups are tested in this order, so the order decides overlaps. Output holding both
        // "permission" and "could not read from remote repository" counts as Permission, not
        // Network.
        if (ContainsAny(output, "non-fast-forward", "fetch first", "stale info"))
        {
            return PushFailure.NonFastForward;
        }

        if (ContainsAny(output, "authentication failed", "could not read username", "permission",
            "not authorized", "access denied", "access rights",
            "repository not found", "the project you were looking for could not be found",
            "returned error: 40"))
        {
            return PushFailure.Permission;
        }

        if (ContainsAny(output, "could not resolve host", "failed to connect", "connection reset",
            "network is unreachable", "no route to host", "timed out", "could not read from remote repository"))
        {
            return PushFailure.Network;
        }

        return PushFailure.Rejected;
    }

    private static bool ContainsAny(string text, params string[] markers)
    {
        // Markers match case-insensitively anywhere in git's output.
        return markers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    private static async Task<string?> RemoteBranchShaAsync(GitRemote remote, string branch, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ProcessResult result = await ProcessRunner.RunAsync(
            "git",
            ["ls-remote", remote.Url, "refs/heads/" + branch],
            cancellationToken,
            timeout,
            environment: remote.Environment);
        if (!result.Ok)
        {
            return null;
        }
        // ls-remote prints "<sha>\t<ref>" per line, e.g. "abc123\trefs/heads/main" gives "abc123".
        // A branch missing on the remote yields null, as does a failed ls-remote.
        string? line = result.Output.Split('\n').FirstOrDefault(l => l.EndsWith("refs/heads/" + branch, StringComparison.Ordinal));
        return line?.Split('\t')[0];
    }

    /// <summary>The notes ref doesn't exist (yet) on the remote - benign.</summary>
    public static bool IsMissingRemoteRef(string output)
    {
        // Ordinal and case-sensitive, matching git's exact wording.
        return output.Contains("couldn't find remote ref", StringComparison.Ordinal);
    }

    /// <summary>
    /// Round-trip format of a UTC time, ending in Z and independent of the machine culture.
    /// </summary>
    public static string Now() => DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);

    public static string Line(string path, int? start, int? end, string reason, string at, string jobId, string agent)
    {
        using var stream = new MemoryStream();
        // The writer is not indented, so each record comes out on a single line. That keeps one
        // record per note line, which cat_sort_uniq dedupes line by line.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("path", path);
            // Absent bounds are written as explicit nulls, so readers always find both keys.
            if (start is null) writer.WriteNull("start"); else writer.WriteNumber("start", (int)start);
            if (end is null) writer.WriteNull("end"); else writer.WriteNumber("end", (int)end);
            writer.WriteString("reason", reason);
            writer.WriteString("at", at);
            writer.WriteString("jobId", jobId);
            writer.WriteString("agent", agent);
            writer.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    // ---------- note model (shared reader/writer) ----------

    internal static string? Str(JsonElement element, string name)
    {
        // A missing or non-string property yields null instead of throwing.
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    internal static int? GetIntProperty(JsonElement element, string name)
    {
        // Non-numbers, fractions and values outside the Int32 range all give null.
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int n) ? n : null;
    }
}
