using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;

namespace PcCleaner.Core;

/// <summary>Whether PcCleaner runs as administrator, and starting it again elevated.</summary>
public static class AdminHelper
{
    public static bool IsRunningAsAdmin
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Starts PcCleaner again as administrator on the page with the given title, then ends this
    /// process. Returns false, having started nothing, when Windows does not start it, as when
    /// the user answers No to the elevation prompt.
    /// </summary>
    public static bool RestartAsAdmin(string page)
    {
        var exe = Environment.ProcessPath;
        if (exe is null) return false;

        try
        {
            using var process = Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = $"--page \"{page}\""
            });
        }
        catch (Win32Exception ex)
        {
            Log.Warning($"PcCleaner kunde inte startas som administratör: {ex.Message}");
            return false;
        }

        Environment.Exit(0);
        return true;
    }
}
