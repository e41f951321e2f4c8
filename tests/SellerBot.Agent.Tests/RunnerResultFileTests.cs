/*
 * Checks how RunnerResultFile.BuildFinalResult folds four inputs into one FinalTaskResult: a stop
 * request with its reason, the runner's exit code, an optional JSON result file and stderr text.
 * Each case writes the file through Build, or leaves it absent, and then compares status, error
 * code, error text and warning event. Together the cases fix the precedence. A result file
 * reporting success beats a late stop. A stop reason beats a nonzero exit. On a failing exit the
 * error text comes from the file, then from stderr, then from the code itself.
 */
using SellerBot.Agent.Runner;
using static SellerBot.Agent.Tests.TestSupport;

namespace SellerBot.Agent.Tests;

public sealed class RunnerResultFileTests
{
    private readonly RunnerResultFile _resultFile = new();
    /// <summary>
    /// xUnit builds a new instance for each test, so every case gets its own temp directory and
    /// result path.
    /// </summary>
    private readonly string _path = Path.Combine(TempDirectory(), "result.json");

    /// <summary>
    /// A null json writes nothing, so the missing-file branch runs unless an earlier call in the
    /// same test left a file behind. With the defaults no stop is requested.
    /// </summary>
    private FinalTaskResult Build(string? json, int exitCode, bool stop = false, string? reason = null, string? stderr = null)
    {
        if (json is not null)
            File.WriteAllText(_path, json);
        return _resultFile.BuildFinalResult(stop, reason, exitCode, _path, stderr);
    }

    [Fact]
    public void ASuccessfulRunWinsOverALateStop()
    {
        // A padded, capitalised " Success " at exit 0 is expected to come out as "success" with no
        // error code, even though a stop was flagged.
        var final = Build("""{"status":" Success ","result":{"n":1}}""", 0, stop: true, reason: "user_requested");

        Assert.Equal("success", final.Status);
        Assert.Null(final.ErrorCode);
    }

    [Theory]
    [InlineData("runner_timeout", "failed", "runner_timeout", "Runner task timed out")]
    [InlineData("runner_idle_timeout", "failed", "runner_timeout", "Runner task timed out after no output")]
    [InlineData("user_requested", "cancelled", "task_cancelled", "Killed by stop_task")]
    public void AStopReportsItsReasonOverTheExitCode(string reason, string status, string code, string error)
    {
        // Exit 137 with no result file, so only the reason decides the outcome: both timeout
        // reasons map to runner_timeout, and user_requested maps to cancelled.
        var final = Build(null, 137, stop: true, reason: reason);

        Assert.Equal((status, code, error), (final.Status, final.ErrorCode, final.Error));
    }

    [Fact]
    public void AnInvalidOrMissingFileFailsWithAWarning()
    {
        // A missing file and an unparseable file both fail at exit 0, but they differ in error
        // code and warning event.
        var missing = Build(null, 0);
        var invalid = Build("{not json", 0);

        Assert.Equal(("failed", "no_result_file", "result_file_missing"), (missing.Status, missing.ErrorCode, missing.WarningEvent));
        Assert.Equal(("failed", "runner_failed", "result_file_invalid"), (invalid.Status, invalid.ErrorCode, invalid.WarningEvent));
        Assert.StartsWith("Runner result file is invalid JSON", invalid.Error);
    }

    [Fact]
    public void ANonzeroExitTakesItsTextFromTheRunnerThenStderrThenTheExitCode()
    {
        // The runner's own error text wins over the stderr passed here, and the expected error
        // code is derived from that text.
        var fromRunner = Build("""{"status":"failed","error":"Scenario x not found"}""", 2, stderr: "ignored");
        // The next builds pass null json, which does not remove the file written above, so it is
        // deleted here.
        File.Delete(_path);
        var fromStderr = Build(null, 1, stderr: "session logged out");
        var bare = Build(null, 3);

        Assert.Equal(("Scenario x not found", "scenario_not_found"), (fromRunner.Error, fromRunner.ErrorCode));
        // Stderr text is classified into a known code with a readable message.
        Assert.Equal(("session logged out", "account_logged_out", "Account is logged out."), (fromStderr.Error, fromStderr.ErrorCode, fromStderr.ErrorMessage));
        Assert.Equal(("Runner exited with code 3", "runner_failed"), (bare.Error, bare.ErrorCode));
    }

    /// <summary>
    /// Cases: a mixed-case hyphenated code is normalised; an unknown code falls back to classifying
    /// the error text; a missing status fails; an explicit cancelled status is kept even at exit 0.
    /// </summary>
    [Theory]
    [InlineData("""{"status":"failed","error_code":"Account-Logout"}""", "failed", "account_logged_out")]
    [InlineData("""{"status":"failed","error_code":"unknown thing","error":"request timed out"}""", "failed", "runner_timeout")]
    [InlineData("""{"result":{}}""", "failed", "runner_failed")]
    [InlineData("""{"status":"cancelled"}""", "cancelled", "task_cancelled")]
    public void ACleanExitFoldsTheRunnersStatusAndErrorCode(string json, string status, string code)
    {
        var final = Build(json, 0);

        Assert.Equal((status, code), (final.Status, final.ErrorCode));
    }
}
