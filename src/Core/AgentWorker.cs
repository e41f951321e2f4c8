/*
 * ExecuteAsync loads the identity once and then loops. Each pass asks the server for the machine
 * status, pairs through the prompt when needed, runs one socket session, marks the status
 * disconnected and waits before the next attempt. A session signs the machine id and a timestamp
 * into the query string, sends hello and queues spooled events, then runs send, heartbeat and
 * receive loops side by side. Heartbeats and other producers add frames to AgentState's outbound
 * queue, and the send loop takes each frame off once it is sent. The session ends when any loop
 * ends or the host stops, and the socket is then closed within a fixed time.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SellerBot.Agent.Config;
using SellerBot.Agent.Logging;
using SellerBot.Agent.Security;
using SellerBot.Agent.Server;
using SellerBot.Agent.Spool;
using SellerBot.Agent.Tasks;
using SellerBot.Agent.UI;

namespace SellerBot.Agent.Core;

/// <summary>
/// Runs the server connection: loads the identity, pairs when the server asks for it, then keeps a
/// signed WebSocket open and connects again after each close or failure.
/// </summary>
public sealed class AgentWorker : BackgroundService
{
    /// <summary>
    /// Wait between attempts, used after a failure and also after a normal server close.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(5);
    /// <summary>
    /// One budget that covers both sending the close frame and waiting for the receive loop to
    /// finish.
    /// </summary>
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(5);

    private readonly AgentConfig _config;
    private readonly DeviceIdentity _identity;
    private readonly PairingClient _pairingClient;
    private readonly HmacSigner _signer;
    private readonly IPairingCodePrompt _prompt;
    private readonly AgentState _state;
    private readonly TaskRegistry _registry;
    private readonly ServerMessageHandler _handler;
    private readonly SpoolSenderService _spoolSender;
    private readonly IAgentConnectionStatusService _connectionStatus;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<AgentWorker> _logger;

    public AgentWorker(
        AgentConfig config,
        DeviceIdentity identity,
        PairingClient pairingClient,
        HmacSigner signer,
        IPairingCodePrompt prompt,
        AgentState state,
        TaskRegistry registry,
        ServerMessageHandler handler,
        SpoolSenderService spoolSender,
        IAgentConnectionStatusService connectionStatus,
        IHostApplicationLifetime lifetime,
        ILogger<AgentWorker> logger)
    {
        _config = config;
        _identity = identity;
        _pairingClient = pairingClient;
        _signer = signer;
        _prompt = prompt;
        _state = state;
        _registry = registry;
        _handler = handler;
        _spoolSender = spoolSender;
        _connectionStatus = connectionStatus;
        _lifetime = lifetime;
        _logger = logger;
    }

    /// <summary>
    /// Identity problems are final: they are shown once and the host stops. Connection and pairing
    /// problems are retried.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        RuntimeTokenIdentity identity;
        try
        {
            identity = _identity.Load();
            // Turns a blank id or secret into InvalidDataException so it takes the same path as an
            // unreadable token file.
            if (string.IsNullOrWhiteSpace(identity.MachineId) || string.IsNullOrWhiteSpace(identity.AgentAuthSecret))
                throw new InvalidDataException("The runtime token has an empty machine id or secret.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            _logger.LogError(ex, "Device identity cannot be used");
            // The prompt call runs on a pool thread, and WaitAsync lets a shutdown stop waiting
            // for it.
            await Task.Run(() => _prompt.ShowInstallationError(ex.Message)).WaitAsync(stoppingToken);
            // Stops the whole host, including the spool sender, not only this worker.
            _lifetime.StopApplication();
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var webSocketUrl = await ResolveWebSocketUrlAsync(identity, stoppingToken);
                if (webSocketUrl is null)
                {
                    _logger.LogWarning("Pairing dismissed; the agent stops");
                    _lifetime.StopApplication();
                    return;
                }

                await RunConnectionAsync(identity, webSocketUrl, stoppingToken);
                // Reaching here means the socket closed while the host kept running, because
                // RunConnectionAsync throws when stopping was requested.
                _connectionStatus.MarkDisconnected("Server closed the connection");
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Only a cancellation caused by shutdown exits quietly; any other cancellation
                // falls to the catch below and is retried.
                return;
            }
            catch (Exception ex)
            {
                // Covers failed status or pair requests, refused connects and socket errors; the
                // message becomes the snapshot's LastError.
                _logger.LogWarning(ex, "Server connection failed. retry_seconds={RetrySeconds}", RetryDelay.TotalSeconds);
                _connectionStatus.MarkDisconnected(ex.Message);
            }

            // When the host stops during this wait, the delay throws and ends ExecuteAsync.
            await Task.Delay(RetryDelay, stoppingToken);
        }
    }

    /// <summary>
    /// Returns the socket address, pairing first when the server asks for a code, or null when the
    /// user dismisses the prompt.
    /// </summary>
    private async Task<string?> ResolveWebSocketUrlAsync(RuntimeTokenIdentity identity, CancellationToken cancellationToken)
    {
        // Pairing is skipped only when the machine is paired and no code is required; for example,
        // paired=true with requires_pairing_code=true still prompts.
        var status = await _pairingClient.GetMachineStatusAsync(identity.MachineId, cancellationToken);
        if (status.Paired && !status.RequiresPairingCode)
            return status.WebSocketUrl ?? throw new InvalidOperationException("Machine status has no ws_url.");

        // Null for the first prompt; after that it holds the previous failure, so the prompt can
        // show why the code was refused.
        string? error = null;
        while (true)
        {
            // The prompt blocks on input, so it runs off the host's threads and is left behind on
            // shutdown.
            var code = await Task.Run(() => _prompt.PromptForCode(error), cancellationToken).WaitAsync(cancellationToken);
            // Null means the user dismissed the prompt, and the caller then stops the host.
            if (code is null)
                return null;

            try
            {
                var pair = await _pairingClient.PairAsync(identity, code, cancellationToken);
                _logger.LogInformation("Machine paired. status={Status}", pair.Status);
                return pair.EffectiveWebSocketUrl ?? throw new InvalidOperationException("Pair response has no ws_url.");
            }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
            {
                // Only these two exception types ask for a code again. That includes the
                // missing-ws_url throw just above, so such a response also leads to another
                // prompt. Other errors go to ExecuteAsync's retry.
                _logger.LogWarning("Pairing failed. error={Error}", ex.Message);
                error = ex.Message;
            }
        }
    }

    private async Task RunConnectionAsync(RuntimeTokenIdentity identity, string webSocketUrl, CancellationToken stoppingToken)
    {
        // Unix seconds taken at connect time, so each attempt signs a new timestamp.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var signature = _signer.SignMachineTimestamp(identity.AgentAuthSecret, identity.MachineId, timestamp);
        var separator = webSocketUrl.Contains('?') ? '&' : '?';
        // The machine id is escaped because it is placed into a query value.
        var uri = new Uri($"{webSocketUrl}{separator}machine_id={Uri.EscapeDataString(identity.MachineId)}&timestamp={timestamp}&signature={signature}");

        // If ConnectAsync throws, the state stays Connecting until ExecuteAsync marks it
        // disconnected with the error.
        _connectionStatus.MarkConnecting();
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(uri, stoppingToken);
        _connectionStatus.MarkConnected(identity.MachineId);
        // The URL goes through SensitiveDataMasker because its query carries the machine id and
        // the signature.
        _logger.LogInformation("Connected to server. url={Url}", SensitiveDataMasker.Mask(uri.ToString()));

        await _handler.SendHelloAsync(stoppingToken);
        // includeSending: true also queues events already marked sending, not just pending ones.
        await _spoolSender.QueuePendingAsync(stoppingToken, includeSending: true);

        // The receive loop is never cancelled, because cancelling a receive aborts the socket; it
        // ends on the server's close frame, which the close below asks for.
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // All three loops start only after hello and the spool queueing above.
        var send = SendLoopAsync(socket, connection.Token);
        var heartbeat = HeartbeatLoopAsync(identity.MachineId, connection.Token);
        var receive = ReceiveLoopAsync(socket);
        // The infinite delay is tied to the linked token, so a host stop wakes this wait even
        // while every loop is still running. WhenAny does not throw when that delay is cancelled.
        await Task.WhenAny(send, heartbeat, receive, Task.Delay(Timeout.Infinite, connection.Token));
        // Cancelling ends the send and heartbeat loops; the receive loop ignores this token.
        connection.Cancel();
        // Both loops end through cancellation or a send error, so their exceptions are discarded
        // here.
        await Task.WhenAll(send, heartbeat).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

        using var closing = new CancellationTokenSource(CloseTimeout);
        // A close frame can be sent only while the socket is Open or has received the server's
        // close.
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Agent closing", closing.Token)
                .ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }

        // Waits for the receive loop to read the server's close frame; a timeout is swallowed and
        // checked next.
        await receive.WaitAsync(closing.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        if (!receive.IsCompleted)
            socket.Abort();

        // During shutdown this throws, so ExecuteAsync returns instead of waiting and retrying.
        stoppingToken.ThrowIfCancellationRequested();
        // Rethrows a receive failure, such as one caused by the abort, for ExecuteAsync to log; a
        // clean close returns normally.
        await receive;
    }

    private async Task SendLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // A frame leaves the queue only once it is sent, so a frame whose send fails goes out on
        // the next connection.
        while (await _state.Outbound.WaitToReadAsync(cancellationToken))
        {
            while (_state.Outbound.TryPeek(out var frame))
            {
                await socket.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, cancellationToken);
                // Removing only after the send needs this loop to be the queue's only reader;
                // otherwise TryRead could drop a frame that was never sent.
                _state.Outbound.TryRead(out _);
            }
        }
    }

    private async Task HeartbeatLoopAsync(string machineId, CancellationToken cancellationToken)
    {
        // Math.Max turns a zero or negative setting into one second. The first heartbeat goes out
        // one interval after connect, not at once.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(Math.Max(1, _config.HeartbeatIntervalSeconds)));
        while (await timer.WaitForNextTickAsync(cancellationToken))
        {
            // Heartbeats are queued, so they go out behind frames that are already waiting.
            _state.QueueOutbound(OutgoingMessages.Heartbeat(machineId, _registry.ActiveTaskIds, _registry.Count > 0));
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket)
    {
        // Messages longer than 16 KiB arrive in several reads and are collected in message until
        // EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            // Returns on the close frame without replying; RunConnectionAsync sends the agent's
            // own close.
            if (result.MessageType == WebSocketMessageType.Close)
                return;

            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;

            // GetBuffer avoids a copy, and only the first Length bytes of it are valid.
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            // Resets the length but keeps the capacity for the next message.
            message.SetLength(0);
            // Binary messages are still assembled but then dropped.
            if (result.MessageType != WebSocketMessageType.Text)
                continue;

            try
            {
                // Handling is awaited inline, so the next frame is read only after this one is
                // handled. Errors are logged and the loop keeps going, so one bad message does not
                // end the session.
                await _handler.HandleAsync(text, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Server message handling failed");
            }
        }
    }
}
