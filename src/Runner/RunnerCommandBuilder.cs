using System.Text.Json;
using SellerBot.Agent.Config;
using SellerBot.Agent.Server;

namespace SellerBot.Agent.Runner;

public sealed class RunnerCommandBuilder
{
    private readonly AgentConfig _config;

    public RunnerCommandBuilder(AgentConfig config)
    {
        _config = config;
    }

    /// <summary>
    /// The whole run message is handed over as base64-encoded JSON, so the runner needs no other
    /// channel to learn its task.
    /// </summary>
    public RunnerCommand Build(ServerRunTaskMessage message, string resultFile)
    {
        var runnerPath = Path.GetFullPath(_config.RunnerPath);
        var arguments = new List<string>
        {
            "--encoded-params",
            Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(message)),
            "--result-file",
            resultFile,
        };

        if (!runnerPath.EndsWith(".py", StringComparison.OrdinalIgnoreCase))
            return new RunnerCommand(runnerPath, arguments, runnerPath, null);

        arguments.Insert(0, runnerPath);
        return new RunnerCommand(_config.PythonPath, arguments, runnerPath, _config.PythonPath);
    }
}
