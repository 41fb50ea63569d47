using PcCleaner.Core;
using PcCleaner.Core.Startup;
using PcCleaner.Dialogs;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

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
