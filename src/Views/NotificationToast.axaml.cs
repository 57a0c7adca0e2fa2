/*
 * A toast that shows a message in a bordered box, styled by a class named after the notification
 * type, and hides it after a timed delay or when its close button is clicked. OnApplyTemplate
 * looks up the named parts, and ShowAsync applies the template first so those parts exist before
 * use. ShowAsync fades and slides the box in, then starts a timer that calls HideAsync. A show
 * counter shared by ShowAsync and HideAsync keeps a hide that began before a newer show from
 * collapsing the control.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Styling;
using Avalonia.Threading;
using System.Threading.Tasks;
using CyreMex.Avalonia.Services;

namespace CyreMex.Avalonia.Views;

public partial class NotificationToast : UserControl
{
    private Border? _toastBorder;
    private TextBlock? _messageText;
    private Button? _closeButton;
    private DispatcherTimer? _autoCloseTimer;
    /// <summary>
    /// Incremented on each show; HideAsync compares a snapshot of it after its fade-out.
    /// </summary>
    private int _showCount;

    public NotificationToast()
    {
        InitializeComponent();
    }

    protected override void OnApplyTemplate(global::Avalonia.Controls.Primitives.TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // Each part stays null if no element with that name is found, and later methods check for
        // null before using them.
        _toastBorder = this.FindControl<Border>("ToastBorder");
        _messageText = this.FindControl<TextBlock>("MessageText");
        _closeButton = this.FindControl<Button>("CloseButton");

        if (_closeButton != null)
        {
            _closeButton.Click += OnCloseClicked;
        }
    }

    public async Task ShowAsync(string message, NotificationType type, int durationMs)
    {
        // A toast that starts hidden has never been laid out, so its template (and the named parts
        // OnApplyTemplate fetches) is applied here. Without the parts, the call does nothing.
        ApplyTemplate();
        if (_toastBorder == null || _messageText == null)
            return;

        // Set message
        _messageText.Text = message;

        // Set type-based styling
        _toastBorder.Classes.Clear();
        // Clearing first leaves only the current type's class, so a previous message's type
        // styling does not carry over.
        _toastBorder.Classes.Add(type.ToString());

        // Show with animation
        _showCount++;
        IsVisible = true;
        await AnimateInAsync();

        // Auto-close timer
        _autoCloseTimer?.Stop();
        // The timer starts only after the 300 ms entry animation; with durationMs 3000, hiding
        // begins about 3.3 s after the call.
        _autoCloseTimer = new DispatcherTimer
        {
            Interval = System.TimeSpan.FromMilliseconds(durationMs)
        };
        _autoCloseTimer.Tick += async (_, _) =>
        {
            _autoCloseTimer.Stop();
            await HideAsync();
        };
        _autoCloseTimer.Start();
    }

    private async Task AnimateInAsync()
    {
        if (_toastBorder == null)
            return;

        var animation = new global::Avalonia.Animation.Animation
        {
            Duration = System.TimeSpan.FromMilliseconds(300),
            Easing = new global::Avalonia.Animation.Easings.CubicEaseOut(),
            Children =
            {
                new global::Avalonia.Animation.KeyFrame
                {
                    // The box starts transparent with a top margin of -20, 20 units above its
                    // resting place, and cubic ease-out slows it as it settles at margin 0 and
                    // full opacity.
                    Cue = new global::Avalonia.Animation.Cue(0d),
                    Setters =
                    {
                        new Setter(global::Avalonia.Visual.OpacityProperty, 0.0),
                        new Setter(global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Thickness(0, -20, 0, 0))
                    }
                },
                new global::Avalonia.Animation.KeyFrame
                {
                    Cue = new global::Avalonia.Animation.Cue(1d),
                    Setters =
                    {
                        new Setter(global::Avalonia.Visual.OpacityProperty, 1.0),
                        new Setter(global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Thickness(0, 0, 0, 0))
                    }
                }
            }
        };

        await animation.RunAsync(_toastBorder);
    }

    private async Task AnimateOutAsync()
    {
        if (_toastBorder == null)
            return;

        // This mirrors the entry animation: it fades to transparent and moves back up 20 units,
        // easing in so it speeds up as it leaves.
        var animation = new global::Avalonia.Animation.Animation
        {
            Duration = System.TimeSpan.FromMilliseconds(300),
            Easing = new global::Avalonia.Animation.Easings.CubicEaseIn(),
            Children =
            {
                new global::Avalonia.Animation.KeyFrame
                {
                    Cue = new global::Avalonia.Animation.Cue(0d),
                    Setters =
                    {
                        new Setter(global::Avalonia.Visual.OpacityProperty, 1.0),
                        new Setter(global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Thickness(0, 0, 0, 0))
                    }
                },
                new global::Avalonia.Animation.KeyFrame
                {
                    Cue = new global::Avalonia.Animation.Cue(1d),
                    Setters =
                    {
                        new Setter(global::Avalonia.Visual.OpacityProperty, 0.0),
                        new Setter(global::Avalonia.Layout.Layoutable.MarginProperty, new global::Avalonia.Thickness(0, -20, 0, 0))
                    }
                }
            }
        };

        await animation.RunAsync(_toastBorder);
    }

    public async Task HideAsync()
    {
        // The timer is stopped so that a manual close is not followed by a second hide when the
        // timer ticks.
        _autoCloseTimer?.Stop();
        // The fade-out finishes before the control is collapsed, so it does not vanish
        // mid-animation; a message shown meanwhile keeps it visible.
        var showCount = _showCount;
        await AnimateOutAsync();
        // For example, if the snapshot is 1 and ShowAsync runs during the fade and raises the
        // count to 2, the check fails.
        if (showCount == _showCount)
            IsVisible = false;
    }

    /// <summary>
    /// The method is async void because it is an event handler.
    /// </summary>
    private async void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        await HideAsync();
    }
}
