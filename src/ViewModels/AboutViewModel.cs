/*
 * Supplies the About page with display text and two commands that open the program's web pages.
 * The text properties have no backing fields, so each read of a property gets its value again from
 * AppInfo or AdminHelper. The two commands are created once in the constructor and stay the same
 * for the life of the object. Each command passes its fixed address to UpdateViewModel.OpenUrl.
 */
using PcCleaner.Core;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

/// <summary>
/// Sidan Om. Versionen kommer från Core/AppInfo.cs och hålls alltså på ett ställe.
/// Länkarna öppnas genom UpdateViewModel.OpenUrl.
/// </summary>
public sealed class AboutViewModel : ObservableObject
{
    public AboutViewModel()
    {
        OpenWebsiteCommand = new RelayCommand(() =>
            UpdateViewModel.OpenUrl("https://vendor.example/program/pccleaner/"));

        OpenGitHubCommand = new RelayCommand(() =>
            UpdateViewModel.OpenUrl("https://github.com/example-author/PcCleaner"));
    }

    public string Title => "Om PcCleaner";
    public string VersionText => $"Version {AppInfo.Version}";
    public string BuildText => $"Byggd {AppInfo.BuildDate:yyyy-MM-dd}";
    public string Description => AppInfo.Description;
    public string Copyright => AppInfo.Copyright;

    /// <summary>
    /// Joins the runtime string with the process's current elevation state, which is checked again
    /// each time this property is read.
    /// </summary>
    public string RuntimeText =>
        AppInfo.Runtime + " · " + (AdminHelper.IsRunningAsAdmin
            ? "körs som administratör"
            : "körs som vanlig användare");

    public string WebsiteText => "vendor.example/program/pccleaner";
    public string GitHubText => "github.com/example-author/PcCleaner";

    public RelayCommand OpenWebsiteCommand { get; }
    public RelayCommand OpenGitHubCommand { get; }
}
