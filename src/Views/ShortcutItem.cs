/*
 * Templated control exposing two string styled properties, a key and its description, for its
 * template to display; both default to an empty string.
 */
using Avalonia;
using Avalonia.Controls.Primitives;

namespace CyreMex.Avalonia.Views;

public class ShortcutItem : TemplatedControl
{
    public static readonly StyledProperty<string> KeyProperty =
        AvaloniaProperty.Register<ShortcutItem, string>(nameof(Key), string.Empty);

    public static readonly StyledProperty<string> DescriptionProperty =
        AvaloniaProperty.Register<ShortcutItem, string>(nameof(Description), string.Empty);

    /// <summary>
    /// Wraps the styled property, so markup, bindings and styles all set this same value.
    /// </summary>
    public string Key
    {
        get => GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    public string Description
    {
        get => GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }
}
