namespace SellerBot.Agent.Config;

/// <summary>
/// The agent's settings, bound from the "Agent" section of appsettings.json. Each default lies
/// inside the range that its caller clamps to.
/// </summary>
public sealed class AgentConfig
{
    public string ServerBaseUrl { get; set; } = "http://127.0.0.1:5080";
    public string RunnerPath { get; set; } = "runner.py";
    public string PythonPath { get; set; } = "python3";

    /// <summary>
    /// Null keeps the per-user application data folder as the root of SellerBotPaths.
    /// </summary>
    public string? DataRoot { get; set; }

    public int HeartbeatIntervalSeconds { get; set; } = 30;
    public int MaxLocalProcesses { get; set; } = 2;
    public int RunnerTimeoutSeconds { get; set; } = 3600;
    public int RunnerIdleTimeoutSeconds { get; set; } = 600;
    public int MaxRunnerLogLineLength { get; set; } = 4000;
    public bool ForwardRunnerLogsToServer { get; set; } = true;
    public bool ForwardRunnerErrorsToServer { get; set; } = true;
    public int LogMaxFileBytes { get; set; } = 10 * 1024 * 1024;
    public int LogRetainedFiles { get; set; } = 5;
    public int MaxRunnerLogLinesPerTask { get; set; } = 1000;
    public int SpoolSentRetentionDays { get; set; } = 7;
    public int SpoolFailedRetentionDays { get; set; } = 30;
}
