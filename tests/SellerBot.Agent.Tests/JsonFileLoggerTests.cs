/*
 * Checks, on a temporary data root, that the agent log rotates with the configured number of
 * copies and that runner output is capped per task, masked and counted again after a release.
 */
using SellerBot.Agent.Config;
using SellerBot.Agent.Logging;
using SellerBot.Agent.Storage;
using static SellerBot.Agent.Tests.TestSupport;

namespace SellerBot.Agent.Tests;

public sealed class JsonFileLoggerTests
{
    private readonly LogPaths _paths = new(new Paths(new SellerBotPaths(TempDirectory())));

    [Fact]
    public void RotatesPastTheSizeLimitKeepingTheConfiguredCopies()
    {
        // With one retained copy, three large writes leave the third entry in the log, the second
        // in .1, and drop the first.
        var logger = new JsonFileLogger(_paths, new AgentConfig { LogMaxFileBytes = 0, LogRetainedFiles = 1 });
        var large = new string('x', 600 * 1024);

        logger.WriteAgent("first", large);
        logger.WriteAgent("second", large);
        logger.WriteAgent("third", large);

        Assert.Contains("\"third\"", File.ReadAllText(_paths.AgentLog));
        Assert.Contains("\"second\"", File.ReadAllText(_paths.AgentLog + ".1"));
        Assert.False(File.Exists(_paths.AgentLog + ".2"));
    }

    [Fact]
    public void CapsRunnerLinesPerTaskMasksThemAndStartsAgainOnRelease()
    {
        // The cap counts stdout and stderr together, so the third line is dropped.
        var logger = new JsonFileLogger(_paths, new AgentConfig { MaxRunnerLogLinesPerTask = 2 });

        logger.AppendRunnerLine("t", stderr: false, "token=abc");
        logger.AppendRunnerLine("t", stderr: true, "two");
        logger.AppendRunnerLine("t", stderr: false, "dropped");
        // Releasing the task resets its count, so the next line is written again.
        logger.ReleaseTask("t");
        logger.AppendRunnerLine("t", stderr: false, "after release");

        // The stdout file holds the masked first line and the line after release, but not the
        // dropped one.
        Assert.Equal(["token=***", "after release"], File.ReadAllLines(_paths.RunnerStdout("t")));
        Assert.Equal(["two"], File.ReadAllLines(_paths.RunnerStderr("t")));
    }
}
