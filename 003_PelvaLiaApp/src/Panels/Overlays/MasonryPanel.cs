/*
 * Lays out cards in a column grid where each card may span several columns. MeasureOverride
 * measures each card, asks PackLayout for a placement, and stores it in _deal. ArrangeOverride
 * replays that placement with the stored column width. A card sits just below the tallest column
 * it covers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using PelvaLia.Core.ViewModels.Overlays;
using Windows.Foundation;

namespace PelvaLia.App.Panels.Overlays;

/// <summary>Bento "egg crate" panel: each card takes a column span (1..N columns) and
/// cards are dealt first-fit so every row keeps its width. Gaps (10dp) are baked into
/// the measure/arrange math so a card's visual margin stays even.</summary>
internal sealed class MasonryPanel : Panel
{
    private const double Gap = 10;
    private readonly Dictionary<UIElement, int> _spans = new();
    private IReadOnlyList<(int Row, int Col)> _deal = Array.Empty<(int, int)>();
    private int _columns = 1;
    private double _colWidth;

    public void Add(UIElement card, int span = 1)
    {
        _spans[card] = span;
        Children.Add(card);
    }

    public void ClearCards()
    {
        _spans.Clear();
        Children.Clear();
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double usable = double.IsInfinity(availableSize.Width) ? 314 : availableSize.Width;
        double innerWidth = usable + 16;
        _columns = PackLayout.Columns(innerWidth);
        _colWidth = PackLayout.ColumnWidth(innerWidth);

        var sizes = new List<(double Height, int Span)>();
        foreach (UIElement child in Children)
        {
            // A card with no recorded span counts as 1, and a span is clamped to 1.._columns so it
            // never runs past the grid.
            int span = Math.Clamp(_spans.GetValueOrDefault(child, 1), 1, _columns);
            child.Measure(new Size(PackLayout.CardWidth(innerWidth, span), double.PositiveInfinity));
            sizes.Add((child.DesiredSize.Height, span));
        }

        _deal = PackLayout.Deal(sizes, _columns);
        var columnHeight = new double[_columns];
        for (int i = 0; i < sizes.Count; i++)
        {
            var (col, span) = _deal[i];
            // The card starts at the lowest bottom among its spanned columns so it overlaps none.
            // For example, heights [120, 40] with col 0 and span 2 give baseY 120.
            double baseY = columnHeight.Skip(col).Take(span).Max();
            for (int c = col; c < col + span; c++) columnHeight[c] = baseY + sizes[i].Height + Gap;
        }
        // Removes the trailing gap under the last card; Max(0) yields 0 when there are no
        // children.
        return new Size(usable, Math.Max(0, columnHeight.Max() - Gap));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var columnHeight = new double[_columns];
        int index = 0;
        foreach (UIElement child in Children)
        {
            int col = 0, span = 1;
            // Falls back to column 0, span 1 when the stored deal has fewer entries than there are
            // children.
            if (index < _deal.Count) (col, span) = _deal[index];
            double baseY = columnHeight.Skip(col).Take(span).Max();
            // Interior gaps are included, so colWidth 100 with span 2 gives 210.
            double width = _colWidth * span + Gap * (span - 1);
            child.Arrange(new Rect(col * (_colWidth + Gap), baseY, width, child.DesiredSize.Height));
            for (int c = col; c < col + span; c++) columnHeight[c] = baseY + child.DesiredSize.Height + Gap;
            index++;
        }
        return finalSize;
    }
}
