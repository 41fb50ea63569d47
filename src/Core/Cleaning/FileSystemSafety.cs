using System.Security;

namespace PcCleaner.Core.Cleaning;

/// <summary>
/// The guards every cleaner goes through: which errors are part of normal life on a busy disk, and
/// which folders may never be emptied as a whole.
/// </summary>
public static class FileSystemSafety
{
    /// <summary>Access and I/O errors, which skip one item; anything else is a real fault.</summary>
    public static bool IsExpected(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or SecurityException;

    /// <summary>
    /// Whether the folder may be emptied. False for a blank or relative path, a drive or
    /// file-system root, and the folders that hold Windows, programs or the user's own files;
    /// folders below them, such as %TEMP% or C:\Windows\Temp, are allowed.
    /// </summary>
    public static bool IsSafeRoot(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return false;

        string full;
        try
        {
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }

        // A root keeps its separator when trimmed, so it is never longer than its own root.
        if (full.Length <= (Path.GetPathRoot(full)?.Length ?? 0)) return false;

        return !ProtectedFolders().Any(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Yields the sequence, and ends quietly when making it or moving on throws an expected
    /// error, such as a folder that vanished or became unreadable mid-walk.
    /// </summary>
    public static IEnumerable<T> Enumerate<T>(Func<IEnumerable<T>> source)
    {
        IEnumerator<T> items;
        try
        {
            items = source().GetEnumerator();
        }
        catch (Exception ex) when (IsExpected(ex))
        {
            yield break;
        }

        using (items)
        {
            while (true)
            {
                bool moved;
                try
                {
                    moved = items.MoveNext();
                }
                catch (Exception ex) when (IsExpected(ex))
                {
                    moved = false;
                }
                if (!moved) yield break;
                yield return items.Current;
            }
        }
    }

    private static IEnumerable<string> ProtectedFolders()
    {
        Environment.SpecialFolder[] special =
        [
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.System,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.DesktopDirectory
        ];
        var folders = special.Select(Environment.GetFolderPath).ToList();
        // Users is the folder above the profile, and AppData the one above Roaming.
        folders.Add(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "");
        folders.Add(Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)) ?? "");
        return folders.Where(f => f.Length > 0).Select(Path.TrimEndingDirectorySeparator);
    }
}
