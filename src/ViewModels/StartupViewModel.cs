/*
 * Lists autostart entries and lets the user remove one or open the folder of its program file. The
 * list loads once, on first demand, through EnsureLoaded, which runs RefreshCommand. LoadAsync
 * reads the entries off the UI thread and wraps each one in a StartupItemViewModel. It subscribes
 * to each item's changes so the summary follows enable and disable toggles. Remove and
 * OpenLocation act on SelectedItem, and the admin banner is derived from the loaded items.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security;
using PcCleaner.Core;
using PcCleaner.Core.Startup;
using PcCleaner.Dialogs;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

public sealed class StartupViewModel : ObservableObject, ILoadOnDemand
{
    private StartupItemViewModel? _selectedItem;
    private bool _isBusy;
    private bool _hasLoaded;
    private string _summaryText = "";

    public ObservableCollection<StartupItemViewModel> Items { get; } = new();

    public StartupViewModel()
    {
        RefreshCommand = new AsyncRelayCommand(LoadAsync, () => !IsBusy);

        OpenLocationCommand = new RelayCommand(OpenLocation,
            () => SelectedItem?.Entry.FilePath is not null && SelectedItem?.IsBroken == false);

        RemoveCommand = new RelayCommand(Remove,
            () => !IsBusy && (SelectedItem?.Entry.CanRemove ?? false));

        RestartAsAdminCommand = new RelayCommand(() => AdminActions.Restart(Title));
    }

    public string Title => "Autostart";

    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand OpenLocationCommand { get; }
    public RelayCommand RemoveCommand { get; }
    public RelayCommand RestartAsAdminCommand { get; }

    /// <summary>Visas när det finns poster som bara administratören kan ta bort.</summary>
    public bool ShowAdminBanner =>
        !AdminHelper.IsRunningAsAdmin && Items.Any(i => i.Entry.IsMachineWide);

    public StartupItemViewModel? SelectedItem
    {
        get => _selectedItem;
        set => SetProperty(ref _selectedItem, value);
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
        // The flag is set before the refresh starts, so a second call during the first load does
        // nothing; later reloads go only through RefreshCommand.
        if (_hasLoaded) return;
        _hasLoaded = true;
        RefreshCommand.Execute(null);
    }

    private async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // GetAll runs on a thread-pool thread; the collection is changed only after the await,
            // back on the calling thread.
            var entries = await Task.Run(StartupManager.GetAll);

            // Handlers are detached from the discarded items so they can no longer trigger summary
            // updates.
            foreach (var old in Items) old.PropertyChanged -= OnItemChanged;
            Items.Clear();
            foreach (var entry in entries)
            {
                var vm = new StartupItemViewModel(entry);
                vm.PropertyChanged += OnItemChanged;
                Items.Add(vm);
            }

            UpdateSummary();
            // ShowAdminBanner is computed from Items and has no setter, so its change must be
            // raised by hand after the list is rebuilt.
            OnPropertyChanged(nameof(ShowAdminBanner));
        }
        finally
        {
            // If GetAll throws, the previous list stays, because Items is cleared only after the
            // entries arrive; IsBusy is still reset.
            IsBusy = false;
        }
    }

    private void OnItemChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Inaktiveras en post från listan, uppdateras antalet direkt.
        if (e.PropertyName == nameof(StartupItemViewModel.IsEnabled)) UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Example: 10 items, 7 enabled and 2 broken give "10 … · 7 aktiverade · 3 inaktiverade · 2
        // trasiga …". The broken part is left out when the count is 0.
        int enabled = Items.Count(i => i.IsEnabled);
        int broken = Items.Count(i => i.IsBroken);
        string brokenText = broken > 0 ? $" · {broken} trasiga (programmet finns inte)" : "";
        SummaryText = $"{Items.Count} program i autostart · {enabled} aktiverade · {Items.Count - enabled} inaktiverade{brokenText}";
    }

    private void Remove()
    {
        var item = SelectedItem;
        // The selection is read once, so the item shown in the confirmation is the one removed
        // even if the selection changes.
        if (item is null) return;

        if (!Dialog.Confirm(
            $"Ta bort {item.Name}?",
            $"Programmet som posten startar finns inte längre:\n{item.Command}\n\nPosten tas bort från {item.LocationText.ToLowerInvariant()}.",
            "Ta bort", DialogKind.Warning, "Avbryt"))
        {
            return;
        }

        try
        {
            // The item leaves the list only after StartupManager.Remove returns. On an access or
            // security exception the item stays and a dialog explains that admin rights are
            // needed; other exceptions are not caught here.
            StartupManager.Remove(item.Entry);
            item.PropertyChanged -= OnItemChanged;
            Items.Remove(item);
            UpdateSummary();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException)
        {
            Dialog.Show("Behörighet saknas", "Posten kan bara tas bort när PcCleaner körs som administratör.",
                DialogKind.Warning);
        }
    }

    private void OpenLocation()
    {
        string? path = SelectedItem?.Entry.FilePath;
        // The file is checked again because it may have been deleted since the list was loaded,
        // which the IsBroken test in CanExecute would not notice.
        if (path is null || !File.Exists(path))
        {
            Dialog.Show("Filen hittades inte", "Programfilen finns inte längre på datorn.");
            return;
        }
        // Explorer's /select argument opens the containing folder with the file highlighted; the
        // path is quoted so that spaces survive.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
    }
}
