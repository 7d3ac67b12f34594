/*
 * Positions a row's cells in two layers: frozen cells at their own X from the left, and the rest
 * in a clipped layer to their right, shifted by the viewport's start. Cells are kept by column id.
 * AddOrUpdateCells creates or reuses them, moves them between layers and loads templates, while
 * UpdateViewportX only shifts the scrolling layer and toggles visibility. Each change to the set
 * of cells recomputes the widths that measuring and arranging use.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Controls
{
    /// <summary>
    /// One line of cells of a SuperGridBox: the row visual of its list, and also its header.
    /// Frozen cells stay at their place on the left; the others lie on a clipped layer right of
    /// them and move with the horizontal viewport. Cells wholly outside the viewport are
    /// collapsed.
    /// </summary>
    public class SuperGridBoxRow : Panel, ISuperGridBoxRow
    {
        /// <summary>
        /// The template id is appended to this prefix to form the resource key, so the header and
        /// data rows find different resources.
        /// </summary>
        private readonly string templateKeyPrefix;
        private readonly Dictionary<int, CellPresenter> cells;
        private readonly CellLayer frozenLayer;
        private readonly CellLayer scrollingLayer;
        /// <summary>
        /// Until UpdateViewportX is called, this is the default empty interval, which no cell
        /// intersects, so only frozen cells show.
        /// </summary>
        private CoordinateInterval viewport;
        private double frozenWidth;
        private double contentWidth;

        public SuperGridBoxRow() : this("SuperGridBoxCellTemplate")
        {
        }

        internal SuperGridBoxRow(string templateKeyPrefix)
        {
            this.templateKeyPrefix = templateKeyPrefix;
            this.cells = new();
            this.frozenLayer = new CellLayer();
            this.scrollingLayer = new CellLayer { ClipToBounds = true };
            Children.Add(this.frozenLayer);
            Children.Add(this.scrollingLayer);
        }

        public int RowId { get; set; }

        public void AddOrUpdateCells(IReadOnlyCollection<SuperGridRowCellInfo> cells)
        {
            foreach (var info in cells)
            {
                if (!this.cells.TryGetValue(info.colId, out var cell))
                {
                    cell = new CellPresenter { Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
                    this.cells.Add(info.colId, cell);
                }
                else if (cell.Info.isFrozen != info.isFrozen)
                {
                    // A cell whose frozenness changed leaves its old layer here; with Parent then
                    // null, it is added to the new layer below.
                    layerOf(cell.Info).Children.Remove(cell);
                }
                if (cell.Parent is null)
                {
                    layerOf(info).Children.Add(cell);
                }
                // Templates are looked up only when the id changes, or when an id is given but no
                // template is set yet, which also retries a lookup that found nothing; a missing
                // resource leaves the template null.
                if (cell.Info.templateId != info.templateId || cell.ContentTemplate is null && info.templateId.HasValue)
                {
                    cell.ContentTemplate = info.templateId.HasValue ? TryFindResource(this.templateKeyPrefix + info.templateId.Value) as DataTemplate : null;
                }
                cell.Content = info.content;
                cell.Info = info;
                cell.Visibility = isShown(info) ? Visibility.Visible : Visibility.Collapsed;
            }
            updateWidths();
        }

        /// <summary>
        /// Replaces the content only; extents and template stay, so no widths are recomputed. An
        /// unknown column id is ignored.
        /// </summary>
        public void UpdateCellContent(int colId, object content)
        {
            if (this.cells.TryGetValue(colId, out var cell))
            {
                cell.Content = content;
                cell.Info = cell.Info with { content = content };
            }
        }

        public void RemoveCells(IReadOnlyCollection<int> colIds)
        {
            foreach (var colId in colIds)
            {
                if (this.cells.Remove(colId, out var cell))
                {
                    layerOf(cell.Info).Children.Remove(cell);
                }
            }
            updateWidths();
        }

        public void RemoveAllCells()
        {
            this.cells.Clear();
            this.frozenLayer.Children.Clear();
            this.scrollingLayer.Children.Clear();
            updateWidths();
        }

        /// <summary>
        /// The viewport is the part of the grid's X that the scrolling layer shows.
        /// </summary>
        public void UpdateViewportX(CoordinateInterval viewport)
        {
            this.viewport = viewport;
            this.scrollingLayer.OffsetX = viewport.Start;
            foreach (var cell in this.cells.Values)
            {
                cell.Visibility = isShown(cell.Info) ? Visibility.Visible : Visibility.Collapsed;
            }
            // Only positions in the scrolling layer depend on OffsetX, so only that layer is
            // arranged again.
            this.scrollingLayer.InvalidateArrange();
        }

        private CellLayer layerOf(SuperGridRowCellInfo info) => info.isFrozen ? this.frozenLayer : this.scrollingLayer;

        /// <summary>
        /// Example: extent [220, 300) and viewport [100, 220) do not intersect, since 220 is not
        /// greater than 220, so the cell collapses; zero-width columns never show unless frozen.
        /// </summary>
        private bool isShown(SuperGridRowCellInfo info) => info.isFrozen || info.extentX.Intersects(this.viewport);

        private void updateWidths()
        {
            this.frozenWidth = 0;
            this.contentWidth = 0;
            foreach (var cell in this.cells.Values)
            {
                if (cell.Info.isFrozen)
                {
                    this.frozenWidth = Math.Max(this.frozenWidth, cell.Info.extentX.Finish);
                }
                this.contentWidth = Math.Max(this.contentWidth, cell.Info.extentX.Finish);
            }
            InvalidateMeasure();
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var width = double.IsPositiveInfinity(availableSize.Width) ? this.contentWidth : availableSize.Width;
            // The frozen layer gets at most frozenWidth and the scrolling layer the rest; the row
            // asks for no more width than its cells span.
            this.frozenLayer.Measure(new Size(Math.Min(this.frozenWidth, width), availableSize.Height));
            this.scrollingLayer.Measure(new Size(Math.Max(0, width - this.frozenWidth), availableSize.Height));
            return new Size(Math.Min(this.contentWidth, width), Math.Max(this.frozenLayer.DesiredSize.Height, this.scrollingLayer.DesiredSize.Height));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Capping at finalSize keeps the scrolling layer's width from going negative when the
            // row is narrower than its frozen cells.
            var frozenWidth = Math.Min(this.frozenWidth, finalSize.Width);
            this.frozenLayer.Arrange(new Rect(0, 0, frozenWidth, finalSize.Height));
            this.scrollingLayer.Arrange(new Rect(frozenWidth, 0, finalSize.Width - frozenWidth, finalSize.Height));
            return finalSize;
        }

        private sealed class CellPresenter : ContentPresenter
        {
            public SuperGridRowCellInfo Info;
        }

        /// <summary>
        /// Places each cell at its extent less OffsetX: the frozen layer has no offset, the
        /// scrolling layer starts where the frozen cells end, so its offset is the viewport's start.
        /// </summary>
        private sealed class CellLayer : Panel
        {
            /// <summary>
            /// Zero for the frozen layer. For the scrolling layer it is the viewport's start, so
            /// the cell at that X lands at the layer's left edge, which sits at frozenWidth in the
            /// row.
            /// </summary>
            public double OffsetX;

            protected override Size MeasureOverride(Size availableSize)
            {
                double height = 0;
                foreach (CellPresenter cell in InternalChildren)
                {
                    cell.Measure(new Size(cell.Info.extentX.Length, availableSize.Height));
                    height = Math.Max(height, cell.DesiredSize.Height);
                }
                return new Size(0, height);
            }

            protected override Size ArrangeOverride(Size finalSize)
            {
                foreach (CellPresenter cell in InternalChildren)
                {
                    var extent = cell.Info.extentX;
                    // Example: OffsetX 180 puts a cell with extent [220, 300) at 40 in the layer;
                    // the layer's clip hides whatever falls outside it.
                    cell.Arrange(new Rect(extent.Start - this.OffsetX, 0, extent.Length, finalSize.Height));
                }
                return finalSize;
            }
        }
    }
}
