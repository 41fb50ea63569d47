using PcCleaner.Core.Programs;
using PcCleaner.Mvvm;

namespace PcCleaner.ViewModels;

public sealed class PackageUpdateItem : ObservableObject
{
    /// <summary>
    /// New update entries start as selected, so by default every available update is included.
    /// </summary>
    private bool _isSelected = true;
    private string _status = "";

    public PackageUpdateItem(PackageUpdate package)
    {
        Package = package;
    }

    public PackageUpdate Package { get; }

    public string Name => Package.Name;
    public string Id => Package.Id;
    public string Version => Package.Version;
    public string Available => Package.Available;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public string Status
    {
        get => _status;
        set => SetProperty(ref _status, value);
    }
}
