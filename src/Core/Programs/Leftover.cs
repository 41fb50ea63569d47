namespace PcCleaner.Core.Programs;

/// <summary>
/// Something that remained after the program was uninstalled and may belong to it:
/// a folder or a registry key.
/// </summary>
public sealed record Leftover(
    LeftoverKind Kind,
    string Path,
    long SizeBytes,
    Microsoft.Win32.RegistryHive Hive = Microsoft.Win32.RegistryHive.CurrentUser)
{
    /// <summary>
    /// What kind of leftover it is, as text.
    /// </summary>
    public string KindText => Kind == LeftoverKind.Folder ? "Mapp" : "Registret";

    /// <summary>
    /// A registry key is written together with the name of its hive.
    /// </summary>
    public string DisplayPath => Kind == LeftoverKind.Folder
        ? Path
        : $"{(Hive == Microsoft.Win32.RegistryHive.LocalMachine ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER")}\\{Path}";
}
