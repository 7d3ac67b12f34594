using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Da
{
    public static partial class DatasetManagement
    {
        /// <summary>
        /// The view model of the schedule merge dialog: the sub-projects' XER files, their
        /// encoding, the merged project's id and name, the output kind and folder, and the commands
        /// that choose them and run the merge.
        /// </summary>
        public sealed class ScheduleMergeVM : INotifyPropertyChanged
        {
            private int encodingIdx;
            private string[] inputPaths = new string[0];
            private string outputFolder = "";
            private string mergedProjectId = "MERGED";
            private string mergedProjectName = "Merged Project";
            private ScheduleMerge.OutputKind outputKind = ScheduleMerge.OutputKind.XerPerDataDate;
            private bool isBusy;
            private string statusMessage = "";

            public ScheduleMergeVM(int encodingIdx)
            {
                this.encodingIdx = encodingIdx;
                MergeCommand = new ToolCommand(() => { _ = MergeAsync(); }, () => !IsBusy && InputPaths.Length > 0 && OutputFolder.Length > 0 && MergedProjectId.Length > 0);
                BrowseFilesCommand = new ToolCommand(BrowseInputFiles, () => !IsBusy);
                BrowseOutputCommand = new ToolCommand(BrowseOutputFolder, () => !IsBusy);
                CloseCommand = new ToolCommand(() => { if (TryExit()) { CloseRequested?.Invoke(false); } }, () => !IsBusy);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>Raised with true to close the whole dataset screen, false for this dialog only.</summary>
            public event Action<bool> CloseRequested;

            /// <summary>The index into Types.encodings of the code page the files are read and written in.</summary>
            public int EncodingIdx
            {
                get { return encodingIdx; }
                set { encodingIdx = value; changed(nameof(EncodingIdx)); }
            }

            /// <summary>The XER files of the sub-projects' snapshots.</summary>
            public string[] InputPaths
            {
                get { return inputPaths; }
                set { inputPaths = value ?? new string[0]; changed(nameof(InputPaths)); }
            }

            /// <summary>The folder the merged files and the summary workbook go to.</summary>
            public string OutputFolder
            {
                get { return outputFolder; }
                set { outputFolder = value ?? ""; changed(nameof(OutputFolder)); }
            }

            /// <summary>The proj_short_name of the merged project.</summary>
            public string MergedProjectId
            {
                get { return mergedProjectId; }
                set { mergedProjectId = value ?? ""; changed(nameof(MergedProjectId)); }
            }

            public string MergedProjectName
            {
                get { return mergedProjectName; }
                set { mergedProjectName = value ?? ""; changed(nameof(MergedProjectName)); }
            }

            public ScheduleMerge.OutputKind OutputKind
            {
                get { return outputKind; }
                set { outputKind = value; changed(nameof(OutputKind)); changed(nameof(IsXerPerDataDate)); }
            }

            /// <summary>OutputKind as a check box: one .xer per data date, or all in one.</summary>
            public bool IsXerPerDataDate
            {
                get { return OutputKind.IsXerPerDataDate; }
                set { OutputKind = value ? ScheduleMerge.OutputKind.XerPerDataDate : ScheduleMerge.OutputKind.SingleXer; }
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

            public ICommand MergeCommand { get; }
            public ICommand BrowseFilesCommand { get; }
            public ICommand BrowseOutputCommand { get; }
            public ICommand CloseCommand { get; }

            /// <summary>Runs the merge on the chosen files.</summary>
            public ScheduleMerge.MergeExcelReport Merge()
            {
                return ScheduleMerge.mergeSchedules(InputPaths, Types.encodings[EncodingIdx].Encoding, MergedProjectId, MergedProjectName, OutputKind, OutputFolder);
            }

            /// <summary>Runs Merge off the calling thread while IsBusy holds the dialog open, and reports it in StatusMessage.</summary>
            public async Task MergeAsync()
            {
                if (IsBusy)
                {
                    return;
                }
                IsBusy = true;
                StatusMessage = "Merging...";
                try
                {
                    ScheduleMerge.MergeExcelReport report = await Task.Run(Merge);
                    StatusMessage = $"{report.OutputXers.Length} .xer file(s) and the summary {report.ReportPath} written.";
                }
                catch (Exception e)
                {
                    StatusMessage = "The merge failed: " + e.Message;
                }
                finally
                {
                    IsBusy = false;
                }
            }

            /// <summary>Whether the dialog may close with the dataset screen: not while a merge runs.</summary>
            public bool TryClose()
            {
                return !IsBusy;
            }

            /// <summary>Whether the dialog may close on its own: not while a merge runs.</summary>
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

            public void BrowseOutputFolder()
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog();
                if (dialog.ShowDialog() == true)
                {
                    OutputFolder = dialog.FolderName;
                }
            }

            private void changed(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
                foreach (ICommand command in new[] { MergeCommand, BrowseFilesCommand, BrowseOutputCommand, CloseCommand })
                {
                    (command as ToolCommand)?.raiseCanExecuteChanged();
                }
            }
        }
    }
}
