/*
 * Arranges the items of its owning ItemsControl in one to four equal columns of fixed-height rows,
 * realizing containers only for rows in and just around the viewport. MeasureOverride works out
 * the column count, extent and clamped offset from the available size, then removes containers
 * that fell out of range and generates the missing ones. ArrangeOverride places each realized
 * child from its item index. Every vertical scroll command goes through SetVerticalOffset, which
 * clamps the offset, notifies the ScrollOwner and re-measures so realization follows the offset.
 */
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace IxdeLor.Views;

/// <summary>
/// Lays out cards at a fixed row height in responsive columns. Cards are generated on
/// demand, so a library of hundreds of connectors scrolls without building hundreds of
/// editors up front. Scrolling goes through the panel's own IScrollInfo. A fixed card
/// height gives one known scroll height and no measure/scroll feedback loop.
/// </summary>
public sealed class ConnectorCardPanel : VirtualizingPanel, IScrollInfo
{
    private const double RowHeight = 232;
    /// <summary>
    /// Set by each measure; ArrangeOverride and BringIndexIntoView read it, so they depend on a
    /// measure having run.
    /// </summary>
    private int _columns = 1;
    private double _columnWidth = 230;

    public ConnectorCardPanel()
    {
        ClipToBounds = true;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // With no owner the count is 0, so the extent is 0 and lastColumn becomes -1, and no
        // container is realized.
        var count = ItemsControl.GetItemsOwner(this)?.Items.Count ?? 0;
        // An unbounded width falls back to 230, which yields a single column.
        var width = double.IsInfinity(availableSize.Width) ? 230 : availableSize.Width;
        // Responsive columns: narrow pane → one wide card; wide pane → more. Each card
        // needs ~220 px.
        var columns = Math.Clamp((int)(width / 220), 1, 4);
        // Preserve the topmost visible item when the column count changes; otherwise a
        // mid-list offset points at a different card.
        var firstItem = (int)(VerticalOffset / RowHeight) * _columns;
        // Example: at offset 464 with 2 columns, firstItem = 2 * 2 = 4; switching to 3 columns
        // gives (4 / 3) * 232 = 232, and that row holds items 3 to 5, including item 4.
        if (columns != _columns)
            VerticalOffset = (firstItem / columns) * RowHeight;
        _columns = columns;
        _columnWidth = width / columns;
        ExtentWidth = ViewportWidth = width;
        ExtentHeight = Math.Ceiling(count / (double)columns) * RowHeight;
        // An unbounded height falls back to 696, which is three rows.
        ViewportHeight = double.IsInfinity(availableSize.Height) ? 696 : availableSize.Height;
        // Re-clamped because the extent may have shrunk after items were removed or columns were
        // added.
        VerticalOffset = Math.Clamp(VerticalOffset, 0, Math.Max(0, ExtentHeight - ViewportHeight));
        ScrollOwner?.InvalidateScrollInfo();

        // Despite the names, both are item indices, with one extra row buffered above and below
        // the viewport. Example: offset 300, viewport 696, 2 columns gives a first index of max(0,
        // 1 - 1) * 2 = 0 and a last of min(count - 1, (5 + 1) * 2 - 1) = 11.
        var firstColumn = Math.Max(0, (int)(VerticalOffset / RowHeight) - 1) * columns;
        var lastColumn = Math.Min(count - 1, ((int)Math.Ceiling((VerticalOffset + ViewportHeight) / RowHeight) + 1) * columns - 1);
        // Discard whatever scrolled out of range, then realize the visible rows.
        var children = InternalChildren;
        var generator = ItemContainerGenerator;
        // Walks backwards so removing a child does not shift the positions of children not yet
        // visited.
        for (var child = children.Count - 1; child >= 0; child--)
        {
            var position = new GeneratorPosition(child, 0);
            var column = generator.IndexFromGeneratorPosition(position);
            if (column < firstColumn || column > lastColumn)
            {
                generator.Remove(position, 1);
                RemoveInternalChildRange(child, 1);
            }
        }
        if (lastColumn >= firstColumn)
        {
            var position = generator.GeneratorPositionFromIndex(firstColumn);
            // An Offset of 0 means the item already has a realized container at Index, so
            // insertion starts there; otherwise new containers go after that realized child.
            var childIndex = position.Offset == 0 ? position.Index : position.Index + 1;
            // Allowing a start at a realized item makes GenerateNext return containers that are
            // kept, with isNewlyRealized false, so only new ones are inserted.
            using var _ = generator.StartAt(position, GeneratorDirection.Forward, true);
            for (var column = firstColumn; column <= lastColumn; column++)
            {
                var element = (UIElement)generator.GenerateNext(out var isNewlyRealized);
                if (isNewlyRealized)
                {
                    InsertInternalChild(childIndex, element);
                    generator.PrepareItemContainer(element);
                }
                element.Measure(new Size(_columnWidth, RowHeight));
                childIndex++;
            }
        }
        return new Size(width, ViewportHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        for (var child = 0; child < InternalChildren.Count; child++)
        {
            // Example: item 5 with 2 columns of width 300 at offset 300 lands at x = 300 and y = 2
            // * 232 - 300 = 164.
            var column = ItemContainerGenerator.IndexFromGeneratorPosition(new GeneratorPosition(child, 0));
            InternalChildren[child].Arrange(new Rect(
                (column % _columns) * _columnWidth,
                (column / _columns) * RowHeight - VerticalOffset,
                _columnWidth,
                RowHeight));
        }
        return finalSize;
    }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
    {
        // Drops the children whose containers the generator released, so InternalChildren stays
        // aligned with generator positions.
        if (args.Action == NotifyCollectionChangedAction.Reset)
        {
            RemoveInternalChildRange(0, InternalChildren.Count);
        }
        else if (args.Action is NotifyCollectionChangedAction.Remove or NotifyCollectionChangedAction.Replace)
        {
            RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
        }
        else if (args.Action == NotifyCollectionChangedAction.Move)
        {
            RemoveInternalChildRange(args.OldPosition.Index, args.ItemUICount);
        }
        InvalidateMeasure();
    }

    protected override void BringIndexIntoView(int index)
    {
        if (index < 0 || index >= (ItemsControl.GetItemsOwner(this)?.Items.Count ?? 0))
            return;
        // Scrolls only as far as needed: a row above the viewport moves to the top, and a row
        // below it moves to the bottom.
        var top = (index / _columns) * RowHeight;
        if (top < VerticalOffset)
            SetVerticalOffset(top);
        else if (top + RowHeight > VerticalOffset + ViewportHeight)
            SetVerticalOffset(top + RowHeight - ViewportHeight);
    }

    public Rect MakeVisible(Visual visual, Rect rectangle)
    {
        // Returns an empty rect for the panel itself or for any visual that is not its descendant.
        if (ReferenceEquals(visual, this) || !IsAncestorOf(visual))
            return Rect.Empty;
        var bounds = visual.TransformToAncestor(this).TransformBounds(rectangle);
        var offset = VerticalOffset;
        if (bounds.Top < 0)
            SetVerticalOffset(offset + bounds.Top);
        else if (bounds.Bottom > ViewportHeight)
            SetVerticalOffset(offset + bounds.Bottom - ViewportHeight);
        // Shifts the bounds by the distance just scrolled so the result is in the new viewport's
        // coordinates, then clips it to the viewport.
        bounds.Offset(0, offset - VerticalOffset);
        bounds.Intersect(new Rect(0, 0, ViewportWidth, ViewportHeight));
        return bounds;
    }

    public void SetVerticalOffset(double offset)
    {
        if (double.IsNaN(offset))
            return;
        offset = Math.Clamp(offset, 0, Math.Max(0, ExtentHeight - ViewportHeight));
        // Changes under 0.01 px are ignored, which avoids needless re-measures.
        if (Math.Abs(offset - VerticalOffset) < 0.01) return;
        VerticalOffset = offset;
        ScrollOwner?.InvalidateScrollInfo();
        InvalidateMeasure();
    }

    public void LineUp() => SetVerticalOffset(VerticalOffset - 32);
    public void LineDown() => SetVerticalOffset(VerticalOffset + 32);

    /// <summary>
    /// A negative WheelScrollLines scrolls by a page; otherwise each line is 32 px.
    /// </summary>
    private double WheelStep => SystemParameters.WheelScrollLines < 0
        ? ViewportHeight
        : SystemParameters.WheelScrollLines * 32;
    public void MouseWheelUp() => SetVerticalOffset(VerticalOffset - WheelStep);
    public void MouseWheelDown() => SetVerticalOffset(VerticalOffset + WheelStep);
    public void PageUp() => SetVerticalOffset(VerticalOffset - ViewportHeight);
    public void PageDown() => SetVerticalOffset(VerticalOffset + ViewportHeight);

    /// <summary>
    /// Horizontal scrolling does nothing because cards always fit the viewport width.
    /// </summary>
    public void SetHorizontalOffset(double offset) { }
    public void LineLeft() { }
    public void LineRight() { }
    public void MouseWheelLeft() { }
    public void MouseWheelRight() { }
    public void PageLeft() { }
    public void PageRight() { }
    /// <summary>
    /// Stored for the ScrollViewer; this panel does not read them.
    /// </summary>
    public bool CanHorizontallyScroll { get; set; }
    public bool CanVerticallyScroll { get; set; }
    public double ExtentWidth { get; private set; }
    public double ExtentHeight { get; private set; }
    public double ViewportWidth { get; private set; }
    public double ViewportHeight { get; private set; }
    public double HorizontalOffset => 0;
    public double VerticalOffset { get; private set; }
    public ScrollViewer? ScrollOwner { get; set; }
}
