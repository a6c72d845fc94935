/*
 * Adds multi-selection alignment and distribution commands to the canvas context menu and carries
 * them out. Each movable item arrives from GetAlignableItemsKeyed as a key, its bounds, a move
 * callback and an undo factory. Alignment moves items one by one. Distribution first merges items
 * that share a key into one unit, so the unit moves as a block. Every command applies its moves
 * immediately, records one undo action per move in a single batch, commits that batch, flags
 * unsaved changes and refreshes the canvas.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using IxdeLor.Models;
using IxdeLor.Services;
using UndoAction = IxdeLor.Services.UndoAction;
using IxdeLor.ViewModels;

namespace IxdeLor.Views
{
    /// <summary>
    /// Canvas control for displaying and editing formboards
    /// </summary>
    public partial class FormboardCanvas : UserControl
    {
        /// <summary>
        /// With fewer than two selected items nothing is added and false is returned. Otherwise the
        /// method appends a header, the submenus and a closing separator, then returns true.
        /// </summary>
        private bool AppendAlignmentMenuItems(ContextMenu menu)
        {
            int selectionCount = TotalMultiSelectionCount;
            if (selectionCount < 2) return false;

            menu.Items.Add(MenuSectionHeader($"{selectionCount} SELECTED"));

            var alignMenu = new MenuItem { Header = "Align", Icon = MenuIcon("\uF0E2", null) };
            var left = new MenuItem { Header = "Align Left", Icon = MenuIcon("\uF0E2", null) }; left.Click += (s, e) => AlignSelectedLeft(); alignMenu.Items.Add(left);
            var right = new MenuItem { Header = "Align Right", Icon = MenuIcon("\uF0E3", null) }; right.Click += (s, e) => AlignSelectedRight(); alignMenu.Items.Add(right);
            var top = new MenuItem { Header = "Align Top", Icon = MenuIcon("\uF0E4", null) }; top.Click += (s, e) => AlignSelectedTop(); alignMenu.Items.Add(top);
            var bottom = new MenuItem { Header = "Align Bottom", Icon = MenuIcon("\uF0E5", null) }; bottom.Click += (s, e) => AlignSelectedBottom(); alignMenu.Items.Add(bottom);
            alignMenu.Items.Add(new Separator());
            var hc = new MenuItem { Header = "Center Horizontally" }; hc.Click += (s, e) => AlignSelectedHorizontalCenter(); alignMenu.Items.Add(hc);
            var vc = new MenuItem { Header = "Center Vertically" }; vc.Click += (s, e) => AlignSelectedVerticalCenter(); alignMenu.Items.Add(vc);
            menu.Items.Add(alignMenu);

            bool hasMarquee = _marqueeSelectionRect != null;
            int distributableUnits = GetDistributableUnits().Count;
            // Plain distribution needs three units, because the outer two stay fixed. With a
            // marquee, two units are enough, since the marquee rectangle supplies both end
            // positions.
            if (distributableUnits >= 3 || (hasMarquee && distributableUnits >= 2))
            {
                var distributeMenu = new MenuItem { Header = "Distribute", Icon = MenuIcon("\uF0EC", null) };
                if (distributableUnits >= 3)
                {
                    var distributeH = new MenuItem { Header = "Distribute Horizontally" }; distributeH.Click += (s, e) => DistributeSelectedHorizontally(); distributeMenu.Items.Add(distributeH);
                    var distributeV = new MenuItem { Header = "Distribute Vertically" }; distributeV.Click += (s, e) => DistributeSelectedVertically(); distributeMenu.Items.Add(distributeV);
                }
                if (hasMarquee)
                {
                    if (selectionCount >= 3) distributeMenu.Items.Add(new Separator());
                    var distributeMarqueeH = new MenuItem { Header = "Distribute in Marquee Horizontally" };
                    distributeMarqueeH.Click += (s, e) => DistributeSelectedInMarquee(true);
                    distributeMenu.Items.Add(distributeMarqueeH);
                    var distributeMarqueeV = new MenuItem { Header = "Distribute in Marquee Vertically" };
                    distributeMarqueeV.Click += (s, e) => DistributeSelectedInMarquee(false);
                    distributeMenu.Items.Add(distributeMarqueeV);
                }
                menu.Items.Add(distributeMenu);
            }

            // The table submenu depends only on the count of selected tables, independent of the
            // general selection and unit counts above.
            if (_selectedTables.Count >= 2)
            {
                var tableMenu = new MenuItem { Header = "Align Tables", Icon = MenuIcon("\uE8A5", null) };
                var alignVertical = new MenuItem { Header = "Align Tables Vertically" }; alignVertical.Click += (s, e) => AlignTablesVertically(); tableMenu.Items.Add(alignVertical);
                var alignHorizontal = new MenuItem { Header = "Align Tables Horizontally" }; alignHorizontal.Click += (s, e) => AlignTablesHorizontally(); tableMenu.Items.Add(alignHorizontal);
                if (_selectedTables.Count >= 3)
                {
                    var distribute = new MenuItem { Header = "Distribute Tables Evenly" }; distribute.Click += (s, e) => DistributeTablesEvenly(); tableMenu.Items.Add(distribute);
                }
                menu.Items.Add(tableMenu);
            }

            menu.Items.Add(new Separator());
            return true;
        }


        public void AlignSelectedLeft()
        {
            // Left and top take the smallest edge and right and bottom the largest. For example,
            // lefts of 10, 40 and 25 give a target of 10, so the second item moves by dx = -30 and
            // the third by dx = -15.
            ApplyAlignment(b => b.Left, v => v.Min(), true);
        }

        public void AlignSelectedRight()
        {
            ApplyAlignment(b => b.Right, v => v.Max(), true);
        }

        public void AlignSelectedTop()
        {
            ApplyAlignment(b => b.Top, v => v.Min(), false);
        }

        public void AlignSelectedBottom()
        {
            ApplyAlignment(b => b.Bottom, v => v.Max(), false);
        }

        public void AlignSelectedHorizontalCenter()
        {
            // Centers are averaged rather than snapped to an extreme. For example, centers at 50
            // and 110 both move to 80.
            ApplyAlignment(b => b.Left + (b.Width / 2.0), v => v.Average(), true);
        }

        public void AlignSelectedVerticalCenter()
        {
            ApplyAlignment(b => b.Top + (b.Height / 2.0), v => v.Average(), false);
        }

        public void DistributeSelectedHorizontally()
        {
            DistributeSelected(true);
        }

        public void DistributeSelectedVertically()
        {
            DistributeSelected(false);
        }

        /// <summary>
        /// Places units edge to edge from the marquee's leading side with equal gaps, so the first
        /// starts at the marquee start and the last ends at its far side. For example, a marquee
        /// from 0 to 300 with three units 50 wide gives a gap of 75 and starts at 0, 125 and 250.
        /// If the units are larger than the marquee, the gap is negative and they overlap.
        /// </summary>
        private void DistributeSelectedInMarquee(bool horizontal)
        {
            if (_viewModel == null || _marqueeSelectionRect == null) return;

            var marqueeRect = _marqueeSelectionRect.Value;
            var items = GetDistributableUnits()
                .OrderBy(u => horizontal ? u.bounds.Left + (u.bounds.Width / 2.0) : u.bounds.Top + (u.bounds.Height / 2.0))
                .ToList();
            if (items.Count < 2) return;

            double availableSize = horizontal ? marqueeRect.Width : marqueeRect.Height;
            double totalSize = items.Sum(u => horizontal ? u.bounds.Width : u.bounds.Height);
            double totalGap = (availableSize - totalSize) / (items.Count - 1);

            double currentEdge = horizontal ? marqueeRect.Left : marqueeRect.Top;
            var batch = _viewModel.UndoManager.BeginBatch();

            // Every member of a unit gets the same delta, so items grouped by key keep their
            // relative positions.
            foreach (var (bounds, itemUndos) in items)
            {
                double currentItemEdge = horizontal ? bounds.Left : bounds.Top;
                double delta = currentEdge - currentItemEdge;

                if (Math.Abs(delta) >= 0.01)
                {
                    double dx = horizontal ? delta : 0;
                    double dy = horizontal ? 0 : delta;

                    foreach (var (self, undoFactory) in itemUndos)
                    {
                        self(dx, dy);
                        batch.Add(undoFactory(dx, dy));
                    }
                }

                // The cursor advances by the unit's own size plus the gap. Moving the unit does
                // not change its size, so the original bounds stay valid here.
                currentEdge += (horizontal ? bounds.Width : bounds.Height) + totalGap;
            }

            batch.Commit("Distribute in Marquee");
            _viewModel.HasUnsavedChanges = true;
            RefreshCanvas();
        }

        private void ApplyAlignment(Func<Rect, double> edge, Func<List<double>, double> pickTarget, bool horizontal)
        {
            // This guard and the count check below both apply, because the selection count and the
            // number of alignable items can differ.
            if (_viewModel == null || TotalMultiSelectionCount < 2) return;

            var items = GetAlignableItems();
            if (items.Count < 2) return;

            // The target is computed once from all items before any move, so moving one item
            // cannot shift the target for the rest.
            double target = pickTarget(items.Select(i => edge(i.bounds)).ToList());

            var batch = _viewModel.UndoManager.BeginBatch();
            foreach (var (bounds, self, undoFactory) in items)
            {
                double delta = target - edge(bounds);
                // Moves under 0.01 are skipped, which keeps already-aligned items out of the undo
                // batch.
                if (Math.Abs(delta) < 0.01) continue;

                double dx = horizontal ? delta : 0;
                double dy = horizontal ? 0 : delta;
                self(dx, dy);
                batch.Add(undoFactory(dx, dy));
            }

            batch.Commit("Align");
            _viewModel.HasUnsavedChanges = true;
            RefreshCanvas();
        }

        /// <summary>
        /// Keeps the first and last units (by leading edge) fixed and spaces the ones between with
        /// equal gaps. For example, widths of 20, 10 and 20 at lefts 0, 30 and 100 give a span of
        /// 120, a total size of 50 and a gap of 35, so the middle unit moves to 55.
        /// </summary>
        private void DistributeSelected(bool horizontal)
        {
            if (_viewModel == null || TotalMultiSelectionCount < 3) return;

            var items = GetDistributableUnits()
                .OrderBy(u => horizontal ? u.bounds.Left : u.bounds.Top)
                .ToList();
            if (items.Count < 3) return;

            var first = items[0].bounds;
            var last = items[items.Count - 1].bounds;
            double lastEdgeEnd = (horizontal ? last.Right : last.Bottom);
            double firstEdge = (horizontal ? first.Left : first.Top);
            // The span runs from the first unit's leading edge to the last unit's trailing edge.
            // This can differ from the last unit's leading edge plus its own size in sort order if
            // units overlap.
            double span = lastEdgeEnd - firstEdge;

            double totalSize = items.Sum(u => horizontal ? u.bounds.Width : u.bounds.Height);
            double gap = (span - totalSize) / (items.Count - 1);

            // The first gap position follows the fixed first unit, which the loop below never
            // moves.
            double currentEdge = firstEdge + (horizontal ? first.Width : first.Height) + gap;

            var batch = _viewModel.UndoManager.BeginBatch();
            // The loop starts at index 1 and stops before the last index, so only the interior
            // units are repositioned.
            for (int i = 1; i < items.Count - 1; i++)
            {
                var (bounds, itemUndos) = items[i];
                double currentItemEdge = (horizontal ? bounds.Left : bounds.Top);

                double delta = currentEdge - currentItemEdge;
                if (Math.Abs(delta) >= 0.01)
                {
                    double dx = horizontal ? delta : 0;
                    double dy = horizontal ? 0 : delta;
                    foreach (var (self, undoFactory) in itemUndos)
                    {
                        self(dx, dy);
                        batch.Add(undoFactory(dx, dy));
                    }
                }

                currentEdge += (horizontal ? bounds.Width : bounds.Height) + gap;
            }

            batch.Commit("Distribute");
            _viewModel.HasUnsavedChanges = true;
            RefreshCanvas();
        }

        private List<(Rect bounds, Action<double, double> self, Func<double, double, UndoAction> undoFactory)> GetAlignableItems()
        {
            // Drops the grouping key, so alignment treats every item on its own even when several
            // share a key.
            return GetAlignableItemsKeyed().Select(i => (i.bounds, i.self, i.undoFactory)).ToList();
        }

        /// <summary>
        /// Builds distribution units by grouping items on their key. A unit's bounds are the union
        /// of its members' bounds, and the unit keeps each member's move callback and undo factory.
        /// </summary>
        private List<(Rect bounds, List<(Action<double, double> self, Func<double, double, UndoAction> undoFactory)> items)> GetDistributableUnits()
        {
            var rawItems = GetAlignableItemsKeyed();
            var units = new List<(Rect bounds, List<(Action<double, double> self, Func<double, double, UndoAction> undoFactory)> items)>();

            foreach (var group in rawItems.GroupBy(i => i.key))
            {
                var combinedBounds = Rect.Empty;
                var itemUndos = new List<(Action<double, double>, Func<double, double, UndoAction>)>();
                foreach (var (key, bounds, self, undoFactory) in group)
                {
                    // The first member's bounds are taken directly rather than unioned with
                    // Rect.Empty. Later members widen the box with Rect.Union.
                    combinedBounds = combinedBounds.IsEmpty ? bounds : Rect.Union(combinedBounds, bounds);
                    itemUndos.Add((self, undoFactory));
                }
                units.Add((combinedBounds, itemUndos));
            }
            return units;
        }
    }
}
