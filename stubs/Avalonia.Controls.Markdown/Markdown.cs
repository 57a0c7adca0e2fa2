// Stand-in for the Markdown control of the Avalonia.Controls.Markdown package (Avalonia's paid
// package, which no registry here serves). It shows the Markdown source as plain, wrapped text.
using Avalonia.Media;

namespace Avalonia.Controls;

/// <summary>Shows <see cref="TextBlock.Text"/>, the Markdown source, as plain text wrapped to the width.</summary>
public class Markdown : TextBlock
{
    public Markdown() => TextWrapping = TextWrapping.Wrap;
}
