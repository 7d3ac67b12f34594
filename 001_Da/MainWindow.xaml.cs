using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Da.Shared;

namespace Da
{
    /// <summary>The main window: its content binds to the names of Program.bindings.</summary>
    public partial class MainWindow : Window
    {
        private bool closing;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closing from the title bar goes through SaveAndClose, as its binding sends it: ShutDown
        /// saves the cache, then CloseApp shuts the application down, which closes the window
        /// whatever this answers.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            e.Cancel = true;
            if (!closing)
            {
                closing = true;
                ((ICommand)((dynamic)DataContext).SaveAndClose).Execute(null);
            }
            base.OnClosing(e);
        }
    }

    /// <summary>
    /// A pane's state as the size of its grid row or column: its size while open, nothing while
    /// closed; a pane dragged to nothing is closed.
    /// </summary>
    public sealed class PaneSizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is ScreenPaneState state && state.IsExpanded ? new GridLength(state.Size) : new GridLength(0);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
            new ScreenPaneState(((GridLength)value).Value > 0, ((GridLength)value).Value);
    }
}
