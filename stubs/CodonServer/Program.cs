// Stand-in for the Codon server, which is not among the parts and is not rebuilt. It is a plain
// in-memory ASP.NET Core app on 127.0.0.1: HTTP/1.1 on --port (default 7733) for the auth and
// assistant routes and the SignalR hub, h2c gRPC on the next port for the worker gateway.
using System.Net;
using System.Security.Cryptography;
using Codon.Contracts.Delivery;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Codon.StandIn.Server;

/// <summary>The two bearers this run minted and the URLs they carry.</summary>
public sealed record ServerTokens(string DeviceToken, string WorkerToken, string ServerUrl, string GatewayUrl)
{
    public const string UserName = "developer";
    public const string DeviceLabel = "stand-in device";
}

public sealed record VerifyRequest(string? Token);

public static class StandInServer
{
    public static async Task Main(string[] args)
    {
        var app = Build(args, Console.Out);
        await app.RunAsync();
    }

    /// <summary>Builds the app; args are <c>--port N</c>, <c>--jobs FILE</c> and <c>--reclaim SCOPES</c>. Tokens are written to <paramref name="log"/>.</summary>
    public static WebApplication Build(string[] args, TextWriter log)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var port = int.Parse(builder.Configuration["port"] ?? "7733");
        var tokens = Mint($"http://127.0.0.1:{port}", $"http://127.0.0.1:{port + 1}");
        var jobs = builder.Configuration["jobs"] is { } file ? JobQueue.Load(file) : new JobQueue([]);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, port, o => o.Protocols = HttpProtocols.Http1);
            kestrel.Listen(IPAddress.Loopback, port + 1, o => o.Protocols = HttpProtocols.Http2);
        });
        builder.Services.AddSingleton(tokens).AddSingleton(jobs).AddSingleton(log).AddSingleton<Conversations>();
        builder.Services.AddGrpc(o => o.MaxReceiveMessageSize = o.MaxSendMessageSize = 16 * 1024 * 1024);
        builder.Services.AddSignalR();

        var app = builder.Build();
        // Every HTTP/1.1 call but verify needs the device bearer; the gateway checks its own metadata.
        app.Use(async (context, next) =>
        {
            if (context.Connection.LocalPort == port + 1 || context.Request.Path == "/auth/device/verify"
                || context.Request.Headers.Authorization == $"Bearer {tokens.DeviceToken}")
            {
                await next();
                return;
            }
            await Results.Problem("A valid bearer token is required.", statusCode: 401).ExecuteAsync(context);
        });
        app.MapPost("/auth/device/verify", (VerifyRequest request) => request.Token == tokens.DeviceToken
            ? Results.Ok(new { userName = ServerTokens.UserName, label = ServerTokens.DeviceLabel })
            : Results.Problem("Invalid or revoked token.", statusCode: 401));
        app.MapGet("/auth/connect/config", () => new ConnectConfig(tokens.ServerUrl, tokens.GatewayUrl));
        Conversations.Map(app);
        app.MapHub<AssistantHub>("/hubs/assistant");
        app.MapGrpcService<Gateway>();

        log.WriteLine($"Codon stand-in server on {tokens.ServerUrl}, worker gateway on {tokens.GatewayUrl}");
        log.WriteLine($"Device token: {tokens.DeviceToken}");
        log.WriteLine($"Worker token: {tokens.WorkerToken}");
        return app;
    }

    private static ServerTokens Mint(string server, string gateway)
    {
        string Token(string kind) => ConnectToken.Format(Guid.NewGuid(), kind, server, gateway,
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)));
        return new ServerTokens(Token(ConnectToken.DeviceKind), Token(ConnectToken.WorkerKind), server, gateway);
    }
}
