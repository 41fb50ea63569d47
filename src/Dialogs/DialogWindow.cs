using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PcCleaner.Dialogs;

/// <summary>
/// The message window behind <see cref="Dialog"/>: a glyph for the kind, the title, the message and
/// the buttons. The confirm button is the default; the cancel button, when there is one, also
/// answers Esc.
/// </summary>
public sealed class DialogWindow : Window
{
    public DialogWindow(string title, string message, DialogKind kind, string confirmText, string? cancelText)
    {
        Title = title;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;

        var (glyph, color) = kind switch
        {
            DialogKind.Success => ("\uE73E", Colors.SeaGreen),
            DialogKind.Warning => ("\uE7BA", Colors.DarkOrange),
            DialogKind.Error => ("\uEA39", Colors.Firebrick),
            DialogKind.Question => ("\uE9CE", Colors.SteelBlue),
            _ => ("\uE946", Colors.SteelBlue)
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
        var confirm = new Button { Content = confirmText, IsDefault = true, MinWidth = 90, Padding = new Thickness(12, 4, 12, 4) };
        confirm.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(confirm);
        if (cancelText is not null)
        {
            // IsCancel closes the window with DialogResult false, on a click or on Esc.
            buttons.Children.Add(new Button
            {
                Content = cancelText,
                IsCancel = true,
                MinWidth = 90,
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(8, 0, 0, 0)
            });
        }

        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        text.Children.Add(buttons);

        var icon = new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 28,
            Foreground = new SolidColorBrush(color),
            Margin = new Thickness(0, 0, 16, 0)
        };
        DockPanel.SetDock(icon, Dock.Left);
        var content = new DockPanel { Margin = new Thickness(20) };
        content.Children.Add(icon);
        content.Children.Add(text);
        Content = content;
    }
}
