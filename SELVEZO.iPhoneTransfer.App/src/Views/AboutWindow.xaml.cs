/*
 * Shows the about window with the assembly version. When asked, it scrolls to the terms section
 * after loading. Its buttons open the third-party notices file in Notepad or the app's data folder
 * in Explorer, and any exception from either launch is shown in a warning box.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using SELVEZO.iPhoneTransfer.Persistence;

namespace SELVEZO.iPhoneTransfer.App.Views;

public partial class AboutWindow : Window
{
    public AboutWindow(bool showTerms = false)
    {
        InitializeComponent();

        var version = typeof(AboutWindow).Assembly.GetName().Version;
        VersionText.Text = version is null ? "Phiên bản" : $"Phiên bản {version.Major}.{version.Minor}.{version.Build}";

        // Scrolling waits for Loaded because the viewport height is only meaningful after layout;
        // the heading is brought into view with a region one viewport tall.
        if (showTerms)
        {
            // Đợi màn hình vẽ xong rồi cuộn tới mục Điều khoản.
            Loaded += (_, _) =>
                TermsHeading.BringIntoView(new Rect(0, 0, 1, Scroller.ViewportHeight));
        }
    }

    private void Notices_Click(object sender, RoutedEventArgs e)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "THIRD_PARTY_NOTICES.md");
        try
        {
            if (!File.Exists(path))
            {
                MessageBox.Show(this, "Không tìm thấy file THIRD_PARTY_NOTICES.md trong thư mục cài đặt. Hãy cài lại phần mềm.",
                                "SELVEZO Transfer for iPhone", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Mở bằng Notepad.
            Process.Start(new ProcessStartInfo("notepad.exe", $"\"{path}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SELVEZO Transfer for iPhone", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void DataFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The storage folder is ensured first so Explorer is not pointed at a path that may
            // not exist yet.
            StoragePaths.Ensure();
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{StoragePaths.Root}\"") { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "SELVEZO Transfer for iPhone", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
