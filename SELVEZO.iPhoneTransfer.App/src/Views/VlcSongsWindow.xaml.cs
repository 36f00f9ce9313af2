/*
 * Lists the songs on the connected phone that VlcCompatibility.PlaysDirectly accepts, once the
 * window has loaded. It connects through LocalMusicWindow.ConnectAsync, passing this window and a
 * callback that writes to the status text, then asks the returned service for the songs by the
 * connection's Udid and turns the outcome into a status message. Closing the window cancels the
 * shared token, which ends any pending work.
 */
using System.Windows;
using SELVEZO.iPhoneTransfer.App.Services;
using SELVEZO.iPhoneTransfer.Device;

namespace SELVEZO.iPhoneTransfer.App.Views;

/// <summary>The songs that VLC for Mobile on the iPhone holds and can play.</summary>
public partial class VlcSongsWindow : Window
{
    /// <summary>
    /// Cancelled on Closed; each awaited call in LoadAsync gets its token.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    public VlcSongsWindow()
    {
        InitializeComponent();
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => _closing.Cancel();
    }

    private async Task LoadAsync()
    {
        try
        {
            var session = await LocalMusicWindow.ConnectAsync(this, text => Status.Text = text, _closing.Token);
            // A null session returns early, leaving whatever status ConnectAsync wrote.
            if (session is not { } s) return;
            var list = await s.Service.ListSongsAsync(s.Connection.Udid!, _closing.Token);
            // Only names that VlcCompatibility.PlaysDirectly accepts are shown and counted.
            var songs = list.Songs.Where(x => VlcCompatibility.PlaysDirectly(x.Name)).ToArray();
            Songs.ItemsSource = songs;
            Status.Text = list.Outcome switch
            {
                DocumentsOutcome.Ok => songs.Length == 0 ? $"VLC trên {s.Connection.DeviceName} chưa có bài hát nào." : $"{songs.Length:N0} bài trong VLC trên {s.Connection.DeviceName}.",
                DocumentsOutcome.AppNotAvailable => "Không truy cập được VLC trên iPhone (VLC vừa bị gỡ hoặc đang cập nhật?).",
                DocumentsOutcome.DeviceLocked => "iPhone đang khóa. Mở khóa rồi mở lại cửa sổ này.",
                DocumentsOutcome.DeviceNotFound => "Mất kết nối iPhone. Kiểm tra cáp rồi mở lại cửa sổ này.",
                _ => "Không đọc được danh sách bài trong VLC. (Chi tiết trong log.)",
            };
            // For any outcome other than Ok, the service's Detail is logged while the user sees a
            // short message.
            if (list.Outcome != DocumentsOutcome.Ok) FileLog.Write("VLC songs: " + list.Detail);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Cancellation after closing is swallowed above; any other error is logged and shown
            // as a general message.
            FileLog.Write("VLC songs", ex);
            Status.Text = "Không đọc được danh sách bài trong VLC. (Chi tiết trong log.)";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
