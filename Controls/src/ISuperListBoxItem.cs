/*
 * Declares what a SuperListBox row exposes to its template and code-behind: id, depth, collapse,
 * highlight and selection state, events for collapse, depth and child-count changes, and expand or
 * collapse calls reaching siblings, a level or descendants.
 */
using System;

namespace Controls
{
    /// <summary>
    /// What a row of a SuperListBox offers its item template and code-behind.
    /// </summary>
    public interface ISuperListBoxItem
    {
        int Id { get; }
        int Depth { get; }
        bool IsCollapsed { get; set; }
        bool IsHighlighted { get; }
        /// <summary>
        /// Lets a template tell the selected row apart from the lowest visible ancestor of a
        /// selected row.
        /// </summary>
        SuperListBoxItemSelectionState SelectionState { get; }

        event Action IsCollapsedChanged;
        event Action DepthChanged;
        event Action NumChildrenChanged;

        void Expand(SuperListBoxExpandCollapseTargets target = SuperListBoxExpandCollapseTargets.ItemOnly, int numDescendentLevels = 0);
        void Collapse(SuperListBoxExpandCollapseTargets target = SuperListBoxExpandCollapseTargets.ItemOnly, int numDescendentLevels = 0);
    }
}
