using System.Windows;

namespace Da
{
    /// <summary>The main window: its content binds to the names of Program.bindings.</summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
