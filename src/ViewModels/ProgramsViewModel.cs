/*
 * Lists installed desktop programs and Store apps, filters and searches them through a WPF
 * collection view, uninstalls the selected one and exports the visible rows. Programs holds
 * everything loaded. ProgramsView wraps it with the Matches filter and a name sort, and the
 * summary and exports read the view, so they follow the current filter and search. Uninstalling
 * takes the Store or desktop path, reloads the list, and, when a desktop program is gone and the
 * setting allows, scans for leftovers and offers to remove the chosen ones. IsBusy disables the
 * busy-gated commands during loads, uninstalls and leftover scans.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Data;
using PcCleaner.Core;
using PcCleaner.Core.Programs;
using PcCleaner.Core.Storage;
using PcCleaner.Core.SystemTools;
using PcCleaner.Dialogs;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

public sealed class ProgramsViewModel : ObservableObject, ILoadOnDemand
{
    /// <summary>
    /// 500 MiB, the size threshold of the large-programs filter.
    /// </summary>
    private const long LargeProgram = 500L * 1024 * 1024;

    private InstalledProgram? _selectedProgram;
    private bool _isBusy;
    private bool _hasLoaded;
    private ProgramFilter _selectedFilter;
    private string _searchText = "";
    private string _summaryText = "";

    public ObservableCollection<InstalledProgram> Programs { get; } = [];

    public ProgramsViewModel()
    {
        // Each filter is a name plus a predicate. The recent and large filters reject programs
        // whose install date or size is null.
        Filters =
        [
            new("Alla", _ => true),
            new("Vanliga program", p => p.Kind == ProgramKind.Desktop),
            new("Microsoft Store-appar", p => p.Kind == ProgramKind.Store),
            new("Installerade senaste 30 dagarna", p => p.InstallDate is { } d && d >= DateTime.Today.AddDays(-30)),
            new("Stora program (över 500 MB)", p => p.SizeBytes is { } b && b >= LargeProgram)
        ];
        _selectedFilter = Filters[0];

        // The default view is the one WPF uses for bindings to Programs that go through it, so the
        // filter and sort set here apply there too.
        ProgramsView = CollectionViewSource.GetDefaultView(Programs);
        ProgramsView.Filter = Matches;
        ProgramsView.SortDescriptions.Add(new SortDescription(nameof(InstalledProgram.Name),
            ListSortDirection.Ascending));

        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);
        UninstallCommand = new AsyncRelayCommand(UninstallAsync, () => !IsBusy && SelectedProgram?.CanUninstall == true);
        OpenLocationCommand = new RelayCommand(OpenLocation, () => SelectedProgram?.HasInstallLocation == true);
        ExportCsvCommand = new RelayCommand(() => Export(false), () => !IsBusy && Programs.Count > 0);
        ExportPdfCommand = new RelayCommand(() => Export(true), () => !IsBusy && Programs.Count > 0);
        RestartAsAdminCommand = new RelayCommand(() => AdminActions.Restart(Title));
    }

    public string Title => "Program";
    public ICollectionView ProgramsView { get; }
    public IReadOnlyList<ProgramFilter> Filters { get; }

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand UninstallCommand { get; }
    public RelayCommand OpenLocationCommand { get; }
    public RelayCommand ExportCsvCommand { get; }
    public RelayCommand ExportPdfCommand { get; }
    public RelayCommand RestartAsAdminCommand { get; }

    public bool ShowAdminBanner => !AdminHelper.IsRunningAsAdmin;

    public string SearchText
    {
        get => _searchText;
        set
        {
            // Each change refilters the view and recomputes the summary.
            if (SetProperty(ref _searchText, value)) RefreshView();
        }
    }

    public ProgramFilter SelectedFilter
    {
        get => _selectedFilter;
        set
        {
            // Null is ignored, so the filter is never unset; Matches depends on that.
            if (value != null && SetProperty(ref _selectedFilter, value)) RefreshView();
        }
    }

    public InstalledProgram? SelectedProgram
    {
        get => _selectedProgram;
        set => SetProperty(ref _selectedProgram, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public string SummaryText
    {
        get => _summaryText;
        private set => SetProperty(ref _summaryText, value);
    }

    public void EnsureLoaded()
    {
        if (_hasLoaded) return;
        _hasLoaded = true;
        RefreshCommand.Execute(null);
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Reading runs on a background thread. The collection is then refilled after the
            // await, on the calling thread.
            var all = await Task.Run(InstalledProgramProvider.GetAll);
            Programs.Clear();
            foreach (var p in all) Programs.Add(p);
            UpdateSummary();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void RefreshView()
    {
        ProgramsView.Refresh();
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Enumerating the view yields only filtered rows, and null sizes count as 0. Example: 120
        // programs with 30 shown, 4 of them Store apps, give "30 program (varav 4 Store-appar) ·
        // cirka … · visar 30 av 120".
        var shown = ProgramsView.Cast<InstalledProgram>().ToList();
        var totalBytes = shown.Sum(p => p.SizeBytes ?? 0L);
        var store = shown.Count(p => p.Kind == ProgramKind.Store);
        var marker = store > 0 ? $" (varav {store} Store-appar)" : "";
        var filtered = shown.Count == Programs.Count ? "" : $" · visar {shown.Count} av {Programs.Count}";
        SummaryText = $"{shown.Count} program{marker} · cirka {ByteSize.Format(totalBytes)}{filtered}";
    }

    private async Task UninstallAsync()
    {
        // The local keeps the chosen program even if SelectedProgram changes during the awaits
        // below.
        if (SelectedProgram is not { } program) return;

        var ok = Dialog.Confirm(
            $"Avinstallera {program.Name}?",
            program.Kind == ProgramKind.Store
                ? "Appen tas bort för din användare."
                : "Programmets egen avinstallation startar och kan ställa egna frågor.",
            "Avinstallera");
        if (!ok) return;

        IsBusy = true;
        try
        {
            Log.Info($"Avinstallerar {program.Name} {program.Version}");
            if (program.Kind == ProgramKind.Store)
            {
                await StoreApps.UninstallAsync(program.PackageFullName!);
            }
            else
            {
                // A restore point matters more for this than for cleanup: an
                // uninstaller changes lots of things at once.
                if (AppSettings.Current.CreateRestorePoint && AdminHelper.IsRunningAsAdmin)
                {
                    SummaryText = "Skapar återställningspunkt…";
                    var rp = await Task.Run(() =>
                        RestorePoint.TryCreate($"PcCleaner – före avinstallation av {program.Name}"));
                    SummaryText = rp.Message;
                }

                // A false result returns early: finally clears IsBusy, and neither the reload nor
                // the leftover scan runs.
                if (!await Uninstaller.RunAsync(program))
                {
                    Dialog.Show("Avinstallationen startade inte",
                        "Windows fick inte behörighet att starta avinstallationen. Välj Ja i Windows fråga, eller starta om PcCleaner som administratör.",
                        DialogKind.Info);
                    return;
                }

                await Task.Delay(TimeSpan.FromSeconds(2));
            }
        }
        finally
        {
            IsBusy = false;
        }

        // The reload runs after finally and sets IsBusy itself.
        await LoadAsync();

        // Only once the program is gone from the list, look for what its
        // uninstaller left behind.
        var stillThere = Programs.Any(p =>
            p.Kind == program.Kind &&
            string.Equals(p.Name, program.Name, StringComparison.OrdinalIgnoreCase) &&
            p.Version == program.Version);
        if (!stillThere && program.Kind == ProgramKind.Desktop && AppSettings.Current.ScanForLeftovers)
            await OfferLeftoverCleanupAsync(program);
    }

    /// <summary>
    /// Looks for folders and registry entries that still carry the removed
    /// program's name and offers to delete them. Folders go to the Recycle
    /// Bin, so the user can take them back.
    /// </summary>
    private async Task OfferLeftoverCleanupAsync(InstalledProgram program)
    {
        IsBusy = true;
        SummaryText = $"Letar efter rester efter {program.Name}…";

        IReadOnlyList<Leftover> found;
        try
        {
            // Copies the list before the background scan, so the scanner never reads the live
            // collection.
            var remaining = Programs.ToList();
            found = await Task.Run(() => LeftoverScanner.Find(program, remaining));
        }
        finally
        {
            // Restores the summary that was replaced above, even if the scan throws.
            IsBusy = false;
            UpdateSummary();
        }

        if (found.Count == 0)
        {
            Dialog.Show($"{program.Name} är avinstallerat",
                "Inga rester hittades.",
                DialogKind.Success);
            return;
        }

        // Every leftover starts checked. Only folders show a size, and Tag carries the Leftover
        // back from the dialog.
        var items = found
            .Select(l => new ListItem(
                l.DisplayPath,
                l.KindText,
                l.Kind == LeftoverKind.Folder ? ByteSize.Format(l.SizeBytes) : "",
                Checked: true,
                Tag: l))
            .ToList();

        var chosen = ListWindow.Choose(
            $"Rester efter {program.Name}",
            "Programmet är avinstallerat, men de här mapparna och registerposterna finns kvar. De har programmets namn och används inte av något annat installerat program. Mappar flyttas till papperskorgen.",
            items,
            okText: "Ta bort valda",
            cancelText: "Behåll");
        // An empty choice removes nothing.
        if (chosen.Count == 0) return;

        // Remove returns the entries it could not delete. When none failed, the number removed
        // equals chosen.Count.
        var failed = await Task.Run(() =>
            LeftoverScanner.Remove(chosen.Select(c => (Leftover)c.Tag!)));

        if (failed.Count == 0)
        {
            Dialog.Show("Resterna är borttagna", $"{chosen.Count} rester togs bort.", DialogKind.Success);
        }
        else
        {
            // At most eight failed paths are listed.
            var names = string.Join("\n", failed.Take(8).Select(f => "• " + f.DisplayPath));
            Dialog.Show("Vissa rester kunde inte tas bort",
                names + "\n\nDe används just nu eller kräver administratörsbehörighet.",
                DialogKind.Warning);
        }
    }

    private void Export(bool pdf)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = pdf ? "Spara programlistan som PDF" : "Spara programlistan som CSV",
            FileName = $"Program {Environment.MachineName} {DateTime.Now:yyyy-MM-dd}",
            DefaultExt = pdf ? ".pdf" : ".csv",
            Filter = pdf ? "PDF-fil (*.pdf)|*.pdf" : "CSV-fil för Excel (*.csv)|*.csv",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialog.ShowDialog() != true) return;

        // Exports the visible rows, filtered and sorted, not the whole list.
        var rows = ProgramsView.Cast<InstalledProgram>().ToList();
        try
        {
            if (pdf) ProgramExporter.SavePdf(rows, dialog.FileName);
            else ProgramExporter.SaveCsv(rows, dialog.FileName);
        }
        catch (Exception e)
        {
            Log.Error("Exporten misslyckades", e);
            Dialog.Show("Filen kunde inte sparas", e.Message, DialogKind.Error);
            return;
        }

        if (Dialog.Confirm("Listan är sparad", $"{rows.Count} program sparades i\n{dialog.FileName}",
                "Öppna filen", kind: DialogKind.Success, cancelText: "Stäng"))
        {
            UpdateViewModel.OpenUrl(dialog.FileName);
        }
    }

    private void OpenLocation()
    {
        // Install locations may be stored in quotes, so the quotes are stripped before the
        // existence check.
        var location = SelectedProgram?.InstallLocation?.Trim('"');
        if (location == null || !Directory.Exists(location))
        {
            Dialog.Show("Mappen hittades inte", "Installationsmappen finns inte längre på datorn.", DialogKind.Info);
            return;
        }

        // The path is quoted again so a folder with spaces reaches explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{location}\"") { UseShellExecute = true });
    }

    private bool Matches(object item)
    {
        // The chosen filter is applied first, and a blank search then matches all. Otherwise the
        // trimmed text is matched against name or publisher, ignoring case under the current
        // culture; a null publisher never matches.
        if (item is not InstalledProgram program || !SelectedFilter.Matches(program)) return false;
        if (string.IsNullOrWhiteSpace(SearchText)) return true;

        var text = SearchText.Trim();
        return program.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
               || (program.Publisher?.Contains(text, StringComparison.CurrentCultureIgnoreCase) ?? false);
    }
}
