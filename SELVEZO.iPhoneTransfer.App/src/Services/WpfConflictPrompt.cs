/*
 * Asks the user how to resolve a file conflict through ConflictDialog on the WPF dispatcher
 * thread. With no Application it answers KeepBoth. A cancelled token, or a dialog not closed with
 * true, yields Cancel.
 */
#nullable enable
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using SELVEZO.iPhoneTransfer.Core;
using SELVEZO.iPhoneTransfer.App.Views;

namespace SELVEZO.iPhoneTransfer.App.Services;

/// <summary>Hiện hộp thoại xung đột.</summary>
public sealed class WpfConflictPrompt : IConflictPrompt
{
    public Task<ConflictAnswer> AskAsync(ConflictQuestion question, CancellationToken ct)
    {
        var app = Application.Current;
        if (app is null)
            return Task.FromResult(new ConflictAnswer(ConflictPolicy.KeepBoth, false));

        // Marshals to the UI thread, so callers on background threads can await the answer.
        return app.Dispatcher.InvokeAsync(() =>
        {
            if (ct.IsCancellationRequested)
                return new ConflictAnswer(ConflictPolicy.Cancel, false);

            // Prefers the active window as owner, otherwise the main window. The owner is assigned
            // only once it is loaded.
            var owner = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
            var dialog = new ConflictDialog(question);
            if (owner is not null && owner.IsLoaded) dialog.Owner = owner;

            return dialog.ShowDialog() == true
                ? dialog.Answer
                : new ConflictAnswer(ConflictPolicy.Cancel, false);
        }).Task;
    }
}
