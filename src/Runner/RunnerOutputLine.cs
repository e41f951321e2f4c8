/*
 * Represents one classified line of runner output: each factory sets Kind and fills exactly one of
 * Text or Payload, leaving the other null.
 */
using System.Text.Json;

namespace SellerBot.Agent.Runner;

public sealed record RunnerOutputLine(
    RunnerOutputKind Kind,
    string? Text,
    JsonElement? Payload,
    bool IsStderr)
{
    /// <summary>
    /// Only plain logs carry the stderr flag; the four JSON-backed factories below always set
    /// IsStderr to false.
    /// </summary>
    public static RunnerOutputLine Log(string text, bool stderr) =>
        new(RunnerOutputKind.PlainLog, text, null, stderr);

    public static RunnerOutputLine StructuredEvent(JsonElement payload) =>
        new(RunnerOutputKind.RunnerEvent, null, payload, false);

    public static RunnerOutputLine StructuredResult(JsonElement payload) =>
        new(RunnerOutputKind.RunnerResult, null, payload, false);

    public static RunnerOutputLine TaskLog(JsonElement payload) =>
        new(RunnerOutputKind.TaskLog, null, payload, false);

    public static RunnerOutputLine TaskEvent(JsonElement payload) =>
        new(RunnerOutputKind.TaskEvent, null, payload, false);
}
