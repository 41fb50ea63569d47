using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace PcCleaner.Core.Programs;

/// <summary>A startup task that a Store app declares in its manifest.</summary>
/// <param name="EnabledByDefault">The manifest's Enabled, which holds until the user chooses.</param>
public sealed record StoreStartupTask(string FamilyName, string TaskId, string AppName, string? Publisher,
    bool EnabledByDefault);

/// <summary>
/// The current user's Microsoft Store apps, read from the AppModel package repository in the
/// registry and each package's AppxManifest.xml. Frameworks, resource packages and the apps that
/// are part of Windows are left out.
/// </summary>
public static class StoreApps
{
    private const string PackagesKey =
        @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    [DllImport("shlwapi.dll", EntryPoint = "SHLoadIndirectString", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, nint ppvReserved);

    private sealed record Package(string FullName, string Name, string? Publisher, string? Version, string Folder,
        IReadOnlyList<StoreStartupTask> StartupTasks);

    public static IReadOnlyList<InstalledProgram> GetAll() =>
        ReadPackages()
            .Select(p => new InstalledProgram(p.Name, p.Publisher, p.Version, null, null, null, p.Folder,
                IsPerUser: true, ProgramKind.Store, p.FullName))
            .ToList();

    public static IReadOnlyList<StoreStartupTask> GetStartupTasks() =>
        ReadPackages().SelectMany(p => p.StartupTasks).ToList();

    /// <summary>Removes the app for the current user; throws with Windows' message when that fails.</summary>
    public static async Task UninstallAsync(string packageFullName)
    {
        var start = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add("-NoProfile");
        start.ArgumentList.Add("-NonInteractive");
        start.ArgumentList.Add("-Command");
        // A package full name holds no quote, so it is safe inside single quotes.
        start.ArgumentList.Add($"try {{ Remove-AppxPackage -Package '{packageFullName}' -ErrorAction Stop }} " +
                               "catch { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }");

        using var process = Process.Start(start)
                            ?? throw new InvalidOperationException("PowerShell kunde inte startas.");
        var error = (await process.StandardError.ReadToEndAsync()).Trim();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            Log.Warning($"Store-appen {packageFullName} kunde inte tas bort: {error}");
            throw new InvalidOperationException(error.Length > 0 ? error : $"Appen kunde inte tas bort (kod {process.ExitCode}).");
        }
        Log.Info($"Tog bort Store-appen {packageFullName}.");
    }

    private static List<Package> ReadPackages()
    {
        var list = new List<Package>();
        try
        {
            using var packages = Registry.CurrentUser.OpenSubKey(PackagesKey);
            if (packages is null) return list;

            foreach (var fullName in packages.GetSubKeyNames())
            {
                try
                {
                    using var key = packages.OpenSubKey(fullName);
                    if (key?.GetValue("PackageRootFolder") is string folder && ReadManifest(fullName, folder) is { } package)
                        list.Add(package);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException or XmlException)
                {
                    // A package whose folder is gone or unreadable is left out; the rest are listed.
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning($"Store-apparna kunde inte läsas: {ex.Message}");
            return [];
        }
        return list;
    }

    private static Package? ReadManifest(string fullName, string folder)
    {
        var manifest = Path.Combine(folder, "AppxManifest.xml");
        if (!File.Exists(manifest)) return null;

        var root = XDocument.Load(manifest).Root;
        var properties = Child(root, "Properties");
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (IsTrue(Child(properties, "Framework")?.Value)
            || IsTrue(Child(properties, "ResourcePackage")?.Value)
            || (windows.Length > 0 && folder.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            return null;

        var identity = Child(root, "Identity");
        var name = identity?.Attribute("Name")?.Value ?? fullName;
        var displayName = Resolve(Child(properties, "DisplayName")?.Value, fullName, name) ?? name;
        var publisher = Resolve(Child(properties, "PublisherDisplayName")?.Value, fullName, name);

        // A full name is Name_Version_Architecture_ResourceId_PublisherId, and the family is
        // Name_PublisherId; the parts themselves hold no underscore.
        var parts = fullName.Split('_');
        var family = parts.Length > 1 ? $"{parts[0]}_{parts[^1]}" : fullName;

        var tasks = root!.Descendants()
            .Where(e => e.Name.LocalName == "StartupTask" && e.Attribute("TaskId") is not null)
            .Select(e => new StoreStartupTask(family, e.Attribute("TaskId")!.Value,
                Resolve(e.Attribute("DisplayName")?.Value, fullName, name) ?? displayName, publisher,
                IsTrue(e.Attribute("Enabled")?.Value)))
            .ToList();

        return new Package(fullName, displayName, publisher, identity?.Attribute("Version")?.Value, folder, tasks);
    }

    private static XElement? Child(XElement? parent, string localName) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == localName);

    private static bool IsTrue(string? value) => string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A manifest text as Windows shows it: "ms-resource:" references are looked up in the
    /// package's resources; null when there is no text or the lookup fails.
    /// </summary>
    private static string? Resolve(string? text, string fullName, string name)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        const string Prefix = "ms-resource:";
        if (!text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return text.Trim();

        var resource = text[Prefix.Length..];
        // ms-resource://App/... is whole already, /Path starts at the package and a bare key lies
        // in the package's Resources.
        var uri = resource.StartsWith("//") ? Prefix + resource
            : resource.StartsWith('/') ? $"{Prefix}//{name}{resource}"
            : resource.Contains('/') ? $"{Prefix}//{name}/{resource}"
            : $"{Prefix}//{name}/Resources/{resource}";

        var buffer = new StringBuilder(1024);
        return SHLoadIndirectString($"@{{{fullName}?{uri}}}", buffer, buffer.Capacity, 0) == 0 && buffer.Length > 0
            ? buffer.ToString()
            : null;
    }
}
