/*
 * Holds the user's import, conversion and conflict preferences, each with a default. Clone returns
 * a shallow copy, and CopyFrom overwrites this instance in place from another, so callers holding
 * a reference see the new values.
 */
namespace SELVEZO.iPhoneTransfer.Core;

public sealed class AppSettings
{
    /// <summary>
    /// Both destination paths start as the current user's Pictures folder.
    /// </summary>
    public string DefaultDestination { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    public string LastDestination { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
    public bool RememberLastDestination { get; set; } = true;
    public bool SkipPreviouslyImported { get; set; } = true;
    public ConversionProfile PhotoProfile { get; set; } = ConversionProfile.Jpeg;
    public int JpegQuality { get; set; } = 95;
    public bool PreserveMetadata { get; set; } = true;
    public ConversionProfile VideoProfile { get; set; } = ConversionProfile.Mp4Compatible;
    public ConversionProfile AudioProfile { get; set; } = ConversionProfile.Mp3Compatible;
    public bool PreferHardwareEncoding { get; set; } = true;
    public ConflictPolicy ConflictPolicy { get; set; } = ConflictPolicy.Ask;
    public bool OpenDestinationAfterImport { get; set; }
    public bool PreserveGpsMetadata { get; set; }
    public bool WirelessRiskAcknowledged { get; set; }
    public string ExportMode { get; set; } = "converted";
    public int SettingsVersion { get; set; }

    /// <summary>
    /// The copy is shallow, but every property here is a string, enum, bool or int, so editing the
    /// copy leaves the original unchanged.
    /// </summary>
    public AppSettings Clone() => (AppSettings)MemberwiseClone();

    public void CopyFrom(AppSettings other)
    {
        // Reflection means any public read-write property added later is copied without changing
        // this method.
        foreach (var p in typeof(AppSettings).GetProperties())
        {
            // A null other makes GetValue throw, since instance properties need a target.
            if (p.CanRead && p.CanWrite) p.SetValue(this, p.GetValue(other));
        }
    }
}
