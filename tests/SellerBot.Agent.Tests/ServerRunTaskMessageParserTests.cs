/*
 * Tests ServerRunTaskMessageParser.TryParse, which reads a run_task frame and returns either a
 * ServerRunTaskMessage or an error code. Fields come from an object "payload" wrapper or, failing
 * that, from the root. Even on rejection, the task id and operation run id are still extracted so
 * that the failure can be tied to its task.
 */
using SellerBot.Agent.Server;
using static SellerBot.Agent.Tests.TestSupport;

namespace SellerBot.Agent.Tests;

public sealed class ServerRunTaskMessageParserTests
{
    /// <summary>
    /// A complete app_settings object, spliced into raw frames as text.
    /// </summary>
    private const string AppSettings = "\"app_settings\":{\"profiles_root\":\"p\",\"browser_mode\":\"headless\",\"window_state\":\"normal\",\"use_base_profile\":true}";

    [Fact]
    public void ReadsTheFieldsFromThePayloadWrapperOrFromTheRoot()
    {
        // Here "payload" is a string, not an object, so the fields are read from the root. The
        // numeric task_id 42 is expected as "42", an unknown extra_key is kept in Extra, and the
        // absent params still yields a JSON object.
        var rooted = """{"type":"run_task","payload":"ignored","task_id":42,"operation_run_id":"r","platform":"p","operation":"o",""" + AppSettings + ""","operation_settings":{"sources":["a"],"extra_key":1}}""";

        Assert.True(ServerRunTaskMessageParser.TryParse(RunTask("wrapped", """{"n":1}"""), out var wrapped, out _, out _, out _));
        Assert.True(ServerRunTaskMessageParser.TryParse(rooted, out var root, out _, out _, out _));

        Assert.Equal("wrapped", wrapped!.TaskId);
        Assert.Equal(1, wrapped.Params.GetProperty("n").GetInt32());
        Assert.Equal("42", root!.TaskId);
        Assert.True(root.AppSettings.UseBaseProfile);
        Assert.Equal(["a"], root.OperationSettings.Sources);
        Assert.True(root.OperationSettings.Extra!.ContainsKey("extra_key"));
        Assert.Equal(System.Text.Json.JsonValueKind.Object, root.Params.ValueKind);
        Assert.Null(root.ParentOperation);
    }

    /// <summary>
    /// Rejected cases are a null platform, params carrying a config key, missing app_settings, a
    /// blank browser_mode (its own error code) and use_base_profile given as a string.
    /// </summary>
    [Theory]
    [InlineData("""{"task_id":"t","operation_run_id":"r","platform":null,"operation":"o"}""", "malformed_run_task_payload")]
    [InlineData("""{"task_id":"t","operation_run_id":"r","platform":"p","operation":"o","params":{"config":{}},"app_settings":{},"operation_settings":{}}""", "malformed_run_task_payload")]
    [InlineData("""{"task_id":"t","operation_run_id":"r","platform":"p","operation":"o","operation_settings":{}}""", "malformed_run_task_payload")]
    [InlineData("""{"task_id":"t","operation_run_id":"r","platform":"p","operation":"o","app_settings":{"browser_mode":" ","window_state":"w"},"operation_settings":{}}""", "malformed_app_settings")]
    [InlineData("""{"task_id":"t","operation_run_id":"r","platform":"p","operation":"o","app_settings":{"use_base_profile":"yes"},"operation_settings":{}}""", "malformed_run_task_payload")]
    public void RejectsMissingFieldsConfigParamsAndBadAppSettingsKeepingTheIds(string raw, string expectedError)
    {
        // Every case returns false with a null message, yet still reports ids "t" and "r".
        Assert.False(ServerRunTaskMessageParser.TryParse(raw, out var message, out var taskId, out var operationRunId, out var error));

        Assert.Null(message);
        Assert.Equal(expectedError, error);
        Assert.Equal("t", taskId);
        Assert.Equal("r", operationRunId);
    }
}
