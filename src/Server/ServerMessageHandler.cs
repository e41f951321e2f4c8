/*
 * Dispatches raw text messages from the server by their "type" field. Run and stop requests go to
 * the runner process manager. Pings get a pong and hello replies get the hello text, both handed
 * to the agent state's outbound queue, and heartbeat acks update the connection status. Task event
 * acks go through an unbounded channel to a background pump started in the constructor, which
 * handles them one at a time and marks spool entries sent or quarantined. Server error payloads
 * are logged after sensitive keys are masked.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SellerBot.Agent.Security;
using SellerBot.Agent.Spool;
using SellerBot.Agent.Runner;
using SellerBot.Agent.Tasks;
using SellerBot.Agent.Core;
using System.Threading.Channels;

namespace SellerBot.Agent.Server;

public sealed class ServerMessageHandler
{
    private readonly RunnerProcessManager _runner;
    private readonly AgentState _state;
    private readonly DeviceIdentity _identity;
    private readonly TaskRegistry _registry;
    private readonly MachineFingerprint _fingerprint;
    private readonly AgentEventSpool _eventSpool;
    private readonly SpoolSenderService _spoolSender;
    private readonly IAgentConnectionStatusService _connectionStatus;
    private readonly ILogger<ServerMessageHandler> _logger;
    /// <summary>
    /// Decouples ack handling from message dispatch: QueueTaskEventAck only writes here, and the
    /// pump is the sole reader.
    /// </summary>
    private readonly Channel<string> _taskEventAckChannel;
    /// <summary>
    /// Holds the reader loop started in the constructor; it ends only when the channel's reader
    /// finishes.
    /// </summary>
    private readonly Task _taskEventAckPump;

    public ServerMessageHandler(
        RunnerProcessManager runner,
        AgentState state,
        DeviceIdentity identity,
        TaskRegistry registry,
        MachineFingerprint fingerprint,
        AgentEventSpool eventSpool,
        SpoolSenderService spoolSender,
        IAgentConnectionStatusService connectionStatus,
        ILogger<ServerMessageHandler> logger)
    {
        _runner = runner;
        _state = state;
        _identity = identity;
        _registry = registry;
        _fingerprint = fingerprint;
        _eventSpool = eventSpool;
        _spoolSender = spoolSender;
        _connectionStatus = connectionStatus;
        _logger = logger;
        // AllowSynchronousContinuations is false so the pump's continuation does not run inline
        // inside TryWrite, keeping HandleAsync from executing spool work on the dispatch path.
        _taskEventAckChannel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        // Started without awaiting; per-message exceptions are caught inside the loop, so one bad
        // ack does not stop the pump.
        _taskEventAckPump = ProcessTaskEventAcksAsync();
    }

    /// <summary>
    /// Returns the hello text without queuing it; SendHelloAsync is the variant that queues it.
    /// </summary>
    public string BuildHelloMessage()
    {
        var identity = _identity.LoadOrCreate();
        _logger.LogInformation("Sending hello");
        return OutgoingMessages.Hello(identity.MachineId, _fingerprint.Hostname, _registry.ActiveTaskIds);
    }

    /// <summary>
    /// Completes synchronously once the message is handed to the outbound queue, so "Hello sent"
    /// means queued; the token is not used.
    /// </summary>
    public Task SendHelloAsync(CancellationToken cancellationToken)
    {
        _state.QueueOutbound(BuildHelloMessage());
        _logger.LogInformation("Hello sent");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Malformed JSON is logged and dropped. A literal null deserializes to a null envelope and
    /// falls to the default branch. Exceptions from the run or stop handlers propagate to the
    /// caller.
    /// </summary>
    public async Task HandleAsync(string raw, CancellationToken cancellationToken)
    {
        ServerEnvelope? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<ServerEnvelope>(raw);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Invalid websocket message ignored");
            return;
        }

        _logger.LogDebug("Received message: {Type}", envelope?.Type ?? "unknown");
        switch (envelope?.Type)
        {
            case "run_task":
                await HandleRunTaskAsync(raw, cancellationToken);
                break;
            case "stop_task":
                await HandleStopTaskAsync(raw, cancellationToken);
                break;
            case "ping":
                _state.QueueOutbound(OutgoingMessages.Pong(_identity.LoadOrCreate().MachineId));
                break;
            case "heartbeat_ack":
                _connectionStatus.MarkHeartbeatAck();
                break;
            // Queued rather than awaited, so spool updates do not delay handling of the next
            // message.
            case "task_event_ack":
                QueueTaskEventAck(raw);
                break;
            case "error":
                _logger.LogWarning("Server error message: {Payload}", SafeServerPayload(raw));
                break;
            // Recognised types that need no action, kept apart from the default so they are not
            // logged as ignored.
            case "hello_ack":
            case "agent_connected":
                break;
            default:
                _logger.LogDebug("Ignored server message type {Type}", envelope?.Type);
                break;
        }
    }

    private async Task HandleRunTaskAsync(string raw, CancellationToken cancellationToken)
    {
        // On failure the parser may still return the task and run ids, which decide whether the
        // server can be told.
        if (!ServerRunTaskMessageParser.TryParse(
            raw,
            out var message,
            out var taskId,
            out var operationRunId,
            out var error))
        {
            _logger.LogError("{Error}", error);
            // A failure result can be reported only when the task id was recovered; otherwise the
            // error is only logged. The result uses exit code 1 and an empty output map.
            if (!string.IsNullOrWhiteSpace(taskId))
            {
                _state.QueueOutbound(OutgoingMessages.TaskResult(
                    taskId,
                    operationRunId ?? string.Empty,
                    "failed",
                    1,
                    new Dictionary<string, object?>(),
                    error,
                    error,
                    "Task payload is invalid."));
            }

            return;
        }

        _logger.LogInformation(
            "Run task received. task_id={TaskId}, operation_run_id={OperationRunId}, platform={Platform}, operation={Operation}",
            message.TaskId,
            message.OperationRunId,
            message.Platform,
            message.Operation);

        await _runner.StartTaskAsync(message, cancellationToken);
    }

    /// <summary>
    /// Unlike run_task, a stop_task payload that fails to bind is not reported to the server; the
    /// exception propagates to HandleAsync's caller.
    /// </summary>
    private async Task HandleStopTaskAsync(string raw, CancellationToken cancellationToken)
    {
        var message = JsonSerializer.Deserialize<ServerStopTaskMessage>(raw)
            ?? throw new InvalidOperationException("Invalid stop_task message");
        await _runner.StopTaskAsync(message, cancellationToken);
    }

    private void QueueTaskEventAck(string raw)
    {
        // On an unbounded channel TryWrite fails only once the writer is completed; the ack is
        // then dropped and only a warning is logged.
        if (!_taskEventAckChannel.Writer.TryWrite(raw))
        {
            _logger.LogWarning("task_event_ack channel is unavailable; stale spool recovery will retry delivery");
        }
    }

    private async Task ProcessTaskEventAcksAsync()
    {
        await foreach (var raw in _taskEventAckChannel.Reader.ReadAllAsync())
        {
            try
            {
                // Uses CancellationToken.None because the ack is no longer tied to the token of
                // the message that delivered it.
                await HandleTaskEventAckAsync(raw, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Deferred task_event_ack processing failed");
            }
        }
    }

    private async Task HandleTaskEventAckAsync(string raw, CancellationToken cancellationToken)
    {
        // Parse errors and non-string values in the string fields throw; the pump's catch logs
        // them and moves on to the next ack.
        using var document = JsonDocument.Parse(raw);
        var root = document.RootElement;
        var eventId = root.TryGetProperty("event_id", out var eventIdElement)
            ? eventIdElement.GetString()
            : null;
        var eventType = root.TryGetProperty("event_type", out var eventTypeElement)
            ? eventTypeElement.GetString()
            : null;
        var status = root.TryGetProperty("status", out var statusElement)
            ? statusElement.GetString()
            : null;
        var error = root.TryGetProperty("error", out var errorElement)
            ? errorElement.GetString()
            : null;
        // The three counts default to 0 when missing or not an Int32 and are used only in the
        // debug log.
        var created = root.TryGetProperty("created", out var createdElement) &&
            createdElement.TryGetInt32(out var createdValue)
                ? createdValue
                : 0;
        var duplicates = root.TryGetProperty("duplicates", out var duplicatesElement) &&
            duplicatesElement.TryGetInt32(out var duplicatesValue)
                ? duplicatesValue
                : 0;
        var failed = root.TryGetProperty("failed", out var failedElement) &&
            failedElement.TryGetInt32(out var failedValue)
                ? failedValue
                : 0;

        // Checked after every field is read, so an ack without an id is rejected even if its other
        // fields are valid.
        if (string.IsNullOrWhiteSpace(eventId))
        {
            _logger.LogWarning("Received task_event_ack without event_id");
            return;
        }

        _logger.LogDebug(
            "task_event_ack received event_id={EventId} event_type={EventType} status={Status} created={Created} duplicates={Duplicates} failed={Failed}",
            eventId,
            eventType,
            status,
            created,
            duplicates,
            failed);

        // Matching ignores case. For example, "Duplicate" counts as delivered: the spool entry is
        // marked sent, then pending events are queued again.
        if (string.Equals(status, "accepted", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status, "applied", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status, "duplicate", StringComparison.OrdinalIgnoreCase))
        {
            await _eventSpool.MarkSentAsync(eventId, cancellationToken);
            await _spoolSender.QueuePendingAsync(cancellationToken, false);
            return;
        }

        // Failed or invalid events are quarantined with the server's error. Any other status,
        // including a missing one, leaves the spool entry unchanged.
        if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status, "invalid", StringComparison.OrdinalIgnoreCase))
        {
            await _eventSpool.MarkQuarantinedAsync(eventId, error, cancellationToken);
            await _spoolSender.QueuePendingAsync(cancellationToken, false);
        }
    }

    /// <summary>
    /// Returns the masked JSON text. If the text does not parse, or parses to a JSON null, the raw
    /// string is returned unchanged.
    /// </summary>
    private static string SafeServerPayload(string raw)
    {
        try
        {
            var node = System.Text.Json.Nodes.JsonNode.Parse(raw);
            MaskSensitiveValues(node);
            return node?.ToJsonString() ?? raw;
        }
        catch (JsonException)
        {
            return raw;
        }
    }

    /// <summary>
    /// Recurses through objects and arrays. A sensitive key's whole value, object or scalar,
    /// becomes "***" without being descended into. Scalar nodes are left as they are.
    /// </summary>
    private static void MaskSensitiveValues(System.Text.Json.Nodes.JsonNode? node)
    {
        switch (node)
        {
            case System.Text.Json.Nodes.JsonObject obj:
                // Iterates a snapshot because assigning obj[key] while enumerating the object
                // itself would modify the collection being enumerated.
                foreach (var property in obj.ToList())
                {
                    if (IsSensitiveKey(property.Key))
                    {
                        obj[property.Key] = "***";
                    }
                    else
                    {
                        MaskSensitiveValues(property.Value);
                    }
                }

                break;
            case System.Text.Json.Nodes.JsonArray arr:
                foreach (var child in arr)
                {
                    MaskSensitiveValues(child);
                }

                break;
        }
    }

    /// <summary>
    /// Exact key names only, ignoring case: "Token" matches but "access_token" does not.
    /// </summary>
    private static bool IsSensitiveKey(string key)
    {
        return string.Equals(key, "signature", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(key, "token", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(key, "agent_auth_secret", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(key, "machine_secret", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(key, "machine_secret_hash", StringComparison.OrdinalIgnoreCase);
    }

}
