/*
 * Row shape of the outbox_events table, mapped by sqlite-net attributes. Timestamps are stored as
 * strings.
 */
using SQLite;

namespace SellerBot.Agent.Spool;

[Table("outbox_events")]
public sealed class SpoolEvent
{
    [PrimaryKey, AutoIncrement]
    [Column("id")]
    public long Id { get; set; }

    /// <summary>
    /// The unique constraint backs the duplicate lookup done before insert.
    /// </summary>
    [Unique, NotNull]
    [Column("event_id")]
    public string EventId { get; set; } = "";

    [NotNull]
    [Column("task_id")]
    public string TaskId { get; set; } = "";

    [Column("operation_run_id")]
    public string? OperationRunId { get; set; }

    [NotNull]
    [Column("event_type")]
    public string EventType { get; set; } = "";

    /// <summary>
    /// Counter per task starting at 1; 0 marks a row still to be numbered by the backfill.
    /// </summary>
    [Column("event_sequence")]
    public long EventSequence { get; set; }

    [NotNull]
    [Column("payload_json")]
    public string PayloadJson { get; set; } = "{}";

    [NotNull]
    [Column("status")]
    public string Status { get; set; } = "pending";

    [Column("attempts")]
    public int Attempts { get; set; }

    [Column("last_error")]
    public string? LastError { get; set; }

    [NotNull]
    [Column("created_at")]
    public string CreatedAt { get; set; } = "";

    [NotNull]
    [Column("updated_at")]
    public string UpdatedAt { get; set; } = "";

    [Column("sent_at")]
    public string? SentAt { get; set; }

    [Column("acked_at")]
    public string? AckedAt { get; set; }
}
