/*
 * Supplies the main window's handlers for the formboard sheet, the multi-wire pin review, design
 * rule checks, the quick-access toolbar and the schematic placement-draft panel. The formboard
 * size helper turns a sheet's print size into points, and the font helper pushes the view-level
 * default font onto nodes, annotations, splices and connection tables. A multi-wire review scans
 * the sheet's data with MultiWirePinService.Find and then opens one of two dialogs: a modal one,
 * or a floating one tied to the live formboard that is tracked in _multiWireReview.
 * ApplyMultiWireChoices carries out the dialog's choices on either path. For placement, the canvas
 * owns the draft. LoadPlacementDraft copies the draft into the panel while _loadingPlacementDraft
 * is set, and each control handler writes back to the draft and calls PlacementDraftEdited to
 * redraw the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ClosedXML.Excel;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using IxdeLor.Views;

namespace IxdeLor;

public partial class MainWindow
{
    #region Helper Methods

    /// <summary>
    /// Gets the formboard canvas size in points (72 points = 1 inch)
    /// </summary>
    private (double width, double height) GetFormboardCanvasSize(FormboardData data)
    {
        // Both sides are worked out in points. A custom 11 × 17 inch sheet gives 792 × 1224, and a
        // 210 mm side gives 210 × 72 / 25.4 ≈ 595.3.
        double width, height;

        // Custom dimensions are read in the sheet's LengthUnit. Any unit other than Inches is
        // treated as millimetres.
        if (data.PrintSize == FormboardPrintSize.Custom)
        {
            // Custom size - convert from user's unit to points
            width = data.CustomWidth;
            height = data.CustomHeight;

            if (data.LengthUnit == LengthUnit.Inches)
            {
                width *= 72; // Inches to points
                height *= 72;
            }
            else
            {
                // Millimeters to points (72 points per inch, 25.4mm per inch)
                width *= 72.0 / 25.4;
                height *= 72.0 / 25.4;
            }
        }
        else
        {
            // Standard ANSI size - use mm dimensions and convert to points
            var (wMm, hMm) = PrintSizeHelper.GetDimensionsMm(data.PrintSize);
            // Standard sizes always come from PrintSizeHelper in millimetres, whatever LengthUnit
            // says.
            width = wMm * 72.0 / 25.4;
            height = hMm * 72.0 / 25.4;
        }

        // Apply orientation
        if (data.Orientation == SheetOrientation.Landscape)
        {
            // Orientation decides which side is longer, whatever order the values were entered in.
            // Landscape puts the larger value first, so 792 × 1224 becomes (1224, 792), and
            // portrait does the reverse. A square sheet comes out unchanged.
            return (Math.Max(width, height), Math.Min(width, height));
        }
        else
        {
            return (Math.Min(width, height), Math.Max(width, height));
        }
    }

    /// <summary>
    /// Propagate the view default font to all elements.
    /// Called when changing the view-level default font.
    /// </summary>
    private void ApplyDefaultFontToElements(FormboardViewModel fbvm)
    {
        // The defaults are read once, and every element below gets the same values.
        var fontName = fbvm.Data.DefaultFont;
        var fontSize = fbvm.Data.DefaultFontSize;
        var fontWeight = fbvm.Data.DefaultFontWeight;

        // Nodes
        foreach (var node in fbvm.Nodes)
        {
            node.LabelFontFamily = fontName;
            node.LabelFontSize = fontSize;
            // Family and size are assigned directly, but the weight goes through ResolveFontWeight
            // together with the element's current weight.
            node.LabelFontWeight = ResolveFontWeight(node.LabelFontWeight, fontWeight);
        }

        // Annotations
        foreach (var ann in fbvm.Annotations)
        {
            ann.FontFamily = fontName;
            ann.FontSize = fontSize;
            ann.FontWeight = ResolveFontWeight(ann.FontWeight, fontWeight);
        }

        // Splices
        foreach (var splice in fbvm.Splices)
        {
            splice.LabelFontFamily = fontName;
            splice.LabelFontSize = fontSize;
            splice.LabelFontWeight = ResolveFontWeight(splice.LabelFontWeight, fontWeight);
        }

        // Connection tables
        foreach (var table in fbvm.Data.ConnectionTables)
        {
            // Connection tables take only the font family. Their size and weight are left as they
            // are.
            table.FontFamily = fontName;
        }
    }
    #endregion

    private void SheetProperties_Click(object sender, RoutedEventArgs e)
    {
        // Without a formboard view model there is no title block to edit, so the handler does
        // nothing.
        var fbvm = _viewModel.FormboardViewModel;
        if (fbvm == null) return;

        // Get existing title block or create new
        var titleBlockData = fbvm.Data.TitleBlock;

        // The same TitleBlock object is handed to the dialog here and to UpdateTitleBlock
        // afterwards. Title block visibility is passed as a callback into the canvas rather than
        // read back once the dialog closes.
        var props = new TitleBlockPropertiesDialog(
            titleBlockData,
            FormboardCanvas.IsTitleBlockVisible,
            show => FormboardCanvas.SetTitleBlockVisible(show),
            null,
            contextName: "Formboard")
        { Owner = this };

        // Add logo editing capability
        props.EditCompanyLogo(
            () => fbvm.Data.Template.CompanyLogoData,
            logo =>
            {
                // A logo change is written to the template and redrawn straight away, separately
                // from the OK/cancel outcome below.
                fbvm.Data.Template.CompanyLogoData = logo;
                FormboardCanvas.RefreshCanvas();
            });

        // Only on OK does the canvas receive the title block and the formboard get marked as
        // having unsaved changes.
        if (props.ShowDialog() == true)
        {
            FormboardCanvas.UpdateTitleBlock(titleBlockData);
            fbvm.HasUnsavedChanges = true;
        }
    }

    private void FormboardCanvas_TitleBlockDoubleClicked(object? sender, EventArgs e)
    {
        // Double-clicking the title block opens the same dialog as the menu, with the window
        // passed as sender.
        SheetProperties_Click(this, new RoutedEventArgs());
    }

    private void FormboardCanvas_SheetPropertiesRequested(object? sender, EventArgs e)
    {
        // This request goes to the sheet settings handler, not to the title block properties
        // dialog.
        SheetSettings_Click(this, new RoutedEventArgs());
    }

    private void ReviewMultiWirePins_Click(object sender, RoutedEventArgs e)
    {
        var sheet = GetActiveSheet();
        // The message appears only when there is no active sheet or that sheet has no formboard
        // data.
        if (sheet?.FormboardData == null)
        {
            ThemedMessageBox.Show("Open a formboard sheet first.", "Multi-Wire Pins", MessageBoxButton.OK, this);
            return;
        }

        // Passing false for afterImport means a clean sheet is reported to the user instead of
        // passing silently.
        ReviewMultiWirePins(sheet, false);
    }

    /// <summary>
    /// Opens the multi-wire pin review for a sheet's data. After an import, surfaces every
    /// pin carrying more than one wire so it can be corrected outside the import preview.
    /// The live canvas picks up edits on its next refresh; here it is nudged only when the
    /// reviewed data is the one being edited in place (the current formboard).
    /// </summary>
    private void ReviewMultiWirePins(FormboardSheet sheet, bool afterImport, bool quietWhenClean = false)
    {
        if (sheet?.FormboardData == null) return;

        // Each group returned is one pin carrying more than one wire. An empty result ends the
        // review.
        var groups = MultiWirePinService.Find(sheet.FormboardData);
        if (groups.Count == 0)
        {
            // Review mode says so; the import tail does not restate a clean result.
            if (!afterImport && !quietWhenClean)
                ThemedMessageBox.Show("Every connector pin on this sheet carries at most one wire.", "Multi-Wire Pins", MessageBoxButton.OK, this);
            return;
        }

        // One review dialog at a time — repeated invocations would stack duplicates.
        if (_multiWireReview != null)
        {
            // An open floating review is brought forward, and the groups just found are discarded.
            _multiWireReview.Activate();
            return;
        }

        var fbvm = _viewModel.FormboardViewModel;
        // The data counts as live only when it is the very object the formboard view model edits.
        // In that case changes go through the view model rather than straight to the data.
        bool liveData = ReferenceEquals(fbvm?.Data, sheet.FormboardData);

        var dialog = new MultiWirePinReviewDialog(groups, afterImport, sheet.Name)
        {
            Owner = this
        };

        // Jumping to a pin is offered only for live data while the formboard view is showing,
        // because it drives FormboardCanvas.
        if (liveData && _isFormboardView)
        {
            dialog.OfferShowOnCanvas();
            dialog.ShowOnCanvas += group =>
            {
                // The pin's node is selected and the view centred on its position.
                fbvm!.SelectNode(group.Node);
                FormboardCanvas.CenterViewOnPoint(group.Node.Position);
            };
        }

        // The live dialog stays open while the user works on the canvas, so the list follows
        // the underlying data rather than the scan it came from.
        if (liveData && _isFormboardView)
        {
            // Only the floating dialog is stored in _multiWireReview. The modal path never sets
            // it, so the guard above blocks only while a floating review is open.
            _multiWireReview = dialog;
            // The lambda below captures this key and updates it, so it always describes the pin
            // set the dialog currently lists.
            var shown = MultiWirePinSetKey(groups);

            // Each time the dialog regains focus, usually after canvas work, the sheet is
            // rescanned. An unchanged key skips the reload.
            dialog.Activated += (_, _) =>
            {
                if (sheet.FormboardData == null) return;
                var now = MultiWirePinService.Find(sheet.FormboardData);
                var sig = MultiWirePinSetKey(now);
                if (sig == shown) return;
                shown = sig;

                // Once no multi-wire pins remain, the dialog closes itself and reports the result
                // in the status bar.
                if (now.Count == 0)
                {
                    dialog.Close();
                    _viewModel.StatusMessage = "Multi-wire pins: none left";
                    return;
                }
                dialog.Reload(now);
            };

            // In floating mode the choices are applied on each Applied event while the dialog
            // stays open.
            dialog.Applied += () => ApplyMultiWireChoices(dialog, sheet);

            dialog.Closed += (_, _) =>
            {
                // The field is cleared only if it still points at this dialog, so a newer review
                // is not forgotten.
                if (ReferenceEquals(_multiWireReview, dialog)) _multiWireReview = null;
            };

            // The floating path returns here. Nothing more is applied until the dialog raises
            // Applied.
            dialog.ShowFloating();
            return;
        }

        // Data that is not live, or a view other than the formboard, gets a modal dialog, and its
        // choices are applied only on OK.
        if (dialog.ShowDialog() != true) return;
        ApplyMultiWireChoices(dialog, sheet);
    }

    /// <summary>
    /// Carries out the dialog's choices. Deletions run first and split conversions go second,
    /// because a conversion builds its splice from the pin's <i>remaining</i> wires —
    /// converting before deleting would put a wire the engineer just discarded into a splice.
    /// </summary>
    private void ApplyMultiWireChoices(MultiWirePinReviewDialog dialog, FormboardSheet sheet)
    {
        if (sheet.FormboardData == null) return;
        // If nothing is marked for deletion or conversion, the data is left untouched and no
        // status message is set.
        if (dialog.ToDelete.Count == 0 && dialog.ToConvert.Count == 0) return;

        var fbvm = _viewModel.FormboardViewModel;
        bool liveData = ReferenceEquals(fbvm?.Data, sheet.FormboardData);

        // The dialog can hold work recommended earlier that an undo has since removed.
        var present = new HashSet<Guid>(sheet.FormboardData.Wires.Select(w => w.Id));
        dialog.ToDelete.RemoveAll(w => !present.Contains(w.Id));
        foreach (var pin in dialog.ToConvert)
            pin.Wires.RemoveAll(w => !present.Contains(w.Id));
        // A pin is dropped when it has fewer than two surviving wires or its node is gone. A
        // three-wire pin that lost one wire to an undo is still converted; one left with a single
        // wire is not.
        dialog.ToConvert.RemoveAll(pin => pin.Wires.Count < 2 || sheet.FormboardData.Nodes.All(n => n.Id != pin.Node.Id));

        var actions = new List<string>();

        // Live data is changed through the view model; otherwise the service edits the sheet's
        // data directly.
        foreach (var wire in dialog.ToDelete)
        {
            if (liveData)
                fbvm!.DeleteWire(wire);
            else
                MultiWirePinService.RemoveWire(sheet.FormboardData, wire);
            actions.Add($"deleted {wire.WireId}");
        }

        foreach (var pin in dialog.ToConvert)
        {
            var conversion = liveData
                ? fbvm!.ConvertPinToSplice(pin)
                : MultiWirePinService.ConvertToSplice(sheet.FormboardData, pin);
            // Each conversion is logged as node designator, pin number and new splice; pin 3 of J1
            // turned into SP1 reads "J1.3 → SP1".
            actions.Add($"{pin.Node.Designator}.{pin.PinNumber} → {conversion.Splice.Designator}");
        }

        // Only the live path marks the formboard unsaved, and the canvas is redrawn only while the
        // formboard view is showing.
        if (liveData)
        {
            fbvm!.HasUnsavedChanges = true;
            if (_isFormboardView) FormboardCanvas.RefreshCanvas();
        }

        // The document is marked modified on both paths, and the status bar lists every action,
        // comma-separated.
        _viewModel.IsModified = true;
        _viewModel.StatusMessage = $"Multi-wire pins: {string.Join(", ", actions)}";
    }

    private void RunDRC_Click(object sender, RoutedEventArgs e)
    {
        // Check if in schematic mode (not formboard, dashboard or library view)
        if (!_isFormboardView && !_isDashboardView && !_isLibraryView)
        {
            // Schematic mode - run schematic DRC
            var schvm = _viewModel.SchematicViewModel;
            // The schematic check runs only outside the formboard, dashboard and library views. A
            // missing schematic view model falls through to the formboard check.
            if (schvm != null)
            {
                var dialog = new DRCResultsDialog(schvm)
                {
                    Owner = this
                };
                // Navigating selects the first schematic wire listed among the violation's
                // affected elements, then centres on its location if one is given.
                dialog.NavigateToViolation += (s, violation) =>
                {
                    // Select the related wire if applicable
                    var wire = schvm.Wires.FirstOrDefault(w => violation.AffectedElements.Contains(w.Id));
                    if (wire != null)
                    {
                        schvm.SelectedWire = wire;
                    }
                    // Center view on violation location
                    if (violation.Location.HasValue)
                    {
                        SchematicCanvas.CenterViewOnPoint(violation.Location.Value);
                    }
                };
                // The results dialog is modeless, so the user can keep editing while it is open.
                dialog.Show();
                return;
            }
        }

        // Formboard mode - run formboard DRC
        var fbvm = _viewModel.FormboardViewModel;
        // Dashboard and library views also reach this point, and the formboard check runs only if
        // a formboard is loaded.
        if (fbvm == null)
        {
            ThemedMessageBox.Show("No formboard loaded.", "Design Rules Check", MessageBoxButton.OK, this);
            return;
        }

        var formboardDialog = new DRCResultsDialog(fbvm)
        {
            Owner = this
        };
        // Formboard navigation only centres the view; unlike the schematic case, it selects
        // nothing.
        formboardDialog.NavigateToViolation += (s, violation) =>
        {
            // Center view on violation location
            if (violation.Location.HasValue)
            {
                FormboardCanvas.CenterViewOnPoint(violation.Location.Value);
            }
        };
        formboardDialog.Show();
    }

    #region Quick Access Toolbar Handlers

    // Add element quick buttons
    private void QuickAddConnector_Click(object sender, RoutedEventArgs e)
    {
        // Open Connector Library dialog to select a connector template
        ConnectorLibraryBtn_Click(sender, e);
    }

    /// <summary>
    /// This overload serves mouse-clickable elements and builds a fresh RoutedEventArgs for the
    /// library handler.
    /// </summary>
    private void QuickAddConnector_Click(object sender, MouseButtonEventArgs e)
    {
        // Open Connector Library dialog to select a connector template
        ConnectorLibraryBtn_Click(sender, new RoutedEventArgs());
    }

    private void QuickAddSplice_Click(object sender, RoutedEventArgs e)
    {
        // The tool is chosen by name through SetToolCommand, and the status line tells the user
        // what to do next.
        _viewModel.SetToolCommand.Execute("Splice");
        _viewModel.StatusMessage = "Click on canvas to place splice";
    }

    private void QuickAddSplice_Click(object sender, MouseButtonEventArgs e)
    {
        _viewModel.SetToolCommand.Execute("Splice");
        _viewModel.StatusMessage = "Click on canvas to place splice";
    }

    private void QuickDrawWire_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.SetToolCommand.Execute("Wire");
        // The status text spells out the wire tool's click sequence, since drawing takes several
        // clicks.
        _viewModel.StatusMessage = "Click to start drawing wire, click again to add waypoints, double-click to finish";
    }

    private void QuickDrawWire_Click(object sender, MouseButtonEventArgs e)
    {
        _viewModel.SetToolCommand.Execute("Wire");
        _viewModel.StatusMessage = "Click to start drawing wire, click again to add waypoints, double-click to finish";
    }

    private void QuickPaintAttributes_Click(object sender, MouseButtonEventArgs e)
    {
        // Activate paint mode (like pressing P)
        SchematicCanvas.ActivatePaintMode();
        // Focus moves to the canvas so the keyboard input paint mode expects reaches it.
        SchematicCanvas.Focus(); // Give focus to canvas for keyboard input
    }

    // Edit command quick buttons
    private void QuickUndo_Click(object sender, RoutedEventArgs e)
    {
        // These buttons undo only in the schematic view model, then redraw the schematic canvas.
        if (_viewModel.SchematicViewModel?.CanUndo == true)
        {
            _viewModel.SchematicViewModel.Undo();
            SchematicCanvas.RefreshCanvas();
        }
    }

    private void QuickRedo_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SchematicViewModel?.CanRedo == true)
        {
            _viewModel.SchematicViewModel.Redo();
            SchematicCanvas.RefreshCanvas();
        }
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // The formboard uses its own selection routine, while the schematic uses the canvas's
        // SelectAll.
        if (_isFormboardView)
        {
            // Formboard mode - use FormboardCanvas custom selection
            FormboardCanvas.SelectAllElements();
        }
        else
        {
            // Schematic mode - use standard WPF selection
            SchematicCanvas.SelectAll();
        }
    }

    private void QuickSelectAll_Click(object sender, RoutedEventArgs e)
    {
        // Annotation selection is cleared but never refilled, so after this only symbols and wires
        // are selected.
        if (_viewModel.SchematicViewModel != null)
        {
            var vm = _viewModel.SchematicViewModel;
            // Clear and select all symbols and wires
            vm.SelectedSymbolIds.Clear();
            vm.SelectedWireIds.Clear();
            vm.SelectedAnnotationIds.Clear();

            foreach (var s in vm.Symbols)
                vm.SelectedSymbolIds.Add(s.Id);
            foreach (var w in vm.Wires)
                vm.SelectedWireIds.Add(w.Id);

            SchematicCanvas.RefreshCanvas();
        }
        // Focus returns to the canvas even when no schematic is loaded.
        SchematicCanvas.Focus();
    }

    // View quick buttons
    private void QuickFitView_Click(object sender, RoutedEventArgs e)
    {
        SchematicCanvas.FitToView();
    }

    // Edit quick buttons - Delete
    private void QuickDelete_Click(object sender, RoutedEventArgs e)
    {
        // Use the same unified DeleteSelectedCommand that Delete key uses
        if (_viewModel.SchematicViewModel is { } vm)
        {
            // The toolbar runs the same command as the Delete key, with a null parameter. The
            // canvas is redrawn even without a view model.
            vm.DeleteSelectedCommand.Execute(null);
        }
        SchematicCanvas.RefreshCanvas();
    }

    private void QuickExport_Click(object sender, RoutedEventArgs e)
    {
        _viewModel.ExportPdfCommand.Execute(null);
    }

    private void SchematicEditTool_Click(object sender, RoutedEventArgs e)
    {
        // The element's string Tag names the edit tool. The click is ignored in the formboard
        // view.
        if (!_isFormboardView && sender is FrameworkElement { Tag: string tool })
        {
            SchematicCanvas.ActivateEditTool(tool);
        }
    }

    private void ConnectorToolBtn_Click(object sender, RoutedEventArgs e)
    {
        // Reset SE toggle and open connector library
        ConnectorToolBtn.IsChecked = false;
        // The toggle is unchecked first so it does not stay pressed while the library dialog is
        // open.
        ConnectorLibraryBtn_Click(sender, e);
    }

    #endregion

    // ═══════════════════════════════════════════════════════════════
    // PLACEMENT DRAFT (SCHEMATIC)
    // ═══════════════════════════════════════════════════════════════

    private void SchematicCanvas_PlacementDraftChanged(object? sender, EventArgs e)
    {
        // Any change to the canvas's draft rebuilds the properties panel, which is how the
        // placement controls get reloaded.
        UpdatePropertiesPanel();
    }

    /// <summary>The component being configured for placement.</summary>
    private SymbolInstance? PlacementDraft => SchematicCanvas?.PlacementDraft;

    /// <summary>
    /// Shows a component's placement settings. The canvas holds the draft itself; this only
    /// mirrors it into the controls. Guarded so loading the controls cannot echo back as the
    /// user editing them.
    /// </summary>
    private void LoadPlacementDraft(SymbolInstance draft)
    {
        // The flag is raised before any control is set and cleared in finally, so an exception
        // cannot leave the edit handlers muted.
        _loadingPlacementDraft = true;
        try
        {
            // Name — templates know their own.
            var templateName = draft.TemplateId.HasValue
                ? ConnectorLibraryService.Instance.GetSymbolTemplate(draft.TemplateId.Value)?.Name
                : null;
            // The title falls back to the type name when the draft has no template or the
            // template's name is blank.
            PlacementTitle.Text = string.IsNullOrWhiteSpace(templateName) ? draft.Type.ToString() : templateName;
            PlacementTypeText.Text = draft.Type.ToString();
            PlacementPinCountText.Text = draft.Pins.Count.ToString();

            // Designator and value.
            PlacementDesignatorBox.Text = draft.Designator;
            // A blank designator means one is assigned automatically, and the hint previews it.
            PlacementDesignatorHint.Text = string.IsNullOrWhiteSpace(draft.Designator)
                ? "Automatic (" + (_viewModel.SchematicViewModel != null
                    ? NextDesignatorPreview(draft.Type) : "…") + ")"
                : "Used for this placement only";
            PlacementValueBox.Text = draft.Value;

            // Rotation and size are applied on placement, so still changeable here.
            PlacementRotationCombo.SelectedIndex =
                (int)((Math.Round((SchematicCanvas.PlacementRotation % 360 + 360) % 360 / 90.0)) % 4);
            // The slider is clamped to its own range, but the percentage text shows the draft's
            // real scale.
            PlacementSizeSlider.Value = Math.Clamp(draft.SymbolScale,
                PlacementSizeSlider.Minimum, PlacementSizeSlider.Maximum);
            PlacementSizeText.Text = $"{draft.SymbolScale * 100:0}%";

            // Appearance.
            PlacementShapeCombo.Items.Clear();
            string? shapeLabel = null;
            string? currentShape = null;
            if (draft.Type == SymbolType.Connector)
            {
                shapeLabel = "SHAPE";
                currentShape = draft.ConnectorStyle.ToString();
                foreach (var name in Enum.GetNames(typeof(ConnectorStyle)))
                    PlacementShapeCombo.Items.Add(name);
            }
            else if (draft.Type == SymbolType.CustomBlock && !draft.TemplateId.HasValue)
            {
                shapeLabel = "SHAPE";
                currentShape = draft.BlockStyle.ToString();
                foreach (var name in Enum.GetNames(typeof(BlockStyle)))
                    PlacementShapeCombo.Items.Add(name);
            }
            else if (draft.Type == SymbolType.RingTerminal)
            {
                shapeLabel = "TERMINAL STYLE";
                currentShape = draft.RingTerminalStyle.ToString();
                foreach (var name in Enum.GetNames(typeof(RingTerminalStyle)))
                    PlacementShapeCombo.Items.Add(name);
            }
            PlacementShapePanel.Visibility = shapeLabel != null ? Visibility.Visible : Visibility.Collapsed;
            if (shapeLabel != null)
            {
                PlacementShapeLabel.Text = shapeLabel;
                // This works because the items are the enum's names and the current value is
                // compared as a string.
                PlacementShapeCombo.SelectedItem = currentShape;
            }

            // Manufacturer — shown only for the types where a part number belongs on the symbol.
            var showsManufacturer = draft.Type is SymbolType.Resistor or SymbolType.Capacitor;
            PlacementManufacturerPanel.Visibility = showsManufacturer ? Visibility.Visible : Visibility.Collapsed;
            PlacementManufacturerBox.Text = draft.Manufacturer;
            PlacementShowManufacturerCheck.IsChecked = draft.ShowManufacturer;

            // Function letter line.
            var showsFunctionLabel = draft.Type is SymbolType.Resistor or SymbolType.Capacitor
                or SymbolType.Inductor or SymbolType.Fuse;
            PlacementFunctionPanel.Visibility = showsFunctionLabel ? Visibility.Visible : Visibility.Collapsed;
            PlacementFunctionBox.Text = draft.FunctionLabel;

            // Pins — which stub the pin draws.
            PlacementPinStylePanel.Visibility = draft.Pins.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Pin style choices do not depend on type, so the list is filled only once.
            if (PlacementPinStyleCombo.Items.Count == 0)
            {
                foreach (var name in Enum.GetNames(typeof(PinStyle)))
                    PlacementPinStyleCombo.Items.Add(name);
            }
            PlacementPinStyleCombo.SelectedItem = draft.PinStyle.ToString();
            PlacementPinsExpander.Header = $"Pins ({draft.Pins.Count})";
            // Setting the source to null first forces a rebind even when the same pin collection
            // is assigned again.
            PlacementPinsList.ItemsSource = null;
            PlacementPinsList.ItemsSource = draft.Pins;
        }
        finally
        {
            _loadingPlacementDraft = false;
        }
    }

    /// <summary>
    /// What the next designator would be for a type, computed from the current schematic.
    /// </summary>
    private string NextDesignatorPreview(SymbolType type)
    {
        var vm = _viewModel.SchematicViewModel;
        // Without a schematic, the ellipsis stands in for the preview.
        if (vm == null)
            return "…";
        // Any type not listed falls back to "X".
        var prefix = type switch
        {
            SymbolType.Connector => "J",
            SymbolType.Resistor => "R",
            SymbolType.Capacitor => "C",
            SymbolType.Inductor => "L",
            SymbolType.Fuse => "F",
            SymbolType.Diode or SymbolType.LED => "D",
            SymbolType.Switch => "SW",
            SymbolType.Relay => "K",
            SymbolType.Splice => "SP",
            SymbolType.Junction => "JP",
            SymbolType.TestPoint => "TP",
            SymbolType.RingTerminal => "RT",
            SymbolType.CustomBlock => "U",
            SymbolType.Motor => "M",
            SymbolType.Solenoid => "SOL",
            SymbolType.Power => "PWR",
            SymbolType.Ground => "GND",
            SymbolType.Battery => "BAT",
            SymbolType.Pushbutton => "BTN",
            _ => "X"
        };
        // The number is the count of existing symbols of that exact type plus one: two resistors
        // give "R3". Diode and LED share the prefix "D" but are counted separately.
        var next = vm.Symbols.Count(s => s.Type == type) + 1;
        return $"{prefix}{next}";
    }

    private void PlacementDraftEdited()
    {
        // Loading the panel fires these handlers too. The flag stops those calls from redrawing
        // the preview.
        if (_loadingPlacementDraft) return;
        SchematicCanvas.RefreshPlacementPreview();
    }

    private void PlacementDesignatorBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loadingPlacementDraft || PlacementDraft is not { } d) return;
        // The designator is trimmed, so whitespace-only input counts as blank and the automatic
        // hint appears.
        d.Designator = PlacementDesignatorBox.Text.Trim();
        PlacementDesignatorHint.Text = string.IsNullOrWhiteSpace(d.Designator)
            ? "Automatic (" + NextDesignatorPreview(d.Type) + ")"
            : "Used for this placement only";
        PlacementDraftEdited();
    }

    private void PlacementValueBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loadingPlacementDraft || PlacementDraft is not { } d) return;
        d.Value = PlacementValueBox.Text;
        PlacementDraftEdited();
    }

    private void PlacementRotationCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Rotation is kept by the canvas, not on the draft, so it is sent to the canvas as the
        // index times 90.
        if (_loadingPlacementDraft || PlacementDraft == null || PlacementRotationCombo.SelectedIndex < 0)
            return;
        SchematicCanvas.SetPlacementRotation(PlacementRotationCombo.SelectedIndex * 90);
    }

    private void PlacementSizeSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        // The percentage updates before the guard so it also follows loads. The label may not
        // exist yet if the slider raises the event before that control is created.
        if (PlacementSizeText != null)
            PlacementSizeText.Text = $"{e.NewValue * 100:0}%";
        if (_loadingPlacementDraft || PlacementDraft is not { } d) return;
        // Scale is stored to two decimals, so a slider value of 1.237 becomes 1.24.
        d.SymbolScale = Math.Round(e.NewValue, 2);
        PlacementDraftEdited();
    }

    private void PlacementShapeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingPlacementDraft || PlacementDraft is not { } d ||
            PlacementShapeCombo.SelectedItem is not string value)
            return;
        // Types without a shape picker ignore the selection, but the preview is still refreshed.
        switch (d.Type)
        {
            case SymbolType.Connector:
                if (Enum.TryParse(value, out ConnectorStyle cs)) d.ConnectorStyle = cs;
                break;
            case SymbolType.CustomBlock:
                if (Enum.TryParse(value, out BlockStyle bs)) d.BlockStyle = bs;
                break;
            case SymbolType.RingTerminal:
                if (Enum.TryParse(value, out RingTerminalStyle rts)) d.RingTerminalStyle = rts;
                break;
        }
        PlacementDraftEdited();
    }

    private void PlacementManufacturerBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loadingPlacementDraft || PlacementDraft is not { } d) return;
        d.Manufacturer = PlacementManufacturerBox.Text;
        PlacementDraftEdited();
    }

    private void PlacementShowManufacturerCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingPlacementDraft || PlacementDraft is not { } d) return;
        d.ShowManufacturer = PlacementShowManufacturerCheck.IsChecked == true;
        PlacementDraftEdited();
    }

    private void PlacementFunctionBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_loadingPlacementDraft || PlacementDraft is not { } d) return;
        d.FunctionLabel = PlacementFunctionBox.Text;
        PlacementDraftEdited();
    }

    private void PlacementPinStyleCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection that is not a valid PinStyle name is ignored.
        if (_loadingPlacementDraft || PlacementDraft is not { } d ||
            PlacementPinStyleCombo.SelectedItem is not string value ||
            !Enum.TryParse(value, out PinStyle ps))
            return;
        d.PinStyle = ps;
        PlacementDraftEdited();
    }

    private void PlacementPinName_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Pin name edits only refresh the preview. The loading guard inside PlacementDraftEdited
        // still applies.
        PlacementDraftEdited();
    }

    private void PlacementCancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling is left to the canvas, which owns the draft.
        SchematicCanvas.CancelPlacement();
    }

}
