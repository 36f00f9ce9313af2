/*
 * Builds the application's object graph at startup and tears it down on exit. A hybrid media
 * source combines USB access (AFC and WPD) with iCloud Photos. That source, a SQLite import
 * history, JSON settings and an ffmpeg converter feed the transfer worker, the transfer service
 * and the main view model. One wireless upload processor is shared by the wireless server and the
 * inbox. Global exception hooks log to FileLog, and UI-thread exceptions are shown in a dialog
 * instead of ending the process.
 */
using System.Windows;
using System.Windows.Threading;
using SELVEZO.iPhoneTransfer.App.Services;
using SELVEZO.iPhoneTransfer.App.ViewModels;
using SELVEZO.iPhoneTransfer.Conversion;
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.Device;
using SELVEZO.iPhoneTransfer.Persistence;
using SELVEZO.iPhoneTransfer.Transfer;

namespace SELVEZO.iPhoneTransfer.App;

public partial class App : Application
{
    /// <summary>
    /// Kept as fields only so OnExit can dispose them; they stay null if startup throws before they
    /// are assigned, which is why OnExit uses null-conditional calls.
    /// </summary>
    private HybridIPhoneMediaSource? _source;
    private TransferService? _transfer;
    private WirelessTransferServer? _wireless;
    private WirelessInboxService? _wirelessInbox;
    /// <summary>
    /// Guards against stacked dialogs, because MessageBox.Show pumps messages and another
    /// dispatcher exception can arrive while a box is still open.
    /// </summary>
    private bool _showingError;

    /// <summary>
    /// Must be async void to override OnStartup; every awaited step sits inside the try, so startup
    /// failures reach the catch instead of escaping.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Hooks are attached before any service is built, so failures during construction are
        // logged.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            FileLog.Write("Unobserved task exception", args.Exception);
            // Marking the exception observed means a faulted, unawaited task is only logged.
            args.SetObserved();
        };
        // This handler cannot stop the process from ending; it only records the exception.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            FileLog.Write("Fatal unhandled exception", args.ExceptionObject as Exception);

        // Fire-and-forget on the thread pool so purging temp files older than one day never delays
        // the window.
        _ = Task.Run(() => StoragePaths.PurgeStaleTemp(TimeSpan.FromDays(1)));

        try
        {
            _source = new HybridIPhoneMediaSource(
                new UsbIPhoneMediaSource(new AfcIPhoneMediaSource(), new WpdIPhoneMediaSource()),
                new WindowsICloudPhotosMediaSource(
                    new ICloudPhotosRootLocator(),
                    new WindowsCloudPlaceholderService()));
            var history = new SqliteImportHistoryRepository();
            // The history store is initialized before it is handed to the worker and the view
            // model.
            await history.InitializeAsync();
            var settings = new JsonSettingsStore();
            var converter = new FfmpegConversionService(new FfmpegLocator());
            var worker = new TransferWorker(_source, converter, history)
            {
                ConflictPrompt = new WpfConflictPrompt()
            };
            _transfer = new TransferService(worker);
            // The same processor instance backs both the wireless server and the inbox.
            var wirelessUploads = new WirelessUploadProcessor(converter);
            _wireless = new WirelessTransferServer(wirelessUploads);
            _wirelessInbox = new WirelessInboxService(wirelessUploads);

            var vm = new MainViewModel(_source, history, settings, _transfer, new TransferClipboard());

            // These are delegates, not copied values, so the converter reads the current setting
            // on each conversion without being rewired.
            converter.KeepLocation = () => vm.Settings.PreserveGpsMetadata;
            converter.JpegQuality = () => vm.Settings.JpegQuality;
            converter.PreferHardwareEncoding = () => vm.Settings.PreferHardwareEncoding;

            var window = new MainWindow(
                vm,
                _wireless,
                _wirelessInbox,
                new ReadOnlyIPhoneMusicLibraryService(),
                new ReadOnlyMusicPlaybackCache());
            MainWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            FileLog.Write("Startup failed", ex);
            MessageBox.Show("SELVEZO Transfer for iPhone không thể khởi động.\n\n" +
                ex.Message + "\n\nLog: " + FileLog.CurrentLogPath, "SELVEZO Transfer for iPhone",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks a failed start.
            Shutdown(1);
        }
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        FileLog.Write("Unhandled UI exception", e.Exception);
        // Setting Handled keeps the app running; logging comes before the guard so every exception
        // is recorded even when its dialog is suppressed.
        e.Handled = true;
        if (_showingError) return;
        _showingError = true;
        try
        {
            MessageBox.Show("Đã xảy ra lỗi:\n\n" + e.Exception.Message +
                "\n\nLog: " + FileLog.CurrentLogPath, "SELVEZO Transfer for iPhone",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _showingError = false; }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposal runs in reverse order of creation, so dependents go before the source they use.
        _wirelessInbox?.Dispose();
        _wireless?.Dispose();
        _transfer?.Dispose();
        _source?.Dispose();
        base.OnExit(e);
    }
}
