/*
 * Gathers system drive space, quick-cleanable junk, autostart entries, recycle bin size, cleaning
 * history and the shared update state, and turns them into status texts and a list of
 * Recommendation cards. LoadAsync starts three scans in parallel on background tasks, then awaits
 * them in turn, storing each result in fields that BuildRecommendations reads at the end.
 * Update-check state arrives separately through PropertyChanged on the shared UpdatesViewModel,
 * which refreshes the updates text and, when nothing is busy, rebuilds the recommendations. Other
 * pages are reached through the navigation callback, matched by page title.
 */
using System.Collections.ObjectModel;
using PcCleaner.Core;
using PcCleaner.Core.Cleaning;
using PcCleaner.Core.Storage;
using PcCleaner.Core.Programs;
using PcCleaner.Core.SystemTools;
using PcCleaner.Core.Startup;
using PcCleaner.Dialogs;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

public sealed class OverviewViewModel : ObservableObject, ILoadOnDemand
{
    /// <summary>
    /// 15 GiB. Together with the 90 % used threshold in UpdateDrive, this decides DriveLow.
    /// </summary>
    private const long LowSpaceBytes = 15L * 1024 * 1024 * 1024;

    private readonly Action<string> _navigate;
    private readonly UpdatesViewModel _updates;
    /// <summary>
    /// Set on the first EnsureLoaded, so the initial scan and the updates check start only once.
    /// Later reloads go through RefreshCommand.
    /// </summary>
    private bool _hasLoaded;

    private bool _isBusy;
    private double _driveUsedPercent;
    private bool _driveLow;
    private long _junkBytes;
    private long _recycleBinBytes;

    private string _driveText = "";
    private string _driveFreeText = "";
    private string _junkText = "Letar efter skräp…";
    private string _startupText = "Läser autostart…";
    private string _updatesText = "Letar efter programuppdateringar…";
    private string _lastCleanText = "";

    /// <summary>
    /// Holds the targets that had files at the last scan. QuickCleanAsync cleans from this list, so
    /// it reflects the state at the last load.
    /// </summary>
    private List<CleanTarget> _quickTargets = [];
    private IReadOnlyList<StartupEntry> _startup = [];

    public ObservableCollection<Recommendation> Recommendations { get; } = new();

    public OverviewViewModel(Action<string> navigate, UpdatesViewModel updates)
    {
        _navigate = navigate;
        _updates = updates;
        // Subscribing in the constructor means update status changes reach this page's text even
        // before the page is first shown.
        _updates.PropertyChanged += OnUpdatesChanged;

        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        // Quick clean is enabled only while not busy and only when the last scan found junk bytes.
        QuickCleanCommand = new AsyncRelayCommand(QuickCleanAsync, () => !IsBusy && _junkBytes > 0);
        // A null parameter is passed on as an empty title. With MainViewModel.Navigate, that
        // matches no page, so nothing happens.
        GoCommand = new RelayCommand<string>(page => _navigate(page ?? ""));
    }

    public string Title => "Översikt";
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand QuickCleanCommand { get; }
    public RelayCommand<string> GoCommand { get; }

    public string Greeting => $"{Environment.MachineName} · Windows {WindowsName}";

    /// <summary>
    /// Windows 11 still reports major version 10, but uses build numbers from 22000 upward, so the
    /// build number decides between the two names.
    /// </summary>
    private static string WindowsName => Environment.OSVersion.Version.Build >= 22000 ? "11" : "10";

    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }
    public string DriveText { get => _driveText; private set => SetProperty(ref _driveText, value); }
    public string DriveFreeText { get => _driveFreeText; private set => SetProperty(ref _driveFreeText, value); }
    public double DriveUsedPercent { get => _driveUsedPercent; private set => SetProperty(ref _driveUsedPercent, value); }
    public bool DriveLow { get => _driveLow; private set => SetProperty(ref _driveLow, value); }
    public string JunkText { get => _junkText; private set => SetProperty(ref _junkText, value); }
    public string StartupText { get => _startupText; private set => SetProperty(ref _startupText, value); }
    public string UpdatesText { get => _updatesText; private set => SetProperty(ref _updatesText, value); }
    public string LastCleanText { get => _lastCleanText; private set => SetProperty(ref _lastCleanText, value); }

    // Laddas första gången fliken visas.
    public void EnsureLoaded()
    {
        if (!_hasLoaded)
        {
            // The flag is set before loading, so repeated tab switches do not start a second scan.
            _hasLoaded = true;
            RefreshCommand.Execute(null);
            _updates.EnsureLoaded();
        }
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            UpdateDrive();
            LastCleanText = CleanHistory.SummaryText;

            // Skräp: endast säkra mål som inte kräver administratör eller papperskorgen.
            Task<(List<CleanTarget> Targets, long Bytes)> junkTask = Task.Run(ScanQuickTargets);
            Task<IReadOnlyList<StartupEntry>> startupTask = Task.Run(StartupManager.GetAll);
            // The recycle bin is measured only for its recommendation. The quick clean targets
            // exclude it.
            Task<long> recycleTask = Task.Run(() => new RecycleBinTarget().Scan(CancellationToken.None).Bytes);

            (_quickTargets, _junkBytes) = await junkTask;
            JunkText = _junkBytes > 0
                ? ByteSize.Format(_junkBytes) + " tillfälliga filer och cache kan rensas direkt."
                : "Det finns inget skräp att rensa just nu.";

            _startup = await startupTask;
            // Example: 12 entries with 9 enabled give "9 av 12 program startar automatiskt…".
            int enabled = _startup.Count(s => s.IsEnabled);
            StartupText = $"{enabled} av {_startup.Count} program startar automatiskt när du loggar in.";

            _recycleBinBytes = await recycleTask;
            UpdateUpdatesText();
            // Runs last, after every field it reads has been set in this run.
            BuildRecommendations();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs on a background thread. It keeps default targets that are available, need no admin
    /// rights, are selected by default, do not use the recycle bin and are not the recycle bin
    /// itself. Each target is scanned, and only targets with files are kept, with their bytes
    /// summed. A target whose scan throws is logged and left out, so one failure does not hide the
    /// others.
    /// </summary>
    private static (List<CleanTarget> Targets, long Bytes) ScanQuickTargets()
    {
        List<CleanTarget> safe = CleanTargets.CreateDefault().Where(t =>
            t.IsAvailable
            && !t.RequiresAdmin
            && t.SelectedByDefault
            && !t.UsesRecycleBin
            && t is not RecycleBinTarget).ToList();

        long bytes = 0;
        List<CleanTarget> found = [];
        foreach (CleanTarget target in safe)
        {
            try
            {
                ScanResult result = target.Scan(CancellationToken.None);
                // The file count decides inclusion, so a target with files totalling zero bytes is
                // still kept.
                if (result.Files > 0)
                {
                    bytes += result.Bytes;
                    found.Add(target);
                }
            }
            catch (Exception ex)
            {
                Log.Warning($"Översikt: {target.Name} kunde inte analyseras: {ex.Message}");
            }
        }

        return (found, bytes);
    }

    // Program som är igång låser sina cache-filer: rensningen lyckas då
    // bara delvis. Hoppa över dem och rensa resten direkt.
    private async Task QuickCleanAsync()
    {
        // Running processes are checked at click time rather than scan time, so a program started
        // after the last load is also skipped.
        List<CleanTarget> blockedByRunning =
            _quickTargets.Where(t => t.RunningProcesses().Count > 0).ToList();
        List<CleanTarget> toClean = _quickTargets.Except(blockedByRunning).ToList();

        // When every found target is blocked, only an info dialog is shown and no confirmation is
        // asked.
        if (toClean.Count == 0)
        {
            Dialog.Show("Inget att rensa just nu",
                "Programmen vars cache kan rensas är igång. Stäng dem och försök igen, eller välj själv under Rensning.",
                DialogKind.Info);
            return;
        }

        // Example: blocked targets A and B append "Hoppar över A, B eftersom programmet är igång."
        // to the confirmation text.
        string note = blockedByRunning.Count > 0
            ? "\n\nHoppar över "
              + string.Join(", ", blockedByRunning.Select(t => t.Name))
              + " eftersom programmet är igång."
            : "";

        bool ok = Dialog.Confirm(
            "Snabbrensa?",
            "Tar bort tillfälliga filer och cache: " + string.Join(", ", toClean.Select(t => t.Name))
            + ". Papperskorgen och dina egna filer rörs inte." + note,
            "Rensa", DialogKind.Question, "Avbryt");
        if (!ok)
        {
            return;
        }

        // Targets are cleaned one after another, each on a background thread, and the freed bytes
        // and deleted files are summed across them. If a Clean throws, finally clears IsBusy, and
        // the exception skips history, the dialog and the reload.
        IsBusy = true;
        long freed = 0;
        int deleted = 0;
        try
        {
            JunkText = "Rensar…";
            foreach (CleanTarget target in toClean)
            {
                CleanResult result = await Task.Run(() => target.Clean(null, CancellationToken.None));
                freed += result.BytesFreed;
                deleted += result.FilesDeleted;
            }
        }
        finally
        {
            IsBusy = false;
        }

        // History records only runs that deleted or freed something. The log entry and the dialog
        // appear either way.
        if (deleted > 0 || freed > 0)
        {
            CleanHistory.Add(new CleanRecord(DateTime.Now, freed, deleted));
        }
        Log.Info($"Snabbrensa: {ByteSize.Format(freed)}, {deleted} filer.");
        Dialog.Show("Snabbrensningen är klar", ByteSize.Format(freed) + " frigjordes på datorn.",
            DialogKind.Success);
        // Rescans so the texts, _quickTargets and recommendations reflect what is left.
        await LoadAsync();
    }

    /// <summary>
    /// Reads the system drive. If the drive is not ready or reports zero size, it returns early and
    /// keeps the previous values. IO or access errors clear only DriveText.
    /// </summary>
    private void UpdateDrive()
    {
        try
        {
            DriveInfo info = new(SystemDrive.Root);
            if (!info.IsReady || info.TotalSize <= 0)
            {
                return;
            }

            string label = string.IsNullOrWhiteSpace(info.VolumeLabel) ? "Lokal disk" : info.VolumeLabel;
            DriveText = $"{label} ({SystemDrive.Letter})";
            DriveFreeText = ByteSize.Format(info.AvailableFreeSpace) + " ledigt av " + ByteSize.Format(info.TotalSize);

            // The percentage uses TotalFreeSpace, while the text and the low check use
            // AvailableFreeSpace. Example: 500 GB total with 40 GB free gives 92 %, so DriveLow is
            // true even though 40 GB is above 15 GiB.
            DriveUsedPercent = 100.0 * (info.TotalSize - info.TotalFreeSpace) / info.TotalSize;
            DriveLow = info.AvailableFreeSpace < LowSpaceBytes || DriveUsedPercent >= 90;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            DriveText = "";
        }
    }

    private void OnUpdatesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these three properties affect the updates text or the recommendations.
        if (e.PropertyName is nameof(UpdatesViewModel.IsLoaded)
            or nameof(UpdatesViewModel.AvailableCount)
            or nameof(UpdatesViewModel.IsBusy))
        {
            UpdateUpdatesText();
            // Rebuilds only after the first load and while neither this page nor the updates page
            // is busy. During LoadAsync, the rebuild at its end covers the change instead.
            if (_hasLoaded && !IsBusy && !_updates.IsBusy)
            {
                BuildRecommendations();
            }
        }
    }

    private void UpdateUpdatesText()
    {
        // The missing-winget message takes priority over the waiting and count texts.
        if (_updates.WingetMissing)
        {
            UpdatesText = "Programuppdateringar kräver Windows Pakethanterare (winget).";
            return;
        }

        if (!_updates.IsLoaded || _updates.IsBusy)
        {
            UpdatesText = "Letar efter programuppdateringar…";
            return;
        }

        int count = _updates.AvailableCount;
        UpdatesText = count switch
        {
            0 => "Alla program är uppdaterade.",
            1 => "1 program har en nyare version.",
            _ => $"{count} program har en nyare version.",
        };
    }

    /// <summary>
    /// Clears the list and refills it in a fixed order: drive, junk, recycle bin, autostart count,
    /// broken entries, updates, last clean and Windows.old. The thresholds are 200 MiB of junk, 1
    /// GiB in the recycle bin, 8 enabled autostart entries and 30 days since the last clean. If
    /// nothing applies, a single card offering a refresh is shown.
    /// </summary>
    private void BuildRecommendations()
    {
        Recommendations.Clear();

        // If UpdateDrive returned early, DriveLow keeps its earlier value.
        if (DriveLow)
        {
            Recommendations.Add(new Recommendation(
                "\uE7BA",
                "Det är ont om plats på " + SystemDrive.Letter,
                DriveFreeText + ". Windows behöver ledigt utrymme för uppdateringar. Diskanalysen visar vad som tar plats.",
                "Öppna Diskanalys", () => _navigate("Diskanalys"), true));
        }

        if (_junkBytes >= 200L * 1024 * 1024)
        {
            Recommendations.Add(new Recommendation(
                "\uE74D",
                ByteSize.Format(_junkBytes) + " skräp kan rensas",
                "Tillfälliga filer och cache som skapas igen vid behov.",
                "Snabbrensa", () => QuickCleanCommand.Execute(null)));
        }

        if (_recycleBinBytes >= 1024L * 1024 * 1024)
        {
            Recommendations.Add(new Recommendation(
                "\uE74D",
                "Papperskorgen innehåller " + ByteSize.Format(_recycleBinBytes),
                "Töm den under Rensning om du inte behöver något därifrån.",
                "Gå till Rensning", () => _navigate("Rensning")));
        }

        int autostart = _startup.Count(s => s.IsEnabled);
        if (autostart >= 8)
        {
            Recommendations.Add(new Recommendation(
                "\uE7E8",
                $"{autostart} program startar automatiskt",
                "Många program i autostart gör att datorn startar långsammare. Stäng av dem du inte behöver direkt – de kan alltid slås på igen.",
                "Gå till Autostart", () => _navigate("Autostart")));
        }

        int broken = _startup.Count(s => s.IsBroken);
        if (broken > 0)
        {
            Recommendations.Add(new Recommendation(
                "\uE783",
                broken == 1 ? "1 trasig autostartpost" : $"{broken} trasiga autostartposter",
                "Posterna pekar på program som inte finns längre och kan tas bort.",
                "Gå till Autostart", () => _navigate("Autostart")));
        }

        if (_updates.IsLoaded && !_updates.IsBusy && _updates.AvailableCount > 0)
        {
            Recommendations.Add(new Recommendation(
                "\uE896",
                _updates.AvailableCount == 1 ? "1 program kan uppdateras" : $"{_updates.AvailableCount} program kan uppdateras",
                "Nya versioner rättar ofta säkerhetsluckor.",
                "Visa uppdateringar", () => _navigate("Uppdateringar")));
        }

        IReadOnlyList<CleanRecord> history = CleanHistory.Records;
        // Checks the last record in the list. Example: a clean 31 days ago adds the card; one 29
        // days ago does not.
        if (history.Count == 0 || history[^1].Date < DateTime.Now.AddDays(-30))
        {
            Recommendations.Add(new Recommendation(
                "\uE823",
                history.Count == 0 ? "Du har inte rensat med PcCleaner ännu" : "Det är över en månad sedan du rensade",
                "Analysera för att se hur mycket som kan rensas, även Windows egna filer.",
                "Gå till Rensning", () => _navigate("Rensning")));
        }

        // Only checks that the folder exists, not its size.
        if (Directory.Exists(Path.Combine(SystemDrive.Root, "Windows.old")))
        {
            Recommendations.Add(new Recommendation(
                "\uE7B8",
                "Den förra Windows-installationen finns kvar",
                "Windows.old tar ofta 10–30 GB. Den kan rensas under Rensning när PcCleaner körs som administratör.",
                "Gå till Rensning", () => _navigate("Rensning")));
        }

        if (Recommendations.Count == 0)
        {
            Recommendations.Add(new Recommendation(
                "\uE73E",
                "Allt ser bra ut",
                "Inget behöver göras just nu.",
                "Uppdatera", () => RefreshCommand.Execute(null)));
        }
    }
}
