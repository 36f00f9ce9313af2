/*
 * Keeps a log of imported media in a SQLite table in the per-user history database. Every public
 * method first runs InitializeAsync, which creates the table and its DeviceId/MediaStableId index
 * if they are absent. Each method then opens its own short-lived connection for one command.
 * Timestamps are stored as round-trip text and parsed back on read, and a null hash is stored as
 * SQL NULL.
 */
using Microsoft.Data.Sqlite;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Persistence;

/// <summary>
/// SQLite-backed import history. Uses parameterized commands only.
/// SQL injection: all user values go through bound parameters.
/// </summary>
public sealed class SqliteImportHistoryRepository : IImportHistoryRepository
{
    /// <summary>
    /// Rebuilt from StoragePaths on each access, so no connection or path is cached between calls.
    /// </summary>
    private string ConnectionString => "Data Source=" + StoragePaths.HistoryDb;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        StoragePaths.Ensure();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        // IF NOT EXISTS makes repeat calls harmless, so callers can run this before every
        // operation; both statements go in one command.
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS Imports (\n" +
                          "  Id INTEGER PRIMARY KEY AUTOINCREMENT,\n" +
                          "  DeviceId TEXT NOT NULL,\n" +
                          "  MediaStableId TEXT NOT NULL,\n" +
                          "  OriginalName TEXT NOT NULL,\n" +
                          "  CaptureTime TEXT NOT NULL,\n" +
                          "  FileSize INTEGER NOT NULL,\n" +
                          "  DestinationPath TEXT NOT NULL,\n" +
                          "  ExportFormat TEXT NOT NULL,\n" +
                          "  ExportedAt TEXT NOT NULL,\n" +
                          "  OptionalHash TEXT NULL\n);\n" +
                          "CREATE INDEX IF NOT EXISTS IX_Imports_DeviceStable ON Imports(DeviceId, MediaStableId);";
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public Task<IReadOnlyList<ImportRecord>> GetForDeviceAsync(string deviceId, CancellationToken ct = default)
        => QueryAsync(deviceId, ct);

    public Task<IReadOnlyList<ImportRecord>> GetAllAsync(CancellationToken ct = default)
        => QueryAsync(null, ct);

    private async Task<IReadOnlyList<ImportRecord>> QueryAsync(string? deviceId, CancellationToken ct)
    {
        // Runs schema setup on its own connection before the query, so a fresh database returns an
        // empty list instead of failing on a missing table.
        await InitializeAsync(ct);
        var results = new List<ImportRecord>();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        // A null deviceId leaves off the filter and returns every row; no ORDER BY is given, so
        // row order is left to SQLite.
        cmd.CommandText = "SELECT DeviceId,MediaStableId,OriginalName,FileSize,CaptureTime,DestinationPath,ExportFormat,ExportedAt,OptionalHash FROM Imports" +
                          (deviceId is null ? "" : " WHERE DeviceId=$id");
        if (deviceId is not null) cmd.Parameters.AddWithValue("$id", deviceId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Reads by ordinal, so these indexes must follow the SELECT column order, where
            // FileSize sits at 3 before CaptureTime at 4.
            results.Add(new ImportRecord(
                reader.GetString(0), reader.GetString(1), reader.GetString(2),
                reader.GetInt64(3),
                DateTimeOffset.Parse(reader.GetString(4)),
                reader.GetString(5), reader.GetString(6),
                DateTimeOffset.Parse(reader.GetString(7)),
                reader.IsDBNull(8) ? null : reader.GetString(8)));
        }
        return results;
    }

    public async Task AddAsync(ImportRecord record, CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "INSERT INTO Imports(DeviceId,MediaStableId,OriginalName,FileSize,CaptureTime,DestinationPath,ExportFormat,ExportedAt,OptionalHash) " +
                          "VALUES($d,$s,$n,$z,$c,$p,$f,$e,$h)";
        cmd.Parameters.AddWithValue("$d", record.DeviceId);
        cmd.Parameters.AddWithValue("$s", record.MediaStableId);
        cmd.Parameters.AddWithValue("$n", record.OriginalName);
        cmd.Parameters.AddWithValue("$z", record.FileSize);
        // The O format keeps the offset and fractional seconds, so DateTimeOffset.Parse in
        // QueryAsync restores the same instant.
        cmd.Parameters.AddWithValue("$c", record.CaptureTime.ToString("O"));
        cmd.Parameters.AddWithValue("$p", record.DestinationPath);
        cmd.Parameters.AddWithValue("$f", record.ExportFormat);
        cmd.Parameters.AddWithValue("$e", record.ExportedAt.ToString("O"));
        // The cast lets ?? pick DBNull.Value, which the provider writes as SQL NULL, matching the
        // IsDBNull check on read.
        cmd.Parameters.AddWithValue("$h", (object?)record.OptionalHash ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public async Task ClearAsync(CancellationToken ct = default)
    {
        await InitializeAsync(ct);
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(ct);
        await using var cmd = connection.CreateCommand();
        // Removes all rows for every device but keeps the table and its index.
        cmd.CommandText = "DELETE FROM Imports";
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
