using System.Windows;
using System.Windows.Controls;
using PcCleaner.ViewModels;

namespace PcCleaner.Views;

/// <summary>
/// Varning som visas på sidor som behöver administratörsrättigheter.
/// </summary>
public partial class AdminBanner : UserControl
{
    /// <summary>
    /// Defaults to an empty string, so a banner without a set message shows no text instead of
    /// null.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(AdminBanner),
            new PropertyMetadata(""));

    public AdminBanner()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Texten som förklarar varför sidan behöver administratör.
    /// </summary>
    public string Message
    {
        // Stored as a dependency property so XAML can bind it.
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }
}
