/*
 * Declares drag rules: a mode, checks on whether an item may be dragged, between or onto which
 * items, and the two drop actions.
 */
namespace Controls
{
    public interface ISuperListBoxDragManager
    {
        SuperListBoxDragModes Mode { get; }
        (bool, string) IsDraggable(int id);
        (bool, string, string) IsLegalToDragBetween(int dragId, int? beforeId, int? afterId);
        (bool, string, string) IsLegalToDragOnto(int dragId, int targetId);
        void DragBetween(int dragId, int? beforeId, int? afterId);
        void DragOnto(int dragId, int targetId);
    }
}
