/*
 * Hooks EF Core's connection events so that SqliteAdminQueries.ApplyPragmas runs on every newly
 * opened connection, on both the sync and the async path, before EF issues commands on it.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace NorvaNo.GatewayServer.Persistence;

/// <summary>Runs SqliteAdminQueries.ApplyPragmas on every connection EF Core opens.</summary>
public sealed class SqlitePragmaInterceptor : DbConnectionInterceptor
{
    public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
    {
        // The cast throws InvalidCastException if the context is given a connection that is not
        // SQLite.
        SqliteAdminQueries.ApplyPragmas((SqliteConnection)connection);
    }

    public override Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
    {
        SqliteAdminQueries.ApplyPragmas((SqliteConnection)connection);
        return Task.CompletedTask;
    }
}
