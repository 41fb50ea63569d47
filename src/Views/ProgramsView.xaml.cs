/*
 * Code-behind for the programs page; it only builds its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using PcCleaner.ViewModels;

namespace PcCleaner.Views;

public partial class ProgramsView : UserControl
{
    public ProgramsView()
    {
        InitializeComponent();
    }
}
