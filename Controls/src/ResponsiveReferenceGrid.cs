/*
 * Sorts the grid's current width into one of four size bands using up to three optional width
 * thresholds, so that bindings can change layout based on the band. The band flags are computed on
 * each read from ActualWidth and the threshold dependency properties, and nothing is cached. When
 * a threshold changes or the grid is resized, notifyAll raises PropertyChanged for every flag so
 * that bound targets read them again. Each band is tested only after the wider bands fail, so the
 * thresholds are read as descending widths.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Controls
{
    public class ResponsiveReferenceGrid : System.Windows.Controls.Grid, INotifyPropertyChanged
    {
        public double? Threshold1 
        {
            get => (double?)GetValue(threshold1Property);
            set => SetValue(threshold1Property, value);
        }
        /// <summary>
        /// The registration needs a static change callback, so this one forwards to the instance
        /// handler on the grid whose value changed.
        /// </summary>
        private static void onThreshold1Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((ResponsiveReferenceGrid)sender).onThreshold1Changed();
        /// <summary>
        /// The default value is null, which leaves this threshold unset.
        /// </summary>
        public static readonly DependencyProperty threshold1Property = 
            DependencyProperty.Register("Threshold1", typeof(double?), typeof(ResponsiveReferenceGrid), new FrameworkPropertyMetadata(null, onThreshold1Changed));

        public double? Threshold2
        {
            get => (double?)GetValue(threshold2Property);
            set => SetValue(threshold2Property, value);
        }
        private static void onThreshold2Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((ResponsiveReferenceGrid)sender).onThreshold2Changed();
        public static readonly DependencyProperty threshold2Property =
            DependencyProperty.Register("Threshold2", typeof(double?), typeof(ResponsiveReferenceGrid), new FrameworkPropertyMetadata(null, onThreshold2Changed));

        public double? Threshold3
        {
            get => (double?)GetValue(threshold3Property);
            set => SetValue(threshold3Property, value);
        }
        private static void onThreshold3Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((ResponsiveReferenceGrid)sender).onThreshold3Changed();
        public static readonly DependencyProperty threshold3Property =
            DependencyProperty.Register("Threshold3", typeof(double?), typeof(ResponsiveReferenceGrid), new FrameworkPropertyMetadata(null, onThreshold3Changed));

        /// <summary>
        /// Exactly one of the four band flags is true at a time. With thresholds 800, 500 and 300,
        /// a width of 600 gives IsSize1, and a width of 200 fails all three tests and gives
        /// IsSize3. A null Threshold1 makes IsSize0 true at any width.
        /// </summary>
        public bool IsSize0 => Threshold1 is null || ActualWidth > Threshold1;
        public bool IsSize1 => !IsSize0 && (Threshold2 is null || ActualWidth > Threshold2);
        public bool IsSize2 => !IsSize0 && !IsSize1 && (Threshold3 is null || ActualWidth > Threshold3);
        public bool IsSize3 => !IsSize0 && !IsSize1 && !IsSize2;

        /// <summary>
        /// Band 0 is the widest, so every band counts as band 0 or smaller, and in the same way
        /// every band counts as band 3 or larger.
        /// </summary>
        public bool IsSize0OrSmaller => true;
        public bool IsSize1OrSmaller => IsSize1 || IsSize2 || IsSize3;
        public bool IsSize2OrSmaller => IsSize2 || IsSize3;
        public bool IsSize3OrSmaller => IsSize3;

        public bool IsSize0OrLarger => IsSize0;
        public bool IsSize1OrLarger => IsSize0 || IsSize1;
        public bool IsSize2OrLarger => IsSize0 || IsSize1 || IsSize2;
        public bool IsSize3OrLarger => true;

        /// <summary>
        /// The flags have no stored values, so each one must be announced by name for bindings to
        /// pick up a new result.
        /// </summary>
        private void notifyAll()
        {
            SignalPropertyChanged(nameof(IsSize0));
            SignalPropertyChanged(nameof(IsSize1));
            SignalPropertyChanged(nameof(IsSize2));
            SignalPropertyChanged(nameof(IsSize3));

            SignalPropertyChanged(nameof(IsSize0OrSmaller));
            SignalPropertyChanged(nameof(IsSize1OrSmaller));
            SignalPropertyChanged(nameof(IsSize2OrSmaller));
            SignalPropertyChanged(nameof(IsSize3OrSmaller));

            SignalPropertyChanged(nameof(IsSize0OrLarger));
            SignalPropertyChanged(nameof(IsSize1OrLarger));
            SignalPropertyChanged(nameof(IsSize2OrLarger));
            SignalPropertyChanged(nameof(IsSize3OrLarger));
        }

        private void onThreshold1Changed() => notifyAll();
        private void onThreshold2Changed() => notifyAll();
        private void onThreshold3Changed() => notifyAll();

        /// <summary>
        /// ActualWidth follows the render size, so a resize can move the grid into another band.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            notifyAll();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Assigns the field and raises PropertyChanged under the calling property's name, without
        /// comparing against the old value.
        /// </summary>
        protected void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

        protected void SignalPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
