using System.Management;

namespace PcCleaner.Core.SystemTools;

/// <summary>Utfallet av att skapa en återställningspunkt: om den skapades och ett meddelande till användaren.</summary>
public sealed record RestorePointResult(bool Created, string Message);

/// <summary>
/// Skapar en systemåterställningspunkt via WMI (root\default :: SystemRestore) innan systemrensning.
/// </summary>
public static class RestorePoint
{
    private const uint ModifySettings = 12;      // MODIFY_SETTINGS
    private const uint BeginSystemChange = 100;  // BEGIN_SYSTEM_CHANGE

    /// <summary>Skapar en återställningspunkt. Kastar aldrig – ett säkerhetsnät som inte fungerar stoppar inte rensningen.</summary>
    /// <remarks>
    /// Windows begränsar hur ofta punkter skapas; anropet kan lyckas utan att någon ny punkt skrivs.
    /// Därför jämförs den senaste punktens tid med tiden strax före anropet, och returvärdet styr
    /// det som sägs om återställningspunkten.
    /// </remarks>
    public static RestorePointResult TryCreate(string description)
    {
        // Without admin rights, WMI is not tried at all, and the message says why.
        if (!AdminHelper.IsRunningAsAdmin)
            return new RestorePointResult(false, "Ingen återställningspunkt skapades – det kräver att PcCleaner körs som administratör.");
        try
        {
            // One minute of slack, so a point whose recorded time falls slightly before the call
            // still counts as new.
            var before = DateTime.Now.AddMinutes(-1);
            var scope = new ManagementScope(@"\\.\root\default");
            using var restore = new ManagementClass(scope, new ManagementPath("SystemRestore"), null);
            using var inParams = restore.GetMethodParameters("CreateRestorePoint");
            inParams["Description"] = description;
            inParams["RestorePointType"] = ModifySettings;
            inParams["EventType"] = BeginSystemChange;

            using var result = restore.InvokeMethod("CreateRestorePoint", inParams, null);
            // A missing result or ReturnValue counts as code 1, which is treated as failure.
            var code = Convert.ToUInt32(result?["ReturnValue"] ?? 1u);
            if (code != 0)
            {
                Log.Warning($"Återställningspunkt kunde inte skapas, kod {code}.");
                return new RestorePointResult(false,
                    "Ingen återställningspunkt skapades. Systemskydd är troligen avstängt för enheten "
                    + "(Kontrollpanelen → System → Systemskydd).");
            }

            // Windows kan ha hoppat över punkten trots kod 0 – då finns ingen ny i listan.
            if (LatestCreated() is { } created && created >= before)
            {
                Log.Info($"Återställningspunkt skapad: {description}");
                return new RestorePointResult(true, $"Återställningspunkt skapad {created:HH:mm}.");
            }

            // Reached when code 0 came back but no point at or after before exists. This includes
            // the case where the points could not be read.
            return new RestorePointResult(false,
                "Windows skapade ingen ny återställningspunkt eftersom en redan skapats det senaste dygnet. "
                + "Den går att använda om något behöver backas.");
        }
        catch (Exception ex)
        {
            Log.Warning($"Återställningspunkt kunde inte skapas: {ex.Message}");
            return new RestorePointResult(false, $"Ingen återställningspunkt skapades ({ex.Message}).");
        }
    }

    /// <summary>Senaste återställningspunktens tid, null om det inte finns någon eller punkterna inte kan läsas.</summary>
    private static DateTime? LatestCreated()
    {
        try
        {
            // CreationTime is a WMI datetime string. ManagementDateTimeConverter turns it into
            // local time, which can be compared with DateTime.Now.
            using var searcher = new ManagementObjectSearcher(
                @"root\default", "SELECT CreationTime FROM SystemRestore");
            DateTime? latest = null;
            foreach (ManagementBaseObject found in searcher.Get())
            using (found)
            {
                // An entry without a string time is skipped instead of failing the whole search.
                if (found["CreationTime"] is not string text) continue;
                var time = ManagementDateTimeConverter.ToDateTime(text);
                if (latest is null || time > latest) latest = time;
            }
            return latest;
        }
        catch (Exception ex)
        {
            Log.Warning($"Återställningspunkterna kunde inte läsas: {ex.Message}");
            // Null makes TryCreate report that no new point was created.
            return null;
        }
    }
}
