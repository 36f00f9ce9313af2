using Microsoft.Data.Sqlite;
using System.Globalization;
using System.IO;

namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Reads a copied MediaLibrary.sqlitedb snapshot. It never opens the device original and never exposes a mutating API.
/// Column names are discovered before querying because iOS/iTunes metadata databases drift across OS releases.
/// </summary>
public sealed class MediaLibrarySqliteReader
{
    /// <summary>
    /// Missing tables or a failing parser give empty lists plus a note rather than an exception. A
    /// missing file, a failed open, a quick_check or schema query error, and cancellation all reach
    /// the caller.
    /// </summary>
    public async Task<(IReadOnlyList<DeviceMusicTrack> Tracks, IReadOnlyList<DeviceMusicPlaylist> Playlists, bool DatabaseHealthy, bool HasTrackSchema, bool HasPlaylistSchema, IReadOnlyList<string> Tables, IReadOnlyList<string> Notes)> ReadAsync(string dbPath, CancellationToken ct)
    {
        if (!File.Exists(dbPath)) throw new FileNotFoundException("Không tìm thấy bản copy MediaLibrary.sqlitedb.", dbPath);

        // Read-only mode keeps every statement run here from writing to the snapshot. With pooling
        // off, no pooled connection keeps the file open after disposal.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Private,
            Pooling = false
        };
        await using var connection = new SqliteConnection(builder.ToString());
        await connection.OpenAsync(ct);

        var notes = new List<string>();
        // An unhealthy result is only recorded; both parsers still run on the same connection.
        var healthy = await QuickCheckAsync(connection, ct);
        if (!healthy) notes.Add("PRAGMA quick_check không trả về 'ok'; snapshot có thể không nhất quán. SELVEZO không sửa database.");

        var schema = await LoadSchemaAsync(connection, ct);
        // Schema keys compare case-insensitively, so a table stored as "ITEM" still satisfies the
        // "item" check below.
        var tableNames = schema.Values.Select(x => x.Name).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        var trackSupported = schema.ContainsKey("item");
        IReadOnlyList<DeviceMusicTrack> tracks = Array.Empty<DeviceMusicTrack>();
        if (trackSupported)
        {
            // The when filter lets cancellation escape. Any other error leaves tracks as the empty
            // array, because the assignment never happens, and marks the track schema unsupported.
            try { tracks = await ReadTracksAsync(connection, schema, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { notes.Add("Track parser: " + ex.Message); trackSupported = false; }
        }
        else notes.Add("Không thấy bảng 'item'. Schema Music của iOS này chưa được parser nhận dạng.");

        var playlistSupported = schema.ContainsKey("container") && schema.ContainsKey("container_item");
        IReadOnlyList<DeviceMusicPlaylist> playlists = Array.Empty<DeviceMusicPlaylist>();
        if (playlistSupported)
        {
            try { playlists = await ReadPlaylistsAsync(connection, schema, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { notes.Add("Playlist parser: " + ex.Message); playlistSupported = false; }
        }
        else notes.Add("Không thấy cặp bảng container/container_item; playlist được đánh dấu chưa hỗ trợ thay vì suy đoán.");

        return (tracks, playlists, healthy, trackSupported, playlistSupported, tableNames, notes);
    }

    /// <summary>
    /// quick_check yields the single row "ok" when it finds no problems. A null scalar or any other
    /// text counts as unhealthy.
    /// </summary>
    private static async Task<bool> QuickCheckAsync(SqliteConnection connection, CancellationToken ct)
    {
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA quick_check;";
        var value = await cmd.ExecuteScalarAsync(ct);
        return string.Equals(value?.ToString(), "ok", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// All table names are collected and the first reader is disposed before any table_info command
    /// is issued.
    /// </summary>
    private static async Task<Dictionary<string, TableInfo>> LoadSchemaAsync(SqliteConnection connection, CancellationToken ct)
    {
        var result = new Dictionary<string, TableInfo>(StringComparer.OrdinalIgnoreCase);
        var tables = new List<string>();
        await using (var cmd = connection.CreateCommand())
        {
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name;";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) tables.Add(reader.GetString(0));
        }
        foreach (var table in tables)
        {
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(" + QuoteIdentifier(table) + ");";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) columns.Add(reader.GetString(1));
            // Because keys ignore case, two tables whose names differ only in case leave just the
            // later one in the map.
            result[table] = new TableInfo(table, columns);
        }
        return result;
    }

    private static async Task<IReadOnlyList<DeviceMusicTrack>> ReadTracksAsync(SqliteConnection connection, Dictionary<string, TableInfo> schema, CancellationToken ct)
    {
        var item = schema["item"];
        var joins = new List<string>();
        // A LEFT JOIN is added only when the lookup table exists, item has the foreign-key column,
        // and the lookup table has the key. Otherwise null is returned and callers emit NULL. LEFT
        // JOIN keeps items that have no match.
        string? Join(string tableName, string itemFk, string lookupKey, string alias)
        {
            if (!schema.TryGetValue(tableName, out var t) || !item.Columns.Contains(itemFk) || !t.Columns.Contains(lookupKey)) return null;
            joins.Add($"LEFT JOIN {QuoteIdentifier(t.Name)} {alias} ON {alias}.{QuoteIdentifier(lookupKey)} = i.{QuoteIdentifier(itemFk)}");
            return alias;
        }

        // For example, if genre_map exists but item lacks genre_id, genreAlias is null and
        // selvezo_genre becomes NULL.
        var extraAlias = Join("item_extra", "item_pid", "item_pid", "e");
        var artistAlias = Join("item_artist", "item_artist_pid", "item_artist_pid", "ar");
        var albumAlias = Join("album", "album_pid", "album_pid", "al");
        var albumArtistAlias = Join("album_artist", "album_artist_pid", "album_artist_pid", "aa");
        var genreAlias = Join("genre_map", "genre_id", "id", "gm");
        var baseAlias = Join("base_location", "base_location_id", "base_location_id", "bl");

        string Col(string alias, string name) => alias + "." + QuoteIdentifier(name);

        // The id column is mandatory; this throw is caught in ReadAsync and turned into a
        // track-parser note.
        string itemId = Pick(item, "item_pid", "pid", "id") is string x && item.Columns.Contains(x) ? Col("i", x) : throw new InvalidDataException("Bảng item không có item_pid/pid/id.");
        string ItemCol(params string[] names)
        {
            var hit = Pick(item, names);
            return hit == null ? "NULL" : Col("i", hit);
        }
        string ExtraCol(params string[] names) => extraAlias == null ? "NULL" : AliasedColumn(extraAlias, schema["item_extra"], names);
        string AssocCol(string? alias, string table, params string[] names) => alias == null || !schema.TryGetValue(table, out var t) ? "NULL" : AliasedColumn(alias, t, names);
        // Prefers the item table when any candidate is there, otherwise item_extra. For example,
        // if item has no duration column but item_extra has duration_ms, the query reads
        // e."duration_ms".
        string TrkCol(params string[] names)
        {
            if (names.Any(item.Columns.Contains)) return ItemCol(names);
            return ExtraCol(names);
        }

        // Every output uses a fixed selvezo_ alias and missing sources become NULL, so the name
        // lookups in the loop below always find an ordinal whatever the schema.
        var sql = $@"SELECT {itemId} AS selvezo_id,
{(item.Columns.Contains("title") ? ItemCol("title") : ExtraCol("title", "name"))} AS selvezo_title,
{(item.Columns.Contains("artist") ? ItemCol("artist") : AssocCol(artistAlias, "item_artist", "item_artist", "artist", "name"))} AS selvezo_artist,
{(item.Columns.Contains("album") ? ItemCol("album") : AssocCol(albumAlias, "album", "album", "name", "title"))} AS selvezo_album,
{(item.Columns.Contains("album_artist") ? ItemCol("album_artist") : AssocCol(albumArtistAlias, "album_artist", "album_artist", "name"))} AS selvezo_album_artist,
{(item.Columns.Contains("genre") ? ItemCol("genre") : AssocCol(genreAlias, "genre_map", "genre", "name", "genre_name"))} AS selvezo_genre,
{TrkCol("total_time_ms", "duration_ms", "duration", "total_time")} AS selvezo_duration,
{TrkCol("file_size", "size", "bytes")} AS selvezo_size,
{(item.Columns.Contains("extension") || item.Columns.Contains("file_extension") ? ItemCol("extension", "file_extension") : ExtraCol("extension", "file_extension"))} AS selvezo_extension,
{ItemCol("track_number", "track")} AS selvezo_track,
{TrkCol("year", "release_year")} AS selvezo_year,
{(item.Columns.Contains("location") || item.Columns.Contains("relative_path") || item.Columns.Contains("path") ? ItemCol("location", "relative_path", "path") : ExtraCol("location", "relative_path", "path"))} AS selvezo_location,
{(baseAlias == null ? "NULL" : AliasedColumn(baseAlias, schema["base_location"], "path", "location", "base_path"))} AS selvezo_base_path
FROM {QuoteIdentifier(item.Name)} i
{string.Join(Environment.NewLine, joins)};";

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        var tracks = new List<DeviceMusicTrack>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // This checks cancellation per row in addition to the token passed to ReadAsync.
            ct.ThrowIfCancellationRequested();
            var id = ScalarString(reader, "selvezo_id");
            var location = ScalarString(reader, "selvezo_location");
            var basePath = ScalarString(reader, "selvezo_base_path");
            // For example, base "Music/" and location "/F01/a.m4a" combine to "Music/F01/a.m4a".
            var fullLocation = CombineDevicePath(basePath, location);
            var title = ScalarString(reader, "selvezo_title");
            // An empty title falls back to the file name of location, so "F01/ABCD.mp3" gives
            // "ABCD"; with no location a placeholder is used.
            if (string.IsNullOrWhiteSpace(title)) title = string.IsNullOrWhiteSpace(location) ? "Không tên" : Path.GetFileNameWithoutExtension(location);
            var extension = ScalarString(reader, "selvezo_extension");
            // The extension is derived from location when the column is empty, so "a.m4a" gives
            // "m4a", which becomes "M4A" when the track is built.
            if (string.IsNullOrWhiteSpace(extension)) extension = Path.GetExtension(location).TrimStart('.');
            double durationMs = ScalarDouble(reader, "selvezo_duration");
            // The value is treated as milliseconds whichever column supplied it, so 215000 becomes
            // 3:35. Zero, negative, NULL or unconvertible values give TimeSpan.Zero.
            var duration = durationMs <= 0 ? TimeSpan.Zero : TimeSpan.FromMilliseconds(durationMs);
            tracks.Add(new DeviceMusicTrack(id, title, ScalarString(reader, "selvezo_artist"), ScalarString(reader, "selvezo_album"), ScalarString(reader, "selvezo_album_artist"), ScalarString(reader, "selvezo_genre"), duration, ScalarInt64(reader, "selvezo_size"), extension.ToUpperInvariant(), ScalarNullableInt(reader, "selvezo_track"), ScalarNullableInt(reader, "selvezo_year"), fullLocation, false));
        }
        // The joins can produce several rows for one item, and grouping keeps the first row read
        // per id, compared case-insensitively. Rows whose id was NULL all share the empty id and
        // collapse to one.
        return tracks
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .ToArray();
    }

    private static async Task<IReadOnlyList<DeviceMusicPlaylist>> ReadPlaylistsAsync(SqliteConnection connection, Dictionary<string, TableInfo> schema, CancellationToken ct)
    {
        var container = schema["container"];
        var containerItem = schema["container_item"];
        // Each required column is the first candidate present, and any one missing throws to
        // ReadAsync's catch. The position column is optional.
        var containerId = Pick(container, "container_pid", "pid", "id") ?? throw new InvalidDataException("Schema playlist thiếu container id/name hoặc container_item mapping.");
        var name = Pick(container, "name", "title", "container_name") ?? throw new InvalidDataException("Schema playlist thiếu container id/name hoặc container_item mapping.");
        var itemContainer = Pick(containerItem, "container_pid", "container_id", "pid") ?? throw new InvalidDataException("Schema playlist thiếu container id/name hoặc container_item mapping.");
        var itemPid = Pick(containerItem, "item_pid", "track_pid", "item_id") ?? throw new InvalidDataException("Schema playlist thiếu container id/name hoặc container_item mapping.");
        var positionColumn = Pick(containerItem, "position", "item_order", "order_index", "sort_order");

        // The LEFT JOIN keeps playlists with no items as a row with a NULL item_id. Ordering by
        // position within each name returns items in playlist order when a position column exists.
        var sql = $@"SELECT c.{QuoteIdentifier(containerId)} AS playlist_id, c.{QuoteIdentifier(name)} AS playlist_name, ci.{QuoteIdentifier(itemPid)} AS item_id
FROM {QuoteIdentifier(container.Name)} c
LEFT JOIN {QuoteIdentifier(containerItem.Name)} ci ON ci.{QuoteIdentifier(itemContainer)} = c.{QuoteIdentifier(containerId)}
ORDER BY c.{QuoteIdentifier(name)} COLLATE NOCASE{(positionColumn == null ? "" : ", ci." + QuoteIdentifier(positionColumn))};";

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        var buckets = new Dictionary<string, (string Name, List<string> Items)>(StringComparer.OrdinalIgnoreCase);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var id = ScalarString(reader, "playlist_id");
            if (string.IsNullOrWhiteSpace(id)) continue;
            var playlistName = ScalarString(reader, "playlist_name"); if (string.IsNullOrWhiteSpace(playlistName)) playlistName = "Playlist";
            // The tuple is a copy, but its List is shared, so items added here persist once it is
            // stored back. The name from the first row seen for an id is kept.
            if (!buckets.TryGetValue(id, out var bucket)) bucket = (playlistName, new List<string>());
            var itemId = ScalarString(reader, "item_id");
            if (!string.IsNullOrWhiteSpace(itemId)) bucket.Items.Add(itemId);
            buckets[id] = bucket;
        }
        // Distinct keeps the first occurrence, so a track listed twice stays at its earliest
        // position.
        return buckets.Select(x => new DeviceMusicPlaylist(x.Key, x.Value.Name, x.Value.Items.Distinct(StringComparer.OrdinalIgnoreCase).ToArray())).ToArray();
    }

    /// <summary>
    /// Columns is the case-insensitive set built in LoadSchemaAsync.
    /// </summary>
    private sealed record TableInfo(string Name, HashSet<string> Columns);

    /// <summary>
    /// Returns the candidate's own spelling rather than the stored casing, which still resolves
    /// because SQLite matches column names case-insensitively.
    /// </summary>
    private static string? Pick(TableInfo table, params string[] candidates) => candidates.FirstOrDefault(table.Columns.Contains);

    private static string AliasedColumn(string alias, TableInfo table, params string[] candidates)
    {
        var hit = candidates.FirstOrDefault(table.Columns.Contains);
        return hit == null ? "NULL" : alias + "." + QuoteIdentifier(hit);
    }

    /// <summary>
    /// Embedded double quotes are doubled, so my"tab becomes "my""tab".
    /// </summary>
    private static string QuoteIdentifier(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// NULL maps to the empty string, and other values format with the invariant culture, so the
    /// integer 123 gives "123".
    /// </summary>
    private static string ScalarString(SqliteDataReader reader, string name)
    {
        var idx = reader.GetOrdinal(name);
        if (reader.IsDBNull(idx)) return string.Empty;
        return Convert.ToString(reader.GetValue(idx), CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private static long ScalarInt64(SqliteDataReader reader, string name)
    {
        var idx = reader.GetOrdinal(name);
        if (reader.IsDBNull(idx)) return 0;
        // Values that cannot be converted, such as text "abc", give 0, the same as NULL.
        try { return Convert.ToInt64(reader.GetValue(idx), CultureInfo.InvariantCulture); } catch { return 0; }
    }

    private static double ScalarDouble(SqliteDataReader reader, string name)
    {
        var idx = reader.GetOrdinal(name);
        if (reader.IsDBNull(idx)) return 0;
        try { return Convert.ToDouble(reader.GetValue(idx), CultureInfo.InvariantCulture); } catch { return 0; }
    }

    private static int? ScalarNullableInt(SqliteDataReader reader, string name)
    {
        var idx = reader.GetOrdinal(name);
        if (reader.IsDBNull(idx)) return null;
        // Non-numeric text or values outside the int range give null, while 2005 stays 2005.
        try { return Convert.ToInt32(reader.GetValue(idx), CultureInfo.InvariantCulture); } catch { return null; }
    }

    /// <summary>
    /// When either part is blank, the other is returned unchanged. Otherwise separators at the join
    /// are trimmed and replaced by exactly one forward slash.
    /// </summary>
    private static string? CombineDevicePath(string? basePath, string? location)
    {
        if (string.IsNullOrWhiteSpace(basePath)) return location;
        if (string.IsNullOrWhiteSpace(location)) return basePath;
        return basePath.TrimEnd(new[] { '/', '\\' }) + "/" + location.TrimStart('/', '\\');
    }
}
