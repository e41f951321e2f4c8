// Stand-in for the SellerBot server, which cannot be had here. It pairs agents by a pairing code
// printed at start, checks their HMAC signatures, acks what the agent sends on the WebSocket and
// forwards each line typed on standard input to the connected agent as one frame.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

var pairingCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
var pairedSecrets = new ConcurrentDictionary<string, string>();
var sendLock = new SemaphoreSlim(1, 1);
WebSocket? agent = null;

string WebSocketUrl(HttpRequest request) => $"ws://{request.Host}/ws/agent/";

bool SignatureValid(string? secret, string? machineId, string? timestamp, string? signature)
{
    if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(signature))
        return false;
    var expected = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{machineId}.{timestamp}"))).ToLowerInvariant();
    return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(signature));
}

async Task SendAsync(WebSocket socket, string frame)
{
    await sendLock.WaitAsync();
    try
    {
        await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);
    }
    finally
    {
        sendLock.Release();
    }
}

app.MapPost("/api/v1/agent/machine-status/", (JsonObject body, HttpRequest request) =>
{
    var machineId = body["machine_id"]?.ToString() ?? "";
    var paired = pairedSecrets.ContainsKey(machineId);
    return Results.Json(new
    {
        paired,
        machine_id = machineId,
        ws_url = paired ? WebSocketUrl(request) : null,
        requires_pairing_code = !paired,
    });
});

app.MapPost("/api/v1/agent/pair/", (JsonObject body, HttpRequest request) =>
{
    string? Field(string name) => body[name]?.ToString();
    var machineId = Field("machine_id") ?? "";
    var secret = Field("machine_secret");
    if (Field("pairing_code") != pairingCode)
        return Results.Json(new { ok = false, error = "invalid_pairing_code" }, statusCode: 400);
    if (machineId.Length == 0 || !SignatureValid(secret, machineId, Field("timestamp"), Field("signature")))
        return Results.Json(new { ok = false, error = "invalid_signature" }, statusCode: 400);

    pairedSecrets[machineId] = secret!;
    Console.WriteLine($"Paired machine {machineId}");
    return Results.Json(new { ok = true, machine_id = machineId, ws_url = WebSocketUrl(request), status = "paired" });
});

app.Map("/ws/agent/", async (HttpContext context) =>
{
    var query = context.Request.Query;
    var machineId = query["machine_id"].ToString();
    if (!context.WebSockets.IsWebSocketRequest
        || !pairedSecrets.TryGetValue(machineId, out var secret)
        || !SignatureValid(secret, machineId, query["timestamp"], query["signature"]))
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    agent = socket;
    Console.WriteLine($"Agent connected: {machineId}");
    var buffer = new byte[64 * 1024];
    using var message = new MemoryStream();
    while (socket.State == WebSocketState.Open)
    {
        var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close)
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
            break;
        }

        message.Write(buffer, 0, result.Count);
        if (!result.EndOfMessage)
            continue;
        var frame = Encoding.UTF8.GetString(message.ToArray());
        message.SetLength(0);
        Console.WriteLine($"<< {frame}");

        var root = JsonNode.Parse(frame) as JsonObject;
        var reply = root?["type"]?.ToString() switch
        {
            "hello" => JsonSerializer.Serialize(new { type = "hello_ack" }),
            "heartbeat" => JsonSerializer.Serialize(new { type = "heartbeat_ack" }),
            "task_event" => JsonSerializer.Serialize(new
            {
                type = "task_event_ack",
                event_id = root["event_id"]?.ToString(),
                event_type = root["event_type"]?.ToString(),
                status = "accepted",
                created = 1,
            }),
            _ => null,
        };
        if (reply is not null)
            await SendAsync(socket, reply);
    }

    Console.WriteLine($"Agent disconnected: {machineId}");
});

_ = Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
    {
        if (string.IsNullOrWhiteSpace(line))
            continue;
        if (agent is { State: WebSocketState.Open } socket)
            await SendAsync(socket, line.Trim());
        else
            Console.WriteLine("No agent is connected.");
    }
});

Console.WriteLine($"Pairing code: {pairingCode}");
app.Run();
