using System.Text.Json;

namespace SellerBot.Agent.Runner;

public sealed class RunnerOutputParser
{
    /// <summary>
    /// A JSON object whose "type" names a structured kind becomes that kind, with the whole object
    /// cloned as its payload. Any other line, JSON or not, is a plain log line.
    /// </summary>
    public RunnerOutputLine ParseStdout(string line)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("type", out var type)
                && type.ValueKind == JsonValueKind.String)
            {
                return type.GetString() switch
                {
                    "runner_event" => RunnerOutputLine.StructuredEvent(root.Clone()),
                    "runner_result" => RunnerOutputLine.StructuredResult(root.Clone()),
                    "task_log" => RunnerOutputLine.TaskLog(root.Clone()),
                    "task_event" => RunnerOutputLine.TaskEvent(root.Clone()),
                    _ => RunnerOutputLine.Log(line, false),
                };
            }
        }
        catch (JsonException)
        {
        }

        return RunnerOutputLine.Log(line, false);
    }
}
