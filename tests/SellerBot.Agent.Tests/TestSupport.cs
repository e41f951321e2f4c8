/*
 * Shared helpers for the tests: unique temp directories, locating the repo root, building run_task
 * frames and parsed messages, and two bounded waits. One wait reads channel frames, the other
 * polls a condition, and both give up after WaitLimit so a stuck agent fails the test.
 */
using System.Text.Json;
using System.Threading.Channels;
using SellerBot.Agent.Server;

namespace SellerBot.Agent.Tests;

internal static class TestSupport
{
    /// <summary>
    /// Both waits share this limit of 20 seconds.
    /// </summary>
    public static readonly TimeSpan WaitLimit = TimeSpan.FromSeconds(20);

    public static string TempDirectory()
    {
        // Each call makes a new GUID-named directory under one shared parent. These helpers never
        // delete it.
        var directory = Path.Combine(Path.GetTempPath(), "sellerbot-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static string RepoRoot
    {
        get
        {
            var directory = AppContext.BaseDirectory;
            // Walks up from the test binaries to the solution file. If no ancestor has it,
            // GetDirectoryName reaches null at the root and Path.Combine throws.
            while (!File.Exists(Path.Combine(directory, "SellerBot.Agent.slnx")))
                directory = Path.GetDirectoryName(directory)!;
            return directory;
        }
    }

    /// <summary>
    /// taskId and paramsJson are spliced in as raw text, so params must be a valid JSON value and
    /// the id must need no escaping.
    /// </summary>
    public static string RunTask(string taskId, string paramsJson = "{}") =>
        $$"""{"type":"run_task","payload":{"task_id":"{{taskId}}","operation_run_id":"run-{{taskId}}","platform":"avito","operation":"collect_leads","app_settings":{"profiles_root":"p","browser_mode":"headless","window_state":"normal","use_base_profile":false},"operation_settings":{"sources":["search"]},"params":""" + paramsJson + "}}";

    public static ServerRunTaskMessage Message(string taskId, string paramsJson = "{}")
    {
        // The parser's error is passed as the assertion message, so a failed parse shows its code.
        Assert.True(ServerRunTaskMessageParser.TryParse(RunTask(taskId, paramsJson), out var message, out _, out _, out var error), error);
        return message!;
    }

    /// <summary>Reads outbound frames up to and including the first that matches.</summary>
    public static async Task<List<JsonElement>> ReadUntilAsync(ChannelReader<string> reader, Func<JsonElement, bool> last)
    {
        var frames = new List<JsonElement>();
        // One timeout covers the whole read, not each frame. When it fires, ReadAsync throws and
        // the test fails.
        using var timeout = new CancellationTokenSource(WaitLimit);
        while (true)
        {
            // The document is kept undisposed so that the returned elements stay readable after
            // this method returns.
            var frame = JsonDocument.Parse(await reader.ReadAsync(timeout.Token)).RootElement;
            frames.Add(frame);
            if (last(frame))
                return frames;
        }
    }

    public static string Type(this JsonElement frame) => frame.GetProperty("type").GetString()!;

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + WaitLimit;
        while (!condition())
        {
            // The deadline is checked only after the condition fails, so a condition that already
            // holds passes even when the time is up.
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(50);
        }
    }
}
