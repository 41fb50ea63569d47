using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using PcCleaner.Core;
using PcCleaner.Core.Startup;
using PcCleaner.Core.Storage;
using PcCleaner.Dialogs;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

public sealed class Recommendation
{
    /// <summary>
    /// The action is wrapped in a command with no can-execute condition, so the button is always
    /// enabled.
    /// </summary>
    public Recommendation(string glyph, string title, string detail, string actionText, Action action,
        bool isWarning = false)
    {
        Glyph = glyph;
        Title = title;
        Detail = detail;
        ActionText = actionText;
        ActionCommand = new RelayCommand(action);
        IsWarning = isWarning;
    }

    public string Glyph { get; }
    public string Title { get; }
    public string Detail { get; }
    public string ActionText { get; }
    public RelayCommand ActionCommand { get; }
    public bool IsWarning { get; }
}

/// <summary>
/// Settings screen. Each toggle reads and writes AppSettings.Current directly instead of keeping
/// its own copy.
/// </summary>
public sealed class SettingsViewModel : ObservableObject, ILoadOnDemand
{
    private string _historyText = "";

    public SettingsViewModel(UpdateViewModel update)
    {
        Update = update;
        ClearHistoryCommand = new RelayCommand(ClearHistory);
        OpenLogFolderCommand = new RelayCommand(() => OpenFolder(Log.Folder));
        OpenDataFolderCommand = new RelayCommand(() => OpenFolder(AppInfo.DataFolder));
    }

    public string Title => "Inställningar";
    public UpdateViewModel Update { get; }

    public RelayCommand ClearHistoryCommand { get; }
    public RelayCommand OpenLogFolderCommand { get; }
    public RelayCommand OpenDataFolderCommand { get; }

    public bool CheckForUpdates
    {
        get => AppSettings.Current.CheckForUpdates;
        set => Change(() => AppSettings.Current.CheckForUpdates = value);
    }

    public bool WarnWhenProgramsRunning
    {
        get => AppSettings.Current.WarnWhenProgramsRunning;
        set => Change(() => AppSettings.Current.WarnWhenProgramsRunning = value);
    }

    public bool CreateRestorePoint
    {
        get => AppSettings.Current.CreateRestorePoint;
        set => Change(() => AppSettings.Current.CreateRestorePoint = value);
    }

    public bool ScanForLeftovers
    {
        get => AppSettings.Current.ScanForLeftovers;
        set => Change(() => AppSettings.Current.ScanForLeftovers = value);
    }

    public string HistoryText
    {
        get => _historyText;
        private set => SetProperty(ref _historyText, value);
    }

    public void EnsureLoaded()
    {
        // The history is reread every time the screen is shown, so totals from cleanups made in
        // between show up.
        HistoryText = CleanHistory.SummaryText;
    }

    /// <summary>
    /// CallerMemberName passes the name of the setter's property, so each change is saved at once
    /// and raises change notification for that property.
    /// </summary>
    private void Change(Action apply, [CallerMemberName] string? property = null)
    {
        apply();
        AppSettings.Current.Save();
        OnPropertyChanged(property);
    }

    private void ClearHistory()
    {
        if (!Dialog.Confirm("Nollställ historiken?",
                "Uppgiften om hur mycket som har frigjorts tas bort. Inga filer påverkas.",
                "Nollställ", cancelText: "Avbryt"))
        {
            return;
        }

        CleanHistory.Clear();
        HistoryText = CleanHistory.SummaryText;
    }

    private static void OpenFolder(string folder)
    {
        // The folder is created first, because it may not exist yet before anything has been
        // written to it.
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }
}

/// <summary>
/// Wraps a startup entry for a toggle. IsEnabled is kept locally and is only updated once the
/// system change has succeeded.
/// </summary>
public sealed class StartupItemViewModel : ObservableObject
{
    private bool _isEnabled;

    public StartupItemViewModel(StartupEntry entry)
    {
        Entry = entry;
        _isEnabled = entry.IsEnabled;
    }

    public StartupEntry Entry { get; }

    public string Name => Entry.Name;
    public string Publisher => Entry.Publisher ?? "";
    /// <summary>What will actually run.</summary>
    public string Command => Entry.Command;
    public string LocationText => Entry.LocationText;
    public bool IsBroken => Entry.IsBroken;

    /// <summary>False when the entry is locked or only an administrator can change it.</summary>
    public bool CanChange => !Entry.IsLocked && (!Entry.IsMachineWide || AdminHelper.IsRunningAsAdmin);

    public string StatusText =>
        IsEnabled ? "Aktiverad" : "Inaktiverad";

    public string? ToolTipText
    {
        get
        {
            if (Entry.IsLocked) return "Styrs av en administratör eller princip och kan inte ändras här.";
            return Entry.IsBroken ? "Programfilen finns inte längre. Posten kan tas bort." : null;
        }
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (value == _isEnabled) return;
            try
            {
                StartupManager.SetEnabled(Entry, value);
                // The field is updated only after SetEnabled returns. If it throws, the stored
                // value stays as it was.
                _isEnabled = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
            }
            catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Access errors get a plain explanation worded for the kind of entry. Every other
                // failure is logged and its message shown.
                var msg = Entry.Source == StartupSource.ScheduledTask
                    ? $"Den schemalagda uppgiften {Name} skapades av en administratör och kan bara ändras när PcCleaner körs som administratör."
                    : $"{Name} gäller alla användare och kan bara ändras när PcCleaner körs som administratör.";
                Dialog.Show("Behörighet saknas", msg, DialogKind.Warning);
                RevertToggle();
            }
            catch (Exception e)
            {
                Log.Error($"Autostart kunde inte ändras för {Name}", e);
                Dialog.Show("Det gick inte att ändra", e.Message, DialogKind.Error);
                RevertToggle();
            }
        }
    }

    /// <summary>
    /// Leaving the field unchanged is not enough while the binding is still pushing the new value.
    /// The UI ignores a PropertyChanged raised during that push, so notifying afterwards through
    /// the dispatcher makes the checkbox snap back.
    /// </summary>
    private void RevertToggle()
    {
        // Let the binding see the value again.
        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => OnPropertyChanged(nameof(IsEnabled))));
    }
}
