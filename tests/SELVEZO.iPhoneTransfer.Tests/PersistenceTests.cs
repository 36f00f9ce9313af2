/*
 * Checks the persistence layer. The JSON settings store falls back to defaults when its file is
 * missing or unreadable, and keeps unreadable text in a .corrupt file. The SQLite import history
 * stores records and filters them by device. The temp purge deletes only old files directly inside
 * the temp folder.
 */
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Persistence;

namespace SELVEZO.iPhoneTransfer.Tests;

public class PersistenceTests
{
    [Fact]
    public async Task JsonSettingsStoreRoundTripsAndRecoversFromMissingOrCorruptFiles()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "settings.json");
        var store = new JsonSettingsStore(file);
        // A missing file gives the default quality of 95.
        Assert.Equal(95, (await store.LoadAsync()).JpegQuality);

        await store.SaveAsync(new AppSettings { JpegQuality = 60, VideoProfile = ConversionProfile.Mp4Smaller });
        var loaded = await store.LoadAsync();
        Assert.Equal(60, loaded.JpegQuality);
        Assert.Equal(ConversionProfile.Mp4Smaller, loaded.VideoProfile);

        await File.WriteAllTextAsync(file, "{ not json");
        // Corrupt JSON also gives defaults, and the original text is kept beside the file as
        // settings.json.corrupt.
        Assert.Equal(95, (await store.LoadAsync()).JpegQuality);
        Assert.Equal("{ not json", await File.ReadAllTextAsync(file + ".corrupt"));
    }

    [Fact]
    public async Task SqliteImportHistoryRepositoryAddsQueriesAndClears()
    {
        // No path is passed, so records from earlier tests may be present. ClearAsync first gives
        // a known empty start.
        var repo = new SqliteImportHistoryRepository();
        await repo.ClearAsync();
        var time = new DateTimeOffset(2024, 1, 2, 3, 4, 5, TimeSpan.FromHours(7));
        await repo.AddAsync(new ImportRecord("dev-a", "s1", "IMG_1.HEIC", 10, time, "/out/IMG_1.jpg", "Jpeg", time, "hash"));
        // This record has no hash argument, so it reads back as null.
        await repo.AddAsync(new ImportRecord("dev-b", "s2", "IMG_2.HEIC", 20, time, "/out/IMG_2.jpg", "Jpeg", time));

        var forA = Assert.Single(await repo.GetForDeviceAsync("dev-a"));
        Assert.Equal(new ImportRecord("dev-a", "s1", "IMG_1.HEIC", 10, time, "/out/IMG_1.jpg", "Jpeg", time, "hash"), forA);
        Assert.Null(Assert.Single(await repo.GetForDeviceAsync("dev-b")).OptionalHash);
        // The device id lookup is case-sensitive: "DEV-A" finds nothing.
        Assert.Empty(await repo.GetForDeviceAsync("DEV-A"));
        Assert.Equal(2, (await repo.GetAllAsync()).Count);

        await repo.ClearAsync();
        Assert.Empty(await repo.GetAllAsync());
    }

    [Fact]
    public void PurgeStaleTempRemovesOnlyOldTopLevelFiles()
    {
        StoragePaths.Ensure();
        var old = Path.Combine(StoragePaths.Temp, "old.tmp");
        var fresh = Path.Combine(StoragePaths.Temp, "fresh.tmp");
        var nested = Path.Combine(StoragePaths.Temp, "sub", "old.tmp");
        Directory.CreateDirectory(Path.GetDirectoryName(nested)!);
        foreach (var f in new[] { old, fresh, nested }) File.WriteAllText(f, "x");
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-2));
        // Two days old against a one-day limit makes both files stale.
        File.SetLastWriteTimeUtc(nested, DateTime.UtcNow.AddDays(-2));

        StoragePaths.PurgeStaleTemp(TimeSpan.FromDays(1));

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
        // The nested stale file survives because the purge does not go into subfolders.
        Assert.True(File.Exists(nested));
    }
}
