/*
 * Builds the right-click menu for a wire on the schematic canvas. Each item's Click handler
 * captures the wire and the indexes at build time and acts when clicked. Actions include rerouting
 * the whole wire through SchematicWireRouter, deleting an interior waypoint, straightening a
 * segment, toggling fillet corners across the selection, editing properties, attaching labels, and
 * creating or removing a twisted pair. Several handlers call SaveUndoState before they change the
 * wire, and each visible change ends with RefreshCanvas. Creating a twisted pair only sets the
 * pick-mode fields and the cross cursor; the menu pairs nothing itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IxdeLor.Models;
using IxdeLor.Services;

namespace IxdeLor.Views;

/// <summary>
/// Wire-specific context menu: rerouting, corner style, label placement, and twisted pair logic.
/// </summary>
public partial class SchematicCanvas
{
    /// <summary>
    /// Builds the right-click context menu for a wire, optionally targeting a segment or waypoint.
    /// </summary>
    private ContextMenu CreateWireContextMenu(WireConnection wire, int? segmentIndex = null, int? waypointIndex = null)
    {
        var menu = new ContextMenu();

        var redrawItem = new MenuItem { Header = "Redraw Wire" };
        redrawItem.Click += (s, e) =>
        {
            // Both endpoints and the view model must be present, or the click does nothing. Undo
            // is saved only after this check, so nothing is recorded when the redraw cannot
            // happen.
            var start = ResolveWireEndpoint(wire, true);
            var end = ResolveWireEndpoint(wire, false);
            if (start == null || end == null || _viewModel == null) return;

            _viewModel.SaveUndoState();
            var data = GetSchematicData();
            // BuildRoute also gets Item2 of each resolved end, or null when no schematic data is
            // available. The wire's existing waypoints are then replaced entirely by the new
            // route.
            var startInfo = data != null ? SchematicWireRouter.ResolveEnd(data, wire, true) : null;
            var endInfo = data != null ? SchematicWireRouter.ResolveEnd(data, wire, false) : null;
            var route = SchematicWireRouter.BuildRoute(start.Value, startInfo?.Item2, end.Value, endInfo?.Item2, 20);
            wire.Waypoints.Clear();
            wire.Waypoints.AddRange(route);
            RefreshCanvas();
        };
        menu.Items.Add(redrawItem);
        menu.Items.Add(new Separator());

        // Interior waypoints can be deleted
        if (waypointIndex.HasValue && waypointIndex.Value > 0 && waypointIndex.Value < wire.Waypoints.Count - 1)
        {
            // The test above excludes the first and the last index. With 5 waypoints, only 1, 2
            // and 3 qualify, so endpoints are never offered for deletion. The index is copied into
            // a local for the handler.
            var deleteWpItem = new MenuItem { Header = "Delete Waypoint" };
            int wpIdx = waypointIndex.Value;
            deleteWpItem.Click += (s, e) =>
            {
                _viewModel?.DeleteWaypoint(wire.Id, wpIdx);
                RefreshCanvas();
            };
            menu.Items.Add(deleteWpItem);
            menu.Items.Add(new Separator());
        }

        // With no segment given, segment 0 is used. Segment i joins waypoints i and i+1, so i must
        // be below Count - 1. With 4 waypoints, segments 0 to 2 are valid, and with fewer than 2
        // waypoints no straightening items appear.
        int segIdx = segmentIndex ?? 0;
        if (segIdx >= 0 && segIdx < wire.Waypoints.Count - 1)
        {
            var horizontalItem = new MenuItem { Header = "Make Horizontal" };
            horizontalItem.Click += (s, e) =>
            {
                _viewModel?.MakeSegmentHorizontal(wire.Id, segIdx);
                RefreshCanvas();
            };
            menu.Items.Add(horizontalItem);

            var verticalItem = new MenuItem { Header = "Make Vertical" };
            verticalItem.Click += (s, e) =>
            {
                _viewModel?.MakeSegmentVertical(wire.Id, segIdx);
                RefreshCanvas();
            };
            menu.Items.Add(verticalItem);
            menu.Items.Add(new Separator());
        }

        // Corner style applies to all selected wires plus the clicked one
        var filletTargets = _viewModel != null && _viewModel.SelectedWireIds.Count > 0
            ? _viewModel.Wires.Where(w => _viewModel.SelectedWireIds.Contains(w.Id)).ToList()
            : new List<WireConnection>();
        // The clicked wire is added when it is not selected, so the target list always contains it
        // exactly once.
        if (!filletTargets.Any(w => w.Id == wire.Id))
            filletTargets.Add(wire);

        // If every target is already filleted, the item makes them all sharp. Otherwise it fillets
        // all of them, so a mixed set becomes uniformly filleted. For example, three selected
        // wires with one sharp give "Fillet Corners (3 wires)".
        bool toSharp = filletTargets.All(w => w.CornerStyle == CornerStyle.Filleted);
        var filletHeader = toSharp ? "Un-Fillet Corners" : "Fillet Corners";
        var filletItem = new MenuItem
        {
            Header = filletTargets.Count > 1 ? $"{filletHeader} ({filletTargets.Count} wires)" : filletHeader
        };
        filletItem.Click += (s, e) =>
        {
            // The direction and the target list were fixed when the menu was built, not at click
            // time.
            var style = toSharp ? CornerStyle.Sharp : CornerStyle.Filleted;
            _viewModel?.SaveUndoState();
            foreach (var target in filletTargets)
                SetWireCornerStyle(target, style);
            RefreshCanvas();
        };
        menu.Items.Add(filletItem);
        menu.Items.Add(new Separator());

        var propsItem = new MenuItem { Header = "Wire Properties..." };
        propsItem.Click += (s, e) =>
        {
            // The function is read before the dialog so a change can be detected. Only a changed
            // function is propagated through splices and, after the redraw, checked for signal
            // conflicts.
            var oldFunction = wire.Function;
            var dlg = new SchematicWirePropertiesDialog(wire) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true && dlg.WasApplied)
            {
                if (wire.Function != oldFunction)
                    PropagateFunctionThroughSplices(wire);
                if (_viewModel != null)
                    _viewModel.SelectedWire = wire;
                RefreshCanvas();
                if (wire.Function != oldFunction)
                    WarnOnSignalConflict(wire, false, 1);
            }
        };
        menu.Items.Add(propsItem);
        menu.Items.Add(new Separator());

        var labelItem = new MenuItem { Header = "Add Label" };
        int labelSegIdx = segIdx;
        // Each built-in type pairs a header with a function that reads the label text from the
        // wire at click time. Custom starts with the fixed text "Label".
        var labelTypes = new (string Header, WireLabelType Type, Func<WireConnection, string> GetText)[]
        {
            ("Wire ID", WireLabelType.WireId, w => w.WireId),
            ("Color",   WireLabelType.Color,  w => w.Color),
            ("Gauge",   WireLabelType.Gauge,  w => w.Gauge),
            ("Signal",  WireLabelType.Signal, w => w.Signal),
            ("Custom",  WireLabelType.Custom, _ => "Label"),
        };
        foreach (var lt in labelTypes)
        {
            var capturedLt = lt;
            var ltItem = new MenuItem { Header = lt.Header };
            ltItem.Click += (s, e) =>
            {
                _viewModel?.SaveUndoState();
                // The label goes on the segment chosen when the menu opened, with PositionT 0.5,
                // and is shown inline.
                var label = new WireLabel
                {
                    Text = capturedLt.GetText(wire),
                    LabelType = capturedLt.Type,
                    SegmentIndex = labelSegIdx,
                    PositionT = 0.5,
                    DisplayMode = WireLabelDisplayMode.Inline
                };
                wire.Labels.Add(label);
                RefreshCanvas();
            };
            labelItem.Items.Add(ltItem);
        }

        // Only enabled default templates are offered. The separator and the template items appear
        // only if at least one template is enabled. A template label also takes the template's
        // font settings and records its Id.
        var templates = WireAttributeTemplate.DefaultTemplates.Where(t => t.IsEnabled).ToList();
        if (templates.Count > 0)
        {
            labelItem.Items.Add(new Separator());
            foreach (var tmpl in templates)
            {
                var capturedTmpl = tmpl;
                var tmplItem = new MenuItem { Header = "Template: " + tmpl.Name };
                tmplItem.Click += (s, e) =>
                {
                    _viewModel?.SaveUndoState();
                    var label = new WireLabel
                    {
                        Text = ResolveTemplateText(capturedTmpl, wire),
                        LabelType = capturedTmpl.ToLabelType(),
                        TemplateId = capturedTmpl.Id,
                        SegmentIndex = labelSegIdx,
                        PositionT = 0.5,
                        FontSize = capturedTmpl.FontSize,
                        FontFamily = capturedTmpl.FontFamily,
                        FontWeight = capturedTmpl.FontWeight,
                        DisplayMode = WireLabelDisplayMode.Inline
                    };
                    wire.Labels.Add(label);
                    RefreshCanvas();
                };
                labelItem.Items.Add(tmplItem);
            }
        }
        menu.Items.Add(labelItem);
        menu.Items.Add(new Separator());

        // A wire that belongs to a twisted-pair group gets the callout and remove items; any other
        // wire gets the create item.
        if (wire.TwistedPairGroupId != null)
        {
            // Show Place Call Out first if a twisted pair group exists
            var tpGroup = _viewModel?.GetTwistedPairGroup(wire.Id);
            if (tpGroup != null)
                menu.Items.Add(CreatePlaceTwistCalloutItem(tpGroup));

            // If the group lookup returns null, the header falls back to "TP", while removal still
            // uses the wire's own group id.
            var tpRemoveItem = new MenuItem { Header = "Remove Twisted Pair (" + (tpGroup?.Designator ?? "TP") + ")" };
            tpRemoveItem.Click += (s, e) =>
            {
                // The group id is checked again at click time rather than relying on the check
                // made when the menu was built.
                if (wire.TwistedPairGroupId.HasValue)
                {
                    _viewModel?.RemoveTwistedPair(wire.TwistedPairGroupId.Value);
                    RefreshCanvas();
                }
            };
            menu.Items.Add(tpRemoveItem);
            menu.Items.Add(new Separator());
        }
        else
        {
            var twistItem = new MenuItem { Header = "Create Twisted Pair..." };
            twistItem.Click += (s, e) =>
            {
                // This only arms pick mode and remembers the source wire. The cross cursor shows
                // the canvas is waiting for the second wire.
                _twistedPairPickMode = true;
                _twistedPairSourceWire = wire;
                DrawingCanvas.Cursor = Cursors.Cross;
            };
            menu.Items.Add(twistItem);
            menu.Items.Add(new Separator());
        }

        var wDeleteHeader = "Delete Wire";
        var wDeleteItem = new MenuItem { Header = wDeleteHeader };
        wDeleteItem.Click += (s, e) =>
        {
            if (_viewModel != null)
            {
                // The wire is first made the selected wire and then deleted through the view
                // model's DeleteSelectedCommand, the same command used for a selection delete.
                _viewModel.SelectedWire = wire;
                _viewModel.DeleteSelectedCommand.Execute(null);
                RefreshCanvas();
            }
        };
        menu.Items.Add(wDeleteItem);

        return menu;
    }
}
