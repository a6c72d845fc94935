using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IxdeLor.Views;

public partial class SplashScreen : Window
{
    // Inner width of the bar track.
    private const double BarMaxWidth = 481.0;
    private double _progress;

    /// <summary>Raised when the user clicks Retry after a startup failure.</summary>
    public event Action? RetryRequested;

    public SplashScreen()
    {
        InitializeComponent();

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        // Only major.minor.build is shown. With no assembly version the label stays blank.
        VersionText.Text = version is not null ? $"Version {version.Major}.{version.Minor}.{version.Build}" : "";

        // Percentage label tracks the bar's rendered width.
        BarFill.SizeChanged += (_, e) => PercentText.Text = $"{Math.Round(e.NewSize.Width / BarMaxWidth * 100)}%";
    }

    public void SetStatus(string message)
    {
        StatusText.Text = message;
    }

    /// <summary>
    /// Animate the bar to <paramref name="value"/> (0..1). Optional creep: after the sweep the
    /// bar ticks slowly toward <paramref name="creepTo"/> over <paramref name="creepSeconds"/>
    /// so a long-running phase doesn't look frozen.
    /// </summary>
    public void SetProgress(double value, string? status = null,
        double creepTo = -1.0, double creepSeconds = 0.0)
    {
        value = Math.Clamp(value, 0.0, 1.0);
        if (status is not null) SetStatus(status);
        // The bar only moves forward. A lower or equal value still updates the status but starts
        // no animation or creep.
        if (value <= _progress) return;
        _progress = value;

        // A 250 ms ease-out sweep to the target width, e.g. 0.5 gives 240.5 px.
        var animation = new DoubleAnimationUsingKeyFrames();
        animation.KeyFrames.Add(new EasingDoubleKeyFrame(
            BarMaxWidth * value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250)),
            new QuadraticEase { EasingMode = EasingMode.EaseOut }));
        // The default creepTo of -1 turns creep off. Creep ends at 250 + creepSeconds*1000 ms,
        // e.g. 4 s gives 4250 ms.
        if (creepTo > value && creepSeconds > 0)
        {
            animation.KeyFrames.Add(new LinearDoubleKeyFrame(
                BarMaxWidth * Math.Clamp(creepTo, value, 1.0),
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(250 + creepSeconds * 1000))));
        }
        // This replaces any running sweep or creep and continues from the current width.
        BarFill.BeginAnimation(WidthProperty, animation);
    }

    /// <summary>Fill the bar, hold briefly on "Ready", then fade out and close.</summary>
    public async Task CompleteAndCloseAsync()
    {
        SetProgress(1.0, status: "Ready");
        // The 300 ms hold outlasts the 250 ms sweep, so the full bar shows before the fade.
        await Task.Delay(300);
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(300));
        var done = new TaskCompletionSource();
        fade.Completed += (_, _) => done.TrySetResult();
        BeginAnimation(OpacityProperty, fade);
        await done.Task;
        Close();
    }

    /// <summary>Swap in the error state: failure message + Retry / Quit buttons.</summary>
    public void ShowError(string message)
    {
        StatusText.Text = message;
        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(240, 90, 90));
        ErrorButtons.Visibility = Visibility.Visible;
    }

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Restores the default text colour set in the XAML before startup is retried.
        ErrorButtons.Visibility = Visibility.Collapsed;
        StatusText.Foreground = new SolidColorBrush(Color.FromRgb(214, 209, 197));
        RetryRequested?.Invoke();
    }

    private void Quit_Click(object sender, RoutedEventArgs e)
    {
        // A non-zero exit code marks quitting here as a failed startup.
        System.Windows.Application.Current.Shutdown(1);
    }
}
