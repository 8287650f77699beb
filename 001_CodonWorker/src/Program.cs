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
    public static Task Main(string[] args) => CreateBuilder(args).Build().RunAsync();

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
