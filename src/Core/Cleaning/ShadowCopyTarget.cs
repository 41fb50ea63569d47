using System.Management;
using System.Text.RegularExpressions;

namespace PcCleaner.Core.Cleaning;

/// <summary>
/// Older restore points. The newest one is never offered for deletion, since
/// that is what the user counts on as a safety net.
/// </summary>
public sealed partial class ShadowCopyTarget : CleanTarget
{
    public ShadowCopyTarget() : base(
        "Gamla återställningspunkter",
        "Äldre återställningspunkter på systemenheten. Den senaste behålls alltid. Storleken är uppskattad.",
        requiresAdmin: true, selectedByDefault: false)
    { }

    public override IReadOnlyList<string> Locations =>
        [$"Återställningspunkter på {SystemTools.SystemDrive.Letter}"];

    public override ScanResult Scan(CancellationToken ct)
    {
        var points = RestorePoints();
        // With one point or none there is nothing to offer, since the newest is always kept.
        if (points.Count <= 1) return new ScanResult(0, 0);

        // An approximation: removing a point does not give the same number of
        // bytes back as it costs to keep, because the storage is shared between
        // points. Used space divided by the number of points is the honest
        // answer the interface has.
        var used = UsedSpace();
        // Shared storage spread evenly across points, less the kept one: 6 GB used over 4 points
        // gives 6 × 3 / 4 = 4.5 GB.
        var prospect = used > 0 ? used * (points.Count - 1) / points.Count : 0;
        return new ScanResult(prospect, points.Count - 1, used <= 0);
    }

    public override CleanResult Clean(IProgress<int>? progress, CancellationToken ct)
    {
        var points = RestorePoints();
        var before = SystemTools.SystemDrive.FreeSpace();

        int deleted = 0;
        int failed = 0;
        // RestorePoints sorts oldest first, so skipping the last item keeps the newest. With no
        // points Take gets -1 and yields nothing.
        foreach (var point in points.Take(points.Count - 1)) // newest last
        {
            if (ct.IsCancellationRequested) break;
            try
            {
                using var sc = new ManagementObject("root\\cimv2", $"Win32_ShadowCopy.ID='{point.Id}'", null);
                sc.Delete();
                deleted++;
                progress?.Report(deleted);
            }
            catch (Exception ex)
            {
                Log.Warning($"Återställningspunkt {point.Id} kunde inte tas bort: {ex.Message}");
                failed++;
            }
        }

        Log.Info($"Tog bort {deleted} gamla återställningspunkter.");
        // Freed space is measured on the drive, since the estimate from Scan need not match.
        return new CleanResult(Math.Max(0, SystemTools.SystemDrive.FreeSpace() - before), deleted, failed);
    }

    private sealed record Point(string Id, string InstallDate);

    private static List<Point> RestorePoints()
    {
        var result = new List<Point>();
        var volumeGuid = SystemVolumeGuid();
        // Without the system volume no point can be matched, so none are offered.
        if (volumeGuid is null) return result;

        try
        {
            using var searcher = new ManagementObjectSearcher("root\\cimv2",
                "SELECT ID, InstallDate, VolumeName, ClientAccessible FROM Win32_ShadowCopy");
            foreach (ManagementBaseObject bo in searcher.Get())
            {
                using (bo)
                {
                    // ClientAccessible distinguishes application snapshots from
                    // the ones the system and backup tooling create as restore
                    // points; only the latter belong to this category.
                    if (bo["ClientAccessible"] is not true) continue;
                    if (bo["VolumeName"] is not string vol) continue;
                    if (!string.Equals(VolumeId(vol), volumeGuid, StringComparison.OrdinalIgnoreCase)) continue;
                    if (bo["ID"] is not string id) continue;

                    // A missing InstallDate becomes an empty string, which sorts first and so is
                    // never the kept point.
                    result.Add(new Point(id, bo["InstallDate"] as string ?? ""));
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning("Återställningspunkterna kunde inte läsas: " + ex.Message);
        }

        // Ordinal order on InstallDate is taken as time order.
        return result.OrderBy(p => p.InstallDate, StringComparer.Ordinal).ToList();
    }

    private static long UsedSpace()
    {
        var volumeGuid = SystemVolumeGuid();
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\cimv2",
                "SELECT UsedSpace, Volume FROM Win32_ShadowStorage");
            foreach (ManagementBaseObject bo in searcher.Get())
            {
                using (bo)
                {
                    if (bo["Volume"] is not string vol) continue;
                    if (!string.Equals(VolumeId(vol), volumeGuid, StringComparison.OrdinalIgnoreCase)) continue;
                    // Only the first storage row for the system volume is read.
                    return Convert.ToInt64(bo["UsedSpace"] ?? 0L);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning("Utrymmet för återställningspunkter kunde inte läsas: " + ex.Message);
        }
        return 0;
    }

    /// <summary>
    /// The volume holding the installed Windows directory, identified by its
    /// own GUID, since restore points name their volume that way rather than
    /// as a drive letter.
    /// </summary>
    private static string? SystemVolumeGuid()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("root\\cimv2",
                $"SELECT DeviceID FROM Win32_Volume WHERE DriveLetter = '{SystemTools.SystemDrive.Letter}'");
            foreach (ManagementBaseObject bo in searcher.Get())
            {
                using (bo)
                    if (bo["DeviceID"] is string id) return VolumeId(id);
            }
        }
        catch (Exception ex)
        {
            Log.Warning("Systemenheten kunde inte läsas: " + ex.Message);
        }
        // Null makes RestorePoints return an empty list.
        return null;
    }

    [GeneratedRegex(@"\{[0-9A-Fa-f\-]{36}\}")]
    private static partial Regex VolumeGuid();

    /// <summary>
    /// Volume GUIDs show up wrapped differently in different places
    /// (\\?\Volume{...}\ or a bare {...}); only the core identity is
    /// kept so that comparisons do not depend on which form appears.
    /// </summary>
    private static string? VolumeId(string text)
    {
        // Only the braced GUID is kept; text without one yields null, which matches no volume.
        var match = VolumeGuid().Match(text);
        return match.Success ? match.Value : null;
    }
}
