/*
 * Collects every item Windows starts at sign-in from the Run keys, the two startup folders, logon
 * scheduled tasks and Store app startup tasks, then sorts them by name. SetEnabled and Remove take
 * an entry back and route it by its Source. ApprovalName is the key that links reading and
 * changing: it holds the Run value name, the shortcut file name, the task path, or the family and
 * task ID joined by '|'. Registry and folder items keep their on/off state in StartupApproved.
 * Store apps keep theirs in a per-user State value. IsExpected decides which read errors are
 * silently skipped.
 */
using Microsoft.Win32;
using PcCleaner.Core.Programs;

namespace PcCleaner.Core.Startup;

/// <summary>Something that starts by itself when Windows starts.</summary>
/// <param name="IsEnabled">Off means Windows skips it; the entry stays.</param>
/// <param name="IsLocked">Decided by policy, can't be changed.</param>
public sealed record StartupEntry(string Name,
                                  string Command,
                                  StartupSource Source,
                                  string ApprovalName,
                                  bool IsEnabled,
                                  string? Publisher,
                                  string? FilePath,
                                  bool IsBroken = false,
                                  bool IsLocked = false)
{
    /// <summary>
    /// Only the LocalMachine Run keys and the all-users folder count here; scheduled tasks and
    /// Store apps report false.
    /// </summary>
    public bool IsMachineWide => Source is StartupSource.MachineRegistry
                                        or StartupSource.MachineRegistry32
                                        or StartupSource.CommonFolder;

    /// <summary>
    /// Store apps are never removable, even if broken; Remove does not check this itself.
    /// </summary>
    public bool CanRemove => IsBroken && Source is not StartupSource.StoreApp;

    /// <summary>
    /// Also used in the log lines of SetEnabled and Remove; an unlisted source gives an empty
    /// string.
    /// </summary>
    public string LocationText => Source switch
    {
        StartupSource.UserRegistry => "Registret · din användare",
        StartupSource.MachineRegistry or StartupSource.MachineRegistry32 => "Registret · alla användare",
        StartupSource.UserFolder => "Autostartmappen · din användare",
        StartupSource.CommonFolder => "Autostartmappen · alla användare",
        StartupSource.ScheduledTask => "Schemalagd uppgift",
        StartupSource.StoreApp => "Microsoft Store-app",
        _ => ""
    };
}

/// <summary>
/// Reads and changes what starts when Windows starts: the Run keys in the
/// registry, shortcuts in the startup folder and StartupApproved which says if
/// Task Manager lets each one run.
/// </summary>
public static class StartupManager
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// The trailing backslash lets ApprovalLocation's subkey name (Run, Run32 or StartupFolder) be
    /// appended directly.
    /// </summary>
    const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    /// <summary>
    /// Per-task state sits under FamilyName\TaskId below this key; SetEnabled rebuilds that path
    /// from ApprovalName by turning '|' into '\'.
    /// </summary>
    const string StoreStateKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData\";
    /// <summary>
    /// IsEnabled tests only bit 0 of the first byte, so 0x02 reads as on and 0x03 as off.
    /// </summary>
    const byte EnabledFlag = 0x02;  // 0x02 = on, 0x03 = off
    const byte DisabledFlag = 0x03;
    /// <summary>
    /// Values of the Store task's State DWORD: ReadStoreApps treats 2 and 4 as enabled and 3 and 4
    /// as locked, and SetEnabled writes only 2 or 1.
    /// </summary>
    const int StoreDisabled = 0;
    const int StoreDisabledByUser = 1;
    const int StoreEnabled = 2;
    const int StoreDisabledByPolicy = 3;
    const int StoreEnabledByPolicy = 4;

    /// <summary>Everything that starts automatically when the computer starts.</summary>
    public static IReadOnlyList<StartupEntry> GetAll()
    {
        // Every reader appends to this one list.
        var entries = new List<StartupEntry>();
        ReadRegistry(RegistryHive.CurrentUser, RegistryView.Registry64, StartupSource.UserRegistry, entries);
        ReadRegistry(RegistryHive.LocalMachine, RegistryView.Registry64, StartupSource.MachineRegistry, entries);

        // On a 32-bit OS both views open the same registry, so this read would list each
        // LocalMachine value twice.
        if (Environment.Is64BitOperatingSystem)
            ReadRegistry(RegistryHive.LocalMachine, RegistryView.Registry32, StartupSource.MachineRegistry32, entries);

        // The startup folders of the user and of all users.
        ReadFolder(Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                   StartupSource.UserFolder, entries);
        ReadFolder(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                   StartupSource.CommonFolder, entries);

        ReadScheduledTasks(entries);
        ReadStoreApps(entries);

        // OrderBy is stable, so entries with equal names keep the order in which their sources
        // were read above.
        return [.. entries.OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// Lets Windows run the item again, or not. The entry stays where it is.
    /// </summary>
    public static void SetEnabled(StartupEntry entry, bool enabled)
    {
        switch (entry.Source)
        {
            case StartupSource.ScheduledTask:
                // For tasks, ApprovalName is the task path stored by ReadScheduledTasks.
                ScheduledTasks.SetEnabled(entry.ApprovalName, enabled);
                break;

            case StartupSource.StoreApp:
                {
                    // CreateSubKey also makes the key when no choice was stored yet; "App_x|Task1"
                    // becomes ...\SystemAppData\App_x\Task1.
                    using var store = Registry.CurrentUser.CreateSubKey(
                        StoreStateKey + entry.ApprovalName.Replace('|', '\\'), true)!;
                    // Only the user values are written, and IsLocked is not checked here.
                    store.SetValue("State", enabled ? StoreEnabled : StoreDisabledByUser, RegistryValueKind.DWord);
                    break;
                }

            default:
                // Covers registry and folder sources; ApprovalLocation throws for any other source
                // that reaches it.
                SetApproved(entry, enabled);
                break;
        }

        // Reached only when the change did not throw.
        Log.Info($"Autostart {(enabled ? "på" : "av")}: {entry.Name} ({entry.LocationText})");
    }

    /// <summary>Deletes the entry: its registry value or its shortcut.</summary>
    public static void Remove(StartupEntry entry)
    {
        switch (entry.Source)
        {
            case StartupSource.UserRegistry or StartupSource.MachineRegistry or StartupSource.MachineRegistry32:
                {
                    var (hive, view) = RegistryLocation(entry.Source);
                    using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                    // Opened writable in the same view the entry was read from; a missing Run key
                    // throws rather than being treated as already removed.
                    using var run = baseKey.OpenSubKey(RunKey, true)
                                  ?? throw new InvalidOperationException("Autostartnyckeln finns inte.");
                    // A value that is already gone is not an error.
                    run.DeleteValue(entry.ApprovalName, throwOnMissingValue: false);
                    // Clears the StartupApproved value too, so no on/off record is left under that
                    // name.
                    RemoveApproval(entry);
                    break;
                }

            case StartupSource.UserFolder or StartupSource.CommonFolder:
                // For folder entries, Command holds the full shortcut path; on failure the
                // approval value is left untouched.
                if (!ShellFiles.MoveToRecycleBin(entry.Command))
                    throw new UnauthorizedAccessException("Genvägen kunde inte tas bort.");

                RemoveApproval(entry);
                break;

            case StartupSource.ScheduledTask:
                ScheduledTasks.Delete(entry.ApprovalName);
                break;

            default:
                // Store apps and any other source end here.
                throw new InvalidOperationException("Den här posten kan inte tas bort här.");
        }

        Log.Info($"Tog bort autostartpost: {entry.Name} ({entry.LocationText})");
    }

    /// <summary>The enabled/disabled flag Task Manager writes for each item.</summary>
    static void SetApproved(StartupEntry entry, bool enabled)
    {
        var (hive, subKey) = ApprovalLocation(entry.Source);

        // Byte 0 holds the flag; when disabling, bytes 4–11 get the current time as a FILETIME,
        // and an enabled value keeps them zero.
        var value = new byte[12];
        value[0] = enabled ? EnabledFlag : DisabledFlag;
        // GetBytes of a long yields exactly 8 bytes, filling index 4 through 11 of the 12-byte
        // array.
        if (enabled is false)
            BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(value, 4);

        // Approval keys are always opened in the 64-bit view; 32-bit Run entries are told apart by
        // the Run32 subkey instead.
        using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var approved = baseKey.CreateSubKey(ApprovedKey + subKey, true)!;
        approved.SetValue(entry.ApprovalName, value, RegistryValueKind.Binary);
    }

    /// <summary>
    /// Best effort: expected errors are ignored, so Remove still finishes and logs after the main
    /// item is gone.
    /// </summary>
    static void RemoveApproval(StartupEntry entry)
    {
        try
        {
            var (hive, subKey) = ApprovalLocation(entry.Source);
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var approved = baseKey.OpenSubKey(ApprovedKey + subKey, true);
            // A missing StartupApproved key gives null and nothing is deleted.
            approved?.DeleteValue(entry.ApprovalName, throwOnMissingValue: false);
        }
        catch (Exception ex) when (IsExpected(ex)) { }
    }

    static void ReadRegistry(RegistryHive hive, RegistryView view,
                              StartupSource source, List<StartupEntry> entries)
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, view);
            using var run = baseKey.OpenSubKey(RunKey);
            // No Run key means no entries from this source.
            if (run == null) return;

            foreach (var name in run.GetValueNames())
            {
                // Skips the key's default (unnamed) value.
                if (string.IsNullOrWhiteSpace(name)) continue;

                // Non-string values give null and are skipped.
                var command = run.GetValue(name) as string;
                if (string.IsNullOrWhiteSpace(command)) continue;

                var expanded = ExpandedFile(command);
                // A bare name such as "prog.exe" is not fully qualified, so it yields no file and
                // therefore no publisher.
                var file = Path.IsPathFullyQualified(expanded) && File.Exists(expanded) ? expanded : null;

                entries.Add(new StartupEntry(name, command, source, name,
                    IsEnabled(source, name), GetPublisher(file), file,
                    ScheduledTasks.IsMissing(expanded)));
            }
        }
        catch (Exception ex) when (IsExpected(ex)) { }
    }

    static void ReadFolder(string? folder, StartupSource source, List<StartupEntry> entries)
    {
        // GetFolderPath can return an empty string, which is treated like a missing folder.
        if (string.IsNullOrWhiteSpace(folder) || Directory.Exists(folder) is false) return;

        try
        {
            // Only files directly in the folder are listed, not subfolders.
            foreach (var file in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(file);
                if (name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;

                // Only .lnk files are resolved; any other file has no target and is never marked
                // broken.
                var target = file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? ShortcutTarget(file) : null;
                var broken = target is not null && ScheduledTasks.IsMissing(target);
                // The publisher comes from the target when it exists, otherwise from the file
                // itself, which GetPublisher rejects unless it ends in .exe.
                var program = target is not null && File.Exists(target) ? target : null;

                // Command and FilePath both hold the file path; ApprovalName keeps the extension,
                // e.g. "Tool.lnk", matching the name under StartupApproved.
                entries.Add(new StartupEntry(Path.GetFileNameWithoutExtension(file), file, source,
                    name, IsEnabled(source, name), GetPublisher(program ?? file), file,
                    broken));
            }
        }
        catch (Exception ex) when (IsExpected(ex)) { }
    }

    /// <summary>
    /// Unlike the other readers, nothing here catches exceptions.
    /// </summary>
    static void ReadScheduledTasks(List<StartupEntry> entries)
    {
        foreach (var task in ScheduledTasks.GetLogonTasks())
        {
            var file = task.ProgramFile is not null && File.Exists(task.ProgramFile) ? task.ProgramFile : null;
            entries.Add(new StartupEntry(task.Name, task.Command, StartupSource.ScheduledTask,
                task.Path, task.Enabled, GetPublisher(file), file,
                ScheduledTasks.IsMissing(task.ProgramFile)));
        }
    }

    static void ReadStoreApps(List<StartupEntry> entries)
    {
        foreach (var task in StoreApps.GetStartupTasks())
        {
            int? state = null;

            // No stored choice means the manifest's own decides.
            try
            {
                using var store = Registry.CurrentUser.OpenSubKey(
                    StoreStateKey + task.FamilyName + @"\" + task.TaskId);
                // A DWORD reads as int; a missing key or value, or any other value kind, leaves
                // null.
                state = store?.GetValue("State") as int?;
            }
            catch (Exception ex) when (IsExpected(ex)) { }

            // Example: 2 gives on, 1 gives off, 3 gives off and locked, 4 gives on and locked, 0
            // gives off, and null falls back to the default.
            var enabled = state is null ? task.EnabledByDefault
                                        : state is StoreEnabled or StoreEnabledByPolicy;
            var locked = state is StoreDisabledByPolicy or StoreEnabledByPolicy;

            // Command is only display text and FilePath is null, so the publisher comes from the
            // task data.
            entries.Add(new StartupEntry(task.AppName, task.FamilyName + " · " + task.TaskId,
                StartupSource.StoreApp, task.FamilyName + "|" + task.TaskId,
                enabled, string.IsNullOrWhiteSpace(task.Publisher) ? null : task.Publisher, null,
                IsLocked: locked));
        }
    }

    /// <summary>Whether Task Manager lets the item run; no recorded choice means on.</summary>
    static bool IsEnabled(StartupSource source, string approvalName)
    {
        // Called outside the try, so a source without an approval key throws to the caller; only
        // registry and folder readers call this.
        var (hive, subKey) = ApprovalLocation(source);

        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var approved = baseKey.OpenSubKey(ApprovedKey + subKey);
            // A missing key, a missing or non-binary value, or an empty array all mean on;
            // otherwise bit 0 of byte 0 decides, and expected errors also count as on.
            return approved?.GetValue(approvalName) is not byte[] { Length: > 0 } value ||
                   (value[0] & 1) == 0;
        }
        catch (Exception ex) when (IsExpected(ex)) { return true; }
    }

    /// <summary>StartupApproved key the source's entries are recorded in.</summary>
    static (RegistryHive Hive, string SubKey) ApprovalLocation(StartupSource source) => source switch
    {
        StartupSource.UserRegistry => (RegistryHive.CurrentUser, "Run"),
        StartupSource.MachineRegistry => (RegistryHive.LocalMachine, "Run"),
        StartupSource.MachineRegistry32 => (RegistryHive.LocalMachine, "Run32"),
        StartupSource.UserFolder => (RegistryHive.CurrentUser, "StartupFolder"),
        StartupSource.CommonFolder => (RegistryHive.LocalMachine, "StartupFolder"),
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };

    /// <summary>
    /// Mirrors the views GetAll reads, so Remove deletes from the same Run key the entry came from.
    /// </summary>
    static (RegistryHive Hive, RegistryView View) RegistryLocation(StartupSource source) => source switch
    {
        StartupSource.UserRegistry => (RegistryHive.CurrentUser, RegistryView.Registry64),
        StartupSource.MachineRegistry => (RegistryHive.LocalMachine, RegistryView.Registry64),
        StartupSource.MachineRegistry32 => (RegistryHive.LocalMachine, RegistryView.Registry32),
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };

    /// <summary>
    /// Takes the program part of the command line and expands variables such as %ProgramFiles%; a
    /// split that throws ArgumentException yields "".
    /// </summary>
    static string ExpandedFile(string command)
    {
        try
        {
            return Environment.ExpandEnvironmentVariables(CommandLine.Split(command).File);
        }
        catch (ArgumentException) { return ""; }
    }

    /// <summary>Reads a shortcut's target without loading a COM interop package.</summary>
    static string? ShortcutTarget(string shortcut)
    {
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            // A null result means the ProgID is not registered, and no target is read.
            if (shellType is null) return null;

            // Late binding through dynamic calls the COM object by name at run time.
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic link = shell.CreateShortcut(shortcut);
            string? target = link.TargetPath;

            // A shortcut with a blank target, such as one that does not point at a file, yields
            // null.
            return string.IsNullOrWhiteSpace(target) ? null : Environment.ExpandEnvironmentVariables(target);
        }
        catch (Exception ex)
        {
            // Every failure is logged and swallowed, so one bad shortcut does not stop the folder
            // listing.
            Log.Warning($"Genvägen {shortcut} kunde inte läsas: {ex.Message}");
            return null;
        }
    }

    static string? GetPublisher(string? file)
    {
        // Only existing .exe files are queried; any other input gives null.
        if (file is null || file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) is false ||
            File.Exists(file) is false)
            return null;

        try
        {
            var publisher = System.Diagnostics.FileVersionInfo.GetVersionInfo(file).CompanyName?.Trim();
            // Whitespace-only company names become null after trimming.
            return string.IsNullOrEmpty(publisher) ? null : publisher;
        }
        catch (Exception ex) when (IsExpected(ex)) { return null; }
    }

    /// <summary>
    /// Only these errors are swallowed by the readers and RemoveApproval; anything else propagates
    /// to the caller.
    /// </summary>
    static bool IsExpected(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or System.Security.SecurityException;
}
