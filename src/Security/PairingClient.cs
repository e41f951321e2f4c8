/*
 * Talks to the server's agent endpoints over HTTP: a machine-status query and a signed pairing
 * request. Both methods reject blank identity values, build a dictionary body, log a masked copy
 * and POST it as JSON. Each reply passes through EnsureSuccess before it is deserialized into the
 * response classes below. Non-success statuses are logged and turned into an
 * InvalidOperationException that carries the status code.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using SellerBot.Agent.Config;
using SellerBot.Agent.Logging;

namespace SellerBot.Agent.Security;

public sealed class PairingClient
{
    /// <summary>
    /// With no naming policy, dictionary keys are written exactly as spelled. Responses bind only
    /// through their JsonPropertyName attributes, matched case-sensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false,
    };

    private readonly AgentConfig _config;
    private readonly MachineFingerprint _fingerprint;
    private readonly HmacSigner _signer;
    private readonly HttpClient _httpClient;
    private readonly ILogger<PairingClient> _logger;

    public PairingClient(
        AgentConfig config,
        MachineFingerprint fingerprint,
        HmacSigner signer,
        HttpClient httpClient,
        ILogger<PairingClient> logger)
    {
        _config = config;
        _fingerprint = fingerprint;
        _signer = signer;
        _httpClient = httpClient;
        _logger = logger;

        // An injected client that already has a base address keeps it. The request paths start
        // with a slash, so they resolve from the host root and any path segment in ServerBaseUrl
        // is dropped.
        if (_httpClient.BaseAddress is null)
        {
            _httpClient.BaseAddress = new Uri(_config.ServerBaseUrl);
        }
    }

    public async Task<MachineStatusResponse> GetMachineStatusAsync(string machineId, CancellationToken cancellationToken)
    {
        // Fails before any network call when the id is null, empty or whitespace.
        if (string.IsNullOrWhiteSpace(machineId))
        {
            throw new InvalidOperationException("MachineId is empty before machine-status request.");
        }

        const string path = "/api/v1/agent/machine-status/";
        var payload = new Dictionary<string, object>
        {
            ["machine_id"] = machineId,
            ["agent_version"] = "3.2.5",
        };
        var json = JsonSerializer.Serialize(payload, JsonOptions);
        _logger.LogInformation("Machine status request. Url={Url}, Body={Body}", path, SensitiveDataMasker.Mask(json));

        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(path, content, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // Non-success statuses throw here, so deserialization only sees bodies from 2xx replies.
        EnsureSuccess(response, body, "Machine status request failed", json);

        // A literal JSON null body deserializes to null and is turned into an exception; malformed
        // JSON throws JsonException instead.
        return JsonSerializer.Deserialize<MachineStatusResponse>(body, JsonOptions)
            ?? throw new InvalidOperationException("Invalid machine-status response.");
    }

    public async Task<PairResponse> PairAsync(RuntimeTokenIdentity identity, string pairingCode, CancellationToken cancellationToken)
    {
        // Both identity values are required: the secret is the HMAC key and is also sent in the
        // body.
        if (string.IsNullOrWhiteSpace(identity.MachineId))
        {
            throw new InvalidOperationException("MachineId is empty before pair request.");
        }

        if (string.IsNullOrWhiteSpace(identity.AgentAuthSecret))
        {
            throw new InvalidOperationException("AgentAuthSecret is empty before pair request.");
        }

        const string path = "/api/v1/agent/pair/";
        // Unix seconds from the UTC clock. The same value goes into the signature and, as a
        // string, into the body.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var signature = _signer.SignMachineTimestamp(identity.AgentAuthSecret, identity.MachineId, timestamp);
        var request = new Dictionary<string, object>
        {
            ["pairing_code"] = pairingCode.Trim(),
            ["machine_id"] = identity.MachineId,
            ["machine_secret"] = identity.AgentAuthSecret,
            ["agent_version"] = "3.2.5",
            ["os"] = _fingerprint.Os,
            ["hostname"] = _fingerprint.Hostname,
            ["timestamp"] = timestamp.ToString(),
            ["signature"] = signature,
        };
        var json = JsonSerializer.Serialize(request, JsonOptions);
        // A second, masked serialization feeds both the info log and the failure log, which keeps
        // the raw json out of logs.
        var logJson = SensitiveDataMasker.Mask(JsonSerializer.Serialize(request, JsonOptions));
        _logger.LogInformation("Pair machine request. Url={Url}, Body={Body}", path, logJson);

        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(path, content, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        EnsureSuccess(response, body, "Pair machine request failed", logJson);

        var parsed = JsonSerializer.Deserialize<PairResponse>(body, JsonOptions)
            ?? throw new InvalidOperationException("Invalid pair response.");
        // A 2xx status is not enough: the body must report ok and a non-blank machine id.
        if (!parsed.Ok || string.IsNullOrWhiteSpace(parsed.MachineId))
        {
            throw new InvalidOperationException("Pair response did not confirm a valid machine pairing.");
        }

        return parsed;
    }

    /// <summary>
    /// Returns silently on 2xx. Otherwise it logs the masked reply and sent body with the numeric
    /// status, then throws. A null sentBody is logged as an empty string.
    /// </summary>
    private void EnsureSuccess(HttpResponseMessage response, string body, string message, string? sentBody = null)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var maskedResponse = SensitiveDataMasker.Mask(body);
        var maskedSentBody = SensitiveDataMasker.Mask(sentBody ?? "");
        _logger.LogError(
            "{Message}. Status={StatusCode}, Body={Body}, SentBody={SentBody}",
            message,
            (int)response.StatusCode,
            maskedResponse,
            maskedSentBody);
        // The exception text carries the masked reply, as in "Pair machine request failed: 403
        // ...".
        throw new InvalidOperationException($"{message}: {(int)response.StatusCode} {maskedResponse}");
    }
}

/// <summary>
/// Typed form of the machine-status body, using the same wire names as the dictionary sent above.
/// </summary>
public sealed class MachineStatusRequest
{
    [JsonPropertyName("machine_id")]
    public string MachineId { get; init; } = "";

    [JsonPropertyName("agent_version")]
    public string AgentVersion { get; init; } = "";
}

/// <summary>
/// Typed form of the pair body; Os defaults to "Windows" when it is not set.
/// </summary>
public sealed class PairMachineRequest
{
    [JsonPropertyName("pairing_code")]
    public string PairingCode { get; init; } = "";

    [JsonPropertyName("machine_id")]
    public string MachineId { get; init; } = "";

    [JsonPropertyName("machine_secret")]
    public string MachineSecret { get; init; } = "";

    [JsonPropertyName("agent_version")]
    public string AgentVersion { get; init; } = "";

    [JsonPropertyName("os")]
    public string Os { get; init; } = "Windows";

    [JsonPropertyName("hostname")]
    public string Hostname { get; init; } = "";

    [JsonPropertyName("timestamp")]
    public string Timestamp { get; init; } = "";

    [JsonPropertyName("signature")]
    public string Signature { get; init; } = "";
}

public sealed class MachineStatusResponse
{
    /// <summary>
    /// The deserializer uses this parameterless constructor. Absent fields keep their defaults, so
    /// a missing paired flag reads as false.
    /// </summary>
    public MachineStatusResponse()
    {
    }

    public MachineStatusResponse(bool paired, string machineId, string webSocketUrl, bool requiresPairingCode)
    {
        Paired = paired;
        MachineId = machineId;
        WebSocketUrl = webSocketUrl;
        RequiresPairingCode = requiresPairingCode;
    }

    [JsonPropertyName("paired")]
    public bool Paired { get; init; }

    [JsonPropertyName("machine_id")]
    public string MachineId { get; init; } = "";

    [JsonPropertyName("ws_url")]
    public string? WebSocketUrl { get; init; }

    [JsonPropertyName("requires_pairing_code")]
    public bool RequiresPairingCode { get; init; }
}

public sealed class PairResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("machine_id")]
    public string MachineId { get; init; } = "";

    [JsonPropertyName("ws_url")]
    public string? WebSocketUrl { get; init; }

    /// <summary>
    /// Second name for the socket URL, read only as a fallback.
    /// </summary>
    [JsonPropertyName("agent_ws_url")]
    public string? LegacyWebSocketUrl { get; init; }

    /// <summary>
    /// Prefers ws_url and falls back to agent_ws_url; JsonIgnore keeps it out of serialized output.
    /// </summary>
    [JsonIgnore]
    public string? EffectiveWebSocketUrl => WebSocketUrl ?? LegacyWebSocketUrl;

    [JsonPropertyName("status")]
    public string Status { get; init; } = "";
}
