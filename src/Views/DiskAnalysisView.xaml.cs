using System.Windows.Controls;
using System.Windows.Input;
using PcCleaner.ViewModels;

namespace PcCleaner.Views;

/// <summary>
/// Utforskaren. Tangentbord och dubbelklick läggs här, i koden bakom, eftersom de
/// beror på hur panelen fungerar och inte på hur sidan ser ut.
/// </summary>
public partial class DiskAnalysisView : UserControl
{
    public DiskAnalysisView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null until the data context is a DiskAnalysisViewModel, so every handler must allow for
    /// that.
    /// </summary>
    private DiskAnalysisViewModel? ViewModel => DataContext as DiskAnalysisViewModel;

    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        ViewModel?.OpenSelected();
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        var vm = ViewModel;
        if (vm == null) return;

        switch (e.Key)
        {
            case Key.Enter:
                vm.OpenSelected();
                e.Handled = true;
                break;

            // Backspace is only consumed when there is a level to go up to; otherwise other
            // controls still receive it.
            case Key.Back when vm.UpCommand.CanExecute(null):
                vm.UpCommand.Execute(null);
                e.Handled = true;
                break;
        }
    }
}
