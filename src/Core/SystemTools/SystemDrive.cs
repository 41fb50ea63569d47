using System.IO;

namespace PcCleaner.Core.SystemTools;

/// <summary>
/// Systemenheten (den enhet Windows är installerat på) och dess lediga utrymme.
/// </summary>
public static class SystemDrive
{
    /// <summary>Systemenhetens rot, t.ex. "C:\".</summary>
    public static string Root =>
        Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\";

    /// <summary>Systemenhetens bokstav, t.ex. "C:".</summary>
    public static string Letter => Root.TrimEnd('\\');

    /// <summary>Ledigt utrymme i byte; 0 om enheten inte kan läsas.</summary>
    public static long FreeSpace()
    {
        try
        {
            return new DriveInfo(Root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }
}
