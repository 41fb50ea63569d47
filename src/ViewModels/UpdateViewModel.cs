/*
 * Checks for newer versions of the application itself, shows a banner when one is found, and
 * downloads and starts its installer on request. Automatic checks come from a DispatcherTimer and
 * manual ones from CheckNowCommand; both go through CheckAsync. CheckAsync stores the found
 * UpdateInfo in _info, which InstallAsync, ShowNotes and Skip read. IsVisible drives the banner.
 * Later hides it and cancels a running download, while Skip also saves the version so automatic
 * checks stay quiet about it.
 */
using System.Diagnostics;
using System.Windows.Threading;
using PcCleaner.Core;
using PcCleaner.Core.Storage;
using PcCleaner.Core.Updates;
using PcCleaner.Dialogs;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

public sealed class UpdateViewModel : ObservableObject
{
    private readonly DispatcherTimer _timer;
    private UpdateInfo? _info;
    private bool _isVisible;
    private bool _isDownloading;
    private double _progress;
    private bool _isChecking;
    private CancellationTokenSource? _download;
    private string _heading = "";
    private string _text = "";
    private string _statusText = "";

    public UpdateViewModel()
    {
        // Every command that acts on a version needs _info from a successful check, and Install
        // and Skip are also disabled during a download.
        InstallCommand = new AsyncRelayCommand(InstallAsync, () => _info != null && !IsDownloading);
        NotesCommand = new RelayCommand(ShowNotes, () => _info != null);
        LaterCommand = new RelayCommand(Later);
        SkipCommand = new RelayCommand(Skip, () => _info != null && !IsDownloading);
        CheckNowCommand = new AsyncRelayCommand(() => CheckAsync(true), () => !IsChecking);

        // Första kontrollen strax efter start, sedan var tolfte timme.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _timer.Tick += async (_, _) =>
        {
            // The first tick comes 5 seconds after construction and switches the interval to 12
            // hours. Ticks do nothing when update checks are off in the settings or the banner is
            // already showing.
            _timer.Interval = TimeSpan.FromHours(12);
            if (AppSettings.Current.CheckForUpdates && !IsVisible) await CheckAsync(false);
        };
        _timer.Start();
    }

    public AsyncRelayCommand InstallCommand { get; }
    public RelayCommand NotesCommand { get; }
    public RelayCommand LaterCommand { get; }
    public RelayCommand SkipCommand { get; }
    public AsyncRelayCommand CheckNowCommand { get; }

    public bool IsVisible
    {
        get => _isVisible;
        private set => SetProperty(ref _isVisible, value);
    }

    public bool IsDownloading
    {
        get => _isDownloading;
        private set => SetProperty(ref _isDownloading, value);
    }

    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    public string Heading
    {
        get => _heading;
        private set => SetProperty(ref _heading, value);
    }

    public string Text
    {
        get => _text;
        private set => SetProperty(ref _text, value);
    }

    public bool IsChecking
    {
        get => _isChecking;
        private set => SetProperty(ref _isChecking, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public async Task CheckAsync(bool manual)
    {
        // This guard keeps a timer tick and a manual check from overlapping; the second caller
        // returns at once, without changing the status.
        if (IsChecking) return;
        IsChecking = true;
        StatusText = "Söker efter uppdateringar…";

        try
        {
            var info = await Updater.CheckAsync();
            // A null result means there is no newer version, and the banner state is left as it
            // was.
            if (info is null)
            {
                StatusText = $"Du har den senaste versionen ({AppInfo.Version}). Kontrollerat {DateTime.Now:HH:mm}.";
                return;
            }

            // The status is set before the skip test, so it still reports a skipped version even
            // when the banner stays hidden.
            StatusText = $"Version {info.Version} finns att installera.";

            // En automatisk kontroll ska inte ropa i fönstret igen om en version
            // som användaren sagt att hen vill hoppa över.
            if (!manual && info.Version == AppSettings.Current.SkippedVersion) return;

            _info = info;
            Heading = $"PcCleaner {info.Version} finns";
            // The banner shows only the first meaningful line of the notes, with generic text when
            // FirstLine finds none.
            Text = FirstLine(info.Notes) ?? "En ny version med förbättringar kan installeras.";
            IsVisible = true;
            Log.Info($"Ny version hittad: {info.Version}");
        }
        catch (Exception ex)
        {
            StatusText = "Det gick inte att söka efter uppdateringar. Kontrollera internetanslutningen.";
            // Automatic checks fail quietly, leaving only the status text; a manual check also
            // shows a dialog with the exception message.
            if (manual)
            {
                Dialog.Show("Ingen kontakt", $"Det gick inte att söka efter uppdateringar just nu.\n\n{ex.Message}",
                    DialogKind.Warning);
            }
        }
        finally
        {
            IsChecking = false;
        }
    }

    private async Task InstallAsync()
    {
        // The local copy pins the version being installed for the whole download, even if _info is
        // replaced meanwhile.
        var info = _info;
        if (info is null) return;

        IsDownloading = true;
        _download = new CancellationTokenSource();

        try
        {
            // Progress<T> posts each report to the synchronization context it was created on, here
            // the UI thread, so the bound properties are set there.
            var progress = new Progress<(double Value, string Message)>(p =>
            {
                Progress = p.Value;
                Text = p.Message;
            });

            string installer = await Updater.DownloadAsync(info, progress, _download.Token);

            Text = "Installerar … PcCleaner startar om när det är klart.";
            Updater.InstallAndExit(installer);
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from Later cancelling _download and ends with a short message
            // rather than the error dialog.
            Text = "Nedladdningen avbröts.";
        }
        catch (Exception ex)
        {
            Log.Error("Uppdateringen misslyckades", ex);
            Text = "Uppdateringen misslyckades.";
            Dialog.Show("Uppdateringen misslyckades",
                $"{ex.Message}\n\nDu kan också ladda ner den nya versionen från https://pccleaner.example/program/pccleaner/",
                DialogKind.Error);
        }
        finally
        {
            IsDownloading = false;
            // Whether the download finished, failed or was cancelled, progress returns to 0 and
            // Install and Skip become available again.
            Progress = 0;
        }
    }

    private void ShowNotes()
    {
        var info = _info;
        if (info is null) return;

        // Empty or whitespace notes are replaced by generic text. Confirming opens PageUrl, or a
        // fixed page when PageUrl is empty.
        string notes = string.IsNullOrWhiteSpace(info.Notes) ? "Förbättringar och rättningar." : info.Notes.Trim();
        if (Dialog.Confirm($"Nyheter i version {info.Version}", notes,
            confirmText: "Öppna webbsidan", kind: DialogKind.Info, cancelText: "Stäng"))
        {
            OpenUrl(string.IsNullOrEmpty(info.PageUrl) ? "https://pccleaner.example/program/pccleaner/" : info.PageUrl);
        }
    }

    private void Later()
    {
        _download?.Cancel();
        IsVisible = false;
    }

    private void Skip()
    {
        if (_info != null)
        {
            // The version is saved at once; CheckAsync compares against it only for automatic
            // checks.
            AppSettings.Current.SkippedVersion = _info.Version;
            AppSettings.Current.Save();
        }
        IsVisible = false;
    }

    private static string? FirstLine(string notes)
    {
        // Example: "## News\n- **Faster** start" skips the heading line, then trims "- **" to get
        // "Faster** start", and removing "**" gives "Faster start". The result is null if every
        // line is empty or a heading.
        return notes.Split('\n')
            .Select(l => l.Trim().TrimStart('-', '*', ' ').Trim())
            .FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'))?
            .Replace("**", "");
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler; failures are
            // only logged, not shown.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning($"Kunde inte öppna {url}: {ex.Message}");
        }
    }
}
