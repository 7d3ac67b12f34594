using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Da
{
    /// <summary>A command of the XER tools' dialogs: an action and when it may run.</summary>
    internal sealed class ToolCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public ToolCommand(Action execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute();
        }

        public void Execute(object parameter)
        {
            execute();
        }

        internal void raiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// What the view models of the XER tools' dialogs share: the XER files to read and their
    /// encoding, the busy flag that holds the dialog open while the tool runs, the status line,
    /// and the commands that choose the files and close the dialog.
    /// </summary>
    public abstract class XerToolVM : INotifyPropertyChanged
    {
        private int encodingIdx;
        private string[] inputPaths = new string[0];
        private bool isBusy;
        private string statusMessage = "";
        private readonly List<ToolCommand> commands = new List<ToolCommand>();

        protected XerToolVM(int encodingIdx)
        {
            this.encodingIdx = encodingIdx;
            BrowseFilesCommand = command(BrowseInputFiles, () => !IsBusy);
            CloseCommand = command(() => { if (TryExit()) { CloseRequested?.Invoke(false); } }, () => !IsBusy);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised with true to close the whole dataset screen, false for this dialog only.</summary>
        public event Action<bool> CloseRequested;

        /// <summary>The index into Types.encodings of the code page the XER files are read (and the merged ones written) in.</summary>
        public int EncodingIdx
        {
            get { return encodingIdx; }
            set { encodingIdx = value; changed(nameof(EncodingIdx)); }
        }

        /// <summary>The XER files (for the catalog also folders) to read.</summary>
        public string[] InputPaths
        {
            get { return inputPaths; }
            set { inputPaths = value ?? new string[0]; changed(nameof(InputPaths)); }
        }

        public bool IsBusy
        {
            get { return isBusy; }
            private set { isBusy = value; changed(nameof(IsBusy)); }
        }

        public string StatusMessage
        {
            get { return statusMessage; }
            private set { statusMessage = value; changed(nameof(StatusMessage)); }
        }

        public ICommand BrowseFilesCommand { get; }
        public ICommand CloseCommand { get; }

        /// <summary>Whether the dialog may close with the dataset screen: not while the tool runs.</summary>
        public bool TryClose()
        {
            return !IsBusy;
        }

        /// <summary>Whether the dialog may close on its own: not while the tool runs.</summary>
        public bool TryExit()
        {
            return !IsBusy;
        }

        public void BrowseInputFiles()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Filter = "XER files (*.xer)|*.xer|All files (*.*)|*.*" };
            if (dialog.ShowDialog() == true)
            {
                InputPaths = dialog.FileNames;
            }
        }

        /// <summary>A command of the dialog, told whenever a property changes.</summary>
        protected ICommand command(Action execute, Func<bool> canExecute)
        {
            var result = new ToolCommand(execute, canExecute);
            commands.Add(result);
            return result;
        }

        /// <summary>Runs work off the calling thread while IsBusy holds the dialog open, and reports it in StatusMessage.</summary>
        protected async Task run<T>(string busyMessage, Func<T> work, Func<T, string> doneMessage, string failedMessage)
        {
            if (IsBusy)
            {
                return;
            }
            IsBusy = true;
            StatusMessage = busyMessage;
            try
            {
                T result = await Task.Run(work);
                StatusMessage = doneMessage(result);
            }
            catch (Exception e)
            {
                StatusMessage = failedMessage + e.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        protected void changed(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            foreach (ToolCommand toolCommand in commands)
            {
                toolCommand.raiseCanExecuteChanged();
            }
        }
    }
}
