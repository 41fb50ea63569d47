using System.Diagnostics;
using PcCleaner.Core.Cleaning;

namespace PcCleaner.Core.DiskAnalysis;

/// <summary>What a disk scan found.</summary>
/// <param name="LargestFiles">The largest files below the root, largest first.</param>
public sealed record DiskScanResult(FolderNode Root, IReadOnlyList<FileItem> LargestFiles, int InaccessibleFolders,
    TimeSpan Duration);

/// <summary>Running counts while a scan goes on, and the folder it is reading.</summary>
public sealed record DiskScanProgress(int Folders, int Files, long Bytes, string Current);

/// <summary>Walks a folder tree once and measures what every folder holds.</summary>
public static class DiskScanner
{
    private const int LargestCount = 100;
    private static readonly TimeSpan ReportInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Makes a FolderNode for every folder under root, without following junctions or symbolic
    /// links. A folder that cannot be read is kept, marked Inaccessible, and the walk goes on.
    /// Throws OperationCanceledException once ct is cancelled.
    /// </summary>
    public static DiskScanResult Scan(string root, IProgress<DiskScanProgress> progress, CancellationToken ct)
    {
        var walk = new Walk(progress, ct);
        var node = walk.Read(new DirectoryInfo(root), null);
        walk.Report(node.FullPath, force: true);

        var largest = new List<FileItem>(walk.Largest.Count);
        while (walk.Largest.Count > 0) largest.Add(walk.Largest.Dequeue());
        // The min-heap yields the smallest first.
        largest.Reverse();
        return new DiskScanResult(node, largest, walk.Inaccessible, walk.Elapsed);
    }

    private sealed class Walk(IProgress<DiskScanProgress> progress, CancellationToken ct)
    {
        private static readonly EnumerationOptions Options = new()
        {
            IgnoreInaccessible = false,
            RecurseSubdirectories = false,
            AttributesToSkip = 0
        };

        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private TimeSpan _lastReport;
        private int _folders;
        private int _files;
        private long _bytes;

        /// <summary>A min-heap on size that keeps only the largest files.</summary>
        public PriorityQueue<FileItem, long> Largest { get; } = new();

        public int Inaccessible { get; private set; }

        public TimeSpan Elapsed => _clock.Elapsed;

        public FolderNode Read(DirectoryInfo folder, FolderNode? parent)
        {
            ct.ThrowIfCancellationRequested();
            var node = new FolderNode(folder.Name, folder.FullName, parent);
            _folders++;

            try
            {
                foreach (var entry in folder.EnumerateFileSystemInfos("*", Options))
                {
                    if (entry is DirectoryInfo sub)
                    {
                        // Junctions and symbolic links point at folders counted elsewhere, or at
                        // themselves.
                        if (sub.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
                        var child = Read(sub, node);
                        node.Children.Add(child);
                        node.Add(child.Size, child.Files);
                    }
                    else if (entry is FileInfo file)
                    {
                        AddFile(node, file);
                    }
                    Report(folder.FullName);
                }
            }
            catch (Exception ex) when (FileSystemSafety.IsExpected(ex))
            {
                node.Inaccessible = true;
                Inaccessible++;
            }
            return node;
        }

        private void AddFile(FolderNode node, FileInfo file)
        {
            long length;
            DateTime modified;
            try
            {
                length = file.Length;
                modified = file.LastWriteTime;
            }
            catch (Exception ex) when (FileSystemSafety.IsExpected(ex))
            {
                // Gone since the folder was listed.
                return;
            }

            node.Add(length, 1);
            _files++;
            _bytes += length;
            Largest.Enqueue(new FileItem(file.FullName, length, modified), length);
            if (Largest.Count > LargestCount) Largest.Dequeue();
        }

        /// <summary>Reports a few times a second, not per file, unless forced.</summary>
        public void Report(string current, bool force = false)
        {
            if (!force && _clock.Elapsed - _lastReport < ReportInterval) return;
            _lastReport = _clock.Elapsed;
            progress.Report(new DiskScanProgress(_folders, _files, _bytes, current));
        }
    }
}
