using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace NorvaNo.Bootstrap.Core.Environment;

/// <summary>
/// Reads OpenClaw agent auth profiles from the SQLite database at
/// <c>~/.openclaw/agents/main/agent/openclaw-agent.sqlite</c>. Profiles are stored as a JSON blob
/// inside the <c>auth_profile_store</c> table.
/// </summary>
public static class OpenClawAuthProfileStore
{
    public const string DbFileName = "openclaw-agent.sqlite";
    public const string LegacyFileName = "auth-profiles.json";
    public const string StoreKey = "primary";

    internal static string? DbPathOverride { get; set; }

    public static string ResolveDbPath(OpenClawInstallMode mode)
    {
        // A set override wins for every mode, including DockerCompose, so the legacy JSON path
        // follows it too.
        if (DbPathOverride != null)
            return DbPathOverride;

        // DockerCompose uses the fixed container data directory; every other mode uses the user's
        // home directory.
        var openClawDir = mode == OpenClawInstallMode.DockerCompose
            ? "/data/.openclaw"
            : Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
                ".openclaw");

        return Path.Combine(openClawDir, "agents", "main", "agent", DbFileName);
    }

    public static string ResolveLegacyJsonPath(OpenClawInstallMode mode)
    {
        var dbPath = ResolveDbPath(mode);
        // The legacy JSON file sits beside the database, so any override of the database path
        // moves it as well.
        return Path.Combine(Path.GetDirectoryName(dbPath)!, LegacyFileName);
    }

    /// <summary>
    /// Reads the <c>primary</c> store blob from the database and returns it as a mutable
    /// <see cref="JsonObject"/>. Returns null when the database file or row does not exist.
    /// </summary>
    public static JsonObject? ReadStoreDocument(string dbPath)
    {
        // A missing file returns null instead of letting SQLite fail on open in read-only mode.
        if (!File.Exists(dbPath))
            return null;

        using var conn = OpenReadOnly(dbPath);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT store_json FROM auth_profile_store WHERE store_key = $k LIMIT 1;";
        cmd.Parameters.AddWithValue("$k", StoreKey);

        // A NULL column, a non-string value, or a blank string all count as no stored profiles.
        if (cmd.ExecuteScalar() is not string json || string.IsNullOrWhiteSpace(json))
            return null;

        // Valid JSON whose root is not an object, such as an array, also yields null.
        return JsonNode.Parse(json) as JsonObject;
    }

    private static SqliteConnection OpenReadOnly(string dbPath)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Shared,
        };
        var conn = new SqliteConnection(builder.ToString());
        conn.Open();
        return conn;
    }

}
