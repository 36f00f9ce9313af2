/*
 * Asks how to resolve a name clash with an existing file. It shows the existing file's size and
 * modified time beside the incoming size and capture time, and offers keep both, skip or replace,
 * plus an apply-to-all box. Every button and the Escape key go through Finish, which stores the
 * answer and sets DialogResult to true, ending the dialog. Until then Answer stays skip, for this
 * file only.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using SELVEZO.iPhoneTransfer.Core;

namespace SELVEZO.iPhoneTransfer.App.Views;

public partial class ConflictDialog : Window
{
    /// <summary>Lựa chọn của người dùng sau khi đóng hộp thoại.</summary>
    public ConflictAnswer Answer { get; private set; } = new(ConflictPolicy.Skip, false);

    public ConflictDialog(ConflictQuestion question)
    {
        InitializeComponent();

        var fileName = Path.GetFileName(question.ExistingPath);
        HeadingText.Text = $"“{fileName}” đã có trong thư mục";
        FolderText.Text = Path.GetDirectoryName(question.ExistingPath) ?? "";
        ExistingText.Text = DescribeExisting(question.ExistingPath);
        IncomingText.Text = DescribeIncoming(question);
        KeepBothText.Text = $"Giữ cả hai — lưu file mới thành “{Path.GetFileName(question.KeepBothPath)}”";

        PreviewKeyDown += (_, e) =>
        {
            // Esc đóng hộp thoại với lựa chọn Bỏ qua.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Finish(ConflictPolicy.Skip);
            }
        };
    }

    private void KeepBoth_Click(object sender, RoutedEventArgs e) => Finish(ConflictPolicy.KeepBoth);
    private void Skip_Click(object sender, RoutedEventArgs e) => Finish(ConflictPolicy.Skip);
    private void Replace_Click(object sender, RoutedEventArgs e) => Finish(ConflictPolicy.Replace);

    private void Finish(ConflictPolicy choice)
    {
        // IsChecked is a nullable bool, so an indeterminate box counts as not applying to all.
        Answer = new ConflictAnswer(choice, ApplyToAll.IsChecked == true);
        DialogResult = true;
    }

    /// <summary>Mô tả file đích: dung lượng và ngày sửa cuối.</summary>
    internal static string DescribeExisting(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return $"{FormatSize(info.Length)}\nSửa lần cuối: {info.LastWriteTime:dd/MM/yyyy HH:mm}";
        }
        catch
        {
            return "Không đọc được thông tin file.";
        }
    }

    /// <summary>Mô tả file bị chặn: PC chỉ biết kích thước và thời điểm chụp.</summary>
    internal static string DescribeIncoming(ConflictQuestion q)
    {
        var size = q.IncomingSize > 0 ? FormatSize(q.IncomingSize) : "Chưa rõ dung lượng";
        // A year of 1900 or earlier is treated as an unknown time, such as a default value, and
        // the date line is left out.
        var date = q.IncomingTime.Year > 1900
            ? $"\nChụp lúc: {q.IncomingTime.LocalDateTime:dd/MM/yyyy HH:mm}"
            : "";
        return size + date;
    }

    internal static string FormatSize(long bytes)
    {
        // Example: 1,572,864 bytes is below 1 GB but at least 1 MB, so it shows as 1.5 MB; 300
        // bytes shows as 1 KB because of the floor of one.
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):0.##} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):0.#} MB";
        return $"{Math.Max(1, bytes / 1024.0):0} KB";
    }
}
