using System.Windows;
using System.Windows.Threading;
using PcCleaner.Core;
using PcCleaner.Dialogs;

namespace PcCleaner;

/// <summary>
/// Programmets startpunkt för gränssnittet.
/// </summary>
public partial class App : Application
{
    public App()
    {
        // Logged in the constructor, before any window exists, so the log records version and
        // elevation even if startup fails later.
        Log.Info($"PcCleaner {AppInfo.Version} startar " +
            $"({(AdminHelper.IsRunningAsAdmin ? "administratör" : "vanlig användare")}, {Environment.OSVersion.VersionString}).");

        // Fel i gränssnittet: logga och visa ett meddelande, men låt programmet fortsätta.
        DispatcherUnhandledException += OnUnhandledException;

        // Fel utan hanterare: logga dem. Programmet kraschar alltså inte tyst.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Error("Ohanterat fel", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("Fel i bakgrundsuppgift", e.Exception);
            // Marks the background fault as observed once it has been logged.
            e.SetObserved();
        };
    }

    private static void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled keeps the application running; the error is only logged and shown to
        // the user.
        e.Handled = true;
        Log.Error("Fel i gränssnittet", e.Exception);

        Dialog.Show("Något gick fel",
            $"{e.Exception.Message}\n\nMer information finns i loggen (Inställningar → Öppna loggmappen).",
            DialogKind.Error);
    }
}
