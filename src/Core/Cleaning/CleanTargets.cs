/*
 * Builds the fixed list of cleaning categories. Most are FolderContentsTarget instances whose
 * folders and availability are passed as functions, so the paths are worked out each time those
 * functions are called rather than when the list is built. Chromium browsers and Electron or
 * WebView apps share two helpers that chain Profiles and CacheFolders. For a browser, each
 * subfolder of User Data contributes its Cache, Code Cache and GPUCache folders. The last four
 * categories are classes of their own.
 */
namespace PcCleaner.Core.Cleaning;

/// <summary>The cleaning categories PcCleaner offers, in the order the Rensning page lists them.</summary>
public static class CleanTargets
{
    /// <summary>
    /// The minimum age for the two temp-file categories, so files written in the last 24 hours
    /// stay.
    /// </summary>
    private static readonly TimeSpan OneDay = TimeSpan.FromHours(24);

    /// <summary>
    /// These three are read again on every access, so each lambda that uses them asks Windows for
    /// the current path when it runs.
    /// </summary>
    private static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static string Roaming => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    private static string Windows => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>New instances of every category; each Name is unique.</summary>
    public static IReadOnlyList<CleanTarget> CreateDefault() =>
    [
        new FolderContentsTarget("Tillfälliga filer",
            "Filer som program har lagt i din tillfälliga mapp. Filer från det senaste dygnet får vara kvar, " +
            "eftersom program som körs nu kan behöva dem.",
            () => [Path.GetTempPath()], minAge: OneDay),
        new FolderContentsTarget("Windows tillfälliga filer",
            "Tillfälliga filer som Windows och installationsprogram har lämnat kvar. Filer från det senaste dygnet får vara kvar.",
            () => [Path.Combine(Windows, "Temp")], minAge: OneDay, requiresAdmin: true),
        new FolderContentsTarget("Miniatyrbilder",
            "Utforskarens sparade miniatyrbilder. Windows skapar dem igen när mapparna visas.",
            () => [Path.Combine(Local, "Microsoft", "Windows", "Explorer")],
            pattern: "thumbcache_*.db", recursive: false, removeEmptyFolders: false),
        Browser("Google Chrome", "chrome", Path.Combine(Local, "Google", "Chrome", "User Data")),
        Browser("Microsoft Edge", "msedge", Path.Combine(Local, "Microsoft", "Edge", "User Data")),
        Browser("Brave", "brave", Path.Combine(Local, "BraveSoftware", "Brave-Browser", "User Data")),
        new FolderContentsTarget("Firefox",
            "Webbläsarens cache: sparade kopior av webbsidor och bilder. Inloggningar, historik och bokmärken rörs inte.",
            () => Profiles(Path.Combine(Local, "Mozilla", "Firefox", "Profiles")).Select(p => Path.Combine(p, "cache2")),
            isAvailable: () => Directory.Exists(Path.Combine(Local, "Mozilla", "Firefox", "Profiles")),
            processNames: ["firefox"]),
        App("Microsoft Teams", ["ms-teams", "Teams"],
            Path.Combine(Roaming, "Microsoft", "Teams"),
            Path.Combine(Local, "Packages", "MSTeams_8wekyb3d8bbwe", "LocalCache", "Microsoft", "MSTeams", "EBWebView", "Default")),
        App("Discord", ["discord"], Path.Combine(Roaming, "discord")),
        new FolderContentsTarget("Spotify",
            "Musik och bilder som Spotify har sparat för att spela upp snabbare. Nedladdad musik för offlinelyssning rörs inte.",
            () => [Path.Combine(Local, "Spotify", "Storage")],
            isAvailable: () => Directory.Exists(Path.Combine(Local, "Spotify")),
            processNames: ["Spotify"]),
        new FolderContentsTarget("Windows Update-filer",
            "Uppdateringar som Windows redan har hämtat och installerat. Windows hämtar dem igen om de behövs.",
            () => [Path.Combine(Windows, "SoftwareDistribution", "Download")], requiresAdmin: true),
        new FolderContentsTarget("Hämtade filer",
            "Filer i mappen Hämtade filer som är äldre än 90 dagar. De flyttas till papperskorgen och kan återställas därifrån.",
            () => [Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")],
            removeEmptyFolders: false, minAge: TimeSpan.FromDays(90), selectedByDefault: false, recycle: true),
        new RecycleBinTarget(),
        new ComponentCleanupTarget(),
        new PreviousWindowsTarget(),
        new ShadowCopyTarget(),
    ];

    /// <summary>A Chromium browser: the caches of every profile in its User Data folder.</summary>
    private static FolderContentsTarget Browser(string name, string process, string userData) =>
        new(name,
            "Webbläsarens cache: sparade kopior av webbsidor och bilder. Inloggningar, historik och bokmärken rörs inte.",
            () => Profiles(userData).SelectMany(CacheFolders),
            isAvailable: () => Directory.Exists(userData),
            processNames: [process]);

    /// <summary>An Electron or WebView app: the caches in its data folders.</summary>
    private static FolderContentsTarget App(string name, IReadOnlyList<string> processes, params string[] folders) =>
        new(name,
            $"Cache som {name} skapar igen vid behov. Inloggning och inställningar rörs inte.",
            () => folders.SelectMany(CacheFolders),
            isAvailable: () => folders.Any(Directory.Exists),
            processNames: processes);

    /// <summary>
    /// Three candidate paths per folder, whether or not they exist: "...\User Data\Default" gives
    /// "...\Default\Cache", "...\Default\Code Cache" and "...\Default\GPUCache". App applies this
    /// to its data folders directly, not to profiles.
    /// </summary>
    private static IEnumerable<string> CacheFolders(string folder) =>
        new[] { "Cache", "Code Cache", "GPUCache" }.Select(cache => Path.Combine(folder, cache));

    /// <summary>
    /// Every direct subfolder counts as a profile, not only those that hold a cache. A missing or
    /// unreadable folder gives an empty sequence rather than an exception.
    /// </summary>
    private static IEnumerable<string> Profiles(string folder) =>
        FileSystemSafety.Enumerate(() => Directory.EnumerateDirectories(folder));
}
