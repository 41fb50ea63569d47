/*
 * Find strips the version and architecture from an uninstalled program's name and stops if a
 * remaining program has the same stripped name. Otherwise it collects folders and Software keys
 * named after it or after publisher\name. Remove then takes any such Leftover list, sends folders
 * to the recycle bin, deletes keys, and logs each outcome.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PcCleaner.Core.Cleaning;

namespace PcCleaner.Core.Programs;

/// <summary>
/// Finds what an uninstalled program left behind that still carries its name, and removes it:
/// folders go to the recycle bin, registry keys are deleted.
/// </summary>
public static partial class LeftoverScanner
{
    /// <summary>A version such as 23.01 or v1.2.3, and an architecture such as (x64) or 64-bit.</summary>
    [GeneratedRegex(@"\s*\((?:x64|x86|x86_64|amd64|arm64|64-bit|32-bit)\)|\s+v?\d+(?:\.\d+)+\b|\s+(?:x64|x86|arm64|64-bit|32-bit)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex VersionAndArchitecture();

    public static IReadOnlyList<Leftover> Find(InstalledProgram program, IReadOnlyList<InstalledProgram> remaining)
    {
        var name = MatchName(program.Name);
        // A program still installed under the same name may own everything found here.
        if (name.Length == 0 || remaining.Any(p => string.Equals(MatchName(p.Name), name, StringComparison.OrdinalIgnoreCase)))
            return [];

        // Also <publisher>\<name>, as many installers nest their folder and key.
        var publisher = program.Publisher?.Trim();
        // With publisher P and name "7-Zip", both "7-Zip" and "P\7-Zip" are tried; a blank
        // publisher adds nothing.
        string[] names = string.IsNullOrEmpty(publisher) ? [name] : [name, $@"{publisher}\{name}"];

        var found = new List<Leftover>();
        Environment.SpecialFolder[] bases =
        [
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData
        ];
        // The recorded install location comes first, followed by up to ten base-and-name folders.
        // IsSafeRoot drops blank or relative paths, roots and protected folders. Distinct,
        // ignoring case, keeps one copy when the install location equals one of them.
        var folders = bases.Select(Environment.GetFolderPath)
            .Where(b => b.Length > 0)
            .SelectMany(b => names.Select(n => Path.Combine(b, n)))
            .Prepend(program.InstallLocation?.Trim().Trim('"') ?? "")
            .Where(FileSystemSafety.IsSafeRoot)
            .Select(Path.TrimEndingDirectorySeparator)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var folder in folders)
        {
            try
            {
                // A folder that holds a remaining program's install location is skipped, so that
                // program's files are left alone. C:\Program Files\P\7-Zip is skipped when another
                // program lives in C:\Program Files\P\7-Zip\Plugin.
                if (!Directory.Exists(folder) || remaining.Any(p => IsAtOrIn(p.InstallLocation, folder))) continue;
                // The size is measured now and is not refreshed before Remove.
                found.Add(new Leftover(LeftoverKind.Folder, folder, FolderSize(folder)));
            }
            catch (Exception ex) when (FileSystemSafety.IsExpected(ex))
            {
            }
        }

        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
        {
            foreach (var key in names.Select(n => $@"Software\{n}"))
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
                    using var existing = root.OpenSubKey(key);
                    // The key is stored as a path relative to its hive, with size 0, and Remove
                    // reopens it from there.
                    if (existing is not null) found.Add(new Leftover(LeftoverKind.RegistryKey, key, 0, hive));
                }
                catch (Exception ex) when (FileSystemSafety.IsExpected(ex))
                {
                }
            }
        }
        // Folders come first, then keys from HKCU, then from HKLM.
        return found;
    }

    /// <summary>Removes the leftovers and returns those that could not be removed.</summary>
    public static IReadOnlyList<Leftover> Remove(IEnumerable<Leftover> leftovers)
    {
        var failed = new List<Leftover>();
        foreach (var leftover in leftovers)
        {
            string? error = null;
            try
            {
                if (leftover.Kind == LeftoverKind.Folder)
                {
                    if (!ShellFiles.MoveToRecycleBin(leftover.Path)) error = "används eller saknar behörighet";
                }
                else
                {
                    using var root = RegistryKey.OpenBaseKey(leftover.Hive, RegistryView.Default);
                    // A key that is already gone counts as removed.
                    root.DeleteSubKeyTree(leftover.Path, throwOnMissingSubKey: false);
                }
            }
            catch (Exception ex) when (FileSystemSafety.IsExpected(ex))
            {
                // Only expected errors are caught here. Any other error leaves the removals done
                // so far in place and returns no list.
                error = ex.Message;
            }

            if (error is null)
            {
                Log.Info($"Tog bort rest: {leftover.DisplayPath}");
            }
            else
            {
                Log.Warning($"Resten {leftover.DisplayPath} kunde inte tas bort: {error}");
                failed.Add(leftover);
            }
        }
        // The failures come in input order; an empty list means everything was removed.
        return failed;
    }

    /// <summary>The name without version and architecture: "7-Zip 23.01 (x64)" gives "7-Zip".</summary>
    private static string MatchName(string name) =>
        VersionAndArchitecture().Replace(name, "").Trim().TrimEnd('-', ',').Trim();

    private static bool IsAtOrIn(string? location, string folder)
    {
        // Install locations may be quoted or padded, so both are stripped before comparing.
        var path = location?.Trim().Trim('"');
        if (string.IsNullOrEmpty(path)) return false;
        path = Path.TrimEndingDirectorySeparator(path);
        // The separator check keeps C:\P\7-Zip2 from counting as inside C:\P\7-Zip.
        return string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static long FolderSize(string folder)
    {
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };
        // Reparse points and unreadable entries are skipped, and an error mid-walk ends the sum
        // early, so the result can understate the size.
        return FileSystemSafety.Enumerate(() => new DirectoryInfo(folder).EnumerateFiles("*", options)).Sum(f => f.Length);
    }
}
