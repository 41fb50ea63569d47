using PcCleaner.Core.Cleaning;

namespace PcCleaner.ViewModels;

/// <summary>Progress marker shown next to a category in the cleaning window.</summary>
public enum CategoryState
{
    /// <summary>
    /// NotScanned is the state before any scan has run.
    /// </summary>
    NotScanned,
    Scanning,
    Scanned,
    Cleaning,
    Cleaned,
    RequiresAdmin
}
