/*
 * Covers three runner pieces. RunnerOutputParser sorts each stdout line by its JSON "type".
 * RunnerCommandBuilder turns config and a task message into an executable and arguments.
 * RunnerIntegrityVerifier refuses a runner file that has no matching sidecar SHA-256 digest. The
 * command tests decode the base64 argument back into JSON to check that the whole task reaches the
 * runner.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SellerBot.Agent.Config;
using SellerBot.Agent.Runner;
using static SellerBot.Agent.Tests.TestSupport;

namespace SellerBot.Agent.Tests;

public sealed class RunnerTests
{
    [Theory]
    [InlineData("""{"type":"runner_event","event":"x"}""", RunnerOutputKind.RunnerEvent)]
    [InlineData("""{"type":"runner_result"}""", RunnerOutputKind.RunnerResult)]
    [InlineData("""{"type":"task_log","message":"m"}""", RunnerOutputKind.TaskLog)]
    [InlineData("""{"type":"task_event","task_id":"t"}""", RunnerOutputKind.TaskEvent)]
    [InlineData("""{"type":"other"}""", RunnerOutputKind.PlainLog)]
    [InlineData("""["runner_event"]""", RunnerOutputKind.PlainLog)]
    [InlineData("{broken", RunnerOutputKind.PlainLog)]
    public void ParsesStructuredLinesWithTheirPayloadAndEverythingElseAsPlainLog(string line, RunnerOutputKind kind)
    {
        var parsed = new RunnerOutputParser().ParseStdout(line);

        Assert.Equal(kind, parsed.Kind);
        // PlainLog keeps the raw line as stdout text. Structured kinds carry the parsed root,
        // which is compared through GetRawText.
        if (kind == RunnerOutputKind.PlainLog)
            Assert.Equal((line, false), (parsed.Text, parsed.IsStderr));
        else
            Assert.Equal(JsonDocument.Parse(line).RootElement.GetRawText(), parsed.Payload!.Value.GetRawText());
    }

    [Fact]
    public void StartsAPythonRunnerThroughTheInterpreterAndHandsOverTheWholeTask()
    {
        // With a .py runner and a PythonPath set, the interpreter becomes the executable and the
        // runner script becomes its first argument.
        var command = new RunnerCommandBuilder(new AgentConfig { RunnerPath = "runner.py", PythonPath = "python3" }).Build(Message("t", """{"n":1}"""), "/r.json");

        // RunnerPath is expected as a full path resolved against the current directory.
        Assert.Equal(("python3", "python3", Path.GetFullPath("runner.py")), (command.FileName, command.PythonPath, command.RunnerPath));
        // Arguments[2] is compared with itself because the encoded blob is checked separately
        // below.
        Assert.Equal([command.RunnerPath, "--encoded-params", command.Arguments[2], "--result-file", "/r.json"], command.Arguments);
        // The blob is base64 of JSON holding task_id, the message's app_settings and its params.
        var task = JsonDocument.Parse(Convert.FromBase64String(command.Arguments[2])).RootElement;
        Assert.Equal("t", task.GetProperty("task_id").GetString());
        Assert.Equal("headless", task.GetProperty("app_settings").GetProperty("browser_mode").GetString());
        Assert.Equal(1, task.GetProperty("params").GetProperty("n").GetInt32());
    }

    [Fact]
    public void StartsAnyOtherRunnerItself()
    {
        var command = new RunnerCommandBuilder(new AgentConfig { RunnerPath = "/opt/runner" }).Build(Message("t"), "/r.json");

        // Without an interpreter the runner itself is the executable, PythonPath stays null, and
        // the flags start at index 0.
        Assert.Equal(("/opt/runner", "/opt/runner", null), (command.FileName, command.RunnerPath, command.PythonPath));
        Assert.Equal("--encoded-params", command.Arguments[0]);
    }

    [Fact]
    public void TrustsARunnerOnlyWhenItsDigestFileMatches()
    {
        var runner = Path.Combine(TempDirectory(), "runner");
        File.WriteAllText(runner, "binary");
        // Without a .sha256 file next to the runner, verification throws.
        Assert.Throws<InvalidOperationException>(() => RunnerIntegrityVerifier.EnsureTrustedRunner(runner));

        // The digest is lowercase hex of the file bytes, written in the two-space "digest  name"
        // layout that sha256sum uses.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("binary"))).ToLowerInvariant();
        File.WriteAllText(runner + ".sha256", digest + "  runner\n");
        RunnerIntegrityVerifier.EnsureTrustedRunner(runner);

        // Changing the file after the digest is written makes the same call fail, so every check
        // reads the current bytes.
        File.WriteAllText(runner, "tampered");
        Assert.Throws<InvalidOperationException>(() => RunnerIntegrityVerifier.EnsureTrustedRunner(runner));
    }
}
