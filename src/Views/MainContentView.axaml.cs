/*
 * Code-behind for an Avalonia user control whose layout is defined in markup.
 */
using Avalonia.Controls;

namespace CyreMex.Avalonia.Views;

public partial class MainContentView : UserControl
{
    public MainContentView()
    {
        // Loads the paired AXAML markup and builds the control's visual content.
        InitializeComponent();
    }
}
