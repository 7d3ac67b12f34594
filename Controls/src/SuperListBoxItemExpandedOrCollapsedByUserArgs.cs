/*
 * Immutable payload for the ItemExpandedOrCollapsedByUser event. It carries the item acted on, its
 * WasItemCollapsed flag, the target kind, the number of descendant levels and the affected ids.
 */
using System.Collections.Generic;

namespace Controls
{
    public struct SuperListBoxItemExpandedOrCollapsedByUserArgs
    {
        public int ItemId { get; }
        public bool WasItemCollapsed { get; }
        public SuperListBoxExpandCollapseTargets Target { get; }
        public int NumDescendentLevels { get; }
        /// <summary>
        /// Stored exactly as passed; a default instance leaves it null.
        /// </summary>
        public IReadOnlyCollection<int> AffectedIds { get; }

        public SuperListBoxItemExpandedOrCollapsedByUserArgs(int itemId, bool wasItemCollapsed, SuperListBoxExpandCollapseTargets target, int numDescendentLevels, IReadOnlyCollection<int> affectedIds)
        {
            this.ItemId = itemId;
            this.WasItemCollapsed = wasItemCollapsed;
            this.Target = target;
            this.NumDescendentLevels = numDescendentLevels;
            this.AffectedIds = affectedIds;
        }
    }
}
