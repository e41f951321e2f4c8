namespace SellerBot.Agent.Runner;

/// <summary>
/// PythonPath is set only when the runner is a Python script started through the interpreter.
/// </summary>
public sealed record RunnerCommand(
    string FileName,
    IReadOnlyList<string> Arguments,
    string RunnerPath,
    string? PythonPath);
