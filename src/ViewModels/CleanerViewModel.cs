/*
 * Runs the cleaning page: builds one category view model per available target with its saved
 * selection, then runs analyse and clean passes through the categories one at a time on the thread
 * pool, updating progress, summary text and drive usage. Both passes set IsBusy and create one
 * CancellationTokenSource at the start, which Cancel signals and which is disposed in a finally
 * block. Command enablement is derived from these. Selection changes raised by the categories are
 * saved to settings and refresh the summary. Cleaning first passes through confirmation dialogs,
 * may create a restore point, then records history and reports the result.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;

using PcCleaner.Core;
using PcCleaner.Core.Cleaning;
using PcCleaner.Core.Storage;
using PcCleaner.Core.SystemTools;
using PcCleaner.Dialogs;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

public sealed class CleanerViewModel : ObservableObject
{
    private bool _isBusy;
    private double _driveUsedPercent;
    private double _progress;
    private CancellationTokenSource? _cts;
    private string _summaryText = "Klicka på Analysera för att se hur mycket som kan rensas.";
    private string _driveText = "";
    private string _historyText = CleanHistory.SummaryText;

    public ObservableCollection<CleanCategoryViewModel> Categories { get; } = [];

    /// <summary>Vanligt förekommande program → namn som visas i listan över öppna program.</summary>
    private static readonly Dictionary<string, string> ProcessDisplayNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chrome"] = "Google Chrome",
        ["msedge"] = "Microsoft Edge",
        ["brave"] = "Brave",
        ["firefox"] = "Firefox",
        ["ms-teams"] = "Teams",
        ["Teams"] = "Teams",
        ["discord"] = "Discord",
        ["Spotify"] = "Spotify",
    };

    public CleanerViewModel()
    {
        IsAdmin = AdminHelper.IsRunningAsAdmin;

        var savedSelection = AppSettings.Current.CategorySelection;
        // Only targets reporting IsAvailable get a category, kept in the order CreateDefault
        // returns them.
        foreach (var target in CleanTargets.CreateDefault().Where(t => t.IsAvailable))
        {
            savedSelection.TryGetValue(target.Name, out var saved);
            // ContainsKey separates a saved false from a name that was never saved, because
            // TryGetValue yields false for both. Passing null lets the target's default apply.
            var category = new CleanCategoryViewModel(target, IsAdmin, savedSelection.ContainsKey(target.Name) ? saved : null);
            // The subscription lets selection changes be saved and the summary refreshed in
            // OnCategoryChanged.
            category.PropertyChanged += OnCategoryChanged;
            Categories.Add(category);
        }

        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, () => !IsBusy);
        CleanCommand = new AsyncRelayCommand(CleanAsync,
            () => !IsBusy && SelectedToClean.Any());
        // Cancel can be requested once per pass; after that the token reports cancellation and the
        // command disables.
        CancelCommand = new RelayCommand(Cancel, () => IsBusy && _cts is { IsCancellationRequested: false });
        RestartAsAdminCommand = new RelayCommand(() => AdminActions.Restart(Title));

        UpdateDriveInfo();
    }

    public string Title => "Rensning";

    public AsyncRelayCommand AnalyzeCommand { get; }
    public AsyncRelayCommand CleanCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand RestartAsAdminCommand { get; }

    public bool IsAdmin { get; }

    /// <summary>
    /// The banner appears only when the process is not elevated and at least one listed category
    /// needs admin rights.
    /// </summary>
    public bool ShowAdminBanner => !IsAdmin && Categories.Any(c => c.Target.RequiresAdmin);

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    public string HistoryText
    {
        get => _historyText;
        private set => SetProperty(ref _historyText, value);
    }

    public string DriveText
    {
        get => _driveText;
        private set => SetProperty(ref _driveText, value);
    }

    public double DriveUsedPercent
    {
        get => _driveUsedPercent;
        private set => SetProperty(ref _driveUsedPercent, value);
    }

    /// <summary>
    /// Only scanned categories with more than zero files count, so size-unknown scans with no files
    /// are left out.
    /// </summary>
    private IEnumerable<CleanCategoryViewModel> SelectedToClean =>
        Categories.Where(c => c.IsSelected && c.HasSomethingToClean);

    private void Cancel()
    {
        _cts?.Cancel();
        // This text stays until the running pass notices the token and writes its own summary.
        SummaryText = "Avbryter…";
    }

    private async Task AnalyzeAsync()
    {
        IsBusy = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        // Disabled categories are skipped and keep their RequiresAdmin state.
        var toScan = Categories.Where(c => c.IsEnabled).ToList();
        Progress = 0;

        try
        {
            for (var i = 0; i < toScan.Count; i++)
            {
                var category = toScan[i];
                SummaryText = "Analyserar " + category.Name + "…";
                category.BeginScan();
                try
                {
                    // Cancellation reaches this point as an OperationCanceledException, either
                    // from Task.Run or from Scan itself.
                    var result = await Task.Run(() => category.Target.Scan(ct), ct);
                    category.SetScanResult(result);
                }
                catch (OperationCanceledException)
                {
                    // Skip(i) includes the current category, which is in Scanning, so it is reset
                    // along with every later one. For example, with five categories cancelled at i
                    // = 2, categories 2 to 4 return to NotScanned and 0 to 1 keep their results.
                    foreach (var pending in toScan.Skip(i))
                    {
                        pending.ResetScan();
                    }
                    SummaryText = "Analysen avbröts.";
                    return;
                }

                // With four categories, finishing the second gives 100 × 2 / 4 = 50.
                Progress = 100.0 * (i + 1) / toScan.Count;
            }

            // Reached only after a complete pass, because cancellation returns before this line.
            UpdateSelectionSummary();
        }
        finally
        {
            IsBusy = false;
            Progress = 0;
            // The finally block also runs on the cancellation return, so the busy state and token
            // source are always cleared.
            _cts.Dispose();
            _cts = null;
        }
    }

    private async Task CleanAsync()
    {
        // The list is taken once, so the same categories are confirmed and then cleaned.
        var toClean = SelectedToClean.ToList();
        if (!ConfirmClean(toClean))
        {
            return;
        }

        IsBusy = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        Progress = 0;

        var restoreText = "";
        // A restore point is attempted only when the setting is on, the process is elevated, and a
        // selected category needs admin rights.
        if (AppSettings.Current.CreateRestorePoint && IsAdmin)
        {
            if (toClean.Any(c => c.Target.RequiresAdmin))
            {
                SummaryText = "Skapar återställningspunkt…";
                var restore = await Task.Run(() => RestorePoint.TryCreate("PcCleaner – före rensning"));
                restoreText = restore.Message;
            }
        }

        long freed = 0;
        var deleted = 0;
        var skipped = 0;
        var cancelled = false;
        // Each category weighs at least one file, so a category that found zero files still moves
        // the bar. For example, 300 files and 0 files give a total of 301.
        var totalFiles = Math.Max(1L, toClean.Sum(c => (long)Math.Max(1, c.FoundFiles)));
        long doneFiles = 0;

        try
        {
            foreach (var category in toClean)
            {
                // Cancellation is checked between categories. A clean already running receives the
                // token itself.
                if (ct.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }

                SummaryText = "Rensar " + category.Name + "…";
                category.BeginClean();
                // Captured per category so the progress callback measures from this category's
                // starting point.
                var before = doneFiles;
                var expected = Math.Max(1, category.FoundFiles);
                var progress = new Progress<int>(n =>
                {
                    category.ReportCleaned(n);
                    // n is clamped to the expected count, so a category that reports more files
                    // than its scan found cannot push the bar past its share.
                    Progress = 100.0 * (before + Math.Min(n, expected)) / totalFiles;
                });

                var result = await Task.Run(() => category.Target.Clean(progress, ct));
                category.SetCleanResult(result);
                freed += result.BytesFreed;
                deleted += result.FilesDeleted;
                skipped += result.FilesSkipped;
                // The bar advances by the expected count, not by the files deleted, so each
                // category ends exactly at its share.
                doneFiles += expected;
                Progress = 100.0 * doneFiles / totalFiles;
                Log.Info($"Rensade {category.Name}: {ByteSize.Format(result.BytesFreed)}, {result.FilesDeleted} filer, {result.FilesSkipped} överhoppade.");
            }

            // Catches a cancellation requested while the last category was being cleaned, which
            // the loop check never sees.
            cancelled |= ct.IsCancellationRequested;
        }
        finally
        {
            IsBusy = false;
            Progress = 0;
            _cts.Dispose();
            _cts = null;
            // Drive figures are refreshed even if a clean throws.
            UpdateDriveInfo();
        }

        // Only runs that removed something are added to the history.
        if (deleted > 0 || freed > 0)
        {
            CleanHistory.Add(new CleanRecord(DateTime.Now, freed, deleted));
            HistoryText = CleanHistory.SummaryText;
        }

        var skippedNote = skipped > 0 ? $"{skipped:N0} filer används av andra program och sparades." : "";

        // A cancelled run gets only the summary line: no dialog, and any restore-point message is
        // not shown.
        if (cancelled)
        {
            SummaryText = "Rensningen avbröts. " + ByteSize.Format(freed) + " hann frigöras.";
        }
        else
        {
            // TrimEnd removes the trailing space left when there is no skipped note.
            SummaryText = ("Klart! " + ByteSize.Format(freed) + " frigjordes. " + skippedNote).TrimEnd();
            var message = skipped > 0
                ? ByteSize.Format(freed) + " frigjordes på datorn.\n\n" + skippedNote + " De kan rensas nästa gång, när programmen är stängda."
                : ByteSize.Format(freed) + " frigjordes på datorn.";
            if (restoreText.Length > 0)
            {
                message += "\n\n" + restoreText;
            }
            Dialog.Show("Rensningen är klar", message, DialogKind.Success);
        }
    }

    private bool ConfirmClean(List<CleanCategoryViewModel> toClean)
    {
        var total = toClean.Sum(c => c.FoundBytes);
        // If any category's size is unknown, the total is only a lower bound, so the prompt says
        // "at least"; a zero total gets a neutral prompt.
        var totalText = toClean.Any(c => c.SizeUnknown)
            ? (total > 0 ? "Rensa minst " + ByteSize.Format(total) + "?" : "Starta rensningen?")
            : "Rensa " + ByteSize.Format(total) + "?";

        var details = new List<string>();
        var permanent = toClean.Where(c => !c.UsesRecycleBin).ToList();
        var recyclable = toClean.Where(c => c.UsesRecycleBin).ToList();
        if (permanent.Count > 0)
        {
            details.Add("Filerna tas bort permanent och kan inte återställas.");
        }
        if (recyclable.Count > 0)
        {
            details.Add(string.Join(", ", recyclable.Select(c => c.Name)) + ": filerna flyttas till papperskorgen.");
        }
        if (toClean.Any(c => c.Target is ComponentCleanupTarget))
        {
            details.Add("Windows komponentrensning kan ta 5–20 minuter.");
        }

        if (!Dialog.Confirm(totalText, string.Join("\n\n", details), "Rensa", DialogKind.Warning))
        {
            return false;
        }

        // With the warning turned off, no running-process check is made.
        if (!AppSettings.Current.WarnWhenProgramsRunning)
        {
            return true;
        }

        var running = toClean.SelectMany(c => c.Target.RunningProcesses()).Distinct().ToList();
        if (running.Count == 0)
        {
            return true;
        }

        // Names are de-duplicated again after mapping, because different process names can map to
        // the same display name.
        var names = running.Select(p => ProcessDisplayNames.TryGetValue(p, out var name) ? name : p)
            .Distinct().ToList();
        return Dialog.Confirm(string.Join(", ", names) + " är igång",
            "Filer som används av ett öppet program kan inte tas bort. Stäng programmen först för bästa resultat, eller rensa ändå så tas resten bort.",
            "Rensa ändå", DialogKind.Warning);
    }

    private void OnCategoryChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected changes matter here; state and status notifications from the categories
        // are ignored.
        if (e.PropertyName != nameof(CleanCategoryViewModel.IsSelected) || sender is not CleanCategoryViewModel category)
        {
            return;
        }

        // The selection is saved immediately on every toggle.
        AppSettings.Current.CategorySelection[category.Name] = category.IsSelected;
        AppSettings.Current.Save();

        // The summary is not touched during a pass, so progress text is not overwritten, and not
        // before any scan, so the opening hint stays.
        if (!IsBusy && Categories.Any(c => c.State == CategoryState.Scanned))
        {
            UpdateSelectionSummary();
        }
    }

    private void UpdateSelectionSummary()
    {
        var selected = SelectedToClean.ToList();
        var total = selected.Sum(c => c.FoundBytes);
        var anyUnknown = selected.Any(c => c.SizeUnknown);

        // A known size gives an amount; a known size plus an unknown category gives "at least";
        // only unknown categories give the component-cleanup note; anything else reports nothing
        // to clean.
        SummaryText = (total, anyUnknown) switch
        {
            ( > 0, false) => ByteSize.Format(total) + " kan rensas bland de valda kategorierna.",
            ( > 0, true) => "Minst " + ByteSize.Format(total) + " kan rensas bland de valda kategorierna.",
            (_, true) => "Komponentrensningens storlek visas efter rensningen.",
            _ => "Det finns inget att rensa bland de valda kategorierna.",
        };
    }

    private void UpdateDriveInfo()
    {
        try
        {
            // The drive shown is the one holding the system directory, taken from its path root.
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (root is null)
            {
                return;
            }
            var drive = new DriveInfo(root);
            if (!drive.IsReady || drive.TotalSize <= 0)
            {
                return;
            }

            var label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Lokal disk" : drive.VolumeLabel;
            // The text shows AvailableFreeSpace, which can respect per-user quotas, while the used
            // percentage below uses TotalFreeSpace.
            DriveText = $"{label} ({root.TrimEnd('\\')}) – {ByteSize.Format(drive.AvailableFreeSpace)} ledigt av {ByteSize.Format(drive.TotalSize)}";
            // For example, 500 GB total with 100 GB free gives 100 × 400 / 500 = 80.
            DriveUsedPercent = 100.0 * (drive.TotalSize - drive.TotalFreeSpace) / drive.TotalSize;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // On failure only the text is cleared; DriveUsedPercent keeps its last value.
            DriveText = "";
        }
    }
}
