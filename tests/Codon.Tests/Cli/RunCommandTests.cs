/*
 * Covers RunCommand's pre-flight checks through the real CLI, and its classification of gateway
 * RPC rejections. The checkout test first stores credentials with AuthStore under the temporary
 * HOME. That lets run get past authentication and reach the git checks, whose repository state is
 * then built with the system git binary.
 */
using System.Diagnostics;
using Codon.Cli;
using Grpc.Core;

namespace Codon.Tests.Cli;

[Collection(CliCollection.Name)]
public sealed class RunCommandTests
{
    [Fact]
    public async Task Run_refuses_a_path_that_is_no_git_checkout_and_a_dirty_tree()
    {
        using var home = new CliHome();
        AuthStore.Save("http://localhost:7733", "tok");
        var checkout = Directory.CreateDirectory(Path.Combine(home.Home, "checkout")).FullName;

        var plain = await home.Codon("run", "--project", "p", "--path", checkout, "--yes");
        Assert.Equal(1, plain.Exit);
        Assert.Contains("is not a git repository", plain.Err);

        Git(checkout, "init", "--quiet");
        // A single untracked file makes the tree dirty, and the error must name it.
        File.WriteAllText(Path.Combine(checkout, "notes.txt"), "wip");
        var dirty = await home.Codon("run", "--project", "p", "--path", checkout, "--yes");
        Assert.Equal(1, dirty.Exit);
        Assert.Contains("uncommitted changes", dirty.Err);
        Assert.Contains("notes.txt", dirty.Err);
    }

    /// <summary>
    /// AlreadyExists flags the attempt as AlreadyExists with no exit code. PermissionDenied exits
    /// 1, and so does Unauthenticated after a lost connection. Unavailable after a lost connection
    /// counts as Connected with no exit code, while Unavailable without a lost connection gives
    /// neither.
    /// </summary>
    [Theory]
    [InlineData(StatusCode.AlreadyExists, false, null, false, true)]
    [InlineData(StatusCode.PermissionDenied, false, 1, false, false)]
    [InlineData(StatusCode.Unauthenticated, true, 1, false, false)]
    [InlineData(StatusCode.Unavailable, true, null, true, false)]
    [InlineData(StatusCode.Unavailable, false, null, false, false)]
    public void Gateway_rejections_retry_stop_or_redial(
        StatusCode code, bool connectionLost, int? exit, bool connected, bool alreadyExists)
    {
        var attempt = RunCommand.ClassifyRejection(new RpcException(new Status(code, "why")), connectionLost);
        Assert.Equal((exit, connected, alreadyExists), (attempt.ExitCode, attempt.Connected, attempt.AlreadyExists));
    }

    private static void Git(string directory, params string[] args)
    {
        // ArgumentList passes each argument as is, without quoting, and a non-zero git exit fails
        // the test.
        var start = new ProcessStartInfo("git") { WorkingDirectory = directory };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }
}
