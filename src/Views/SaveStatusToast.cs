/*
 * Shows save progress in a borderless, transparent, non-activating window built entirely in code:
 * a rounded card holding a spinner-or-glyph column and a title/detail text column. Callers drive
 * it through three state setters. ShowSaving runs a spinning arc and cancels any pending
 * dismissal. ShowSaved and ShowError swap in a glyph and arm a one-shot DispatcherTimer. A setter
 * called while the window is hidden also shows it, pins it to the owner's bottom-right corner and
 * plays a fade-and-slide entrance; later calls only restyle the content. When the timer fires, the
 * window fades out and closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace IxdeLor.Views;

/// <summary>
/// Unobtrusive corner toast that shows save progress / success / failure
/// without the blocking feel of a MessageBox. Slides in at the bottom-
/// right of its owner window and auto-dismisses: shortly after success,
/// and after a longer delay on error.
/// </summary>
public class SaveStatusToast : Window
{
    private readonly Border _card;
    private readonly TextBlock _icon;
    private readonly TextBlock _title;
    private readonly TextBlock _detail;
    private readonly Ellipse _spinner;
    private readonly RotateTransform _spinnerRotate;
    private readonly Storyboard _spinnerStoryboard;
    /// <summary>
    /// Null whenever no dismissal is pending; only ScheduleAutoDismiss sets it and
    /// CancelAutoDismiss clears it.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _autoDismissTimer;

    /// <summary>
    /// These sizes feed both the window size below and the arithmetic in PositionRelativeToOwner,
    /// so changing one changes both.
    /// </summary>
    private const double Width_ = 320;
    private const double Height_ = 72;
    private const double MarginFromEdge = 24;

    public SaveStatusToast(Window owner)
    {
        Owner = owner;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Brushes.Transparent;
        // WPF accepts AllowsTransparency = true only together with WindowStyle.None, which is why
        // WindowStyle is set first.
        AllowsTransparency = true;
        Topmost = false;       // belongs to owner; don't overlay other apps
        Width = Width_;
        Height = Height_;
        Focusable = false;
        // Keeps Show() from taking keyboard focus away from the owner while the user works.
        ShowActivated = false;

        _card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(37, 37, 40)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 14, 12),
            Effect = new DropShadowEffect
            {
                BlurRadius = 16,
                ShadowDepth = 2,
                Opacity = 0.4,
                Color = Colors.Black
            }
        };

        // The Auto column takes the icon host's width and the Star column gives the text whatever
        // remains of the fixed card width.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Icon / spinner column
        var iconHost = new Grid
        {
            Width = MarginFromEdge,
            Height = MarginFromEdge,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };

        // This same transform object is the storyboard's target below, so animating its Angle
        // spins the ellipse.
        _spinnerRotate = new RotateTransform(0, 12, 12);
        _spinner = new Ellipse
        {
            Width = 22,
            Height = 22,
            Stroke = new SolidColorBrush(Color.FromRgb(91, 155, 213)),
            StrokeThickness = 2.5,
            StrokeDashArray = new DoubleCollection { 12, 100 },
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            RenderTransform = _spinnerRotate
        };
        iconHost.Children.Add(_spinner);

        _icon = new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        iconHost.Children.Add(_icon);

        Grid.SetColumn(iconHost, 0);
        grid.Children.Add(iconHost);

        // Text column
        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        _title = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White
        };
        _detail = new TextBlock
        {
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(160, 160, 160)),
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        textStack.Children.Add(_title);
        textStack.Children.Add(_detail);
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        _card.Child = grid;
        Content = _card;

        // Storyboard for the spinner rotation
        var anim = new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = TimeSpan.FromSeconds(0.9),
            RepeatBehavior = RepeatBehavior.Forever
        };
        _spinnerStoryboard = new Storyboard();
        // The target is set as an object reference, so the parameterless Begin() works without any
        // name scope.
        Storyboard.SetTarget(anim, _spinnerRotate);
        Storyboard.SetTargetProperty(anim, new PropertyPath(RotateTransform.AngleProperty));
        _spinnerStoryboard.Children.Add(anim);
    }

    // ---- Public state setters ----

    public void ShowSaving(string fileName)
    {
        // A dismissal left over from an earlier Saved or Error state would otherwise close the
        // toast in the middle of this save.
        CancelAutoDismiss();
        _icon.Visibility = Visibility.Collapsed;
        _spinner.Visibility = Visibility.Visible;
        _spinnerStoryboard.Begin();

        // Restores the neutral border colour from the constructor, undoing the green or red tint
        // of a previous state.
        _card.BorderBrush = new SolidColorBrush(Color.FromRgb(62, 62, 66));
        _title.Text = "Saving project…";
        _title.Foreground = Brushes.White;
        _detail.Text = string.IsNullOrEmpty(fileName) ? "" : fileName;

        // The entrance plays only on the first show; repeated calls while visible just update the
        // content in place.
        if (!IsVisible)
        {
            Show();
            PositionRelativeToOwner();
            AnimateEntrance();
        }
    }

    public void ShowSaved(string fileName)
    {
        // Stops the rotation so it does not keep running behind the collapsed spinner.
        _spinnerStoryboard.Stop();
        _spinner.Visibility = Visibility.Collapsed;
        _icon.Visibility = Visibility.Visible;
        _icon.Text = "✓";
        _icon.Foreground = new SolidColorBrush(Color.FromRgb(106, 200, 106));
        _card.BorderBrush = new SolidColorBrush(Color.FromRgb(62, 110, 66));
        _title.Text = "Project saved";
        _title.Foreground = Brushes.White;
        _detail.Text = string.IsNullOrEmpty(fileName) ? "" : fileName;

        if (!IsVisible)
        {
            Show();
            PositionRelativeToOwner();
            AnimateEntrance();
        }
        // ScheduleAutoDismiss replaces any existing timer, so a second ShowSaved restarts the full
        // 2-second countdown.
        ScheduleAutoDismiss(TimeSpan.FromSeconds(2));
    }

    public void ShowError(string fileName, string message)
    {
        _spinnerStoryboard.Stop();
        _spinner.Visibility = Visibility.Collapsed;
        _icon.Visibility = Visibility.Visible;
        _icon.Text = "⚠";
        _icon.Foreground = new SolidColorBrush(Color.FromRgb(204, 85, 85));
        _card.BorderBrush = new SolidColorBrush(Color.FromRgb(110, 62, 66));
        _title.Text = "Save failed";
        _title.Foreground = new SolidColorBrush(Color.FromRgb(255, 176, 176));
        // In the error state the detail line shows the message instead of the file name; a null
        // message shows as an empty line.
        _detail.Text = message ?? "";

        if (!IsVisible)
        {
            Show();
            PositionRelativeToOwner();
            AnimateEntrance();
        }
        ScheduleAutoDismiss(TimeSpan.FromSeconds(5));
    }

    // ---- Positioning + animation ----

    private void PositionRelativeToOwner()
    {
        // With no owner the window keeps whatever position the system gave it.
        if (Owner == null) return;
        // Example: an owner at Left 100 with ActualWidth 1200 gives 100 + 1200 − 320 − 24 = 956;
        // the height works the same way, using 72.
        Left = Owner.Left + Owner.ActualWidth - Width_ - MarginFromEdge;
        Top = Owner.Top + Owner.ActualHeight - Height_ - MarginFromEdge;
    }

    private void AnimateEntrance()
    {
        // The card starts 14 units low and fully transparent. It then fades in over 180 ms and
        // eases up into place over 220 ms.
        var translate = new System.Windows.Media.TranslateTransform(0, 14);
        _card.RenderTransform = translate;
        _card.Opacity = 0;

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180));
        var slide = new DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(220))
        {
            EasingFunction = ease
        };

        _card.BeginAnimation(OpacityProperty, fade);
        translate.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
    }

    private void ScheduleAutoDismiss(TimeSpan delay)
    {
        CancelAutoDismiss();
        // DispatcherTimer ticks on the UI thread, so the handler can touch the window directly.
        _autoDismissTimer = new System.Windows.Threading.DispatcherTimer { Interval = delay };
        _autoDismissTimer.Tick += (_, _) =>
        {
            // Stopping the timer inside its own tick makes it fire only once.
            CancelAutoDismiss();
            FadeOutAndClose();
        };
        _autoDismissTimer.Start();
    }

    private void CancelAutoDismiss()
    {
        if (_autoDismissTimer != null)
        {
            _autoDismissTimer.Stop();
            _autoDismissTimer = null;
        }
    }

    private void FadeOutAndClose()
    {
        // Animates the window's own Opacity, not the card's, from its current value down to 0.
        var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(220));
        fade.Completed += (_, _) =>
        {
            // Any exception thrown by Close is swallowed here.
            try { Close(); } catch { }
        };
        BeginAnimation(OpacityProperty, fade);
    }
}
