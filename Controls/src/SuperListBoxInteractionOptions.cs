/*
 * Holds init-only mouse button and modifier settings for highlighting and selection; highlighting
 * has no button by default, while selection defaults to the left button.
 */
using System.Windows;
using System.Windows.Input;

namespace Controls
{
    public class SuperListBoxInteractionOptions
    {
        public MouseButton? HighlightButton { get; init; }
        public ModifierKeys HighlightModifiers { get; init; }

        public MouseButton? SelectionButton { get; init; } = MouseButton.Left;
        public ModifierKeys SelectionModifiers { get; init; }
    }
}
