/*
 * Lays out children left to right in a single row, first come first served. Each child is measured
 * and arranged with only the width that the earlier children left over. Once the width is used up,
 * later children get zero width. Every child gets the panel's full height.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Controls
{
    public class StackPanelFCFS : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            double totalWidth = 0, maxHeight = 0;
            var width = availableSize.Width;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(width, availableSize.Height));
                // Example: with 100 available and children wanting 60 and 70, the second child is
                // offered 40, and the remaining width never drops below 0.
                width = Math.Max(0, width - child.DesiredSize.Width);
                totalWidth += child.DesiredSize.Width;
                maxHeight = Math.Max(maxHeight, child.DesiredSize.Height);
            }
            // totalWidth sums the desired widths, so it is clamped here to the available size.
            return new Size(
                Math.Min(availableSize.Width, totalWidth),
                Math.Min(availableSize.Height, maxHeight));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double right = 0;
            double width = finalSize.Width;

            // Allocate positive space from the start to the end, and
            // grant zero space to the items left once it runs out.
            foreach (UIElement element in InternalChildren)
            {
                if (width == 0)
                {
                    element.Arrange(new Rect(right, 0, 0, finalSize.Height));
                    continue;
                }
                // Alignment not implemented.
                var rect = new Rect(right, 0, Math.Min(width, element.DesiredSize.Width), finalSize.Height);
                element.Arrange(rect);
                right += rect.Width;
                width = Math.Max(0, width - rect.Width);
            }
            // The base implementation returns finalSize, so the panel claims all the space it was
            // given.
            return base.ArrangeOverride(finalSize);
        }
    }
}
