/*
 * Immutable description of one list item: its id, optional parent id, template id, data context,
 * and five boolean states packed into a single flags value. Only the id and data context are
 * required; every other constructor argument has a default.
 */
namespace Controls
{
    public readonly struct SuperListBoxItem
    {
        private readonly int id;
        private readonly int? parentId;
        private readonly int templateId;
        private readonly object dataContext;
        /// <summary>
        /// The five booleans are stored as bits of one flags value, and each Is getter tests its
        /// own bit against zero.
        /// </summary>
        private readonly SuperListBoxItemFlags flags;

        public SuperListBoxItem(int id, object dataContext, int? parentId = null, int templateId = 0, bool isSelectable = false, bool isHighlightable = false, bool isHighlighted = false, bool isCollapsed = false, bool isFilteredOut = false)
        {
            this.id = id;
            this.dataContext = dataContext;
            this.parentId = parentId;
            this.templateId = templateId;
            // Each true argument contributes its flag's bit and each false one contributes None;
            // the bits are OR-ed as bytes and cast back. For example, isSelectable and isCollapsed
            // set gives IsSelectable | IsCollapsed.
            this.flags =
                (SuperListBoxItemFlags)
                (
                    (isSelectable ? (byte)SuperListBoxItemFlags.IsSelectable : (byte)SuperListBoxItemFlags.None) |
                    (isHighlightable ? (byte)SuperListBoxItemFlags.IsHighlightable : (byte)SuperListBoxItemFlags.None) |
                    (isHighlighted ? (byte)SuperListBoxItemFlags.IsHighlighted : (byte)SuperListBoxItemFlags.None) |
                    (isCollapsed ? (byte)SuperListBoxItemFlags.IsCollapsed : (byte)SuperListBoxItemFlags.None) |
                    (isFilteredOut ? (byte)SuperListBoxItemFlags.IsFilteredOut : (byte)SuperListBoxItemFlags.None)
                );
        }

        public int Id => this.id;
        public object DataContext => this.dataContext;
        public int? ParentId => this.parentId;
        public int TemplateId => this.templateId;
        public bool IsSelectable => (this.flags & SuperListBoxItemFlags.IsSelectable) != 0;
        public bool IsHighlightable => (this.flags & SuperListBoxItemFlags.IsHighlightable) != 0;
        public bool IsHighlighted => (this.flags & SuperListBoxItemFlags.IsHighlighted) != 0;
        public bool IsCollapsed => (this.flags & SuperListBoxItemFlags.IsCollapsed) != 0;
        public bool IsFilteredOut => (this.flags & SuperListBoxItemFlags.IsFilteredOut) != 0;

        /// <summary>
        /// default(SuperListBoxItem) has a null data context and so counts as invalid. An item
        /// built with a null data context is invalid too.
        /// </summary>
        internal bool IsValid => this.dataContext is not null;

        /// <summary>
        /// One-line dump of every field, with the flag states shown as booleans.
        /// </summary>
        public override string ToString()
        {
            return $"{id}: p={parentId}, t={templateId}, sel={IsSelectable}, hble={IsHighlightable}, h={IsHighlighted}, col={IsCollapsed}, fil={IsFilteredOut}, dc={DataContext}";
        }
    }
}
