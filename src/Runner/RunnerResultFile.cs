/*
 * Reads the JSON result file a runner writes and combines it with the exit code and any stop
 * request into one FinalTaskResult. BuildFinalResult checks cases in a fixed order: clean success,
 * requested stop, unreadable file, non-zero exit, then the file's own status, and finally a
 * missing file. Error codes from the file or inferred from error text are folded into a fixed set,
 * and each code has a default message. WarningEvent is set only for unreadable or missing result
 * files.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SellerBot.Agent.Runner;

public sealed class RunnerResultFile
{
    public RunnerResultDocument? Read(string path)
    {
        if (!File.Exists(path))
            return null;

        using var stream = File.OpenRead(path);
        // A file containing only the JSON literal null also yields null here. With exit code 0
        // that is reported like a missing file.
        return JsonSerializer.Deserialize<RunnerResultDocument>(stream);
    }

    public FinalTaskResult BuildFinalResult(
        bool stopRequested,
        string? stopReason,
        int exitCode,
        string resultFile,
        string? stderrSummary)
    {
        RunnerResultDocument? result = null;
        string? readError = null;
        // Only JSON and I/O errors become readError. Other exceptions leave this method.
        try
        {
            result = Read(resultFile);
        }
        catch (JsonException ex)
        {
            readError = "Runner result file is invalid JSON: " + ex.Message;
        }
        catch (IOException ex)
        {
            readError = "Runner result file could not be read: " + ex.Message;
        }

        // Success needs both exit code 0 and a success status. When both hold, the result is
        // success even if a stop was requested.
        if (result is not null && exitCode == 0 && NormalizeStatus(result.Status) == "success")
            return new FinalTaskResult("success", exitCode, result.Result, null, null, null, result.FinishedAt);

        // A stop request takes precedence over read errors and exit codes. Either timeout reason
        // yields failed with runner_timeout, and any other reason counts as a cancel.
        if (stopRequested)
        {
            if (string.Equals(stopReason, "runner_timeout", StringComparison.OrdinalIgnoreCase))
                return new FinalTaskResult("failed", exitCode, result?.Result, "Runner task timed out", "runner_timeout", "Runner task timed out.", result?.FinishedAt);
            if (string.Equals(stopReason, "runner_idle_timeout", StringComparison.OrdinalIgnoreCase))
                return new FinalTaskResult("failed", exitCode, result?.Result, "Runner task timed out after no output", "runner_timeout", "Runner task timed out after no output.", result?.FinishedAt);
            return new FinalTaskResult("cancelled", exitCode, result?.Result, "Killed by stop_task", "task_cancelled", "Task was cancelled.", result?.FinishedAt);
        }

        if (readError is not null)
        {
            // An unreadable file reports an empty result dictionary rather than partial data.
            return new FinalTaskResult("failed", exitCode, new Dictionary<string, object?>(), readError, "runner_failed", "Runner result file could not be read.")
            {
                WarningEvent = "result_file_invalid",
            };
        }

        if (exitCode != 0)
        {
            // The text comes from the file's error, then the stderr summary, then a generic
            // message. Example: exit 3 with neither gives "Runner exited with code 3", which
            // infers runner_failed.
            var text = result?.Error ?? stderrSummary ?? $"Runner exited with code {exitCode}";
            var code = NormalizeErrorCode(result?.ErrorCode, text);
            return new FinalTaskResult("failed", exitCode, result?.Result, text, code, result?.ErrorMessage ?? DefaultMessage(code), result?.FinishedAt);
        }

        if (result is not null)
        {
            // Exit code is 0 from here on. A missing or blank status normalizes to failed and
            // takes the last branch.
            var status = NormalizeStatus(result.Status);
            if (status == "success")
                return new FinalTaskResult("success", exitCode, result.Result, null, null, null, result.FinishedAt);

            if (status == "cancelled")
                return new FinalTaskResult("cancelled", exitCode, result.Result, result.Error ?? "cancelled", NormalizeErrorCode(result.ErrorCode ?? "cancelled", result.Error ?? "cancelled"), result.ErrorMessage ?? "Task was cancelled.", result.FinishedAt);

            var code = NormalizeErrorCode(result.ErrorCode, result.Error);
            return new FinalTaskResult("failed", exitCode, result.Result, result.Error ?? DefaultMessage(code), code, result.ErrorMessage ?? DefaultMessage(code), result.FinishedAt);
        }

        return new FinalTaskResult("failed", exitCode, new Dictionary<string, object?>(), "Runner result file not found", "no_result_file", "Runner result file was not found.")
        {
            WarningEvent = "result_file_missing",
        };
    }

    private static string NormalizeStatus(string? status)
    {
        return string.IsNullOrWhiteSpace(status) ? "failed" : status.Trim().ToLowerInvariant();
    }

    private static string NormalizeErrorCode(string? code, string? text)
    {
        // Codes are lower-cased and dashes and spaces become underscores, so "Logged-Out" becomes
        // logged_out and then account_logged_out. Codes outside the list are inferred from the
        // text instead.
        var normalized = string.IsNullOrWhiteSpace(code) ? "" : code.Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
        return normalized switch
        {
            "account_logout" or "account_logged_out" or "logged_out" => "account_logged_out",
            "runner_timeout" or "runner_idle_timeout" or "timeout" => "runner_timeout",
            "scenario_not_found" => "scenario_not_found",
            "browser_launch_failed" => "browser_launch_failed",
            "no_result_file" or "result_file_missing" => "no_result_file",
            "task_cancelled" or "cancelled" => "task_cancelled",
            "invalid_payload" => "invalid_payload",
            "invalid_source" => "invalid_source",
            "invalid_ad_url" => "invalid_ad_url",
            "account_limited" => "account_limited",
            "runner_failed" => "runner_failed",
            _ => InferErrorCode(text),
        };
    }

    private static string InferErrorCode(string? text)
    {
        // Checks run in order and the first match wins. For example, "browser launch timed out"
        // gives runner_timeout because the timeout check comes before the browser check.
        var lower = (text ?? "").ToLowerInvariant();
        if (lower.Contains("logged out") || lower.Contains("account_logged_out") || lower.Contains("logout"))
            return "account_logged_out";
        if (lower.Contains("timed out") || lower.Contains("timeout"))
            return "runner_timeout";
        if (lower.Contains("scenario") && lower.Contains("not found"))
            return "scenario_not_found";
        if (lower.Contains("browser") && lower.Contains("launch"))
            return "browser_launch_failed";
        if (lower.Contains("result file") && lower.Contains("not found"))
            return "no_result_file";
        if (lower.Contains("invalid encoded params") || lower.Contains("unknown action"))
            return "invalid_payload";
        return "runner_failed";
    }

    private static string DefaultMessage(string code)
    {
        return code switch
        {
            "account_logged_out" => "Account is logged out.",
            "runner_timeout" => "Runner task timed out.",
            "scenario_not_found" => "Scenario file was not found.",
            "browser_launch_failed" => "Browser launch failed.",
            "no_result_file" => "Runner result file was not found.",
            "task_cancelled" => "Task was cancelled.",
            "invalid_payload" => "Task payload is invalid.",
            "invalid_source" => "Source is invalid.",
            "invalid_ad_url" => "Ad URL is invalid.",
            "account_limited" => "Account is limited.",
            _ => "Runner failed.",
        };
    }
}

public sealed class RunnerResultDocument
{
    [JsonPropertyName("task_id")]
    public string? TaskId { get; set; }

    [JsonPropertyName("operation_run_id")]
    public string? OperationRunId { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    /// <summary>
    /// When the result field is absent, this stays a default JsonElement with an undefined value
    /// kind.
    /// </summary>
    [JsonPropertyName("result")]
    public JsonElement Result { get; set; }

    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("error_code")]
    public string? ErrorCode { get; set; }

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("finished_at")]
    public DateTimeOffset? FinishedAt { get; set; }
}

public sealed record FinalTaskResult(
    string Status,
    int ExitCode,
    object? Result,
    string? Error,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    DateTimeOffset? FinishedAt = null)
{
    /// <summary>
    /// Set only through an initializer, outside the positional parameters, so most results leave it
    /// null.
    /// </summary>
    public string? WarningEvent { get; init; }
}
