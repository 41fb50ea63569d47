/*
 * Shows the application's own message and confirmation windows. Show and Confirm build a
 * DialogWindow, and Open shows it modally over the window the user is working in.
 */
using System.Linq;
using System.Windows;

namespace PcCleaner.Dialogs;

/// <summary>Eget meddelandefönster.</summary>
public static class Dialog
{
    public static void Show(string title, string message, DialogKind kind = DialogKind.Info)
    {
        Open(new DialogWindow(title, message, kind, "OK", null));
    }

    public static bool Confirm(string title, string message,
        string confirmText, DialogKind kind = DialogKind.Question, string cancelText = "Avbryt")
    {
        // Only an explicit true from ShowDialog counts as confirmation, so false and null both
        // mean cancel.
        return Open(new DialogWindow(title, message, kind, confirmText, cancelText)) == true;
    }

    internal static bool? Open(Window window)
    {
        // Dialogen ska centreras över det fönster som användaren jobbar i,
        // så den inte hamnar bakom PcCleaner.
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current?.MainWindow;

        // A window cannot own itself, and only a loaded owner is used; in any other case the
        // dialog centres on the screen.
        if (owner is not null && !ReferenceEquals(owner, window) && owner.IsLoaded)
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        return window.ShowDialog();
    }
}
