/*
 * Admits run-task requests from the server, runs each one as a child process, and reports its
 * outcome. StartTaskAsync rejects duplicate task ids and requests beyond the process limit,
 * acknowledges the task, and starts ExecuteTaskAsync in the background without the caller's token.
 * ExecuteTaskAsync builds and validates the command and starts the process. It drains stdout and
 * stderr concurrently while MonitorRunnerAsync enforces the total and idle timeouts. It then
 * builds the final result and queues it only after the final task_event sequence is known.
 * StopTaskAsync and the watchdog share the TaskExecutionContext stop flags, which ExecuteTaskAsync
 * later hands to the result builder.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SellerBot.Agent.Config;
using SellerBot.Agent.Core;
using SellerBot.Agent.Logging;
using SellerBot.Agent.Server;
using SellerBot.Agent.Spool;
using SellerBot.Agent.Storage;
using SellerBot.Agent.Tasks;

namespace SellerBot.Agent.Runner;

public sealed class RunnerProcessManager
{
    /// <summary>
    /// Caps how many stderr lines go into the summary passed to the final result; lines after the
    /// fifth are still logged and forwarded, but not summarized.
    /// </summary>
    private const int MaxStderrSummaryLines = 5;
    /// <summary>
    /// Static, so every instance shares one count of tasks whose result was queued; every 128th
    /// increment triggers the retention pass.
    /// </summary>
    private static long _completedTaskRetentionCounter;

    private readonly AgentConfig _config;
    private readonly Paths _paths;
    private readonly SellerBotPaths _sellerBotPaths;
    private readonly AgentState _state;
    private readonly TaskRegistry _registry;
    private readonly RunnerCommandBuilder _commandBuilder;
    private readonly RunnerOutputParser _outputParser;
    private readonly RunnerResultFile _resultFile;
    private readonly ProcessTreeKiller _processTreeKiller;
    private readonly AgentEventSpool _eventSpool;
    private readonly SpoolSenderService _spoolSender;
    private readonly JsonFileLogger _jsonLog;
    private readonly ILogger<RunnerProcessManager> _logger;

    public RunnerProcessManager(
        AgentConfig config,
        Paths paths,
        SellerBotPaths sellerBotPaths,
        AgentState state,
        TaskRegistry registry,
        RunnerCommandBuilder commandBuilder,
        RunnerOutputParser outputParser,
        RunnerResultFile resultFile,
        ProcessTreeKiller processTreeKiller,
        AgentEventSpool eventSpool,
        SpoolSenderService spoolSender,
        JsonFileLogger jsonLog,
        ILogger<RunnerProcessManager> logger)
    {
        _config = config;
        _paths = paths;
        _sellerBotPaths = sellerBotPaths;
        _state = state;
        _registry = registry;
        _commandBuilder = commandBuilder;
        _outputParser = outputParser;
        _resultFile = resultFile;
        _processTreeKiller = processTreeKiller;
        _eventSpool = eventSpool;
        _spoolSender = spoolSender;
        _jsonLog = jsonLog;
        _logger = logger;
    }

    /// <summary>
    /// Returns synchronously in every case; the accept or reject outcome is sent only as a queued
    /// task_ack frame, and the actual run happens later on a background task.
    /// </summary>
    public Task StartTaskAsync(ServerRunTaskMessage message, CancellationToken cancellationToken)
    {
        _jsonLog.WriteAgent("run_task_received", new
        {
            task_id = message.TaskId,
            operation_run_id = message.OperationRunId,
            platform = message.Platform,
            operation = message.Operation
        });

        var taskDir = _paths.TaskDirectory(message.TaskId);
        var resultFile = Path.Combine(taskDir, "result.json");

        // The context is built before the checks but is stored only if admission succeeds; a
        // rejected context is simply dropped.
        var context = new TaskExecutionContext(message, taskDir, resultFile);
        if (_registry.TryGet(message.TaskId, out _))
        {
            _logger.LogWarning("Duplicate task_id rejected. task_id={TaskId}", message.TaskId);
            _state.QueueOutbound(OutgoingMessages.TaskAck(message.TaskId, message.OperationRunId, accepted: false, error: "duplicate_task_id"));
            return Task.CompletedTask;
        }

        // If admission fails, a second lookup tells apart an id that is now registered (reported
        // as duplicate_task_id) from a registry already at MaxLocalProcesses (reported as
        // local_runner_busy).
        if (!_registry.TryAddWithinLimit(context, _config.MaxLocalProcesses))
        {
            var reason = _registry.TryGet(message.TaskId, out _)
                ? "duplicate_task_id"
                : "local_runner_busy";
            _logger.LogWarning("Local Runner admission rejected. task_id={TaskId} reason={Reason}", message.TaskId, reason);
            _state.QueueOutbound(OutgoingMessages.TaskAck(message.TaskId, message.OperationRunId, accepted: false, error: reason));
            return Task.CompletedTask;
        }

        _state.QueueOutbound(OutgoingMessages.TaskAck(message.TaskId, message.OperationRunId, accepted: true));
        _jsonLog.WriteTask(message.TaskId, "task_ack_sent", new { accepted = true });

        // Uses CancellationToken.None so the runner's lifetime does not depend on the token of the
        // request that delivered the message.
        _ = Task.Run(() => ExecuteTaskAsync(context, CancellationToken.None));
        return Task.CompletedTask;
    }

    /// <summary>
    /// A soft stop only marks the context and does not signal the process, so the runner keeps
    /// going until it exits or a timeout fires; only Hard kills the process tree. For an unknown
    /// id, a warning event is sent with an empty operation run id.
    /// </summary>
    public async Task StopTaskAsync(ServerStopTaskMessage message, CancellationToken cancellationToken)
    {
        _jsonLog.WriteAgent("stop_task_received", new
        {
            task_id = message.TaskId,
            hard = message.Hard,
            reason = message.Reason
        });

        if (!_registry.TryGet(message.TaskId, out var context))
        {
            _state.QueueOutbound(OutgoingMessages.RunnerEvent(message.TaskId, "", "warning", "stop_unknown_task", "stop_task received for unknown task"));
            return;
        }

        // These flags are read by ExecuteTaskAsync when it builds the final result after the
        // process ends, so a stopped task is reported with this reason rather than as an ordinary
        // exit.
        context.StopRequested = true;
        context.StopReason = message.Reason ?? "user_requested";
        context.State = TaskState.Stopping;

        var process = context.Process;
        try
        {
            if (process is not null && !process.HasExited)
            {
                if (message.Hard)
                {
                    await _processTreeKiller.KillTreeAsync(process.Id, context.TaskId, cancellationToken);
                }
            }
        }
        catch (InvalidOperationException)
        {
            // The runner already exited and its process was released before the task left the
            // registry, so there is nothing left to kill.
        }
    }

    /// <summary>
    /// The finally block runs whether or not the process ever started, so every admitted task goes
    /// through result building. exitCode stays -1 until an exit is observed; the catch blocks turn
    /// an unobserved exit into 1.
    /// </summary>
    private async Task ExecuteTaskAsync(TaskExecutionContext context, CancellationToken cancellationToken)
    {
        // Filled by ReadStderrAsync and by both catch blocks; the finally block joins it into the
        // stderr summary.
        var stderrLines = new List<string>(MaxStderrSummaryLines);
        var exitCode = -1;
        var usesPythonRunner = false;
        try
        {
            // The command builder takes a run-task message, so one is rebuilt from the fields
            // saved in the context.
            var command = _commandBuilder.Build(ToServerRunTaskMessage(context), context.ResultFile);
            // Recorded before validation and start, so the Win32Exception filter below can tell
            // when the process that failed to launch was a Python interpreter.
            usesPythonRunner = command.PythonPath is not null;
            _logger.LogInformation("Resolved runner path: {RunnerPath}", command.RunnerPath);
            if (command.PythonPath is not null)
            {
                _logger.LogInformation("Resolved python path: {PythonPath}", command.PythonPath);
            }

            _logger.LogInformation("Runner result file: {ResultFile}", context.ResultFile);
            // Throws FileNotFoundException for a missing runner or Python path; the general catch
            // turns this into exit code 1 with the message as the stderr summary.
            ValidateCommand(command);

            var startInfo = new ProcessStartInfo(command.FileName)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                CreateNoWindow = true,
                WorkingDirectory = context.WorkDirectory
            };
            // Makes the Python child write UTF-8, matching the UTF-8 decoding of the redirected
            // streams, and passes it the data and scenario locations.
            startInfo.Environment["PYTHONUTF8"] = "1";
            startInfo.Environment["PYTHONIOENCODING"] = "utf-8";
            startInfo.Environment["SELLERBOT_DATA_DIR"] = _sellerBotPaths.Root;
            startInfo.Environment["SELLERBOT_SCENARIOS_DIR"] = _sellerBotPaths.ScenariosRoot;
            startInfo.Environment["SELLERBOT_SCENARIOS_VERSION_FILE"] = _sellerBotPaths.ScenariosVersionFile;
            startInfo.Environment["SCENARIOS_DIR"] = _sellerBotPaths.ScenariosRoot;
            // ArgumentList passes each argument separately, so values containing spaces or quotes
            // need no manual quoting.
            foreach (var arg in command.Arguments)
            {
                startInfo.ArgumentList.Add(arg);
            }

            _logger.LogInformation("Starting runner process");
            // The using declaration disposes the process when the try block ends, before the
            // finally block runs, while context.Process still refers to it until the task leaves
            // the registry.
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Runner process did not start");
            context.Process = process;
            context.State = TaskState.Running;
            context.StartedAt = DateTimeOffset.UtcNow;

            _state.QueueOutbound(OutgoingMessages.TaskStarted(context.TaskId, context.OperationRunId, process.Id));
            _jsonLog.WriteTask(context.TaskId, "runner_started", new { pid = process.Id, executable = command.FileName });
            _logger.LogInformation("Runner process started. pid={Pid}", process.Id);

            // Both readers start before the wait, so the pipes are drained while the child runs;
            // an unread full pipe could block the child. The readers end at end-of-stream rather
            // than on a token.
            var stdoutTask = ReadStdoutAsync(context, process, CancellationToken.None);
            var stderrTask = ReadStderrAsync(context, process, stderrLines, CancellationToken.None);
            var waitTask = process.WaitForExitAsync(CancellationToken.None);
            // Returns when the process exits or right after a timeout kill; awaiting waitTask
            // afterwards ensures the exit has happened before ExitCode is read.
            await MonitorRunnerAsync(context, process, waitTask, CancellationToken.None);
            await waitTask;

            exitCode = process.ExitCode;
            // Awaited after the exit so remaining buffered output, including task_event lines, is
            // handled before the result and its event sequence are built.
            await Task.WhenAll(stdoutTask, stderrTask);

            _jsonLog.WriteTask(context.TaskId, "runner_exited", new { exit_code = exitCode });
            _logger.LogInformation("Runner exited. exit_code={ExitCode}", exitCode);
        }
        catch (System.ComponentModel.Win32Exception ex) when (context.Process is null && usesPythonRunner)
        {
            _logger.LogError(ex, "Python executable not found");
            AddStderrSummaryLine(stderrLines, "Python executable not found");
            exitCode = 1;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Runner task failed before result handling");
            AddStderrSummaryLine(stderrLines, ex.Message);
            // Keeps an exit code already read if the failure came later, for example from a stream
            // reader; otherwise it reports 1.
            exitCode = exitCode == -1 ? 1 : exitCode;
        }
        finally
        {
            // Null when no summary line was collected, for example when stderr held only INFO or
            // DEBUG lines.
            var stderrSummary = stderrLines.Count == 0 ? null : string.Join(Environment.NewLine, stderrLines);
            // This check only decides which message is logged; BuildFinalResult is given the path
            // and handles the file itself.
            if (File.Exists(context.ResultFile))
            {
                _logger.LogInformation("Runner result loaded");
            }
            else
            {
                _logger.LogError("Runner result file not found");
            }

            var final = _resultFile.BuildFinalResult(context.StopRequested, context.StopReason, exitCode, context.ResultFile, stderrSummary);
            var resultBuiltAt = DateTimeOffset.UtcNow;
            // A warning event is sent alongside the result, with fixed text saying the runner
            // exited successfully without writing a result file.
            if (final.WarningEvent is not null)
            {
                _state.QueueOutbound(OutgoingMessages.RunnerEvent(context.TaskId, context.OperationRunId, "warning", final.WarningEvent, "Runner exited successfully but no result-file was written"));
            }

            _logger.LogInformation("Queueing task_result. task_id={TaskId} operation_run_id={OperationRunId} status={Status} work_finished_at={WorkFinishedAt} result_built_at={ResultBuiltAt}", context.TaskId, context.OperationRunId, final.Status, final.FinishedAt, resultBuiltAt);
            // The result frame carries the final task_event sequence. If the lookup fails, no
            // result is queued, the task stays in the registry, its sequence and log are not
            // released, and the retention counter is not advanced.
            var barrierSucceeded = true;
            long finalEventSequence = 0;
            try
            {
                finalEventSequence = await _spoolSender.GetFinalTaskEventSequenceAsync(context.TaskId, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _jsonLog.WriteTask(context.TaskId, "task_result_sequence_lookup_failed", new
                {
                    error = ex.Message,
                    final.Status,
                    final.ExitCode,
                    final.ErrorCode,
                    finished_at = final.FinishedAt
                });
                _logger.LogError(ex, "Task result not queued because final task_event sequence lookup failed. task_id={TaskId} operation_run_id={OperationRunId}", context.TaskId, context.OperationRunId);
                barrierSucceeded = false;
            }

            if (barrierSucceeded)
            {
                var resultFrame = OutgoingMessages.TaskResult(
                    context.TaskId,
                    context.OperationRunId,
                    final.Status,
                    final.ExitCode,
                    final.Result,
                    final.Error,
                    final.ErrorCode,
                    final.ErrorMessage,
                    final.FinishedAt,
                    finalEventSequence);
                _state.QueueOutbound(resultFrame);
                var resultQueuedAt = DateTimeOffset.UtcNow;
                _jsonLog.WriteTask(context.TaskId, "task_result_queued", new
                {
                    final.Status,
                    final.ExitCode,
                    final.ErrorCode,
                    finished_at = final.FinishedAt,
                    final_event_sequence = finalEventSequence,
                    result_built_at = resultBuiltAt,
                    result_queued_at = resultQueuedAt
                });
                _logger.LogInformation("Task result queued. task_id={TaskId} operation_run_id={OperationRunId} final_event_sequence={FinalEventSequence} work_finished_at={WorkFinishedAt} result_built_at={ResultBuiltAt} result_queued_at={ResultQueuedAt}", context.TaskId, context.OperationRunId, finalEventSequence, final.FinishedAt, resultBuiltAt, resultQueuedAt);
                // Removal comes only after the result is queued, so a repeat of this task_id is
                // rejected as a duplicate up to that point.
                _registry.TryRemove(context.TaskId, out _);
                _spoolSender.ReleaseTaskSequence(context.TaskId);
                _jsonLog.ReleaseTask(context.TaskId);

                // With this shared counter, the 128th, 256th, and so on queued results run
                // retention; a failure there is logged as a warning and does not affect the task.
                if (Interlocked.Increment(ref _completedTaskRetentionCounter) % 128 == 0)
                {
                    try
                    {
                        _jsonLog.PruneHistoricalTaskLogs();
                        PruneHistoricalTaskDirectories();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Historical task-log retention skipped");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Deletes task directories whose names parse as GUIDs, are not in the active registry, and
    /// whose newest timestamp is more than 30 days old. An IO or access error on one directory
    /// skips only that directory; an error while enumerating the root ends the pass quietly.
    /// </summary>
    private void PruneHistoricalTaskDirectories()
    {
        var tasksRoot = _paths.Tasks;
        if (!Directory.Exists(tasksRoot))
        {
            return;
        }

        var cutoff = DateTime.UtcNow.AddDays(-30);
        // Compared case-insensitively, so an active id written in a different letter case still
        // protects its directory.
        var activeTaskIds = new HashSet<string>(_registry.ActiveTaskIds, StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var directory in Directory.EnumerateDirectories(tasksRoot))
            {
                var taskId = Path.GetFileName(directory);
                if (!Guid.TryParse(taskId, out _) || activeTaskIds.Contains(taskId))
                {
                    continue;
                }

                try
                {
                    // The age is the newest of the directory's own write time and its top-level
                    // files' write times. For example, a directory written 40 days ago with a file
                    // written 10 days ago counts as 10 days old and is kept. Files in
                    // subdirectories are not consulted.
                    var modified = Directory.GetLastWriteTimeUtc(directory);
                    foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
                    {
                        var fileModified = File.GetLastWriteTimeUtc(file);
                        if (fileModified > modified)
                        {
                            modified = fileModified;
                        }
                    }

                    if (modified < cutoff)
                    {
                        Directory.Delete(directory, recursive: true);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Every line counts as runner activity for the idle watchdog. task_event lines go to the spool
    /// as read, before masking or truncation; all other lines are masked, truncated, logged, and
    /// then routed by their parsed kind.
    /// </summary>
    private async Task ReadStdoutAsync(TaskExecutionContext context, Process process, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await process.StandardOutput.ReadLineAsync(cancellationToken);
            if (line is null)
            {
                break;
            }

            context.TouchRunnerOutput();
            var parsed = _outputParser.ParseStdout(line);
            if (parsed.Kind == RunnerOutputKind.TaskEvent)
            {
                await HandleTaskEventStdoutAsync(context, line, cancellationToken);
                continue;
            }

            line = TruncateLine(line);
            _jsonLog.AppendRunnerLine(context.TaskId, stderr: false, line);
            _logger.LogDebug("Runner stdout: {Line}", line);

            if (parsed.Kind == RunnerOutputKind.RunnerEvent && parsed.Payload.HasValue)
            {
                QueueStructuredRunnerEvent(context, parsed.Payload.Value);
            }
            else if (parsed.Kind == RunnerOutputKind.TaskLog && parsed.Payload.HasValue)
            {
                QueueStructuredTaskLog(context, parsed.Payload.Value);
            }
            else if (_config.ForwardRunnerLogsToServer && parsed.Kind == RunnerOutputKind.PlainLog)
            {
                _state.QueueOutbound(OutgoingMessages.RunnerEvent(context.TaskId, context.OperationRunId, "info", "stdout", line));
            }
        }
    }

    /// <summary>
    /// The spool parses the raw line; a null result means it was dropped with a warning. Otherwise
    /// the runner log gets a one-line summary of the event type, id, and payload count instead of
    /// the raw line, and the event is queued for sending.
    /// </summary>
    private async Task HandleTaskEventStdoutAsync(TaskExecutionContext context, string rawLine, CancellationToken cancellationToken)
    {
        var spooled = await _eventSpool.EnqueueFromRunnerStdoutAsync(rawLine, cancellationToken);
        if (spooled is null)
        {
            _logger.LogWarning(
                "Runner stdout task_event could not be parsed or spooled. task_id={TaskId}",
                context.TaskId);
            return;
        }

        var payloadCount = AgentEventSpool.PayloadCount(spooled.PayloadJson);
        _jsonLog.AppendRunnerLine(
            context.TaskId,
            stderr: false,
            line: $"task_event event_type={spooled.EventType} event_id={spooled.EventId} payload_count={payloadCount}");
        _logger.LogDebug(
            "Runner stdout task_event parsed. event_type={EventType} event_id={EventId} task_id={TaskId} operation_run_id={OperationRunId} payload_count={PayloadCount}",
            spooled.EventType,
            spooled.EventId,
            spooled.TaskId,
            spooled.OperationRunId,
            payloadCount);

        await _spoolSender.QueueForSendAsync(spooled, cancellationToken);
    }

    /// <summary>
    /// Lines are masked and truncated before any use. INFO and DEBUG lines are logged at debug
    /// level only and never enter the summary or get forwarded; all other lines are summarized,
    /// logged as warnings, and optionally sent as error events.
    /// </summary>
    private async Task ReadStderrAsync(TaskExecutionContext context, Process process, List<string> stderrLines, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var line = await process.StandardError.ReadLineAsync(cancellationToken);
            if (line is null)
            {
                break;
            }

            line = TruncateLine(line);
            context.TouchRunnerOutput();
            _jsonLog.AppendRunnerLine(context.TaskId, stderr: true, line);
            if (IsInformationalStderrLine(line))
            {
                _logger.LogDebug("Runner stderr info: {Line}", line);
                continue;
            }

            AddStderrSummaryLine(stderrLines, line);
            _logger.LogWarning("Runner stderr: {Line}", line);

            if (_config.ForwardRunnerErrorsToServer)
            {
                _state.QueueOutbound(OutgoingMessages.RunnerEvent(context.TaskId, context.OperationRunId, "error", "stderr", line));
            }
        }
    }

    /// <summary>
    /// Matches the " - LEVEL - " separator used by formats such as "name - INFO - text", ignoring
    /// case, so " - info - " also counts as informational.
    /// </summary>
    private static bool IsInformationalStderrLine(string line)
    {
        return line.Contains(" - INFO - ", StringComparison.OrdinalIgnoreCase)
            || line.Contains(" - DEBUG - ", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps only the first lines, so a startup failure message added in a catch block is dropped
    /// if five stderr lines were already collected.
    /// </summary>
    private static void AddStderrSummaryLine(List<string> stderrLines, string line)
    {
        if (stderrLines.Count < MaxStderrSummaryLines)
        {
            stderrLines.Add(line);
        }
    }

    /// <summary>
    /// Missing fields fall back to level "info", event "runner_event", and an empty message. data
    /// is forwarded only when it is an object or array, and it is cloned so it outlives the parsed
    /// document; otherwise an empty dictionary is sent.
    /// </summary>
    private void QueueStructuredRunnerEvent(TaskExecutionContext context, JsonElement payload)
    {
        var level = payload.TryGetProperty("level", out var levelElement) ? levelElement.GetString() ?? "info" : "info";
        var eventName = payload.TryGetProperty("event", out var eventElement) ? eventElement.GetString() ?? "runner_event" : "runner_event";
        var message = payload.TryGetProperty("message", out var messageElement) ? messageElement.GetString() ?? "" : "";
        var data = payload.TryGetProperty("data", out var dataElement) && dataElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? dataElement.Clone()
            : (object)new Dictionary<string, object?>();

        _state.QueueOutbound(OutgoingMessages.RunnerEvent(context.TaskId, context.OperationRunId, level, eventName, message, data));
        // The agent log records the event's level under kind and its event name under message.
        _jsonLog.WriteTask(context.TaskId, "runner_event_sent", new { kind = level, message = eventName });
    }

    /// <summary>
    /// The payload may override task_id and operation_run_id in the forwarded frame, while the
    /// agent's own log entry always stays under the context's task id. The timestamp is kept only
    /// if it is a string that DateTimeOffset can parse; otherwise it is null.
    /// </summary>
    private void QueueStructuredTaskLog(TaskExecutionContext context, JsonElement payload)
    {
        var taskId = payload.TryGetProperty("task_id", out var taskElement) ? taskElement.GetString() ?? context.TaskId : context.TaskId;
        var operationRunId = payload.TryGetProperty("operation_run_id", out var runElement) ? runElement.GetString() ?? context.OperationRunId : context.OperationRunId;
        var level = payload.TryGetProperty("level", out var levelElement) ? levelElement.GetString() ?? "info" : "info";
        var message = payload.TryGetProperty("message", out var messageElement) ? messageElement.GetString() ?? "" : "";
        var meta = payload.TryGetProperty("meta", out var metaElement) && metaElement.ValueKind is JsonValueKind.Object or JsonValueKind.Array
            ? metaElement.Clone()
            : (object)new Dictionary<string, object?>();
        DateTimeOffset? timestamp = null;
        if (payload.TryGetProperty("timestamp", out var timestampElement)
            && timestampElement.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(timestampElement.GetString(), out var parsedTimestamp))
        {
            timestamp = parsedTimestamp;
        }

        _logger.LogDebug("Runner stdout task_log parsed. task_id={TaskId} operation_run_id={OperationRunId} message={Message}", taskId, operationRunId, message);
        _logger.LogDebug("Sending task_log. task_id={TaskId} operation_run_id={OperationRunId}", taskId, operationRunId);
        _state.QueueOutbound(OutgoingMessages.TaskLog(taskId, operationRunId, level, message, meta, timestamp));
        _jsonLog.WriteTask(context.TaskId, "task_log_forwarded", new { level });
        _logger.LogDebug("Task log sent. task_id={TaskId}", taskId);
    }

    /// <summary>
    /// Masks sensitive data first and then cuts the line, so a cut never happens before masking.
    /// The limit is at least 128: a configured 50 becomes 128, and with 200 configured a
    /// 300-character line keeps its first 200 characters.
    /// </summary>
    private string TruncateLine(string line)
    {
        var redacted = SensitiveDataMasker.Mask(line);
        var max = Math.Max(128, _config.MaxRunnerLogLineLength);
        return redacted.Length <= max ? redacted : redacted[..max];
    }

    /// <summary>
    /// Creates the total-timeout delay once, then wakes at least once a second to recompute the
    /// idle budget from LastRunnerOutputAt. For example, with a 60 s idle limit and the last output
    /// 59.4 s ago, the next poll waits 0.6 s. Either timeout sets the stop flags before killing the
    /// tree so the result reports the timeout reason. Configured values below 1 s are raised to 1
    /// s, but the logged values are the raw settings.
    /// </summary>
    private async Task MonitorRunnerAsync(TaskExecutionContext context, Process process, Task waitTask, CancellationToken cancellationToken)
    {
        var timeout = TimeSpan.FromSeconds(Math.Max(1, _config.RunnerTimeoutSeconds));
        var idleTimeout = TimeSpan.FromSeconds(Math.Max(1, _config.RunnerIdleTimeoutSeconds));
        var sw = Stopwatch.StartNew();
        var totalTimeoutTask = Task.Delay(timeout, CancellationToken.None);
        _logger.LogInformation(
            "Runner watchdog started. task_id={TaskId} total_timeout_seconds={TotalTimeoutSeconds} idle_timeout_seconds={IdleTimeoutSeconds}",
            context.TaskId,
            _config.RunnerTimeoutSeconds,
            _config.RunnerIdleTimeoutSeconds);

        while (!waitTask.IsCompleted)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogInformation("Runner monitor canceled because agent is shutting down. task_id={TaskId}", context.TaskId);
                return;
            }

            var idleRemaining = idleTimeout - (DateTimeOffset.UtcNow - context.LastRunnerOutputAt);
            if (idleRemaining <= TimeSpan.Zero)
            {
                context.StopRequested = true;
                context.StopReason = "runner_idle_timeout";
                _logger.LogError("Runner idle timeout reached. task_id={TaskId} idle_seconds={IdleSeconds}", context.TaskId, _config.RunnerIdleTimeoutSeconds);
                await _processTreeKiller.KillTreeAsync(process.Id, context.TaskId, CancellationToken.None);
                return;
            }

            var pollTask = Task.Delay(idleRemaining < TimeSpan.FromSeconds(1) ? idleRemaining : TimeSpan.FromSeconds(1), CancellationToken.None);
            // If the poll delay wins, the loop simply repeats so the idle budget is recomputed
            // against any output seen meanwhile.
            var winner = await Task.WhenAny(waitTask, totalTimeoutTask, pollTask);
            if (winner == waitTask)
            {
                return;
            }

            if (winner == totalTimeoutTask)
            {
                context.StopRequested = true;
                context.StopReason = "runner_timeout";
                _logger.LogError("Runner total timeout reached. task_id={TaskId} timeout_seconds={TimeoutSeconds} elapsed_seconds={ElapsedSeconds:0}", context.TaskId, _config.RunnerTimeoutSeconds, sw.Elapsed.TotalSeconds);
                await _processTreeKiller.KillTreeAsync(process.Id, context.TaskId, CancellationToken.None);
                return;
            }
        }
    }

    /// <summary>
    /// The runner file must exist. The integrity check runs only when the runner is launched
    /// directly, without Python. A Python value is checked on disk only when it looks like a path;
    /// a bare command name is left for Process.Start to resolve, and a failed launch then surfaces
    /// as the Win32Exception handled in ExecuteTaskAsync.
    /// </summary>
    private static void ValidateCommand(RunnerCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.RunnerPath) || !File.Exists(command.RunnerPath))
        {
            throw new FileNotFoundException("Runner path does not exist: " + command.RunnerPath, command.RunnerPath);
        }
        if (command.PythonPath is null)
        {
            RunnerIntegrityVerifier.EnsureTrustedRunner(command.RunnerPath);
        }

        if (command.PythonPath is not null && LooksLikePath(command.PythonPath) && !File.Exists(command.PythonPath))
        {
            throw new FileNotFoundException("Python executable not found", command.PythonPath);
        }
    }

    /// <summary>
    /// For example, "python3" is not treated as a path, while "bin/python" or any rooted path is.
    /// </summary>
    private static bool LooksLikePath(string value)
    {
        return Path.IsPathRooted(value) || value.Contains(Path.DirectorySeparatorChar) || value.Contains(Path.AltDirectorySeparatorChar);
    }

    private static ServerRunTaskMessage ToServerRunTaskMessage(TaskExecutionContext context)
    {
        return new ServerRunTaskMessage(
            context.TaskId,
            context.OperationRunId,
            context.Platform,
            context.Operation,
            context.ParentOperation,
            context.AppSettings,
            context.OperationSettings,
            context.Params);
    }
}
