/*
 * A TextBox that selects all of its text in two cases. The first is when focus arrives while Tab
 * is held and SelectAllOnTabIn is true. The second is when RequestSelectAll is set to true: the
 * box focuses itself, selects everything, then queues a reset to false so that a later true can
 * trigger it again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Controls
{
    public class SelectAllTextBox : TextBox
    {
        public bool RequestSelectAll
        {
            get { return (bool)GetValue(requestSelectAllProperty); }
            set { SetValue(requestSelectAllProperty, value); }
        }

        static void onRequestSelectAllPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((SelectAllTextBox)sender).onRequestSelectAllPropertyChanged();
        }

        /// <summary>
        /// The change callback runs only on an actual value change, so without the reset to false a
        /// second request of true would do nothing.
        /// </summary>
        public static readonly DependencyProperty requestSelectAllProperty =
            DependencyProperty.Register(nameof(RequestSelectAll), typeof(bool), typeof(SelectAllTextBox),
            new FrameworkPropertyMetadata(false, new PropertyChangedCallback(onRequestSelectAllPropertyChanged)));

        public bool SelectAllOnTabIn
        {
            get { return (bool)GetValue(selectAllOnTabInProperty); }
            set { SetValue(selectAllOnTabInProperty, value); }
        }

        public static readonly DependencyProperty selectAllOnTabInProperty =
            DependencyProperty.Register(nameof(SelectAllOnTabIn), typeof(bool), typeof(SelectAllTextBox),
            new FrameworkPropertyMetadata(false));

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            // Checks the Tab key's live state, so focus gained by mouse click or from code does
            // not select all.
            if (Keyboard.PrimaryDevice.IsKeyDown(Key.Tab) && this.SelectAllOnTabIn)
                this.SelectAll();
        }

        void onRequestSelectAllPropertyChanged()
        {
            if (RequestSelectAll)
            {
                Focus();
                SelectAll();
                // The reset to false is queued on the current thread's dispatcher instead of being
                // set inline, so it runs after this change notification has finished.
                Dispatcher.CurrentDispatcher.BeginInvoke(() => RequestSelectAll = false);
            }
        }

    }
}
