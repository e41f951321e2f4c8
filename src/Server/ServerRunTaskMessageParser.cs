/*
 * Validates a run-task message from the server and turns it into a ServerRunTaskMessage, reporting
 * failure through a short error code instead of exceptions. The fields may sit inside a payload
 * object or at the top level. Required strings and both settings objects are checked before
 * anything is built. Params are then copied out of the parsed document before it is disposed.
 */
using System.Text.Json;

namespace SellerBot.Agent.Server;

public static class ServerRunTaskMessageParser
{
    public static bool TryParse(
        string raw,
        out ServerRunTaskMessage? message,
        out string? taskId,
        out string? operationRunId,
        out string error)
    {
        // Every out value is reset first. Task and run ids are set before validation, so a
        // rejected message may still report which task it belonged to.
        message = null;
        taskId = null;
        operationRunId = null;
        error = "";

        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            // A payload key that is not an object is ignored, and the root is read instead.
            var payload = root.TryGetProperty("payload", out var payloadElement)
                          && payloadElement.ValueKind == JsonValueKind.Object
                ? payloadElement
                : root;

            taskId = GetString(payload, "task_id");
            operationRunId = GetString(payload, "operation_run_id");
            var platform = GetString(payload, "platform");
            var operation = GetString(payload, "operation");
            var parentOperation = GetString(payload, "parent_operation");

            if (string.IsNullOrWhiteSpace(taskId)
                || string.IsNullOrWhiteSpace(operationRunId)
                || string.IsNullOrWhiteSpace(platform)
                || string.IsNullOrWhiteSpace(operation))
            {
                error = "malformed_run_task_payload";
                return false;
            }

            // A params object that contains a config key is rejected.
            if (payload.TryGetProperty("params", out var paramsElement)
                && paramsElement.ValueKind == JsonValueKind.Object
                && paramsElement.TryGetProperty("config", out _))
            {
                error = "malformed_run_task_payload";
                return false;
            }

            if (!payload.TryGetProperty("app_settings", out var appSettingsElement)
                || appSettingsElement.ValueKind != JsonValueKind.Object
                || !payload.TryGetProperty("operation_settings", out var operationSettingsElement)
                || operationSettingsElement.ValueKind != JsonValueKind.Object)
            {
                error = "malformed_run_task_payload";
                return false;
            }

            // Deserializing an object element does not yield null, hence the null-forgiving
            // operator. Type mismatches throw JsonException, which is caught below.
            var appSettings = JsonSerializer.Deserialize<AppRuntimeSettings>(appSettingsElement)!;
            var operationSettings = JsonSerializer.Deserialize<OperationRuntimeSettings>(operationSettingsElement)!;
            if (string.IsNullOrWhiteSpace(appSettings.BrowserMode) || string.IsNullOrWhiteSpace(appSettings.WindowState))
            {
                error = "malformed_app_settings";
                return false;
            }

            // Clone detaches params from the document that is disposed at the end of the using.
            // Params of any kind, even a non-object, are copied, and a missing key gives {}.
            var paramsObject = payload.TryGetProperty("params", out var paramsValue)
                ? paramsValue.Clone()
                : EmptyObject();

            message = new ServerRunTaskMessage(
                taskId,
                operationRunId,
                platform,
                operation,
                string.IsNullOrWhiteSpace(parentOperation) ? null : parentOperation,
                appSettings,
                operationSettings,
                paramsObject);
            return true;
        }
        catch (JsonException)
        {
            error = "malformed_run_task_payload";
            return false;
        }
    }

    /// <summary>
    /// Non-string values are rendered as text, so 42 becomes "42". A JSON null becomes an empty
    /// string, which the blank checks then reject.
    /// </summary>
    private static string? GetString(JsonElement element, string propertyName)
    {
        if (!element.TryGetProperty(propertyName, out var value))
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
    }

    private static JsonElement EmptyObject()
    {
        // Cloned for the same reason as params: the document is disposed on return.
        using var document = JsonDocument.Parse("{}");
        return document.RootElement.Clone();
    }
}
