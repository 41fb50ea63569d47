using Microsoft.Win32;

namespace PcCleaner.Core.Cleaning;

/// <summary>
/// Windows.old after a major upgrade. Sits at the drive root with ownership and
/// permissions that plain deletion cannot get past.
///
/// Cleanmgr's "Previous Installations" handler exists for exactly this. It is
/// selected through a StateFlags value on its HKLM key and run with /sagerun.
///
/// Cleaning is long-running and not measurable, so it is handed to cleanmgr
/// itself and waited on: it is the documented way to remove Windows.old.
/// </summary>
public sealed class PreviousWindowsTarget : CleanTarget
{
    private const string HandlerKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\VolumeCaches\Previous Installations";
    /// <summary>
    /// The number in the value name must match the /sagerun number, which ties the flag to this
    /// run's set.
    /// </summary>
    private const string FlagName = "StateFlags4242";
    private const int Run = 4242;

    public PreviousWindowsTarget() : base(
        "Tidigare Windows-installation (Windows.old)",
        "Sparas efter en större Windows-uppgradering, ofta 10–30 GB. Efter rensningen går det inte att gå " +
        "tillbaka till den tidigare Windows-versionen. Windows Diskrensning visar ett eget fönster under tiden.",

        requiresAdmin: true, selectedByDefault: false) { }

    private static string Folder => Path.Combine(SystemTools.SystemDrive.Root, "Windows.old");
    private static string CleanMgr => Path.Combine(Environment.SystemDirectory, "cleanmgr.exe");

    public override bool IsAvailable => Directory.Exists(Folder) && File.Exists(CleanMgr);

    public override IReadOnlyList<string> Locations => [Folder];

    public override ScanResult Scan(CancellationToken ct)
    {
        long bytes = 0;
        int files = 0;
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        foreach (var file in FileSystemSafety.Enumerate(() =>
                     new DirectoryInfo(Folder).EnumerateFiles("*", options)))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                bytes += file.Length;
                files++;
            }
            catch (Exception ex) when (FileSystemSafety.IsExpected(ex))
            {
            }
        }
        // At least one item is reported so the category still shows when the folder cannot be
        // measured; the last argument marks the size as unknown when nothing was read.
        return new ScanResult(bytes, Math.Max(files, 1), bytes == 0);
    }

    public override CleanResult Clean(IProgress<int>? progress, CancellationToken ct)
    {
        // Cleanmgr reports nothing back, so the freed amount is measured as the change in free
        // space on the system drive.
        var before = SystemTools.SystemDrive.FreeSpace();
        try
        {
            using (var handler = Registry.LocalMachine.OpenSubKey(HandlerKey, writable: true))
            {
                if (handler is null)
                {
                    // A component without its handler cannot be driven from here, which is not a
                    // failure of anything the user did.
                    Log.Warning("Diskrensningens hanterare för tidigare installationer saknas.");
                    // Reported as one skipped item, with nothing freed.
                    return new CleanResult(0, 0, 1);
                }

                // Marks the handler for the /sagerun set started below; without
                // this value cleanmgr skips it.
                handler.SetValue(FlagName, 2, RegistryValueKind.DWord);
            }

            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(CleanMgr, $"/sagerun:{Run}")
            {
                UseShellExecute = false
            });
            if (process is null) return new CleanResult(0, 0, 1);

            // Polled once a second so that cancellation is noticed while cleanmgr runs.
            while (!process.WaitForExit(1_000))
            {
                if (ct.IsCancellationRequested)
                {
                    // Left running it would finish on its own and then delete
                    // the folder behind the report's back.
                    try
                    {
                        process.Kill(entireProcessTree: true);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning("Diskrensningen kunde inte avbrytas: " + ex.Message);
                    }
                    break;
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
                                        or IOException or System.ComponentModel.Win32Exception)
        {
            Log.Warning("Windows.old kunde inte rensas: " + ex.Message);
            return new CleanResult(0, 0, 1);
        }
        finally
        {
            try
            {
                // The flag is removed on every path, including cancellation and errors, so a later
                // /sagerun with this number does not pick the handler up.
                using var handler = Registry.LocalMachine.OpenSubKey(HandlerKey, writable: true);
                handler?.DeleteValue(FlagName, throwOnMissingValue: false);
            }
            catch (Exception)
            {
            }
        }

        // Clamped at zero because other writes during the run can make free space shrink.
        var reclaimed = Math.Max(0, SystemTools.SystemDrive.FreeSpace() - before);
        var gone = !Directory.Exists(Folder);
        Log.Info($"Windows.old: {ByteSize.Format(reclaimed)} frigjordes, mappen {(gone ? "borta" : "finns kvar")}.");
        // Success is judged by whether the folder is gone, not by bytes freed.
        return new CleanResult(reclaimed, gone ? 1 : 0, gone ? 0 : 1);
    }
}
