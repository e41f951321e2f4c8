/*
 * Binds run_task payloads and their settings, mapping snake_case JSON names to records. Operation
 * parameters stay as a raw JsonElement, and unknown operation settings are kept in an extension
 * dictionary.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SellerBot.Agent.Server;

/// <summary>
/// Bound through the primary constructor; a missing "params" leaves Params as a default JsonElement
/// whose ValueKind is Undefined.
/// </summary>
public sealed record ServerRunTaskMessage(
    [property: JsonPropertyName("task_id")] string TaskId,
    [property: JsonPropertyName("operation_run_id")] string OperationRunId,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("operation")] string Operation,
    [property: JsonPropertyName("parent_operation")] string? ParentOperation,
    [property: JsonPropertyName("app_settings")] AppRuntimeSettings AppSettings,
    [property: JsonPropertyName("operation_settings")] OperationRuntimeSettings OperationSettings,
    [property: JsonPropertyName("params")] JsonElement Params);

public sealed record AppRuntimeSettings(
    [property: JsonPropertyName("profiles_root")] string ProfilesRoot,
    [property: JsonPropertyName("browser_mode")] string BrowserMode,
    [property: JsonPropertyName("window_state")] string WindowState,
    [property: JsonPropertyName("use_base_profile")] bool UseBaseProfile);

/// <summary>
/// Has a public parameterless constructor, so the serializer uses it and fills the init properties
/// instead of calling the three-argument one.
/// </summary>
public sealed class OperationRuntimeSettings
{
    public OperationRuntimeSettings()
    {
    }

    public OperationRuntimeSettings(
        string? allocationLeadType,
        IReadOnlyList<string>? sources,
        IDictionary<string, JsonElement>? extra)
    {
        AllocationLeadType = allocationLeadType;
        // A null source list becomes empty; the property initializer gives the same default on the
        // parameterless path.
        Sources = sources ?? Array.Empty<string>();
        Extra = extra;
    }

    [JsonPropertyName("allocation_lead_type")]
    public string? AllocationLeadType { get; init; }

    [JsonPropertyName("sources")]
    public IReadOnlyList<string> Sources { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Collects every operation_settings key other than the two named properties; stays null when
    /// there are none.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JsonElement>? Extra { get; init; }
}
