/*
 * Lets the user edit or delete a sheet text annotation through a dialog and a right-click menu on
 * the schematic canvas. Editing copies the annotation's enum-based styling into a string-based
 * FormboardAnnotation, shows TextAnnotationDialog, and on confirmation maps the strings back to
 * enums and remeasures the text to resize the box. Annotations bound to a table are sent to the
 * table editor and table menu instead. Deletion removes the annotation from both the view model's
 * Annotations collection and the data's TextAnnotations list. Most actions end with RefreshCanvas
 * so the canvas redraws from the updated model.
 */
using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// Text annotation dialogs and context menu for the schematic canvas.
/// </summary>
public partial class SchematicCanvas
{
    /// <summary>
    /// Fired when the user requests sheet properties.
    /// </summary>
    public event EventHandler? SheetPropertiesRequested;

    /// <summary>
    /// Opens the edit dialog for an annotation.
    /// Table-bound annotations open the table editor; all others open the TextAnnotationDialog.
    /// </summary>
    private void OpenAnnotationEditDialog(TextAnnotation annotation)
    {
        // Table-bound annotations use the table's data — open the table editor, not the text box.
        if (annotation.Table != null)
        {
            // Return early so the text mapping below never runs for a table-bound annotation.
            EditSheetTable(annotation);
            return;
        }

        // The dialog works on string values, so enums become strings: weights other than Bold and
        // SemiBold become "Regular", unlisted border styles become "None", and the fully
        // transparent color "#00000000" is shown as the keyword "transparent".
        var fa = new FormboardAnnotation
        {
            Text           = annotation.Text,
            FontSize       = annotation.FontSize,
            FontFamily     = annotation.FontFamily,
            FontWeight     = annotation.FontWeight switch
            {
                FontWeightOption.Bold     => "Bold",
                FontWeightOption.SemiBold => "SemiBold",
                _                         => "Regular"
            },
            IsUnderline    = annotation.IsUnderline,
            TextColor      = annotation.Color,
            BackgroundColor = annotation.BackgroundColor == "#00000000" ? "transparent" : annotation.BackgroundColor,
            BorderStyle    = annotation.BorderStyle switch
            {
                BorderStyle.Solid  => "Solid",
                BorderStyle.Dashed => "Dashed",
                BorderStyle.Dotted => "Dotted",
                _                  => "None"
            },
            BorderColor     = annotation.BorderColor == "#00000000" ? "transparent" : annotation.BorderColor,
            BorderWidth     = annotation.BorderWidth,
            CornerRadius    = annotation.CornerRadius,
            Padding         = annotation.Padding,
            TextAlignment   = annotation.TextAlignment.ToString(),
            VerticalAlignment = annotation.VerticalAlignment.ToString(),
            Rotation        = annotation.Rotation,
        };

        var dlg = new TextAnnotationDialog(fa) { Owner = Window.GetWindow(this) };
        // A cancelled or closed dialog (false or null) leaves the annotation untouched and skips
        // the refresh.
        if (dlg.ShowDialog() != true) return;

        if (dlg.WasDeleted)
        {
            if (_viewModel != null)
            {
                // Remove from both the view-model collection and the data list so the canvas and
                // the stored sheet agree. With no view model nothing is removed, but the canvas
                // still refreshes.
                _viewModel.Annotations.Remove(annotation);
                _viewModel.Data.TextAnnotations.Remove(annotation);
            }
        }
        else
        {
            // The result is copied field by field onto the existing instance rather than replacing
            // it, so the object already held in both collections carries the changes.
            var updated    = dlg.Annotation!;
            annotation.Text               = updated.Text;
            annotation.FontSize           = updated.FontSize;
            annotation.FontFamily         = updated.FontFamily;
            annotation.FontWeight         = updated.FontWeight switch
            {
                "Bold"     => FontWeightOption.Bold,
                "SemiBold" => FontWeightOption.SemiBold,
                _          => FontWeightOption.Regular
            };
            annotation.IsUnderline        = updated.IsUnderline;
            // The dialog's "auto" text color is stored as black "#000000". The "transparent"
            // keyword goes back to "#00000000", reversing the mapping made when opening.
            annotation.Color              = updated.TextColor == "auto" ? "#000000" : updated.TextColor;
            annotation.BackgroundColor    = updated.BackgroundColor == "transparent" ? "#00000000" : updated.BackgroundColor;
            annotation.BorderStyle        = updated.BorderStyle switch
            {
                "Solid"  => BorderStyle.Solid,
                "Dashed" => BorderStyle.Dashed,
                "Dotted" => BorderStyle.Dotted,
                _        => BorderStyle.None
            };
            annotation.BorderColor        = updated.BorderColor == "transparent" ? "#00000000" : updated.BorderColor;
            annotation.BorderWidth        = updated.BorderWidth;
            annotation.CornerRadius       = updated.CornerRadius;
            annotation.Padding            = updated.Padding;
            // Unrecognized strings fall back to Left horizontally and to Center vertically.
            annotation.TextAlignment      = updated.TextAlignment switch
            {
                "Center"  => TextAlignmentOption.Center,
                "Right"   => TextAlignmentOption.Right,
                "Justify" => TextAlignmentOption.Justify,
                _         => TextAlignmentOption.Left
            };
            annotation.VerticalAlignment  = updated.VerticalAlignment switch
            {
                "Top"    => VerticalAlignmentOption.Top,
                "Bottom" => VerticalAlignmentOption.Bottom,
                _        => VerticalAlignmentOption.Center
            };
            annotation.Rotation           = updated.Rotation;

            // Recompute size
            var tb = new CanvasText
            {
                Text       = updated.Text,
                FontSize   = updated.FontSize,
                FontFamily = FontCache.Get(updated.FontFamily),
                FontWeight = updated.FontWeight switch
                {
                    "Bold"     => System.Windows.FontWeights.Bold,
                    "SemiBold" => System.Windows.FontWeights.SemiBold,
                    _          => System.Windows.FontWeights.Normal
                },
                TextWrapping = TextWrapping.NoWrap
            };
            // Measuring against unbounded space with no wrapping gives the text's natural,
            // unwrapped size.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var d = tb.DesiredSize;
            // The box adds padding on both sides plus 4. For example, text measuring 80x16 with
            // padding 5 gives 94x30. Width never drops below 30 and height never
            // drops below 20.
            annotation.Size = new Size2D(
                Math.Max(30, d.Width  + updated.Padding * 2 + 4),
                Math.Max(20, d.Height + updated.Padding * 2 + 4));
        }

        RefreshCanvas();
    }

    /// <summary>
    /// Builds the right-click context menu for a TextAnnotation (sheet annotation).
    /// </summary>
    private ContextMenu CreateAnnotationContextMenu(TextAnnotation annotation)
    {
        // Dispatch to the specialized table menu if this annotation is bound to a SheetTable.
        if (annotation.Table != null)
            return CreateSheetTableContextMenu(annotation);

        // Alignment items are added only when this annotation's Id is in the selected set. A null
        // view model counts as not selected.
        var menu = new ContextMenu();

        // Alignment Options (horizontal & vertical) — shown when selected
        if (_viewModel?.SelectedAnnotationIds.Contains(annotation.Id) == true)
        {
            AppendAlignmentMenuItems(menu);
        }

        var editHeader = "Edit Text...";
        var editItem = new MenuItem { Header = editHeader };
        // Each handler captures this annotation, so it acts on the item that was right-clicked,
        // whatever is selected later.
        editItem.Click += (s, e) => OpenAnnotationEditDialog(annotation);
        menu.Items.Add(editItem);

        var arrangeItem = new MenuItem { Header = "Arrange" };
        var aFront = new MenuItem { Header = "Bring to Front" };
        // Each arrange action reorders through the view model and then redraws. With no view
        // model, only the redraw happens.
        aFront.Click += (s, e) => { _viewModel?.BringAnnotationToFront(annotation.Id); RefreshCanvas(); };
        arrangeItem.Items.Add(aFront);
        var aBack = new MenuItem { Header = "Send to Back" };
        aBack.Click += (s, e) => { _viewModel?.SendAnnotationToBack(annotation.Id); RefreshCanvas(); };
        arrangeItem.Items.Add(aBack);
        menu.Items.Add(arrangeItem);

        var dupeAnnotItem = new MenuItem { Header = DuplicateTool };
        dupeAnnotItem.Click += (s, e) => { _viewModel?.DuplicateAnnotation(annotation); RefreshCanvas(); };
        menu.Items.Add(dupeAnnotItem);

        menu.Items.Add(new Separator());
        var deleteAnnotItem = new MenuItem { Header = DeleteTool };
        deleteAnnotItem.Click += (s, e) =>
        {
            if (_viewModel != null)
            {
                // This is the same two-list removal as the dialog's delete, but with no view model
                // nothing happens, not even a refresh.
                _viewModel.Annotations.Remove(annotation);
                _viewModel.Data.TextAnnotations.Remove(annotation);
                RefreshCanvas();
            }
        };
        menu.Items.Add(deleteAnnotItem);

        return menu;
    }
}
