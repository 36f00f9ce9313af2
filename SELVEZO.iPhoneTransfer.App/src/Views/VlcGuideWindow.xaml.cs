using System.Windows;

namespace SELVEZO.iPhoneTransfer.App.Views;

/// <summary>How to install VLC for Mobile and where the music appears; needsInstall says first that VLC is missing.</summary>
public partial class VlcGuideWindow : Window
{
    public VlcGuideWindow(bool needsInstall = false)
    {
        InitializeComponent();
        if (needsInstall) MissingText.Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
