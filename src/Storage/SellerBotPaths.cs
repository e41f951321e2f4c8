/*
 * Lays out the agent's on-disk folders under one root. The root is the "SellerBot" folder in the
 * user's application-data directory unless a non-blank override is given. All fixed paths are
 * computed once in the constructor, and by default their directories are created there too.
 * Per-version scenario paths and per-task folders are derived on demand, and asking for a task
 * folder creates it.
 */
namespace SellerBot.Agent.Storage;

public sealed class SellerBotPaths
{
    public static string DefaultRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "SellerBot");

    public SellerBotPaths()
        : this(rootOverride: null)
    {
    }

    public SellerBotPaths(string? rootOverride, bool createDirectories = true)
    {
        // A null, empty or whitespace-only override falls back to DefaultRoot.
        Root = string.IsNullOrWhiteSpace(rootOverride) ? DefaultRoot : rootOverride;
        AgentRoot = Path.Combine(Root, "Agent");
        SpoolRoot = Path.Combine(AgentRoot, "spool");
        TasksRoot = Path.Combine(AgentRoot, "tasks");
        ScenariosRoot = Path.Combine(Root, "scenarios");
        ScenariosVersionsRoot = Path.Combine(ScenariosRoot, "versions");
        ScenariosTempRoot = Path.Combine(ScenariosRoot, "_tmp");
        ScenariosBackupRoot = Path.Combine(ScenariosRoot, "_backup");
        ScenariosZipPath = Path.Combine(ScenariosRoot, "scenarios.zip");
        ScenariosVersionFile = Path.Combine(ScenariosRoot, "VERSION");
        ScenariosCurrentFile = Path.Combine(ScenariosRoot, "CURRENT");
        SpoolDatabase = Path.Combine(SpoolRoot, "agent_spool.db");

        // Passing false computes paths without touching disk. Only directories are created here;
        // the zip, VERSION, CURRENT and database files are not.
        if (createDirectories)
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(AgentRoot);
            Directory.CreateDirectory(SpoolRoot);
            Directory.CreateDirectory(TasksRoot);
            Directory.CreateDirectory(ScenariosRoot);
            Directory.CreateDirectory(ScenariosVersionsRoot);
            Directory.CreateDirectory(ScenariosTempRoot);
            Directory.CreateDirectory(ScenariosBackupRoot);
        }
    }

    public string Root { get; }
    public string AgentRoot { get; }
    public string SpoolRoot { get; }
    public string TasksRoot { get; }
    public string ScenariosRoot { get; }
    public string ScenariosVersionsRoot { get; }
    public string ScenariosTempRoot { get; }
    public string ScenariosBackupRoot { get; }
    public string ScenariosZipPath { get; }
    public string ScenariosVersionFile { get; }
    public string ScenariosCurrentFile { get; }
    public string SpoolDatabase { get; }

    /// <summary>
    /// The version string is used as the folder name exactly as given.
    /// </summary>
    public string ScenarioVersionRoot(string version) => Path.Combine(ScenariosVersionsRoot, version);
    public string ScenarioVersionFile(string version) => Path.Combine(ScenarioVersionRoot(version), "VERSION");

    public string TaskDirectory(string taskId)
    {
        // Every character that is not a letter, digit, '-' or '_' becomes '_', so "job/1.2" maps
        // to "job_1_2". Distinct ids such as "a/b" and "a.b" therefore share one folder.
        string safe = new(taskId.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '_').ToArray());
        string dir = Path.Combine(TasksRoot, safe);
        // Created on every call, so callers get an existing directory.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Calling this also creates the task directory as a side effect.
    /// </summary>
    public string TaskResultFile(string taskId) => Path.Combine(TaskDirectory(taskId), "result.json");
}
