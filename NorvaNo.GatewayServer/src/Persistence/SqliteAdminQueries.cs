using Microsoft.Data.Sqlite;

namespace NorvaNo.GatewayServer.Persistence;

public static class SqliteAdminQueries
{
    public static void ApplyPragmas(SqliteConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        using var wal = connection.CreateCommand();
        wal.CommandText = "PRAGMA journal_mode=WAL;";
        wal.ExecuteNonQuery();

        using var busyTimeout = connection.CreateCommand();
        // Waits up to 5000 ms for a lock before SQLite reports the database busy.
        busyTimeout.CommandText = "PRAGMA busy_timeout=5000;";
        busyTimeout.ExecuteNonQuery();

        using var sync = connection.CreateCommand();
        sync.CommandText = "PRAGMA synchronous=NORMAL;";
        sync.ExecuteNonQuery();

        using var fk = connection.CreateCommand();
        fk.CommandText = "PRAGMA foreign_keys=ON;";
        fk.ExecuteNonQuery();

        using var cacheSize = connection.CreateCommand();
        // A negative cache_size is in KiB, so -8000 caps the page cache near 8000 KiB.
        cacheSize.CommandText = "PRAGMA cache_size=-8000;";
        cacheSize.ExecuteNonQuery();
    }

    public static async Task<string?> GetCipherAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA cipher;";
        return (await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))?.ToString();
    }

    public static async Task<string?> IntegrityCheckAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        await using var cmd = connection.CreateCommand();
        // Only the first row comes back: ok when the check passes, otherwise just the first
        // reported problem; a null result becomes unknown.
        cmd.CommandText = "PRAGMA integrity_check;";
        return (await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false))?.ToString() ?? "unknown";
    }

    public static async Task<long> GetAuditEventCountAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM AuditEvents;";
        var value = await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // COUNT(*) arrives as a long; any other result type gives 0.
        return value is long l ? l : 0;
    }

    /// <summary>Creates chat-related tables if they do not exist (no migrations required).</summary>
    public static async Task EnsureChatSchemaAsync(SqliteConnection connection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // Tables come before their indexes because an index needs its table to exist.
        string[] statements =
        [
            """
            CREATE TABLE IF NOT EXISTS ChatSessions (
                SessionId TEXT NOT NULL CONSTRAINT PK_ChatSessions PRIMARY KEY,
                Title TEXT NOT NULL,
                CreatedAt TEXT NOT NULL,
                LastMessageAt TEXT NULL
            );
            """,
            """
            CREATE INDEX IF NOT EXISTS IX_ChatSessions_CreatedAt ON ChatSessions (CreatedAt);
            """,
            """
            CREATE TABLE IF NOT EXISTS ChatMessages (
                MessageId TEXT NOT NULL CONSTRAINT PK_ChatMessages PRIMARY KEY,
                SessionId TEXT NOT NULL,
                Role TEXT NOT NULL,
                Content TEXT NOT NULL,
                Timestamp TEXT NOT NULL,
                CorrelationId TEXT NULL
            );
            """,
            """
            CREATE INDEX IF NOT EXISTS IX_ChatMessages_SessionId ON ChatMessages (SessionId);
            """,
            """
            CREATE INDEX IF NOT EXISTS IX_ChatMessages_Timestamp ON ChatMessages (Timestamp);
            """,
            """
            CREATE TABLE IF NOT EXISTS ProposedActions (
                ActionId TEXT NOT NULL CONSTRAINT PK_ProposedActions PRIMARY KEY,
                MessageId TEXT NOT NULL,
                Tool TEXT NOT NULL,
                Action TEXT NOT NULL,
                ArgumentsJson TEXT NOT NULL,
                Description TEXT NULL,
                Status TEXT NOT NULL,
                ApprovalId TEXT NULL,
                CorrelationId TEXT NULL,
                CanonicalActionHash TEXT NULL
            );
            """,
            """
            CREATE INDEX IF NOT EXISTS IX_ProposedActions_MessageId ON ProposedActions (MessageId);
            """
        ];

        // IF NOT EXISTS makes each statement a no-op on an existing table or index, so reruns are
        // harmless but never add columns to a table that already exists; with no transaction, a
        // failure leaves earlier statements applied and a rerun finishes the rest.
        foreach (var sql in statements)
        {
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
