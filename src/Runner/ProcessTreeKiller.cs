using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace SellerBot.Agent.Runner;

public sealed class ProcessTreeKiller
{
    private readonly ILogger<ProcessTreeKiller> _logger;

    public ProcessTreeKiller(ILogger<ProcessTreeKiller> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Kills the process with all of its children and waits for it to exit. A process that is
    /// already gone counts as killed.
    /// </summary>
    public async Task KillTreeAsync(int pid, string taskId, CancellationToken cancellationToken)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(cancellationToken);
            _logger.LogWarning("Runner process tree killed. task_id={TaskId} pid={Pid}", taskId, pid);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            _logger.LogInformation("Runner process already exited. task_id={TaskId} pid={Pid}", taskId, pid);
        }
    }
}
