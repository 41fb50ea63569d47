using System.Windows.Controls;
using PcCleaner.ViewModels;

namespace PcCleaner;

/// <summary>
/// Huvudfönstret och sidnavigeringen.
/// </summary>
public partial class MainWindow
{
    public MainWindow()
    {
        // Loads the window's XAML; without it the window has no content.
        InitializeComponent();
    }
}
