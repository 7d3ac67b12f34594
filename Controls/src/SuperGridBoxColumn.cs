namespace Controls
{
    /// <summary>
    /// A column of a SuperGridBox.
    /// </summary>
    public sealed class SuperGridBoxColumn
    {
        /// <param name="id">The column id that the data source's cells name.</param>
        /// <param name="displayName">The header text; a line break gives a two-line header.</param>
        /// <param name="headerTemplateId">The header is drawn with the resource
        /// SuperGridBoxHeaderTemplate{id} when there is one; otherwise, or when null, as text.</param>
        /// <param name="scrollIndex">Null keeps the column frozen at the left of the grid. Otherwise the
        /// column scrolls sideways, in the order of this index.</param>
        /// <param name="cellTemplateId">The cells are drawn with the resource
        /// SuperGridBoxCellTemplate{id} when there is one; otherwise their content is shown as text.</param>
        /// <param name="width">The width of the column.</param>
        public SuperGridBoxColumn(int id, string displayName, int? headerTemplateId, int? scrollIndex, int cellTemplateId, double width)
        {
            this.Id = id;
            this.DisplayName = displayName;
            this.HeaderTemplateId = headerTemplateId;
            this.ScrollIndex = scrollIndex;
            this.CellTemplateId = cellTemplateId;
            this.Width = width;
        }

        public int Id { get; }
        public string DisplayName { get; }
        public int? HeaderTemplateId { get; }
        public int? ScrollIndex { get; }
        public int CellTemplateId { get; }
        public double Width { get; }
        public bool IsFrozen => !this.ScrollIndex.HasValue;
    }
}
