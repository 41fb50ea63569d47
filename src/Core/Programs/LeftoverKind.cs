using Microsoft.Win32;

namespace PcCleaner.Core.Programs;

/// <summary>
/// Where an installer may have left something behind.
/// </summary>
public enum LeftoverKind
{
    /// <summary>
    /// A leftover directory on disk.
    /// </summary>
    Folder,
    RegistryKey
}
