namespace PcCleaner.Core.Programs;

/// <summary>
/// A program that appears in Windows' "Add or remove programs".
/// Immutable - an entry is read and then it simply exists.
/// </summary>
public sealed record InstalledProgram(
    string Name,
    string? Publisher,
    string? Version,
    DateTime? InstallDate,
    long? SizeBytes,
    string? UninstallCommand,
    string? InstallLocation,
    bool IsPerUser,
    ProgramKind Kind = ProgramKind.Desktop,
    string? PackageFullName = null)
{
    /// <summary>
    /// A desktop program needs an uninstall command to start,
    /// a store app needs its package name so it can be removed.
    /// Entries without them would only be "hidden",
    /// because the real uninstaller is missing.
    /// </summary>
    public bool CanUninstall => Kind == ProgramKind.Store
        ? !string.IsNullOrEmpty(PackageFullName)
        : !string.IsNullOrWhiteSpace(UninstallCommand);

    /// <summary>
    /// Whether the program has a folder to remove from the hard drive.
    /// </summary>
    public bool HasInstallLocation => !string.IsNullOrWhiteSpace(InstallLocation);

    /// <summary>
    /// The size in a readable form, or "" when Windows doesn't know.
    /// </summary>
    public string SizeText => SizeBytes is long bytes ? ByteSize.Format(bytes) : "";

    /// <summary>
    /// What kind of program it is, as text.
    /// </summary>
    public string KindText => Kind == ProgramKind.Store ? "Store-app" : "Program";
}
