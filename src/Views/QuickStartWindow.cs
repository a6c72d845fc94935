/*
 * Shows a single, non-modal lesson browser: a list on the left picks a lesson, and the right pane
 * shows its title, summary and either its film or its numbered steps. While a film plays, a
 * quarter-second timer reads the playback position and asks the lesson which step applies, so the
 * caption under the film tracks the video. A static field holds the open window and is cleared on
 * close, so callers can ask for the window repeatedly without stacking copies. Closing stops the
 * timer and closes the media.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// The Quick Start lessons shipped in the Help folder: pick a lesson, watch its film and read the
/// step in force beside it. Lessons without a film show their steps as a list.
/// </summary>
public class QuickStartWindow : Window
{
    /// <summary>
    /// Set while a window is open; null again once it closes.
    /// </summary>
    private static QuickStartWindow? _open;

    private readonly List<QuickStartLesson> _lessons;
    private readonly TextBlock _title = new() { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _summary = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10) };
    /// <summary>
    /// Manual loading means nothing plays until ShowLesson calls Play.
    /// </summary>
    private readonly MediaElement _video = new() { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Stop, MaxHeight = 360 };
    private readonly TextBlock _caption = new() { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 2) };
    private readonly TextBlock _detail = new() { TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _steps = new();
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private QuickStartLesson? _lesson;

    /// <summary>One Quick Start window at a time; a second request brings it forward.</summary>
    public static void ShowOrActivate(Window owner, Action openUserManual, List<QuickStartLesson>? lessons = null)
    {
        // An already open window is only brought forward; the lessons passed in are not applied to
        // it.
        if (_open != null) { _open.Activate(); return; }
        _open = new QuickStartWindow(openUserManual, lessons ?? QuickStartLesson.Load()) { Owner = owner };
        _open.Closed += (_, _) => _open = null;
        _open.Show();
    }

    /// <summary>Shows the lessons at start-up unless the user turned that off or none are installed.</summary>
    public static void ShowAtStartupIfNeeded(Window owner, Action openUserManual)
    {
        // Checked before Load, so with the start-up show turned off the lessons are not loaded at
        // all.
        if (!QuickStartLesson.ShowAtStartup) return;
        var lessons = QuickStartLesson.Load();
        // With no lessons installed nothing opens at start-up, though ShowOrActivate alone would
        // still show the empty-state window.
        if (lessons.Count > 0) ShowOrActivate(owner, openUserManual, lessons);
    }

    private QuickStartWindow(Action openUserManual, List<QuickStartLesson> lessons)
    {
        _lessons = lessons;
        Title = "Quick Start";
        Width = 900;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "SurfacePrimary");
        SetResourceReference(ForegroundProperty, "TextPrimary");

        var list = new ListBox { Width = 240, Margin = new Thickness(0, 0, 16, 0), DisplayMemberPath = nameof(QuickStartLesson.Title), ItemsSource = _lessons };
        list.SelectionChanged += (_, _) => ShowLesson(list.SelectedItem as QuickStartLesson);

        var lessonPanel = new StackPanel();
        lessonPanel.Children.Add(_title);
        lessonPanel.Children.Add(_summary);
        lessonPanel.Children.Add(_video);
        lessonPanel.Children.Add(_caption);
        lessonPanel.Children.Add(_detail);
        lessonPanel.Children.Add(_steps);

        var showAtStartup = new CheckBox { Content = "Show Quick Start when IxdeLor starts", IsChecked = QuickStartLesson.ShowAtStartup, VerticalAlignment = VerticalAlignment.Center };
        // The preference is written on each click, not when the window closes.
        showAtStartup.Click += (_, _) => QuickStartLesson.ShowAtStartup = showAtStartup.IsChecked == true;
        var manual = new Button { Content = "Open User Manual", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
        manual.Click += (_, _) => openUserManual();
        // IsCancel lets Escape close the window too.
        var close = new Button { Content = "Close", Padding = new Thickness(16, 4, 16, 4), IsCancel = true };
        close.Click += (_, _) => Close();
        var bar = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        right.Children.Add(manual);
        right.Children.Add(close);
        DockPanel.SetDock(right, Dock.Right);
        bar.Children.Add(right);
        bar.Children.Add(showAtStartup);

        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(bar, Dock.Bottom);
        DockPanel.SetDock(list, Dock.Left);
        // Bar and list dock first; the scroll viewer, added last, fills the space that remains.
        root.Children.Add(bar);
        root.Children.Add(list);
        root.Children.Add(new ScrollViewer { Content = lessonPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;

        // Each tick asks the current lesson for the step at the film's position in seconds; with
        // no lesson, caption and detail go blank.
        _clock.Tick += (_, _) => ShowStep(_lesson?.StepAt(_video.Position.TotalSeconds));
        Closed += (_, _) => { _clock.Stop(); _video.Close(); };

        // Selecting the first item raises SelectionChanged, which runs ShowLesson, so the first
        // lesson opens with the window.
        if (_lessons.Count > 0) list.SelectedIndex = 0;
        else
        {
            _title.Text = "No lessons installed";
            _summary.Text = "This installation ships no Quick Start lessons. The user manual covers every workspace.";
            _video.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowLesson(QuickStartLesson? lesson)
    {
        _lesson = lesson;
        // Timer and film stop before the switch, so no tick reads the old film's position against
        // the new lesson.
        _clock.Stop();
        _video.Stop();
        _steps.Children.Clear();
        // A null selection leaves the previous title and summary in place, with the step list
        // emptied.
        if (lesson == null) return;
        _title.Text = lesson.Title;
        _summary.Text = lesson.Summary;

        if (lesson.VideoPath is { } path)
        {
            // The step beside the film follows the playback position.
            _video.Visibility = Visibility.Visible;
            // The path must be absolute, as the Uri constructor rejects a relative one.
            _video.Source = new Uri(path);
            _video.Play();
            _clock.Start();
            // Shows the opening step at once rather than waiting up to 250 ms for the first tick.
            ShowStep(lesson.StepAt(0));
            return;
        }
        // Without its film, the lesson reads as a numbered list of its steps.
        _video.Visibility = Visibility.Collapsed;
        // Blanks the caption and detail, since the step list below stands in for them.
        ShowStep(null);
        // Numbering starts at 1, so three steps read "1.", "2.", "3.".
        int n = 1;
        foreach (var step in lesson.Steps)
        {
            _steps.Children.Add(new TextBlock { Text = $"{n++}. {step.Caption}", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 2) });
            _steps.Children.Add(new TextBlock { Text = step.Detail, TextWrapping = TextWrapping.Wrap });
        }
    }

    private void ShowStep(QuickStartLesson.Step? step)
    {
        _caption.Text = step?.Caption ?? "";
        _detail.Text = step?.Detail ?? "";
    }
}
