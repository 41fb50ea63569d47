namespace PcCleaner.Core.Cleaning;

/// <summary>
/// Files inside one or more folders. Only the contents are touched: the folders
/// themselves remain, since another program may still need them.
/// </summary>
public sealed class FolderContentsTarget : CleanTarget
{
    /// <summary>
    /// Called on every enumeration, so roots are re-read each scan and clean rather than fixed at
    /// construction.
    /// </summary>
    private readonly Func<IEnumerable<string>> _roots;
    private readonly Func<bool> _isAvailable;
    private readonly string _pattern;
    private readonly bool _recursive;
    private readonly bool _removeEmptyFolders;
    private readonly TimeSpan _minAge;
    private readonly bool _recycle;
    private readonly Func<IEnumerable<string>>? _extraFiles;

    public FolderContentsTarget(
        string name,
        string description,
        Func<IEnumerable<string>> roots,
        string pattern = "*",
        bool recursive = true,
        bool removeEmptyFolders = true,
        TimeSpan minAge = default,
        bool requiresAdmin = false,
        bool selectedByDefault = true,
        Func<bool>? isAvailable = null,
        bool recycle = false,
        IReadOnlyList<string>? processNames = null,
        Func<IEnumerable<string>>? extraFiles = null)
        : base(name, description, requiresAdmin, selectedByDefault, processNames)
    {
        _roots = roots;
        _pattern = pattern;
        _recursive = recursive;
        _removeEmptyFolders = removeEmptyFolders;
        _minAge = minAge;
        _isAvailable = isAvailable;
        _recycle = recycle;
        _extraFiles = extraFiles;
    }

    /// <summary>
    /// With no availability test supplied, the target always counts as available.
    /// </summary>
    public override bool IsAvailable => _isAvailable?.Invoke() ?? true;

    public override bool UsesRecycleBin => _recycle;

    public override IReadOnlyList<string> Locations =>
        SafeRoots().Concat(ExtraFiles().Select(f => f.FullName)).ToList();

    public override ScanResult Scan(CancellationToken ct)
    {
        long bytes = 0;
        int files = 0;
        foreach (var file in EnumerateCandidates())
        {
            ct.ThrowIfCancellationRequested();
            bytes += SafeLength(file);
            files++;
        }
        return new ScanResult(bytes, files, false);
    }

    public override CleanResult Clean(IProgress<int>? progress, CancellationToken ct)
    {
        long bytes = 0;
        int deleted = 0;
        int skipped = 0;
        int done = 0;

        // The list is fixed before anything is deleted so that the progress
        // count and the candidates match.
        foreach (var file in EnumerateCandidates().ToList())
        {
            if (ct.IsCancellationRequested) break;
            try
            {
                // Length is read before deletion, since afterwards the file is gone and the size
                // cannot be read.
                long length = file.Length;
                if (_recycle)
                {
                    // A failed move to the bin counts as skipped, not as an error, and its bytes
                    // are not added.
                    if (ShellFiles.MoveToRecycleBin(file.FullName))
                    {
                        bytes += length;
                        deleted++;
                    }
                    else skipped++;
                }
                else
                {
                    // Delete refuses read-only files, so the attribute is cleared first.
                    if (file.IsReadOnly) file.IsReadOnly = false;
                    file.Delete();
                    bytes += length;
                    deleted++;
                }
            }
            catch (Exception ex) when (FileSystemSafety.IsExpected(ex))
            {
                skipped++;
            }

            // Progress is reported every 100 files and once more after the loop, so the final
            // count always reaches the listener even when it is not a multiple of 100.
            if (++done % 100 == 0) progress?.Report(done);
        }
        progress?.Report(done);

        // Empty folders are only pruned after a full pass; a cancelled run leaves the folder tree
        // as it was.
        if (_removeEmptyFolders && !ct.IsCancellationRequested)
            RemoveEmptyFolders();

        return new CleanResult(bytes, deleted, skipped);
    }

    public override IReadOnlyList<FileItem> LargestFiles(int count, CancellationToken ct)
    {
        // A min-heap keyed on size keeps only the largest files: each time it grows past count the
        // smallest is dropped. With count 3 and sizes 5, 9, 2, 7 the heap ends holding 5, 7, 9.
        var heap = new PriorityQueue<FileItem, long>();
        foreach (var file in EnumerateCandidates())
        {
            ct.ThrowIfCancellationRequested();
            long length = SafeLength(file);
            heap.Enqueue(new FileItem(file.FullName, length, SafeModified(file)), length);
            if (heap.Count > count) heap.Dequeue();
        }

        var result = new List<FileItem>(heap.Count);
        while (heap.Count > 0) result.Add(heap.Dequeue());
        // Dequeue yields smallest first, so the list is reversed to put the largest first.
        result.Reverse();
        return result;
    }

    // --- internals ---------------------------------------------------

    private EnumerationOptions Options => new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = _recursive,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    /// <summary>
    /// With a zero minimum age this is simply now; the age filters test _minAge before using it.
    /// </summary>
    private DateTime Cutoff => DateTime.UtcNow - _minAge;

    /// <summary>
    /// Roots that turn out to lie inside other roots are dropped so that a file
    /// is not scanned twice.
    /// </summary>
    private List<string> SafeRoots()
    {
        var roots = _roots()
            .Where(FileSystemSafety.IsSafeRoot)
            .Select(r => Path.TrimEndingDirectorySeparator(Path.GetFullPath(r)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A root strictly below another is dropped. The separator is appended so that C:\Temp2 is
        // not taken to lie inside C:\Temp.
        return roots
            .Where(r => !roots.Any(other => other != r &&
                r.StartsWith(other + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    private IEnumerable<FileInfo> EnumerateCandidates()
    {
        var cutoff = Cutoff;
        foreach (var root in SafeRoots())
        {
            // EnumerateFiles with IgnoreInaccessible skips folders that vanish
            // mid-walk instead of aborting, but the call itself can still throw
            // if the folder disappears before we get there; Enumerate soaks that
            // one-off error so a scan never aborts for it.
            var files = FileSystemSafety.Enumerate(() =>
                new DirectoryInfo(root).EnumerateFiles(_pattern, Options));

            foreach (var file in files)
            {
                // Files written after the cutoff are left out; with no minimum age every file is a
                // candidate.
                if (_minAge > TimeSpan.Zero && SafeModifiedUtc(file) > cutoff) continue;
                yield return file;
            }
        }

        foreach (var file in ExtraFiles())
        {
            if (_minAge > TimeSpan.Zero && SafeModifiedUtc(file) > cutoff) continue;
            yield return file;
        }
    }

    /// <summary>
    /// Extra files handed over by the category. They are filtered through
    /// FileSystemSafety like everything else, so that a mistake at the call
    /// site cannot reach outside the user's data.
    /// </summary>
    private IEnumerable<FileInfo> ExtraFiles()
    {
        if (_extraFiles is null) yield break;
        foreach (var path in _extraFiles())
        {
            FileInfo? file = null;
            try
            {
                // Resolved once so that the attribute test and the yielded
                // value cannot disagree.
                var candidate = new FileInfo(path);
                // Reparse points are refused so that a link cannot lead deletion outside the
                // intended folder.
                if (candidate.Exists
                    && !candidate.Attributes.HasFlag(FileAttributes.ReparsePoint)
                    && FileSystemSafety.IsSafeRoot(candidate.DirectoryName))
                    file = candidate;
            }
            catch (Exception ex) when (FileSystemSafety.IsExpected(ex) || ex is ArgumentException or NotSupportedException)
            {
                // A missing file is not a problem in its own right.
            }
            if (file is not null) yield return file;
        }
    }

    private static long SafeLength(FileInfo file) => Safely(() => file.Length);

    private static DateTime SafeModified(FileInfo file) => Safely(() => file.LastWriteTime);

    // An unreadable date counts as recent, so the file is left alone.
    private static DateTime SafeModifiedUtc(FileInfo file) => Safely(() => file.LastWriteTimeUtc, DateTime.MaxValue);

    /// <summary>
    /// The file may have been deleted between the walk and this call; that is
    /// expected and must not abort the scan.
    /// </summary>
    private static T Safely<T>(Func<T> read, T fallback = default) where T : struct
    {
        try { return read(); }
        catch (Exception ex) when (FileSystemSafety.IsExpected(ex)) { return fallback; }
    }

    /// <summary>
    /// Deletes only empty folders below the roots. When a minimum age is set,
    /// only folders not touched recently are removed so as not to disturb a
    /// program running right now.
    /// </summary>
    private void RemoveEmptyFolders()
    {
        var cutoff = Cutoff;
        foreach (var root in SafeRoots())
        {
            // Deepest first, roots themselves are never removed.
            var dirs = FileSystemSafety
                .Enumerate(() => new DirectoryInfo(root).EnumerateDirectories("*", Options))
                .Where(d => _minAge <= TimeSpan.Zero || d.LastWriteTimeUtc <= cutoff)
                .Select(d => d.FullName)
                .OrderByDescending(path => path.Length)
                .ToList();

            foreach (var path in dirs)
            {
                // Non-recursive delete fails on any folder that still holds something, so only
                // empty folders go.
                try { Directory.Delete(path, recursive: false); }
                catch (Exception ex) when (FileSystemSafety.IsExpected(ex))
                {
                    // Not empty, or vanished already: both fine.
                }
            }
        }
    }
}
