/*
 * Code-behind for the startup page; it only builds its XAML-defined content.
 */
using System.Windows.Controls;
using PcCleaner.ViewModels;

namespace PcCleaner.Views;

public partial class StartupView : UserControl
{
    public StartupView()
    {
        InitializeComponent();
    }
}
