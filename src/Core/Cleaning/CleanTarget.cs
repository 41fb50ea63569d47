using System.Diagnostics;

namespace PcCleaner.Core.Cleaning;

/// <summary>What a scan found: bytes and files, or a size that cannot be known in advance.</summary>
public sealed record ScanResult(long Bytes, int Files, bool SizeUnknown = false);

/// <summary>What a clean removed, and how many files it had to leave.</summary>
public sealed record CleanResult(long BytesFreed, int FilesDeleted, int FilesSkipped);

/// <summary>One file, as listed among a category's or a drive's largest files.</summary>
public sealed record FileItem(string Path, long Bytes, DateTime Modified);

/// <summary>
/// One cleaning category: what it is called, where it looks, and how it scans and cleans.
/// </summary>
public abstract class CleanTarget
{
    private readonly IReadOnlyList<string> _processNames;

    protected CleanTarget(string name, string description, bool requiresAdmin = false,
        bool selectedByDefault = true, IReadOnlyList<string>? processNames = null)
    {
        Name = name;
        Description = description;
        RequiresAdmin = requiresAdmin;
        SelectedByDefault = selectedByDefault;
        _processNames = processNames ?? [];
    }

    /// <summary>Unique among the categories; the saved selection is keyed by it.</summary>
    public string Name { get; }

    public string Description { get; }

    public bool RequiresAdmin { get; }

    public bool SelectedByDefault { get; }

    /// <summary>Whether the category applies to this computer at all.</summary>
    public virtual bool IsAvailable => true;

    /// <summary>Whether cleaning moves files to the recycle bin instead of deleting them.</summary>
    public virtual bool UsesRecycleBin => false;

    /// <summary>The places the category cleans, as shown to the user.</summary>
    public abstract IReadOnlyList<string> Locations { get; }

    public abstract ScanResult Scan(CancellationToken ct);

    public abstract CleanResult Clean(IProgress<int>? progress, CancellationToken ct);

    /// <summary>The largest files a clean would remove, largest first; none by default.</summary>
    public virtual IReadOnlyList<FileItem> LargestFiles(int count, CancellationToken ct) => [];

    /// <summary>Those of the category's programs that are running now and may hold its files open.</summary>
    public IReadOnlyList<string> RunningProcesses() => _processNames.Where(IsRunning).ToList();

    private static bool IsRunning(string processName)
    {
        var processes = Process.GetProcessesByName(processName);
        foreach (var process in processes) process.Dispose();
        return processes.Length > 0;
    }
}
