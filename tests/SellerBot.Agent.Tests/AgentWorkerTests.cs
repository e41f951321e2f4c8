/*
 * Each test instance starts an HttpListener on a free loopback port, and one loop serves the
 * status, pair and WebSocket requests. The agent host comes from Program.BuildHost, with the
 * server URL and a temporary data root on the command line and a scripted prompt in place of the
 * console. The status reply always says unpaired, so the agent has to pair. The pair endpoint
 * stores the secret it receives, and the socket endpoint checks the HMAC against that secret. The
 * first accepted socket completes _connected, which the tests then use to act as the server.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SellerBot.Agent.Core;
using SellerBot.Agent.UI;
using static SellerBot.Agent.Tests.TestSupport;

namespace SellerBot.Agent.Tests;

/// <summary>
/// Starts the program's host against a loopback HTTP and WebSocket listener that plays the server.
/// </summary>
public sealed class AgentWorkerTests : IDisposable
{
    /// <summary>
    /// The only code the fake pair endpoint accepts.
    /// </summary>
    private const string PairingCode = "482913";
    private readonly HttpListener _listener = new();
    private readonly string _baseUrl;
    private readonly string _dataRoot = TempDirectory();
    /// <summary>
    /// Asynchronous continuations keep the test's code off the listener loop when TrySetResult
    /// runs, so ServeAsync is not held up.
    /// </summary>
    private readonly TaskCompletionSource<WebSocket> _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Empty until a pair request arrives; every pair request overwrites it, even a rejected one.
    /// </summary>
    private string _secret = "";

    public AgentWorkerTests()
    {
        // Binding port 0 gets a free port, which is released so that HttpListener can use it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // Started without awaiting; it ends once Dispose closes the listener.
        _ = ServeAsync();
    }

    public void Dispose() => _listener.Close();

    [Fact]
    public async Task PairsAfterAWrongCodeConnectsSignedAndTalksToTheServer()
    {
        // The first code is wrong and the second is right, so Errors[0] is null and Errors[1]
        // holds the rejection text.
        var prompt = new ScriptedPrompt("000000", PairingCode);
        using var host = StartHost(prompt);
        await host.StartAsync();

        var socket = await _connected.Task.WaitAsync(WaitLimit);
        Assert.Contains("invalid_pairing_code", prompt.Errors[1]);
        // Hello is the first frame the agent sends after it connects.
        Assert.Equal("hello", (await ReceiveAsync(socket)).Type());

        await SendAsync(socket, """{"type":"ping"}""");
        Assert.Equal("pong", (await ReceiveAsync(socket)).Type());

        var status = host.Services.GetRequiredService<IAgentConnectionStatusService>();
        Assert.Equal(AgentConnectionState.Connected, status.Current.State);
        await SendAsync(socket, """{"type":"heartbeat_ack"}""");
        // Waits until the server's heartbeat_ack shows up as an ack time in the status snapshot.
        await WaitUntilAsync(() => status.Current.LastHeartbeatAckAt is not null);
        await host.StopAsync();
    }

    [Fact]
    public async Task ADismissedPromptStopsWithoutConnecting()
    {
        // With no codes, the prompt returns null at once, which counts as a dismissal and stops
        // the host.
        var prompt = new ScriptedPrompt();
        using var host = StartHost(prompt);
        await host.StartAsync();

        await WaitUntilAsync(() => host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
        // The host stopped before any socket was accepted.
        Assert.False(_connected.Task.IsCompleted);
    }

    [Fact]
    public async Task AnUnusableIdentityShowsTheInstallationError()
    {
        Directory.CreateDirectory(Path.Combine(_dataRoot, "Agent"));
        // A token file with a blank id and secret, which the worker rejects before it contacts the
        // server.
        File.WriteAllText(Path.Combine(_dataRoot, "Agent", "runtime_token.json"), """{"machine_id":"","agent_auth_secret":""}""");
        var prompt = new ScriptedPrompt();
        using var host = StartHost(prompt);
        await host.StartAsync();

        await WaitUntilAsync(() => host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
        Assert.Single(prompt.InstallationErrors);
        // No pairing prompt was shown, only the installation error.
        Assert.Empty(prompt.Errors);
    }

    /// <summary>
    /// The command-line values point the agent at the listener and the temporary root; the override
    /// replaces the console prompt.
    /// </summary>
    private IHost StartHost(ScriptedPrompt prompt) => Program.BuildHost(
        ["--Agent:ServerBaseUrl=" + _baseUrl, "--Agent:DataRoot=" + _dataRoot],
        services => services.AddSingleton<IPairingCodePrompt>(prompt));

    /// <summary>
    /// Serves one request at a time, and the WebSocket accept is awaited inline.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                // Closing the listener makes GetContextAsync throw; that ends the loop only once
                // listening has stopped.
                return;
            }

            var path = context.Request.Url!.AbsolutePath;
            // Matches the ws_url given in the pair reply.
            if (path == "/ws/")
            {
                var query = context.Request.QueryString;
                // Lowercase hex HMAC-SHA256 over "machine_id.timestamp", keyed with the secret
                // from pairing.
                var expected = Convert.ToHexString(HMACSHA256.HashData(
                    Encoding.UTF8.GetBytes(_secret),
                    Encoding.UTF8.GetBytes($"{query["machine_id"]}.{query["timestamp"]}"))).ToLowerInvariant();
                if (query["signature"] != expected)
                {
                    // A 401 fails the agent's connect, and the agent retries after its delay.
                    context.Response.StatusCode = 401;
                    context.Response.Close();
                    continue;
                }

                _connected.TrySetResult((await context.AcceptWebSocketAsync(null)).WebSocket);
                continue;
            }

            var body = JsonDocument.Parse(context.Request.InputStream).RootElement;
            // The default reply for every other path is unpaired with a code required, which
            // drives the agent into pairing.
            object reply = new { paired = false, requires_pairing_code = true, machine_id = body.GetProperty("machine_id").GetString() };
            if (path == "/api/v1/agent/pair/")
            {
                var accepted = body.GetProperty("pairing_code").GetString() == PairingCode;
                // The secret is stored before the code check affects anything, so a rejected
                // attempt also replaces it.
                _secret = body.GetProperty("machine_secret").GetString()!;
                context.Response.StatusCode = accepted ? 200 : 400;
                reply = accepted
                    ? new { ok = true, machine_id = body.GetProperty("machine_id").GetString(), ws_url = _baseUrl.Replace("http", "ws") + "ws/", status = "paired" }
                    : new { ok = false, error = "invalid_pairing_code" };
            }

            await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(reply));
            context.Response.Close();
        }
    }

    private static Task SendAsync(WebSocket socket, string frame) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<JsonElement> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        // Parses a single receive, so each reply must arrive in one piece within 64 KiB and within
        // WaitLimit.
        var result = await socket.ReceiveAsync(buffer, CancellationToken.None).WaitAsync(WaitLimit);
        return JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement;
    }

    /// <summary>
    /// Records the error text passed to each prompt, returns the queued codes in order, and then
    /// returns null as a dismissal.
    /// </summary>
    private sealed class ScriptedPrompt(params string[] codes) : IPairingCodePrompt
    {
        private readonly Queue<string> _codes = new(codes);

        public List<string?> Errors { get; } = [];
        public List<string> InstallationErrors { get; } = [];

        public string? PromptForCode(string? errorMessage = null)
        {
            Errors.Add(errorMessage);
            return _codes.TryDequeue(out var code) ? code : null;
        }

        public void ShowInstallationError(string message) => InstallationErrors.Add(message);
    }
}
