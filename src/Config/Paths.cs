using SellerBot.Agent.Storage;

namespace SellerBot.Agent.Config;

/// <summary>
/// The agent's own files, laid out under SellerBotPaths so that there is one folder layout.
/// </summary>
public sealed class Paths
{
    private readonly SellerBotPaths _root;

    public Paths(SellerBotPaths root)
    {
        _root = root;
    }

    public string Tasks => _root.TasksRoot;
    public string Logs => Path.Combine(_root.AgentRoot, "logs");
    public string TaskLogs => Path.Combine(Logs, "tasks");
    public string SecretFile => Path.Combine(_root.AgentRoot, "device_secret.bin");
    public string RuntimeTokenFile => Path.Combine(_root.AgentRoot, "runtime_token.json");

    public string TaskDirectory(string taskId) => _root.TaskDirectory(taskId);
}
