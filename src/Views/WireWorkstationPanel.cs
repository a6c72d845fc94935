/*
 * A WPF panel that shows a formboard's wires as an editable table, either every wire or only the
 * wire ends that land on one connector, beside a configurable column of work cards and a strip of
 * summary cards. Attach connects it to a view model, an optional canvas and the selection and edit
 * callbacks. Reload then rebuilds, in order, the wire rows, the formboard-style connector table,
 * the work cards, the connector card, the count with its summary cards, and the search filter.
 * Selection runs both ways: picking a row calls the wire-selected callback, while the canvas's
 * ConnectionRowPicked event and the view model's SelectedNode change the connector and select the
 * matching row, with _suppressSelection stopping those code-made selections from echoing back. The
 * current connector and the picked wire are the shared state that the work cards read each time
 * they are rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    public partial class WireWorkstationPanel : UserControl
    {
        // Walks up from a click to the grid row it landed in; elements
        // outside the visual tree go through the logical tree instead
        private static object? RowAt(object source)
        {
            // Starts from the element that raised the mouse or menu event, for example a TextBlock
            // inside a cell.
            var dep = source as DependencyObject;
            while (dep is not null)
            {
                // Returns the bound data item, a WireRow for WireGrid or a WorkstationTableRow for
                // ConnectorGrid, and not the DataGridRow container.
                if (dep is DataGridRow row) return row.Item;
                // Reaching the grid itself means the click landed on a header or on blank space
                // below the rows, so the result is null.
                if (dep is DataGrid) break;
                // VisualTreeHelper.GetParent accepts only Visual and Visual3D; content elements
                // such as a Run inside a TextBlock need their logical parent instead.
                dep = dep is Visual || dep is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(dep)
                    : LogicalTreeHelper.GetParent(dep);
            }
            // Also reached when the source is null or the walk runs off the top of the tree
            // without meeting a row.
            return null;
        }

        // The connector at the wire end that is NOT the one this
        // sub-table is about (all-wires mode: the wire's End connector;
        // inside a connector table: the wire's other end)
        private FormboardNode? FarConnector(FormboardWire wire)
        {
            // Without an attached view model there are no live nodes to return.
            if (_viewModel is null) return null;
            // The sub-table's connector counts as the wire's start only when the start is that
            // node and not a splice; in all-wires mode the start is always taken as the near side.
            // Example: wire W1 runs J1 to P2; shown from P2, startSide is false and the far end is
            // J1.
            bool startSide = _connector is null ||
                             (wire.StartSplice == null && wire.StartNode?.Id == _connector.Id);
            // A far end that is a splice gives null, since there is no connector to open there.
            var far = startSide
                ? (wire.EndSplice is null ? wire.EndNode : null)
                : (wire.StartSplice is null ? wire.StartNode : null);
            // Looks the node up again by Id in the view model's Nodes so the returned instance is
            // the one the view model holds; a node not in that list gives null. A wire whose both
            // ends are on the shown connector returns that same connector, which both callers
            // filter out.
            return far is null
                ? null
                : _viewModel.Nodes.FirstOrDefault(n => n.Id == far.Id);
        }

        /// <summary>
        /// Maps either kind of grid row to its wire, so the menu and double-click handlers work on
        /// both grids; any other item, including null, gives null.
        /// </summary>
        private static FormboardWire? WireOf(object? item) => item switch
        {
            WireRow row => row.Wire,
            FormboardCanvas.WorkstationTableRow trow => trow.Wire,
            _ => null
        };

        /// <summary>
        /// Uses the pin configuration's count when it has entries and falls back to PositionCount
        /// when it is null or empty; a null configuration makes the lifted comparison false.
        /// Example: 12 configured pins give 12, none gives PositionCount.
        /// </summary>
        internal static int PinCount(Connector c)
            => c.PinConfiguration?.Count > 0 ? c.PinConfiguration.Count : c.PositionCount;

        /// <summary>
        /// Order and visibility of the work cards in the right-hand column; its Visible list drives
        /// BuildWorkCards and it is saved after every change made from the card menus.
        /// </summary>
        private readonly SecondScreenCardLayout _panelLayout = SecondScreenCards.LoadWorkstationPanels();
        /// <summary>
        /// Builds the inspector-style cards (review, find, notes, actions, status) from the context
        /// that CardContext supplies.
        /// </summary>
        private readonly InspectorCardsView _sidebarCards = new();
        /// <summary>
        /// Cards built once and reused across BuildWorkCards calls, keyed by card id; only a
        /// rebuild with rebuildKept set empties it.
        /// </summary>
        private readonly Dictionary<string, FrameworkElement> _keptCards = new();
        // This connector's table, rows and columns as on the formboard
        // sheet, with the same two-way link to the canvas
        private readonly ObservableCollection<FormboardCanvas.WorkstationTableRow> _tableRows = new();
        /// <summary>
        /// Items of WireGrid, one WireRow per wire or per wire end; refilled by Reload and read by
        /// the summary cards, the connector card and the count.
        /// </summary>
        private readonly ObservableCollection<WireRow> _rows = new();
        /// <summary>
        /// Order and visibility of the summary cards above the table, separate from the work-card
        /// layout.
        /// </summary>
        private readonly SecondScreenCardLayout _cardLayout = SecondScreenCards.LoadWorkstation();
        /// <summary>
        /// Null until Attach; most members return early or show a note while it is null.
        /// </summary>
        private FormboardViewModel? _viewModel;
        /// <summary>
        /// Called with a wire and, when known, the connector it should be shown at; a null
        /// connector comes from the splice links.
        /// </summary>
        private Action<FormboardWire, FormboardNode>? _onWireSelected;
        /// <summary>
        /// Passed to every WireRow so a cell edit can tell the owner the data changed.
        /// </summary>
        private Action? _onEdited;
        /// <summary>
        /// Optional; the formboard-style table, the row menus and the properties and editor buttons
        /// all need it.
        /// </summary>
        private FormboardCanvas? _canvas;
        /// <summary>
        /// Set while rows or selections are changed in code so the grids' SelectionChanged handlers
        /// do not send that selection back to the canvas.
        /// </summary>
        private bool _suppressSelection;
        /// <summary>
        /// The connector whose table is shown; null means all-wires mode.
        /// </summary>
        private FormboardNode? _connector;
        private const string AllWiresHint = "Click a row to highlight the wire on the canvas monitor. Edit cells directly — changes apply live.";
        /// <summary>
        /// Factory for the sidebar cards' context, called each time a sidebar card is built; while
        /// unset those cards are left out or replaced by a note.
        /// </summary>
        public Func<InspectorCardContext> CardContext { get; set; }
        /// <summary>
        /// Called with a library part by the Library card's place button and by double-clicking its
        /// list.
        /// </summary>
        public Action<Connector> PlaceConnector { get; set; }

        /// <summary>
        /// The wire the Other End card describes; Reload clears it once the wire no longer has a
        /// row.
        /// </summary>
        private FormboardWire _pickedWire;
        private void ChooseWorkCards(UIElement anchor)
        {
            // The callback rebuilds with rebuildKept set, so kept cards are made again rather than
            // reused.
            SecondScreenCardChooser.Show(anchor, _panelLayout, "Work Cards",
                false, () => BuildWorkCards(true));
        }

        private void SetPickedWire(FormboardWire wire)
        {
            // Re-picking the same wire skips the rebuild; null is accepted and clears the Other
            // End card back to its hint.
            if (wire == _pickedWire) return;
            _pickedWire = wire;
            // The work cards are rebuilt because the Other End card's content depends on the
            // picked wire.
            BuildWorkCards(false);
        }

        /// <summary>
        /// Library part selected in the Library card's list; a field rather than a local so it
        /// survives the card being rebuilt and is read by the preview and the double-click handler.
        /// </summary>
        private Connector _libraryPick;

        private void BuildWorkCards(bool rebuildKept = false)
        {
            // Dropping the cache forces kept cards, with their typed search text and other state,
            // to be built anew.
            if (rebuildKept) _keptCards.Clear();
            // Clearing the host detaches every card, kept ones included, before they are added
            // back in layout order.
            WorkCardsHost.Children.Clear();
            // Cards appear in the layout's Visible order; an id with no matching case is skipped.
            foreach (var id in _panelLayout.Visible)
            {
                // Other End and Connector are rebuilt on every call because they show the current
                // wire and connector; Library, Find Wire and Notes are kept so their state
                // survives; the remaining sidebar cards are built fresh.
                FrameworkElement? card = id switch
                {
                    "otherEnd"  => Frame(id, OtherEndBody()),
                    "connector" => Frame(id, ConnectorBody()),
                    "library"   => Kept(id, () => Frame(id, LibraryBody())),
                    "review"    => SidebarCard("review"),
                    "findWire"  => Kept(id, () => SidebarCard("find")),
                    "notes"     => Kept(id, () => SidebarCard("notes")),
                    "actions"   => SidebarCard("actions"),
                    "status"    => SidebarCard("status"),
                    _           => null
                };
                // A sidebar card built while CardContext is unset comes back null and is left out.
                if (card is null) continue;
                // The menu is set on every build, kept cards included, so its Move Up and Move
                // Down states match the current order.
                card.ContextMenu = WorkCardMenu(id);
                WorkCardsHost.Children.Add(card);
            }
            // No cards for this monitor -> give the table the whole
            // control back instead of an empty strip
            UpdateWorkCardsVisibility();
        }

        private void UpdateWorkCardsVisibility()
        {
            // The column shows only when it has cards and the control is at least 980 wide, or not
            // yet measured, which reads 0. Example: a panel 900 wide collapses it and gives the
            // table the space; SizeChanged calls this again.
            WorkCardsScroll.Visibility =
                WorkCardsHost.Children.Count > 0 &&
                (ActualWidth == 0 || ActualWidth >= 980)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        // Cards that hold their own state are built once and kept;
        // the others rebuild per selection
        private FrameworkElement Kept(string id, Func<FrameworkElement> build)
        {
            // The first request for an id builds and caches the card; later requests return the
            // same element.
            if (!_keptCards.TryGetValue(id, out var card))
            {
                // A null build, such as a sidebar card without CardContext, is cached as a note
                // card and stays so until a rebuild with rebuildKept set.
                card = build() ?? Frame(id, Note("Not available here."));
                _keptCards[id] = card;
            }
            (card.Parent as Panel)?.Children.Remove(card);
            return card;
        }

        private FrameworkElement SidebarCard(string inspectorId)
        {
            // CardContext is called afresh for each card so the card sees the current selection.
            return CardContext == null
                ? null
                : _sidebarCards.BuildCard(inspectorId, CardContext());
        }

        private ContextMenu WorkCardMenu(string id)
        {
            // Rebuilt for each card on every BuildWorkCards, so the enabled states come from the
            // layout as it is now.
            var menu = new ContextMenu();
            // The Move call with false gives the entry's enabled state; clicking repeats the call
            // with true.
            AddEntry("Move Up", _panelLayout.Move(id, -1, false),
                () => _panelLayout.Move(id, -1, true));
            AddEntry("Move Down", _panelLayout.Move(id, 1, false),
                () => _panelLayout.Move(id, 1, true));
            menu.Items.Add(new Separator());
            // Hide is always enabled; the card comes back through Choose Cards.
            AddEntry($"Hide {_panelLayout.Title(id)}", true,
                () => _panelLayout.SetVisible(id, false));
            var choose = new MenuItem { Header = "Choose Cards..." };
            // The chooser is anchored on the card column rather than on the clicked card.
            choose.Click += (_, _) => ChooseWorkCards(WorkCardsHost);
            menu.Items.Add(choose);

            void AddEntry(string header, bool enabled, Action run)
            {
                var item = new MenuItem { Header = header, IsEnabled = enabled };
                // Every entry saves the layout and rebuilds the column, so the change shows at
                // once and persists.
                item.Click += (_, _) => { run(); SecondScreenCards.Save(_panelLayout); BuildWorkCards(); };
                menu.Items.Add(item);
            }
            return menu;
        }

        /// <summary>
        /// Wraps a card body under the layout's title for that id in upper case, in the shared card
        /// frame.
        /// </summary>
        private Border Frame(string id, FrameworkElement body)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = _panelLayout.Title(id).ToUpperInvariant(),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = Res("TextSecondary"),
                Margin = new Thickness(0, 0, 0, 8)
            });
            panel.Children.Add(body);
            return new Border
            {
                Background = Res("SurfaceSecondary"),
                BorderBrush = Res("SeparatorBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 12, 14, 14),
                Margin = new Thickness(0, 0, 0, 12),
                Child = panel
            };
        }

        /// <summary>
        /// Wrapped secondary-colour text used for hints and empty states.
        /// </summary>
        private static TextBlock Note(string text) => new()
        {
            Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = Res("TextSecondary")
        };

        /// <summary>
        /// brush names a resource key resolved through Res, so a missing key falls back to gray.
        /// </summary>
        private static TextBlock Line(string text, double size = 12, bool bold = false,
                                      string brush = "TextPrimary") => new()
        {
            Text = text, FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, Foreground = Res(brush)
        };

        /// <summary>
        /// tip may be null, which leaves the button without a tooltip.
        /// </summary>
        private static Button CardButton(string text, Action run, string tip = null)
        {
            var button = new Button
            {
                Content = text, Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 6), ToolTip = tip
            };
            button.Click += (_, _) => run();
            return button;
        }

        /// <summary>
        /// A fixed-height white box, regardless of theme, holding the image scaled to fit, or
        /// placeholder text when source is null.
        /// </summary>
        private static Border Picture(System.Windows.Media.ImageSource source, double height)
        {
            var box = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = Res("SeparatorBrush"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Height = height, Margin = new Thickness(0, 0, 0, 8)
            };
            box.Child = source is null
                ? new TextBlock
                {
                    Text = "No image on file", FontSize = 11,
                    Foreground = System.Windows.Media.Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
                : new Image { Source = source, Stretch = Stretch.Uniform, Margin = new Thickness(6) };
            return box;
        }

        /// <summary>
        /// Tries the node's own override image, then the connector's image for the node's selected
        /// view, then its Front view; Decode turns no data or unreadable data into null, which
        /// Picture shows as "No image on file".
        /// </summary>
        private static System.Windows.Media.ImageSource NodePicture(FormboardNode node)
        {
            return Decode(node.ImageOverrideData
                ?? node.Connector?.GetViewImageData(node.SelectedViewType)
                ?? node.Connector?.GetViewImageData(ConnectorViewType.Front));
        }

        /// <summary>
        /// Checks, in order, a splice, a loose end, then the node with its pin. Example: node J1
        /// with pin 3 gives "J1-3", J1 with no pin number gives "J1", and no node gives "?".
        /// </summary>
        private static string EndLabel(FormboardWire wire, bool start)
        {
            if (start && wire.StartSplice != null) return wire.StartSplice.Designator;
            if (!start && wire.EndSplice != null) return wire.EndSplice.Designator;
            if (start && wire.StartLooseEnd != null) return wire.StartLooseEnd.Designator;
            if (!start && wire.EndLooseEnd != null) return wire.EndLooseEnd.Designator;
            var node = start ? wire.StartNode : wire.EndNode;
            var pin = start ? wire.StartPin?.Number : wire.EndPin?.Number;
            return node == null ? "?" : $"{node.Designator}{(string.IsNullOrEmpty(pin) ? "" : $"-{pin}")}";
        }

        private static string WireFacts(FormboardWire wire)
        {
            // Joins the non-blank function, gauge and colour with three spaces. Example: "GND",
            // "20" and a blank colour give "GND   20"; all blank gives an empty string, which
            // callers test for.
            return string.Join("   ", new[] { wire.WireFunction, wire.Gauge, wire.Color }
                .Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        // People ask what a picked wire connects to. This answers it
        // the way they think: this end, the end it goes to, and
        // whatever else shares that end (splice branchings), with
        // pictures and a link to switch
        private FrameworkElement OtherEndBody()
        {
            // The picked wire must still be in the view model's Wires; a wire deleted since it was
            // picked falls back to the hint.
            if (_viewModel is null || _pickedWire is null || !_viewModel.Wires.Contains(_pickedWire))
                return Note("Select a wire row to see where it goes: the connector or splice at its other end, and what else is there.");
            var wire = _pickedWire;
            // Same rule as FarConnector: the shown connector is the near end when it is the wire's
            // start node, or always in all-wires mode.
            bool connectorSideIsStart = _connector is null ||
                                        (wire.StartSplice == null && wire.StartNode?.Id == _connector.Id);
            bool startSide = connectorSideIsStart;
            var panel = new StackPanel();
            // Heading from the near end to the far end. Example: "W5:  J1-3  →  P2-7".
            panel.Children.Add(Line(
                $"{wire.WireId}:  {EndLabel(wire, connectorSideIsStart)}  →  {EndLabel(wire, !connectorSideIsStart)}",
                13, bold: true));
            var facts = WireFacts(wire);
            if (facts.Length > 0)
                panel.Children.Add(Line(facts, 11, brush: "TextSecondary"));

            // The far end is described as a splice, a loose end or a connector, checked in that
            // order; a node is only looked at when neither of the others is set.
            var splice = startSide ? wire.EndSplice : wire.StartSplice;
            var loose = startSide ? wire.EndLooseEnd : wire.StartLooseEnd;
            var farNode = splice != null || loose != null ? null
                : (startSide ? wire.EndNode : wire.StartNode);
            // The far node is looked up by Id so the card shows the view model's own instance; a
            // node missing there ends in the "not connected" line.
            var live = farNode is null ? null : _viewModel.Nodes.FirstOrDefault(n => n.Id == farNode.Id);

            if (splice != null)
            {
                panel.Children.Add(new Border { Height = 8 });
                panel.Children.Add(Line("Splice " + splice.Designator, 13, bold: true));
                // Other wires with either end on the same splice, compared by splice Id; the
                // picked wire itself is excluded.
                var onSplice = _viewModel.Wires
                    .Where(w => w != wire && (w.StartSplice?.Id == splice.Id || w.EndSplice?.Id == splice.Id))
                    .ToList();
                panel.Children.Add(Line(
                    onSplice.Count == 0
                        ? "No other wire is on this splice."
                        : "The circuit carries on through:", 11, brush: "TextSecondary"));
                // At most 12 wires are listed.
                foreach (var other in onSplice.Take(12))
                {
                    // For each other wire the label shows the end away from the splice: a splice
                    // at its start means its End is labelled.
                    bool otherAtSplice = other.StartSplice?.Id == splice.Id;
                    panel.Children.Add(RowLink(
                        $"{other.WireId}  →  {EndLabel(other, !otherAtSplice)}",
                        WireFacts(other),
                        () => _onWireSelected?.Invoke(other, null),
                        "Highlight this wire on the canvas"));
                }
            }
            else if (loose != null)
            {
                panel.Children.Add(new Border { Height = 8 });
                panel.Children.Add(Line("Loose end " + loose.Designator, 13, bold: true));
                // The loose end's function line is added only when it is not blank.
                if (!string.IsNullOrWhiteSpace(loose.Function))
                    panel.Children.Add(Line(loose.Function, 11, brush: "TextSecondary"));
            }
            else if (live is not null)
            {
                panel.Children.Add(new Border { Height = 8 });
                panel.Children.Add(Picture(NodePicture(live), 130));
                panel.Children.Add(Line(string.IsNullOrWhiteSpace(live.Function)
                    ? live.Designator : $"{live.Designator}  —  {live.Function}", 14, bold: true));
                // Manufacturer and effective part number, blank parts dropped; the line is added
                // only when something remains.
                var part = string.Join("   ", new[] { live.Connector?.Manufacturer, live.EffectivePartNumber }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
                if (part.Length > 0)
                    panel.Children.Add(Line(part, 11, brush: "TextSecondary"));
                panel.Children.Add(new Border { Height = 6 });
                // What else lands on that connector, and where. Links
                // highlight that row on the canvas.
                var onConnector = ConnectorWires(live, _viewModel.Wires).ToList();
                // At most 40 rows are listed; otherAtFar is ConnectorWires' atEnd flag for that
                // connector.
                foreach (var (other, otherAtFar, pinTag) in onConnector.Take(40))
                {
                    // The pin tag is padded to four characters so the monospace titles line up;
                    // EndLabel gets otherAtFar directly, so it names the other wire's opposite
                    // end. Example: a wire ending on the far connector has its start labelled.
                    var link = RowLink(
                        $"{pinTag,-4} {other.WireId}  →  {EndLabel(other, otherAtFar)}",
                        WireFacts(other),
                        () => _onWireSelected?.Invoke(other, live),
                        "Highlight this row on the canvas");
                    // The picked wire's own row is tinted so it stands out among its neighbours.
                    if (other == wire) link.Background = Res("AccentLightBrush");
                    panel.Children.Add(link);
                }
                var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                // Switches this panel to the far connector's table; the Show on Canvas button
                // beside it passes the callback the picked wire and the far connector.
                buttons.Children.Add(CardButton($"Show {live.Designator} Here",
                    () => ShowConnector(live), "Open this connector's table in the workstation"));
                buttons.Children.Add(CardButton("Show on Canvas",
                    () => _onWireSelected?.Invoke(wire, live), "Centre the canvas on this end of the wire"));
                panel.Children.Add(buttons);
            }
            else
                panel.Children.Add(Line("This end is not connected.", 11, brush: "TextSecondary"));
            return panel;
        }

        // A clickable row: the title in monospace, the details beneath
        private static Border RowLink(string title, string detail,
                                      Action run, string tip)
        {
            // Title above, optional detail below, inside one clickable border.
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = title, FontSize = 12,
                FontFamily = new FontFamily("Ubuntu Mono, Consolas"),
                Foreground = Res("TextPrimary")
            });
            // An empty detail adds no second line.
            if (detail.Length > 0)
                stack.Children.Add(new TextBlock
                {
                    Text = detail, FontSize = 10, Foreground = Res("TextSecondary")
                });
            // A transparent rather than unset background keeps the whole border hit-testable, not
            // only the text.
            var box = new Border
            {
                Child = stack, Padding = new Thickness(6, 3, 6, 3),
                CornerRadius = new CornerRadius(4), Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tip, Background = System.Windows.Media.Brushes.Transparent
            };
            // The click is marked handled so it does not bubble further once the link's action has
            // run.
            box.MouseLeftButtonUp += (_, e) => { run(); e.Handled = true; };
            return box;
        }

        private FrameworkElement ConnectorBody()
        {
            // Reads the current connector, so the card follows ShowConnector and Reload.
            var node = _connector;
            if (node is null)
                return Note("Select a connector (in the Components list or on the canvas) to see its pictures here and open its properties or the Connector Editor.");

            var panel = new StackPanel();
            var picture = Picture(NodePicture(node), 190);
            panel.Children.Add(picture);
            // A node without a library connector gets an empty list and no thumbnails.
            var views = node.Connector?.GetAvailableImageViews().ToList() ?? new();
            // Thumbnails appear only when there is more than one view to choose from.
            if (views.Count > 1)
            {
                // One thumbnail per stored view, a click shows it large
                var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
                foreach (var view in views)
                {
                    var thumb = new StackPanel();
                    thumb.Children.Add(new Image
                    {
                        Source = node.Connector.GetImage(view),
                        Width = 46, Height = 36, Stretch = Stretch.Uniform
                    });
                    thumb.Children.Add(new TextBlock
                    {
                        Text = view.ToString(), FontSize = 9,
                        HorizontalAlignment = HorizontalAlignment.Center
                    });
                    var button = new Button
                    {
                        Content = thumb, Padding = new Thickness(4, 3, 4, 3),
                        Margin = new Thickness(0, 0, 6, 4),
                        Background = System.Windows.Media.Brushes.White,
                        ToolTip = $"Look at the {view} view"
                    };
                    // The lambda captures the large picture box and the view, so each thumbnail
                    // swaps that box's content for its own view's image.
                    button.Click += (_, _) => picture.Child = new Image
                    {
                        Source = node.Connector.GetImage(view),
                        Stretch = Stretch.Uniform,
                        Margin = new Thickness(6)
                    };
                    row.Children.Add(button);
                }
                panel.Children.Add(row);
            }
            // Designator alone, or designator and function when the function is not blank.
            panel.Children.Add(Line(string.IsNullOrWhiteSpace(node.Function)
                ? node.Designator : $"{node.Designator}  —  {node.Function}", 14, bold: true));
            var part = string.Join("   ", new[] { node.Connector?.Manufacturer, node.EffectivePartNumber }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            if (part.Length > 0)
                panel.Children.Add(Line(part, 11, brush: "TextSecondary"));
            // The description is shown only when the library part has a non-blank one.
            if (!string.IsNullOrWhiteSpace(node.Connector?.Description))
                panel.Children.Add(Line(node.Connector.Description, 11, brush: "TextSecondary"));

            var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            // Properties and Connector Editor both go through the canvas, so without one only Show
            // on Canvas is offered.
            if (_canvas is not null)
            {
                buttons.Children.Add(CardButton("Properties...", () =>
                {
                    _canvas.ShowConnectorPropertiesFor(node, Window.GetWindow(this));
                    // Reload afterwards so the rows, table and cards show whatever the dialog
                    // changed.
                    Reload();
                }, "Designator, part, labels, image and the connection table settings of this connector"));
                // The editor button needs a library part behind the node.
                if (node.Connector is not null)
                    buttons.Children.Add(CardButton("Connector Editor...", () =>
                    {
                        _canvas.EditConnectorInLibraryFor(node, Window.GetWindow(this));
                        Reload();
                    }, "Edit the library part: pins, images, pin positions"));
            }
            // Does nothing while no canvas is attached.
            buttons.Children.Add(CardButton("Show on Canvas",
                () => { if (_canvas is not null) _canvas.SelectElement(node.Id, "node"); },
                "Centre the canvas on this connector"));
            panel.Children.Add(buttons);
            return panel;
        }

        /// <summary>
        /// A library browser: a search box and a pin-count box filter the library into a list, and
        /// the selected part shows in a preview with Place and Connector Editor buttons.
        /// </summary>
        private FrameworkElement LibraryBody()
        {
            var panel = new StackPanel();
            var search = new TextBox
            {
                Padding = new Thickness(8, 5, 8, 5), FontSize = 12,
                ToolTip = "Part number, manufacturer or description"
            };
            var pins = new TextBox
            {
                Width = 54, Padding = new Thickness(6, 5, 6, 5), FontSize = 12,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Only parts with this many pins"
            };
            var filter = new DockPanel();
            // Both right-docked children are added before the search box; the pins box ends up
            // rightmost with its label to its left, and the search box, added last, fills what
            // remains.
            pins.SetValue(DockPanel.DockProperty, Dock.Right);
            filter.Children.Add(pins);
            var pinsLabel = new TextBlock
            {
                Text = "Pins", FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0), Foreground = Res("TextSecondary")
            };
            pinsLabel.SetValue(DockPanel.DockProperty, Dock.Right);
            filter.Children.Add(pinsLabel);
            filter.Children.Add(search);
            panel.Children.Add(filter);
            // Status line under the filter whose text Filter sets on each run.
            var count = Line("", 10, brush: "TextSecondary");
            count.Margin = new Thickness(0, 6, 0, 4);
            panel.Children.Add(count);
            var list = new ListBox
            {
                Height = 190, FontSize = 12,
                BorderThickness = new Thickness(1)
            };
            // Resource references keep the list in step with theme changes, unlike the one-time
            // Res lookups.
            list.SetResourceReference(Control.BackgroundProperty, "SurfacePrimary");
            list.SetResourceReference(Control.BorderBrushProperty, "SeparatorBrush");
            list.SetResourceReference(Control.ForegroundProperty, "TextPrimary");
            panel.Children.Add(list);
            var preview = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            panel.Children.Add(preview);

            // Runs on every keystroke in either box and rebuilds the list from the whole library
            // each time.
            void Filter()
            {
                // Text that does not parse, or is empty, leaves wanted at 0, and zero or a
                // negative number turns the pin filter off. Example: "12" keeps only 12-pin parts,
                // "abc" keeps all.
                int.TryParse(pins.Text.Trim(), out var wanted);
                bool byPins = wanted > 0;
                var query = search.Text.Trim();
                var all = ConnectorLibraryService.Instance.Connectors;
                // A part must pass the pin filter and, when there is a query, match on part number
                // through PartNumberContains or on manufacturer or description ignoring case.
                var matches = all
                    .Where(c => (!byPins || PinCount(c) == wanted) &&
                                (query.Length == 0
                                    || ConnectorLibraryDuplicates.PartNumberContains(c.PartNumber, query)
                                    || (c.Manufacturer?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)
                                    || (c.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)))
                    .OrderBy(c => c.PartNumber, StringComparer.OrdinalIgnoreCase)
                    .Take(200)
                    .ToList();
                // Each item carries its connector in Tag, which the selection handler reads back.
                list.ItemsSource = matches.Select(c => (object)new ListBoxItem
                {
                    Content = $"{c.PartNumber}   ·   {PinCount(c)}p   ·   {c.Manufacturer}",
                    Tag = c, ToolTip = c.Description
                }).ToList();
                // With no filter at all the line counts the whole library with thousands
                // separators; a list cut at 200 reads "First 200 matches"; otherwise the count
                // uses "match" for exactly one and "matches" for the rest.
                count.Text = query.Length == 0 && !byPins
                    ? $"{all.Count:N0} parts in the library"
                    : matches.Count == 200 ? "First 200 matches"
                    : $"{matches.Count} match{(matches.Count == 1 ? "" : "es")}";
            }

            // Redraws the preview from _libraryPick; a null pick leaves it empty.
            void ShowPreview()
            {
                preview.Children.Clear();
                var part = _libraryPick;
                if (part is null) return;
                // The image comes from the part's default view.
                preview.Children.Add(Picture(part.GetImage(part.GetDefaultViewType()), 150));
                preview.Children.Add(Line(string.IsNullOrEmpty(part.PartNumber)
                    ? "(no part number)" : part.PartNumber, 14, bold: true));
                // Trim removes the leading or trailing spaces left when manufacturer or gender is
                // empty.
                preview.Children.Add(Line($"{part.Manufacturer}   {PinCount(part)} positions   {part.Gender}".Trim(),
                    11, brush: "TextSecondary"));
                if (!string.IsNullOrWhiteSpace(part.Description))
                    preview.Children.Add(Line(part.Description, 11, brush: "TextSecondary"));
                var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                buttons.Children.Add(CardButton("Place on Formboard", () => PlaceConnector?.Invoke(part),
                    "Arms placement: click on the canvas where the connector should go"));
                buttons.Children.Add(CardButton("Connector Editor...", () =>
                {
                    // Opened as a modal dialog owned by this panel's window.
                    var editor = new ConnectorEditorWindow(part) { Owner = Window.GetWindow(this) };
                    editor.ShowDialog();
                    if (editor.WasSaved)
                    {
                        // Filter runs before the pick is set: replacing the list's items can clear
                        // its selection, and the selection handler would then reset _libraryPick.
                        Filter();
                        // A deleted part clears the pick; a saved one becomes the editor's
                        // connector.
                        _libraryPick = editor.WasDeleted ? null : editor.Connector;
                        ShowPreview();
                    }
                }, "Edit this library part"));
                preview.Children.Add(buttons);
            }

            search.TextChanged += (_, _) => Filter();
            pins.TextChanged += (_, _) => Filter();
            list.SelectionChanged += (_, _) =>
            {
                // Anything other than a ListBoxItem with a Connector tag, including no selection,
                // clears the pick.
                _libraryPick = (list.SelectedItem as ListBoxItem)?.Tag as Connector;
                ShowPreview();
            };
            // Double-click places the current pick without going through the preview button.
            list.MouseDoubleClick += (_, _) => { if (_libraryPick is not null) PlaceConnector?.Invoke(_libraryPick); };
            // Fills the list and the preview once as the card is built.
            Filter();
            ShowPreview();
            return panel;
        }

        public WireWorkstationPanel()
        {
            // The grids are bound to the two collections once; later changes only alter their
            // contents.
            InitializeComponent();
            WireGrid.ItemsSource = _rows;
            ConnectorGrid.ItemsSource = _tableRows;
            // Unloading removes the handlers on the view model, the canvas and the static
            // SecondScreenCards.Changed event, all of which can outlive this control.
            Unloaded += (_, _) =>
            {
                if (_viewModel is not null)
                    _viewModel.PropertyChanged -= OnViewModelChanged;
                if (_canvas is not null)
                    _canvas.ConnectionRowPicked -= OnCanvasRowPicked;
                SecondScreenCards.Changed -= OnCardLayoutChanged;
            };
            // Re-evaluates whether the work-card column fits at the new width.
            SizeChanged += (_, _) => UpdateWorkCardsVisibility();
            // Loading again after an unload re-subscribes what the
            // unload took away
            Loaded += (_, _) =>
            {
                // Removing before adding keeps a single subscription when Loaded is raised more
                // than once.
                SecondScreenCards.Changed -= OnCardLayoutChanged;
                SecondScreenCards.Changed += OnCardLayoutChanged;
                // Before Attach there is no view model or canvas to subscribe to.
                if (_viewModel is null) return;
                _viewModel.PropertyChanged -= OnViewModelChanged;
                _viewModel.PropertyChanged += OnViewModelChanged;
                if (_canvas is not null)
                {
                    _canvas.ConnectionRowPicked -= OnCanvasRowPicked;
                    _canvas.ConnectionRowPicked += OnCanvasRowPicked;
                }
            };
        }

        /// <summary>
        /// Makes the table follow the editor's connector selection.
        /// </summary>
        private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only SelectedNode changes matter here.
            if (e.PropertyName != nameof(FormboardViewModel.SelectedNode)) return;
            var node = _viewModel?.SelectedNode;
            // Clearing the selection keeps the table as it is, and re-selecting the shown
            // connector does not reload it.
            if (node is not null && node != _connector) ShowConnector(node);
        }

        /// <summary>
        /// A layout saved elsewhere rebuilds both the summary strip and the work-card column.
        /// </summary>
        private void OnCardLayoutChanged()
        {
            BuildStats();
            BuildWorkCards();
        }

        /// <summary>
        /// Handles a connection row picked on the canvas: switches to its connector when needed,
        /// then selects and scrolls to the wire in whichever grid is visible.
        /// </summary>
        private void OnCanvasRowPicked(FormboardWire wire, FormboardNode connector)
        {
            // Switching runs Reload first, so the rows searched below are the new connector's.
            if (connector is not null && connector != _connector) ShowConnector(connector);
            // The code-made selection must not be sent back to the canvas through the
            // SelectionChanged handlers.
            _suppressSelection = true;
            try
            {
                if (ConnectorGrid.Visibility == Visibility.Visible)
                {
                    // Matched by wire Id; no match sets the selection to null, clearing it.
                    var crow = _tableRows.FirstOrDefault(r => r.Wire?.Id == wire.Id);
                    ConnectorGrid.SelectedItem = crow;
                    if (crow != null) ConnectorGrid.ScrollIntoView(crow);
                }
                else
                {
                    // The flat grid is searched when the formboard-style table is hidden, which
                    // includes all-wires mode and panels without a canvas.
                    var row = _rows.FirstOrDefault(r => r.Wire.Id == wire.Id);
                    WireGrid.SelectedItem = row;
                    if (row != null) WireGrid.ScrollIntoView(row);
                }
            }
            finally { _suppressSelection = false; }
            // The Other End card follows the picked wire even though the selection events were
            // suppressed.
            SetPickedWire(wire);
        }

        // The selected connector in the editor is followed here; the
        // user can switch to All wires by hand.
        public void ShowConnector(FormboardNode? node)
        {
            // null switches to all-wires mode.
            _connector = node;
            // The search is cleared so a term typed for the previous table does not hide rows of
            // the new one.
            SearchBox.Text = "";
            Reload();
        }

        private void ShowAllWires_Click(object sender, RoutedEventArgs e)
        {
            // Returns the panel to all-wires mode.
            ShowConnector(null);
        }

        // Every wire end sitting at this connector, in pin order
        // (numeric pins first, so 2 < 10), then by pin text and Wire ID.
        // The bool says whether this connector is at the wire's End.
        public static List<(FormboardWire wire, bool atEnd, string pinTag)> ConnectorWires(
            FormboardNode node, IEnumerable<FormboardWire> wires)
        {
            // A wire with both ends on this node gives two rows, one per end.
            var rows = new List<(FormboardWire wire, bool atEnd, string pinTag)>();
            foreach (var w in wires)
            {
                // An end joined through a splice is skipped even if its node matches.
                if (w.StartSplice == null && w.StartNode?.Id == node.Id)
                    rows.Add((w, false, w.StartPin?.Number ?? ""));
                if (w.EndSplice == null && w.EndNode?.Id == node.Id)
                    rows.Add((w, true, w.EndPin?.Number ?? ""));
            }
            // Numeric pins sort by value and any other tag, empty included, sorts after them.
            // Example: "10", "2", "A", "" come out as 2, 10, "", "A", the last two tied at
            // int.MaxValue and then ordered by text.
            return rows
                .OrderBy(r => int.TryParse(r.pinTag, out int pin) ? pin : int.MaxValue)
                .ThenBy(r => r.pinTag, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.wire.WireId, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Fills the header card above the table from the current connector and the rows Reload has
        /// just built.
        /// </summary>
        private void UpdateConnectorCard()
        {
            var node = _connector;
            // The card is hidden in all-wires mode, and the From column's header changes with the
            // mode.
            ConnectorCard.Visibility = node is null ? Visibility.Collapsed : Visibility.Visible;
            FromColumn.Header = node is null ? "FROM" : "CONNECTOR";
            // The hint also depends on whether a canvas is attached, because only then is the
            // formboard-style table shown.
            HintText.Text = node is null
                ? AllWiresHint
                : _canvas is null
                    ? "Connection table for this connector, in pin order. Click a row to highlight the wire on the canvas monitor. Edit cells directly — changes apply live."
                    : "This connector's connection table, as on the formboard. Click a row to highlight it on the canvas monitor, double-click to edit, right-click for more.";
            if (node is null)
            {
                // Clearing the image releases the last connector's picture while the card is
                // hidden.
                ConnectorImage.Source = null;
                return;
            }
            var connector = node.Connector;
            ConnectorTitle.Text = string.IsNullOrWhiteSpace(node.Function)
                ? node.Designator : $"{node.Designator}  —  {node.Function}";
            ConnectorPart.Text = string.Join("   ",
                new[] { connector?.Manufacturer, node.EffectivePartNumber }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
            ConnectorDescription.Text = connector?.Description ?? "";
            ConnectorDescription.Visibility = string.IsNullOrWhiteSpace(ConnectorDescription.Text)
                ? Visibility.Collapsed : Visibility.Visible;

            // A node without a library part counts 0 positions.
            int total = connector?.TotalPins ?? 0;
            // In connector mode each row's From side is this connector's end, so the distinct
            // non-empty FromPin values are the wired pins, compared ignoring case.
            var used = _rows.Select(r => r.FromPin).Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Open pins are the library's pin numbers with no wire, in library order.
            var open = (connector?.Pins ?? new List<ConnectorPin>())
                .Select(p => p.Number).Where(n => !string.IsNullOrWhiteSpace(n)
                    && !used.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
            // Example: 24 positions with four wires, two of them on pin 1, give "24 positions · 3
            // wired · 4 wires".
            var sb = $"{total} positions   ·   {used.Count} wired   ·   {_rows.Count} wire{(_rows.Count == 1 ? "" : "s")}";
            // At most 40 open pins are listed, with an ellipsis when there are more.
            if (open.Count > 0) sb += "\nOpen pins: " + string.Join(", ", open.Take(40))
                                    + (open.Count > 40 ? ", …" : "");
            ConnectorPins.Text = sb;

            // Same image order as NodePicture: override, selected view, then Front.
            ConnectorImage.Source = Decode(
                node.ImageOverrideData
                ?? connector?.GetViewImageData(node.SelectedViewType)
                ?? connector?.GetViewImageData(ConnectorViewType.Front));
            // The frame is collapsed when there is no image rather than showing an empty box.
            ConnectorImageFrame.Visibility = ConnectorImage.Source == null
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Turns stored image bytes into a frozen bitmap, or null when there are no bytes.
        /// </summary>
        private static System.Windows.Media.ImageSource Decode(byte[] data)
        {
            // Null or empty data means no image.
            if (data == null || data.Length == 0) return null;
            try
            {
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                using var stream = new MemoryStream(data);
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit, which lets the using block dispose
                // it before the bitmap is used.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                // Decoding at 450 pixels wide limits memory for large stored images.
                bmp.DecodePixelWidth = 450;
                bmp.StreamSource = stream;
                bmp.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bmp.Freeze();
                return bmp;
            }
            catch { return null; }
        }

        public void Attach(FormboardViewModel viewModel, IEnumerable<string> colorNames,
                           Action<FormboardWire, FormboardNode> onWireSelected, Action onEdited,
                           FormboardCanvas? canvas = null)
        {
            // Detach from the previous canvas first - otherwise every
            // panel ever attached stays reachable through the event
            // and gets rebuilt on every pick
            if (_canvas is not null)
                _canvas.ConnectionRowPicked -= OnCanvasRowPicked;
            // canvas may be null, which leaves the panel in flat-table mode.
            _canvas = canvas;
            if (_canvas is not null)
                _canvas.ConnectionRowPicked += OnCanvasRowPicked;
            // Same detach-then-attach for the view model, so an earlier model no longer drives
            // this panel.
            if (_viewModel is not null)
                _viewModel.PropertyChanged -= OnViewModelChanged;
            _viewModel = viewModel;
            _viewModel.PropertyChanged += OnViewModelChanged;
            // The panel starts on whatever connector the editor has selected, or all wires when
            // none is.
            _connector = viewModel.SelectedNode;
            _onWireSelected = onWireSelected;
            _onEdited = onEdited;
            // Empty entry on top, as the wire properties dialog has it
            var colors = colorNames.ToList();
            // An empty list stays empty, and a list that already starts with an empty entry gets
            // no second one.
            if (colors.Count > 0 && colors[0].Length > 0) colors.Insert(0, "");
            // Colour and stripe columns share one list.
            ColorColumn.ItemsSource = colors;
            StripeColumn.ItemsSource = colors;
            Reload();
        }

        public void Reload()
        {
            // Clearing and refilling the rows deselects the grids; the flag keeps those selection
            // events from reaching the canvas.
            _suppressSelection = true;
            _rows.Clear();
            if (_viewModel is not null)
            {
                // The factors read CalculatedLength as 1/72 inch. Example: 720 becomes 10.0",
                // 0.8', 25.4cm or 254.0mm; any unit not listed uses millimetres.
                var (factor, suffix) = _viewModel.Data.LengthUnit switch
                {
                    LengthUnit.Inches      => (1.0 / 72.0, "\""),
                    LengthUnit.Feet        => (1.0 / 864.0, "'"),
                    LengthUnit.Centimeters => (2.54 / 72.0, "cm"),
                    _                      => (25.4 / 72.0, "mm")
                };

                // A stale connector (deleted wire, switched diagram) must
                // not leave the table silently empty - fall back to all wires
                if (_connector != null && !_viewModel.Nodes.Contains(_connector))
                    _connector = null;

                if (_connector != null)
                {
                    // This connector's own table, as in the formboard
                    // sheet: every wire end that lands here
                    foreach (var (w, revView, _) in ConnectorWires(_connector, _viewModel.Wires))
                        _rows.Add(new WireRow(w, factor, suffix, () => _onEdited?.Invoke(), _viewModel, revView));
                }
                else
                {
                    // Every wire, Wire ID order — the user's mental sort
                    // (2 < 9 < 10), one TryParse over the ids
                    foreach (var wire in _viewModel.Wires
                                 .OrderBy(w => int.TryParse(w.WireId, out int id) ? id : int.MaxValue)
                                 .ThenBy(w => w.WireId, StringComparer.OrdinalIgnoreCase))
                        _rows.Add(new WireRow(wire, factor, suffix, () => _onEdited?.Invoke(), _viewModel));
                }
            }
            // Built before the flag is cleared, since it also replaces a collection a grid shows.
            BuildConnectorTable();
            _suppressSelection = false;
            // Switching connectors or deleting the wire both drop it.
            if (_pickedWire is not null && _rows.All(r => r.Wire != _pickedWire))
                _pickedWire = null; // the selected wire is gone
            // Cards, connector card, count and filter are rebuilt only after the rows, table and
            // picked wire are final, since all of them read those.
            BuildWorkCards();
            UpdateConnectorCard();
            UpdateCount();
            // Last, so the rebuilt collections are filtered by the current search text.
            ApplyFilter();
        }

        private void BuildConnectorTable()
        {
            // Columns are regenerated on every build because the canvas decides the table's layout
            // for each connector.
            _tableRows.Clear();
            ConnectorGrid.Columns.Clear();
            // The formboard-style table needs a live canvas; a panel
            // without one shows the flat wire rows again
            bool want = _connector != null && _canvas != null;
            // Exactly one of the two grids is visible at a time.
            ConnectorGrid.Visibility = want ? Visibility.Visible : Visibility.Collapsed;
            WireGrid.Visibility = want ? Visibility.Collapsed : Visibility.Visible;
            if (!want) return;
            // The canvas supplies both the column list, as header and kind pairs, and the rows.
            var (cols, rows) = _canvas!.WorkstationTable(_connector);
            for (int c = 0; c < cols.Count; c++)
            {
                var (header, kind) = cols[c];
                // Colour columns render through the WsColorCell template resource.
                if (kind == "color")
                {
                    ConnectorGrid.Columns.Add(new DataGridTemplateColumn
                    {
                        Header = header,
                        Width = 110,
                        CellTemplate = (DataTemplate)FindResource("WsColorCell")
                    });
                    continue;
                }
                ConnectorGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = header,
                    Binding = new Binding($"Cells[{c}]"),
                    MinWidth = kind == "func" ? 200 : 90,
                    ElementStyle = (Style)FindResource("WsCellText")
                });
            }
            foreach (var row in rows) _tableRows.Add(row);
        }

        private void UpdateCount()
        {
            // Example in connector mode: "J1   ·   6 of 42 wires", where 42 is every wire in the
            // view model.
            CountText.Text = _connector is null
                ? $"{_rows.Count} wires"
                : $"{_connector.Designator}   ·   {_rows.Count} of {_viewModel?.Wires.Count ?? 0} wires";
            // The summary cards are rebuilt here because they count the same rows.
            BuildStats();
        }

        // Configurable: everything derived from the wire list, the user
        // picks which cards to see and in which order
        public event Action ReviewMultiWirePinsRequested;

        private void Cards_Click(object sender, RoutedEventArgs e)
        {
            // Shows a small menu under the button offering the two card choosers.
            var anchor = (UIElement)sender;
            var flyout = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            var work = new MenuItem { Header = "Work Cards (right column)..." };
            work.Click += (_, _) => ChooseWorkCards(anchor);
            var summaries = new MenuItem { Header = "Summary Cards (numbers)..." };
            // Choosing summary cards rebuilds only the strip.
            summaries.Click += (_, _) => SecondScreenCardChooser.Show(anchor, _cardLayout,
                "Summary Cards", false, BuildStats);
            flyout.Items.Add(work);
            flyout.Items.Add(summaries);
            flyout.IsOpen = true;
        }

        /// <summary>
        /// Rebuilds the summary strip from the current rows, in the summary layout's order; with no
        /// view model or no rows it shows no cards.
        /// </summary>
        private void BuildStats()
        {
            var cards = new List<UIElement>();
            if (_viewModel is not null && _rows.Count > 0)
            {
                var (factor, suffix) = _viewModel.Data.LengthUnit switch
                {
                    LengthUnit.Inches      => (1.0 / 72.0, "\""),
                    LengthUnit.Feet        => (1.0 / 864.0, "'"),
                    LengthUnit.Centimeters => (2.54 / 72.0, "cm"),
                    _                      => (25.4 / 72.0, "mm")
                };
                // Infinity means a segment has no routed path - the
                // sum must not print nonsense then
                double total = _rows.Sum(r => r.Wire.CalculatedLength) * factor;
                // Gauges are grouped trimmed and ignoring case; the four most frequent are kept,
                // and the six most frequent colours likewise.
                var gauges = _rows.Where(r => !string.IsNullOrWhiteSpace(r.Gauge))
                    .GroupBy(r => r.Gauge.Trim(), StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).Take(4).ToList();
                var colors = _rows.Where(r => !string.IsNullOrWhiteSpace(r.Color))
                    .GroupBy(r => r.Color.Trim(), StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).Take(6).ToList();

                foreach (var id in _cardLayout.Visible)
                {
                    Border? card = null;
                    switch (id)
                    {
                        case "wires":
                            card = StatCard("WIRES", _rows.Count.ToString());
                            break;
                        case "totalLength":
                            // Any unresolved wire makes the sum infinite, which prints as
                            // "Unresolved".
                            card = StatCard("TOTAL LENGTH",
                                double.IsFinite(total) ? $"{total:F1}{suffix}" : "Unresolved");
                            break;
                        case "longestWire":
                        {
                            // The longest wire is chosen among those with a finite length; when
                            // none has one the card shows a dash.
                            var longest = _rows.Where(r => double.IsFinite(r.Wire.CalculatedLength))
                                .OrderByDescending(r => r.Wire.CalculatedLength).FirstOrDefault();
                            card = StatCard("LONGEST WIRE",
                                longest == null ? "—"
                                : $"{longest.Wire.WireId}  {longest.Wire.CalculatedLength * factor:F1}{suffix}");
                            break;
                        }
                        case "gauges":
                            card = StatCard("GAUGES",
                                gauges.Count == 0 ? "—"
                                : string.Join("   ", gauges.Select(g => $"{g.Key} ×{g.Count()}")));
                            break;
                        case "topColors":
                            card = colors.Count == 0
                                ? StatCard("TOP COLORS", "—")
                                : ColorStatCard("TOP COLORS",
                                    colors.Select(g => (g.Key, g.Count())).ToList());
                            break;
                        case "connectors":
                            // Connectors, splices and multi-wire pins count the whole diagram
                            // data, not just the rows on screen.
                            card = StatCard("CONNECTORS", _viewModel.Data.Nodes.Count.ToString());
                            break;
                        case "splices":
                            card = StatCard("SPLICES", _viewModel.Data.Splices.Count.ToString());
                            break;
                        case "multiWirePins":
                        {
                            int pins = MultiWirePinService.Find(_viewModel.Data).Count;
                            card = StatCard("MULTI-WIRE PINS", pins.ToString());
                            card.ToolTip = pins > 0 ? "Click to review these pins" : "No pin carries more than one wire";
                            // The click handler and hand cursor are added only when there is
                            // something to review.
                            if (pins > 0)
                            {
                                card.Cursor = System.Windows.Input.Cursors.Hand;
                                card.MouseLeftButtonUp += (_, _) => ReviewMultiWirePinsRequested?.Invoke();
                            }
                            break;
                        }
                        case "missingGauge":
                            card = StatCard("WITHOUT GAUGE",
                                _rows.Count(r => string.IsNullOrWhiteSpace(r.Gauge)).ToString());
                            break;
                    }
                    // Unknown ids produce no card and are skipped.
                    if (card != null)
                    {
                        card.ContextMenu = CardMenu(id, card);
                        cards.Add(card);
                    }
                }
            }
            // Replacing the ItemsSource swaps in the whole new set of cards.
            StatsBar.ItemsSource = cards;
        }

        /// <summary>
        /// Same pattern as the work-card menu, with left and right in place of up and down, saving
        /// the summary layout and rebuilding the strip after each entry.
        /// </summary>
        private ContextMenu CardMenu(string id, UIElement card)
        {
            var menu = new ContextMenu();
            AddEntry("Move Left", _cardLayout.Move(id, -1, false), () => _cardLayout.Move(id, -1, true));
            AddEntry("Move Right", _cardLayout.Move(id, 1, false), () => _cardLayout.Move(id, 1, true));
            menu.Items.Add(new Separator());
            AddEntry($"Hide {_cardLayout.Title(id)}", true, () => _cardLayout.SetVisible(id, false));
            var choose = new MenuItem { Header = "Choose Cards..." };
            // The chooser is anchored on the strip rather than on the clicked card.
            choose.Click += (_, _) => SecondScreenCardChooser.Show(StatsBar, _cardLayout, "Summary Cards", false, BuildStats);
            menu.Items.Add(choose);

            void AddEntry(string header, bool enabled, Action run)
            {
                var item = new MenuItem { Header = header, IsEnabled = enabled };
                item.Click += (_, _) => { run(); SecondScreenCards.Save(_cardLayout); BuildStats(); };
                menu.Items.Add(item);
            }
            return menu;
        }

        private Border StatCard(string label, string value)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock {
                Text = label, FontSize = 9, FontWeight = FontWeights.SemiBold,
                Foreground = Res("TextSecondary"), Margin = new Thickness(0, 0, 0, 3) });
            panel.Children.Add(new TextBlock {
                Text = value, FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = Res("TextPrimary") });
            return new Border {
                Background = Res("SurfaceSecondary"), BorderBrush = Res("SeparatorBrush"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 10, 8),
                Child = panel };
        }

        // Top Colors card - a swatch beside each colour name
        private Border ColorStatCard(string label, List<(string Name, int Count)> colors)
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock {
                Text = label, FontSize = 9, FontWeight = FontWeights.SemiBold,
                Foreground = Res("TextSecondary"), Margin = new Thickness(0, 0, 0, 5) });
            var wrap = new WrapPanel();
            foreach (var (name, count) in colors)
            {
                var chip = new StackPanel { Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 12, 0) };
                // The swatch colour comes from the canvas's mapping of wire colour names to hex;
                // the border is black at alpha 51 of 255, about 20 percent.
                chip.Children.Add(new Border {
                    Width = 12, Height = 8, CornerRadius = new CornerRadius(2),
                    Background = FormboardCanvas.GetCachedHexBrush(FormboardCanvas.GetWireColorHex(name)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(51, 0, 0, 0)),
                    BorderThickness = new Thickness(0.5), VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 5, 0) });
                chip.Children.Add(new TextBlock {
                    Text = $"{name} ×{count}", FontSize = 12,
                    Foreground = Res("TextPrimary"), VerticalAlignment = VerticalAlignment.Center });
                wrap.Children.Add(chip);
            }
            panel.Children.Add(wrap);
            return new Border {
                Background = Res("SurfaceSecondary"), BorderBrush = Res("SeparatorBrush"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 10, 8),
                Child = panel };
        }

        /// <summary>
        /// Falls back to gray when there is no application or the key is not a Brush resource.
        /// </summary>
        private static Brush Res(string key)
            => Application.Current?.TryFindResource(key) as Brush ?? System.Windows.Media.Brushes.Gray;

        // One search box filters both tables across their columns
        private void ApplyFilter()
        {
            // Filters are set on the default views, so both grids share them and the collections
            // themselves stay whole.
            var view = CollectionViewSource.GetDefaultView(_rows);
            // The term is trimmed and lower-cased once; matching lower-cases each field too.
            var term = SearchBox.Text?.Trim().ToLowerInvariant() ?? "";
            // Table rows match when any cell contains the term. Example: "gnd" keeps every row
            // with a cell reading GND.
            CollectionViewSource.GetDefaultView(_tableRows).Filter = term.Length == 0 ? null : o =>
                o is FormboardCanvas.WorkstationTableRow trow &&
                trow.Cells.Any(c => c.ToLowerInvariant().Contains(term));
            // An empty term removes both filters.
            if (term.Length == 0) { view.Filter = null; return; }
            // Wire rows match on ID, From, To, colour, gauge or function; the fields that can be
            // null are compared with == true so null fields just fail to match.
            view.Filter = o => o is WireRow row
                && (row.WireId?.ToLowerInvariant().Contains(term) == true
                    || row.From.ToLowerInvariant().Contains(term)
                    || row.To.ToLowerInvariant().Contains(term)
                    || row.Color?.ToLowerInvariant().Contains(term) == true
                    || row.Gauge?.ToLowerInvariant().Contains(term) == true
                    || row.Function?.ToLowerInvariant().Contains(term) == true);
        }

        private void SearchBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => ApplyFilter();

        private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

        /// <summary>
        /// Builds the row menu for either grid from the canvas and adds a jump to the wire's far
        /// connector.
        /// </summary>
        private void WireGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var grid = (DataGrid)sender;
            // Right-click selects the row first - otherwise the menu
            // acts on whatever was left selected
            var row = RowAt(e.OriginalSource);
            var wire = WireOf(row);
            // The row is only selected when the click was on one; a click elsewhere leaves the
            // selection and passes a null wire.
            if (row != null) grid.SelectedItem = row;
            // The canvas builds the menu and receives Reload as the callback to run after its
            // actions.
            var menu = _canvas?.CreateWorkstationMenu(wire, _connector,
                Window.GetWindow(this), () => Reload());
            // Without a canvas or a menu, marking the event handled stops an empty menu from
            // opening.
            if (menu is null) { e.Handled = true; return; }
            // "Show <other connector>" - fix a wire from its other end
            // in one step
            if (wire != null)
            {
                var far = FarConnector(wire);
                // Offered only when the far end is a connector other than the one shown.
                if (far != null && far != _connector)
                {
                    var show = new MenuItem { Header = $"Show {far.Designator} Here" };
                    show.Click += (_, _) => ShowConnector(far);
                    // Placed second in the canvas's menu.
                    menu.Items.Insert(1, show);
                }
            }
            // Assigned on the grid just before it opens, so each right-click gets a freshly built
            // menu.
            grid.ContextMenu = menu;
        }

        private void ConnectorGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-click opens whatever the cell means: colours, pin
            // chips, pin labels, notes - the canvas double-click dispatch
            if (_connector is null || _canvas is null) return;
            // Clicks outside a row do nothing.
            var row = RowAt(e.OriginalSource);
            if (row is null) return;
            _canvas.ActivateWorkstationRow(WireOf(row), _connector, Window.GetWindow(this));
            Reload(); // pickers changed the data behind the rows
        }

        /// <summary>
        /// Forwards a user selection in the formboard-style table to the canvas and the Other End
        /// card.
        /// </summary>
        private void ConnectorGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Code-made selections from Reload and OnCanvasRowPicked stop here.
            if (_suppressSelection) return;
            var wire = WireOf(ConnectorGrid.SelectedItem);
            if (wire != null) _onWireSelected?.Invoke(wire, _connector);
            // A cleared selection gives null, which returns the Other End card to its hint.
            SetPickedWire(WireOf(ConnectorGrid.SelectedItem));
        }

        // Double-clicking a read-only cell opens the far connector's
        // own workstation instead of starting a cell edit, so
        // navigating a wire never costs two steps
        private void WireGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-clicks outside a row do nothing.
            var wire = WireOf(RowAt(e.OriginalSource));
            if (wire is null) return;
            // Only the read-only identity cells navigate; the editable
            // cells (color, gauge, function) keep double-click-to-edit
            if (WireGrid.CurrentColumn is not { IsReadOnly: true }) return;
            var far = FarConnector(wire);
            // The shown connector and a splice end are not navigated to.
            if (far != null && far != _connector) ShowConnector(far);
        }

        /// <summary>
        /// Same role as the connector-grid handler, for the flat wire table.
        /// </summary>
        private void WireGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelection) return;
            if (WireGrid.SelectedItem is WireRow row)
                _onWireSelected?.Invoke(row.Wire, _connector);
            SetPickedWire((WireGrid.SelectedItem as WireRow)?.Wire);
        }

        /// <summary>
        /// Binding row for one wire; the end and length columns are fixed when the row is built,
        /// while ID, colour, stripe, gauge and function write straight through to the wire and
        /// notify the grid.
        /// </summary>
        public class WireRow : INotifyPropertyChanged
        {
            public FormboardWire Wire { get; }
            public bool Reversed { get; }
            public WireRow(FormboardWire wire, double lengthFactor, string lengthSuffix, Action edited,
                           FormboardViewModel? owner = null, bool reversed = false)
            {
                Wire = wire;
                Reversed = reversed;
                _edited = edited;
                _owner = owner;
                // A splice designator takes precedence over the node's, and a pin number over a
                // splice pin; missing values become empty strings.
                var s1 = wire.StartSplice?.Designator ?? wire.StartNode?.Designator ?? "";
                var p1 = wire.StartPin?.Number ?? wire.StartSplicePin ?? "";
                var s2 = wire.EndSplice?.Designator ?? wire.EndNode?.Designator ?? "";
                var p2 = wire.EndPin?.Number ?? wire.EndSplicePin ?? "";
                (From, FromPin, To, ToPin) = reversed ? (s2, p2, s1, p1) : (s1, p1, s2, p2);
                // Length is formatted once with the unit the caller chose; an infinite length
                // reads "Unresolved".
                Length = double.IsFinite(wire.CalculatedLength)
                    ? $"{wire.CalculatedLength * lengthFactor:F1}{lengthSuffix}"
                    : "Unresolved";
            }
            private readonly Action _edited;
            private readonly FormboardViewModel? _owner;
            public string From { get; }
            public string FromPin { get; }
            public string To { get; }
            public string ToPin { get; }
            public string Length { get; }
            public string WireId
            {
                get => Wire.WireId;
                set
                {
                    // Null and surrounding spaces are cleaned, and an unchanged ID does nothing,
                    // so no undo entry is recorded.
                    var next = (value ?? "").Trim();
                    if (next == Wire.WireId) return;
                    if (_owner != null)
                    {
                        // With an owner the rename is checked against all its wires, and a
                        // rejected name throws before the wire changes.
                        string? err = WireIdentityPolicy.RenameError(Wire, next, _owner.Wires);
                        if (err != null) throw new WireIdentityException(err);
                    }
                    // The wire is serialized before and after the change so the undo manager can
                    // restore either state.
                    var before = Newtonsoft.Json.JsonConvert.SerializeObject(Wire);
                    Wire.WireId = next;
                    _owner?.UndoManager.RegisterAction(new UndoAction
                    {
                        Type = UndoActionType.ModifyWire, Description = "Rename wire",
                        Snapshot = new UndoSnapshot { ElementId = Wire.Id, OldState = before,
                            NewState = Newtonsoft.Json.JsonConvert.SerializeObject(Wire) }
                    });
                    // The property change goes to the grid first, then the owner's edit callback
                    // runs.
                    Notify(); _edited();
                }
            }
            public string Color
            {
                get => Wire.Color;
                // Blank colours are stored as an empty string; the swatch is notified too because
                // it is derived from the colour.
                set { var v = string.IsNullOrWhiteSpace(value) ? "" : value;
                      if (v != Wire.Color) { Wire.Color = v; Notify(); Notify(nameof(ColorSwatch)); _edited(); } }
            }
            public string Stripe
            {
                get => Wire.StripeColor;
                // A blank stripe is stored as null, and the swatch and its visibility are notified
                // with it.
                set { var v = string.IsNullOrWhiteSpace(value) ? null : value;
                      if (v != Wire.StripeColor) { Wire.StripeColor = v; Notify(); Notify(nameof(StripeSwatch)); Notify(nameof(StripeVisible)); _edited(); } }
            }
            public Brush ColorSwatch => SwatchBrush(Color);
            public Brush StripeSwatch => SwatchBrush(Stripe);
            public Visibility StripeVisible => string.IsNullOrWhiteSpace(Stripe) ? Visibility.Collapsed : Visibility.Visible;
            /// <summary>
            /// A blank name gives a transparent brush, so an empty swatch is invisible.
            /// </summary>
            private static Brush SwatchBrush(string name)
                => string.IsNullOrWhiteSpace(name)
                    ? System.Windows.Media.Brushes.Transparent
                    : FormboardCanvas.GetCachedHexBrush(FormboardCanvas.GetWireColorHex(name));
            public string Gauge
            {
                get => Wire.Gauge;
                // Null is stored as an empty string; the comparison uses the raw value, so
                // assigning null over an empty gauge still counts as an edit.
                set { if (value != Wire.Gauge) { Wire.Gauge = value ?? ""; Notify(); _edited(); } }
            }
            public string Function
            {
                get => Wire.WireFunction;
                set { if (value != Wire.WireFunction) { Wire.WireFunction = value ?? ""; Notify(); _edited(); } }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            /// <summary>
            /// CallerMemberName fills in the calling property's name when none is passed.
            /// </summary>
            private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
