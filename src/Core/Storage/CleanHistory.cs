using System.IO;
using System.Text.Json;

namespace PcCleaner.Core.Storage;

/// <summary>En rensning, för Historik-fliken och startskärmens radsammanfattning.</summary>
public sealed record CleanRecord(DateTime Date, long BytesFreed, int FilesDeleted);

/// <summary>
/// Historiken över rensningarna (ett kvitto per rensning) – fliken Historik och siffrorna på
/// startskärmen byggs av samma tre fält som fliken visar.
/// </summary>
public static class CleanHistory
{
    /// <summary>
    /// Guards both the cached list and the file, so Add's read, append, trim and write run as one
    /// step.
    /// </summary>
    private static readonly object Gate = new();

    private const int MaxRecords = 500;

    private static string FilePath => Path.Combine(AppInfo.DataFolder, "historik.json");

    private static List<CleanRecord>? _records;

    /// <summary>Sparade kvitton, äldst först (samma ordning som sparfilen).</summary>
    public static IReadOnlyList<CleanRecord> Records
    {
        // Returns a copy, so a caller's list never changes when Add or Clear runs later.
        get { lock (Gate) return Load().ToList(); }
    }

    /// <summary>Totalt frigjort enligt kvittona – alla tidigare rensningar tillsammans.</summary>
    public static long TotalFreed => Records.Sum(r => r.BytesFreed);

    public static void Add(CleanRecord record)
    {
        lock (Gate)
        {
            List<CleanRecord> records = Load();
            records.Add(record);
            // Drops the oldest first. With 501 records, index 0 is removed and 500 remain.
            if (records.Count > MaxRecords)
                records.RemoveRange(0, records.Count - MaxRecords);
            Save(records);
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            // Replaces the cache directly. No file read is needed because everything is discarded.
            _records = [];
            Save(_records);
        }
    }

    /// <summary>En rad för startskärmen; utan kvitton ges en neutral text i stället för ett noll-kvitto.</summary>
    public static string SummaryText
    {
        get
        {
            // Takes one snapshot, so the count, the total and the latest date agree even if Add
            // runs meanwhile.
            IReadOnlyList<CleanRecord> records = Records;
            if (records.Count == 0)
                return "Ingen rensning har gjorts ännu.";

            var total = records.Sum(r => r.BytesFreed);
            var count = records.Count == 1 ? "1 rensning" : $"{records.Count} rensningar";
            return $"Totalt frigjort: {ByteSize.Format(total)} vid {count}"
                   + $" · senast {records[^1].Date:yyyy-MM-dd HH:mm}";
        }
    }

    private static List<CleanRecord> Load()
    {
        // After the first call the file is never read again. The cached list is what every later
        // call works from.
        if (_records is not null) return _records;
        try
        {
            _records = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<CleanRecord>>(File.ReadAllText(FilePath)) ?? []
                : [];
        }
        catch (Exception ex)
        {
            Log.Warning($"Historiken kunde inte läsas: {ex.Message}");
            _records = [];
        }
        return _records;
    }

    private static void Save(List<CleanRecord> records)
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(records));
        }
        catch (Exception ex)
        {
            Log.Warning($"Historiken kunde inte sparas: {ex.Message}");
        }
    }
}
