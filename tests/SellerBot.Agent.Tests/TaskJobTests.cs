/*
 * Builds the real host through Program.BuildHost, feeds server frames to ServerMessageHandler and
 * reads the JSON frames that appear on AgentState.Outbound, checking their order and content. Each
 * test's params tell the runner script what to do: emit leads and a log line, sleep, or fail with
 * an error and exit code. Frames are read with a bounded wait, so a run that never reports fails
 * the test instead of hanging it.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SellerBot.Agent.Core;
using SellerBot.Agent.Server;
using SellerBot.Agent.Spool;
using static SellerBot.Agent.Tests.TestSupport;

namespace SellerBot.Agent.Tests;

/// <summary>
/// Runs tasks through the program's own wiring and the stand-in runner, as the server would send
/// them, and reads what the agent queues for the server.
/// </summary>
public sealed class TaskJobTests : IDisposable
{
    private readonly IHost _host;
    private readonly ServerMessageHandler _handler;
    private readonly AgentState _state;

    public TaskJobTests()
    {
        // The 2-second timeout lets a 30-second sleep fail quickly, and the cap of one local
        // process makes a second concurrent task get rejected.
        _host = Program.BuildHost(
        [
            "--Agent:DataRoot=" + TempDirectory(),
            "--Agent:RunnerPath=" + Path.Combine(RepoRoot, "stubs", "runner", "runner.py"),
            "--Agent:RunnerTimeoutSeconds=2",
            "--Agent:MaxLocalProcesses=1",
        ]);
        _handler = _host.Services.GetRequiredService<ServerMessageHandler>();
        _state = _host.Services.GetRequiredService<AgentState>();
    }

    /// <summary>
    /// Disposing the host stops its services. xUnit builds a fresh instance, and so a fresh host
    /// and data root, for each test.
    /// </summary>
    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task RunTaskForwardsOutputSpoolsTheEventUntilAckedAndSendsTheResult()
    {
        // The log text carries a password= value so the test can check that it is masked on its
        // way to the server.
        await _handler.HandleAsync(RunTask("t1", """{"leads":[{"name":"a"},{"name":"b"}],"log":"signed in with password=hunter2"}"""), CancellationToken.None);
        var frames = await ReadUntilAsync(_state.Outbound, frame => frame.Type() == "task_result");

        var types = frames.Select(frame => frame.Type()).ToList();
        // The accepting task_ack and then task_started must precede every other frame.
        Assert.Equal(["task_ack", "task_started"], types.Take(2));
        Assert.True(frames[0].GetProperty("accepted").GetBoolean());
        // A plain line reaches the server masked, as the local log keeps it.
        Assert.Contains(frames, frame => frame.Type() == "runner_event" && frame.GetProperty("event").GetString() == "stdout"
            && frame.GetProperty("message").GetString() == "signed in with password=***");
        Assert.Contains("task_log", types);
        var taskEvent = frames.Single(frame => frame.Type() == "task_event");
        // The single task event is numbered 1, and the result's final_event_sequence repeats that
        // number.
        Assert.Equal(1, taskEvent.GetProperty("event_sequence").GetInt64());
        var result = frames[^1];
        Assert.Equal("success", result.GetProperty("status").GetString());
        // leads_count 2 matches the two leads sent in params.
        Assert.Equal(2, result.GetProperty("result").GetProperty("leads_count").GetInt32());
        Assert.Equal(1, result.GetProperty("final_event_sequence").GetInt64());

        // Unacked, the event goes out again on the next connection; acked, it is done.
        var eventId = taskEvent.GetProperty("event_id").GetString()!;
        var sender = _host.Services.GetRequiredService<SpoolSenderService>();
        // includeSending: true also requeues an event already sent but not yet acked, so the first
        // frame read back must carry the same event id.
        await sender.QueuePendingAsync(CancellationToken.None, includeSending: true);
        Assert.Equal(eventId, (await ReadUntilAsync(_state.Outbound, _ => true))[0].GetProperty("event_id").GetString());

        // The $$ raw string keeps single braces as literal JSON, and {{eventId}} interpolates.
        await _handler.HandleAsync($$"""{"type":"task_event_ack","event_id":"{{eventId}}","status":"accepted"}""", CancellationToken.None);
        var spool = _host.Services.GetRequiredService<AgentEventSpool>();
        // The condition is synchronous, so .Result blocks on the spool lookup; WaitUntilAsync
        // retries every 50 ms until the status reads sent.
        await WaitUntilAsync(() => spool.GetByEventIdAsync(eventId, CancellationToken.None).Result!.Status == "sent");
    }

    [Fact]
    public async Task HardStopCancelsTheRunAndABusyRunnerRejectsTheNextTask()
    {
        await _handler.HandleAsync(RunTask("long", """{"sleep_seconds":30}"""), CancellationToken.None);
        // Waiting for task_started ensures the long run holds the only slot before the second task
        // arrives.
        await ReadUntilAsync(_state.Outbound, frame => frame.Type() == "task_started");

        await _handler.HandleAsync(RunTask("other"), CancellationToken.None);
        // The first ack was read before task_started, so the next task_ack must be the rejection
        // of "other".
        var rejected = (await ReadUntilAsync(_state.Outbound, frame => frame.Type() == "task_ack"))[^1];
        Assert.False(rejected.GetProperty("accepted").GetBoolean());
        Assert.Equal("local_runner_busy", rejected.GetProperty("error").GetString());

        // A hard stop with user_requested is expected to end as cancelled/task_cancelled rather
        // than as a runner failure.
        await _handler.HandleAsync("""{"type":"stop_task","task_id":"long","hard":true,"reason":"user_requested"}""", CancellationToken.None);
        var result = (await ReadUntilAsync(_state.Outbound, frame => frame.Type() == "task_result"))[^1];
        Assert.Equal("cancelled", result.GetProperty("status").GetString());
        Assert.Equal("task_cancelled", result.GetProperty("error_code").GetString());
    }

    [Fact]
    public async Task ARunnerPastItsTimeoutIsKilledAndFails()
    {
        // A 30-second sleep against the 2-second limit, with no stop sent, must end in
        // runner_timeout.
        await _handler.HandleAsync(RunTask("slow", """{"sleep_seconds":30}"""), CancellationToken.None);
        var result = (await ReadUntilAsync(_state.Outbound, frame => frame.Type() == "task_result"))[^1];

        Assert.Equal("failed", result.GetProperty("status").GetString());
        Assert.Equal("runner_timeout", result.GetProperty("error_code").GetString());
    }

    [Fact]
    public async Task AFailingRunnerReportsItsStderrAndExitCode()
    {
        // The exit code is passed through unchanged, while the error code is derived from the
        // stderr text.
        await _handler.HandleAsync(RunTask("bad", """{"error":"browser launch crashed","exit_code":3}"""), CancellationToken.None);
        var frames = await ReadUntilAsync(_state.Outbound, frame => frame.Type() == "task_result");

        Assert.Contains(frames, frame => frame.Type() == "runner_event" && frame.GetProperty("event").GetString() == "stderr");
        Assert.Equal(3, frames[^1].GetProperty("exit_code").GetInt32());
        Assert.Equal("browser_launch_failed", frames[^1].GetProperty("error_code").GetString());
    }
}
