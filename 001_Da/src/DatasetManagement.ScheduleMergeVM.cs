using System;
using System.ComponentModel;

namespace Da
{
    public static partial class DatasetManagement
    {
        /// <summary>
        /// The view model of the schedule merge dialog: the sub-projects' XER files, the encoding,
        /// the output kind and folder, and the command that runs the merge.
        /// </summary>
        public sealed class ScheduleMergeVM : INotifyPropertyChanged
        {
            private int encodingIdx;

            public ScheduleMergeVM(int encodingIdx)
            {
                this.encodingIdx = encodingIdx;
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>Raised with true to close the whole dataset screen, false for this dialog only.</summary>
            public event Action<bool> CloseRequested;

            /// <summary>The index into Types.encodings of the XER files' code page.</summary>
            public int EncodingIdx
            {
                get { return encodingIdx; }
                set { encodingIdx = value; OnPropertyChanged(nameof(EncodingIdx)); }
            }

            public bool TryClose()
            {
                return true;
            }

            public bool TryExit()
            {
                return true;
            }

            private void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            internal void RequestClose(bool closeEntireDialog)
            {
                CloseRequested?.Invoke(closeEntireDialog);
            }
        }
    }
}
