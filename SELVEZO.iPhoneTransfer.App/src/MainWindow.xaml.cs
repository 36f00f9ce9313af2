/*
 * Connects the main window's buttons, keys and settings controls to MainViewModel, the wireless
 * transfer server and the inbox service, and shows what they report. The constructor fills the
 * settings combo boxes and subscribes to the upload events. Those events arrive on other threads,
 * so Log and ShowUploadProgress post their updates through the Dispatcher. On Loaded, settings are
 * loaded before the settings panel gets its DataContext and before _settingsReady turns on; after
 * that the inbox text is drawn and the device list is refreshed. Imports and pastes ask about
 * iCloud items first, and the view model's ImportFinished event can open the destination folder.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SELVEZO.iPhoneTransfer.App.Services;
using SELVEZO.iPhoneTransfer.App.ViewModels;
using SELVEZO.iPhoneTransfer.App.Views;
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Device;

namespace SELVEZO.iPhoneTransfer.App;

/// <summary>
/// The main window: the view model does the work; this class asks the user and shows the wireless
/// session and the Wireless Inbox, whose events come on other threads.
/// </summary>
public partial class MainWindow : Window
{
    private const string Caption = "SELVEZO Transfer for iPhone";
    private readonly MainViewModel _vm;
    private readonly WirelessTransferServer _wireless;
    private readonly WirelessInboxService _inbox;
    private readonly IIPhoneMusicLibraryService _music;
    private readonly IMusicPlaybackCache _playback;
    /// <summary>
    /// Stays false until settings have loaded, so Setting_Changed ignores any change events fired
    /// while the controls are first set up and cannot save default values over the stored settings.
    /// </summary>
    private bool _settingsReady;

    public MainWindow(MainViewModel vm, WirelessTransferServer wireless, WirelessInboxService inbox,
        IIPhoneMusicLibraryService music, IMusicPlaybackCache playback)
    {
        InitializeComponent();
        _vm = vm;
        _wireless = wireless;
        _inbox = inbox;
        _music = music;
        _playback = playback;
        DataContext = vm;
        // Fixed choice lists for the profile combo boxes; JPEG quality offers steps from 100 down
        // to 60.
        PhotoProfile.ItemsSource = new[] { ConversionProfile.Jpeg, ConversionProfile.Png, ConversionProfile.KeepOriginal };
        VideoProfile.ItemsSource = new[] { ConversionProfile.Mp4Compatible, ConversionProfile.Mp4Smaller, ConversionProfile.KeepOriginal };
        AudioProfile.ItemsSource = new[] { ConversionProfile.Mp3Compatible, ConversionProfile.KeepOriginal };
        // The enum is qualified as Core.ConflictPolicy because, inside this class, the simple name
        // resolves to the combo box named ConflictPolicy.
        ConflictPolicy.ItemsSource = new[] { Core.ConflictPolicy.Ask, Core.ConflictPolicy.KeepBoth, Core.ConflictPolicy.Skip, Core.ConflictPolicy.Replace };
        JpegQuality.ItemsSource = new[] { 100, 95, 90, 85, 80, 70, 60 };

        // The view model raises ImportFinished once every job of one import has ended; the folder
        // opens only if OpenDestinationAfterImport is set at that moment.
        _vm.ImportFinished += (_, folder) =>
        {
            if (_vm.Settings.OpenDestinationAfterImport) OpenFolder(folder);
        };
        // These handlers may run off the UI thread; Log posts to the Dispatcher. A skipped result,
        // meaning the file was already there, gets a note after the output name.
        _wireless.UploadCompleted += (_, e) => Log($"Đã nhận {e.OriginalName} → {Path.GetFileName(e.Result.OutputPath)}{(e.Result.Skipped ? " (đã có, bỏ qua)" : "")}");
        _wireless.UploadFailed += (_, e) => Log($"Lỗi {e.FileName}: {e.Error}");
        _inbox.UploadCompleted += (_, e) => Log($"Inbox: {e.OriginalName} → {Path.GetFileName(e.Result.OutputPath)}{(e.Result.Skipped ? " (đã có, bỏ qua)" : "")}");
        _inbox.UploadFailed += (_, e) => Log($"Inbox lỗi {e.FileName}: {e.Error}");
        // Both sources share one progress line, so the latest report from either one overwrites
        // it.
        _wireless.UploadProgress += ShowUploadProgress;
        _inbox.UploadProgress += ShowUploadProgress;
        // The order matters: settings must load before the panel is bound and before saving is
        // allowed, and the device refresh runs last.
        Loaded += async (_, _) =>
        {
            await _vm.LoadSettingsAsync();
            SettingsPanel.DataContext = _vm.Settings;
            _settingsReady = true;
            ShowInbox();
            await _vm.RefreshDevicesAsync();
        };
    }

    /// <summary>True when source lies inside an item container of list, not between rows or on a header.</summary>
    public static bool IsMediaRowHit(ItemsControl list, DependencyObject? source)
        => source is not null && ItemsControl.ContainerFromElement(list, source) is not null;

    /// <summary>
    /// Copies the selection into an array, so a later change in the list's selection does not alter
    /// what was handed to an import or copy.
    /// </summary>
    private IReadOnlyList<MediaItem> Selected => MediaList.SelectedItems.Cast<MediaItem>().ToArray();

    private async void RefreshDevices_Click(object sender, RoutedEventArgs e) => await _vm.RefreshDevicesAsync();
    private async void Scan_Click(object sender, RoutedEventArgs e) => await _vm.ScanAsync(false);
    private async void DeepScan_Click(object sender, RoutedEventArgs e) => await _vm.ScanAsync(true);

    /// <summary>
    /// Shared handler for the settings controls; once loading is done, each change saves the whole
    /// settings object.
    /// </summary>
    private async void Setting_Changed(object sender, RoutedEventArgs e)
    {
        if (!_settingsReady) return;
        await _vm.SaveSettingsAsync();
    }

    private async void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled dialog returns null, and then nothing changes.
        if (PickFolder("Chọn thư mục lưu ảnh và video") is { } folder) await _vm.SetDestinationAsync(folder);
    }

    private string? PickFolder(string title)
    {
        // The dialog opens at the current destination; ShowDialog returns true only when a folder
        // was picked.
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title, InitialDirectory = _vm.Destination };
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    /// <summary>Items still on iCloud are downloaded only when the user agrees.</summary>
    private CloudHydrationDecision AskAboutICloud(IReadOnlyList<MediaItem> items)
    {
        // With no placeholders, or a source that cannot count them (which gives 0), no question is
        // asked and the import goes on as if downloading were allowed.
        var count = _vm.CountCloudPlaceholders(items);
        if (count == 0) return CloudHydrationDecision.DownloadAndContinue;
        // Yes downloads, No skips those items, and Cancel or closing the box falls to the default
        // branch, so nothing is exported.
        return MessageBox.Show(this,
            $"{count:N0} mục vẫn nằm trên iCloud, chưa tải về máy.\n\nCó: tải từ iCloud rồi xuất.\nKhông: bỏ qua các mục này.\nHủy: không xuất gì.",
            Caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch
        {
            MessageBoxResult.Yes => CloudHydrationDecision.DownloadAndContinue,
            MessageBoxResult.No => CloudHydrationDecision.SkipCloud,
            _ => CloudHydrationDecision.Cancel,
        };
    }

    private async void Import_Click(object sender, RoutedEventArgs e)
    {
        var items = Selected;
        // With nothing selected, only the status text changes.
        if (items.Count == 0) { _vm.Status = "Chọn ảnh hoặc video cần xuất trước."; return; }
        // The iCloud question is asked before any job is queued.
        await _vm.ImportAsync(items, AskAboutICloud(items));
    }

    private void Copy_Click(object sender, RoutedEventArgs e) => _vm.Copy(Selected);

    private async void Paste_Click(object sender, RoutedEventArgs e)
    {
        // The folder is picked first, then the question about the copied items; PasteAsync queues
        // nothing if the clipboard is empty.
        if (PickFolder("Dán các mục đã sao chép vào thư mục") is { } folder) await _vm.PasteAsync(folder, AskAboutICloud(_vm.CopiedItems));
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl on its own counts, so Ctrl+Shift+C is ignored, and a focused TextBox keeps its
        // own copy and paste.
        if (Keyboard.Modifiers != ModifierKeys.Control || Keyboard.FocusedElement is TextBox) return;
        if (e.Key == Key.C) { Copy_Click(sender, e); e.Handled = true; }
        // Handled is set so the key goes no further; the folder dialog runs before Paste_Click's
        // first await, and the import continues after this handler returns.
        if (e.Key == Key.V) { Paste_Click(sender, e); e.Handled = true; }
    }

    private void Pause_Click(object sender, RoutedEventArgs e) => _vm.Pause();
    private void Resume_Click(object sender, RoutedEventArgs e) => _vm.Resume();
    private void CancelAll_Click(object sender, RoutedEventArgs e) => _vm.CancelAll();

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Each selected job is cancelled by its Id through the view model.
        foreach (var job in JobList.SelectedItems.Cast<TransferJob>().ToArray()) _vm.Cancel(job);
    }

    private async void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        // After clearing, SkipPreviouslyImported no longer filters out earlier imports.
        if (MessageBox.Show(this, "Xóa lịch sử xuất? Các mục đã xuất sẽ được xuất lại ở lần sau.", Caption, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            await _vm.ClearHistoryAsync();
    }

    /// <summary>
    /// The music window is modeless and owned by this window; the About window is modal.
    /// </summary>
    private void Music_Click(object sender, RoutedEventArgs e) => new MusicWindow(_music, _playback) { Owner = this }.Show();
    private void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Built when a session or inbox watch starts, from the destination at that moment and
    /// Settings.Clone().
    /// </summary>
    private WirelessSessionOptions Options() => new(_vm.Destination, _vm.Settings.Clone());

    private async void WirelessStart_Click(object sender, RoutedEventArgs e)
    {
        // The warning about the unencrypted local network shows until it is accepted once; the
        // acceptance is saved to settings.
        if (!_vm.Settings.WirelessRiskAcknowledged)
        {
            // Shown once: the session is plain HTTP inside the local network.
            if (MessageBox.Show(this, "Truyền qua Wi-Fi dùng mạng nội bộ và KHÔNG mã hóa. Chỉ bật trên mạng bạn tin cậy (Wi-Fi nhà, không dùng Wi-Fi công cộng).\n\nTiếp tục?",
                    Caption, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            _vm.Settings.WirelessRiskAcknowledged = true;
            await _vm.SaveSettingsAsync();
        }
        try
        {
            // StartAsync must finish before the session URLs are read; on failure the error is
            // logged and its message replaces the URL text.
            await _wireless.StartAsync(Options());
            WirelessUrls.Text = $"Mở trên iPhone: {_wireless.SessionUrl}\nPhím tắt: {_wireless.ShortcutUploadUrl}\nPhím tắt (bỏ qua file đã có): {_wireless.ShortcutNewOnlyUrl}\nHướng dẫn: {_wireless.ShortcutGuideUrl}";
        }
        catch (Exception ex)
        {
            FileLog.Write("Wireless start", ex);
            WirelessUrls.Text = ex.Message;
        }
    }

    private async void WirelessStop_Click(object sender, RoutedEventArgs e)
    {
        await _wireless.StopAsync();
        WirelessUrls.Text = "Đã dừng phiên Wi-Fi.";
    }

    /// <summary>
    /// OpenUrl does nothing when the URL is null.
    /// </summary>
    private void WirelessPreview_Click(object sender, RoutedEventArgs e) => OpenUrl(_wireless.LocalPreviewUrl);
    private void WirelessGuide_Click(object sender, RoutedEventArgs e) => OpenUrl(_wireless.LocalShortcutGuideUrl);

    private async void ShareOn_Click(object sender, RoutedEventArgs e) => await ShareAsync(() => _inbox.EnableShareAsync());
    private async void ShareOff_Click(object sender, RoutedEventArgs e) => await ShareAsync(() => _inbox.DisableShareAsync());

    /// <summary>
    /// Enabling or disabling the share may throw; the error is logged and shown in the log list,
    /// and the inbox text is redrawn either way.
    /// </summary>
    private async Task ShareAsync(Func<Task> change)
    {
        try { await change(); }
        catch (Exception ex) { FileLog.Write("Wireless Inbox share", ex); Log(ex.Message); }
        ShowInbox();
    }

    private void InboxStart_Click(object sender, RoutedEventArgs e)
    {
        // Watching uses the options built at this moment.
        _inbox.StartWatching(Options());
        ShowInbox();
    }

    private void InboxStop_Click(object sender, RoutedEventArgs e)
    {
        _inbox.StopWatching();
        ShowInbox();
    }

    private void InboxOpen_Click(object sender, RoutedEventArgs e) => _inbox.OpenInbox();

    /// <summary>
    /// Three lines: the inbox folder, the share state with its addresses and Windows account, and
    /// whether new files are being watched and imported.
    /// </summary>
    private void ShowInbox() => InboxInfo.Text =
        $"Thư mục: {_inbox.InboxPath}\n" +
        (_inbox.IsShareActive ? $"Đang chia sẻ: {string.Join("  ", _inbox.ShareUris)} (tài khoản {_inbox.WindowsUser})\n" : "Chưa chia sẻ trong mạng.\n") +
        (_inbox.IsWatching ? "Đang theo dõi và nhập file mới." : "Chưa theo dõi.");

    /// <summary>Server and inbox events come on other threads.</summary>
    private void Log(string line) => Dispatcher.BeginInvoke(() => WirelessLog.Items.Insert(0, $"{DateTime.Now:HH:mm:ss}  {line}"));

    /// <summary>
    /// Runs on the sender's thread and posts the text update. Progress is a fraction, so 0.42 shows
    /// as 42%.
    /// </summary>
    private void ShowUploadProgress(object? sender, WirelessUploadProgressEventArgs e)
        => Dispatcher.BeginInvoke(() => UploadProgressText.Text = $"Đang nhận {e.FileName}: {e.Progress:P0}");

    private static void OpenUrl(string? url)
    {
        // UseShellExecute hands the URL to the system, which opens it in the default browser.
        if (url is not null) Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private static void OpenFolder(string folder)
    {
        // The path is quoted so that a folder with spaces reaches Explorer as one argument;
        // failures are only logged.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true }); }
        catch (Exception ex) { FileLog.Write("Open destination", ex); }
    }
}
