using static System.Environment;

namespace PcCleaner.Core.DiskAnalysis;

/// <summary>
/// Folders that Diskanalys never moves to the recycle bin, because Windows, the installed
/// programs or PcCleaner itself need them.
/// </summary>
public static class ProtectedPaths
{
    /// <summary>Why the path can't be moved to the recycle bin from here, as a sentence to show; null when it can.</summary>
    public static string? WhyProtected(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

        if (full.Length <= (Path.GetPathRoot(full)?.Length ?? 0))
            return "Det här är roten på en enhet. Hela enheten kan inte flyttas till papperskorgen.";

        if (IsAtOrIn(full, GetFolderPath(SpecialFolder.Windows)))
            return "Windows-mappen och allt i den behövs för att Windows ska fungera.";

        if (IsAtOrIn(full, GetFolderPath(SpecialFolder.ProgramFiles))
            || IsAtOrIn(full, GetFolderPath(SpecialFolder.ProgramFilesX86)))
            return "Installerade program ska inte tas bort genom att mappen flyttas. Avinstallera programmet under Program i stället, så att dess egen avinstallation körs.";

        string[] systemFolders =
        [
            GetFolderPath(SpecialFolder.CommonApplicationData),
            Path.GetDirectoryName(GetFolderPath(SpecialFolder.UserProfile)) ?? "",
            GetFolderPath(SpecialFolder.UserProfile),
            Path.GetDirectoryName(GetFolderPath(SpecialFolder.ApplicationData)) ?? "",
            GetFolderPath(SpecialFolder.ApplicationData),
            GetFolderPath(SpecialFolder.LocalApplicationData)
        ];
        if (systemFolders.Any(folder => Same(full, folder)))
            return "Mappen behövs av Windows och dina program. Ta bort det som ligger i den i stället för hela mappen.";

        if (Same(full, AppInfo.DataFolder))
            return "Här sparar PcCleaner sina inställningar, sin historik och sin logg.";

        return null;
    }

    /// <summary>Whether the path lies in the user's AppData, Roaming or Local.</summary>
    public static bool IsInAppData(string path)
    {
        var full = Path.GetFullPath(path);
        return IsIn(full, GetFolderPath(SpecialFolder.ApplicationData))
               || IsIn(full, GetFolderPath(SpecialFolder.LocalApplicationData));
    }

    private static bool Same(string path, string folder) =>
        folder.Length > 0
        && string.Equals(path, Path.TrimEndingDirectorySeparator(folder), StringComparison.OrdinalIgnoreCase);

    private static bool IsIn(string path, string folder) =>
        folder.Length > 0
        && path.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);

    private static bool IsAtOrIn(string path, string folder) => Same(path, folder) || IsIn(path, folder);
}
