/*
 * Defines a vertical span type with overlap, growth, clipping and subtraction arithmetic. It also
 * defines a TextBlock subclass that cancels its own tooltip when its text is shown in full, and a
 * FrameworkElement with Mediator and Items dependency properties. Interval values from outside the
 * type are built through Create, which rejects negative heights. The arithmetic methods call the
 * private constructor directly and keep heights non-negative by clamping instead. The tooltip
 * check lays the text out as it would appear without limits and compares that size with the space
 * the element actually has.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Collections.Immutable;

namespace Controls
{
    /// <summary>
    /// A span on the Y axis that is half-open: it covers TopY up to but not including BottomY. The
    /// default value is an empty span at 0.
    /// </summary>
    internal struct Interval
    {
        public readonly double TopY;
        public readonly double Height;

        private Interval(double topY, double height)
        {
            this.TopY = topY;
            this.Height = height;
        }

        /// <summary>
        /// Validating factory: a negative height throws, and a zero height is accepted and gives an
        /// empty span.
        /// </summary>
        public static Interval Create(double topY, double height)
        {
            if (height < 0) throw new ArgumentException(nameof(height));
            return new(topY, height);
        }

        public double CenterY => this.TopY + 0.5 * this.Height;
        public double BottomY => this.TopY + this.Height;

        /// <summary>
        /// Empty spans never intersect anything. Spans that only touch, where one's bottom equals
        /// the other's top, do not intersect either, because both comparisons are strict.
        /// </summary>
        public bool Intersects(Interval w)
        {
            return this.Height > 0 && w.Height > 0 && w.BottomY > this.TopY && this.BottomY > w.TopY;
        }
        public bool Contains(double d)
        {
            // Half-open test: for [0,10), 0 is contained and 10 is not.
            return d >= this.TopY && d < this.BottomY;
        }

        // Does NOT clamp within parent interval, so result will have height >= 0
        public Interval Expand(double d)
        {
            // A negative d shrinks the span toward its center. With TopY 0, Height 10 and d = -7,
            // TopY becomes min(7, 5) = 5 and Height becomes max(-4, 0) = 0, so the span collapses
            // to its center instead of inverting.
            var topY = Math.Min(this.TopY - d, this.CenterY);
            var height = Math.Max(this.Height + 2 * d, 0);
            return new(topY, height);
        }

        // Assumes that w lies inside of this, so result will have height >= 0
        public Interval Intersect(Interval w)
        {
            var topY = Math.Max(this.TopY, w.TopY);
            // Clamping the bottom to at least the top keeps the height non-negative even for
            // disjoint inputs. For example, [0,10) with [12,15) gives top 12 and bottom max(12,
            // 10) = 12, an empty span at 12.
            var bottomY = Math.Max(topY, Math.Min(this.BottomY, w.BottomY));
            return new(topY, bottomY - topY);
        }
        /// <summary>
        /// The first item is the part of this above w, or the part below w when w covers the top.
        /// The second item holds the part below w only when w lies strictly inside this; in every
        /// other case it is default.
        /// </summary>
        public (Interval remaining, Interval removed) Subtract(Interval w)
        {
            // Case 1: this has no intersection with w, the result is this itself, and EMPTY for the removed portion
            if (!this.Intersects(w)) return (this, default);
            // Case 2: w starts inside this, so an upper part of this remains
            if (this.Contains(w.TopY))
            {
                // Case 2.1: w also ends inside this, so a lower part of this remains as well
                if (this.Contains(w.BottomY))
                {
                    // Example: this [0,10) and w [3,5) give ([0,3), [5,10)). Because Contains
                    // excludes BottomY, a w of [3,10) skips this branch and gives ([0,3),
                    // default).
                    return (new(this.TopY, w.TopY - this.TopY), new(w.BottomY, this.BottomY - w.BottomY));
                }
                // Otherwise, only the upper part remains
                return (new(this.TopY, w.TopY - this.TopY), default);
            }
            // Case 3: w ends inside this, so a lower part of this remains
            if (this.Contains(w.BottomY))
            {
                // Example: this [0,10) and w [-2,4) give ([4,10), default).
                return (new(w.BottomY, this.BottomY - w.BottomY), default);
            }
            // Otherwise, w covers all of this, so nothing of this remains
            return (new(this.TopY, 0), default);
        }
    }

    /// <summary>
    /// Marking the ToolTipOpening event as handled keeps the tooltip closed, so the tooltip shows
    /// only when the text does not fit the space the control has.
    /// </summary>
    public class TextBlockWithToolTipWhenTrimmed : TextBlock
    {
        protected override void OnToolTipOpening(ToolTipEventArgs e)
        {
            base.OnToolTipOpening(e);
            if (this.TextWrapping == TextWrapping.NoWrap)
            {
                if (double.IsNaN(this.Width))
                {
                    // Measuring against infinite space makes DesiredSize report the text's natural
                    // single-line width.
                    this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                }
                else
                {
                    var w = this.Width;
                    // An explicit Width would pin the measured width, so it is cleared for the
                    // measure and restored right after.
                    this.Width = double.NaN;
                    this.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                    this.Width = w;
                }
                // If the natural width is within the rendered width, nothing is trimmed.
                if (this.DesiredSize.Width <= this.ActualWidth) e.Handled = true;
            }
            else
            {
                // Empty text has nothing hidden, so the tooltip is suppressed.
                if (this.Text == "")
                {
                    e.Handled = true;
                    return;
                }
                System.Windows.Media.Typeface typeface = new System.Windows.Media.Typeface(this.FontFamily, this.FontStyle, this.FontWeight, this.FontStretch);
                // Rebuilds the text with the same font, culture, flow direction, size, brush and
                // DPI so that its wrapped size matches what this control lays out.
                var formattedText = new System.Windows.Media.FormattedText(
                            this.Text,
                            Thread.CurrentThread.CurrentCulture,
                            this.FlowDirection,
                            typeface,
                            this.FontSize,
                            this.Foreground,
                           VisualTreeHelper.GetDpi(this).PixelsPerDip)
                { LineHeight = this.LineHeight };
                // Wrapping at the rendered width makes Height report how tall the full text would
                // be.
                formattedText.MaxTextWidth = this.ActualWidth;
                // The text fits when all wrapped lines fit the rendered height and its MinWidth,
                // the widest run that cannot be broken, is no wider than the line width.
                if ((formattedText.Height <= this.ActualHeight) && formattedText.MinWidth <= formattedText.MaxTextWidth)
                {
                    e.Handled = true;
                }
            }
        }
    }

    internal class VirtualItemsControl : FrameworkElement
    {
        public static readonly DependencyProperty mediatorProperty =
            DependencyProperty.Register("Mediator", typeof(IVirtualItemsMediator), typeof(VirtualItemsControl), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty itemsProperty =
            DependencyProperty.Register("Items", typeof(System.Collections.IList), typeof(VirtualItemsControl), new FrameworkPropertyMetadata(null, onItemsChanged));

        private readonly System.Collections.Generic.Dictionary<Guid, double> itemHeights;
        private readonly System.Collections.Generic.Dictionary<Guid, int> templateIndices;

        public IVirtualItemsMediator Mediator
        {
            get { return (IVirtualItemsMediator)GetValue(mediatorProperty); }
            set { SetValue(mediatorProperty, value); }
        }
        public System.Collections.IList Items
        {
            get { return (System.Collections.IList)GetValue(itemsProperty); }
            set { SetValue(itemsProperty, value); }
        }

        /// <summary>
        /// The property-changed callback is static, so it casts the sender back and forwards the
        /// change to the instance handler.
        /// </summary>
        private static void onItemsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((VirtualItemsControl)sender).onItemsChanged();
        }
        public VirtualItemsControl()
        {
            this.itemHeights = new();
            this.templateIndices = new();
        }
        private void onItemsChanged()
        {

        }
    }
}
