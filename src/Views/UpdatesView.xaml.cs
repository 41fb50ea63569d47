/*
 * Code-behind for the updates page; it only loads its layout from XAML.
 */
using System.Windows.Controls;
using PcCleaner.ViewModels;

namespace PcCleaner.Views;

public partial class UpdatesView : UserControl
{
    public UpdatesView()
    {
        InitializeComponent();
    }
}
