/*
 * Keeps playlists of audio files on the PC, previews them with a media player and copies a chosen
 * playlist into VLC on a connected iPhone. The workspace is loaded from MusicLibraryStore when the
 * window loads. Every edit goes through ChangeAsync, which applies the change, saves the whole
 * workspace and rebuilds both lists. Sending runs in order: ConnectAsync checks the phone and VLC,
 * the planner prepares the files, the transfer service uploads them, and the results are written
 * back, saved and summarised. The _busy flag and Editor.IsEnabled keep edits and transfers from
 * overlapping. The transfer token is linked to the window's closing token.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SELVEZO.iPhoneTransfer.App.Services;
using SELVEZO.iPhoneTransfer.Conversion;
using SELVEZO.iPhoneTransfer.Device;
using SELVEZO.iPhoneTransfer.Persistence;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;

namespace SELVEZO.iPhoneTransfer.App.Views;

/// <summary>Offline music management: create/edit playlists on the PC and deliver them to VLC.</summary>
public partial class LocalMusicWindow : Window
{
    /// <summary>
    /// The same store instance is handed to the planner, so the planner and this window read and
    /// write through one store.
    /// </summary>
    private readonly MusicLibraryStore _store = new();
    private readonly VlcUploadPlanner _planner;
    private readonly MediaPlayer _player = new();
    /// <summary>
    /// Drives the seek slider every 400 ms while playing. It is started by Play_Click and stopped
    /// only when the window closes.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Cancelled when the window closes. Each transfer token is linked to it, so closing the window
    /// also stops a running transfer.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Non-null only while SendToVlc_Click is running. Cancel_Click cancels it through the
    /// null-conditional call.
    /// </summary>
    private CancellationTokenSource? _transfer;
    /// <summary>
    /// Replaced on every load, including the reload that follows a failed save.
    /// </summary>
    private MusicWorkspace _workspace = new();
    /// <summary>
    /// Set during a transfer or an edit. Both paths return early while it is set, so only one of
    /// them runs at a time.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Path of the file currently opened in _player. Play_Click compares it to decide whether to
    /// reopen the file or resume it.
    /// </summary>
    private string? _playing;

    public LocalMusicWindow()
    {
        InitializeComponent();
        _planner = new VlcUploadPlanner(new AudioPreparationService(new FfmpegLocator()), _store);
        // LoadAsync catches its own exceptions, so this async lambda does not throw into the
        // dispatcher.
        Loaded += async (_, _) => await LoadAsync();
        _player.MediaOpened += (_, _) =>
        {
            if (_player.NaturalDuration.HasTimeSpan)
            {
                // The slider is in seconds and its maximum is never below 1. For example, a 0.4 s
                // file gets a maximum of 1 rather than 0.4.
                Position.Maximum = Math.Max(1, _player.NaturalDuration.TimeSpan.TotalSeconds);
            }
        };
        _player.MediaFailed += (_, e) =>
        {
            Status.Text = "Máy tính không phát thử được bài này (vẫn chép sang iPhone được).";
            FileLog.Write("Local music playback", e.ErrorException);
        };
        _player.MediaEnded += (_, _) =>
        {
            _player.Stop();
            // When the user is dragging the slider (the mouse is captured), the reset is skipped
            // so it does not fight the drag.
            if (!Position.IsMouseCaptureWithin)
            {
                Position.Value = 0;
            }
            Status.Text = "Đã phát xong";
        };
        _timer.Tick += (_, _) =>
        {
            // For the same reason, the timer leaves the slider alone while it is being dragged.
            if (!Position.IsMouseCaptureWithin)
            {
                Position.Value = _player.Position.TotalSeconds;
            }
        };
        // Cancelling first lets a running transfer observe the token. Stopping the timer keeps it
        // from reading the closed player.
        Closed += (_, _) => { _closing.Cancel(); _timer.Stop(); _player.Close(); };
    }

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    private MusicPlaylistEntry? Current => Playlists.SelectedItem as MusicPlaylistEntry;

    private void VlcGuide_Click(object sender, RoutedEventArgs e)
    {
        new VlcGuideWindow { Owner = this }.ShowDialog();
    }

    private void VlcSongs_Click(object sender, RoutedEventArgs e)
    {
        // The song list is not opened while a transfer or an edit holds _busy.
        if (_busy)
        {
            return;
        }

        new VlcSongsWindow { Owner = this }.ShowDialog();
    }

    /// <summary>Stops the current transfer after the file in progress.</summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancellation is cooperative through the token passed to the planner and the upload.
        // Cleanup is left to SendToVlc_Click's finally block.
        _transfer?.Cancel();
        CancelButton.IsEnabled = false;
        // The progress card stays visible until SendToVlc_Click's finally block collapses it.
        TransferText.Text = "Đang dừng sau thao tác hiện tại…";
    }

    /// <summary>
    /// Finds the iPhone, checks that VLC is installed and unlocked, and opens its documents folder.
    /// Returns null when the user has to act first — the reason is shown through the status callback
    /// and, where the user must act, explained in a dialog.
    /// </summary>
    internal static async Task<(IPhoneConnection Connection, VlcMusicTransferService Service)?> ConnectAsync(
        Window owner,
        Action<string> status,
        CancellationToken ct)
    {
        status("Đang tìm iPhone…");
        var connection = await new IPhoneConnectionCheck().CheckAsync(ct);
        if (!connection.Ready)
        {
            status(connection.Message);
            MessageBox.Show(owner, connection.Message, "Chưa kết nối được iPhone", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }

        var service = new VlcMusicTransferService(new AfcclientDocumentsClient(connection.AfcClientPath));

        status($"Đang kiểm tra VLC trên {connection.DeviceName}…");
        // Only Ready yields a connection and service pair. Every other state reports through the
        // callback and returns null.
        var check = await service.CheckAsync(connection.Udid, ct);
        switch (check.State)
        {
            case VlcCheckState.Ready:
                return (connection, service);
            case VlcCheckState.AppMissing:
                status("Trên iPhone chưa có VLC for Mobile.");
                new VlcGuideWindow(needsInstall: true) { Owner = owner }.ShowDialog();
                return null;
            case VlcCheckState.DeviceLocked:
                status("iPhone đang khóa hoặc chưa tin cậy máy tính.");
                MessageBox.Show(owner, "Mở khóa iPhone (và bấm “Tin cậy” nếu được hỏi), rồi thử lại.", "iPhone đang khóa", MessageBoxButton.OK, MessageBoxImage.Information);
                return null;
            case VlcCheckState.DeviceNotFound:
                status("Mất kết nối iPhone. Kiểm tra cáp rồi thử lại.");
                return null;
            default:
                // Any state not matched above is logged with its detail rather than shown to the
                // user.
                FileLog.Write($"VLC check: {check.Detail}");
                status("Không mở được thư mục của VLC trên iPhone. Rút cáp, cắm lại rồi thử lại. (Chi tiết trong log.)");
                return null;
        }
    }

    private async void SendToVlc_Click(object sender, RoutedEventArgs e)
    {
        var playlist = Current;
        // An empty or missing playlist is rejected before the busy check, so this hint appears
        // even during another operation.
        if (playlist == null || playlist.Tracks.Count == 0)
        {
            Status.Text = "Chọn một playlist có bài hát trước.";
            return;
        }

        if (_busy)
        {
            return;
        }

        _busy = true;
        // The editor stays disabled for the whole transfer. The finally block re-enables it on
        // every exit path.
        Editor.IsEnabled = false;
        // Cancelled from the button on the progress card.
        _transfer = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        var ct = _transfer.Token;

        try
        {
            // A null result means the reason has already been shown through the callback or a
            // dialog.
            var session = await ConnectAsync(this, text => Status.Text = text, ct);
            if (session == null)
            {
                return;
            }

            VlcState.Text = $"VLC đã sẵn sàng trên {session.Value.Connection.DeviceName} ✓";

            // The Progress is created on the UI thread, so each report is raised back on that
            // thread and can set Status directly.
            var plan = await _planner.PlanAsync(
                playlist,
                new Progress<string>(text => Status.Text = text),
                ct);

            // Unconvertible files were just overwritten with the "check the file" status.
            RefreshTracks();

            // This early return, like the null-session return, still runs the finally block, which
            // resets _busy and the editor.
            if (plan.Count == 0)
            {
                Status.Text = "Không có bài nào chép được — xem cột Trạng thái.";
                return;
            }

            TransferPanel.Visibility = Visibility.Visible;
            CancelButton.IsEnabled = true;
            TransferProgress.Value = 0;
            TransferText.Text = $"Đang chép vào VLC trên {session.Value.Connection.DeviceName}…";

            var progress = new Progress<VlcUploadProgress>(p =>
            {
                // Shows the share of files finished before the current one. For example, Index 3
                // of Total 10 gives (3 - 1) / 10 = 0.2.
                TransferProgress.Value = (double)(p.Index - 1) / p.Total;
                TransferText.Text = $"Đang chép {p.Index}/{p.Total}: {p.Name}";
            });

            var result = await session.Value.Service.UploadAsync(
                session.Value.Connection.Udid,
                playlist.Name,
                plan.Select(p => new VlcUploadItem(p.LocalPath, p.RemoteName)).ToList(),
                progress,
                ct);

            // The outcome is written back through the plan, then the workspace is saved and the
            // track list is rebuilt to show the updated entries.
            VlcUploadPlanner.ApplyResult(plan, result);
            await _store.SaveAsync(_workspace);
            RefreshTracks();
            ShowResult(result, session.Value.Connection.DeviceName, plan.Count);
        }
        catch (OperationCanceledException)
        {
            // This also catches cancellation raised while connecting or planning, not only during
            // the upload.
            Status.Text = "Đã hủy.";
        }
        catch (Exception ex)
        {
            Status.Text = "Không chép được nhạc. Kiểm tra cáp USB và file gốc còn trên máy. (Chi tiết trong log.)";
            FileLog.Write("Copy music to VLC", ex);
        }
        finally
        {
            TransferPanel.Visibility = Visibility.Collapsed;
            // Disposing and then nulling the field turns a later Cancel_Click into a harmless
            // no-op.
            _transfer?.Dispose();
            _transfer = null;
            _busy = false;
            Editor.IsEnabled = true;
        }
    }

    /// <summary>Explains what happened with an honest line per cause. Detail lines go to the log.</summary>
    private void ShowResult(VlcUploadResult result, string deviceName, int planned)
    {
        // Strips the "/Documents/" prefix for display. For example, "/Documents/Road trip" becomes
        // "Road trip".
        var folder = result.Folder.Replace("/Documents/", "");
        var lines = new List<string>();
        if (result.Copied > 0)
        {
            lines.Add($"Đã chép {result.Copied} bài vào VLC trên {deviceName} (thư mục “{folder}”).");
        }
        if (result.AlreadyOnPhone > 0)
        {
            lines.Add($"{result.AlreadyOnPhone} bài đã có sẵn trong VLC nên được bỏ qua.");
        }
        if (result.Renamed > 0)
        {
            lines.Add($"{result.Renamed} bài trùng tên với bài khác trong VLC nên được thêm số “(2)”… vào tên.");
        }

        if (result.FailedLocalPaths.Count > 0)
        {
            lines.Add($"{result.FailedLocalPaths.Count} bài chưa chép được.");
        }

        if (result.Cancelled)
        {
            lines.Add("Đã hủy: các bài chưa chép xong không để lại file dở trên iPhone.");
        }

        // A non-null StoppedBy means the transfer ended early. Any outcome other than the two
        // listed is described as a lost connection.
        if (result.StoppedBy is { } outcome)
        {
            lines.Add(outcome switch
            {
                DocumentsOutcome.AppNotAvailable => "Dừng lại vì không truy cập được VLC trên iPhone (VLC vừa bị gỡ hoặc đang cập nhật?).",
                DocumentsOutcome.DeviceLocked => "Dừng lại vì iPhone bị khóa. Mở khóa rồi bấm chép lại — bài đã chép sẽ được bỏ qua.",
                _ => "Dừng lại vì mất kết nối iPhone (cáp bị rút?). Cắm lại rồi bấm chép lại — bài đã chép sẽ được bỏ qua.",
            });

            if (!string.IsNullOrWhiteSpace(result.Detail))
            {
                FileLog.Write($"VLC transfer stopped: {result.Detail}");
            }
        }

        // Guarantees the status line is never empty, even if every count is zero.
        if (lines.Count == 0)
        {
            lines.Add($"Không có bài nào được chép ({planned} bài trong danh sách).");
        }

        Status.Text = string.Join(" ", lines);

        // When Copied plus AlreadyOnPhone is 0, only the warning is shown, without the listening
        // instructions.
        if (result.Copied + result.AlreadyOnPhone == 0)
        {
            // Nothing new on the phone, so no point pretending the music is ready.
            MessageBox.Show(this, string.Join("\n", lines), "Chép vào VLC",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show(this,
            string.Join("\n", lines) +
            "\n\nNghe trên iPhone: mở app VLC → tab Âm thanh (Audio); bài mới hiện sau vài giây khi VLC quét xong. " +
            $"Bài cũng nằm trong thư mục “{folder}” của VLC (app Tệp → Trên iPhone → VLC).\n\n" +
            "Lưu ý: nhạc nằm trong app VLC, không nằm trong app Nhạc của iPhone. " +
            "Gỡ VLC sẽ xóa các bài này trên iPhone (file gốc trên máy tính vẫn còn).",
            "Chép vào VLC", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async Task LoadAsync()
    {
        // On a load failure the editor stays disabled. Because ChangeAsync also checks
        // Editor.IsEnabled, no edit can then overwrite the stored data.
        Editor.IsEnabled = false;
        try
        {
            _workspace = await _store.LoadAsync();
            RefreshLists();
        }
        catch (Exception ex)
        {
            Status.Text = "Không đọc được danh sách playlist trên máy. (Chi tiết trong log.)";
            FileLog.Write("Local playlists load", ex);
            return;
        }

        Editor.IsEnabled = true;
    }

    private void RefreshLists()
    {
        var selectedId = _workspace.SelectedPlaylistId;
        // Clearing the source first forces the list to re-read the same collection instance after
        // changes.
        Playlists.ItemsSource = null;
        Playlists.ItemsSource = _workspace.Playlists;
        // Restores the remembered playlist by id, falls back to the first one, and ends up null
        // when there are no playlists.
        Playlists.SelectedItem = _workspace.Playlists.FirstOrDefault(x => selectedId is { } id && x.Id == id)
                                 ?? _workspace.Playlists.FirstOrDefault();
        // A selection change also refreshes the tracks through Playlist_Changed. This explicit
        // call covers the case where the selection did not change.
        RefreshTracks();
    }

    private void RefreshTracks()
    {
        Tracks.ItemsSource = null;
        Tracks.ItemsSource = Current?.Tracks;
        // The hint shows when no playlist is selected or the selected one has no tracks.
        EmptyHint.Visibility = Current?.Tracks is { Count: > 0 } ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Playlist_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire during InitializeComponent, before the Tracks field is
        // assigned.
        if (Tracks == null)
        {
            return;
        }

        // The selection is kept only in memory until the next save.
        _workspace.SelectedPlaylistId = Current?.Id;
        RefreshTracks();
    }

    private async Task ChangeAsync(Action action)
    {
        // Edits are refused while a transfer or another edit runs, or after a failed load has left
        // the editor disabled.
        if (_busy || !Editor.IsEnabled)
        {
            return;
        }

        _busy = true;
        Editor.IsEnabled = false;
        try
        {
            // The change runs on the UI thread before the save, so it may also set Status text and
            // clear inputs.
            action();
            await _store.SaveAsync(_workspace);
            RefreshLists();
        }
        catch (Exception ex)
        {
            Status.Text = "Không lưu được thay đổi. (Chi tiết trong log.)";
            FileLog.Write("Local playlist update", ex);
            try
            {
                // Reloading discards the in-memory change that failed to save. If the reload also
                // fails, it is ignored and the changed workspace stays in memory.
                _workspace = await _store.LoadAsync();
                RefreshLists();
            }
            catch
            {
            }
        }
        finally
        {
            _busy = false;
            Editor.IsEnabled = true;
        }
    }

    private async void Create_Click(object sender, RoutedEventArgs e)
    {
        // Names are trimmed, so an input of only spaces counts as empty.
        var name = PlaylistName.Text.Trim();
        if (name.Length == 0)
        {
            Status.Text = "Nhập tên playlist trước.";
            return;
        }

        await ChangeAsync(() =>
        {
            var playlist = new MusicPlaylistEntry { Name = name };
            _workspace.Playlists.Add(playlist);
            _workspace.SelectedPlaylistId = playlist.Id;
            // Clearing the box inside the action means it happens only when ChangeAsync accepts
            // the edit.
            PlaylistName.Clear();
            Status.Text = "Đã tạo playlist trên PC.";
        });
    }

    private async void DeletePlaylist_Click(object sender, RoutedEventArgs e)
    {
        var playlist = Current;
        if (playlist == null)
        {
            return;
        }

        // Only the playlist entry is removed. Files on disk are left as they are.
        if (MessageBox.Show(this, $"Xóa playlist PC “{playlist.Name}”? Các file gốc được giữ nguyên.", "Xóa playlist", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            return;
        }

        await ChangeAsync(() =>
        {
            _workspace.Playlists.Remove(playlist);
            // Selects the first remaining playlist, or null when none are left.
            _workspace.SelectedPlaylistId = _workspace.Playlists.FirstOrDefault()?.Id;
            Status.Text = "Đã xóa playlist trên PC.";
        });
    }

    private async Task AddFilesAsync(string[] files)
    {
        var playlist = Current;
        if (playlist == null)
        {
            Status.Text = "Hãy tạo hoặc chọn playlist PC.";
            return;
        }

        await ChangeAsync(() =>
        {
            // The count shown comes from LocalPlaylistEditor and can be smaller than the number of
            // files passed in.
            var added = LocalPlaylistEditor.AddFiles(playlist, files);
            Status.Text = $"Đã thêm {added} bài vào playlist PC.";
        });
    }

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Multiselect = true,
            Filter = "Âm thanh|*.mp3;*.m4a;*.m4b;*.wav;*.flac;*.aac;*.aif;*.aiff;*.wma;*.alac;*.ogg;*.opus"
        };
        if (dialog.ShowDialog(this) == true)
        {
            await AddFilesAsync(dialog.FileNames);
        }
    }

    private async void Paste_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can throw, for example when another process holds the clipboard.
            // The catch turns that into a status message.
            if (Clipboard.ContainsFileDropList())
            {
                await AddFilesAsync(Clipboard.GetFileDropList().Cast<string>().ToArray());
            }
        }
        catch (Exception ex)
        {
            Status.Text = "Không đọc được file vừa sao chép. Hãy thử kéo-thả.";
            FileLog.Write("Local music paste", ex);
        }
    }

    /// <summary>Puts the original PC files on the clipboard as a file drop, pasteable in Explorer.</summary>
    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Tracks whose source file no longer exists are silently left out. If nothing is left, the
        // method does nothing.
        var paths = Tracks.SelectedItems.Cast<MusicTrackEntry>().Select(x => x.SourcePath).Where(File.Exists).ToArray();
        if (paths.Length == 0)
        {
            return;
        }

        try
        {
            var drop = new System.Collections.Specialized.StringCollection();
            drop.AddRange(paths);
            Clipboard.SetFileDropList(drop);
            Status.Text = $"Đã sao chép {paths.Length} file — dán được vào File Explorer.";
        }
        catch (Exception ex)
        {
            Status.Text = "Không sao chép được file.";
            FileLog.Write("Local music copy", ex);
        }
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        var playlist = Current;
        if (playlist == null)
        {
            return;
        }

        // The ids are captured before the edit, because RefreshLists rebuilds the grid and loses
        // the selection.
        var ids = Tracks.SelectedItems.Cast<MusicTrackEntry>().Select(x => x.Id).ToArray();
        await ChangeAsync(() =>
        {
            LocalPlaylistEditor.RemoveEntries(playlist, ids);
            Status.Text = "Đã bỏ các bài được chọn khỏi playlist PC. File gốc được giữ nguyên.";
        });
    }

    private void Tracks_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted. Any other drag shows the no-drop effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Tracks_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // Drops that do not carry a string array of paths are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
        {
            await AddFilesAsync(files);
        }
    }

    private void Tracks_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Only an actual row counts, so a double-click between rows or on the header stays inert.
        if (!MainWindow.IsMediaRowHit(Tracks, e.OriginalSource as DependencyObject))
        {
            return;
        }

        Play_Click(sender, e);
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // With no selected track, playback falls back to the first track of the current playlist.
        // The null check below handles an empty playlist.
        if (Tracks.SelectedItem is not MusicTrackEntry track)
        {
            track = Current?.Tracks.FirstOrDefault()!;
        }

        if (track == null)
        {
            return;
        }

        try
        {
            if (!File.Exists(track.SourcePath))
            {
                Status.Text = "Không tìm thấy file gốc trên PC.";
                return;
            }

            // A different file is closed and reopened. The same file resumes from its paused
            // position, and is rewound first if it had reached the end.
            if (_playing != track.SourcePath)
            {
                _player.Close();
                _player.Open(new Uri(track.SourcePath));
                _playing = track.SourcePath;
            }
            else if (_player.NaturalDuration.HasTimeSpan && _player.Position >= _player.NaturalDuration.TimeSpan)
            {
                _player.Position = TimeSpan.Zero;
            }

            _player.Play();
            _timer.Start();
            Status.Text = $"Đang phát: {track.Title}";
        }
        catch (Exception ex)
        {
            Status.Text = "Máy tính không phát thử được bài này.";
            FileLog.Write("Local music play", ex);
        }
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        _player.Pause();
        Status.Text = "Tạm dừng";
    }

    private void Seek_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Seeking happens on mouse release and only once the duration is known, because the slider
        // maximum comes from MediaOpened.
        if (_player.NaturalDuration.HasTimeSpan)
        {
            _player.Position = TimeSpan.FromSeconds(Position.Value);
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts are skipped while a text box has focus, so its own copy, paste and select-all
        // still work.
        if (Keyboard.FocusedElement is TextBox)
        {
            return;
        }

        // The modifier comparison is exact, so for example Ctrl+Shift+C does not match.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C)
        {
            Copy_Click(sender, e);
            e.Handled = true;
        }
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.V)
        {
            Paste_Click(sender, e);
            e.Handled = true;
        }
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.A)
        {
            Tracks.SelectAll();
            e.Handled = true;
        }
        // Delete removes tracks only when focus is inside the track grid.
        if (e.Key == Key.Delete && Tracks.IsKeyboardFocusWithin)
        {
            Remove_Click(sender, e);
            e.Handled = true;
        }
    }
}
