/*
 * Lets the user pick a fixed or removable drive, scans it on a background task into a folder tree,
 * and then browses that tree one folder at a time or as a list of the largest files the scan
 * found. ScanAsync stores the result and the current node. Every change of view goes through
 * RefreshEntries, which rebuilds Entries from the current node's child folders plus the files read
 * straight from disk, sorted by size. RecycleAsync moves the selected entry to the recycle bin
 * after a confirmation and subtracts its size from the tree, so the list stays correct without a
 * new scan.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using PcCleaner.Core;
using PcCleaner.Core.Cleaning;
using PcCleaner.Core.DiskAnalysis;
using PcCleaner.Dialogs;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

/// <summary>En rad i listan: en undermapp eller en enskild fil.</summary>
public sealed class DiskEntry
{
    /// <summary>
    /// The caller computes percent relative to the current folder or the drive root. A null
    /// location becomes an empty string, so HasLocation is false for every row outside the
    /// largest-files list.
    /// </summary>
    public DiskEntry(string name, string fullPath, long size, double percent,
        FolderNode? folder, int files, DateTime? modified, string? location = null)
    {
        Name = name;
        FullPath = fullPath;
        Size = size;
        Percent = percent;
        Folder = folder;
        Files = files;
        Modified = modified;
        Location = location ?? "";
    }

    public string Name { get; }

    public string FullPath { get; }

    public long Size { get; }

    public double Percent { get; }

    /// <summary>Noden i trädet – bara om raden är en mapp.</summary>
    public FolderNode? Folder { get; }

    public bool IsFolder => Folder is not null;

    public int Files { get; }

    public DateTime? Modified { get; }

    /// <summary>Mappen som filen ligger i – bara i listan med allra största filerna.</summary>
    public string Location { get; }

    public bool HasLocation => Location.Length > 0;

    /// <summary>
    /// The two glyph strings pick different icons for folder rows and file rows.
    /// </summary>
    public string Glyph => IsFolder ? "\uE8B7" : "\uE8A5";

    public string SizeText => ByteSize.Format(Size);

    /// <summary>
    /// Shares below 0.1 show nothing, so tiny items don't clutter the column. For example, 0.05
    /// gives an empty string and 12.34 gives "12.3 %".
    /// </summary>
    public string PercentText => Percent >= 0.1 ? $"{Percent:0.#} %" : "";

    /// <summary>
    /// Only folder rows show a count. A folder the scan could not read shows the no-permission text
    /// instead of a number. The null-forgiving access is reached only when IsFolder is true.
    /// </summary>
    public string FilesText => IsFolder ? (Folder!.Inaccessible ? "Ingen behörighet" : $"{Files:N0}") : "";

    public string ModifiedText => Modified?.ToString("yyyy-MM-dd") ?? "";
}

/// <summary>En diskenhet som kan skannas.</summary>
public sealed record DriveOption(string Root, string Text)
{
    public override string ToString() => Text;
}

/// <summary>Analysen: hur plats på en vald enhet är fördelad.</summary>
public sealed class DiskAnalysisViewModel : ObservableObject
{
    public ObservableCollection<DriveOption> Drives { get; } = [];

    /// <summary>Innehållet i nuvarande mapp, sorterat med det största först.</summary>
    public ObservableCollection<DiskEntry> Entries { get; } = [];

    public DiskAnalysisViewModel()
    {
        LoadDrives();
        ScanCommand = new AsyncRelayCommand(ScanAsync, () => !IsBusy && SelectedDrive is not null);

        // Cancel is enabled only while a scan owns a token source that has not been cancelled yet.
        // RecycleAsync sets IsBusy without creating one, so a move to the recycle bin cannot be
        // cancelled.
        CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy && _cts is { IsCancellationRequested: false });
        // Going up is disabled in the largest-files view and at the drive root, where Parent is
        // null.
        UpCommand = new RelayCommand(GoUp, () => !IsBusy && !ShowLargestFiles && _current?.Parent is not null);
        OpenCommand = new RelayCommand(OpenSelected, () => !IsBusy && SelectedEntry is not null);
        // Unlike the other commands, this one stays usable while busy and falls back to the
        // current folder when no row is selected.
        ShowInExplorerCommand = new RelayCommand(ShowInExplorer, () => SelectedEntry is not null || _current is not null);
        RecycleCommand = new AsyncRelayCommand(RecycleAsync, () => !IsBusy && SelectedEntry is not null);
        RestartAsAdminCommand = new RelayCommand(() => AdminActions.Restart(Title));
    }

    public string Title => "Diskanalys";

    public AsyncRelayCommand ScanCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand UpCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand ShowInExplorerCommand { get; }
    public AsyncRelayCommand RecycleCommand { get; }
    public RelayCommand RestartAsAdminCommand { get; }

    public bool ShowAdminBanner => !AdminHelper.IsRunningAsAdmin;

    public bool HasResult => _result is not null;

    private DriveOption? _selectedDrive;

    public DriveOption? SelectedDrive
    {
        get => _selectedDrive;
        set => SetProperty(ref _selectedDrive, value);
    }

    private DiskEntry? _selectedEntry;

    public DiskEntry? SelectedEntry
    {
        get => _selectedEntry;
        set => SetProperty(ref _selectedEntry, value);
    }

    private bool _isBusy;

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    private string _statusText = "Välj en enhet och klicka på Analysera för att se vad som tar plats.";

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    private bool _showLargestFiles;
    private DiskScanResult? _result;
    private FolderNode? _current;
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Byter vy mellan mapparna och de allra största filerna. Ingen skanning
    /// behövs – trädet blir kvar, så det går fint att växla fram och tillbaka.
    /// </summary>
    public bool ShowLargestFiles
    {
        get => _showLargestFiles;
        set
        {
            // ShowFolders is notified and the list is rebuilt only when SetProperty reports an
            // actual change of value.
            if (SetProperty(ref _showLargestFiles, value))
            {
                OnPropertyChanged(nameof(ShowFolders));
                RefreshEntries();
            }
        }
    }

    /// <summary>Mappvyn, som flikknappen kopplas mot.</summary>
    public bool ShowFolders { get => !ShowLargestFiles; set => ShowLargestFiles = !value; }

    /// <summary>Sökvägen högst upp: nuvarande mapp.</summary>
    public string PathText => ShowLargestFiles
        ? $"De {_result?.LargestFiles.Count ?? 0} största filerna på {_result?.Root.FullPath}"
        : _current?.FullPath ?? "";

    public string CurrentSizeText => _current is null ? "" : $"{ByteSize.Format(_current.Size)} · {_current.Files:N0} filer";

    /// <summary>Enheterna som kan väljas i listrutan.</summary>
    private void LoadDrives()
    {
        // Drives that are not ready, or are of a type other than fixed or removable, are skipped.
        // A drive that throws an IO or access error while its label or sizes are read is dropped
        // silently.
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady || (drive.DriveType is not DriveType.Fixed and not DriveType.Removable))
                    continue;

                // A blank volume label is replaced by a generic name that depends on the drive
                // type.
                string label = string.IsNullOrWhiteSpace(drive.VolumeLabel)
                    ? drive.DriveType == DriveType.Removable ? "Flyttbar disk" : "Lokal disk"
                    : drive.VolumeLabel;
                Drives.Add(new DriveOption(
                    drive.RootDirectory.FullName,
                    $"{label} ({drive.Name.TrimEnd('\\')}) – {ByteSize.Format(drive.TotalSize - drive.TotalFreeSpace)} " +
                    $"använt av {ByteSize.Format(drive.TotalSize)}"));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        // The drive holding the system directory is preselected, with roots compared
        // case-insensitively. If it is missing, the first drive is used. With no drives the
        // selection stays null, which keeps ScanCommand disabled.
        string system = Path.GetPathRoot(Environment.SystemDirectory) ?? "";
        SelectedDrive = Drives.FirstOrDefault(d => string.Equals(d.Root, system, StringComparison.OrdinalIgnoreCase))
            ?? Drives.FirstOrDefault();
    }

    private async Task ScanAsync()
    {
        // The drive is captured up front, so changing the selection during a scan does not change
        // which root is scanned.
        var drive = SelectedDrive;
        if (drive is null) return;

        IsBusy = true;
        // Each scan gets a new token source. The finally block disposes it and sets it to null,
        // and that is what disables CancelCommand again.
        _cts = new CancellationTokenSource();
        CancellationToken ct = _cts.Token;
        // Only the visible list is cleared. _result and _current are kept so that a cancelled scan
        // can show the previous view again.
        Entries.Clear();
        StatusText = "Analyserar…";

        try
        {
            // Progress<T> captures the UI context when it is created here, so StatusText is
            // updated on that context even though the scan runs on a worker thread.
            var progress = new Progress<DiskScanProgress>(p => StatusText = $"Analyserar… {p.Folders:N0} mappar, {p.Files:N0} filer, {ByteSize.Format(p.Bytes)}\n{p.Current}");
            DiskScanResult result = await Task.Run(() => DiskScanner.Scan(drive.Root, progress, ct), ct);

            _result = result;
            _current = result.Root;
            // Setting this to false rebuilds the list only if the largest-files view was active.
            // The explicit RefreshEntries below covers the case where the folder view was already
            // shown.
            ShowLargestFiles = false;
            OnPropertyChanged(nameof(HasResult));
            RefreshEntries();

            // A notice about unreadable folders is added only when some were skipped. The hint to
            // restart as administrator is included only when not already elevated.
            string skipped = result.InaccessibleFolders > 0
                ? $" {result.InaccessibleFolders:N0} mappar kunde inte läsas{(AdminHelper.IsRunningAsAdmin ? "" : " – starta om som administratör för att se allt")}."
                : "";
            StatusText =
                $"Klart på {result.Duration.TotalSeconds:0} sekunder: {ByteSize.Format(result.Root.Size)} i {result.Root.Files:N0} filer.{skipped} Dubbelklicka på en mapp för att se vad den innehåller.";
            Log.Info($"Diskanalys av {drive.Root}: {ByteSize.Format(result.Root.Size)}, {result.Root.Files} filer, {result.Duration.TotalSeconds:0} s.");
        }
        catch (OperationCanceledException)
        {
            StatusText = "Analysen avbröts.";
            // The list was cleared when the scan began; the previous result, if any, is shown again.
            RefreshEntries();
        }
        finally
        {
            IsBusy = false;
            _cts.Dispose();
            _cts = null;
        }
    }

    /// <summary>Markera en rad och sen dubbelklicka för att gå in i mappen.</summary>
    public void OpenSelected()
    {
        var entry = SelectedEntry;
        if (entry is null) return;

        // Only folder rows in the folder view are entered. File rows, and every row in the
        // largest-files view, are shown in Explorer instead.
        if (entry.Folder is not null && !ShowLargestFiles)
        {
            _current = entry.Folder;
            RefreshEntries();
        }
        else
        {
            ShowInExplorer();
        }
    }

    private void GoUp()
    {
        var parent = _current?.Parent;
        if (parent is not null)
        {
            // The child's path is remembered so that, after moving up, the folder the user came
            // from is selected in the parent's list.
            string from = _current!.FullPath;
            _current = parent;
            RefreshEntries();
            SelectedEntry = Entries.FirstOrDefault(e => e.FullPath == from);
        }
    }

    private void RefreshEntries()
    {
        Entries.Clear();
        SelectedEntry = null;
        OnPropertyChanged(nameof(PathText));
        OnPropertyChanged(nameof(CurrentSizeText));
        // Before any scan, only the header texts are refreshed and the list stays empty.
        if (_result is null) return;

        if (ShowLargestFiles)
        {
            // Math.Max guards against division by zero. For an empty root of size 0 the divisor
            // becomes 1, and every percent is 0.
            long total = Math.Max(1, _result.Root.Size);
            // Files deleted since the scan, including ones moved to the recycle bin, are left out
            // by checking that they still exist.
            foreach (FileItem file in _result.LargestFiles.Where(f => File.Exists(f.Path)))
            {
                Entries.Add(new DiskEntry(Path.GetFileName(file.Path), file.Path, file.Bytes,
                    100.0 * file.Bytes / total, null, 0, file.Modified, Path.GetDirectoryName(file.Path)));
            }
            return;
        }

        var folder = _current;
        if (folder is null) return;

        long size = Math.Max(1, folder.Size);
        var rows = new List<DiskEntry>();
        // Folder rows take their sizes and file counts from the scanned tree.
        rows.AddRange(folder.Children.Select(c =>
            new DiskEntry(c.Name, c.FullPath, c.Size, 100.0 * c.Size / size, c, c.Files, null)));

        // Filerna i mappen själva. De får plats i samma lista, men de hämtas
        // direkt från mappen.
        try
        {
            // AttributesToSkip is set to None so that hidden and system files are listed; the
            // default options skip them. IgnoreInaccessible skips entries that cannot be read
            // instead of throwing.
            var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
            foreach (var file in new DirectoryInfo(folder.FullPath).EnumerateFiles("*", options))
            {
                try
                {
                    // File sizes are read now rather than taken from the scan, so they can differ
                    // from the tree's totals. A file whose length cannot be read is left out.
                    rows.Add(new DiskEntry(file.Name, file.FullName, file.Length, 100.0 * file.Length / size, null, 0, file.LastWriteTime));
                }
                catch (Exception ex) when (FileSystemSafety.IsExpected(ex))
                {
                }
            }
        }
        catch (Exception ex) when (FileSystemSafety.IsExpected(ex))
        {
        }

        // Folders and files are mixed in one list, ordered by size with the largest first.
        foreach (DiskEntry row in rows.OrderByDescending(r => r.Size))
            Entries.Add(row);
    }

    /// <summary>Öppna den markerade mappen eller filen i Utforskaren.</summary>
    private void ShowInExplorer()
    {
        string? path = SelectedEntry?.FullPath ?? _current?.FullPath;
        if (path is null) return;

        try
        {
            // /select öppnar mappen med filen markerad; annars öppnas mappen som den är.
            string args = File.Exists(path) || (SelectedEntry is not null && Directory.Exists(path))
                ? $"/select,\"{path}\""
                : $"\"{path}\"";
            // A failure to start Explorer is only logged, never shown to the user.
            Process.Start(new ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning("Utforskaren kunde inte öppnas: " + ex.Message);
        }
    }

    /// <summary>
    /// Flyttar markerad fil eller mapp till papperskorgen, så att den går att återställa.
    /// </summary>
    private async Task RecycleAsync()
    {
        DiskEntry? entry = SelectedEntry;
        if (entry is null) return;

        // Paths that WhyProtected rejects are refused, and the returned reason is shown in an info
        // dialog.
        string? blocked = ProtectedPaths.WhyProtected(entry.FullPath);
        if (blocked is not null)
        {
            Dialog.Show($"{entry.Name} kan inte tas bort här", blocked, DialogKind.Info);
            return;
        }

        string what = entry.IsFolder ? $"mappen {entry.Name} med {entry.Files:N0} filer" : "filen " + entry.Name;
        string extra = ProtectedPaths.IsInAppData(entry.FullPath)
            ? "\n\nObs! Den ligger i AppData, där program sparar inställningar och data. Ta bara bort den om du vet att programmet inte används längre."
            : "";
        // The first letter of the description is capitalised for the dialog text. For example,
        // "filen a.txt" becomes "Filen a.txt".
        bool yes = Dialog.Confirm(
            $"Flytta {ByteSize.Format(entry.Size)} till papperskorgen?",
            $"{char.ToUpperInvariant(what[0])}{what[1..]} flyttas till papperskorgen och kan återställas därifrån.\n\n{entry.FullPath}{extra}",
            "Flytta till papperskorgen",
            DialogKind.Warning,
            "Avbryt");
        if (!yes)
            return;

        // IsBusy disables scanning, opening and recycling until the move finishes. The finally
        // block resets it on every path, including an early return.
        IsBusy = true;
        try
        {
            // The move runs on a worker thread. A false result shows a warning and leaves the tree
            // unchanged.
            bool ok = await Task.Run(() => ShellFiles.MoveToRecycleBin(entry.FullPath));
            if (!ok)
            {
                Dialog.Show("Det gick inte att flytta", "Filen eller något i mappen används just nu, eller så saknas behörighet. Stäng programmen som använder den och försök igen.", DialogKind.Warning);
                return;
            }

            Log.Info($"Diskanalys: flyttade {entry.FullPath} ({ByteSize.Format(entry.Size)}) till papperskorgen.");

            // Uppdatera trädet så storlekarna blir rätt utan ny skanning.
            if (_result is not null)
            {
                // A folder row is detached from its parent, and the parent's totals are reduced by
                // the folder's size and file count. A file row is instead looked up by its
                // directory, which can differ from the current folder in the largest-files view,
                // and that folder loses its size and one file.
                if (entry.Folder is not null)
                {
                    entry.Folder.Parent?.Children.Remove(entry.Folder);
                    entry.Folder.Parent?.Subtract(entry.Size, entry.Files);
                }
                else if (Path.GetDirectoryName(entry.FullPath) is { } dir && _result.Root.Find(dir) is { } folder)
                {
                    folder.Subtract(entry.Size, 1);
                }
            }

            StatusText = $"{entry.Name} flyttades till papperskorgen ({ByteSize.Format(entry.Size)}).";
            // The rebuild drops the moved item, because it is no longer among the tree's children
            // or found on disk.
            RefreshEntries();
        }
        finally
        {
            IsBusy = false;
        }
    }
}
