/*
 * Main builds the host and runs it until shutdown. BuildHost binds the Agent configuration section
 * to one AgentConfig, registers every service as a singleton, and adds two hosted services: the
 * spool sender and the worker. The optional overrides run after every default registration, so a
 * caller such as a test can swap a service before the host is built.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SellerBot.Agent.Config;
using SellerBot.Agent.Core;
using SellerBot.Agent.Logging;
using SellerBot.Agent.Runner;
using SellerBot.Agent.Security;
using SellerBot.Agent.Server;
using SellerBot.Agent.Spool;
using SellerBot.Agent.Storage;
using SellerBot.Agent.Tasks;
using SellerBot.Agent.UI;

namespace SellerBot.Agent;

public static class Program
{
    public static async Task Main(string[] args)
    {
        using var host = BuildHost(args);
        await host.RunAsync();
    }

    /// <summary>
    /// Registers every part of the agent once. The settings file is read from the program's own
    /// folder, so the agent starts the same from any working directory.
    /// </summary>
    public static IHost BuildHost(string[] args, Action<IServiceCollection>? overrides = null)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Read once at build time. A missing section gives default settings, and command-line
        // values such as --Agent:DataRoot=… override the settings file.
        var config = builder.Configuration.GetSection("Agent").Get<AgentConfig>() ?? new AgentConfig();
        var services = builder.Services;

        services.AddSingleton(config);
        // Built from the bound DataRoot through a factory, so the path comes from configuration.
        services.AddSingleton(_ => new SellerBotPaths(config.DataRoot));
        services.AddSingleton<Paths>();
        services.AddSingleton<LogPaths>();
        services.AddSingleton<JsonFileLogger>();
        services.AddSingleton<AgentState>();
        services.AddSingleton<TaskRegistry>();
        services.AddSingleton<RunnerCommandBuilder>();
        services.AddSingleton<RunnerOutputParser>();
        services.AddSingleton<RunnerResultFile>();
        services.AddSingleton<ProcessTreeKiller>();
        services.AddSingleton<AgentEventSpool>();
        services.AddSingleton<SpoolSenderService>();
        // Resolving the registered singleton makes the host run the same SpoolSenderService
        // instance that other services receive; AddHostedService<SpoolSenderService>() would
        // create a second one.
        services.AddHostedService(provider => provider.GetRequiredService<SpoolSenderService>());
        services.AddSingleton<RuntimeTokenStore>();
        services.AddSingleton<DeviceIdentity>();
        services.AddSingleton<MachineFingerprint>();
        services.AddSingleton<HmacSigner>();
        // One HttpClient is shared by everything that asks for it.
        services.AddSingleton(_ => new HttpClient());
        services.AddSingleton<PairingClient>();
        services.AddSingleton<RunnerProcessManager>();
        services.AddSingleton<ServerMessageHandler>();
        services.AddSingleton<IAgentConnectionStatusService>(provider =>
        {
            // Created by hand so the log subscription is attached before any service can raise a
            // change.
            var status = new AgentConnectionStatusService();
            var jsonLog = provider.GetRequiredService<JsonFileLogger>();
            // agent.log masks the machine id that each snapshot carries.
            status.StatusChanged += (_, e) => jsonLog.WriteAgent("connection_status_changed", e.Snapshot);
            return status;
        });
        // The console prompt is the default; overrides can register another IPairingCodePrompt,
        // and the later registration is the one resolved.
        services.AddSingleton<IPairingCodePrompt, ConsolePairingCodePrompt>();
        // Hosted services start in registration order, so the spool sender starts before the
        // worker.
        services.AddHostedService<AgentWorker>();

        // Runs last, so its registrations win wherever a single service of a type is resolved.
        overrides?.Invoke(services);
        return builder.Build();
    }
}
