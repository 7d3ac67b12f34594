using System;
using System.Windows.Data;
using Microsoft.FSharp.Collections;

namespace Da.Startup {

    /// <summary>The state behind the module properties of Da.DatasetManagement.</summary>
    static class DatasetManagement {
        /// <summary>The code pages grouped for the picker.</summary>
        internal static ListCollectionView encodingsWithGrouping => EncodingViews.grouped;

        /// <summary>The code pages, ungrouped.</summary>
        internal static ListCollectionView encodingsWithoutGrouping => EncodingViews.plain;

        /// <summary>The code page that P6 writes XER files in by default (Windows-1252).</summary>
        internal static readonly int appDefaultEncodingIdx = Math.Max(0, Array.FindIndex(Types.encodings, e => e.Encoding.CodePage == 1252));

        /// <summary>The statistics of an empty tree.</summary>
        internal static readonly Da.DatasetManagement.NodeStats emptyValidationResults =
            new Da.DatasetManagement.NodeStats(0, 0, SetModule.Empty<int>(), SetModule.Empty<int>(), "");

        /// <summary>The id that the next node or snapshot of the tree gets.</summary>
        internal static int nextNodeId = 0;

        /// <summary>
        /// The views are WPF objects, made on first use only, so that the rest of this class serves
        /// where WPF cannot run.
        /// </summary>
        private static class EncodingViews {
            internal static readonly ListCollectionView grouped = create(true);
            internal static readonly ListCollectionView plain = create(false);

            private static ListCollectionView create(bool isGrouped) {
                var view = new ListCollectionView(Types.encodings);
                if (isGrouped) {
                    view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(Types.EncodingChoice.Group)));
                }
                return view;
            }
        }
    }

}
