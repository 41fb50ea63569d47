namespace PcCleaner.Core;

/// <summary>
/// The program's log: one timestamped line per event in a file in <see cref="Folder"/>. Never
/// throws; a line that cannot be written is dropped.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>The folder holding the log file, inside the program's data folder.</summary>
    public static string Folder => Path.Combine(AppInfo.DataFolder, "logg");

    public static void Info(string message) => Write("INFO", message);

    public static void Warning(string message) => Write("VARNING", message);

    /// <summary>Logs the message followed by the exception's full text, when there is one.</summary>
    public static void Error(string message, Exception? ex) =>
        Write("FEL", ex is null ? message : message + Environment.NewLine + ex);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                File.AppendAllText(Path.Combine(Folder, "pccleaner.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // A log that cannot be written must never stop the program.
        }
    }
}
