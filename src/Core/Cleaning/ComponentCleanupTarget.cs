using System.Diagnostics;

namespace PcCleaner.Core.Cleaning;

/// <summary>
/// Windows' own cleanup of its component store (WinSxS): DISM removes the versions that updates
/// have replaced. Its size cannot be known in advance, so the freed amount is measured as the
/// change in free space on the system drive, as for Windows.old.
/// </summary>
public sealed class ComponentCleanupTarget : CleanTarget
{
    public ComponentCleanupTarget() : base(
        "Windows komponentrensning",
        "Gamla versioner av Windows-komponenter som uppdateringar har ersatt. Storleken visas efter rensningen, " +
        "och rensningen kan ta 5–20 minuter.",
        requiresAdmin: true, selectedByDefault: false) { }

    private static string Dism => Path.Combine(Environment.SystemDirectory, "Dism.exe");

    public override bool IsAvailable => File.Exists(Dism);

    public override IReadOnlyList<string> Locations =>
        [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS")];

    /// <summary>One item of unknown size: DISM tells what it frees only by doing it.</summary>
    public override ScanResult Scan(CancellationToken ct) => new(0, 1, SizeUnknown: true);

    public override CleanResult Clean(IProgress<int>? progress, CancellationToken ct)
    {
        var before = SystemTools.SystemDrive.FreeSpace();
        int exitCode;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Dism, "/Online /Cleanup-Image /StartComponentCleanup")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process is null) return new CleanResult(0, 0, 1);

            // Polled once a second so that cancellation is noticed while DISM runs.
            while (!process.WaitForExit(1_000))
            {
                if (!ct.IsCancellationRequested) continue;
                try
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit();
                }
                catch (Exception ex)
                {
                    Log.Warning("Komponentrensningen kunde inte avbrytas: " + ex.Message);
                }
                break;
            }
            exitCode = process.HasExited ? process.ExitCode : -1;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException
                                        or System.ComponentModel.Win32Exception)
        {
            Log.Warning("Komponentrensningen kunde inte startas: " + ex.Message);
            return new CleanResult(0, 0, 1);
        }

        // Clamped at zero because other writes during the run can make free space shrink.
        var reclaimed = Math.Max(0, SystemTools.SystemDrive.FreeSpace() - before);
        Log.Info($"Komponentrensning: DISM avslutades med kod {exitCode}, {ByteSize.Format(reclaimed)} frigjordes.");
        return exitCode == 0 ? new CleanResult(reclaimed, 1, 0) : new CleanResult(reclaimed, 0, 1);
    }
}
