using Codon.Agents;
using Codon.Application.Agents;
using Codon.Application.Instance;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Codon.Worker;

/// <summary>
/// The worker program: a generic host reading the <c>Worker</c> section of <c>appsettings.json</c>
/// (next to the program) and the environment (<c>Worker__Token</c>, …), running <see cref="WorkerService"/>.
/// </summary>
public static class WorkerProgram
{
    /// <summary>Exits 1 when the service gave up (a missing, malformed or refused token), 0 after a stop such as Ctrl+C.</summary>
    public static async Task<int> Main(string[] args)
    {
        var host = CreateBuilder(args).Build();
        var worker = host.Services.GetServices<IHostedService>().OfType<WorkerService>().Single();
        await host.RunAsync();
        return worker.ExecuteTask is { IsFaulted: true } ? 1 : 0;
    }

    public static HostApplicationBuilder CreateBuilder(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Services.Configure<WorkerOptions>(builder.Configuration.GetSection("Worker"));
        builder.Services.AddCopilotAgents(copilot => copilot.BaseDirectory = builder.Configuration["Worker:CopilotHome"]);
        builder.Services.AddSingleton<IInstanceSettingsAccessor, EnvironmentInstanceSettingsAccessor>();
        builder.Services.AddSingleton<ResourceLedger>();
        builder.Services.AddSingleton<IDockerRunner, ProcessDockerRunner>();
        builder.Services.AddSingleton<StorageInventorySampler>();
        builder.Services.AddSingleton<DiskReclaimer>();
        builder.Services.AddSingleton<ReclaimExecutor>();
        builder.Services.AddHostedService<WorkerService>();
        return builder;
    }
}
