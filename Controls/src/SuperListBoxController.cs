/*
 * A facade that callers can create and configure before any SuperListBox exists. The list box
 * registers itself through AttachController and leaves through DetachController, and the matching
 * events tell callers when commands become usable. Commands and queries either check ListBox and
 * throw InvalidOperationException while detached, or pass through an overload that does. The state
 * getters fall back to defaults instead of throwing. Single-id overloads write into one
 * preallocated buffer per element type, and the "All" commands call the opposite operation with an
 * empty id set and the "other ids" flag set. The internal Signal methods let the list box raise
 * this class's public events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Controls
{
    public class SuperListBoxController
    {
        /// <summary>
        /// Message for the InvalidOperationException thrown by every guarded method while no list
        /// box is attached.
        /// </summary>
        private static readonly string MissingListBoxMsg = "This SuperListBoxController is not yet attached to a SuperListBox. " +
            "Make sure not to issue commands to the controller before the controller's binding has resolved.";

        /// <summary>
        /// Shared empty set: HighlightedIds returns it while detached, and the All commands pass it
        /// as "no ids".
        /// </summary>
        private readonly int[] emptyIntArray;
        /// <summary>
        /// One-element buffer reused by every single-id overload. Each call overwrites element 0
        /// and forwards the same array instance, so its content is only meaningful during that
        /// call.
        /// </summary>
        private readonly int[] singletonIntArray;
        /// <summary>
        /// Same reuse pattern as the int buffer, for single (id, templateId) updates.
        /// </summary>
        private readonly (int, int)[] singletonIntTupleArray;
        /// <summary>
        /// Same reuse pattern, for single (id, isHighlightable) updates.
        /// </summary>
        private readonly (int, bool)[] singletonBoolTupleArray;
        /// <summary>
        /// Same reuse pattern, for single (id, dataContext) updates.
        /// </summary>
        private readonly (int, object)[] singletonObjectTupleArray;

        /// <summary>
        /// Never null: the constructor fills it in and the setter rejects null.
        /// </summary>
        private SuperListBoxInteractionOptions interactionOptions;

        /// <summary>
        /// Kept even while detached so that AttachController can hand it to a list box that
        /// attaches later.
        /// </summary>
        internal ISuperListBoxDynamicDataContextSource dynamicDataContextSource;
        private SuperListBox ListBox { get; set; }

        public SuperListBoxController()
        {
            this.emptyIntArray = new int[0];
            this.singletonIntArray = new int[1];
            this.singletonIntTupleArray = new (int, int)[1];
            this.singletonBoolTupleArray = new (int, bool)[1];
            this.singletonObjectTupleArray = new (int, object)[1];

            this.interactionOptions = new SuperListBoxInteractionOptions();
        }

        public ISuperListBoxDynamicDataContextSource DynamicDataContextSource
        {
            get { return this.dynamicDataContextSource; }
            set
            {
                this.dynamicDataContextSource = value;
                // The value is always stored, but it is pushed only when a list box is attached
                // and the value is non-null; assigning null is not forwarded to the list box.
                if (this.ListBox != null && value != null)
                {
                    this.ListBox.DynamicDataContextSource = value;
                }
            }
        }

        public bool IsAttached => this.ListBox != null;

        public event Action ControllerAttached;
        public event Action ControllerDetached;
        
        /// <summary>
        /// Events can be raised only inside this class, and the shown code raises these four only
        /// through the Signal methods below.
        /// </summary>
        public event Action<SuperListBoxInteractionSource> SelectionChanged;
        public event Action<SuperListBoxInteractionSource> HighlightsChanged;
        public event Action MouseOverChanged;
        public event Action<SuperListBoxItemExpandedOrCollapsedByUserArgs> ItemExpandedOrCollapsedByUser;

        /// <summary>
        /// ListBox is set before the event fires, so handlers of ControllerAttached can issue
        /// commands immediately without hitting the detached exception.
        /// </summary>
        internal void AttachController(SuperListBox listBox)
        {
            this.ListBox = listBox;
            if (this.dynamicDataContextSource != null)
            {
                this.ListBox.DynamicDataContextSource = this.dynamicDataContextSource;
            }
            this.ControllerAttached?.Invoke();
        }

        /// <summary>
        /// ListBox is cleared before the event fires, so handlers already see IsAttached as false
        /// and any command they issue throws.
        /// </summary>
        internal void DetachController()
        {
            this.ListBox = null;
            this.ControllerDetached?.Invoke();
        }

        /// <summary>
        /// The list box calls these to raise the public events; with no subscribers they do
        /// nothing.
        /// </summary>
        internal void SignalSelectionChanged(SuperListBoxInteractionSource source)
        {
            this.SelectionChanged?.Invoke(source);
        }

        internal void SignalHighlightsChanged(SuperListBoxInteractionSource source)
        {
            this.HighlightsChanged?.Invoke(source);
        }

        internal void SignalMouseOverChanged()
        {
            this.MouseOverChanged?.Invoke();
        }

        internal void SignalItemExpandedOrCollapsedByUser(SuperListBoxItemExpandedOrCollapsedByUserArgs args)
        {
            this.ItemExpandedOrCollapsedByUser?.Invoke(args);
        }

        public SuperListBoxInteractionOptions InteractionOptions
        {
            get => this.interactionOptions;
            // Rejects null so that the field keeps its non-null rule.
            set => this.interactionOptions = value ?? throw new ArgumentNullException(nameof(this.InteractionOptions));
        }

        /// <summary>
        /// Plain stored property; it is not checked against or pushed to the list box.
        /// </summary>
        public ISuperListBoxDragManager DragManager { get; set; }

        // Get state
        public int? SelectedId { get => this.ListBox?.SelectedId; }
        /// <summary>
        /// These getters never throw: while detached they yield null, the shared empty array, or 0.
        /// </summary>
        public int? MouseOverId { get => this.ListBox?.MouseOverRowId; }
        public IReadOnlyList<int> HighlightedIds { get => this.ListBox?.HighlightedIds ?? emptyIntArray; }
        public int Count { get => this.ListBox?.Count ?? 0; }
        public double ViewportTopY { get => this.ListBox?.ViewportTopY ?? 0; }

        // Modify list (Children)
        public void InsertAtOrdered(IEnumerable<SuperListBoxItem> items, int orderIndex, int? itemsLengthHint)
        {
            // itemsLengthHint is forwarded unchanged; this overload does no counting of its own.
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.InsertAtOrdered(items, orderIndex, itemsLengthHint);
        }
        public void InsertAtOrdered(SuperListBoxItem item, int orderIndex)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            // Wraps the single item in a one-element sequence with a length hint of 1 instead of
            // using a shared buffer.
            this.ListBox.InsertAtOrdered(Enumerable.Repeat(item, 1), orderIndex, 1);
        }
        public void AddRange(IEnumerable<SuperListBoxItem> items)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.AddRange(items);
        }

        public void Insert(SuperListBoxItemSegments segments)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.Insert(segments);
        }
        public void Remove(IReadOnlyCollection<int> ids)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.Remove(ids);
        }
        public void InsertAndRemove(SuperListBoxItemSegments segmentsToInsert, IReadOnlyCollection<int> idsToRemove)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.InsertAndRemove(segmentsToInsert, idsToRemove);
        }
        /// <summary>
        /// The guard runs before the buffer write, so a detached call throws without touching the
        /// buffer.
        /// </summary>
        public void Remove(int id)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.singletonIntArray[0] = id;
            this.ListBox.Remove(this.singletonIntArray);
        }
        public void Clear()
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.Clear();
        }

        // Modify ordering
        public void UpdateOrderAndFilter(ReadOnlySpan<int> encoding)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            // The span is forwarded as-is; this class does not read the encoding.
            this.ListBox.UpdateOrderAndFilter(encoding);
        }
        public void ReorderChildren(int? parentId, IEnumerable<int> orderedChildIds)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.ReorderChildren(parentId, orderedChildIds);
        }

        // Query list
        internal int GetIndex(int id)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetIndex(id);
        }
        internal int GetIdAt(int index)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetIdAt(index);
        }
        /// <summary>
        /// Fills a list the caller owns, so the caller can reuse the same list across calls.
        /// </summary>
        public void CollectOrderedIds(List<int> output)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.CollectOrderedIds(output);
        }
        public int GetIdByVisibleIndex(int visibleIndex)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetIdByVisibleIndex(visibleIndex);
        }
        public int GetOrderIndex(int id)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetOrderIndex(id);
        }
        public int GetIdByOrderIndex(int orderIndex)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetIdByOrderIndex(orderIndex);
        }
        public int? GetVisibleIndex(int id)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetVisibleIndex(id);
        }
        public int GetDepth(int id)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetDepth(id);
        }
        public int GetTemplateId(int id)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetTemplateId(id);
        }
        public int? GetParentId(int id)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetParentId(id);
        }
        public object GetDataContext(int id)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetDataContext(id);
        }

        public bool GetIsCollapsed(int id)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetIsCollapsed(id);
        }
        public bool HasCollapsedAncestor(int id)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.HasCollapsedAncestor(id);
        }
        public bool GetIsFilteredOut(int id)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetIsFilteredOut(id);
        }
        public bool GetIsVisible(int id)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetIsVisible(id);
        }

        // Useful queries
        public IReadOnlyList<int> GetAllCollapsedRowIds()
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetAllCollapsedRowIds();
        }
        /// <summary>
        /// The attachment check runs when the method is called, not when the sequence is
        /// enumerated, because this method is not an iterator.
        /// </summary>
        public IEnumerable<int> GetItemIdsUpwardBefore(int id, SuperListBoxTreeMode treeMode, SuperListBoxSelectableMode selectableMode)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetItemIdsUpwardBefore(id, treeMode, selectableMode);
        }
        public IEnumerable<int> GetItemIdsDownwardAfter(int id, SuperListBoxTreeMode treeMode, SuperListBoxSelectableMode selectableMode)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            return this.ListBox.GetItemIdsDownwardAfter(id, treeMode, selectableMode);
        }

        // Commands (mutates state)
        public void StoreCurrentSelectionOffset()
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.StoreCurrentSelectionOffset();
        }
        public void Select(int? id, SuperListBoxSelectionOffsetMode mode, bool requestFocus)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.Select(id, mode, requestFocus);
        }
        public void ScrollToTop()
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.ScrollToTop();
        }
        public void ScrollToBottom()
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.ScrollToBottom();
        }
        /// <summary>
        /// Writes the buffer and delegates; the guard in the collection overload throws if the
        /// controller is detached.
        /// </summary>
        public void Highlight(int id, bool removeHighlightFromOtherIds)
        {
            this.singletonIntArray[0] = id;
            this.Highlight(this.singletonIntArray, removeHighlightFromOtherIds);
        }
        public void Highlight(IEnumerable<int> ids, bool removeHighlightFromOtherIds)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.Highlight(ids, removeHighlightFromOtherIds);
        }
        public void HighlightAll()
        {
            // Highlighting everything is expressed as removing the highlight from no ids while
            // highlighting all other ids.
            this.RemoveHighlight(this.emptyIntArray, highlightOtherIds: true);
        }
        public void RemoveHighlight(int id, bool highlightOtherIds)
        {
            this.singletonIntArray[0] = id;
            this.RemoveHighlight(this.singletonIntArray, highlightOtherIds);
        }
        public void RemoveHighlight(IEnumerable<int> ids, bool highlightOtherIds)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.RemoveHighlight(ids, highlightOtherIds);
        }
        public void RemoveHighlightFromAll()
        {
            // Removing every highlight is expressed as highlighting no ids while removing the
            // highlight from all other ids.
            this.Highlight(this.emptyIntArray, removeHighlightFromOtherIds: true);
        }
        public void FilterOut(int id, bool filterInOtherIds)
        {
            this.singletonIntArray[0] = id;
            this.FilterOut(this.singletonIntArray, filterInOtherIds);
        }
        public void FilterOut(IEnumerable<int> ids, bool filterInOtherIds)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.FilterOut(ids, filterInOtherIds);
        }
        public void FilterOutAll()
        {
            // Filtering out everything is expressed as filtering in no ids while filtering out all
            // others.
            this.FilterIn(this.emptyIntArray, filterOutOtherIds: true);
        }
        public void FilterIn(int id, bool filterOutOtherIds)
        {
            this.singletonIntArray[0] = id;
            this.FilterIn(this.singletonIntArray, filterOutOtherIds);
        }
        public void FilterIn(IEnumerable<int> ids, bool filterOutOtherIds)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.FilterIn(ids, filterOutOtherIds);
        }
        public void FilterInAll()
        {
            // Filtering in everything is expressed as filtering out no ids while filtering in all
            // others.
            this.FilterOut(this.emptyIntArray, filterInOtherIds: true);
        }
        public void Expand(int id, bool collapseOtherIds)
        {
            this.singletonIntArray[0] = id;
            this.Expand(this.singletonIntArray, collapseOtherIds);
        }
        public void Expand(IEnumerable<int> ids, bool collapseOtherIds)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.Expand(ids, collapseOtherIds);
        }
        public void ExpandAll()
        {
            // Expanding everything is expressed as collapsing no ids while expanding all others.
            this.Collapse(this.emptyIntArray, expandOtherIds: true);
        }
        public void Collapse(int id, bool expandOtherIds)
        {
            this.singletonIntArray[0] = id;
            this.Collapse(this.singletonIntArray, expandOtherIds);
        }
        public void Collapse(IEnumerable<int> ids, bool expandOtherIds)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.Collapse(ids, expandOtherIds);
        }
        public void CollapseAll()
        {
            // Collapsing everything is expressed as expanding no ids while collapsing all others.
            this.Expand(this.emptyIntArray, collapseOtherIds: true);
        }
        public void UpdateTemplateId(int id, int templateId)
        {
            // Packs the pair into the reused one-element tuple buffer before the guarded batch
            // call.
            this.singletonIntTupleArray[0] = (id, templateId);
            this.UpdateTemplateIds(this.singletonIntTupleArray);
        }
        public void UpdateTemplateIds(IEnumerable<(int id, int templateId)> updates)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.UpdateTemplateIds(updates);
        }
        public void UpdateDataContext(int id, object dataContext)
        {
            // Same one-element buffer pattern, here for a single data-context update.
            this.singletonObjectTupleArray[0] = (id, dataContext);
            this.UpdateDataContext(this.singletonObjectTupleArray);
        }
        public void UpdateDataContext(IEnumerable<(int id, object dataContext)> updates)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.UpdateDataContext(updates);
        }
        public void UpdateIsHighlightable(int id, bool isHighlightable)
        {
            // Same one-element buffer pattern, here for a single highlightable update.
            this.singletonBoolTupleArray[0] = (id, isHighlightable);
            this.UpdateIsHighlightable(this.singletonBoolTupleArray);
        }
        public void UpdateIsHighlightable(IEnumerable<(int id, bool isHighlightable)> updates)
        {
            if (this.ListBox is null) throw new InvalidOperationException(MissingListBoxMsg);
            this.ListBox.UpdateIsHighlightable(updates);
        }
    }
}
