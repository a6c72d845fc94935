using System.Windows;
using System.Windows.Controls;
using IxdeLor.Models;

namespace IxdeLor.Views;

public partial class FormboardCanvas
{
    /// <summary>
    /// Fast-drag mode: during a multi-drag we only mutate Canvas.SetLeft/Top on the
    /// cached visuals that travel with the selection, recording each one's starting
    /// position. Net effect: drag work scales with selection size instead of total visuals.
    /// </summary>
    private void CollectFastDragVisuals(UIElement primary)
    {
        // Records each visual with its Left/Top at drag start, so later moves can be applied
        // relative to where it began.
        void Collect(UIElement bn)
        {
            double l = Canvas.GetLeft(bn); double t = Canvas.GetTop(bn);
            // An unset Canvas.Left/Top reads as NaN. Recording it as 0 keeps the start position
            // finite, so adding a drag delta never produces NaN.
            if (double.IsNaN(l)) l = 0; if (double.IsNaN(t)) t = 0;
            _dragAssociated.Add((bn, l, t));
        }

        // Other connector visuals (primary excluded) belonging to any selected node.
        foreach (var el in ConnectorVisuals())
        {
            // The primary is excluded in every loop, so it never appears in _dragAssociated.
            if (ReferenceEquals(el, primary)) continue;
            if (el is not FrameworkElement fe) continue;
            // A selected node's label is taken here only when that label is not selected on its
            // own. Separately selected labels are gathered in CollectLightweightMultiDragVisuals,
            // so each label is recorded once.
            bool match = fe.Tag switch
            {
                FormboardNode fn        => _selectedNodes.Contains(fn.Id),
                NodeDesignatorTag ndt   => _selectedNodes.Contains(ndt.Node.Id) && !_selectedDesignators.Contains(ndt.Node.Id),
                NodePartNumberTag npt   => _selectedNodes.Contains(npt.Node.Id) && !_selectedPartNumbers.Contains(npt.Node.Id),
                NodeManufacturerTag nmt => _selectedNodes.Contains(nmt.Node.Id) && !_selectedManufacturers.Contains(nmt.Node.Id),
                ExtraViewTag evt        => _selectedNodes.Contains(evt.Node.Id),
                _                       => false
            };
            if (match) Collect(el);
        }

        // Selected branch nodes.
        foreach (UIElement child in NodesLayer.Children)
        {
            if (ReferenceEquals(child, primary)) continue;
            if (child is not FrameworkElement fe) continue;
            if (fe.Tag is BranchNode bn && _selectedBranchNodes.Contains(bn.Id)) Collect(child);
        }

        // Splices and loose ends drag by Canvas.SetLeft/Top; their designator labels and
        // selection highlights move by the same delta, so pull them in too.
        foreach (UIElement child in SplicesLayer.Children)
        {
            if (ReferenceEquals(child, primary)) continue;
            if (child is not FrameworkElement fe) continue;
            bool match = (fe.Tag is FormboardSplice fs   && _selectedSplices.Contains(fs.Id)) ||
                         (fe.Tag is FormboardLooseEnd fle && _selectedLooseEnds.Contains(fle.Id));
            if (match) Collect(child);
        }
        foreach (UIElement child in AnnotationsLayer.Children)
        {
            if (ReferenceEquals(child, primary)) continue;
            if (child is not FrameworkElement fe) continue;
            // && binds tighter than ||, so each clause pairs a tag type with its own selection
            // set. Highlight tags are "selHighlight:" followed by a Guid, and a suffix that
            // doesn't parse never matches.
            bool match =
                fe.Tag is LooseEndLabelTag leDes && _selectedLooseEnds.Contains(leDes.LooseEnd.Id) ||
                fe.Tag is SpliceDesignatorTag spDes && _selectedSplices.Contains(spDes.Splice.Id) ||
                (fe.Tag is string spTag && spTag.StartsWith("selHighlight:") &&
                 Guid.TryParse(spTag["selHighlight:".Length..], out var spHid) && IsIdInFastDragSelection(spHid));
            if (match) Collect(child);
        }

        // Tables only participate in fast drag when dragging elements that carry them along
        // (connectors/splices).
        if (_dragCarriesTable)
        {
            foreach (UIElement child in TablesLayer.Children)
            {
                if (ReferenceEquals(child, primary)) continue;
                if (child is not FrameworkElement fe) continue;
                // The Any scan skips a table already recorded earlier in this method, so it isn't
                // listed twice.
                if (fe.Tag is ConnectionTable ct &&
                    (_selectedNodes.Contains(ct.ConnectorId) ||
                     (ct.SpliceId is Guid sid && _selectedSplices.Contains(sid))) &&
                    !_dragAssociated.Any(a => ReferenceEquals(a.el, child)))
                    Collect(child);
            }
        }

        // Runs after the loops above and appends to the same _dragAssociated list.
        CollectLightweightMultiDragVisuals(primary);
    }

    /// <summary>True when this canvas Id belongs to the current fast-drag selection
    /// (node, splice, branch node, loose end, table, annotation, note or image) — used to
    /// pick up the selection-highlight visuals.</summary>
    private bool IsIdInFastDragSelection(Guid id) =>
        _selectedNodes.Contains(id) || _selectedSplices.Contains(id) ||
        _selectedBranchNodes.Contains(id) || _selectedLooseEnds.Contains(id) ||
        _selectedTables.Contains(id) ||
        _selectedAnnotations.Contains(id) || _selectedNotes.Contains(id) || _selectedImages.Contains(id);

    /// <summary>
    /// Include drag visuals that are intentionally not rebuilt per-move, but still need to
    /// travel with a selected multi-drag: separately selected designator, part number and
    /// manufacturer labels, annotations, notes, images, tables and their highlights.
    /// </summary>
    private void CollectLightweightMultiDragVisuals(UIElement primary)
    {
        void Collect(UIElement child)
        {
            double l = Canvas.GetLeft(child), t = Canvas.GetTop(child);
            if (double.IsNaN(l)) l = 0;
            if (double.IsNaN(t)) t = 0;
            _dragAssociated.Add((child, l, t));
        }

        foreach (UIElement child in ConnectorVisuals())
        {
            if (ReferenceEquals(child, primary)) continue;
            if (child is not FrameworkElement fe) continue;
            // These labels travel because they are selected themselves, whether or not their node
            // is selected.
            bool match = fe.Tag switch
            {
                NodeDesignatorTag nd   => _selectedDesignators.Contains(nd.Node.Id),
                NodePartNumberTag np   => _selectedPartNumbers.Contains(np.Node.Id),
                NodeManufacturerTag nm => _selectedManufacturers.Contains(nm.Node.Id),
                _ => false
            };
            if (match) Collect(child);
        }

        foreach (UIElement child in AnnotationsLayer.Children)
        {
            if (ReferenceEquals(child, primary)) continue;
            if (child is not FrameworkElement fe) continue;
            // Highlights count here only for annotation, note, image or table ids parsed from
            // after the "selHighlight:" prefix.
            bool match = fe.Tag switch
            {
                FormboardAnnotation ann => _selectedAnnotations.Contains(ann.Id),
                FormboardNote note      => _selectedNotes.Contains(note.Id),
                FormboardImage image    => _selectedImages.Contains(image.Id),
                string tag when tag.StartsWith("selHighlight:") &&
                                Guid.TryParse(tag["selHighlight:".Length..], out var id)
                    => _selectedAnnotations.Contains(id) || _selectedNotes.Contains(id) ||
                       _selectedImages.Contains(id) || _selectedTables.Contains(id),
                _ => false
            };
            if (match) Collect(child);
        }

        // Tables selected by their own Id are collected whether or not _dragCarriesTable is set.
        foreach (UIElement child in TablesLayer.Children)
        {
            if (ReferenceEquals(child, primary)) continue;
            if (child is not FrameworkElement fe) continue;
            if (fe.Tag is ConnectionTable ct && _selectedTables.Contains(ct.Id)) Collect(child);
        }
    }
}
