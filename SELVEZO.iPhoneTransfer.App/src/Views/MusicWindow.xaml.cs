/*
 * Shows an iPhone's music library through an injected read-only library service. It lets the user
 * filter, search and sort the tracks, previews them on the computer with a WPF MediaPlayer, and
 * backs the library up to a folder. A device read fills _deviceSnapshot, and the playlist choice,
 * search text and sort order are applied to that snapshot to build _visibleTracks, which drives
 * the list, the navigation buttons and previous/next. Playing first stages the track to a local
 * file through the playback cache and then opens that file, while player events and a timer keep
 * the seek bar and time labels in step. Reading, playback and backup each own a
 * CancellationTokenSource, so starting one cancels the earlier one of that kind, and closing the
 * window cancels all three.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SELVEZO.iPhoneTransfer.Device;

namespace SELVEZO.iPhoneTransfer.App.Views
{
    public partial class MusicWindow : Window
    {
        private readonly IIPhoneMusicLibraryService _deviceMusic;
        private readonly IMusicPlaybackCache _playbackCache;
        private readonly MediaPlayer _player = new();
        private readonly DispatcherTimer _positionTimer;
        /// <summary>
        /// Latest library read; it is null before the first read finishes and after a read fails,
        /// which empties the list and makes PlayTrackAsync return at once.
        /// </summary>
        private DeviceMusicLibrarySnapshot? _deviceSnapshot;
        /// <summary>
        /// Replaced at the start of every read after the previous source is cancelled, so the
        /// earlier read's progress callback stops writing to the info text.
        /// </summary>
        private CancellationTokenSource? _deviceReadCts;
        /// <summary>
        /// Belongs to the newest PlayTrackAsync call; older calls compare their own source against
        /// it to learn whether they still own the status text and _pendingTrack.
        /// </summary>
        private CancellationTokenSource? _playbackCts;
        private CancellationTokenSource? _backupCts;
        private DeviceMusicTrack? _currentTrack;
        /// <summary>
        /// Track being staged from the device but not yet opened; a repeated request for it is
        /// dropped, and previous/next step from it while staging runs.
        /// </summary>
        private DeviceMusicTrack? _pendingTrack;
        /// <summary>
        /// The filtered and sorted tracks exactly as the list shows them; previous/next and the
        /// Play fallback pick from this array.
        /// </summary>
        private DeviceMusicTrack[] _visibleTracks = Array.Empty<DeviceMusicTrack>();
        /// <summary>
        /// Set only at the end of the constructor, so RefreshDeviceTrackView ignores selection and
        /// text events raised while InitializeComponent is still building the controls.
        /// </summary>
        private bool _uiReady;
        private bool _isPlaying;
        /// <summary>
        /// True once MediaOpened has fired for the current file; seeking and the timer wait for it,
        /// and PlayTrackAsync resets it before opening a new file.
        /// </summary>
        private bool _mediaOpened;

        public MusicWindow(IIPhoneMusicLibraryService deviceMusic,
            IMusicPlaybackCache playbackCache)
        {
            InitializeComponent();
            _deviceMusic = deviceMusic;
            _playbackCache = playbackCache;
            _player.Volume = 0.8;
            _player.MediaOpened += Player_MediaOpened;
            _player.MediaEnded += Player_MediaEnded;
            _player.MediaFailed += Player_MediaFailed;
            // The timer runs on this window's Dispatcher, so Tick runs on the UI thread and can
            // set controls directly; the position refreshes every 400 ms.
            _positionTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(400),
                DispatcherPriority.Background, PositionTimer_Tick, Dispatcher);
            // The first read runs on Loaded with force false, so ReadAsync is used rather than
            // RefreshAsync.
            Loaded += async (_, _) => await RefreshDeviceMusicAsync(false);
            Closed += (_, _) => CleanupPlayer();
            _uiReady = true;
            // No snapshot exists yet, so this clears the list and disables navigation until the
            // read completes.
            RefreshDeviceTrackView();
        }

        /// <summary>
        /// ShowDialog blocks until the local window closes; the Owner setting keeps that window
        /// above this one.
        /// </summary>
        private void LocalMusic_Click(object sender, RoutedEventArgs e)
        {
            // Pause the iPhone preview while browsing the local folder.
            if (_isPlaying) PauseCurrent();
            new LocalMusicWindow { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Pauses without rewinding, so a later Play resumes at the same position; MediaEnded and
        /// MediaFailed set the same button glyph.
        /// </summary>
        private void PauseCurrent()
        {
            _player.Pause();
            _isPlaying = false;
            PlayPauseButton.Content = "\uE768";
            PlaybackStatusText.Text = "Tạm dừng";
        }

        private async void RefreshDeviceMusic_Click(object sender, RoutedEventArgs e)
        {
            await RefreshDeviceMusicAsync(true);
        }

        /// <summary>
        /// force picks RefreshAsync over ReadAsync. The button stays disabled until the finally
        /// block, whatever the outcome. A cancelled read keeps the previous snapshot and list. Any
        /// other failure clears the snapshot, disables backup and shows the full exception in the
        /// diagnostics box.
        /// </summary>
        private async Task RefreshDeviceMusicAsync(bool force)
        {
            try
            {
                _deviceReadCts?.Cancel();
                _deviceReadCts?.Dispose();
                _deviceReadCts = new CancellationTokenSource();
                RefreshDeviceMusicButton.IsEnabled = false;
                MissingBanner.Visibility = Visibility.Collapsed;
                DeviceMusicStatus.Text = force
                    ? "Đang đọc lại nhạc trên iPhone…"
                    : "Đang mở thư viện nhạc trên iPhone…";
                DeviceMusicInfo.Text = force
                    ? "Đang kiểm tra playlist và file âm thanh…"
                    : "Đang nạp thư viện…";
                DeviceMusicDiagnostics.Text = "";
                // The token is captured so the callback checks this read's token even after
                // _deviceReadCts has been replaced by a newer read.
                var token = _deviceReadCts.Token;
                // Progress created on the UI thread posts its callbacks back to that thread, so
                // the text can be set without marshalling.
                var progress = new Progress<string>(text =>
                {
                    if (!token.IsCancellationRequested) DeviceMusicInfo.Text = text;
                });
                _deviceSnapshot = force
                    ? await _deviceMusic.RefreshAsync(token, progress)
                    : await _deviceMusic.ReadAsync(token, progress);
                // ShowLibraryState runs first because it may show the missing-file banner, which
                // was collapsed at the start of the read.
                ShowLibraryState(_deviceSnapshot);
                BackupButton.IsEnabled = _deviceSnapshot.Tracks.Count > 0;
                DeviceMusicDiagnostics.Text = _deviceSnapshot.BuildDiagnostics();
                RefreshDevicePlaylists();
                // Rebuilds the view even when setting SelectedIndex to 0 above raised no selection
                // change.
                RefreshDeviceTrackView();
            }
            catch (OperationCanceledException)
            {
                DeviceMusicStatus.Text = "Đã hủy đọc Music.";
            }
            catch (Exception ex)
            {
                Services.FileLog.Write("Read-only iPhone Music failed", ex);
                _deviceSnapshot = null;
                BackupButton.IsEnabled = false;
                DeviceMusicStatus.Text = "Không đọc được nhạc trên iPhone";
                DeviceMusicInfo.Text = "Rút và cắm lại cáp, mở khóa iPhone rồi bấm Đọc lại. (Chi tiết ở phần Thông tin kỹ thuật.)";
                DeviceMusicDiagnostics.Text = ex.ToString();
                DevicePlaylistList.ItemsSource = Array.Empty<DevicePlaylistFilter>();
                SetVisibleTracks(Array.Empty<DeviceMusicTrack>());
            }
            finally
            {
                RefreshDeviceMusicButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The first entry has null TrackIds, which RefreshDeviceTrackView treats as no filter.
        /// Each playlist gets a case-insensitive set of its track ids, so an id "A1" in a playlist
        /// matches a track whose id is "a1".
        /// </summary>
        private void RefreshDevicePlaylists()
        {
            if (_deviceSnapshot is null) return;
            var filters = new List<DevicePlaylistFilter>
            {
                new("", $"Tất cả nhạc ({_deviceSnapshot.Tracks.Count:N0})", null)
            };
            filters.AddRange(_deviceSnapshot.Playlists.Select(p => new DevicePlaylistFilter(
                p.Id,
                $"{p.Name} ({p.TrackIds.Count:N0})",
                new HashSet<string>(p.TrackIds, StringComparer.OrdinalIgnoreCase))));
            DevicePlaylistList.ItemsSource = filters;
            DevicePlaylistList.SelectedIndex = 0;
        }

        private void DevicePlaylistList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshDeviceTrackView();
        }

        private void DeviceMusicSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshDeviceTrackView();
        }

        private void DeviceMusicSort_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshDeviceTrackView();
        }

        /// <summary>
        /// Builds the view in a fixed order: playlist filter, then search, then sort, then one
        /// array. Without a snapshot it shows an empty list.
        /// </summary>
        private void RefreshDeviceTrackView()
        {
            if (!_uiReady) return;
            if (_deviceSnapshot is null)
            {
                SetVisibleTracks(Array.Empty<DeviceMusicTrack>());
                return;
            }
            IEnumerable<DeviceMusicTrack> tracks = _deviceSnapshot.Tracks;
            if (DevicePlaylistList.SelectedItem is DevicePlaylistFilter filter && filter.TrackIds is not null)
            {
                tracks = tracks.Where(x => filter.TrackIds.Contains(x.Id));
            }
            var search = DeviceMusicSearchBox?.Text?.Trim();
            // The search is trimmed, and whitespace-only text applies no filter. Otherwise a track
            // matches when the text appears, ignoring case, in its title, artist, album or genre,
            // so "love" matches the title "Lovesong".
            if (!string.IsNullOrWhiteSpace(search))
            {
                tracks = tracks.Where(x =>
                    x.Title.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    x.Artist.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    x.Album.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    x.Genre.Contains(search, StringComparison.OrdinalIgnoreCase));
            }
            // The sort key comes from the Tag of the selected ComboBoxItem, and no selection or an
            // unknown tag sorts by title. A missing TrackNumber counts as int.MaxValue, so track
            // numbers 2, none and 1 come out as 1, 2, none, with the title breaking ties.
            tracks = (DeviceMusicSort?.SelectedItem as ComboBoxItem)?.Tag?.ToString() switch
            {
                "artist" => tracks.OrderBy(x => x.Artist, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase),
                "album" => tracks.OrderBy(x => x.Album, StringComparer.CurrentCultureIgnoreCase).ThenBy(x => x.TrackNumber ?? int.MaxValue).ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase),
                "track" => tracks.OrderBy(x => x.TrackNumber ?? int.MaxValue).ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase),
                _ => tracks.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase)
            };
            // The query is materialized once here, so later indexing into _visibleTracks does not
            // run the filters again.
            SetVisibleTracks(tracks.ToArray());
        }

        /// <summary>
        /// The only place the list is replaced; it keeps _visibleTracks, the ItemsSource, the count
        /// text and the buttons consistent with each other.
        /// </summary>
        private void SetVisibleTracks(DeviceMusicTrack[] tracks)
        {
            _visibleTracks = tracks;
            DeviceTrackList.ItemsSource = tracks;
            DeviceTrackCount.Text = $"{tracks.Length:N0} bài";
            UpdateNavigationButtons();
        }

        private async void DeviceTrackList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Plays only when MainWindow.IsMediaRowHit accepts the clicked element and a track is
            // selected.
            if (MainWindow.IsMediaRowHit(DeviceTrackList, e.OriginalSource as DependencyObject) &&
                DeviceTrackList.SelectedItem is DeviceMusicTrack track)
            {
                await PlayTrackAsync(track);
            }
        }

        /// <summary>
        /// Staging goes through the playback cache, and the player only ever opens the resulting
        /// local file. A request for another track cancels any staging in progress.
        /// </summary>
        private async Task PlayTrackAsync(DeviceMusicTrack track)
        {
            if (_deviceSnapshot is null) return;
            if (!track.HasReadableSource)
            {
                PlaybackStatusText.Text = "Bài này không có file nhạc trên iPhone nên không phát được.";
                return;
            }
            // A second request for the track already being staged is ignored instead of restarting
            // the copy.
            if (_pendingTrack?.Id == track.Id) return;

            // The source is created before the try so the catch and finally blocks can compare it
            // with _playbackCts; if a newer call has replaced it, this call leaves the status text
            // and _pendingTrack alone.
            var cts = new CancellationTokenSource();
            var token = cts.Token;
            try
            {
                _playbackCts?.Cancel();
                _playbackCts?.Dispose();
                _playbackCts = cts;
                _pendingTrack = track;
                PlaybackStatusText.Text = "Đang đọc bài từ iPhone…";
                PlayPauseButton.IsEnabled = false;
                var progress = new Progress<double>(p =>
                {
                    if (!token.IsCancellationRequested)
                        PlaybackStatusText.Text = p >= 1 ? "Đang mở…" : "Đang đọc từ iPhone…";
                });
                var localPath = await _playbackCache.PrepareAsync(_deviceSnapshot, track, progress, token);
                // A call superseded after PrepareAsync returned stops here, so it never opens its
                // file over the newer track.
                token.ThrowIfCancellationRequested();

                _currentTrack = track;
                // _mediaOpened is reset before Open so the timer and seek wait for this file's
                // MediaOpened; Stop and Close release the previous file first.
                _mediaOpened = false;
                _player.Stop();
                _player.Close();
                _player.Open(new Uri(localPath, UriKind.Absolute));
                _player.Play();
                _isPlaying = true;
                NowPlayingText.Text = BuildNowPlaying(track);
                PlaybackStatusText.Text = "Đang phát trên máy tính";
                PlayPauseButton.Content = "\uE769";
                PlayPauseButton.IsEnabled = true;
                SeekSlider.IsEnabled = true;
                _positionTimer.Start();
                UpdateNavigationButtons();
            }
            catch (OperationCanceledException)
            {
                if (cts == _playbackCts) PlaybackStatusText.Text = "Đã hủy chuẩn bị phát.";
            }
            catch (Exception ex)
            {
                Services.FileLog.Write("Music playback preparation failed", ex);
                if (cts == _playbackCts)
                {
                    PlaybackStatusText.Text = FriendlyPlaybackError(ex.Message);
                    // After a failure, Play stays enabled only if an earlier track is still loaded
                    // in the player.
                    PlayPauseButton.IsEnabled = _currentTrack is not null;
                }
            }
            finally
            {
                if (cts == _playbackCts) _pendingTrack = null;
            }
        }

        /// <summary>
        /// With nothing loaded, this plays the selected track, or else the first visible track with
        /// a readable source; a selected track without a source is reported by PlayTrackAsync.
        /// Otherwise it toggles pause and resume.
        /// </summary>
        private async void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            if (_currentTrack is null)
            {
                var first = DeviceTrackList.SelectedItem as DeviceMusicTrack ?? _visibleTracks.FirstOrDefault(x => x.HasReadableSource);
                if (first is not null) await PlayTrackAsync(first);
                return;
            }
            if (_isPlaying) PauseCurrent();
            else
            {
                // Resumes from the current Position, which PauseCurrent left unchanged.
                _player.Play();
                _isPlaying = true;
                PlayPauseButton.Content = "\uE769";
                PlaybackStatusText.Text = "Đang phát trên máy tính";
            }
        }


        private async void Previous_Click(object sender, RoutedEventArgs e) => await PlayAdjacentAsync(-1);
        private async void Next_Click(object sender, RoutedEventArgs e) => await PlayAdjacentAsync(1);

        private async Task PlayAdjacentAsync(int direction)
        {
            if (_visibleTracks.Length == 0) return;
            // Using the pending track first means repeated Next presses during staging keep moving
            // forward from the track being staged.
            var reference = _pendingTrack ?? _currentTrack;
            var currentIndex = DeviceMusicQueue.FindAdjacentPlayable(_visibleTracks, reference?.Id, direction);
            // A negative index means there is no playable track to move to.
            if (currentIndex < 0) return;
            DeviceTrackList.SelectedItem = _visibleTracks[currentIndex];
            DeviceTrackList.ScrollIntoView(_visibleTracks[currentIndex]);
            await PlayTrackAsync(_visibleTracks[currentIndex]);
        }

        /// <summary>
        /// Seeks only on mouse release, so dragging the thumb does not seek continuously. The value
        /// is clamped to the file's duration.
        /// </summary>
        private void SeekSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_mediaOpened || !_player.NaturalDuration.HasTimeSpan) return;
            var target = Math.Clamp(SeekSlider.Value, 0, _player.NaturalDuration.TimeSpan.TotalSeconds);
            _player.Position = TimeSpan.FromSeconds(target);
            UpdateTimeLabels();
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Clamped to 0–1, the volume range the player uses.
            _player.Volume = Math.Clamp(e.NewValue, 0, 1);
        }

        private void Player_MediaOpened(object? sender, EventArgs e)
        {
            _mediaOpened = true;
            if (_player.NaturalDuration.HasTimeSpan)
            {
                // The maximum is at least 1 so a zero-length duration still gives the slider a
                // range.
                SeekSlider.Maximum = Math.Max(1, _player.NaturalDuration.TimeSpan.TotalSeconds);
                DurationText.Text = FormatTime(_player.NaturalDuration.TimeSpan);
            }
            UpdateTimeLabels();
        }

        /// <summary>
        /// Stop rewinds to the start, and the slider is reset unless the user is holding it.
        /// _currentTrack stays set, so Play restarts the same track. Playback does not advance to
        /// the next track.
        /// </summary>
        private void Player_MediaEnded(object? sender, EventArgs e)
        {
            _player.Stop();
            if (!SeekSlider.IsMouseCaptureWithin) SeekSlider.Value = 0;
            UpdateTimeLabels();
            _isPlaying = false;
            PlayPauseButton.Content = "\uE768";
            PlaybackStatusText.Text = "Đã phát xong";
        }

        /// <summary>
        /// _currentTrack is kept after a failure, so Play can try the same file again.
        /// </summary>
        private void Player_MediaFailed(object? sender, ExceptionEventArgs e)
        {
            _isPlaying = false;
            PlayPauseButton.Content = "\uE768";
            PlaybackStatusText.Text = "Máy tính không phát được bài này (định dạng lạ hoặc bài có bản quyền Apple Music).";
            Services.FileLog.Write("WPF MediaPlayer failed", e.ErrorException);
        }

        private void PositionTimer_Tick(object? sender, EventArgs e)
        {
            if (!_mediaOpened) return;
            // The slider is left alone while the user holds the thumb, so the timer does not pull
            // it away mid-drag.
            if (!SeekSlider.IsMouseCaptureWithin)
                SeekSlider.Value = _player.Position.TotalSeconds;
            UpdateTimeLabels();
        }

        private void UpdateTimeLabels()
        {
            CurrentTimeText.Text = FormatTime(_player.Position);
            if (_player.NaturalDuration.HasTimeSpan)
                DurationText.Text = FormatTime(_player.NaturalDuration.TimeSpan);
        }

        /// <summary>
        /// Previous and Next need at least one visible playable track. Play is also enabled when a
        /// track is loaded, even if the current filter shows nothing.
        /// </summary>
        private void UpdateNavigationButtons()
        {
            var playableCount = _visibleTracks.Count(x => x.HasReadableSource);
            PreviousButton.IsEnabled = playableCount > 0;
            NextButton.IsEnabled = playableCount > 0;
            PlayPauseButton.IsEnabled = _currentTrack is not null || playableCount > 0;
        }

        private void CopyMusicDiagnostics_Click(object sender, RoutedEventArgs e)
        {
            // Rebuilds the report from the snapshot when one exists; after a failed read, it
            // copies the exception text shown in the box instead.
            var text = _deviceSnapshot?.BuildDiagnostics() ?? DeviceMusicDiagnostics.Text;
            if (!string.IsNullOrWhiteSpace(text)) Clipboard.SetText(text);
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is left to a focused TextBox, so typing in the search box still works. Marking
            // the event handled stops Space from also activating a focused button.
            if (e.Key != Key.Space || Keyboard.FocusedElement is TextBox) return;
            e.Handled = true;
            PlayPause_Click(sender, e);
        }

        /// <summary>
        /// For title "Song" with an empty artist this gives "Song"; with artist "X" it gives "Song
        /// — X".
        /// </summary>
        private static string BuildNowPlaying(DeviceMusicTrack track) =>
            string.IsNullOrWhiteSpace(track.Artist) ? track.Title : $"{track.Title} — {track.Artist}";

        /// <summary>
        /// The exception message is checked in order and the first match wins, so a message
        /// containing both markers maps to the first one.
        /// </summary>
        private static string FriendlyPlaybackError(string message)
        {
            if (message.Contains("MUSIC_SOURCE_UNREADABLE", StringComparison.OrdinalIgnoreCase))
                return "Bài này không có file nhạc trên iPhone.";
            if (message.Contains("MUSIC_CACHE_COPY_FAILED", StringComparison.OrdinalIgnoreCase))
                return "Không đọc được bài hát từ iPhone. Kiểm tra cáp và mở khóa iPhone.";
            if (message.Contains("disconnect", StringComparison.OrdinalIgnoreCase))
                return "iPhone bị ngắt kết nối khi đang đọc bài. Kiểm tra cáp và mở khóa iPhone.";
            return "Không phát được bài này trên máy tính. (Chi tiết trong log.)";
        }

        // Reads the music back out of the phone, so NOTHING on the iPhone is
        // changed — this is the safe way to take the playlists with you.
        private async void Backup_Click(object sender, RoutedEventArgs e)
        {
            // The snapshot is copied into a local, so a library read that finishes during the
            // backup does not change what is written.
            var snapshot = _deviceSnapshot;
            if (snapshot is null || snapshot.Tracks.Count == 0) return;

            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "Chọn nơi lưu bản sao nhạc từ iPhone",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
            };
            if (dialog.ShowDialog(this) != true) return;

            // Characters not allowed in file names are replaced by underscores, so a device name
            // "A/B" becomes "A_B".
            var safeName = string.Concat(snapshot.Device.Name.Select(ch =>
                Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
            // The time uses dots because a colon cannot appear in a folder name.
            var folder = Path.Combine(dialog.FolderName, $"Nhạc iPhone {safeName} {DateTime.Now:yyyy-MM-dd HH.mm}");
            // Only tracks with a readable source are copied, but the CSV lists still cover every
            // track in the snapshot.
            var withFiles = snapshot.Tracks.Where(x => x.HasReadableSource).ToArray();

            _backupCts?.Cancel();
            var cts = _backupCts = new CancellationTokenSource();
            BackupButton.IsEnabled = false;
            var copied = 0;
            var failed = 0;
            try
            {
                Directory.CreateDirectory(folder);

                // The lists go out FIRST (and as CSV, so Excel opens them): music
                // that was synced by an old iTunes keeps its name and playlist but
                // has lost its file, so this is what lets the user find their songs.
                await Services.MusicBackup.WriteCsvAsync(
                    Path.Combine(folder, Services.MusicBackup.LibraryFile),
                    Services.MusicBackup.BuildLibraryCsv(snapshot));
                await Services.MusicBackup.WriteCsvAsync(
                    Path.Combine(folder, Services.MusicBackup.PlaylistFile),
                    Services.MusicBackup.BuildPlaylistCsv(snapshot));

                foreach (var track in withFiles)
                {
                    cts.Token.ThrowIfCancellationRequested();
                    // The counter is copied + failed + 1, so after 3 copied and 1 failed it shows
                    // "5/N".
                    PlaybackStatusText.Text = $"Đang sao lưu {copied + failed + 1}/{withFiles.Length}: {track.Title}";
                    try
                    {
                        // The staged cache already holds exactly our file, so
                        // copying it is faster than re-reading it from the phone.
                        var cached = await _playbackCache.PrepareAsync(snapshot, track, null, cts.Token);
                        // The file extension is taken from the staged cache file, not from the
                        // track.
                        var destination = Services.MusicBackup.UniquePath(folder,
                            Services.MusicBackup.FileNameFor(track, Path.GetExtension(cached)));
                        // File.Copy does not overwrite, so an existing destination throws here and
                        // is counted as a failed track.
                        File.Copy(cached, destination);
                        copied++;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        failed++;
                        Services.FileLog.Write("Music backup failed: " + track.Title, ex);
                    }
                }

                PlaybackStatusText.Text = "Sao lưu xong.";
                // With no copyable files, the message says that only the lists were saved and
                // gives the total track count.
                var summary = withFiles.Length > 0
                    ? $"Đã chép {copied:N0}/{withFiles.Length:N0} bài có file trên iPhone" +
                      $"{(failed > 0 ? $" ({failed:N0} bài lỗi, xem log)" : "")}, và lưu danh sách:"
                    : $"Trên iPhone không còn file nhạc nào để chép (cả {snapshot.Tracks.Count:N0} bài chỉ còn tên), " +
                      "nên app đã lưu danh sách để bạn tìm lại nhạc:";
                MessageBox.Show(this,
                    summary +
                    $"\n\n• Danh sách bài hát.csv — {snapshot.Tracks.Count:N0} bài (tên, nghệ sĩ, album, playlist)" +
                    $"\n• Playlist.csv — {snapshot.Playlists.Count:N0} playlist theo thứ tự" +
                    "\n\nMở được bằng Excel.",
                    "Sao lưu nhạc từ iPhone", MessageBoxButton.OK, MessageBoxImage.Information);
                // The folder is quoted so a path with spaces reaches Explorer as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
            }
            catch (OperationCanceledException)
            {
                PlaybackStatusText.Text = $"Đã dừng sao lưu ({copied:N0} bài đã chép).";
            }
            catch (Exception ex)
            {
                Services.FileLog.Write("Music backup failed", ex);
                PlaybackStatusText.Text = "Không sao lưu được. Kiểm tra thư mục đích còn chỗ trống và có quyền ghi.";
            }
            finally
            {
                // Re-enabled from the current _deviceSnapshot, which a read during the backup may
                // have replaced or cleared.
                BackupButton.IsEnabled = _deviceSnapshot?.Tracks is { Count: > 0 };
            }
        }

        /// <summary>
        /// A product type or version reported as "Unknown" is left out of the info line. An empty
        /// library shows the capability error text and returns before the banner. Missing files are
        /// counted by FileMissingOnDevice, separately from the playable count.
        /// </summary>
        private void ShowLibraryState(DeviceMusicLibrarySnapshot snapshot)
        {
            var device = snapshot.Device;
            var product = string.Equals(device.ProductType, "Unknown", StringComparison.OrdinalIgnoreCase)
                ? "" : " • " + device.ProductType;
            var iOS = string.Equals(device.ProductVersion, "Unknown", StringComparison.OrdinalIgnoreCase)
                ? "" : " • iOS " + device.ProductVersion;
            var count = snapshot.Tracks.Count;
            if (count == 0)
            {
                DeviceMusicStatus.Text = "Chưa đọc được nhạc trên iPhone";
                DeviceMusicInfo.Text = MusicErrorText(snapshot.Capability.ErrorCode);
                return;
            }
            var playable = snapshot.Tracks.Count(x => x.HasReadableSource);
            var missing = snapshot.Tracks.Count(x => x.FileMissingOnDevice);
            DeviceMusicStatus.Text = $"{count:N0} bài • {snapshot.Playlists.Count:N0} playlist trên iPhone";
            DeviceMusicInfo.Text = $"{device.Name}{product}{iOS} • {playable:N0} bài nghe thử được trên máy tính";

            if (missing > 0)
            {
                // When every track is missing, the title says all of them; otherwise it shows
                // missing/total, for example "3/40".
                MissingBannerTitle.Text = missing == count
                    ? $"Cả {count:N0} bài chỉ còn tên — file nhạc không còn trên iPhone"
                    : $"{missing:N0}/{count:N0} bài chỉ còn tên — file nhạc không còn trên iPhone";
                MissingBannerText.Text =
                    "Đây thường là nhạc từng đồng bộ bằng iTunes cũ: tên bài và playlist còn lại nhưng file đã mất " +
                    "(ví dụ sau khi khôi phục iPhone), nên app Music trên iPhone cũng không phát được. " +
                    "Để nghe lại trên iPhone: bấm \"Bắt đầu đưa nhạc vào iPhone\", chọn nhạc trên máy tính và chép vào app VLC " +
                    "trên iPhone (nhạc nghe trong VLC).";
                MissingBanner.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// A null or unrecognized code falls through to the generic empty-or-unread message.
        /// </summary>
        private static string MusicErrorText(string? code) => code switch
        {
            "FALLBACK_TOOLS_UNAVAILABLE" => "Thiếu bộ công cụ đọc iPhone đi kèm app. Hãy cài lại SELVEZO Transfer for iPhone.",
            "TRUST_INVALID" or "LIBIMOBILEDEVICE_INVALID_HOST_ID" => "iPhone chưa tin cậy máy tính này. Mở khóa iPhone, bấm \"Tin cậy\" rồi bấm Đọc lại.",
            "DEVICE_TRANSPORT_UNAVAILABLE" => "Chưa thấy iPhone. Cắm cáp, mở khóa iPhone rồi bấm Đọc lại.",
            "MUSIC_PHYSICAL_AND_LIBRARY_UNAVAILABLE" => "iPhone không cho đọc thư viện nhạc lúc này. Mở khóa iPhone rồi bấm Đọc lại.",
            _ => "Thư viện nhạc trên iPhone đang trống, hoặc chưa đọc được. Mở khóa iPhone rồi bấm Đọc lại."
        };

        /// <summary>
        /// Hours appear only when needed: 75 seconds gives "1:15", and 3725 seconds gives
        /// "1:02:05".
        /// </summary>
        private static string FormatTime(TimeSpan value)
        {
            return value.TotalHours >= 1 ? value.ToString(@"h\:mm\:ss") : value.ToString(@"m\:ss");
        }

        /// <summary>
        /// Each Cancel is isolated so one that throws does not skip the others. Player errors are
        /// swallowed so closing the window never fails on them.
        /// </summary>
        private void CleanupPlayer()
        {
            try { _deviceReadCts?.Cancel(); } catch { }
            try { _playbackCts?.Cancel(); } catch { }
            try { _backupCts?.Cancel(); } catch { }
            _deviceReadCts?.Dispose();
            _playbackCts?.Dispose();
            _positionTimer.Stop();
            try
            {
                _player.Stop();
                _player.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// ToString supplies the text the playlist list shows. Null TrackIds marks the all-tracks
        /// entry.
        /// </summary>
        private sealed record DevicePlaylistFilter(string Id, string DisplayName, IReadOnlySet<string>? TrackIds)
        {
            public override string ToString() => DisplayName;
        }
    }
}
