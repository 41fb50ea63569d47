using System.IO;
using System.Text.Json;

namespace PcCleaner.Core.Storage;

/// <summary>
/// Sparade inställningar (settings.json i programmets datamapp).
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Used only by Save. Load reads with the default options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(AppInfo.DataFolder, "settings.json");

    /// <summary>
    /// Loaded once, on first access to the class. Later edits to the file are not seen until the
    /// process restarts.
    /// </summary>
    public static AppSettings Current { get; } = Load();

    private static AppSettings Load()
    {
        try
        {
            // A missing file, or one holding only JSON null, gives all default values.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            // Kastar aldrig: felaktig fil (för hand redigerad eller skadad) får aldrig hålla
            // PcCleaner från att starta – standardvärden används i stället.
            Log.Warning($"Inställningarna kunde inte läsas, standardvärden används: {ex.Message}");
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // Writes indented JSON. Any failure is logged and swallowed, so callers never get an
            // exception.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex)
        {
            Log.Warning($"Inställningarna kunde inte sparas: {ex.Message}");
        }
    }

    /// <summary>Leta efter uppdateringar vid start.</summary>
    public bool CheckForUpdates { get; set; } = true;

    /// <summary>Den version användaren valt att hoppa över.</summary>
    public string SkippedVersion { get; set; } = "";

    /// <summary>Vilka rensningskategorier som är valda, per kategori.</summary>
    public Dictionary<string, bool> CategorySelection { get; set; } = new();

    /// <summary>Varna om öppna program innan rensning.</summary>
    public bool WarnWhenProgramsRunning { get; set; } = true;

    /// <summary>Återställningspunkt innan systemrensning.</summary>
    public bool CreateRestorePoint { get; set; } = true;

    /// <summary>Leta rester efter borttagna program.</summary>
    public bool ScanForLeftovers { get; set; } = true;
}
