using System.Windows;
using PcCleaner.Core;
using PcCleaner.Dialogs;

namespace PcCleaner.ViewModels;

/// <summary>
/// Delade hjälpmetoder för administratörsrättigheter i flera sidor.
/// Om omstarten som administratör avbryts loggas det och användaren får ett meddelande.
/// </summary>
public static class AdminActions
{
    public static void Restart(string page)
    {
        // Only a false result is treated as a refused restart; it is then logged and reported to
        // the user.
        if (AdminHelper.RestartAsAdmin(page))
            return;

        Log.Info("Omstart som administratör avbröts.");

        Dialog.Show("Omstarten avbröts",
            "Windows fick inte behörighet att starta PcCleaner som administratör, " +
            "så programmet fortsätter som vanlig användare. Klicka på knappen igen " +
            "och välj Ja i Windows fråga om du vill försöka igen.",
            DialogKind.Info);
    }
}
