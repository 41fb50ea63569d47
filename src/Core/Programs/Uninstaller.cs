using System.ComponentModel;
using System.Diagnostics;

namespace PcCleaner.Core.Programs;

/// <summary>Runs a desktop program's own uninstaller.</summary>
public static class Uninstaller
{
    /// <summary>
    /// Starts the program's UninstallCommand through the shell, so that Windows can ask for
    /// elevation, and waits until it exits. False when Windows does not start it: the elevation
    /// prompt was refused or the file is missing.
    /// </summary>
    public static async Task<bool> RunAsync(InstalledProgram program)
    {
        try
        {
            var command = CommandLine.Split(program.UninstallCommand ?? "");
            using var process = Process.Start(new ProcessStartInfo(
                Environment.ExpandEnvironmentVariables(command.File),
                Environment.ExpandEnvironmentVariables(command.Arguments))
            {
                UseShellExecute = true
            });
            // The shell may hand the command to a process that is already running; there is
            // nothing to wait for then.
            if (process is not null) await process.WaitForExitAsync();
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or ArgumentException)
        {
            Log.Warning($"Avinstallationen av {program.Name} startade inte: {ex.Message}");
            return false;
        }
    }
}
