/*
 * Handles the settings sidebar for the schematic and formboard views. Checkbox, combo box and text
 * box handlers push their values into the active canvas, and some also store them on the active
 * sheet or in the project settings. The color code standard always goes through
 * ApplyColorCodeStandard, which updates the project, both canvases and both combo boxes so the two
 * combos stay matched. UpdateSettingsStats works the other way: it reads the formboard view model
 * into the stats text and toggles. While it sets controls it raises the
 * _syncingFormboardVisibility and _syncingDefaultConnectorSize flags, so the matching Changed
 * handlers return early instead of writing the values back.
 */
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using System;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using System.Windows.Threading;
using IxdeLor.Models;
using IxdeLor.Services;
using IxdeLor.ViewModels;
using IxdeLor.Views;
using ClosedXML.Excel;
using IoPath = System.IO.Path;

namespace IxdeLor
{
	public partial class MainWindow : System.Windows.Window
	{
		#region Schematic Sidebar & Ring Terminal Controls

		private void SchVisibilityOption_Changed(object sender, RoutedEventArgs e)
		{
			var sheet = GetActiveSheet();
			if (sheet != null)
			{
				// The drawing-zone flag is kept in the sheet's FormboardData, which is created
				// here on first use. That lets the schematic's zone toggle be saved with the sheet
				// even when no formboard data existed. The other four options only reach the
				// canvas.
				sheet.FormboardData ??= new FormboardData();
				sheet.FormboardData.ShowDrawingZones = SchShowDrawingZonesCheck?.IsChecked == true;
			}

			// The sheet update runs before this check, so the zone flag is stored even when the
			// canvas is not available yet.
			if (SchematicCanvas == null) return;
			SchematicCanvas.SetSchematicVisibility(
				SchShowGridCheck?.IsChecked == true,
				SchShowPinNumbersCheck?.IsChecked == true,
				SchShowComponentValuesCheck?.IsChecked == true,
				SchShowWireLabelsCheck?.IsChecked == true,
				SchShowDrawingZonesCheck?.IsChecked == true);
		}

		private void SchDotGrid_Changed(object sender, RoutedEventArgs e)
		{
			if (SchematicCanvas == null) return;
			SchematicCanvas.SetGridDots(SchDotGridCheck?.IsChecked == true);
		}

		private void SchColorCodeStandard_Changed(object sender, SelectionChangedEventArgs e)
		{
			if (_viewModel?.CurrentProject == null) return;
			if (SchColorCodeStandardCombo?.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string tag)
			{
				// Any tag other than "Toyota" maps to Vision. Unlike the formboard handler, this
				// one applies the standard even when the project already uses it.
				var standard = tag == "Toyota" ? ColorCodeStandard.Toyota : ColorCodeStandard.Vision;
				ApplyColorCodeStandard(standard);
			}
		}

		/// <summary>
		/// Single source of truth for the project-level color code standard.
		/// Sets the project setting, applies to canvas rendering, and syncs both combo boxes.
		/// </summary>
		private void ApplyColorCodeStandard(ColorCodeStandard standard)
		{
			// Callers must have checked CurrentProject for null first, because this line
			// dereferences it directly. Every call marks the project modified, even when the
			// standard is unchanged.
			_viewModel.CurrentProject.Settings.ColorCodeStandard = standard;
			_viewModel.IsModified = true;

			if (SchematicCanvas != null)
			{
				SchematicCanvas.ColorCodeStandard = standard;
				SchematicCanvas.RefreshCanvas();
			}
			if (FormboardCanvas != null)
			{
				FormboardCanvas.ColorCodeStandard = standard;
				FormboardCanvas.RefreshCanvas();
			}

			// The index mapping assumes both combos list Vision first (0) and Toyota second (1).
			// Setting a combo's SelectedIndex raises its Changed handler. A change from the
			// formboard combo therefore re-enters once through SchColorCodeStandard_Changed, and
			// that second pass finds both indexes already matching, so the cycle stops.
			int idx = standard == ColorCodeStandard.Toyota ? 1 : 0;
			if (SchColorCodeStandardCombo != null && SchColorCodeStandardCombo.SelectedIndex != idx)
				SchColorCodeStandardCombo.SelectedIndex = idx;
			if (FbColorCodeStandardCombo != null && FbColorCodeStandardCombo.SelectedIndex != idx)
				FbColorCodeStandardCombo.SelectedIndex = idx;
		}

		private void FbColorCodeStandard_Changed(object sender, SelectionChangedEventArgs e)
		{
			if (_viewModel?.CurrentProject == null) return;
			if (FbColorCodeStandardCombo?.SelectedItem is System.Windows.Controls.ComboBoxItem item && item.Tag is string tag)
			{
				var standard = tag == "Toyota" ? ColorCodeStandard.Toyota : ColorCodeStandard.Vision;
				// This comparison skips redundant work when ApplyColorCodeStandard itself sets
				// this combo's index during a sync.
				if (_viewModel.CurrentProject.Settings.ColorCodeStandard != standard)
					ApplyColorCodeStandard(standard);
			}
		}

		private void SchGridSetting_Changed(object sender, RoutedEventArgs e)
		{
			if (SchematicCanvas == null) return;
			SchematicCanvas.SetSnapToGrid(SchSnapToGridCheck?.IsChecked == true);
		}

		private void SchGridSpacing_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			// Non-numeric text, or a value outside 1 to 200, is ignored and the canvas keeps its
			// previous spacing. For example, "0.5" and "250" are both ignored, while "10" is
			// applied.
			if (double.TryParse(SchGridSpacingBox?.Text, out double val) && val >= 1 && val <= 200)
				SchematicCanvas?.SetGridSpacing(val);
		}

		private void SchDefaultStyle_Changed(object sender, SelectionChangedEventArgs e)
		{
			if (_viewModel?.SchematicViewModel == null) return;
			var sheetSelected = _viewModel.SchematicViewModel.SelectedSymbol;

			// Update description texts
			string[] pinDescriptions = new string[] { "Standard circular pin indicator", "Square pin marker", "Dash-style pin", "Cross-style pin", "Diamond-shaped pin" };
			// Each array is indexed by its combo's SelectedIndex, so the item order in each combo
			// must match the order of these texts.
			string[] blockDescriptions = new string[] { "Standard rectangular block", "Block with rounded corners", "IC-style with notch", "Pentagon body shape", "Hexagon body shape", "Chamfered corners", "Cloud/bubble shape" };
			string[] connDescriptions = new string[] { "Standard rectangular connector", "D-Subminiature style", "Circular MIL-spec style", "Military spec connector", "PCB edge card style", "Terminal block strip", "Modular connector" };
			string[] ringDescriptions = new string[] { "Standard ring terminal lug", "Half-ring terminal", "Fork/spade terminal", "Hook terminal", "Blade terminal", "Pin terminal", "Bullet terminal", "Butt splice terminal", "Stamped earth ground lug" };

			// With a null combo the lifted comparison is false, and an empty selection gives -1.
			// In both cases the description is left as it was.
			if (SchDefaultPinStyleCombo?.SelectedIndex >= 0 && SchDefaultPinStyleCombo.SelectedIndex < pinDescriptions.Length)
				SchPinStyleDesc.Text = pinDescriptions[SchDefaultPinStyleCombo.SelectedIndex];
			if (SchDefaultBlockStyleCombo?.SelectedIndex >= 0 && SchDefaultBlockStyleCombo.SelectedIndex < blockDescriptions.Length)
				SchBlockStyleDesc.Text = blockDescriptions[SchDefaultBlockStyleCombo.SelectedIndex];
			if (SchDefaultConnectorStyleCombo?.SelectedIndex >= 0 && SchDefaultConnectorStyleCombo.SelectedIndex < connDescriptions.Length)
				SchConnectorStyleDesc.Text = connDescriptions[SchDefaultConnectorStyleCombo.SelectedIndex];
			if (SchDefaultRingTermStyleCombo?.SelectedIndex >= 0 && SchDefaultRingTermStyleCombo.SelectedIndex < ringDescriptions.Length)
				SchRingTermStyleDesc.Text = ringDescriptions[SchDefaultRingTermStyleCombo.SelectedIndex];

			var sheetDataForDefaults = GetActiveSheet()?.SchematicData;
			if (sheetDataForDefaults != null)
			{
				// Only the combo that raised the event is written back, and its index is cast
				// straight to the enum. The combo's item order must therefore follow the enum's
				// numeric values.
				if (sender == SchDefaultPinStyleCombo && SchDefaultPinStyleCombo?.SelectedIndex >= 0)
					sheetDataForDefaults.DefaultPinStyle = (PinStyle)SchDefaultPinStyleCombo.SelectedIndex;
				else if (sender == SchDefaultBlockStyleCombo && SchDefaultBlockStyleCombo?.SelectedIndex >= 0)
					sheetDataForDefaults.DefaultBlockStyle = (BlockStyle)SchDefaultBlockStyleCombo.SelectedIndex;
				else if (sender == SchDefaultConnectorStyleCombo && SchDefaultConnectorStyleCombo?.SelectedIndex >= 0)
					sheetDataForDefaults.DefaultConnectorStyle = (ConnectorStyle)SchDefaultConnectorStyleCombo.SelectedIndex;
				else if (sender == SchDefaultRingTermStyleCombo && SchDefaultRingTermStyleCombo?.SelectedIndex >= 0)
					sheetDataForDefaults.DefaultRingTerminalStyle = (RingTerminalStyle)SchDefaultRingTermStyleCombo.SelectedIndex;
			}

			// The same choice is also applied to the currently selected symbol, so changing a
			// default restyles the selection at once. The canvas is redrawn only in this case.
			if (sheetSelected != null)
			{
				if (sender == SchDefaultPinStyleCombo && SchDefaultPinStyleCombo?.SelectedIndex >= 0)
					sheetSelected.PinStyle = (PinStyle)SchDefaultPinStyleCombo.SelectedIndex;
				else if (sender == SchDefaultBlockStyleCombo && SchDefaultBlockStyleCombo?.SelectedIndex >= 0)
					sheetSelected.BlockStyle = (BlockStyle)SchDefaultBlockStyleCombo.SelectedIndex;
				else if (sender == SchDefaultConnectorStyleCombo && SchDefaultConnectorStyleCombo?.SelectedIndex >= 0)
					sheetSelected.ConnectorStyle = (ConnectorStyle)SchDefaultConnectorStyleCombo.SelectedIndex;
				else if (sender == SchDefaultRingTermStyleCombo && SchDefaultRingTermStyleCombo?.SelectedIndex >= 0)
					sheetSelected.RingTerminalStyle = (RingTerminalStyle)SchDefaultRingTermStyleCombo.SelectedIndex;

				SchematicCanvas?.RefreshCanvas();
			}
		}

		private void SchDefaultShowMfr_Changed(object sender, RoutedEventArgs e)
		{
			var sheetData = GetActiveSheet()?.SchematicData;
			if (sheetData == null) return;
			// The stored default changes, but existing symbols are not restyled until
			// SchApplyDefaultStyles_Click runs.
			sheetData.DefaultShowManufacturer = SchDefaultShowMfrCheck.IsChecked == true;
			_viewModel.IsModified = true;
		}

		/// <summary>
		/// All four style combos and the manufacturer checkbox are read first, so the stored
		/// defaults match the panel even if a combo never raised its Changed event. Only then are
		/// the defaults pushed to the symbols.
		/// </summary>
		private void SchApplyDefaultStyles_Click(object sender, RoutedEventArgs e)
		{
			var vm = _viewModel?.SchematicViewModel;
			var sheetData = GetActiveSheet()?.SchematicData;
			if (vm == null || sheetData == null) return;

			// Read current default style dropdowns into SchematicData
			if (SchDefaultPinStyleCombo?.SelectedIndex >= 0)
				sheetData.DefaultPinStyle = (PinStyle)SchDefaultPinStyleCombo.SelectedIndex;
			if (SchDefaultBlockStyleCombo?.SelectedIndex >= 0)
				sheetData.DefaultBlockStyle = (BlockStyle)SchDefaultBlockStyleCombo.SelectedIndex;
			if (SchDefaultConnectorStyleCombo?.SelectedIndex >= 0)
				sheetData.DefaultConnectorStyle = (ConnectorStyle)SchDefaultConnectorStyleCombo.SelectedIndex;
			if (SchDefaultRingTermStyleCombo?.SelectedIndex >= 0)
				sheetData.DefaultRingTerminalStyle = (RingTerminalStyle)SchDefaultRingTermStyleCombo.SelectedIndex;
			sheetData.DefaultShowManufacturer = SchDefaultShowMfrCheck?.IsChecked == true;

			// The undo snapshot must be taken before ApplyToAll, so that a single undo restores
			// every restyled symbol. The returned count only picks the singular or plural status
			// text.
			vm.SaveUndoState();
			int count = SchematicDefaultStyles.ApplyToAll(sheetData, vm.Symbols);
			_viewModel.IsModified = true;
			SchematicCanvas?.RefreshCanvas();
			_viewModel.StatusMessage = count == 1
				? "Applied the default styles to 1 symbol"
				: $"Applied the default styles to {count} symbols";
		}

		private void ManageWireAttributeLibrary_Click(object sender, RoutedEventArgs e)
		{
			var dialog = new WireAttributeLibraryDialog { Owner = this };
			dialog.ShowDialog();
		}

		private void SwitchToSidebarTab(int index)
		{
			switch (index)
			{
				case 0: TabSheets.IsChecked = true; _sidebarMainTab = "Sheets"; ShowSidebarPanel("Sheets"); break;
				// Indexes 1 and 2 both open the Elements panel. Any index outside 0 to 3 does
				// nothing.
				case 1:
				case 2: // Elements
					TabElements.IsChecked = true; _sidebarMainTab = "Elements"; ShowSidebarPanel("Elements"); break;
				case 3: TabSettings.IsChecked = true; _sidebarMainTab = "Settings"; ShowSidebarPanel("Settings"); break;
			}
		}

		private void UpdateSettingsStats()
		{
			if (_viewModel?.FormboardViewModel == null) return;
			var fb = _viewModel.FormboardViewModel;

			// Update stats
			StatsConnectorCount.Text = fb.Nodes.Count.ToString();
			StatsWireCount.Text = fb.Wires.Count.ToString();
			StatsSpliceCount.Text = fb.Splices.Count.ToString();

			double totalLengthPx = 0;
			// Each wire is measured as the straight-line distance between its start and end node
			// positions. Wires missing either node add nothing to the total.
			foreach (var w in fb.Wires)
			{
				if (w.StartNode != null && w.EndNode != null)
				{
					double dx = w.EndNode.Position.X - w.StartNode.Position.X;
					double dy = w.EndNode.Position.Y - w.StartNode.Position.Y;
					totalLengthPx += Math.Sqrt(dx * dx + dy * dy);
				}
			}
			// Convert to inches (72 px per inch) and mm
			if (fb.LengthUnit == LengthUnit.Inches)
			{
				// The conversion uses 72 px per inch. For example, 144 px shows as 2.00", or as
				// 144 × 25.4 / 72 = 50.8 mm. Any unit other than Inches is shown in millimetres.
				double totalInches = totalLengthPx / 72.0;
				StatsTotalLength.Text = $"{totalInches:F2}\"";
			}
			else
			{
				double totalMm = totalLengthPx * 25.4 / 72.0;
				StatsTotalLength.Text = $"{totalMm:F1} mm";
			}

			// Update current sheet size display
			var data = fb.Data;
			string sizeName = PrintSizeHelper.GetDisplayName(data.PrintSize);
			string orient = data.Orientation == SheetOrientation.Landscape ? "Landscape" : "Portrait";
			CurrentSheetSizeText.Text = $"{sizeName} ({orient})";

			// Sync toggle states without triggering events
			_syncingFormboardVisibility = true;
			// The flag makes VisibilityOption_Changed and OverlayOption_Changed return early while
			// checkboxes are set from the data. Without it, each assignment would resend the full
			// option set to the canvas part-way through the sync. The finally block clears the
			// flag even if an assignment throws.
			try
			{
				if (ShowWiresCheck != null) ShowWiresCheck.IsChecked = data.ShowWires;
				if (ShowCoveringsCheck != null) ShowCoveringsCheck.IsChecked = data.ShowCoverings;
				if (ShowDimensionsCheck != null) ShowDimensionsCheck.IsChecked = data.ShowDimensions;
				if (ShowWireLabelsCheck != null) ShowWireLabelsCheck.IsChecked = data.DefaultShowWireLabels;
				if (ShowTitleBlockCheck != null) ShowTitleBlockCheck.IsChecked = data.ShowTitleBlock;
				if (ShowDiameterLabelsCheck != null) ShowDiameterLabelsCheck.IsChecked = data.ShowDiameterLabels;
				if (ShowWireCountLabelsCheck != null) ShowWireCountLabelsCheck.IsChecked = data.ShowWireCountLabels;
				// The waypoint toggle is read from the canvas rather than from the sheet data.
				if (ShowWaypointsCheck != null) ShowWaypointsCheck.IsChecked = FormboardCanvas?.ShowWaypoints ?? false;
				if (ShowRulersCheck != null) ShowRulersCheck.IsChecked = data.ShowRulers;
				if (ShowAltGridCheck != null) ShowAltGridCheck.IsChecked = data.ShowAltGrid;
				if (ShowDrawingZonesCheck != null) ShowDrawingZonesCheck.IsChecked = data.ShowDrawingZones;
			}
			finally
			{
				_syncingFormboardVisibility = false;
			}

			// Sync formboard color code standard dropdown
			if (FbColorCodeStandardCombo != null && _viewModel?.CurrentProject != null)
				FbColorCodeStandardCombo.SelectedIndex = _viewModel.CurrentProject.Settings.ColorCodeStandard == ColorCodeStandard.Toyota ? 1 : 0;

			// Sync default connector size dropdown
			if (DefaultConnectorSizeCombo != null)
			{
				_syncingDefaultConnectorSize = true;
				try
				{
					// Selects the item whose percent text is within 0.01 of the stored scale; for
					// example, "75%" parses to 0.75 and matches a scale of 0.75. If no item
					// matches, SelectedItem becomes null and the selection is cleared.
					DefaultConnectorSizeCombo.SelectedItem = DefaultConnectorSizeCombo.Items
						.OfType<ComboBoxItem>()
						.FirstOrDefault(item => TryParsePercent(item.Content?.ToString(), out var scale)
							&& Math.Abs(scale - data.DefaultConnectorScale) < 0.01);
				}
				finally
				{
					_syncingDefaultConnectorSize = false;
				}
			}
		}

		private static bool TryParsePercent(string? text, out double scale)
		{
			scale = 0;
			if (string.IsNullOrEmpty(text)) return false;
			// TrimEnd drops every trailing '%' before parsing, so "150%" gives 1.5. Text such as
			// "abc" returns false and leaves scale at 0.
			if (!double.TryParse(text.TrimEnd('%'), out var pct)) return false;
			scale = pct / 100.0;
			return true;
		}

		private void DefaultConnectorSize_Changed(object sender, SelectionChangedEventArgs e)
		{
			if (_syncingDefaultConnectorSize) return;
			var fb = _viewModel?.FormboardViewModel;
			if (fb == null) return;

			if (DefaultConnectorSizeCombo.SelectedItem is not ComboBoxItem item
				|| !TryParsePercent(item.Content?.ToString(), out var pct)) return;

			// The scale is stored on both the view model and the sheet data. Existing connectors
			// keep their size until ApplyDefaultConnectorSize_Click resizes them.
			fb.DefaultConnectorScale = pct;
			fb.Data.DefaultConnectorScale = pct;
			_viewModel!.IsModified = true;
			_viewModel.StatusMessage = $"Default connector size set to {pct * 100:0}%";
		}

		private void ApplyDefaultConnectorSize_Click(object sender, RoutedEventArgs e)
		{
			var fb = _viewModel?.FormboardViewModel;
			// An empty formboard returns before the confirmation prompt is shown.
			if (fb == null || fb.Nodes.Count == 0) return;

			double pct = fb.Data.DefaultConnectorScale;
			var result = ThemedMessageBox.Show(
				$"Resize all {fb.Nodes.Count} connectors on this formboard to {pct * 100:0}%?",
				"Apply Default Connector Size", MessageBoxButton.YesNo, this);
			if (result != MessageBoxResult.Yes) return;

			// Every node gets the same ImageScale, replacing any size set on it individually.
			foreach (var node in fb.Nodes)
				node.ImageScale = pct;
			_viewModel!.IsModified = true;
			FormboardCanvas?.RefreshCanvas();
			_viewModel.StatusMessage = $"Resized {fb.Nodes.Count} connectors to {pct * 100:0}%";
		}

		private void VisibilityOption_Changed(object sender, RoutedEventArgs e)
		{
			if (_syncingFormboardVisibility) return;
			if (FormboardCanvas == null) return;
			// All seven checkboxes are read on every change, so toggling one option resends the
			// full set. Wire visibility is set by a separate call.
			FormboardCanvas.SetVisibilityOptions(
				ShowGridCheck?.IsChecked == true,
				ShowDimensionsCheck?.IsChecked == true,
				ShowWireLabelsCheck?.IsChecked == true,
				ShowTitleBlockCheck?.IsChecked == true,
				ShowDiameterLabelsCheck?.IsChecked == true,
				ShowWireCountLabelsCheck?.IsChecked == true,
				ShowCoveringsCheck?.IsChecked == true);
			FormboardCanvas.SetWiresVisible(ShowWiresCheck?.IsChecked == true);
		}

		private void OverlayOption_Changed(object sender, RoutedEventArgs e)
		{
			if (_syncingFormboardVisibility) return;
			if (FormboardCanvas == null) return;
			FormboardCanvas.SetOverlayOptions(
				ShowWaypointsCheck?.IsChecked == true,
				ShowRulersCheck?.IsChecked == true,
				ShowAltGridCheck?.IsChecked == true,
				ShowDrawingZonesCheck?.IsChecked == true);
		}

		private void GridSetting_Changed(object sender, RoutedEventArgs e)
		{
			if (FormboardCanvas == null) return;
			FormboardCanvas.SetSnapToGrid(SnapToGridCheck?.IsChecked == true);
		}

		private void GridSpacing_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			// This follows the same 1 to 200 rule as the schematic spacing box; anything else
			// leaves the current spacing in place.
			if (double.TryParse(GridSpacingBox?.Text, out double val) && val >= 1 && val <= 200)
				FormboardCanvas?.SetGridSpacing(val);
		}

		private void FormboardProperties_Click(object sender, RoutedEventArgs e)
		{
			// This only works in the formboard view, and it delegates to the settings gear
			// handler.
			if (!_isFormboardView || _viewModel.FormboardViewModel == null) return;

			SettingsGear_Click(sender, e);
		}

		private void FormboardDefaults_Click(object sender, RoutedEventArgs e)
		{
			var vm = _viewModel.FormboardViewModel;
			if (vm == null) return;

			// The font is captured before the dialog so the later comparison can tell whether
			// vm.Data.DefaultFont changed while the dialog was open.
			string oldFont = vm.Data.DefaultFont;

			// Open the Formboard Properties dialog directly
			var propDialog = new FormboardPropertiesDialog(vm.Data) { Owner = this };
			if (propDialog.ShowDialog() == true && propDialog.WasApplied)
			{
				// The view model's length unit is copied from the data, so the stats and
				// dimensions pick up a unit change made in the dialog.
				vm.LengthUnit = vm.Data.LengthUnit;
				// The board table font is reapplied when the default font changed, or when the
				// user asked to apply the settings to existing elements.
				if (!string.Equals(oldFont, vm.Data.DefaultFont, StringComparison.Ordinal)
					|| propDialog.ShouldApplyToExisting)
				{
					FormboardCanvas.ApplyBoardTableFont(vm.Data.DefaultFont);
				}

				// The canvas is resized from the data, and the active sheet's Width and Height are
				// kept equal to the new canvas size.
				var (newW, newH) = GetFormboardCanvasSize(vm.Data);
				FormboardCanvas.ResizeCanvas(newW, newH);
				if (_viewModel.ActiveSheet != null)
				{
					_viewModel.ActiveSheet.Width = newW;
					_viewModel.ActiveSheet.Height = newH;
				}
				// Existing elements take the default font only when apply-to-existing was chosen.
				// The panel and canvas are refreshed afterwards in either case.
				if (propDialog.ShouldApplyToExisting)
				{
					ApplyDefaultFontToElements(vm);
				}
				vm.HasUnsavedChanges = true;
				UpdateFormboardPropertiesPanel();
				FormboardCanvas.RefreshCanvas();
			}
		}

		#endregion

	}
}
