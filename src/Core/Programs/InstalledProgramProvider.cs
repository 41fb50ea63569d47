using System.Collections.Generic;
using Microsoft.Win32;

namespace PcCleaner.Core.Programs;

/// <summary>
/// Reads up to date and complete entries from the machine's register list
/// of "Add or remove programs".
///
/// The list is collected from four places in the register:
/// - LocalMachine 64-bit and 32-bit (programs for the whole computer)
/// - CurrentUser 64-bit and 32-bit (programs only for this user)
/// Without all four, uninstallable programs would be missing from
/// the list.
///
/// Entries are deduplicated: the same program can be registered
/// in more than one of those places, and we show it only once.
/// </summary>
public static class InstalledProgramProvider
{
    private const string UninstallKey =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public static IReadOnlyList<InstalledProgram> GetAll()
    {
        // The key is "Name|Version", compared without regard to case, so "App|1.0" and "APP|1.0"
        // count as one program.
        var programs =
            new Dictionary<string, InstalledProgram>(StringComparer.OrdinalIgnoreCase);

        // The order of these calls is the priority order, because TryAdd keeps the first entry and
        // later duplicates are dropped.
        ReadHive(RegistryHive.LocalMachine, RegistryView.Registry64, programs);
        ReadHive(RegistryHive.LocalMachine, RegistryView.Registry32, programs);
        ReadHive(RegistryHive.CurrentUser, RegistryView.Registry64, programs);
        ReadHive(RegistryHive.CurrentUser, RegistryView.Registry32, programs);

        var result = programs.Values.ToList();
        result.AddRange(StoreApps.GetAll());

        // Store apps are appended after deduplication, so they are never merged with registry
        // entries and can appear next to a registry entry of the same name. The final sort ignores
        // case in the current culture.
        return result.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static void ReadHive(
        RegistryHive hive,
        RegistryView view,
        Dictionary<string, InstalledProgram> programs)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = baseKey.OpenSubKey(UninstallKey);
            // A missing Uninstall key means there is nothing to list in this view, so it is not
            // treated as an error.
            if (uninstall is null) return;

            foreach (var subKeyName in uninstall.GetSubKeyNames())
            {
                try
                {
                    using var entry = uninstall.OpenSubKey(subKeyName);
                    if (entry is null) continue;

                    // Only the hive decides per-user; a CurrentUser entry with the same key as a
                    // LocalMachine one is dropped, so IsPerUser stays false.
                    var program = TryRead(entry, isPerUser: hive == RegistryHive.CurrentUser);
                    if (program is null) continue;

                    // Same program in several registry views => we keep one
                    // entry with the first (the order in GetAll gives
                    // LocalMachine 64-bit the highest priority).
                    programs.TryAdd($"{program.Name}|{program.Version}", program);
                }
                catch (Exception ex) when (IsExpected(ex))
                {
                    // A single unreadable registry key cannot
                    // stop the program's list.
                }
            }
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            // We skip those whole registry trees which are missing or are blocked.
        }
    }

    /// <summary>
    /// Reads one registry key and translates it into <see cref="InstalledProgram"/>.
    /// Returns null if the entry shouldn't be shown at all.
    /// </summary>
    private static InstalledProgram? TryRead(RegistryKey entry, bool isPerUser)
    {
        var name = GetString(entry, "DisplayName");
        // Entries without a DisplayName are not shown in "Add or remove programs" either.
        if (name is null) return null;

        // System components (Visual C++ runtimes and others) should not be
        // seen here, because they can hardly be uninstalled one at a time.
        if (entry.GetValue("SystemComponent") is int systemComponent && systemComponent == 1)
            return null;

        // Entries with a "parent" program belong to a main entry
        // that is already listed separately.
        if (GetString(entry, "ParentKeyName") is not null) return null;

        // ReleaseType marks updates and hotfixes that belong to another product, so any type
        // containing "Update" or "Hotfix", such as "Security Update", is skipped.
        var releaseType = GetString(entry, "ReleaseType");
        if (releaseType is not null &&
            (releaseType.Contains("Update", StringComparison.OrdinalIgnoreCase) ||
             releaseType.Contains("Hotfix", StringComparison.OrdinalIgnoreCase)))
            return null;

        // EstimatedSize is declared in kilobytes.
        long? sizeBytes = entry.GetValue("EstimatedSize") is int kilobytes && kilobytes > 0
            ? kilobytes * 1024L
            : null;

        return new InstalledProgram(
            Name: name,
            Publisher: GetString(entry, "Publisher"),
            Version: GetString(entry, "DisplayVersion"),
            InstallDate: ParseInstallDate(GetString(entry, "InstallDate")),
            SizeBytes: sizeBytes,
            UninstallCommand: GetString(entry, "UninstallString"),
            InstallLocation: GetString(entry, "InstallLocation"),
            IsPerUser: isPerUser);
    }

    private static string? GetString(RegistryKey key, string name)
    {
        var value = key.GetValue(name) as string;
        // Some installers write values with trailing NUL characters; trimming them keeps names
        // equal across views, so the Name|Version key matches.
        value = value?.Trim().Trim('\0');
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// InstallDate is usually in the format yyyyMMdd.
    /// We return null gladly for other things - the date is not
    /// something we have to guess.
    /// </summary>
    private static DateTime? ParseInstallDate(string? value) =>
        DateTime.TryParseExact(
            value, "yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var date)
            ? date
            : null;

    /// <summary>
    /// Only access and I/O failures are swallowed; any other exception still reaches the caller of
    /// GetAll.
    /// </summary>
    private static bool IsExpected(Exception ex) =>
        ex is System.Security.SecurityException
           or UnauthorizedAccessException
           or IOException;
}
