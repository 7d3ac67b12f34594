using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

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
}
