using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Annotations;
using Da.Shared;
using Microsoft.FSharp.Core;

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

        /// <summary>A table's selected row (the Gantt's, selected there or in another view) scrolls into view, and with it its bar.</summary>
        private void ScrollToSelectedRow(object sender, SelectionChangedEventArgs e)
        {
            var grid = (DataGrid)sender;
            if (grid.SelectedItem != null)
            {
                grid.ScrollIntoView(grid.SelectedItem);
            }
        }
    }

    /// <summary>
    /// The command parameter of a network node from its activity id: a Select click for
    /// NetworkNodeClicked, or with ConverterParameter "Gantt" the activity (ValueSome) for
    /// GanttActivityRequested.
    /// </summary>
    public sealed class NetworkNodeParameter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            !(value is int id) ? null
            : "Gantt".Equals(parameter) ? FSharpValueOption<int>.NewValueSome(id)
            : (object)new NodeClickParameters(NodeClickType.Select, id);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    /// <summary>The choices of the analysis target: the project finish, then each activity as the pickers show it.</summary>
    public sealed class TargetChoices : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is ActivityViews activities ? new[] { ElementHandle.ProjectFinish }.Concat(activities.views.Select(Program.handleOf)).ToArray() : null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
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

    /// <summary>A width of GanttColumns (pixels) as its table column's width, and back when the column is resized.</summary>
    public sealed class ColumnWidthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is double width ? new DataGridLength(width) : DataGridLength.Auto;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => ((DataGridLength)value).Value;
    }
}
