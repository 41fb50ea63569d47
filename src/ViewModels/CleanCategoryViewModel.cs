/*
 * Tracks one cleaning category's selection and its progress through scanning and cleaning, and
 * keeps the last scan or clean result to build the status text and found counts shown for it. A
 * coordinating view model moves it through the states by calling BeginScan and then SetScanResult
 * or ResetScan, and BeginClean, ReportCleaned and SetCleanResult. The found figures and
 * HasSomethingToClean report data only while State is Scanned, so clearing _scan or leaving that
 * state hides old scan numbers.
 */
using System.ComponentModel;

using PcCleaner.Core;
using PcCleaner.Core.Cleaning;
using PcCleaner.Dialogs;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

public sealed class CleanCategoryViewModel : ObservableObject
{
    private bool _isSelected;
    private CategoryState _state;
    private ScanResult? _scan;
    private CleanResult? _clean;
    private int _cleanedSoFar;

    public CleanCategoryViewModel(CleanTarget target, bool isAdmin, bool? savedSelection)
    {
        Target = target;
        // A category that needs admin rights is disabled when the process is not elevated. A
        // disabled category can never be selected and starts in RequiresAdmin instead of
        // NotScanned.
        IsEnabled = !target.RequiresAdmin || isAdmin;
        // A saved choice overrides the target's default, and null means nothing was saved. For
        // example, SelectedByDefault true with a saved false leaves the category unselected.
        _isSelected = IsEnabled && (savedSelection ?? target.SelectedByDefault);
        _state = IsEnabled ? CategoryState.NotScanned : CategoryState.RequiresAdmin;

        // Details can only be opened while the category is neither scanning nor cleaning.
        DetailsCommand = new AsyncRelayCommand(ShowDetailsAsync, () => !IsWorking);
    }

    public CleanTarget Target { get; }

    public string Name => Target.Name;

    public string Description => Target.Description;

    public bool IsEnabled { get; }

    public AsyncRelayCommand DetailsCommand { get; }

    public bool UsesRecycleBin => Target.UsesRecycleBin;

    public bool IsSelected
    {
        get => _isSelected;
        // The value is masked with IsEnabled, so a disabled category stays unselected even if a
        // bound control tries to set true.
        set => SetProperty(ref _isSelected, value && IsEnabled);
    }

    public CategoryState State
    {
        get => _state;
        private set
        {
            // StatusText, IsWorking and the found counts are derived from State, so they are only
            // raised when State actually changes.
            if (SetProperty(ref _state, value))
            {
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(IsWorking));
                OnPropertyChanged(nameof(FoundBytes));
                OnPropertyChanged(nameof(FoundFiles));
            }
        }
    }

    public bool IsWorking => State is CategoryState.Scanning or CategoryState.Cleaning;

    /// <summary>
    /// Returns 0 outside Scanned, so a cleaned or reset category does not show the previous scan's
    /// size.
    /// </summary>
    public long FoundBytes => State == CategoryState.Scanned ? _scan?.Bytes ?? 0 : 0;

    public int FoundFiles => State == CategoryState.Scanned ? _scan?.Files ?? 0 : 0;

    public bool SizeUnknown => State == CategoryState.Scanned && _scan is { SizeUnknown: true };

    public bool HasSomethingToClean => State == CategoryState.Scanned && _scan is { Files: > 0 };

    public string StatusText => State switch
    {
        CategoryState.NotScanned => "Inte analyserad",
        CategoryState.Scanning => "Analyserar…",
        CategoryState.Cleaning => _cleanedSoFar > 0 ? "Rensar… " + FileCount(_cleanedSoFar) : "Rensar…",
        CategoryState.RequiresAdmin => "Kräver administratör",
        CategoryState.Scanned when _scan is { SizeUnknown: true } => "Storleken visas efter rensningen",
        CategoryState.Scanned when _scan is { Files: > 0 } => ByteSize.Format(_scan.Bytes) + " · " + FileCount(_scan.Files),
        CategoryState.Scanned => "Inget att rensa",
        CategoryState.Cleaned when _clean is { } clean => CleanedText(clean),
        _ => ""
    };

    public void BeginScan() => State = CategoryState.Scanning;

    public void BeginClean()
    {
        // Reset before entering Cleaning, so the status does not briefly show the previous run's
        // count.
        _cleanedSoFar = 0;
        State = CategoryState.Cleaning;
    }

    public void ReportCleaned(int files)
    {
        // Only StatusText depends on this count and State does not change here, so the
        // notification is raised by hand.
        _cleanedSoFar = files;
        OnPropertyChanged(nameof(StatusText));
    }

    public void ResetScan()
    {
        _scan = null;
        // Returns the category to the same starting state the constructor chooses.
        State = IsEnabled ? CategoryState.NotScanned : CategoryState.RequiresAdmin;
        // Raised explicitly because State's setter raises FoundBytes only when the state actually
        // changes.
        OnPropertyChanged(nameof(FoundBytes));
    }

    public void SetScanResult(ScanResult result)
    {
        _scan = result;
        State = CategoryState.Scanned;
        // On a re-analysis State is already Scanned, so the setter raises nothing. The new
        // result's text and size must be announced here.
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(FoundBytes));
    }

    public void SetCleanResult(CleanResult result)
    {
        _clean = result;
        // Dropping the scan makes HasSomethingToClean false, so the category has to be analysed
        // again before it can be cleaned again.
        _scan = null;
        State = CategoryState.Cleaned;
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(FoundBytes));
    }

    private async Task ShowDetailsAsync()
    {
        // The location list and the 50 largest files are read on the thread pool, so the UI thread
        // stays free while they are gathered. The largest-file lookup gets no cancellation token.
        var locations = await Task.Run(() => Target.Locations);
        var largestFiles = await Task.Run(() => Target.LargestFiles(50, CancellationToken.None));
        var items = new List<ListItem>();
        items.AddRange(locations.Select(l => new ListItem(l, "Mapp som rensas")));
        // A file whose Modified is DateTime.MinValue shows only its size. Every other file shows
        // its size and date.
        items.AddRange(largestFiles.Select(f => new ListItem(System.IO.Path.GetFileName(f.Path), f.Path,
            f.Modified == DateTime.MinValue ? ByteSize.Format(f.Bytes) : $"{ByteSize.Format(f.Bytes)} · {f.Modified:yyyy-MM-dd}")));

        var intro = Description;
        if (largestFiles.Count > 0)
        {
            intro += $"\n\nNedan visas mapparna och de {largestFiles.Count} största filerna som skulle rensas.";
        }
        if (Target.UsesRecycleBin)
        {
            intro += " Filerna flyttas till papperskorgen.";
        }
        ListWindow.ShowList(Name, intro, items, "Det finns inget att rensa i den här kategorin just nu.");
    }

    private static string CleanedText(CleanResult clean)
    {
        // When no bytes were freed, the text carries no size.
        var text = clean.BytesFreed > 0 ? "Rensat " + ByteSize.Format(clean.BytesFreed) : "Rensat";
        if (clean.FilesSkipped > 0)
        {
            text += " · " + FileCount(clean.FilesSkipped) + " kunde inte tas bort";
        }
        return text;
    }

    /// <summary>
    /// The singular form is used only for exactly 1. N0 adds group separators for the current
    /// culture.
    /// </summary>
    private static string FileCount(int files) => files == 1 ? "1 fil" : files.ToString("N0") + " filer";
}
