/*
 * Turns JSON lines from a runner's stdout into task events and keeps them in a local SQLite outbox
 * table so a sender can pick them up, claim them, and record whether each was sent or quarantined.
 * Every public operation waits on one semaphore and opens its own short-lived connection, so calls
 * through one instance run one at a time. On first use the schema is created lazily. That step
 * also adds a column if it is missing, numbers older rows per task, and moves aside a database
 * whose open fails with a corruption-like error. Rows move between the status strings "pending",
 * "sending", "sent" and "quarantined". Stuck "sending" rows can be returned to "pending", and old
 * finished rows are deleted by retention age.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using SQLite;
using SellerBot.Agent.Config;
using SellerBot.Agent.Storage;

namespace SellerBot.Agent.Spool;

public sealed class AgentEventSpool
{
    /// <summary>
    /// Supplies SpoolRoot, the folder that is created before any open, and SpoolDatabase, the
    /// SQLite file path.
    /// </summary>
    private readonly SellerBotPaths _paths;
    /// <summary>
    /// Read only by CleanupAsync, for its retention days.
    /// </summary>
    private readonly AgentConfig _config;
    private readonly ILogger<AgentEventSpool> _logger;
    /// <summary>
    /// A single permit serialises all database work on this instance. It is not reentrant, so a
    /// method holding it must not call another method that waits on it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Set only after the schema has been created without an exception. Once it is true,
    /// EnsureInitializedAsync returns without waiting on the lock.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// Uses whatever retention values a new AgentConfig holds.
    /// </summary>
    public AgentEventSpool(
        SellerBotPaths paths,
        ILogger<AgentEventSpool> logger)
        : this(paths, new AgentConfig(), logger)
    {
    }

    public AgentEventSpool(
        SellerBotPaths paths,
        AgentConfig config,
        ILogger<AgentEventSpool> logger)
    {
        _paths = paths;
        _config = config;
        _logger = logger;
    }

    public string DatabasePath => _paths.SpoolDatabase;

    /// <summary>
    /// Returns null for any line that is not a valid task_event; it logs at debug level and does
    /// not throw. If the event_id is already stored, the stored row is returned unchanged, so
    /// replaying the same line adds nothing.
    /// </summary>
    public async Task<SpoolEvent?> EnqueueFromRunnerStdoutAsync(
        string line,
        CancellationToken cancellationToken)
    {
        // Parsing happens before initialisation, so non-event output never touches the database.
        if (!TryParseTaskEvent(line, out var spoolEvent, out var error))
        {
            _logger.LogDebug("Runner stdout is not a task_event: {Error}", error);
            return null;
        }

        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            using var db = OpenConnection();
            // Not null here, because TryParseTaskEvent returned true.
            var parsedEvent = spoolEvent!;
            var existing = db.Table<SpoolEvent>()
                .FirstOrDefault(x => x.EventId == parsedEvent.EventId);

            if (existing is not null)
            {
                _logger.LogInformation(
                    "Spool duplicate ignored. event_id={EventId}",
                    existing.EventId);
                return existing;
            }

            // The sequence is read and the row inserted under the same lock, so two enqueues
            // through this instance cannot both get the same number. For example, a task holding
            // sequences 1 and 2 gets 3.
            parsedEvent.EventSequence = NextEventSequence(db, parsedEvent.TaskId);
            db.Insert(parsedEvent);

            _logger.LogInformation(
                "Task event inserted into spool. event_id={EventId} task_id={TaskId} event_sequence={EventSequence}",
                parsedEvent.EventId,
                parsedEvent.TaskId,
                parsedEvent.EventSequence);

            return parsedEvent;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Only reads; no status changes. Rows come back in insertion order. With includeSending true,
    /// rows that are already claimed are returned as well as pending ones.
    /// </summary>
    public async Task<IReadOnlyList<SpoolEvent>> GetPendingForSendAsync(
        CancellationToken cancellationToken,
        int limit = 100,
        bool includeSending = true)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            using var db = OpenConnection();

            // For example, 0 becomes 1 and 5000 becomes 2000.
            var safeLimit = Math.Clamp(limit, 1, 2000);

            return db.Table<SpoolEvent>()
                .Where(x =>
                    x.Status == "pending" ||
                    (includeSending && x.Status == "sending"))
                .OrderBy(x => x.Id)
                .Take(safeLimit)
                .ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Claims one row for sending. It returns false if the row is missing, its status is not
    /// exactly "pending", or the number of rows already sending has reached the cap. The check and
    /// the update share one lock hold, so two callers through this instance cannot both claim the
    /// same row.
    /// </summary>
    public async Task<bool> TryMarkPendingAsSendingWithinLimitAsync(
        string eventId,
        int maxSending,
        CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            using var db = OpenConnection();

            var item = db.Table<SpoolEvent>()
                .FirstOrDefault(x => x.EventId == eventId);

            if (item is null)
            {
                return false;
            }

            if (!string.Equals(item.Status, "pending", StringComparison.Ordinal))
            {
                return false;
            }

            // With maxSending 3 and three rows already sending, the claim is refused; a cap of 0
            // is treated as 1.
            var safeMax = Math.Clamp(maxSending, 1, 1000);

            var currentSending = db.Table<SpoolEvent>()
                .Where(x => x.Status == "sending")
                .Count();

            if (currentSending >= safeMax)
            {
                return false;
            }

            item.Status = "sending";
            item.LastError = null;
            // This counts as one delivery attempt; MarkSendingAsync counts attempts the same way.
            item.Attempts += 1;
            item.UpdatedAt = DateTimeOffset.UtcNow.ToString("O");

            db.Update(item);
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<SpoolEvent>> GetByTaskIdAsync(
        string taskId,
        CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            using var db = OpenConnection();

            return db.Table<SpoolEvent>()
                .Where(x => x.TaskId == taskId)
                .OrderBy(x => x.Id)
                .ToList();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns the highest sequence stored for the task, or 0 if it has none. A blank taskId
    /// returns 0 without opening the database.
    /// </summary>
    public async Task<long> GetFinalEventSequenceAsync(
        string taskId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(taskId))
        {
            return 0;
        }

        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            using var db = OpenConnection();
            return db.ExecuteScalar<long>(
                "SELECT COALESCE(MAX(event_sequence), 0) FROM outbox_events WHERE task_id = ?",
                taskId);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Puts rows back to "pending" when they have been "sending" longer than staleAfter; Attempts
    /// is left as it is. For example, with a five-minute window, a row last updated ten minutes ago
    /// is recovered.
    /// </summary>
    public async Task<int> RecoverStaleSendingAsync(
        TimeSpan staleAfter,
        CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            var cutoff = DateTimeOffset.UtcNow - staleAfter;
            // The comparison with updated_at is done on text. That matches time order because this
            // class writes updated_at only as UTC in the round-trip "O" format.
            var cutoffText = cutoff.ToString("O");

            using var db = OpenConnection();

            var stale = db.Query<SpoolEvent>(
                    "SELECT * FROM outbox_events WHERE status = ? AND updated_at < ? ORDER BY id",
                    "sending",
                    cutoffText);

            foreach (var item in stale)
            {
                item.Status = "pending";
                item.UpdatedAt = DateTimeOffset.UtcNow.ToString("O");
                // Marks the row so the reason it left "sending" can be seen.
                item.LastError = "recovered_stale_sending";
                db.Update(item);
            }

            if (stale.Count > 0)
            {
                _logger.LogWarning(
                    "Recovered stale sending spool events. count={Count}",
                    stale.Count);
            }

            return stale.Count;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<SpoolEvent?> GetByEventIdAsync(string eventId, CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            using var db = OpenConnection();
            return db.Table<SpoolEvent>().FirstOrDefault(x => x.EventId == eventId);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Deletes only "sent" and "quarantined" rows whose updated_at is older than the retention
    /// cutoff; pending and sending rows are never removed here.
    /// </summary>
    public async Task CleanupAsync(CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Retention is clamped, so for example 0 days becomes 1 and 365 days becomes 90 for
            // sent rows (180 for quarantined).
            var sentCutoff = DateTimeOffset.UtcNow
                .AddDays(-Math.Clamp(_config.SpoolSentRetentionDays, 1, 90))
                .ToString("O");
            var failedCutoff = DateTimeOffset.UtcNow
                .AddDays(-Math.Clamp(_config.SpoolFailedRetentionDays, 1, 180))
                .ToString("O");

            using var db = OpenConnection();
            var deletedSent = db.Execute(
                "DELETE FROM outbox_events WHERE status = ? AND updated_at < ?",
                "sent",
                sentCutoff);
            var deletedFailed = db.Execute(
                "DELETE FROM outbox_events WHERE status = ? AND updated_at < ?",
                "quarantined",
                failedCutoff);

            if (deletedSent + deletedFailed > 0)
            {
                _logger.LogInformation(
                    "Spool cleanup completed. sent_deleted={SentDeleted} failed_deleted={FailedDeleted}",
                    deletedSent,
                    deletedFailed);
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Unlike TryMarkPendingAsSendingWithinLimitAsync, this applies no status check and no cap.
    /// </summary>
    public async Task MarkSendingAsync(string eventId, CancellationToken cancellationToken)
    {
        await UpdateAsync(eventId, "sending", lastError: null, incrementAttempts: true, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Sets SentAt and AckedAt to the same timestamp. The log line is written even when no row
    /// matched, because UpdateAsync returns silently in that case.
    /// </summary>
    public async Task MarkSentAsync(string eventId, CancellationToken cancellationToken)
    {
        await UpdateAsync(
            eventId,
            "sent",
            lastError: null,
            acked: true,
            cancellationToken: cancellationToken);

        _logger.LogInformation("Task event marked sent. event_id={EventId}", eventId);
    }

    /// <summary>
    /// Failure is recorded as quarantine.
    /// </summary>
    public async Task MarkFailedAsync(
        string eventId,
        string error,
        CancellationToken cancellationToken)
    {
        await MarkQuarantinedAsync(eventId, error, cancellationToken);
    }

    /// <summary>
    /// Sets AckedAt but not SentAt, and keeps the error text in LastError.
    /// </summary>
    public async Task MarkQuarantinedAsync(
        string eventId,
        string error,
        CancellationToken cancellationToken)
    {
        await UpdateAsync(
            eventId,
            "quarantined",
            lastError: error,
            acked: true,
            cancellationToken: cancellationToken);

        _logger.LogWarning(
            "Spool event quarantined. event_id={EventId}, error={Error}",
            eventId,
            error);
    }

    /// <summary>
    /// Static and makes no database access. It needs a type of "task_event", non-blank task_id and
    /// event_type, and an object payload. A missing event_id gets a new GUID, so such lines are
    /// never treated as duplicates.
    /// </summary>
    public static bool TryParseTaskEvent(
        string line,
        out SpoolEvent? spoolEvent,
        out string error)
    {
        spoolEvent = null;
        error = "";

        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;

            if (!root.TryGetProperty("type", out var typeElement) ||
                typeElement.GetString() != "task_event")
            {
                error = "not_task_event";
                return false;
            }

            var eventId = GetOptionalString(root, "event_id");
            if (string.IsNullOrWhiteSpace(eventId))
            {
                eventId = Guid.NewGuid().ToString();
            }

            var taskId = GetRequiredString(root, "task_id");
            var eventType = GetRequiredString(root, "event_type");
            var operationRunId = GetOptionalString(root, "operation_run_id");
            // A given created_at is stored as received, without being reformatted.
            var createdAt = GetOptionalString(root, "created_at") ?? DateTimeOffset.UtcNow.ToString("O");

            if (!root.TryGetProperty("payload", out var payloadElement) ||
                payloadElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidOperationException("payload is required");
            }

            // The payload is kept as its raw JSON text, including its original formatting.
            var payloadJson = payloadElement.GetRawText();

            spoolEvent = new SpoolEvent
            {
                EventId = eventId,
                TaskId = taskId,
                OperationRunId = operationRunId,
                EventType = eventType,
                PayloadJson = payloadJson,
                Status = "pending",
                CreatedAt = createdAt,
                UpdatedAt = DateTimeOffset.UtcNow.ToString("O")
            };

            return true;
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidOperationException)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Counts the "leads" array if there is one, otherwise the "items" array, otherwise 0. For
    /// example, {"leads":[1,2],"items":[1]} gives 2. Blank text or invalid JSON gives 0.
    /// </summary>
    public static int PayloadCount(string payloadJson)
    {
        try
        {
            using var document = JsonDocument.Parse(
                string.IsNullOrWhiteSpace(payloadJson) ? "{}" : payloadJson);

            var root = document.RootElement;

            if (root.TryGetProperty("leads", out var leads) &&
                leads.ValueKind == JsonValueKind.Array)
            {
                return leads.GetArrayLength();
            }

            if (root.TryGetProperty("items", out var items) &&
                items.ValueKind == JsonValueKind.Array)
            {
                return items.GetArrayLength();
            }

            return 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Shared setter behind the Mark methods. An unknown event id is a silent no-op. LastError is
    /// always overwritten, so passing null clears it.
    /// </summary>
    private async Task UpdateAsync(
        string eventId,
        string status,
        string? lastError,
        bool incrementAttempts = false,
        bool acked = false,
        CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            using var db = OpenConnection();

            var item = db.Table<SpoolEvent>()
                .FirstOrDefault(x => x.EventId == eventId);

            if (item is null)
            {
                return;
            }

            item.Status = status;
            item.LastError = lastError;
            item.UpdatedAt = DateTimeOffset.UtcNow.ToString("O");

            if (incrementAttempts)
            {
                item.Attempts += 1;
            }

            if (acked)
            {
                // AckedAt is set for any acked status, but SentAt only when the status is "sent".
                item.AckedAt = item.UpdatedAt;

                if (status == "sent")
                {
                    item.SentAt = item.UpdatedAt;
                }
            }

            db.Update(item);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Uses a double-checked flag. It takes and releases the lock itself, so callers must call it
    /// before taking the lock. If re-creating the schema after a backup also throws, the exception
    /// propagates and the flag stays false, so the next call tries again.
    /// </summary>
    private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        if (_initialized)
        {
            return;
        }

        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_initialized)
            {
                return;
            }

            Directory.CreateDirectory(_paths.SpoolRoot);

            try
            {
                using var db = OpenConnection();
                CreateSchema(db);
                _initialized = true;
            }
            catch (SQLiteException ex) when (LooksLikeCorruptDatabase(ex))
            {
                _logger.LogWarning(
                    ex,
                    "Spool database appears corrupted. Backing it up and creating a new spool database.");

                BackupBrokenDatabase();

                using var db = OpenConnection();
                CreateSchema(db);
                _initialized = true;
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    private void CreateSchema(SQLiteConnection db)
    {
        SafeExecuteScalar<string>(db, "PRAGMA journal_mode=WAL;", "journal_mode");
        db.CreateTable<SpoolEvent>();
        EnsureColumn(
            db,
            "outbox_events",
            "event_sequence",
            "ALTER TABLE outbox_events ADD COLUMN event_sequence INTEGER NOT NULL DEFAULT 0");
        BackfillMissingEventSequences(db);
        SafeExecute(db, "CREATE INDEX IF NOT EXISTS idx_outbox_events_status_id ON outbox_events(status, id)", "create_status_index");
        SafeExecute(db, "CREATE INDEX IF NOT EXISTS idx_outbox_events_task_status_id ON outbox_events(task_id, status, id)", "create_task_status_index");
        SafeExecute(db, "CREATE INDEX IF NOT EXISTS idx_outbox_events_task_sequence ON outbox_events(task_id, event_sequence)", "create_task_sequence_index");
        SafeExecute(db, "CREATE INDEX IF NOT EXISTS idx_outbox_events_updated_at ON outbox_events(updated_at)", "create_updated_index");
    }

    /// <summary>
    /// Per-task numbering starts at 1, because a task with no rows gives MAX of 0.
    /// </summary>
    private static long NextEventSequence(SQLiteConnection db, string taskId)
    {
        return db.ExecuteScalar<long>(
            "SELECT COALESCE(MAX(event_sequence), 0) + 1 FROM outbox_events WHERE task_id = ?",
            taskId);
    }

    /// <summary>
    /// Numbers rows whose sequence is 0 or less, such as rows given the column default, continuing
    /// after each task's highest positive sequence in Id order. For example, a task with 1 and 2
    /// and two unnumbered rows gets 3 and 4.
    /// </summary>
    private void BackfillMissingEventSequences(SQLiteConnection db)
    {
        var items = db.Table<SpoolEvent>()
            .Where(x => x.EventSequence <= 0)
            .OrderBy(x => x.TaskId)
            .ThenBy(x => x.Id)
            .ToList();

        if (items.Count == 0)
        {
            return;
        }

        var counters = db.Table<SpoolEvent>()
            .Where(x => x.EventSequence > 0)
            .ToList()
            .GroupBy(x => x.TaskId)
            .ToDictionary(x => x.Key, x => x.Max(y => y.EventSequence) + 1);

        foreach (var item in items)
        {
            if (!counters.TryGetValue(item.TaskId, out var next))
            {
                next = 1;
            }

            item.EventSequence = next;
            counters[item.TaskId] = next + 1;
            db.Update(item);
        }

        _logger.LogInformation(
            "Backfilled spool event sequences. count={Count}",
            items.Count);
    }

    private void EnsureColumn(
        SQLiteConnection db,
        string tableName,
        string columnName,
        string alterSql)
    {
        try
        {
            // Doubles single quotes because the table name is placed inside a quoted SQL literal.
            var safeTableName = tableName.Replace("'", "''");
            var columns = db.Query<TableInfoRow>($"PRAGMA table_info('{safeTableName}')");

            if (columns.Any(column =>
                    string.Equals(column.Name, columnName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            db.Execute(alterSql);
        }
        catch (SQLiteException ex)
        {
            _logger.LogWarning(
                ex,
                "SQLite schema column migration failed. table={Table} column={Column}",
                tableName,
                columnName);
        }
    }

    /// <summary>
    /// Returns a new connection on every call, which the caller disposes with using.
    /// </summary>
    private SQLiteConnection OpenConnection()
    {
        Directory.CreateDirectory(_paths.SpoolRoot);

        SQLitePCL.Batteries_V2.Init();

        var connection = new SQLiteConnection(
            _paths.SpoolDatabase,
            SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.FullMutex);

        // Lets a statement wait up to ten seconds for a lock held by another connection before
        // failing.
        connection.BusyTimeout = TimeSpan.FromSeconds(10);
        // Set on every open because synchronous is a per-connection setting.
        SafeExecute(connection, "PRAGMA synchronous=NORMAL;", "synchronous");

        return connection;
    }

    /// <summary>
    /// Swallows only SQLiteException; other exceptions still propagate.
    /// </summary>
    private void SafeExecute(SQLiteConnection db, string sql, string operation)
    {
        try
        {
            db.Execute(sql);
        }
        catch (SQLiteException ex)
        {
            _logger.LogWarning(
                ex,
                "SQLite best-effort operation failed. operation={Operation}",
                operation);
        }
    }

    private void SafeExecuteScalar<T>(SQLiteConnection db, string sql, string operation)
    {
        try
        {
            db.ExecuteScalar<T>(sql);
        }
        catch (SQLiteException ex)
        {
            _logger.LogWarning(
                ex,
                "SQLite best-effort scalar operation failed. operation={Operation}",
                operation);
        }
    }

    /// <summary>
    /// Decides by substring matches on the exception message, ignoring case, so any message
    /// containing "malformed" or "corrupt" qualifies.
    /// </summary>
    private bool LooksLikeCorruptDatabase(SQLiteException ex)
    {
        var message = ex.Message ?? "";

        return message.Contains("database disk image is malformed", StringComparison.OrdinalIgnoreCase)
               || message.Contains("file is not a database", StringComparison.OrdinalIgnoreCase)
               || message.Contains("not a database", StringComparison.OrdinalIgnoreCase)
               || message.Contains("malformed", StringComparison.OrdinalIgnoreCase)
               || message.Contains("corrupt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Moves the main file and its -wal and -shm companions to names stamped to the second. A
    /// second backup in the same second overwrites the first.
    /// </summary>
    private void BackupBrokenDatabase()
    {
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");

        MoveIfExists(
            _paths.SpoolDatabase,
            _paths.SpoolDatabase + "." + stamp + ".bad");

        MoveIfExists(
            _paths.SpoolDatabase + "-wal",
            _paths.SpoolDatabase + "." + stamp + ".bad-wal");

        MoveIfExists(
            _paths.SpoolDatabase + "-shm",
            _paths.SpoolDatabase + "." + stamp + ".bad-shm");
    }

    /// <summary>
    /// Catches every exception, so a failed move only logs. The reopen that follows may then fail
    /// again on the same file.
    /// </summary>
    private void MoveIfExists(string source, string destination)
    {
        try
        {
            if (File.Exists(source))
            {
                File.Move(source, destination, overwrite: true);
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                exception,
                "Failed to backup spool database file. source={Source}",
                source);
        }
    }

    /// <summary>
    /// A missing, null or blank value throws, for example "task_id is required", and
    /// TryParseTaskEvent turns that into its error text.
    /// </summary>
    private static string GetRequiredString(JsonElement root, string propertyName)
    {
        var value = GetOptionalString(root, propertyName);

        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(propertyName + " is required");
        }

        return value;
    }

    /// <summary>
    /// Missing properties and JSON null give null. Numbers, booleans and objects give their JSON
    /// text, so a task_id of 42 becomes "42".
    /// </summary>
    private static string? GetOptionalString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : value.ToString();
    }

    private sealed class TableInfoRow
    {
        [Column("name")]
        public string Name { get; set; } = "";
    }
}
