using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace CyreMex.Avalonia.Views;

/// <summary>
/// Keyboard shortcuts overlay that displays all available shortcuts.
/// Hides when the close button is clicked.
/// </summary>
public partial class KeyboardShortcutsOverlay : UserControl
{
    public KeyboardShortcutsOverlay()
    {
        InitializeComponent();
        
        // Wire up close button
        var closeButton = this.FindControl<Button>("CloseButton");
        // The name must match x:Name in the XAML; if the lookup returns null, the panel has no
        // working close button.
        if (closeButton != null)
        {
            closeButton.Click += OnCloseClicked;
        }
    }
    
    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        // Only hides the panel; it stays in the tree, so showing it again means setting IsVisible
        // back to true.
        this.IsVisible = false;
    }
}
