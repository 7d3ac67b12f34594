using System;
using System.Collections.Generic;

namespace Controls
{
    /// <summary>
    /// The controller of a SuperGridBox: its columns, the source of its cells, and its rows.
    /// The grid bound to it follows every change.
    /// </summary>
    public class SuperGridBoxController
    {
        private readonly List<SuperGridBoxColumn> columns;
        private ISuperGridBoxDataSource dataSource;
        private SuperListBoxController rows;

        public SuperGridBoxController()
        {
            this.columns = new();
        }

        /// <summary>
        /// The rows of the grid. Made on first use, since a list controller needs WPF.
        /// </summary>
        public SuperListBoxController Rows => this.rows ??= new SuperListBoxController();

        /// <summary>
        /// Answers the cells of the rows that come into view.
        /// </summary>
        public ISuperGridBoxDataSource DataSource
        {
            get => this.dataSource;
            set
            {
                this.dataSource = value;
                this.DataSourceChanged?.Invoke();
            }
        }

        public IReadOnlyList<SuperGridBoxColumn> Columns => this.columns;

        internal event Action ColumnsChanged;
        internal event Action DataSourceChanged;

        public void AddColumns(IEnumerable<SuperGridBoxColumn> columns)
        {
            this.columns.AddRange(columns);
            this.ColumnsChanged?.Invoke();
        }

        public void ClearColumns()
        {
            this.columns.Clear();
            this.ColumnsChanged?.Invoke();
        }
    }
}
