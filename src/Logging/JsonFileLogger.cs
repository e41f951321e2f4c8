/*
 * Writes masked log output to agent-wide and per-task JSON-lines event logs and to capped per-task
 * runner stdout and stderr text files. Every line passes through SensitiveDataMasker before it is
 * written. All appends in one instance run under a single lock, so a size check, rotation and
 * append happen together. Runner line counts are kept per task id and are dropped when a
 * runner_exited task event is written or ReleaseTask is called.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using SellerBot.Agent.Config;

namespace SellerBot.Agent.Logging;

public sealed class JsonFileLogger
{
    private readonly LogPaths _paths;
    private readonly int _maxFileBytes;
    private readonly int _retainedFiles;
    private readonly int _maxRunnerLogLinesPerTask;
    /// <summary>
    /// Counts lines per task id for AppendRunnerLine, including lines dropped after the cap.
    /// Cleared only by runner_exited or ReleaseTask.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _runnerLineCounts = new();
    private readonly object _lock = new();

    public JsonFileLogger(LogPaths paths)
        : this(paths, new AgentConfig())
    {
    }

    public JsonFileLogger(LogPaths paths, AgentConfig config)
    {
        _paths = paths;
        // Config values are clamped: file size to 1 MiB–100 MiB, backups to 1–20, runner lines to
        // 0–1000. A runner-line limit of 0 turns runner output logging off.
        _maxFileBytes = Math.Clamp(config.LogMaxFileBytes, 1024 * 1024, 100 * 1024 * 1024);
        _retainedFiles = Math.Clamp(config.LogRetainedFiles, 1, 20);
        _maxRunnerLogLinesPerTask = Math.Clamp(config.MaxRunnerLogLinesPerTask, 0, 1000);
    }

    public void WriteAgent(string eventName, object? data = null)
    {
        WriteJsonLine(_paths.AgentLog, eventName, data);
    }

    public void WriteTask(string taskId, string eventName, object? data = null)
    {
        WriteJsonLine(_paths.TaskLog(taskId), eventName, data);
        // The counter is removed after the exit event is logged, so a later run with the same task
        // id starts counting from zero.
        if (string.Equals(eventName, "runner_exited", StringComparison.Ordinal))
            _runnerLineCounts.TryRemove(taskId, out _);
    }

    public void ReleaseTask(string taskId)
    {
        _runnerLineCounts.TryRemove(taskId, out _);
    }
    public void PruneHistoricalTaskLogs()
    {
        // The task log directory is found by building a task log path for a placeholder id and
        // taking its directory.
        var dir = Path.GetDirectoryName(_paths.TaskLog("retention-probe"));
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        // Any .log file there not written for 30 days is deleted. Per-file errors are swallowed so
        // one locked file does not stop the sweep, and enumeration errors end it quietly.
        var cutoff = DateTime.UtcNow.AddDays(-30);
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*.log"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(file) < cutoff) File.Delete(file);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public void AppendRunnerLine(string taskId, bool stderr, string line)
    {
        if (_maxRunnerLogLinesPerTask <= 0) return;
        var count = _runnerLineCounts.AddOrUpdate(taskId, 1, (_, current) => current + 1);
        if (count > _maxRunnerLogLinesPerTask) return;
        var path = stderr ? _paths.RunnerStderr(taskId) : _paths.RunnerStdout(taskId);
        var masked = SensitiveDataMasker.Mask(line);
        lock (_lock)
        {
            AppendText(path, masked + Environment.NewLine);
        }
    }

    private void WriteJsonLine(string path, string eventName, object? data)
    {
        // Masking runs on the serialized JSON, so secret fields inside data are caught by the JSON
        // key patterns.
        var line = SensitiveDataMasker.Mask(JsonSerializer.Serialize(new
        {
            ts = DateTimeOffset.UtcNow,
            eventName,
            data,
        }));

        lock (_lock)
        {
            AppendText(path, line + Environment.NewLine);
        }
    }

    private void AppendText(string path, string text)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);
        // The incoming size is the character count, which equals the UTF-8 byte count only for
        // ASCII text.
        RotateIfNeeded(path, text.Length);
        File.AppendAllText(path, text);
    }

    private void RotateIfNeeded(string path, int incomingBytes)
    {
        if (!File.Exists(path))
            return;
        var currentBytes = new FileInfo(path).Length;
        if (currentBytes + incomingBytes <= _maxFileBytes)
            return;

        // Shifts backups from oldest to newest so nothing is overwritten before it moves. With 3
        // retained: path.2→path.3 (replacing it), path.1→path.2, path→path.1. On an I/O or access
        // error it stops, and the append goes to whatever file is at path.
        for (var index = _retainedFiles; index >= 1; index--)
        {
            var source = index == 1 ? path : $"{path}.{index - 1}";
            var destination = $"{path}.{index}";
            if (!File.Exists(source))
                continue;
            try
            {
                if (File.Exists(destination))
                    File.Delete(destination);
                File.Move(source, destination);
            }
            catch (IOException)
            {
                return;
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
        }
    }
}

/// <summary>
/// Maps each log kind to a location: event logs go under the log directories, and runner output
/// goes inside each task's own directory.
/// </summary>
public sealed class LogPaths
{
    private readonly Paths _paths;

    public LogPaths(Paths paths)
    {
        _paths = paths;
    }

    public string AgentLog => Path.Combine(_paths.Logs, "agent.log");

    public string TaskLog(string taskId)
    {
        return Path.Combine(_paths.TaskLogs, $"{taskId}.log");
    }

    public string RunnerStdout(string taskId)
    {
        return Path.Combine(_paths.TaskDirectory(taskId), "stdout.log");
    }

    public string RunnerStderr(string taskId)
    {
        return Path.Combine(_paths.TaskDirectory(taskId), "stderr.log");
    }
}
