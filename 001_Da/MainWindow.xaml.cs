using System.Windows;
using System.Windows.Input;

namespace Da
{
    /// <summary>The main window: its content binds to the names of Program.bindings.</summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>The paths dropped on an element go to the command bound to its Tag (the dataset screen's DropFiles).</summary>
        private void DropFilesOnTag(object sender, DragEventArgs e)
        {
            var command = (ICommand)((FrameworkElement)sender).Tag;
            object paths = e.Data.GetData(DataFormats.FileDrop);
            if (command.CanExecute(paths))
            {
                command.Execute(paths);
            }
        }
    }
}
