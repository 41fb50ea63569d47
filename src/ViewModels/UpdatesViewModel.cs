/*
 * Lists pending updates for installed programs, as reported by winget, and upgrades the chosen
 * ones one at a time. Like the startup list, it loads once on demand and can be refreshed. The
 * load and the upgrade run each create a CancellationTokenSource in _cts, which CancelCommand
 * cancels and which is disposed and cleared when the operation ends. IsBusy blocks the other
 * commands meanwhile. The Status text written on each item during upgrades decides whether it
 * still counts in AvailableCount.
 */
using System.Collections.ObjectModel;
using PcCleaner.Core;
using PcCleaner.Core.Programs;
using PcCleaner.Dialogs;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

public sealed class UpdatesViewModel : ObservableObject, ILoadOnDemand
{
    private bool _isBusy;
    private bool _hasLoaded;
    private bool _isLoaded;
    private CancellationTokenSource? _cts;
    private string _summaryText = "";

    public ObservableCollection<PackageUpdateItem> Items { get; } = new();

    public UpdatesViewModel()
    {
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);

        // The selection is copied when the command runs, so ticking boxes during a run does not
        // change which packages are processed.
        UpdateSelectedCommand = new AsyncRelayCommand(
            () => UpgradeAsync(Items.Where(i => i.IsSelected).ToList()),
            () => !IsBusy && Items.Any(i => i.IsSelected));

        // Cancel is enabled only while an operation is running and has not yet been cancelled;
        // _cts is null between operations.
        CancelCommand = new RelayCommand(() => _cts?.Cancel(),
            () => IsBusy && _cts?.IsCancellationRequested == false);

        SelectAllCommand = new RelayCommand(() => SetAll(true), () => !IsBusy && Items.Count > 0);
        SelectNoneCommand = new RelayCommand(() => SetAll(false), () => !IsBusy && Items.Count > 0);
    }

    public string Title => "Uppdateringar";

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand UpdateSelectedCommand { get; }
    public RelayCommand CancelCommand { get; }
    public RelayCommand SelectAllCommand { get; }
    public RelayCommand SelectNoneCommand { get; }

    public bool WingetMissing => !Winget.IsAvailable;

    public bool IsBusy
    {
        get => _isBusy;
        private set => SetProperty(ref _isBusy, value);
    }

    public bool IsLoaded
    {
        get => _isLoaded;
        private set => SetProperty(ref _isLoaded, value);
    }

    /// <summary>
    /// Items that have no status yet, were cancelled ("Avbrutet"), or whose status starts with
    /// "Misslyckades", still count as available; anything that got another status is left out.
    /// </summary>
    public int AvailableCount => Items.Count(i => i.Status.Length == 0 || i.Status == "Avbrutet" || i.Status.StartsWith("Misslyckades", StringComparison.Ordinal));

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
        // Without winget there is no lookup and no cancellation source; the summary explains the
        // problem and IsLoaded is still set.
        if (WingetMissing)
        {
            SummaryText = "Windows Pakethanterare (winget) finns inte på datorn. Installera eller uppdatera Appinstalleraren i Microsoft Store.";
            IsLoaded = true;
            return;
        }

        IsBusy = true;
        _cts = new CancellationTokenSource();
        SummaryText = "Letar efter nyare versioner… (kan ta upp till en minut)";

        try
        {
            var updates = await Winget.GetUpdatesAsync(_cts.Token);

            // The list is cleared only after the fetch succeeds, so a failed or cancelled refresh
            // keeps the previous items.
            Items.Clear();
            foreach (var update in updates.OrderBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase))
                Items.Add(new PackageUpdateItem(update));

            // Example: 0 gives the all-up-to-date text, 1 the singular form, and 5 gives "5
            // program kan uppdateras."
            SummaryText = Items.Count switch
            {
                0 => "Alla program som winget känner till är uppdaterade.",
                1 => "1 program kan uppdateras.",
                _ => $"{Items.Count} program kan uppdateras.",
            };
            IsLoaded = true;
            // AvailableCount is computed from Items, so its change must be raised by hand.
            OnPropertyChanged(nameof(AvailableCount));
        }
        catch (OperationCanceledException)
        {
            // A cancelled load leaves IsLoaded unchanged, unlike the error path, which sets it.
            SummaryText = "Avbrutet.";
        }
        catch (Exception ex)
        {
            Log.Warning($"Programuppdateringar kunde inte läsas: {ex.Message}");
            SummaryText = $"Det gick inte att läsa uppdateringarna: {ex.Message}";
            IsLoaded = true;
        }
        finally
        {
            IsBusy = false;
            // Clearing _cts makes CancelCommand's CanExecute see that no operation is running.
            _cts?.Dispose();
            _cts = null;
        }
    }

    private async Task UpgradeAsync(List<PackageUpdateItem> items)
    {
        if (items.Count == 0) return;

        string what = items.Count == 1 ? items[0].Name : $"{items.Count} program";
        if (!Dialog.Confirm(
            $"Uppdatera {what}?",
            "Programmen uppdateras ett i taget med tillverkarnas egna installationsprogram. " +
            "Stäng programmen först. Vissa installationsprogram frågar om administratörsbehörighet.",
            "Uppdatera"))
        {
            return;
        }

        IsBusy = true;
        _cts = new CancellationTokenSource();
        int ok = 0;
        int failed = 0;

        try
        {
            // Packages are upgraded strictly in sequence, and each awaits the previous one.
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // After a cancellation between packages, the remaining items keep their old status
                // and are not touched.
                if (_cts.IsCancellationRequested) break;

                SummaryText = $"Uppdaterar {item.Name} ({i + 1} av {items.Count})…";
                item.Status = "Uppdaterar…";

                try
                {
                    var result = await Winget.UpgradeAsync(item.Package, _cts.Token);
                    item.Status = result.Message;

                    // Failed items stay selected, so running UpdateSelectedCommand again retries
                    // just those plus anything newly ticked.
                    if (result.Success)
                    {
                        ok++;
                        // Det som lyckades är inte längre en uppdatering.
                        item.IsSelected = false;
                    }
                    else
                    {
                        failed++;
                    }
                }
                catch (OperationCanceledException)
                {
                    // A cancelled upgrade marks the item "Avbrutet", which AvailableCount still
                    // counts, and stops the loop.
                    item.Status = "Avbrutet";
                    break;
                }
                catch (Exception ex)
                {
                    // Other exceptions count as failures and the loop moves on to the next
                    // package; the "Misslyckades" prefix keeps the item available.
                    item.Status = $"Misslyckades: {ex.Message}";
                    failed++;
                }
            }
        }
        finally
        {
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
            // The Status values changed during the run, so AvailableCount has to be re-evaluated.
            OnPropertyChanged(nameof(AvailableCount));
        }

        // Example: 3 selected, 2 succeed and 1 fails gives "2 program uppdaterades, 1
        // misslyckades." This line runs after the finally block, since exceptions are caught
        // inside the loop.
        SummaryText = failed == 0
            ? $"Klart! {ok} program uppdaterades."
            : $"{ok} program uppdaterades, {failed} misslyckades. Se kolumnen Status.";
    }

    private void SetAll(bool value)
    {
        // Each item's IsSelected is set individually, so the item raises its own change
        // notification for the bound checkbox.
        foreach (var item in Items) item.IsSelected = value;
    }
}
