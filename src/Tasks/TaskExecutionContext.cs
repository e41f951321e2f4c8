/*
 * Holds one task's inputs, copied from the server message, together with run state that several
 * threads read and write. The mutable state is the task state, stop flag and reason, start time,
 * runner process and last output time. The stop flag and process go through volatile reads and
 * writes. Assigning a process after a stop was requested kills its whole tree at once, so a stop
 * that arrives before the process is attached still takes effect.
 */
using System.Diagnostics;
using System.Text.Json;
using SellerBot.Agent.Server;

namespace SellerBot.Agent.Tasks;

public sealed class TaskExecutionContext
{
    private Process? _process;
    /// <summary>
    /// Stored as 0 or 1 so that Volatile can be used for the bool property.
    /// </summary>
    private int _stopRequested;

    public TaskExecutionContext(ServerRunTaskMessage message, string workDirectory, string resultFile)
    {
        TaskId = message.TaskId;
        OperationRunId = message.OperationRunId;
        Platform = message.Platform;
        Operation = message.Operation;
        ParentOperation = message.ParentOperation;
        AppSettings = message.AppSettings;
        OperationSettings = message.OperationSettings;
        Params = message.Params;
        WorkDirectory = workDirectory;
        ResultFile = resultFile;
        State = TaskState.Accepted;
        // Seeded here so the value exists before the runner produces any output.
        LastRunnerOutputAt = DateTimeOffset.UtcNow;
    }

    public string TaskId { get; }
    public string OperationRunId { get; }
    public string Platform { get; }
    public string Operation { get; }
    public string? ParentOperation { get; }
    public AppRuntimeSettings AppSettings { get; }
    public OperationRuntimeSettings OperationSettings { get; }
    public JsonElement Params { get; }
    public string WorkDirectory { get; }
    public string ResultFile { get; }
    public TaskState State { get; set; }
    /// <summary>
    /// This initializer runs before the constructor body, so it can be marginally earlier than
    /// LastRunnerOutputAt.
    /// </summary>
    public DateTimeOffset AcceptedAt { get; } = DateTimeOffset.UtcNow;
    public Process? Process
    {
        get => Volatile.Read(ref _process);
        set
        {
            Volatile.Write(ref _process, value);
            // With a null value or no stop pending, the process is only stored.
            if (value is null || !StopRequested)
                return;

            // Kill errors are swallowed, for example when the process was never started or exits
            // between the check and the kill.
            try
            {
                if (!value.HasExited)
                    value.Kill(entireProcessTree: true);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
            }
        }
    }
    public bool StopRequested
    {
        get => Volatile.Read(ref _stopRequested) != 0;
        set => Volatile.Write(ref _stopRequested, value ? 1 : 0);
    }
    public string? StopReason { get; set; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset LastRunnerOutputAt { get; private set; }

    public void TouchRunnerOutput()
    {
        LastRunnerOutputAt = DateTimeOffset.UtcNow;
    }
}
