using System.Text;
using Codon.Worker;
using Codon.Worker.Contracts;
using SkiaSharp;

namespace Codon.Tests.Worker;

public sealed class WorkerRuleTests
{
    [Fact]
    public void GitRemote_keeps_the_credential_out_of_the_url()
    {
        var remote = GitRemote.FromUrl("https://x-access-token:s3cret@git.example.com/team/repo.git");

        Assert.Equal("https://git.example.com/team/repo.git", remote.Url);
        Assert.Equal(
            [
                ("GIT_CONFIG_COUNT", "1"),
                ("GIT_CONFIG_KEY_0", "http.https://git.example.com/.extraHeader"),
                ("GIT_CONFIG_VALUE_0", "Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("x-access-token:s3cret"))),
            ],
            remote.Environment);
        Assert.Equal(new GitRemote("/srv/repo.git", null), GitRemote.FromUrl("/srv/repo.git"));
    }

    [Fact]
    public void Staged_diff_ranges_decide_which_reason_each_hunk_gets()
    {
        const string diff = """
            diff --git a/src/app.cs b/src/app.cs
            --- a/src/app.cs
            +++ b/src/app.cs
            @@ -3,0 +4,2 @@ class App
            +one
            +two
            @@ -20 +21,0 @@
            -gone
            diff --git a/old.txt b/old.txt
            --- a/old.txt
            +++ /dev/null
            @@ -1 +0,0 @@
            -x
            diff --git a/new.txt b/new.txt
            --- /dev/null
            +++ b/new.txt
            @@ -0,0 +1 @@
            +y
            diff --git "a/caf\303\251 menu.txt" "b/caf\303\251 menu.txt"
            --- /dev/null
            +++ "b/caf\303\251 menu.txt"
            @@ -0,0 +1 @@
            +z
            """;
        var changed = StagedDiff.Parse(diff);
        Assert.Equal(["src/app.cs", "old.txt", "new.txt", "café menu.txt"], changed.Select(file => file.Path));
        Assert.Equal([new FileRange(4, 5), new FileRange(21, 21)], changed[0].Ranges);
        Assert.Empty(changed[1].Ranges);

        var reasons = new ChangeReasons("job-1", "coder", text => text);
        reasons.Annotate("src/app.cs", "adds the pair", 5, 5);
        reasons.Record("old.txt", "obsolete");
        var note = reasons.BuildNote(changed);

        Assert.Equal(["new.txt", "café menu.txt"], note.Unattributed);
        Assert.Equal(
            [("src/app.cs", 4, "adds the pair"), ("src/app.cs", 21, ChangeReasons.Unattributed), ("old.txt", null, "obsolete"), ("new.txt", 1, ChangeReasons.Unattributed), ("café menu.txt", 1, ChangeReasons.Unattributed)],
            note.Lines.Select(line => System.Text.Json.JsonDocument.Parse(line).RootElement)
                .Select(line => (line.GetProperty("path").GetString(), CodonNotes.GetIntProperty(line, "start"), line.GetProperty("reason").GetString())));
    }

    [Theory]
    [InlineData("! [rejected] main -> main (fetch first)", PushFailure.NonFastForward)]
    [InlineData("remote: Permission to team/repo.git denied. fatal: Could not read from remote repository.", PushFailure.Permission)]
    [InlineData("fatal: unable to access: Could not resolve host: git.example.com", PushFailure.Network)]
    [InlineData("! [remote rejected] main -> main (pre-receive hook declined)", PushFailure.Rejected)]
    public void Push_failures_are_classified_by_git_wording(string output, PushFailure kind) =>
        Assert.Equal(kind, CodonNotes.PushFailureKind(output));

    [Theory]
    [InlineData("../outside.txt")]
    [InlineData("/etc/hostname")]
    [InlineData("inside/../../outside.txt")]
    public async Task File_tools_refuse_paths_outside_the_workspace_without_the_users_consent(string path)
    {
        var root = Directory.CreateTempSubdirectory("codon-files-").FullName;
        try
        {
            var workspace = Directory.CreateDirectory(Path.Combine(root, "checkout")).FullName;
            var options = new WorkerOptions { WorkspaceRoot = root };
            var asked = new List<string>();
            var backend = new NativeExecutionBackend("job", workspace, options, [],
                HostAccess.Asking((action, _) => { asked.Add(action); return Task.FromResult(false); }));
            var tools = new FileTools(backend, workspace, options, new JobReporter("job", (_, _) => Task.CompletedTask));

            Assert.StartsWith("Denied:", await tools.WriteFileAsync(path, "x", "why", CancellationToken.None));
            Assert.StartsWith("Denied:", await tools.ReadFileAsync(path));
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            Assert.Equal(2, asked.Count);
            Assert.StartsWith("Wrote", await tools.WriteFileAsync("inside/ok.txt", "x", "why", CancellationToken.None));
            await backend.CleanupAsync(preserveWorkspace: true, CancellationToken.None);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Theory]
    [InlineData("native", ExecutionMode.Docker, ExecutionMode.Native)]
    [InlineData("DOCKER", ExecutionMode.Native, ExecutionMode.Docker)]
    [InlineData("", ExecutionMode.Native, ExecutionMode.Native)]
    [InlineData("vm", ExecutionMode.Docker, ExecutionMode.Docker)]
    public void Execution_mode_comes_from_the_job_or_falls_back_to_the_worker(string requested, ExecutionMode configured, ExecutionMode expected) =>
        Assert.Equal(expected, ExecutionBackend.Resolve(new AssignJob { ExecutionMode = requested }, new WorkerOptions { ExecutionMode = configured }));

    [Fact]
    public void Reclamation_selects_stale_oversized_and_orphaned_resources()
    {
        const long GB = 1L << 30;
        var now = DateTimeOffset.UtcNow;
        ManagedImage Image(string tag, long size, int daysAgo, bool inUse = false) => new(tag, size, now.AddDays(-daysAgo), inUse);
        var images = new[] { Image("old", 4 * GB, 10), Image("mid", 3 * GB, 5), Image("new", 2 * GB, 1), Image("busy", 9 * GB, 30, inUse: true) };

        Assert.Equal(["old"], Reclamation.SelectStaleImages(images, now, TimeSpan.FromDays(7)).Select(image => image.Tag));
        Assert.Equal(["old"], Reclamation.SelectOversizedImages(images, 5 * GB).Select(image => image.Tag));
        Assert.Empty(Reclamation.SelectOversizedImages(images, 0));

        var root = Path.Combine(Path.GetTempPath(), "codon-ws");
        ContainerCandidate Container(string job, string mount) => new("id-" + job, "codon-job-" + job, job, 1, mount);
        var orphans = Reclamation.SelectOrphanContainers(new HashSet<string> { "running" },
            [Container("running", Path.Combine(root, "running")), Container("done", Path.Combine(root, "done")), Container("foreign", "/elsewhere/x"), Container("root", root)],
            root);
        Assert.Equal(["done"], orphans.Select(container => container.JobId));
    }

    [Fact]
    public void ImageFit_scales_an_image_down_to_the_limit_and_leaves_a_fitting_one_alone()
    {
        using var bitmap = new SKBitmap(600, 400);
        var random = new Random(7);
        for (var y = 0; y < bitmap.Height; y++)
        for (var x = 0; x < bitmap.Width; x++)
            bitmap.SetPixel(x, y, new SKColor((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)));
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var png = data.ToArray();

        var (fitted, mime) = ImageFit.ToModelLimit(png, "image/png", 200_000);
        Assert.Equal("image/png", mime);
        Assert.True(Convert.ToBase64String(fitted).Length <= 200_000);
        var (width, height) = ImageFit.Size(fitted);
        Assert.True(width < 600 && Math.Abs(width * 2 - height * 3) <= 3, $"{width}x{height}");
        Assert.Same(png, ImageFit.ToModelLimit(png, "image/png", png.Length * 2).Bytes);
        Assert.Same(png, ImageFit.ToGalleryLimit(png, "image/png").Bytes);
        var notAnImage = new byte[300_000];
        Assert.Same(notAnImage, ImageFit.ToModelLimit(notAnImage, "image/png", 1000).Bytes);
        Assert.Equal((0, 0), ImageFit.Size(notAnImage));
    }
}
