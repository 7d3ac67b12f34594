using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Drarotro.Scheduling;

namespace Da.Views
{
    /// <summary>A series the activity-histograms table can show for each activity.</summary>
    public enum ActivityTimeSeries
    {
        ACD = 0,
        PendingAccel = 1,
        NewAccel = 2,
        RealizedAccel = 3,
        FailedAccel = 4
    }

    /// <summary>The user dragged the series at OldIndex to NewIndex.</summary>
    public sealed class ActivityTimeSeriesReorderedEventArgs : EventArgs
    {
        public ActivityTimeSeriesReorderedEventArgs(int oldIndex, int newIndex)
        {
            this.OldIndex = oldIndex;
            this.NewIndex = newIndex;
        }

        public int OldIndex { get; }
        public int NewIndex { get; }
    }

    public enum ActivityHistogramsTableColumnKind
    {
        Id = 0,
        Name = 1,
        Series = 2,
        Histogram = 3,
        Chart = 4
    }

    /// <summary>A column of the table: Index is the histogram column for Histogram, else 0.</summary>
    public readonly record struct ActivityHistogramsTableColumn(ActivityHistogramsTableColumnKind Kind, int Index);

    /// <summary>A column with its header text.</summary>
    public sealed class ActivityHistogramsTableColumnInfo
    {
        public ActivityHistogramsTableColumnInfo(ActivityHistogramsTableColumn column, string header)
        {
            this.Column = column;
            this.Header = header;
        }

        public ActivityHistogramsTableColumn Column { get; }
        public string Header { get; }
    }

    /// <summary>A row of the table: one series (by its place among the shown series) of one activity.</summary>
    public readonly record struct ActivityHistogramsTableRow(int ActId, int SeriesIndex);

    /// <summary>
    /// One cell of the table: its Text (days, one decimal, for histogram cells), whether it repeats
    /// the cell before it (IsSameAsPrevious) or is zero, and the activity's status at the column.
    /// A Chart cell carries the whole series in ChartValues (minutes), the others null.
    /// </summary>
    public readonly record struct ActivityHistogramsTableCell(ActivityHistogramsTableRow Row, ActivityHistogramsTableColumn Column, bool IsSameAsPrevious, bool IsZero, ActivityStatus Status, string Text, IReadOnlyList<int> ChartValues)
    {
        /// <summary>A Chart cell's series in days (one decimal each, as the histogram cells); null for the others.</summary>
        public string ChartText => ChartValues == null ? null : string.Join(" ", ChartValues.Select(v => new Da.Report.ActivityHistograms.PeriodTotalsValue(v, false).DisplayValue));
    }

    /// <summary>What the activity-histograms table reads its cells from.</summary>
    public interface IActivityHistogramsDataRepository
    {
        /// <summary>How many series each activity shows.</summary>
        int TimeSeriesCount { get; }

        /// <summary>
        /// The cells of the rows at the columns, row by row. The list is the repository's buffer:
        /// read it before the next call.
        /// </summary>
        IReadOnlyList<ActivityHistogramsTableCell> GetTableCells(IReadOnlyList<ActivityHistogramsTableRow> rows, IReadOnlyList<ActivityHistogramsTableColumn> columns);

        /// <summary>The rows of these activities left the view: what was loaded for them can go.</summary>
        void OnRowsHidden(IReadOnlyCollection<int> actIds);
    }

    /// <summary>A row of the table as a list view shows it: its cells are read when it comes into view.</summary>
    public sealed class ActivityHistogramsTableRowView
    {
        private readonly ActivityHistogramsTableController table;
        private readonly int index;

        public ActivityHistogramsTableRowView(ActivityHistogramsTableController table, int index)
        {
            this.table = table;
            this.index = index;
        }

        /// <summary>
        /// The row's cells at every column. What was loaded for the row is let go once they are
        /// read, so a chart cell keeps a copy of its series.
        /// </summary>
        public ActivityHistogramsTableCell[] Cells
        {
            get
            {
                ActivityHistogramsTableCell[] cells = this.table.GetCells(this.index, 1).Select(c => c.ChartValues == null ? c : c with { ChartValues = c.ChartValues.ToArray() }).ToArray();
                this.table.HideRows(this.index, 1);
                return cells;
            }
        }
    }

    /// <summary>
    /// The controller of the activity-histograms table: its columns, and one row per series of each
    /// activity, read from the repository. List views bound to Columns and Rows read them again on
    /// PropertyChanged.
    /// </summary>
    public sealed class ActivityHistogramsTableController : INotifyPropertyChanged
    {
        private readonly List<ActivityHistogramsTableColumnInfo> columns = new List<ActivityHistogramsTableColumnInfo>();
        private readonly List<int> actIds = new List<int>();
        private readonly List<ActivityHistogramsTableRow> rowBuffer = new List<ActivityHistogramsTableRow>();
        private readonly List<ActivityHistogramsTableColumn> columnBuffer = new List<ActivityHistogramsTableColumn>();
        private IActivityHistogramsDataRepository repository;
        private int seriesCount;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Every row of the table, in order.</summary>
        public ActivityHistogramsTableRowView[] Rows => Enumerable.Range(0, this.RowCount).Select(i => new ActivityHistogramsTableRowView(this, i)).ToArray();

        /// <summary>The columns as they are now (a new list each time, so a view bound to it sees the change).</summary>
        public IReadOnlyList<ActivityHistogramsTableColumnInfo> Columns => this.columns.ToArray();

        /// <summary>How many rows the table has: each activity once per series.</summary>
        public int RowCount => this.actIds.Count * this.seriesCount;

        /// <summary>Starts over on a new repository, with no columns and no rows.</summary>
        public void Init(IActivityHistogramsDataRepository repository)
        {
            this.repository = repository;
            this.columns.Clear();
            this.actIds.Clear();
            this.seriesCount = 0;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        public void AddColumns(List<ActivityHistogramsTableColumnInfo> columns, int seriesCount)
        {
            this.columns.AddRange(columns);
            this.seriesCount = seriesCount;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        /// <summary>Adds the activities, each with a row for every one of seriesCount series.</summary>
        public void AddRows(List<int> actIds, int seriesCount)
        {
            this.actIds.AddRange(actIds);
            this.seriesCount = seriesCount;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        /// <summary>Re-reads the series from the repository (their number and order) and redraws.</summary>
        public void Refresh()
        {
            this.seriesCount = this.repository.TimeSeriesCount;
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        /// <summary>The row at a position of the table: activities in order, their series below each other.</summary>
        public ActivityHistogramsTableRow GetRow(int index)
        {
            return new ActivityHistogramsTableRow(this.actIds[index / this.seriesCount], index % this.seriesCount);
        }

        /// <summary>The cells of count rows from firstRow on, at every column (see the repository's GetTableCells).</summary>
        public IReadOnlyList<ActivityHistogramsTableCell> GetCells(int firstRow, int count)
        {
            this.rowBuffer.Clear();
            for (int i = firstRow; i < firstRow + count; i++)
            {
                this.rowBuffer.Add(this.GetRow(i));
            }
            this.columnBuffer.Clear();
            foreach (ActivityHistogramsTableColumnInfo column in this.columns)
            {
                this.columnBuffer.Add(column.Column);
            }
            return this.repository.GetTableCells(this.rowBuffer, this.columnBuffer);
        }

        /// <summary>The view no longer shows count rows from firstRow on.</summary>
        public void HideRows(int firstRow, int count)
        {
            var hidden = new HashSet<int>();
            for (int i = firstRow; i < firstRow + count; i++)
            {
                hidden.Add(this.GetRow(i).ActId);
            }
            this.repository.OnRowsHidden(hidden);
        }
    }
}
