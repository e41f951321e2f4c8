/*
 * Builds the JSON text frames the agent sends to the server, and defines the record for an
 * incoming stop-task message. Each builder fills an anonymous object whose property names are
 * already snake_case. All of them serialize through one shared options instance, so names pass
 * through unchanged and null members are dropped. Several builders stamp the current UTC time, and
 * some substitute an empty object for missing data so the key is still present.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SellerBot.Agent.Spool;

namespace SellerBot.Agent.Server;

/// <summary>
/// Incoming stop request, bound by the task_id, hard and reason JSON keys.
/// </summary>
public sealed record ServerStopTaskMessage(
    [property: JsonPropertyName("task_id")] string TaskId,
    [property: JsonPropertyName("hard")] bool Hard,
    [property: JsonPropertyName("reason")] string Reason);

public static class OutgoingMessages
{
    /// <summary>
    /// WhenWritingNull omits null members such as error, error_code, final_event_sequence or a null
    /// task_id instead of writing null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Advertises a fixed capability set. The os, agent_version and agent_build values are
    /// constants, not read from the machine.
    /// </summary>
    public static string Hello(string machineId, string hostname, IReadOnlyCollection<string> activeTasks)
        => Serialize(new
        {
            type = "hello",
            machine_id = machineId,
            agent_version = "3.2.5",
            agent_build = "unknown",
            os = "Windows",
            hostname,
            active_tasks = activeTasks,
            capabilities = new
            {
                run_task = true,
                stop_task = true,
                event_ack = true,
                log_ack = true,
                resume_tasks = true,
            },
        });

    /// <summary>
    /// ts is written as an ISO 8601 timestamp with offset.
    /// </summary>
    public static string Heartbeat(string machineId, IReadOnlyCollection<string> activeTasks, bool runnerAlive)
        => Serialize(new
        {
            type = "heartbeat",
            machine_id = machineId,
            active_tasks = activeTasks,
            runner_alive = runnerAlive,
            ts = DateTimeOffset.UtcNow,
        });

    public static string Pong(string machineId)
        => Serialize(new { type = "pong", machine_id = machineId, ts = DateTimeOffset.UtcNow });

    /// <summary>
    /// For an accepted task with no error, the error key is left out entirely.
    /// </summary>
    public static string TaskAck(string taskId, string operationRunId, bool accepted, string? error = null)
        => Serialize(new
        {
            type = "task_ack",
            task_id = taskId,
            operation_run_id = operationRunId,
            accepted,
            error,
        });

    public static string TaskStarted(string taskId, string operationRunId, int pid)
        => Serialize(new
        {
            type = "task_started",
            task_id = taskId,
            operation_run_id = operationRunId,
            pid,
            started_at = DateTimeOffset.UtcNow,
        });

    public static string RunnerEvent(
        string? taskId,
        string? operationRunId,
        string level,
        string eventName,
        string message,
        object? data = null)
        => Serialize(new
        {
            type = "runner_event",
            task_id = taskId,
            operation_run_id = operationRunId,
            level,
            @event = eventName,
            message,
            data = data ?? new { },
            timestamp = DateTimeOffset.UtcNow,
        });

    /// <summary>
    /// An explicit timestamp is kept as given; otherwise the current UTC time is used.
    /// </summary>
    public static string TaskLog(
        string taskId,
        string operationRunId,
        string level,
        string message,
        object? meta = null,
        DateTimeOffset? timestamp = null)
        => Serialize(new
        {
            type = "task_log",
            task_id = taskId,
            operation_run_id = operationRunId,
            level,
            message,
            meta = meta ?? new { },
            timestamp = timestamp ?? DateTimeOffset.UtcNow,
        });

    /// <summary>
    /// result falls back to an empty object and finished_at to now, while null error fields and a
    /// null final_event_sequence are omitted.
    /// </summary>
    public static string TaskResult(
        string taskId,
        string operationRunId,
        string status,
        int exitCode,
        object? result,
        string? error,
        string? errorCode = null,
        string? errorMessage = null,
        DateTimeOffset? finishedAt = null,
        long? finalEventSequence = null)
        => Serialize(new
        {
            type = "task_result",
            task_id = taskId,
            operation_run_id = operationRunId,
            status,
            exit_code = exitCode,
            result = result ?? new { },
            error,
            error_code = errorCode,
            error_message = errorMessage,
            finished_at = finishedAt ?? DateTimeOffset.UtcNow,
            final_event_sequence = finalEventSequence,
        });

    /// <summary>
    /// A sequence of 0 or less is sent as null and so omitted: 0 drops the key, while 5 is written.
    /// The stored payload string is parsed so it embeds as a JSON object rather than a quoted
    /// string. A blank payload means {}, and invalid JSON throws JsonException.
    /// </summary>
    public static string TaskEvent(SpoolEvent spoolEvent)
        => Serialize(new
        {
            type = "task_event",
            event_id = spoolEvent.EventId,
            task_id = spoolEvent.TaskId,
            operation_run_id = spoolEvent.OperationRunId,
            event_type = spoolEvent.EventType,
            event_sequence = spoolEvent.EventSequence <= 0 ? (long?)null : spoolEvent.EventSequence,
            payload = JsonSerializer.Deserialize<JsonElement>(
                string.IsNullOrWhiteSpace(spoolEvent.PayloadJson) ? "{}" : spoolEvent.PayloadJson),
            created_at = spoolEvent.CreatedAt,
        });

    private static string Serialize(object payload) => JsonSerializer.Serialize(payload, Options);
}
