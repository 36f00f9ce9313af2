/*
 * Provides two one-way WPF binding converters, and both throw from ConvertBack. EnumLabelConverter
 * turns known enum values and int percentages into display labels. AllEqualConverter reports
 * whether every bound value matches the first as case-insensitive text.
 */
using System.Globalization;
using System.Windows.Data;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.App;

public sealed class EnumLabelConverter : IValueConverter
{
    /// <summary>
    /// Matching is on the boxed runtime type, so enum values never hit the int case; an int such as
    /// 85 becomes "85%", an unlisted value falls back to ToString, and null yields an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value switch
        {
            ConversionProfile.KeepOriginal => "Giữ bản gốc (không chuyển đổi)",
            ConversionProfile.Jpeg => "JPEG — mở được ở mọi nơi",
            ConversionProfile.Png => "PNG — không nén mất chi tiết",
            ConversionProfile.Mp4Compatible => "MP4 — tương thích rộng",
            ConversionProfile.Mp4Smaller => "MP4 — dung lượng nhỏ hơn",
            ConversionProfile.Mp3Compatible => "MP3 — phát được mọi nơi",
            ConflictPolicy.Skip => "Bỏ qua, giữ file đã có",
            ConflictPolicy.Replace => "Ghi đè file đã có",
            ConflictPolicy.KeepBoth => "Giữ cả hai (thêm số vào tên mới)",
            ConflictPolicy.Ask => "Hỏi tôi mỗi lần (khuyên dùng)",
            MediaKind.Photo => "Ảnh",
            MediaKind.Video => "Video",
            MediaKind.LivePhoto => "Live Photo",
            MediaKind.Other => "Khác",
            MediaKind.Audio => "Âm thanh",
            MediaKind.Thumbnail => "Ảnh thu nhỏ",
            MediaKind.Screenshot => "Ảnh chụp màn hình",
            MediaSourceKind.UsbLocal => "iPhone (USB)",
            MediaSourceKind.ICloudLocal => "iCloud (đã tải)",
            MediaSourceKind.ICloudPlaceholder => "iCloud (chưa tải)",
            int quality => $"{quality}%",
            _ => value?.ToString() ?? string.Empty
        };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

public sealed class AllEqualConverter : IMultiValueConverter
{
    /// <summary>
    /// Returns a boxed bool, and "Jpeg" with "jpeg" counts as equal under OrdinalIgnoreCase. A null
    /// or empty first value gives false, so two blank values are never treated as a match, and
    /// fewer than two values also gives false.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length < 2) return false;

        var first = values[0]?.ToString();
        if (string.IsNullOrEmpty(first)) return false;

        return values.Skip(1).All(v =>
            string.Equals(first, v?.ToString(), StringComparison.OrdinalIgnoreCase));
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
