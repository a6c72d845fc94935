/*
 * Lists every sheet in the project, grouped by drawing and sorted by revision within each drawing,
 * and offers release-workflow actions on the selected sheet. Each action handler reads the
 * selected row's sheet and calls a DrawingRelease operation. It then goes through Changed, which
 * stamps the project, raises ProjectChanged, rebuilds the list and shows a status line.
 * UpdateActions re-derives which buttons are enabled after every reload and selection change. The
 * window never saves the project or opens sheets itself; it raises ProjectChanged, SheetAdded and
 * OpenSheetRequested for its owner to act on.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// Tracks drawing revisions. Released sheets are locked, new revisions can be created,
/// and an older release can be stamped SUPERSEDED once a newer one exists.
/// </summary>
public partial class RevisionManagerWindow : Window
{
    private readonly Project _project;
    /// <summary>
    /// Raised by OpenSelected with the chosen sheet, just before this window closes itself.
    /// </summary>
    public event Action<FormboardSheet>? OpenSheetRequested;

    /// <summary>A new revision sheet was added at the given index in the project.</summary>
    public event Action<FormboardSheet, int>? SheetAdded;

    /// <summary>The project changed and should be saved.</summary>
    public event Action? ProjectChanged;

    public RevisionManagerWindow(Project project)
    {
        _project = project;
        InitializeComponent();
        // Reload must follow InitializeComponent because it writes to RevisionList, SummaryText
        // and the action buttons.
        Reload();
    }

    /// <summary>
    /// Rebuilds every row from scratch rather than patching the list. With no argument it keeps the
    /// sheet that is currently selected, which is read before ItemsSource is replaced.
    /// </summary>
    public void Reload(FormboardSheet? select = null)
    {
        select ??= Selected?.Sheet;
        var rows = new List<Row>();
        var drawings = 0;

        foreach (var drawing in DrawingRelease.Drawings(_project))
        {
            drawings++;
            var variants = drawing.ToList();
            // The drawing's current release is the first variant that is released and not
            // superseded; Note uses it to label the other rows.
            var current = variants.FirstOrDefault(s => DrawingRelease.IsReleased(s) && !DrawingRelease.IsSuperseded(s));
            // Sorting uses DrawingRelease.CompareRevisions wrapped as a comparer, so the row order
            // within a drawing depends entirely on that method.
            foreach (var sheet in variants.OrderBy(DrawingRelease.RevisionOf, Comparer<string>.Create(DrawingRelease.CompareRevisions)))
            {
                var number = DrawingRelease.DrawingNumberOf(sheet);
                rows.Add(new Row
                {
                    Sheet = sheet,
                    Drawing = number.Length > 0 ? number : DrawingRelease.BaseName(sheet.Name),
                    SheetName = sheet.Name,
                    Type = sheet.SheetType.ToString(),
                    Rev = DrawingRelease.RevisionOf(sheet),
                    Status = DrawingRelease.IsSuperseded(sheet)
                        ? "Superseded"
                        : DrawingRelease.DisplayName(DrawingRelease.StatusOf(sheet)),
                    StatusColor = StatusColor(sheet),
                    Released = sheet.ReleasedAt?.ToString("g", System.Globalization.CultureInfo.CurrentCulture) ?? "",
                    By = sheet.ReleasedBy ?? "",
                    Note = Note(sheet, current)
                });
            }
        }

        RevisionList.ItemsSource = rows;
        // Pluralises each count separately, so one sheet in three drawings reads "1 sheet in 3
        // drawings".
        SummaryText.Text = $"{rows.Count} sheet{(rows.Count == 1 ? "" : "s")} in {drawings} drawing{(drawings == 1 ? "" : "s")}";

        if (select != null)
        {
            // Matches by reference. If the sheet is no longer in the project, the selection ends
            // up empty.
            RevisionList.SelectedItem = rows.FirstOrDefault(r => r.Sheet == select);
        }
        // Called explicitly so the buttons match the new rows even when the selection itself did
        // not change.
        UpdateActions();
    }

    private static string StatusColor(FormboardSheet sheet)
    {
        var color = DrawingRelease.BadgeColor(sheet);
        // A transparent badge would be invisible in the list, so it is shown as a neutral grey
        // instead.
        return color == "Transparent" ? "#8A8A8E" : color;
    }

    /// <summary>
    /// Checks run in priority order: superseded, then the current release, then an unreleased sheet
    /// of a drawing that has a release. For example, with Rev A current and Rev B a draft, Rev B
    /// reads "In progress after Rev A". A released sheet that is neither current nor superseded
    /// gets no note.
    /// </summary>
    private static string Note(FormboardSheet sheet, FormboardSheet? current)
    {
        if (DrawingRelease.IsSuperseded(sheet))
        {
            return "Use Rev " + sheet.SupersededByRevision + " instead";
        }
        if (ReferenceEquals(sheet, current))
        {
            return "Current release";
        }
        if (current != null && !DrawingRelease.IsReleased(sheet))
        {
            return "In progress after Rev " + DrawingRelease.RevisionOf(current);
        }
        return "";
    }

    private Row? Selected => RevisionList.SelectedItem as Row;

    private void RevisionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var sheet = Selected?.Sheet;
        if (sheet != null)
        {
            var tb = DrawingRelease.TitleBlockOf(sheet);
            // Pre-fills the releaser from the sheet's recorded releaser, then from the title block
            // approver, else leaves it empty.
            ReleasedByBox.Text = sheet.ReleasedBy ?? tb?.ApprovedBy ?? "";
            var current = DrawingRelease.CurrentRelease(_project, sheet);
            // Keeps any recorded superseding revision. Otherwise it suggests the drawing's current
            // release, but only when that release is a different sheet.
            SupersededRevBox.Text = sheet.SupersededByRevision
                ?? (current != null && !ReferenceEquals(current, sheet) ? DrawingRelease.RevisionOf(current) : "");
        }
        UpdateActions();
    }

    /// <summary>
    /// The Supersede and ClearSuperseded rules do not test sheet for null; they rely on IsReleased
    /// and IsSuperseded for the no-selection case.
    /// </summary>
    private void UpdateActions()
    {
        var sheet = Selected?.Sheet;
        var released = DrawingRelease.IsReleased(sheet);
        ReleaseButton.IsEnabled = sheet != null && !released;
        PreliminaryButton.IsEnabled = sheet != null && DrawingRelease.StatusOf(sheet) == DrawingStatus.Draft;
        ReopenButton.IsEnabled = sheet != null && DrawingRelease.StatusOf(sheet) != DrawingStatus.Draft;
        SupersedeButton.IsEnabled = released && !DrawingRelease.IsSuperseded(sheet);
        ClearSupersededButton.IsEnabled = DrawingRelease.IsSuperseded(sheet);
        NewRevisionButton.IsEnabled = sheet != null;
        RevisionEntryButton.IsEnabled = sheet != null && !released && DrawingRelease.TitleBlockOf(sheet) != null;
        OpenSheetButton.IsEnabled = sheet != null;
    }

    /// <summary>
    /// ModifiedAt is set before ProjectChanged fires, so listeners see the new timestamp. The
    /// status text is written last, after Reload has rebuilt the list.
    /// </summary>
    private void Changed(FormboardSheet? select, string status)
    {
        _project.ModifiedAt = DateTime.Now;
        ProjectChanged?.Invoke();
        Reload(select);
        StatusText.Text = status;
    }

    private void Release_Click(object sender, RoutedEventArgs e)
    {
        var sheet = Selected?.Sheet;
        if (sheet is null || DrawingRelease.IsReleased(sheet))
        {
            return;
        }
        var revision = DrawingRelease.RevisionOf(sheet);

        // Current releases of the same drawing at another revision, listed in the confirmation.
        var older = _project.Sheets.Where(s =>
            !ReferenceEquals(s, sheet)
            && DrawingRelease.IsReleased(s)
            && !DrawingRelease.IsSuperseded(s)
            && DrawingRelease.DrawingKey(s) == DrawingRelease.DrawingKey(sheet)
            && !string.Equals(DrawingRelease.RevisionOf(s), revision, StringComparison.OrdinalIgnoreCase)).ToList();

        var message = $"Release \"{sheet.Name}\"?\n\nRev {revision} will be stamped RELEASED and the sheet becomes read-only until it is reopened as a draft.";
        if (older.Count > 0)
        {
            message += "\n\nThis supersedes: " + string.Join(", ", older.Select(s => s.Name + " (Rev " + DrawingRelease.RevisionOf(s) + ")")) + ".";
        }
        // Anything but Yes, including closing the box, leaves the sheet untouched.
        if (ThemedMessageBox.Show(message, "Release Drawing", MessageBoxButton.YesNo, this) != MessageBoxResult.Yes)
        {
            return;
        }

        // The releaser name is whatever is in the box at this moment, including any edit made
        // after the selection pre-filled it.
        DrawingRelease.Release(sheet, ReleasedByBox.Text);
        var superseded = DrawingRelease.SupersedeOlderReleases(_project, sheet);
        Changed(sheet, superseded.Count > 0
            ? $"{sheet.Name} released as Rev {revision}; superseded {string.Join(", ", superseded.Select(s => s.Name))}"
            : sheet.Name + " released as Rev " + revision);
    }

    private void Reopen_Click(object sender, RoutedEventArgs e)
    {
        var sheet = Selected?.Sheet;
        if (sheet is null)
        {
            return;
        }
        DrawingRelease.ReopenAsDraft(sheet);
        Changed(sheet, sheet.Name + " reopened as a draft");
    }

    private void Preliminary_Click(object sender, RoutedEventArgs e)
    {
        var sheet = Selected?.Sheet;
        if (sheet is null)
        {
            return;
        }
        DrawingRelease.SetStatus(sheet, DrawingStatus.Preliminary);
        Changed(sheet, sheet.Name + " marked preliminary");
    }

    private void Supersede_Click(object sender, RoutedEventArgs e)
    {
        var sheet = Selected?.Sheet;
        if (sheet is null || !DrawingRelease.IsReleased(sheet))
        {
            return;
        }
        // A blank or whitespace-only revision is refused before any change is made to the sheet.
        if (string.IsNullOrWhiteSpace(SupersededRevBox.Text))
        {
            ThemedMessageBox.Show("Enter the revision that replaces this sheet (for example B).", "Mark Superseded", MessageBoxButton.OK, this);
            return;
        }
        DrawingRelease.MarkSuperseded(sheet, SupersededRevBox.Text);
        // The status reads back sheet.SupersededByRevision, so it shows the value MarkSuperseded
        // stored rather than the raw box text.
        Changed(sheet, sheet.Name + " marked superseded by Rev " + sheet.SupersededByRevision);
    }

    private void ClearSuperseded_Click(object sender, RoutedEventArgs e)
    {
        var sheet = Selected?.Sheet;
        if (sheet is null)
        {
            return;
        }
        DrawingRelease.ClearSuperseded(sheet);
        Changed(sheet, sheet.Name + " is a current release again");
    }

    private void NewRevision_Click(object sender, RoutedEventArgs e)
    {
        var source = Selected?.Sheet;
        if (source is null)
        {
            return;
        }

        var revision = DrawingRelease.NewRevision(_project, source);
        // The new sheet's position is looked up after creation. SheetAdded fires before Changed,
        // so listeners see the added sheet before ProjectChanged is raised.
        SheetAdded?.Invoke(revision, _project.Sheets.IndexOf(revision));
        Changed(revision, "Created " + revision.Name + " as a draft");
    }

    /// <summary>
    /// Adds or edits the title block's revision table row for the sheet's revision. Release keeps a
    /// description entered here and fills in the date and approver.
    /// </summary>
    private void RevisionEntry_Click(object sender, RoutedEventArgs e)
    {
        var sheet = Selected?.Sheet;
        var tb = sheet is null ? null : DrawingRelease.TitleBlockOf(sheet);
        // Released sheets are refused here as well, mirroring the enable rule in UpdateActions,
        // since the button state alone does not guard the handler.
        if (sheet is null || tb is null || DrawingRelease.IsReleased(sheet))
        {
            return;
        }
        var revision = DrawingRelease.RevisionOf(sheet);
        // The stored number is trimmed and compared case-insensitively, so " a " matches revision
        // A. A null number never matches.
        var existing = tb.Revisions.FirstOrDefault(
            r => string.Equals(r.Number?.Trim(), revision, StringComparison.OrdinalIgnoreCase));
        // When no row exists yet, the dialog starts from a fresh entry pre-filled with the sheet's
        // revision and today's short date in the current culture.
        var dialog = new RevisionEntryDialog(existing ?? new RevisionEntry
        {
            Number = revision,
            Date = DateTime.Now.ToString("d", System.Globalization.CultureInfo.CurrentCulture)
        }) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        // The dialog edits a copy with the same Id, which replaces the row it came from.
        var index = tb.Revisions.FindIndex(r => r.Id == dialog.Entry.Id);
        // When no row has the entry's Id, the entry is appended as a new row.
        if (index >= 0) tb.Revisions[index] = dialog.Entry;
        else tb.Revisions.Add(dialog.Entry);
        Changed(sheet, $"Revision {dialog.Entry.Number} entry saved on {sheet.Name}");
    }

    private void OpenSheet_Click(object sender, RoutedEventArgs e) => OpenSelected();
    private void RevisionList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => OpenSelected();

    private void OpenSelected()
    {
        var sheet = Selected?.Sheet;
        if (sheet is null)
        {
            return;
        }
        OpenSheetRequested?.Invoke(sheet);
        // The window closes after raising the event, leaving the owner to show the sheet.
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Flattened display strings for the list binding. Sheet keeps the link back to the model,
    /// which is used for selection and for every action.
    /// </summary>
    private sealed class Row
    {
        public FormboardSheet Sheet { get; init; } = null!;
        public string Drawing { get; init; } = "";
        public string SheetName { get; init; } = "";
        public string Type { get; init; } = "";
        public string Rev { get; init; } = "";
        public string Status { get; init; } = "";
        public string StatusColor { get; init; } = "";
        public string Released { get; init; } = "";
        public string By { get; init; } = "";
        public string Note { get; init; } = "";
    }
}
