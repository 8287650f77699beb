/*
 * Runs the real CLI entry point through CliHome with a throwaway HOME, then checks exit codes,
 * console text and the files written under .codon. Exit 0 covers help and success, 1 a refused or
 * failed operation, and 2 a usage error. The tests belong to CliCollection, so their changes to
 * HOME, environment variables and console writers do not overlap with other CLI tests.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Codon.Tests.Cli;

[Collection(CliCollection.Name)]
public sealed class CliCommandTests
{
    /// <summary>
    /// A help flag anywhere exits 0 with Usage on stdout. An unknown command, a missing subcommand,
    /// incomplete run options, a malformed job Guid, an invalid server key or an empty env value
    /// exit 2 with Error on stderr.
    /// </summary>
    [Theory]
    [InlineData(0, "--help")]
    [InlineData(0, "help")]
    [InlineData(0, "run", "--project", "-h")]
    [InlineData(0, "mcp", "--help")]
    [InlineData(0, "assistant", "-h")]
    [InlineData(2, "frobnicate")]
    [InlineData(2, "auth")]
    [InlineData(2, "auth", "login")]
    [InlineData(2, "auth", "--server", "http://x", "login")]
    [InlineData(2, "run", "--project", "p")]
    [InlineData(2, "run", "--project", "p", "--path", ".", "--job", "not-a-guid")]
    [InlineData(2, "assistant", "--title", "t", "-p", "p")]
    [InlineData(2, "mcp", "add", "bad key", "--", "x")]
    [InlineData(2, "mcp", "add", "k", "--env", "K=", "--", "x")]
    public async Task Help_exits_0_and_usage_errors_exit_2(int exit, params string[] args)
    {
        using var home = new CliHome();
        var result = await home.Codon(args);
        Assert.Equal(exit, result.Exit);
        Assert.Contains(exit == 0 ? "Usage:" : "Error:", exit == 0 ? result.Out : result.Err);
    }

    [Fact]
    public async Task Auth_login_status_and_logout_against_the_server()
    {
        using var home = new CliHome();
        // Flipped later so the verify endpoint refuses the stored token, standing in for
        // revocation.
        var revoked = false;
        // Port 7 on loopback is only handed out by the config endpoint and stored; this test never
        // connects to it.
        var gateway = $"http://{System.Net.IPAddress.Loopback}:7/";
        using var server = new FakeServer((request, body) => request.Url!.AbsolutePath switch
        {
            "/auth/device/verify" => !revoked && body.Contains("\"good\"")
                ? (200, """{"userName":"ada","label":"laptop"}""") : (401, null),
            "/auth/connect/config" => (200, "{\"serverUrl\":\"" + request.Url.GetLeftPart(UriPartial.Authority)
                + "\",\"gatewayUrl\":\"" + gateway + "\"}"),
            _ => (404, null),
        });
        var url = server.Url.ToString();
        var config = Path.Combine(home.CodonDir, "config.json");

        // With no config file yet, status still exits 0 and says so.
        var none = await home.Codon("auth", "status");
        Assert.Equal(0, none.Exit);
        Assert.StartsWith("Not logged in.", none.Out);
        var login = await home.Codon("auth", "login", "good", "--server", url);
        Assert.Equal(0, login.Exit);
        Assert.Contains("Logged in as ada (device 'laptop')", login.Out);
        var stored = JsonNode.Parse(File.ReadAllText(config))!;
        // The stored server loses its trailing slash, and the gateway is the value the config
        // endpoint returned.
        Assert.Equal(("good", url.TrimEnd('/'), gateway),
            ((string?)stored["token"], (string?)stored["server"], (string?)stored["gateway"]));
        // After verifying, login fetches the connect config with the new token as bearer.
        Assert.Contains(server.Seen, seen => seen.StartsWith("GET /auth/connect/config|Bearer good"));

        var status = await home.Codon("auth", "status");
        Assert.Equal(0, status.Exit);
        Assert.Contains("User:    ada", status.Out);
        revoked = true;
        // Once verify answers 401, status exits 1 instead of 0.
        Assert.Equal(1, (await home.Codon("auth", "status")).Exit);

        var logout = await home.Codon("auth", "logout");
        Assert.Equal((0, "Logged out."), (logout.Exit, logout.Out.Trim()));
        Assert.False(File.Exists(config));
        // A refused login must print that nothing was stored and leave no config file behind.
        var refused = await home.Codon("auth", "login", "bad", "--server", url);
        Assert.Equal(1, refused.Exit);
        Assert.Contains("Nothing was stored", refused.Err);
        Assert.False(File.Exists(config));
    }

    [Fact]
    public async Task Mcp_add_list_trust_untrust_remove_round_trip()
    {
        using var home = new CliHome();
        var file = Path.Combine(home.CodonDir, "mcp.json");
        // Re-reads mcp.json on every call, so each assertion sees the file as the last command
        // left it.
        JsonNode Server() => JsonNode.Parse(File.ReadAllText(file))!["servers"]![0]!;

        // Everything after -- is the command and its arguments. The --env value is written into
        // the file but must not be echoed to the console.
        var added = await home.Codon("mcp", "add", "files", "--env", "TOKEN=s3cret", "--", "/bin/sh", "-c", "true");
        Assert.Equal(0, added.Exit);
        Assert.Contains("Added MCP server 'files': /bin/sh -c true", added.Out);
        Assert.DoesNotContain("s3cret", added.Out);
        Assert.Equal("s3cret", (string?)Server()["env"]!["TOKEN"]);

        Assert.Equal(0, (await home.Codon("mcp", "trust", "files")).Exit);
        Assert.True((bool)Server()["trusted"]!);
        // Re-adding an existing key reports Updated and keeps the trusted flag set earlier.
        var readded = await home.Codon("mcp", "add", "files", "--", "/no/such/tool");
        Assert.Contains("Updated", readded.Out);
        Assert.True((bool)Server()["trusted"]!);
        // List marks a command path that does not exist instead of failing.
        Assert.Contains("files  (command not found, trusted)", (await home.Codon("mcp", "list")).Out);

        Assert.Equal(0, (await home.Codon("mcp", "untrust", "files")).Exit);
        Assert.False((bool)Server()["trusted"]!);
        Assert.Equal(0, (await home.Codon("mcp", "remove", "files")).Exit);
        Assert.Empty(JsonNode.Parse(File.ReadAllText(file))!["servers"]!.AsArray());
        // Removing or trusting a key that is no longer present exits 1.
        Assert.Equal(1, (await home.Codon("mcp", "remove", "files")).Exit);
        Assert.Equal(1, (await home.Codon("mcp", "trust", "files")).Exit);

        // A corrupt mcp.json makes add exit 1, and the file is left exactly as it was.
        File.WriteAllText(file, "{ not json");
        Assert.Equal(1, (await home.Codon("mcp", "add", "other", "--", "x")).Exit);
        Assert.Equal("{ not json", File.ReadAllText(file));
    }
}
