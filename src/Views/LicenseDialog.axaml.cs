/*
 * Dialog window that, once opened, fills a named text control with LICENSE.md, read first from the
 * app's base directory, then from three directories above it, and otherwise shows a not-found
 * message.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CyreMex.Avalonia.Views;

public partial class LicenseDialog : Window
{
    public LicenseDialog()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        LoadLicense();
    }

    private void LoadLicense()
    {
        var text = this.FindControl<Markdown>("MarkdownContent");
        // Without the named control, nothing is loaded and no message is shown.
        if (text == null) return;

        var localPath = System.IO.Path.Combine(AppContext.BaseDirectory, "LICENSE.md");
        if (File.Exists(localPath))
        {
            text.Text = File.ReadAllText(localPath);
            return;
        }

        // Fallback path, tried only when no license file sits in the base directory itself.
        var devPath = System.IO.Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "LICENSE.md");
        if (File.Exists(devPath))
        {
            text.Text = File.ReadAllText(devPath);
            return;
        }

        text.Text = "License file not found.";
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
