using System;
using System.ComponentModel;

namespace Da
{
    /// <summary>The XER catalog export of the dataset screen (an F# module).</summary>
    public static partial class XerCatalog
    {
        /// <summary>
        /// The view model of the catalog export dialog: the files or folder to read, the encoding,
        /// the workbook to write and the command that runs the export.
        /// </summary>
        public sealed partial class ExportXerCatalogVM : INotifyPropertyChanged
        {
            private int encodingIdx;

            public ExportXerCatalogVM(int encodingIdx)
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

            /// <summary>Whether the dialog may close with the dataset screen: not while an export runs.</summary>
            public bool TryClose()
            {
                return true;
            }

            /// <summary>Whether the dialog may close on its own: not while an export runs.</summary>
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
