/*
 * Lays out a grid as a header row, a virtualizing list of rows and a horizontal scroll bar,
 * stacked top to bottom. Setting Controller hands its Rows to the list and subscribes to its
 * events. A column change recomputes each column's X extent, rebuilds the header and refills rows;
 * a data-source change only refills rows. The list reports rows entering and leaving view, and
 * only those live rows are filled, with one batched data-source request per refill. Each measure
 * pass derives the horizontal viewport from the scroll bar and pushes it to the header and every
 * live row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Controls
{
    /// <summary>
    /// A grid: a header of the controller's columns over a SuperListBox of the controller's rows.
    /// Rows take their cells from the controller's DataSource when they come into view. Frozen
    /// columns stay at the left; the others scroll sideways, header and rows together.
    /// Row template: ItemTemplate0 is a SuperGridBoxRow; any row template must make an
    /// ISuperGridBoxRow as its root.
    /// </summary>
    public class SuperGridBox : Panel
    {
        /// <summary>
        /// Any change of value, null included, goes through onControllerChanged, which moves the
        /// event subscriptions from the old controller to the new one.
        /// </summary>
        public static readonly DependencyProperty controllerProperty =
            DependencyProperty.Register(nameof(Controller), typeof(SuperGridBoxController), typeof(SuperGridBox),
                new FrameworkPropertyMetadata(null, onControllerChanged));

        public SuperGridBoxController Controller
        {
            get => (SuperGridBoxController)GetValue(controllerProperty);
            set => SetValue(controllerProperty, value);
        }
        private static void onControllerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((SuperGridBox)sender).onControllerChanged(args.OldValue as SuperGridBoxController);
        }

        private readonly SuperGridBoxRow header;
        private readonly SuperListBox listBox;
        private readonly ScrollBar horizontalScrollBar;
        /// <summary>
        /// Rows currently in view, by row id; only these are filled and told of viewport changes.
        /// Activation overwrites an entry with the same id; deactivation removes it.
        /// </summary>
        private readonly Dictionary<int, ISuperGridBoxRow> liveRows;
        /// <summary>
        /// Scratch list of row ids, reused by onDataSourceChanged and onRowsActivated to build the
        /// argument of fillCells.
        /// </summary>
        private readonly List<int> rowIdBuffer;
        /// <summary>
        /// The columns in the order shown (frozen ones first) with their extents in X.
        /// </summary>
        private readonly List<(SuperGridBoxColumn column, CoordinateInterval extentX)> layout;
        private readonly List<int> columnIds;
        /// <summary>
        /// Sum of the frozen column widths, which is where the scrolling columns begin in X;
        /// totalWidth is the sum of all widths.
        /// </summary>
        private double frozenWidth;
        private double totalWidth;
        private CoordinateInterval viewportX;

        public SuperGridBox()
        {
            this.liveRows = new();
            this.rowIdBuffer = new();
            this.layout = new();
            this.columnIds = new();
            this.header = new SuperGridBoxRow("SuperGridBoxHeaderTemplate") { Background = SystemColors.ControlBrush };
            this.listBox = new SuperListBox();
            this.listBox.InternalRowsActivated += onRowsActivated;
            this.listBox.InternalRowsDeactivated += onRowsDeactivated;
            this.horizontalScrollBar = new ScrollBar { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed, SmallChange = 20 };
            // The viewport is derived in MeasureOverride, so a scroll only needs a new measure
            // pass.
            this.horizontalScrollBar.ValueChanged += (_, _) => InvalidateMeasure();
            // The rows of the default row template are 22 high.
            var rowFactory = new FrameworkElementFactory(typeof(SuperGridBoxRow));
            rowFactory.SetValue(HeightProperty, 22.0);
            // Uses SuperGridBoxRow's public constructor, so these rows look for
            // SuperGridBoxCellTemplate{id} resources, while the header looks for its own prefix.
            this.listBox.Resources["ItemTemplate0"] = new DataTemplate { VisualTree = rowFactory };
            Children.Add(this.header);
            Children.Add(this.listBox);
            Children.Add(this.horizontalScrollBar);
            ClipToBounds = true;
        }

        private void onControllerChanged(SuperGridBoxController oldController)
        {
            if (oldController is not null)
            {
                oldController.ColumnsChanged -= onColumnsChanged;
                oldController.DataSourceChanged -= onDataSourceChanged;
            }
            var controller = this.Controller;
            // Replacing the list's controller detaches the old rows and clears the list.
            this.listBox.Controller = controller?.Rows;
            if (controller is not null)
            {
                controller.ColumnsChanged += onColumnsChanged;
                controller.DataSourceChanged += onDataSourceChanged;
            }
            // Runs even when the new controller is null, which empties the layout and the header
            // and sets totalWidth to zero.
            onColumnsChanged();
        }

        /// <summary>
        /// Lays the columns out, rebuilds the header and refills every row in view.
        /// </summary>
        private void onColumnsChanged()
        {
            this.layout.Clear();
            this.columnIds.Clear();
            var columns = this.Controller?.Columns ?? Array.Empty<SuperGridBoxColumn>();
            var x = 0.0;
            this.frozenWidth = 0;
            // Frozen columns come first in their order in Columns, then scrolling ones by
            // ScrollIndex; OrderBy is stable, so equal indexes keep that order. Example: frozen A
            // (100), scrolling B (index 2, 80) and C (index 1, 120) give A [0,100), C [100,220), B
            // [220,300), frozenWidth 100 and totalWidth 300.
            foreach (var column in columns.Where(c => c.IsFrozen).Concat(columns.Where(c => !c.IsFrozen).OrderBy(c => c.ScrollIndex.Value)))
            {
                this.layout.Add((column, new CoordinateInterval(x, x + column.Width)));
                this.columnIds.Add(column.Id);
                x += column.Width;
                if (column.IsFrozen)
                {
                    this.frozenWidth = x;
                }
            }
            this.totalWidth = x;

            // Header cells are rebuilt from scratch so removed columns do not linger; their
            // content is the display name and their template id the header's.
            this.header.RemoveAllCells();
            this.header.AddOrUpdateCells(this.layout.Select(l => new SuperGridRowCellInfo(l.column.Id, l.column.DisplayName, l.column.HeaderTemplateId, l.extentX, l.column.IsFrozen)).ToList());
            this.header.UpdateViewportX(this.viewportX);
            onDataSourceChanged();
            InvalidateMeasure();
        }

        private void onDataSourceChanged()
        {
            // Every live row is cleared first; if fillCells then returns early (no data source or
            // no columns), the rows stay empty.
            this.rowIdBuffer.Clear();
            foreach (var (rowId, row) in this.liveRows)
            {
                row.RemoveAllCells();
                this.rowIdBuffer.Add(rowId);
            }
            fillCells(this.rowIdBuffer);
        }

        /// <summary>
        /// The list hands over a shared buffer, so the ids are copied before anything else runs.
        /// </summary>
        private void onRowsActivated(IReadOnlyList<(int id, SuperListBox.SuperListBoxItemContentPresenter presenter)> activated)
        {
            this.rowIdBuffer.Clear();
            foreach (var (id, presenter) in activated)
            {
                // Makes the template build its visual now, so the row at its root can be read
                // below.
                presenter.ApplyTemplate();
                // Presenters whose root is not an ISuperGridBoxRow are left unfilled and
                // untracked.
                if (VisualTreeHelper.GetChildrenCount(presenter) > 0 && VisualTreeHelper.GetChild(presenter, 0) is ISuperGridBoxRow row)
                {
                    row.RowId = id;
                    // A recycled row may still hold another row's cells. The viewport is set
                    // before fillCells adds cells, so each cell's visibility is computed against
                    // it.
                    row.RemoveAllCells();
                    row.UpdateViewportX(this.viewportX);
                    this.liveRows[id] = row;
                    this.rowIdBuffer.Add(id);
                }
            }
            fillCells(this.rowIdBuffer);
        }

        private void onRowsDeactivated(IReadOnlyList<int> ids)
        {
            foreach (var id in ids)
            {
                if (this.liveRows.Remove(id, out var row))
                {
                    row.RemoveAllCells();
                }
            }
        }

        /// <summary>
        /// Asks the data source once for the cells of the given rows and gives each row one cell
        /// per column, empty where the source has none.
        /// </summary>
        private void fillCells(List<int> rowIds)
        {
            var dataSource = this.Controller?.DataSource;
            // There is nothing to ask for without rows, columns or a source.
            if (rowIds.Count == 0 || this.layout.Count == 0 || dataSource is null)
            {
                return;
            }
            // If the source answers the same (row, column) twice, the later content wins.
            var contents = new Dictionary<(int rowId, int colId), object>();
            foreach (var cell in dataSource.GetGridCells(rowIds, this.columnIds))
            {
                contents[(cell.rowId, cell.colId)] = cell.content;
            }
            // One list is reused for every row; SuperGridBoxRow.AddOrUpdateCells reads it only
            // during the call.
            var infos = new List<SuperGridRowCellInfo>(this.layout.Count);
            foreach (var rowId in rowIds)
            {
                infos.Clear();
                foreach (var (column, extentX) in this.layout)
                {
                    // A missing cell leaves content null, so the row still gets a cell for the
                    // column and stays aligned with the header.
                    contents.TryGetValue((rowId, column.Id), out var content);
                    infos.Add(new SuperGridRowCellInfo(column.Id, content, column.CellTemplateId, extentX, column.IsFrozen));
                }
                // Every id here is in liveRows, because callers take ids from it or have just
                // added them.
                this.liveRows[rowId].AddOrUpdateCells(infos);
            }
        }

        private void updateViewportX(CoordinateInterval viewportX)
        {
            // MeasureOverride calls this on every pass; an unchanged viewport skips touching every
            // live row.
            if (viewportX.Start == this.viewportX.Start && viewportX.Finish == this.viewportX.Finish)
            {
                return;
            }
            this.viewportX = viewportX;
            this.header.UpdateViewportX(viewportX);
            foreach (var row in this.liveRows.Values)
            {
                row.UpdateViewportX(viewportX);
            }
        }

        /// <summary>
        /// The horizontal scroll bar shows when the columns are wider than the rows. Its value is
        /// how far the scrolling columns have moved left.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var width = double.IsPositiveInfinity(availableSize.Width) ? this.totalWidth : availableSize.Width;
            this.header.Measure(new Size(width, double.PositiveInfinity));
            var headerHeight = this.header.DesiredSize.Height;
            // This height comes from the bar's visibility in the previous pass and is corrected
            // below once the list is measured.
            var scrollBarHeight = this.horizontalScrollBar.Visibility == Visibility.Visible ? SystemParameters.HorizontalScrollBarHeight : 0;
            this.listBox.Measure(new Size(width, Math.Max(0, availableSize.Height - headerHeight - scrollBarHeight)));

            // The list's vertical scroll bar takes width from the columns' space, so the
            // horizontal bar can only be decided after measuring the list.
            var rowsWidth = width - (this.listBox.IsScrollBarVisible ? SystemParameters.VerticalScrollBarWidth : 0);
            var needsScrollBar = this.totalWidth > rowsWidth;
            // Example: totalWidth 300, frozenWidth 100 and rowsWidth 220 give Maximum 80 and
            // ViewportSize 120, the visible width of the scrolling columns.
            this.horizontalScrollBar.Maximum = Math.Max(0, this.totalWidth - rowsWidth);
            this.horizontalScrollBar.ViewportSize = Math.Max(0, rowsWidth - this.frozenWidth);
            this.horizontalScrollBar.LargeChange = this.horizontalScrollBar.ViewportSize;
            // When the bar appears or disappears, the list's height changes, so the list is
            // measured again with the corrected height.
            if (needsScrollBar != (scrollBarHeight > 0))
            {
                this.horizontalScrollBar.Visibility = needsScrollBar ? Visibility.Visible : Visibility.Collapsed;
                scrollBarHeight = needsScrollBar ? SystemParameters.HorizontalScrollBarHeight : 0;
                this.listBox.Measure(new Size(width, Math.Max(0, availableSize.Height - headerHeight - scrollBarHeight)));
            }
            this.horizontalScrollBar.Measure(new Size(width, scrollBarHeight));

            // The viewport covers the scrolling part of X. With Value 80 in the example it is
            // [180, 300), so the last column ends at the right edge; without a bar it starts at
            // frozenWidth.
            var offset = needsScrollBar ? this.horizontalScrollBar.Value : 0;
            updateViewportX(new CoordinateInterval(this.frozenWidth + offset, offset + rowsWidth));
            return new Size(width, headerHeight + this.listBox.DesiredSize.Height + scrollBarHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Reuses the sizes from the measure pass to stack header, list and scroll bar; a
            // collapsed bar gets zero height.
            var headerHeight = this.header.DesiredSize.Height;
            var scrollBarHeight = this.horizontalScrollBar.Visibility == Visibility.Visible ? SystemParameters.HorizontalScrollBarHeight : 0;
            this.header.Arrange(new Rect(0, 0, finalSize.Width, headerHeight));
            this.listBox.Arrange(new Rect(0, headerHeight, finalSize.Width, Math.Max(0, finalSize.Height - headerHeight - scrollBarHeight)));
            this.horizontalScrollBar.Arrange(new Rect(0, Math.Max(0, finalSize.Height - scrollBarHeight), finalSize.Width, scrollBarHeight));
            return finalSize;
        }
    }
}
