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
        public sealed class ScheduleMergeVM : XerToolVM
        {
            private string outputFolder = "";
            private string mergedProjectId = "MERGED";
            private string mergedProjectName = "Merged Project";
            private ScheduleMerge.OutputKind outputKind = ScheduleMerge.OutputKind.XerPerDataDate;

            public ScheduleMergeVM(int encodingIdx) : base(encodingIdx)
            {
                MergeCommand = command(() => { _ = MergeAsync(); }, () => !IsBusy && InputPaths.Length > 0 && OutputFolder.Length > 0 && MergedProjectId.Length > 0);
                BrowseOutputCommand = command(BrowseOutputFolder, () => !IsBusy);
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

            public ICommand MergeCommand { get; }
            public ICommand BrowseOutputCommand { get; }

            /// <summary>Runs the merge on the chosen files.</summary>
            public ScheduleMerge.MergeExcelReport Merge()
            {
                return ScheduleMerge.mergeSchedules(InputPaths, Types.encodings[EncodingIdx].Encoding, MergedProjectId, MergedProjectName, OutputKind, OutputFolder);
            }

            /// <summary>Runs Merge off the calling thread while IsBusy holds the dialog open, and reports it in StatusMessage.</summary>
            public Task MergeAsync()
            {
                return run("Merging...", Merge,
                    report => $"{report.OutputXers.Length} .xer file(s) and the summary {report.ReportPath} written.",
                    "The merge failed: ");
            }

            public void BrowseOutputFolder()
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog();
                if (dialog.ShowDialog() == true)
                {
                    OutputFolder = dialog.FolderName;
                }
            }
        }
    }
}
