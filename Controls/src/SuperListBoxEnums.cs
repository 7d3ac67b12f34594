using System;

namespace Controls
{
    /// <summary>
    /// The booleans of a SuperListBoxItem packed into one byte, one bit each.
    /// </summary>
    [Flags]
    public enum SuperListBoxItemFlags : byte
    {
        None = 0,
        IsSelectable = 1,
        IsHighlightable = 2,
        IsHighlighted = 4,
        IsCollapsed = 8,
        IsFilteredOut = 16,
    }

    /// <summary>
    /// Who caused a selection or highlight change: code through the API, or the user.
    /// </summary>
    public enum SuperListBoxInteractionSource
    {
        API,
        User,
    }

    /// <summary>
    /// How a walk up or down the list treats parents.
    /// </summary>
    public enum SuperListBoxTreeMode
    {
        IncludeAll,
        SkipParentsWithVisibleChildren,
    }

    /// <summary>
    /// Whether a walk up or down the list skips rows that cannot be selected.
    /// </summary>
    public enum SuperListBoxSelectableMode
    {
        IncludeUnselectableItems,
        SkipUnselectableItems,
    }

    /// <summary>
    /// How Select moves the viewport.
    /// </summary>
    public enum SuperListBoxSelectionOffsetMode
    {
        NoViewportTracking,
        UseStoredOffset,
        SeekCenter,
        TrackCenter,
        TrackCenterSubtree,
    }

    /// <summary>
    /// Where an expand or collapse starts: the item, the item and its siblings (from its parent),
    /// or the whole level of the item.
    /// </summary>
    public enum SuperListBoxExpandCollapseTargets
    {
        ItemOnly,
        ItemAndSiblings,
        ItemLevel,
    }

    /// <summary>
    /// Selection state of a row presenter, for row templates.
    /// </summary>
    public enum SuperListBoxItemSelectionState
    {
        NoSelection,
        Selected,
        LowestVisibleAncestorOfSelected,
    }

    /// <summary>
    /// Which drag gestures a drag manager offers: between rows, onto a row, or both.
    /// </summary>
    [Flags]
    public enum SuperListBoxDragModes
    {
        None = 0,
        Between = 1,
        Onto = 2,
    }
}
