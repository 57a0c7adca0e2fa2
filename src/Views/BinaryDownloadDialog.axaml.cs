/*
 * Code-behind of the download dialog: the Cancel button only closes the window, and closing
 * reaches the bound BinaryDownloadViewModel's Cancel, so both routes stop the download.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CyreMex.Avalonia.ViewModels;

namespace CyreMex.Avalonia.Views;

public partial class BinaryDownloadDialog : Window
{
    public BinaryDownloadDialog()
    {
        InitializeComponent();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

    /// <summary>However the dialog closes, a download still running is cancelled.</summary>
    protected override void OnClosed(EventArgs e)
    {
        (DataContext as BinaryDownloadViewModel)?.Cancel();
        base.OnClosed(e);
    }
}
