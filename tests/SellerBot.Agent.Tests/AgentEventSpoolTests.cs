/*
 * Tests the event spool on a fresh temporary data root. The tests follow event numbering per task,
 * which lines count as events, the cap on claiming events for sending, recovery of stale claims,
 * and quarantine. Each test calls the spool's public methods in sequence and checks the stored
 * records afterwards.
 */
using Microsoft.Extensions.Logging.Abstractions;
using SellerBot.Agent.Spool;
using SellerBot.Agent.Storage;
using static SellerBot.Agent.Tests.TestSupport;

namespace SellerBot.Agent.Tests;

public sealed class AgentEventSpoolTests
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own directory and
    /// spool.
    /// </summary>
    private readonly AgentEventSpool _spool = new(new SellerBotPaths(TempDirectory()), NullLogger<AgentEventSpool>.Instance);

    /// <summary>
    /// Builds one complete task_event line. The final brace is appended outside the raw string
    /// because a $$ raw string allows at most one literal brace in a row.
    /// </summary>
    private Task<SpoolEvent?> EnqueueAsync(string eventId, string taskId) =>
        _spool.EnqueueFromRunnerStdoutAsync(
            $$"""{"type":"task_event","event_id":"{{eventId}}","task_id":"{{taskId}}","event_type":"leads_found","payload":{"leads":[1]}""" + "}",
            CancellationToken.None);

    [Fact]
    public async Task NumbersEventsPerTaskAndKeepsADuplicateEventIdAsItWas()
    {
        // Traces the numbering: e1 and e2 on task a get 1 and 2, and e3 on task b starts again at
        // 1.
        Assert.Equal(1, (await EnqueueAsync("e1", "a"))!.EventSequence);
        Assert.Equal(2, (await EnqueueAsync("e2", "a"))!.EventSequence);
        Assert.Equal(1, (await EnqueueAsync("e3", "b"))!.EventSequence);
        // Enqueueing e1 again returns its stored event with sequence 1, not a new event numbered
        // 3.
        Assert.Equal(1, (await EnqueueAsync("e1", "a"))!.EventSequence);

        // Task a still ends at sequence 2 and holds two events, so the duplicate added nothing.
        Assert.Equal(2, await _spool.GetFinalEventSequenceAsync("a", CancellationToken.None));
        Assert.Equal(2, (await _spool.GetByTaskIdAsync("a", CancellationToken.None)).Count);
    }

    [Theory]
    [InlineData("plain text")]
    [InlineData("""{"type":"task_log","task_id":"a"}""")]
    [InlineData("""{"type":"task_event","task_id":"a","event_type":"x","payload":[]}""")]
    [InlineData("""{"type":"task_event","event_type":"x","payload":{}}""")]
    public async Task IgnoresLinesThatAreNotCompleteTaskEvents(string line)
    {
        // Each line lacks something a task event needs, such as JSON, the right type, an event id,
        // a task id or an object payload, so nothing is stored.
        Assert.Null(await _spool.EnqueueFromRunnerStdoutAsync(line, CancellationToken.None));
    }

    [Fact]
    public async Task ClaimsOnlyPendingEventsWithinTheSendingCap()
    {
        await EnqueueAsync("e1", "a");
        await EnqueueAsync("e2", "a");

        // Claims e1, because no event is sending yet and the cap is 1.
        Assert.True(await _spool.TryMarkPendingAsSendingWithinLimitAsync("e1", 1, CancellationToken.None));
        // Refused because e1 already fills the cap of 1.
        Assert.False(await _spool.TryMarkPendingAsSendingWithinLimitAsync("e2", 1, CancellationToken.None));
        // Refused even with a cap of 5, because e1 is no longer pending.
        Assert.False(await _spool.TryMarkPendingAsSendingWithinLimitAsync("e1", 5, CancellationToken.None));
        // Without sending events only e2 is listed; the default call below lists e1 as well.
        Assert.Equal(["e2"], (await _spool.GetPendingForSendAsync(CancellationToken.None, includeSending: false)).Select(e => e.EventId));
        Assert.Equal(["e1", "e2"], (await _spool.GetPendingForSendAsync(CancellationToken.None)).Select(e => e.EventId));
    }

    [Fact]
    public async Task RecoversOnlyStaleSendingEventsAndKeepsTheirAttempts()
    {
        await EnqueueAsync("e1", "a");
        await _spool.TryMarkPendingAsSendingWithinLimitAsync("e1", 10, CancellationToken.None);

        // With an hour's threshold, the fresh claim is not stale.
        Assert.Equal(0, await _spool.RecoverStaleSendingAsync(TimeSpan.FromHours(1), CancellationToken.None));
        // Lets the claim time fall strictly behind the clock, so a zero threshold counts it as
        // stale.
        await Task.Delay(20);
        Assert.Equal(1, await _spool.RecoverStaleSendingAsync(TimeSpan.Zero, CancellationToken.None));

        var recovered = await _spool.GetByEventIdAsync("e1", CancellationToken.None);
        // The event is back to pending and keeps the single attempt counted by its claim, with a
        // recovery marker as LastError.
        Assert.Equal(("pending", 1, "recovered_stale_sending"), (recovered!.Status, recovered.Attempts, recovered.LastError));
    }

    [Fact]
    public async Task AQuarantinedEventIsAckedButNeverSentAgain()
    {
        await EnqueueAsync("e1", "a");
        // A failure quarantines the event instead of returning it to pending.
        await _spool.MarkFailedAsync("e1", "rejected", CancellationToken.None);

        var quarantined = await _spool.GetByEventIdAsync("e1", CancellationToken.None);
        Assert.Equal(("quarantined", "rejected"), (quarantined!.Status, quarantined.LastError));
        // Marked acked although it was never sent, so it leaves the send list below.
        Assert.NotNull(quarantined.AckedAt);
        Assert.Null(quarantined.SentAt);
        Assert.Empty(await _spool.GetPendingForSendAsync(CancellationToken.None));
    }
}
