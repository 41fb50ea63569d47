/*
 * Builds the main window's sidebar navigation from two lists of NavigationItem, each wrapping a
 * page view model, and tracks the one selected item. A single UpdatesViewModel is shared by the
 * overview page and the updates entry. The overview receives Navigate as a callback so it can
 * switch pages by title. All selection changes go through SelectedItem, which loads the page on
 * demand and re-raises the two list-specific properties, so each sidebar list shows the selection
 * only when the item belongs to it. A --page argument can pick the start page by title.
 */
using PcCleaner.Core;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private NavigationItem? _selectedItem;

    public string WindowTitle { get; } = $"PcCleaner {AppInfo.Version}"
        + (AdminHelper.IsRunningAsAdmin ? " (administratör)" : "");

    public string VersionText { get; } = $"Version {AppInfo.Version}";

    public MainViewModel()
    {
        Update = new UpdateViewModel();
        // One shared instance: the overview reads this object's state and subscribes to its
        // changes, so both entries must use the same object.
        UpdatesViewModel updates = new UpdatesViewModel();

        NavigationItems =
        [
            new NavigationItem("Översikt", "\uE80F", new OverviewViewModel(Navigate, updates)),
            new NavigationItem("Rensning", "\uE74D", new CleanerViewModel()),
            new NavigationItem("Diskanalys", "\uEDA2", new DiskAnalysisViewModel()),
            new NavigationItem("Program", "\uE71D", new ProgramsViewModel()),
            new NavigationItem("Uppdateringar", "\uE777", updates),
            new NavigationItem("Autostart", "\uE7E8", new StartupViewModel()),
        ];

        FooterItems =
        [
            new NavigationItem("Inställningar", "\uE713", new SettingsViewModel(Update)),
            new NavigationItem("Om PcCleaner", "\uE946", new AboutViewModel()),
        ];

        // Startsidan kan väljas vid start med --page.
        string[] args = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(args, "--page");
        // Takes the argument after --page, so "--page Program" yields "Program". If --page is
        // absent or is the last argument, startPage stays null and no title matches.
        string? startPage = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;

        // Falls back to the first navigation item when no title matches. The field is assigned
        // directly, bypassing the setter, so the page has to be loaded explicitly on the next
        // line.
        _selectedItem = AllItems.FirstOrDefault(i => i.Title == startPage) ?? NavigationItems[0];
        (_selectedItem.Page as ILoadOnDemand)?.EnsureLoaded();
    }

    public IReadOnlyList<NavigationItem> NavigationItems { get; }

    // Växlar flik, t.ex. från översiktens rekommendationer.
    public void Navigate(string title)
    {
        NavigationItem? item = AllItems.FirstOrDefault(i => i.Title == title);
        if (item is not null)
        {
            SelectedItem = item;
        }
    }

    public IReadOnlyList<NavigationItem> FooterItems { get; }

    private IEnumerable<NavigationItem> AllItems => NavigationItems.Concat(FooterItems);

    public UpdateViewModel Update { get; }

    public NavigationItem? SelectedItem
    {
        get => _selectedItem;
        set
        {
            // Null is ignored. Choosing the already selected item does nothing, because
            // SetProperty then returns false.
            if (value is not null && SetProperty(ref _selectedItem, value))
            {
                // Tunga flikar laddas först när de visas.
                (value.Page as ILoadOnDemand)?.EnsureLoaded();
                OnPropertyChanged(nameof(SelectedNavigationItem));
                OnPropertyChanged(nameof(SelectedFooterItem));
            }
        }
    }

    // Två listor i sidolisten: menypunkterna och inställningspunkterna.
    public NavigationItem? SelectedNavigationItem
    {
        // Returns null when a footer item is selected, which clears the selection in the main
        // list. SelectedFooterItem works the same way for the other list.
        get => NavigationItems.Contains(_selectedItem) ? _selectedItem : null;
        set { if (value is not null) SelectedItem = value; }
    }

    public NavigationItem? SelectedFooterItem
    {
        get => FooterItems.Contains(_selectedItem) ? _selectedItem : null;
        set { if (value is not null) SelectedItem = value; }
    }
}
