/*
 * Code-behind for the About page; it only loads its layout from XAML.
 */
using System.Windows.Controls;

namespace PcCleaner.Views;

public partial class AboutView : UserControl
{
    public AboutView()
    {
        InitializeComponent();
    }
}
