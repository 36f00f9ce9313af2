namespace SELVEZO.iPhoneTransfer.Device;

/// <summary>
/// Reads the Cloud Files attributes that iCloud for Windows sets on its files.
/// </summary>
public sealed class WindowsCloudPlaceholderService : ICloudPlaceholderService
{
    private const FileAttributes RecallOnOpen = (FileAttributes)0x00040000;
    private const FileAttributes Pinned = (FileAttributes)0x00080000;
    private const FileAttributes Unpinned = (FileAttributes)0x00100000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000;

    public CloudPlaceholderState Inspect(string path)
    {
        var attributes = File.GetAttributes(path);
        bool Has(FileAttributes flag) => (attributes & flag) != 0;
        var placeholder = Has(FileAttributes.Offline) || Has(RecallOnOpen) || Has(RecallOnDataAccess);
        var sparse = Has(FileAttributes.SparseFile);
        var flags = new (FileAttributes Flag, string Name)[]
        {
            (FileAttributes.Offline, "offline"), (RecallOnOpen, "recall-on-open"), (RecallOnDataAccess, "recall-on-data-access"),
            (Pinned, "pinned"), (Unpinned, "unpinned"), (FileAttributes.SparseFile, "sparse"),
        }.Where(x => Has(x.Flag)).Select(x => x.Name).ToArray();
        // A sparse file is partly downloaded; a placeholder still has data on iCloud only.
        return new CloudPlaceholderState(placeholder, sparse, sparse && !Has(FileAttributes.Offline), !placeholder && !sparse, placeholder,
            flags.Length == 0 ? "local" : string.Join(", ", flags));
    }

    /// <summary>Reading the whole file makes the sync provider download it.</summary>
    public async Task HydrateAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024, useAsync: true);
        await stream.CopyToAsync(Stream.Null, ct);
    }
}
