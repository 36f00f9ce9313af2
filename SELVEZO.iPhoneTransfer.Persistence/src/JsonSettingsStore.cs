/*
 * Loads and saves AppSettings as indented JSON in one file, either the shared settings path or a
 * path passed in. A missing or unparsable file yields default settings, and an unparsable file is
 * first copied aside. Saves write a temporary file, then move it over the target while holding a
 * process-wide lock.
 */
using System.Text.Json;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.Persistence;

public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    /// <summary>
    /// Static, so saves from every instance in the process run one at a time, even when they target
    /// different files.
    /// </summary>
    private static readonly SemaphoreSlim SaveGate = new(1, 1);

    private readonly string _settingsFile;

    public JsonSettingsStore() : this(StoragePaths.SettingsFile) { }

    public JsonSettingsStore(string settingsFile) => _settingsFile = settingsFile;

    public async Task<AppSettings> LoadAsync(CancellationToken ct = default)
    {
        StoragePaths.Ensure();
        if (!File.Exists(_settingsFile))
        {
            return new AppSettings();
        }

        try
        {
            await using var stream = File.OpenRead(_settingsFile);
            // A file holding the JSON literal null deserializes to null and also falls back to
            // defaults.
            return await JsonSerializer.DeserializeAsync<AppSettings>(stream, Options, ct) ?? new AppSettings();
        }
        catch (JsonException)
        {
            // Corrupt file — set aside and recover with defaults.
            try { File.Copy(_settingsFile, _settingsFile + ".corrupt", overwrite: true); } catch { }
            return new AppSettings();
        }
    }

    public async Task SaveAsync(AppSettings settings, CancellationToken ct = default)
    {
        StoragePaths.Ensure();
        // Ensure creates only the shared folders, so a custom settings path needs its own
        // directory created here.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsFile)!);

        await SaveGate.WaitAsync(ct);
        try
        {
            var temp = _settingsFile + ".tmp";
            await using (var stream = File.Create(temp))
            {
                await JsonSerializer.SerializeAsync(stream, settings, Options, ct);
                await stream.FlushAsync(ct);
            }
            // The temp file replaces the target only after it is fully written, so a failed write
            // leaves the old settings in place.
            File.Move(temp, _settingsFile, overwrite: true);
        }
        finally
        {
            SaveGate.Release();
        }
    }
}
