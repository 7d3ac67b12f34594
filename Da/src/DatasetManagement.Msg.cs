/*
 * Defines the dataset screen's messages as an abstract Msg class whose int tag picks the case.
 * Each case with data is a nested sealed subclass with an internal constructor and a public New
 * factory. Each case without data is one shared Fieldless instance held in a static property.
 * Every case class is marked Serializable. The Tags constants are what handlers such as isBusyMsg
 * switch on, and equality goes through the comparer-taking Equals overload with F#'s generic
 * equality comparer.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;

namespace Da
{
    public static partial class DatasetManagement
    {
        /// <summary>
        /// The messages of the dataset screen (an F# union). The tags up to 38 are those that
        /// DatasetManagement.MsgEquality.cs compares by; the cases after them compare by tag alone.
        /// </summary>
        [Serializable]
        public abstract partial class Msg
        {
            /// <summary>
            /// Each case has its own number, from 0 to 47 in one unbroken run. A number must match
            /// the tag its class passes to the base constructor. Moving a case across 38 moves it
            /// between the two kinds of comparison noted above.
            /// </summary>
            public static class Tags
            {
                public const int LoadDialog = 0;
                public const int LoadDialogCompletedOrCanceled = 1;
                public const int CancelDialog = 2;
                public const int BrowseForFiles = 3;
                public const int BrowseForFolder = 4;
                public const int BrowseForFilesCompleted = 5;
                public const int BrowseForFolderCompleted = 6;
                public const int DropFiles = 7;
                public const int RemoveNode = 8;
                public const int SetNodeIsActive = 9;
                public const int SetSnapshotIsActive = 10;
                public const int SetAllSnapshotsAreActive = 11;
                public const int NewDataset = 12;
                public const int OpenStoredDataset = 13;
                public const int BeginFirstBatch = 14;
                public const int RemoveStoredDataset = 15;
                public const int RemoveStoredDatasetCompleted = 16;
                public const int UpdateAnalysisSetName = 17;
                public const int UpdateAnalysisSetEncodingIdx = 18;
                public const int CheckDataset = 19;
                public const int LoadDataset = 20;
                public const int LoadDatasetSucceeded = 21;
                public const int LoadDatasetFailed = 22;
                public const int ShowUnalignedActivitiesDialog = 23;
                public const int SetShouldAlignActivities = 24;
                public const int ConfirmUnalignedActivities = 25;
                public const int CancelUnalignedActivities = 26;
                public const int ShowRdaConversionDialog = 27;
                public const int ConvertRda = 28;
                public const int ConvertRdaCancelled = 29;
                public const int ConvertRdaCompleted = 30;
                public const int OpenSetUpXerCatalogExportDialog = 31;
                public const int CloseSetUpXerCatalogExportDialog = 32;
                public const int OpenScheduleMergeDialog = 33;
                public const int CloseScheduleMergeDialog = 34;
                public const int ObfuscateDatasetCompleted = 35;
                public const int OperationCompleted = 36;
                public const int OperationCompletedOrCanceled = 37;
                public const int External = 38;
                public const int LoadDatasetFrozenDataSucceeded = 39;
                public const int LoadDatasetFrozenDataFailed = 40;
                public const int ConvertRdaProgress = 41;
                public const int RefreshFiles = 42;
                public const int FileChanged = 43;
                public const int OperationFailed = 44;
                public const int Notice = 45;
                public const int ObfuscateDataset = 46;
                public const int ObfuscateDatasetFailed = 47;
            }

            /// <summary>
            /// Set once by the private constructor; it is internal, so other code in the assembly
            /// can read it without going through Tag.
            /// </summary>
            internal readonly int _tag;

            /// <summary>
            /// Private, so only classes nested in Msg can derive from it and the set of cases stays
            /// closed.
            /// </summary>
            private Msg(int tag)
            {
                _tag = tag;
            }

            public int Tag => _tag;

            /// <summary>
            /// Both Equals overloads hand the comparison to the Equals that takes an
            /// IEqualityComparer, passing F#'s generic equality comparer.
            /// </summary>
            public bool Equals(Msg obj) => Equals(obj, LanguagePrimitives.GenericEqualityComparer);

            /// <summary>
            /// Sealed so no case can override it. A null or non-Msg argument fails the pattern and
            /// gives false.
            /// </summary>
            public sealed override bool Equals(object obj) => obj is Msg msg && Equals(msg, LanguagePrimitives.GenericEqualityComparer);

            /// <summary>
            /// Stands for every case that carries no data, so only its tag tells such cases apart.
            /// </summary>
            [Serializable]
            private sealed class Fieldless : Msg
            {
                /// <summary>
                /// Fieldless instances are built only in the static property initializers below,
                /// one per tag, and every use of such a case shares that instance.
                /// </summary>
                internal Fieldless(int tag)
                    : base(tag)
                {
                }
            }

            /// <summary>Opens the screen: the stored analysis sets are read.</summary>
            public static Msg LoadDialog { get; } = new Fieldless(Tags.LoadDialog);

            /// <summary>The stored sets were read or a set was opened (None: that failed).</summary>
            [Serializable]
            public sealed class LoadDialogCompletedOrCanceled : Msg
            {
                /// <summary>
                /// item is an F# option: None is held as null, and Some holds the model to carry on
                /// with.
                /// </summary>
                internal LoadDialogCompletedOrCanceled(FSharpOption<OpenProjectModel> item)
                    : base(Tags.LoadDialogCompletedOrCanceled)
                {
                    this.item = item;
                }

                public FSharpOption<OpenProjectModel> item { get; }
            }

            /// <summary>
            /// Like every New factory, this is how code outside the assembly builds the case, since
            /// the constructor is internal.
            /// </summary>
            public static Msg NewLoadDialogCompletedOrCanceled(FSharpOption<OpenProjectModel> item) => new LoadDialogCompletedOrCanceled(item);

            /// <summary>Closes the screen once its saves have run.</summary>
            public static Msg CancelDialog { get; } = new Fieldless(Tags.CancelDialog);

            public static Msg BrowseForFiles { get; } = new Fieldless(Tags.BrowseForFiles);

            public static Msg BrowseForFolder { get; } = new Fieldless(Tags.BrowseForFolder);

            /// <summary>
            /// Carries the result of browseForFiles: None (null) when the picker was cancelled,
            /// otherwise the chosen paths, which handleBrowseForFilesCompleted adds to the tree as
            /// files.
            /// </summary>
            [Serializable]
            public sealed class BrowseForFilesCompleted : Msg
            {
                internal BrowseForFilesCompleted(FSharpOption<string[]> item)
                    : base(Tags.BrowseForFilesCompleted)
                {
                    this.item = item;
                }

                public FSharpOption<string[]> item { get; }
            }

            public static Msg NewBrowseForFilesCompleted(FSharpOption<string[]> item) => new BrowseForFilesCompleted(item);

            /// <summary>
            /// Carries the result of browseForFolder: None when the dialog was cancelled, otherwise
            /// the folder name.
            /// </summary>
            [Serializable]
            public sealed class BrowseForFolderCompleted : Msg
            {
                internal BrowseForFolderCompleted(FSharpOption<string> item)
                    : base(Tags.BrowseForFolderCompleted)
                {
                    this.item = item;
                }

                public FSharpOption<string> item { get; }
            }

            public static Msg NewBrowseForFolderCompleted(FSharpOption<string> item) => new BrowseForFolderCompleted(item);

            /// <summary>
            /// Keeps the array it is given, not a copy of it.
            /// </summary>
            [Serializable]
            public sealed class DropFiles : Msg
            {
                internal DropFiles(string[] item)
                    : base(Tags.DropFiles)
                {
                    this.item = item;
                }

                public string[] item { get; }
            }

            public static Msg NewDropFiles(string[] item) => new DropFiles(item);

            [Serializable]
            public sealed class RemoveNode : Msg
            {
                internal RemoveNode(int item)
                    : base(Tags.RemoveNode)
                {
                    this.item = item;
                }

                public int item { get; }
            }

            public static Msg NewRemoveNode(int item) => new RemoveNode(item);

            /// <summary>
            /// SetNodeIsActive and SetSnapshotIsActive have the same shape, an int item1 and a bool
            /// item2, and differ only by tag, 9 against 10.
            /// </summary>
            [Serializable]
            public sealed class SetNodeIsActive : Msg
            {
                internal SetNodeIsActive(int item1, bool item2)
                    : base(Tags.SetNodeIsActive)
                {
                    this.item1 = item1;
                    this.item2 = item2;
                }

                public int item1 { get; }
                public bool item2 { get; }
            }

            public static Msg NewSetNodeIsActive(int item1, bool item2) => new SetNodeIsActive(item1, item2);

            [Serializable]
            public sealed class SetSnapshotIsActive : Msg
            {
                internal SetSnapshotIsActive(int item1, bool item2)
                    : base(Tags.SetSnapshotIsActive)
                {
                    this.item1 = item1;
                    this.item2 = item2;
                }

                public int item1 { get; }
                public bool item2 { get; }
            }

            public static Msg NewSetSnapshotIsActive(int item1, bool item2) => new SetSnapshotIsActive(item1, item2);

            /// <summary>
            /// One bool that applies to all snapshots at once, with no id.
            /// </summary>
            [Serializable]
            public sealed class SetAllSnapshotsAreActive : Msg
            {
                internal SetAllSnapshotsAreActive(bool item)
                    : base(Tags.SetAllSnapshotsAreActive)
                {
                    this.item = item;
                }

                public bool item { get; }
            }

            public static Msg NewSetAllSnapshotsAreActive(bool item) => new SetAllSnapshotsAreActive(item);

            public static Msg NewDataset { get; } = new Fieldless(Tags.NewDataset);

            /// <summary>
            /// This field is named _id, unlike the remove cases below, which carry their int as
            /// item.
            /// </summary>
            [Serializable]
            public sealed class OpenStoredDataset : Msg
            {
                internal OpenStoredDataset(int id)
                    : base(Tags.OpenStoredDataset)
                {
                    this._id = id;
                }

                public int _id { get; }
            }

            public static Msg NewOpenStoredDataset(int id) => new OpenStoredDataset(id);

            /// <summary>Loads the open stored set, once it is open.</summary>
            public static Msg BeginFirstBatch { get; } = new Fieldless(Tags.BeginFirstBatch);

            [Serializable]
            public sealed class RemoveStoredDataset : Msg
            {
                internal RemoveStoredDataset(int item)
                    : base(Tags.RemoveStoredDataset)
                {
                    this.item = item;
                }

                public int item { get; }
            }

            public static Msg NewRemoveStoredDataset(int item) => new RemoveStoredDataset(item);

            /// <summary>
            /// Listed in isBusyMsg, so it is taken while the screen is busy.
            /// </summary>
            [Serializable]
            public sealed class RemoveStoredDatasetCompleted : Msg
            {
                internal RemoveStoredDatasetCompleted(int item)
                    : base(Tags.RemoveStoredDatasetCompleted)
                {
                    this.item = item;
                }

                public int item { get; }
            }

            public static Msg NewRemoveStoredDatasetCompleted(int item) => new RemoveStoredDatasetCompleted(item);

            [Serializable]
            public sealed class UpdateAnalysisSetName : Msg
            {
                internal UpdateAnalysisSetName(string item)
                    : base(Tags.UpdateAnalysisSetName)
                {
                    this.item = item;
                }

                public string item { get; }
            }

            public static Msg NewUpdateAnalysisSetName(string item) => new UpdateAnalysisSetName(item);

            [Serializable]
            public sealed class UpdateAnalysisSetEncodingIdx : Msg
            {
                internal UpdateAnalysisSetEncodingIdx(int item)
                    : base(Tags.UpdateAnalysisSetEncodingIdx)
                {
                    this.item = item;
                }

                public int item { get; }
            }

            public static Msg NewUpdateAnalysisSetEncodingIdx(int item) => new UpdateAnalysisSetEncodingIdx(item);

            /// <summary>Loads the tree's included snapshots if they can be loaded, else says why not.</summary>
            public static Msg CheckDataset { get; } = new Fieldless(Tags.CheckDataset);

            /// <summary>
            /// Dispatched by handleCheckDataset once canLoad allows the load; IsLoadDataset at the
            /// end tests for it by tag.
            /// </summary>
            public static Msg LoadDataset { get; } = new Fieldless(Tags.LoadDataset);

            /// <summary>
            /// Listed in isBusyMsg together with LoadDatasetFailed.
            /// </summary>
            [Serializable]
            public sealed class LoadDatasetSucceeded : Msg
            {
                internal LoadDatasetSucceeded(ScheduleCaching.LoadedDataset item)
                    : base(Tags.LoadDatasetSucceeded)
                {
                    this.item = item;
                }

                public ScheduleCaching.LoadedDataset item { get; }
            }

            public static Msg NewLoadDatasetSucceeded(ScheduleCaching.LoadedDataset item) => new LoadDatasetSucceeded(item);

            /// <summary>
            /// Its LoadFailureInfo is what handleLoadDatasetFailure passes, with the model, to
            /// MergeErrorsAsync.
            /// </summary>
            [Serializable]
            public sealed class LoadDatasetFailed : Msg
            {
                internal LoadDatasetFailed(ScheduleCaching.LoadFailureInfo item)
                    : base(Tags.LoadDatasetFailed)
                {
                    this.item = item;
                }

                public ScheduleCaching.LoadFailureInfo item { get; }
            }

            public static Msg NewLoadDatasetFailed(ScheduleCaching.LoadFailureInfo item) => new LoadDatasetFailed(item);

            /// <summary>
            /// Holds the same four values as the LoadDatasetFrozenDataSucceeded tuple, here as
            /// named fields, with the unaligned activities as a map from int to int arrays.
            /// </summary>
            [Serializable]
            public sealed class ShowUnalignedActivitiesDialog : Msg
            {
                internal ShowUnalignedActivitiesDialog(StoredDataset storedDataset, string datasetName, ScheduleCaching.LoadedDataset dataset, Dictionary<int, int[]> unalignedActivities)
                    : base(Tags.ShowUnalignedActivitiesDialog)
                {
                    this._storedDataset = storedDataset;
                    this._datasetName = datasetName;
                    this._dataset = dataset;
                    this._unalignedActivities = unalignedActivities;
                }

                public StoredDataset _storedDataset { get; }
                public string _datasetName { get; }
                public ScheduleCaching.LoadedDataset _dataset { get; }
                public Dictionary<int, int[]> _unalignedActivities { get; }
            }

            public static Msg NewShowUnalignedActivitiesDialog(StoredDataset storedDataset, string datasetName, ScheduleCaching.LoadedDataset dataset, Dictionary<int, int[]> unalignedActivities) => new ShowUnalignedActivitiesDialog(storedDataset, datasetName, dataset, unalignedActivities);

            [Serializable]
            public sealed class SetShouldAlignActivities : Msg
            {
                internal SetShouldAlignActivities(bool shouldAlign)
                    : base(Tags.SetShouldAlignActivities)
                {
                    this._shouldAlign = shouldAlign;
                }

                public bool _shouldAlign { get; }
            }

            public static Msg NewSetShouldAlignActivities(bool shouldAlign) => new SetShouldAlignActivities(shouldAlign);

            public static Msg ConfirmUnalignedActivities { get; } = new Fieldless(Tags.ConfirmUnalignedActivities);

            public static Msg CancelUnalignedActivities { get; } = new Fieldless(Tags.CancelUnalignedActivities);

            /// <summary>
            /// Holds the same fields as ShowUnalignedActivitiesDialog without the map; it is listed
            /// in isBusyMsg.
            /// </summary>
            [Serializable]
            public sealed class ShowRdaConversionDialog : Msg
            {
                internal ShowRdaConversionDialog(StoredDataset storedDataset, string datasetName, ScheduleCaching.LoadedDataset dataset)
                    : base(Tags.ShowRdaConversionDialog)
                {
                    this._storedDataset = storedDataset;
                    this._datasetName = datasetName;
                    this._dataset = dataset;
                }

                public StoredDataset _storedDataset { get; }
                public string _datasetName { get; }
                public ScheduleCaching.LoadedDataset _dataset { get; }
            }

            public static Msg NewShowRdaConversionDialog(StoredDataset storedDataset, string datasetName, ScheduleCaching.LoadedDataset dataset) => new ShowRdaConversionDialog(storedDataset, datasetName, dataset);

            public static Msg ConvertRda { get; } = new Fieldless(Tags.ConvertRda);

            public static Msg ConvertRdaCancelled { get; } = new Fieldless(Tags.ConvertRdaCancelled);

            /// <summary>
            /// handleConvertRdaProgress dispatches this once its index reaches the length of
            /// dedicatedLoeCounts.
            /// </summary>
            public static Msg ConvertRdaCompleted { get; } = new Fieldless(Tags.ConvertRdaCompleted);

            public static Msg OpenSetUpXerCatalogExportDialog { get; } = new Fieldless(Tags.OpenSetUpXerCatalogExportDialog);

            public static Msg CloseSetUpXerCatalogExportDialog { get; } = new Fieldless(Tags.CloseSetUpXerCatalogExportDialog);

            public static Msg OpenScheduleMergeDialog { get; } = new Fieldless(Tags.OpenScheduleMergeDialog);

            public static Msg CloseScheduleMergeDialog { get; } = new Fieldless(Tags.CloseScheduleMergeDialog);

            [Serializable]
            public sealed class ObfuscateDatasetCompleted : Msg
            {
                internal ObfuscateDatasetCompleted(string outputDir, int filesWithError)
                    : base(Tags.ObfuscateDatasetCompleted)
                {
                    this._outputDir = outputDir;
                    this._filesWithError = filesWithError;
                }

                public string _outputDir { get; }
                public int _filesWithError { get; }
            }

            public static Msg NewObfuscateDatasetCompleted(string outputDir, int filesWithError) => new ObfuscateDatasetCompleted(outputDir, filesWithError);

            /// <summary>
            /// handleRefreshFiles sends this with _saveDatasetFiles false, so a refresh does not
            /// save the files again.
            /// </summary>
            [Serializable]
            public sealed class OperationCompleted : Msg
            {
                internal OperationCompleted(OpenProjectModel model, bool saveDatasetFiles)
                    : base(Tags.OperationCompleted)
                {
                    this._model = model;
                    this._saveDatasetFiles = saveDatasetFiles;
                }

                public OpenProjectModel _model { get; }
                public bool _saveDatasetFiles { get; }
            }

            public static Msg NewOperationCompleted(OpenProjectModel model, bool saveDatasetFiles) => new OperationCompleted(model, saveDatasetFiles);

            /// <summary>
            /// handleFileChanged sends this with Some model after a file is read again; None is
            /// held as null.
            /// </summary>
            [Serializable]
            public sealed class OperationCompletedOrCanceled : Msg
            {
                internal OperationCompletedOrCanceled(FSharpOption<OpenProjectModel> item)
                    : base(Tags.OperationCompletedOrCanceled)
                {
                    this.item = item;
                }

                public FSharpOption<OpenProjectModel> item { get; }
            }

            public static Msg NewOperationCompletedOrCanceled(FSharpOption<OpenProjectModel> item) => new OperationCompletedOrCanceled(item);

            /// <summary>For the program: never handled by update.</summary>
            [Serializable]
            public sealed class External : Msg
            {
                internal External(ExternalMsg item)
                    : base(Tags.External)
                {
                    this.item = item;
                }

                public ExternalMsg item { get; }
            }

            public static Msg NewExternal(ExternalMsg item) => new External(item);

            /// <summary>
            /// The tuple's order is stored set, name, loaded dataset, unaligned-activities map.
            /// handleLoadDatasetFrozenDataSucceeded reads Item1 and passes the whole tuple on to
            /// StoreResultToMsg.
            /// </summary>
            [Serializable]
            public sealed class LoadDatasetFrozenDataSucceeded : Msg
            {
                internal LoadDatasetFrozenDataSucceeded(Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset, Dictionary<int, int[]>> item)
                    : base(Tags.LoadDatasetFrozenDataSucceeded)
                {
                    this.item = item;
                }

                public Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset, Dictionary<int, int[]>> item { get; }
            }

            public static Msg NewLoadDatasetFrozenDataSucceeded(Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset, Dictionary<int, int[]>> item) => new LoadDatasetFrozenDataSucceeded(item);

            /// <summary>
            /// A Fieldless case, so it carries no reason for the failure; like its success case, it
            /// is in isBusyMsg.
            /// </summary>
            public static Msg LoadDatasetFrozenDataFailed { get; } = new Fieldless(Tags.LoadDatasetFrozenDataFailed);

            /// <summary>The conversion of the snapshot at this index of dedicatedLoeCounts is due.</summary>
            [Serializable]
            public sealed class ConvertRdaProgress : Msg
            {
                /// <summary>
                /// The index goes from 0 up to the length of dedicatedLoeCounts, and reaching that
                /// length ends the conversion.
                /// </summary>
                internal ConvertRdaProgress(int item)
                    : base(Tags.ConvertRdaProgress)
                {
                    this.item = item;
                }

                public int item { get; }
            }

            public static Msg NewConvertRdaProgress(int item) => new ConvertRdaProgress(item);

            /// <summary>
            /// Has no data of its own; handleRefreshFiles receives its file paths as a separate
            /// argument.
            /// </summary>
            public static Msg RefreshFiles { get; } = new Fieldless(Tags.RefreshFiles);

            /// <summary>A file of the tree (full path) changed on disk.</summary>
            [Serializable]
            public sealed class FileChanged : Msg
            {
                /// <summary>
                /// handleFileChanged still passes this path through fullPath before looking it up
                /// in the tree.
                /// </summary>
                internal FileChanged(string item)
                    : base(Tags.FileChanged)
                {
                    this.item = item;
                }

                public string item { get; }
            }

            public static Msg NewFileChanged(string item) => new FileChanged(item);

            [Serializable]
            public sealed class OperationFailed : Msg
            {
                /// <summary>
                /// Sent by handleRefreshFiles and handleFileChanged when their async throws.
                /// handleOperationFailed clears the busy state and turns the Exception into an
                /// error Notice.
                /// </summary>
                internal OperationFailed(Exception item)
                    : base(Tags.OperationFailed)
                {
                    this.item = item;
                }

                public Exception item { get; }
            }

            public static Msg NewOperationFailed(Exception item) => new OperationFailed(item);

            [Serializable]
            public sealed class Notice : Msg
            {
                /// <summary>
                /// The parameter names DatasetManagement.Notice in full because, inside Msg, the
                /// name Notice means this nested class.
                /// </summary>
                internal Notice(DatasetManagement.Notice item)
                    : base(Tags.Notice)
                {
                    this.item = item;
                }

                public DatasetManagement.Notice item { get; }
            }

            public static Msg NewNotice(DatasetManagement.Notice item) => new Notice(item);

            /// <summary>Writes obfuscated copies of the included XER files.</summary>
            public static Msg ObfuscateDataset { get; } = new Fieldless(Tags.ObfuscateDataset);

            [Serializable]
            public sealed class ObfuscateDatasetFailed : Msg
            {
                /// <summary>
                /// handleOperationFailed takes this case as well as OperationFailed, reading the
                /// same kind of Exception from it.
                /// </summary>
                internal ObfuscateDatasetFailed(Exception item)
                    : base(Tags.ObfuscateDatasetFailed)
                {
                    this.item = item;
                }

                public Exception item { get; }
            }

            public static Msg NewObfuscateDatasetFailed(Exception item) => new ObfuscateDatasetFailed(item);

            /// <summary>
            /// These compare tags, not instances, so they hold for any object carrying those tags;
            /// the other cases have no such property and are told apart by Tag.
            /// </summary>
            public bool IsLoadDialog => _tag == Tags.LoadDialog;
            public bool IsLoadDataset => _tag == Tags.LoadDataset;
        }
    }
}
