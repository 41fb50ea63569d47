/*
 * Code-behind for the settings page; it only loads its layout from XAML.
 */
using System.Windows.Controls;
using PcCleaner.ViewModels;

namespace PcCleaner.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
