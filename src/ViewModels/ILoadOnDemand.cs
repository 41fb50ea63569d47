using PcCleaner.Core.Cleaning;

namespace PcCleaner.ViewModels;

/// <summary>
/// Implemented by view models whose content is loaded on first use.
/// </summary>
public interface ILoadOnDemand
{
    /// <summary>
    /// Called when the content is first needed.
    /// </summary>
    void EnsureLoaded();
}
