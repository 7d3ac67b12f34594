/*
 * Defines the data of the dataset screen. It covers the tree of folders, XER files and their
 * project snapshots, reached through IOpenedDatasetNode; the stored analysis sets and the two
 * lists that show them; the screen's whole state in OpenProjectModel; and the messages the screen
 * sends up. Apart from the two list views, whose Items collections are refilled in place, every
 * type here takes its values in the constructor and exposes them through getters only. Ordering
 * and equality of NodeStats and StoredDataset come from static helpers of DatasetManagement that
 * the types call with a null unit argument. ExternalMsg works as a closed tagged union: Tag picks
 * the case, and each nested class carries that case's data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Controls;
using Da.Shared;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Da
{
    public static partial class DatasetManagement
    {
        /// <summary>
        /// What the tree holds, as the screen shows it: the count of included snapshots, the count of
        /// included nodes and snapshots with an error, the included snapshots that share their data date
        /// with another, the nodes and snapshots that can be removed, and the name suggested for the
        /// analysis set (what the included snapshots' names begin with).
        /// </summary>
        [Serializable]
        public sealed class NodeStats : IComparable<NodeStats>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Stores the values exactly as given, with no checks. The two sets hold node and
            /// snapshot ids of the tree, and they are immutable F# sets, so the instance cannot
            /// change after construction.
            /// </summary>
            public NodeStats(int includedSnapshotCount, int errorCount, FSharpSet<int> duplicateDataDateIds, FSharpSet<int> removableIds, string suggestedName)
            {
                this.includedSnapshotCount = includedSnapshotCount;
                this.errorCount = errorCount;
                this.duplicateDataDateIds = duplicateDataDateIds;
                this.removableIds = removableIds;
                this.suggestedName = suggestedName;
            }

            public int includedSnapshotCount { get; }
            public int errorCount { get; }
            public FSharpSet<int> duplicateDataDateIds { get; }
            public FSharpSet<int> removableIds { get; }
            public string suggestedName { get; }

            /// <summary>
            /// The order comes entirely from compareNodeStats. The trailing null fills the unit
            /// parameter that the helper takes.
            /// </summary>
            public int CompareTo(NodeStats obj) => compareNodeStats(this, obj, null);

            /// <summary>
            /// The cast throws InvalidCastException when obj is some other type, before any
            /// comparison runs.
            /// </summary>
            public int CompareTo(object obj) => compareNodeStats(this, (NodeStats)obj, null);

            /// <summary>
            /// The structural form hands the caller's comparer to compareNodeStatsWithComparer, so
            /// the comparer can take part in ordering the fields.
            /// </summary>
            public int CompareTo(object obj, IComparer comp) => compareNodeStatsWithComparer(comp, this, (NodeStats)obj, null);
        }

        /// <summary>
        /// An analysis set as the store keeps it: Key identifies it for good, Id is its row in the
        /// store, Settings what the analysis keeps for it, EncodingIdx the code page of its files
        /// (an index into Types.encodings), and Snapshots and Files the counts (all, included,
        /// missing on disk) of its snapshots and of the files and folders added to it.
        /// </summary>
        [Serializable]
        public sealed class StoredDataset : IStructuralEquatable, IComparable<StoredDataset>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Stores the values unchecked. The two tuples are kept by reference, which is harmless
            /// because Tuple is immutable.
            /// </summary>
            public StoredDataset(Guid key, int id, string settings, int encodingIdx, string name, DateTime created, DateTime lastLoad, Tuple<int, int, int> snapshots, Tuple<int, int, int> files)
            {
                this.Key = key;
                this.Id = id;
                this.Settings = settings;
                this.EncodingIdx = encodingIdx;
                this.Name = name;
                this.Created = created;
                this.LastLoad = lastLoad;
                this.Snapshots = snapshots;
                this.Files = files;
            }

            public Guid Key { get; }
            public int Id { get; }
            public string Settings { get; }
            public int EncodingIdx { get; }
            public string Name { get; }
            public DateTime Created { get; }
            public DateTime LastLoad { get; }
            public Tuple<int, int, int> Snapshots { get; }
            public Tuple<int, int, int> Files { get; }

            /// <summary>
            /// The type pattern makes null and objects of any other type compare unequal before the
            /// helper is reached.
            /// </summary>
            public override bool Equals(object obj) => obj is StoredDataset other && equalsStoredDataset(this, other, null);

            /// <summary>
            /// Forwards to Equals(object), so the result is the same as that of the override
            /// whatever comparer is passed.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp) => Equals(obj);

            /// <summary>
            /// Uses the same helper as the comparer overload, handing it F#'s generic equality
            /// comparer, so both overloads hash alike under that comparer.
            /// </summary>
            public override int GetHashCode() => hashStoredDataset(LanguagePrimitives.GenericEqualityComparer, this, null);

            public int GetHashCode(IEqualityComparer comp) => hashStoredDataset(comp, this, null);

            public int CompareTo(StoredDataset obj) => compareStoredDataset(this, obj, null);

            public int CompareTo(object obj) => compareStoredDataset(this, (StoredDataset)obj, null);

            /// <summary>
            /// Takes the order from compareStoredDatasetStructurally, passing 0 and a null unit as
            /// its extra arguments.
            /// </summary>
            public int CompareTo(object obj, IComparer comp) => compareStoredDatasetStructurally(this, (StoredDataset)obj, 0, null);
        }

        /// <summary>Remaining field compares of StoredDataset, after those of compareStoredDataset and compareStoredDatasetStructurally.</summary>
        internal static int compareRemainingStoredDatasetFields(StoredDataset @this, StoredDataset obj, Unit unitVar)
        {
            // Compares field by field, and the first field that differs decides the result. For
            // example, with equal Keys and Ids of 3 and 5, Id.CompareTo returns -1, and Settings,
            // Snapshots and Files are never looked at.
            int order = @this.Key.CompareTo(obj.Key);
            if (order != 0) return order;
            order = @this.Id.CompareTo(obj.Id);
            if (order != 0) return order;
            // The ordinal comparison works on UTF-16 code units, so "B" sorts before "a" whatever
            // the culture, and a null Settings sorts before any string.
            order = string.CompareOrdinal(@this.Settings, obj.Settings);
            if (order != 0) return order;
            // The F# generic comparer orders the count tuples element by element. For example, (5,
            // 4, 0) against (5, 3, 1) is decided by 4 > 3, giving a positive result.
            order = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, @this.Snapshots, obj.Snapshots);
            if (order != 0) return order;
            // Files is compared last, and 0 comes back only when every field compared here is
            // equal.
            return LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic(LanguagePrimitives.GenericComparer, @this.Files, obj.Files);
        }

        /// <summary>One project of an XER file, with its id in the tree and what the file says of it.</summary>
        [Serializable]
        public sealed class OpenedSnapshot
        {
            /// <summary>
            /// Keeps the tree id together with the project data read from the file, with no checks.
            /// </summary>
            public OpenedSnapshot(int id, Types.ProjectInfoSDA projectInfo)
            {
                this.id = id;
                this.projectInfo = projectInfo;
            }

            public int id { get; }
            public Types.ProjectInfoSDA projectInfo { get; }
        }

        /// <summary>An XER file of the tree: its id, full path, the name shown for it and its projects.</summary>
        [Serializable]
        public sealed class OpenedXerFile : IOpenedDatasetNode
        {
            /// <summary>
            /// The snapshots array is kept by reference, so changes the caller makes to it later
            /// also show through this node.
            /// </summary>
            public OpenedXerFile(int id, string path, string label, OpenedSnapshot[] snapshots)
            {
                this.id = id;
                this.path = path;
                this.label = label;
                this.snapshots = snapshots;
            }

            public int id { get; }
            public string path { get; }
            public string label { get; }
            public OpenedSnapshot[] snapshots { get; }

            /// <summary>
            /// The explicit implementation lets code that walks mixed folders and files as
            /// IOpenedDatasetNode read the id without knowing the concrete type.
            /// </summary>
            int IOpenedDatasetNode.Id => id;
        }

        /// <summary>
        /// A folder of the tree: its id, full path, the name shown for it (the full path for a folder
        /// at the root of the tree), and its XER files and the folders below it that hold any.
        /// </summary>
        [Serializable]
        public sealed class OpenedFolder : IOpenedDatasetNode
        {
            /// <summary>
            /// The children array may mix OpenedXerFile and OpenedFolder nodes, which is why it is
            /// typed by the interface. It is kept by reference.
            /// </summary>
            public OpenedFolder(int id, string path, string label, IOpenedDatasetNode[] children)
            {
                this.id = id;
                this.path = path;
                this.label = label;
                this.children = children;
            }

            public int id { get; }
            public string path { get; }
            public string label { get; }
            public IOpenedDatasetNode[] children { get; }

            int IOpenedDatasetNode.Id => id;
        }

        /// <summary>The analysis sets loaded last, most recent first, as the screen lists them.</summary>
        public sealed class RecentDatasetsView
        {
            /// <summary>
            /// Caps the list: UpdateStoredDatasets shows at most this many sets.
            /// </summary>
            private const int maxCount = 10;

            public ObservableCollection<StoredDataset> Items { get; } = new ObservableCollection<StoredDataset>();

            /// <summary>
            /// Copies the input into a new list before sorting, so the caller's array keeps its
            /// order. For example, given 12 sets, only the 10 loaded most recently end up in Items.
            /// </summary>
            public void UpdateStoredDatasets(StoredDataset[] storedDatasets)
            {
                var recent = new List<StoredDataset>(storedDatasets);
                // The arguments are swapped (b against a), which sorts by LastLoad newest first.
                // List.Sort is not stable, so sets with the same LastLoad can come out in any
                // order.
                recent.Sort((a, b) => b.LastLoad.CompareTo(a.LastLoad));
                // Clearing and re-adding raises one Reset notification and then one Add
                // notification per set for any bound view.
                Items.Clear();
                for (int i = 0; i < recent.Count && i < maxCount; i++)
                {
                    Items.Add(recent[i]);
                }
            }

            /// <summary>
            /// An unknown key does nothing, and only the first set with that key is removed. Items
            /// is not topped back up to ten; that happens on the next UpdateStoredDatasets.
            /// </summary>
            public void Remove(Guid key)
            {
                int index = indexOf(key);
                if (index >= 0)
                {
                    Items.RemoveAt(index);
                }
            }

            /// <summary>Shows the set listed under the key as it is now.</summary>
            public void UpdateDataContext(Guid key, StoredDataset storedDataset)
            {
                // Replaces the set at its current position without re-sorting, so a newer LastLoad
                // does not move it to the top until the list is next rebuilt. An unknown key is
                // ignored.
                int index = indexOf(key);
                if (index >= 0)
                {
                    // Setting through the indexer raises a single Replace notification, which lets
                    // a bound list keep the row where it is.
                    Items[index] = storedDataset;
                }
            }

            /// <summary>
            /// Linear search that returns the index of the first set whose Key matches, or -1 when
            /// no set does. Remove and UpdateDataContext rely on that -1 to do nothing.
            /// </summary>
            private int indexOf(Guid key)
            {
                for (int i = 0; i < Items.Count; i++)
                {
                    if (Items[i].Key == key)
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        /// <summary>Every stored analysis set, by name, as the screen lists them.</summary>
        public sealed class StoredDatasetsView
        {
            public ObservableCollection<StoredDataset> Items { get; } = new ObservableCollection<StoredDataset>();

            /// <summary>
            /// Unlike the recent list, nothing is capped here: every set given is shown, and the
            /// caller's array is left unsorted.
            /// </summary>
            public void UpdateStoredDatasets(StoredDataset[] storedDatasets)
            {
                var sorted = new List<StoredDataset>(storedDatasets);
                // Names are compared culture-aware and case-insensitively, so "alpha" and "Alpha"
                // compare as equal and their relative order is not fixed.
                sorted.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
                Items.Clear();
                foreach (StoredDataset storedDataset in sorted)
                {
                    Items.Add(storedDataset);
                }
            }
        }

        public enum NoticeType
        {
            Warning,
            Error
        }

        /// <summary>A message for the user: something failed, or cannot be done.</summary>
        public sealed class Notice
        {
            /// <summary>
            /// Keeps only the exception's Message. A null exception throws NullReferenceException
            /// while the argument for the other constructor is being built.
            /// </summary>
            public Notice(Exception exception, NoticeType noticeType)
                : this(exception.Message, noticeType)
            {
            }

            public Notice(string message, NoticeType noticeType)
            {
                this.Message = message;
                this.NoticeType = noticeType;
            }

            public string Message { get; }
            public NoticeType NoticeType { get; }
        }

        /// <summary>What a path added to the tree is: Unknown is looked up on disk.</summary>
        public enum PathType
        {
            /// <summary>
            /// Unknown is the first member, so it is also the default value of a PathType field
            /// that was never set.
            /// </summary>
            Unknown,
            File,
            Folder
        }

        /// <summary>
        /// The dataset screen. DatabaseMetadata is the store; RootNodes the tree of folders and XER
        /// files; InactiveIds the nodes and snapshots left out; RdaConversionTimes when the
        /// project-dedicated LOE activities of a snapshot were converted, by snapshot id;
        /// StorageErrors the (error, detail) of nodes and snapshots that cannot be read and
        /// DataErrors of snapshots that cannot be loaded, by id; ValidationResults the tree's
        /// statistics; StoredDatasets the stored analysis sets, SelectedStoredDatasetIdx the one
        /// open; LoadedDataset the loaded set while a dialog asks about it (SnapshotItems lists its
        /// unaligned activities, ConversionItems its project-dedicated LOE activities); the VMs the
        /// XER tools' dialogs while open; the encoding indexes are into Types.encodings.
        /// </summary>
        public sealed class OpenProjectModel : IStructuralEquatable
        {
            /// <summary>
            /// Stores all twenty-six values as given, with no checks between them. Arrays, sets and
            /// maps are kept by reference.
            /// </summary>
            public OpenProjectModel(
                Types.Configuration databaseMetadata,
                IOpenedDatasetNode[] rootNodes,
                FSharpSet<int> inactiveIds,
                FSharpMap<int, DateTime> rdaConversionTimes,
                bool shouldAlignActivities,
                FSharpMap<int, Tuple<string, string>> storageErrors,
                FSharpMap<int, Tuple<string, string>> dataErrors,
                bool isNameEdited,
                string analysisSetName,
                bool isBusy,
                bool isLoadPending,
                FSharpOption<string> busyMessage,
                NodeStats validationResults,
                StoredDataset[] storedDatasets,
                FSharpOption<int> selectedStoredDatasetIdx,
                RecentDatasetsView recentDatasetsView,
                StoredDatasetsView storedDatasetsView,
                FSharpValueOption<Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset>> loadedDataset,
                FSharpValueOption<SuperListBoxItem[]> snapshotItems,
                FSharpValueOption<SuperListBoxItem[]> conversionItems,
                FSharpValueOption<XerCatalog.ExportXerCatalogVM> xerCatalogVMOpt,
                int xerCatalogEncodingIdx,
                FSharpValueOption<ScheduleMergeVM> scheduleMergeVMOpt,
                int scheduleMergeEncodingIdx,
                int lastEncodingIdx,
                int defaultEncodingIdx)
            {
                this.DatabaseMetadata = databaseMetadata;
                this.RootNodes = rootNodes;
                this.InactiveIds = inactiveIds;
                this.RdaConversionTimes = rdaConversionTimes;
                this.ShouldAlignActivities = shouldAlignActivities;
                this.StorageErrors = storageErrors;
                this.DataErrors = dataErrors;
                this.IsNameEdited = isNameEdited;
                this.AnalysisSetName = analysisSetName;
                this.IsBusy = isBusy;
                this.IsLoadPending = isLoadPending;
                this.BusyMessage = busyMessage;
                this.ValidationResults = validationResults;
                this.StoredDatasets = storedDatasets;
                this.SelectedStoredDatasetIdx = selectedStoredDatasetIdx;
                this.RecentDatasetsView = recentDatasetsView;
                this.StoredDatasetsView = storedDatasetsView;
                this.LoadedDataset = loadedDataset;
                this.SnapshotItems = snapshotItems;
                this.ConversionItems = conversionItems;
                this.XerCatalogVMOpt = xerCatalogVMOpt;
                this.XerCatalogEncodingIdx = xerCatalogEncodingIdx;
                this.ScheduleMergeVMOpt = scheduleMergeVMOpt;
                this.ScheduleMergeEncodingIdx = scheduleMergeEncodingIdx;
                this.LastEncodingIdx = lastEncodingIdx;
                this.DefaultEncodingIdx = defaultEncodingIdx;
            }

            public Types.Configuration DatabaseMetadata { get; }
            public IOpenedDatasetNode[] RootNodes { get; }
            public FSharpSet<int> InactiveIds { get; }
            public FSharpMap<int, DateTime> RdaConversionTimes { get; }
            public bool ShouldAlignActivities { get; }
            public FSharpMap<int, Tuple<string, string>> StorageErrors { get; }
            public FSharpMap<int, Tuple<string, string>> DataErrors { get; }
            public bool IsNameEdited { get; }
            public string AnalysisSetName { get; }
            public bool IsBusy { get; }
            public bool IsLoadPending { get; }
            public FSharpOption<string> BusyMessage { get; }
            public NodeStats ValidationResults { get; }
            public StoredDataset[] StoredDatasets { get; }
            public FSharpOption<int> SelectedStoredDatasetIdx { get; }
            public RecentDatasetsView RecentDatasetsView { get; }
            public StoredDatasetsView StoredDatasetsView { get; }
            public FSharpValueOption<Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset>> LoadedDataset { get; }
            public FSharpValueOption<SuperListBoxItem[]> SnapshotItems { get; }
            public FSharpValueOption<SuperListBoxItem[]> ConversionItems { get; }
            public FSharpValueOption<XerCatalog.ExportXerCatalogVM> XerCatalogVMOpt { get; }
            public int XerCatalogEncodingIdx { get; }
            public FSharpValueOption<ScheduleMergeVM> ScheduleMergeVMOpt { get; }
            public int ScheduleMergeEncodingIdx { get; }
            public int LastEncodingIdx { get; }
            public int DefaultEncodingIdx { get; }

            /// <summary>Fields compared with comp, the last eight by equalsOpenProjectModelLastFields.</summary>
            public bool Equals(object obj, IEqualityComparer comp)
            {
                // The && chain stops at the first field that differs. RecentDatasetsView and
                // StoredDatasetsView define no == operator or Equals, so the comparison here is by
                // reference: two models count as equal only if they share the same view instances.
                // Arrays, options and maps go through the F# generic equality with comp, which
                // compares their contents.
                return obj is OpenProjectModel other
                    && DatabaseMetadata == other.DatabaseMetadata
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, RootNodes, other.RootNodes)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, InactiveIds, other.InactiveIds)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, RdaConversionTimes, other.RdaConversionTimes)
                    && ShouldAlignActivities == other.ShouldAlignActivities
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, StorageErrors, other.StorageErrors)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, DataErrors, other.DataErrors)
                    && IsNameEdited == other.IsNameEdited
                    && string.Equals(AnalysisSetName, other.AnalysisSetName)
                    && IsBusy == other.IsBusy
                    && IsLoadPending == other.IsLoadPending
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, BusyMessage, other.BusyMessage)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, ValidationResults, other.ValidationResults)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, StoredDatasets, other.StoredDatasets)
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, SelectedStoredDatasetIdx, other.SelectedStoredDatasetIdx)
                    && RecentDatasetsView == other.RecentDatasetsView
                    && StoredDatasetsView == other.StoredDatasetsView
                    && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, LoadedDataset, other.LoadedDataset)
                    && equalsOpenProjectModelLastFields(this, other, comp, null);
            }

            /// <summary>
            /// Equality without a comparer uses F#'s generic equality comparer, so both overloads
            /// agree.
            /// </summary>
            public override bool Equals(object obj) => Equals(obj, LanguagePrimitives.GenericEqualityComparer);

            public int GetHashCode(IEqualityComparer comp)
            {
                // Hashes only a subset of the fields, and for the two arrays only their lengths,
                // which keeps hashing cheap. Arrays that are equal under Equals have equal
                // lengths, so equal models still hash alike, but models that differ only in other
                // fields share a hash. HashCode.Combine is seeded per process, so these values
                // differ from run to run.
                return HashCode.Combine(
                    LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, InactiveIds),
                    AnalysisSetName == null ? 0 : AnalysisSetName.GetHashCode(),
                    IsBusy,
                    LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, BusyMessage),
                    RootNodes.Length,
                    StoredDatasets.Length,
                    LastEncodingIdx);
            }

            public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>What the dataset screen hands up to the program.</summary>
        [Serializable]
        public abstract class ExternalMsg : IStructuralEquatable
        {
            /// <summary>
            /// These constants are the values of Tag for each case and are what the Is properties
            /// test against.
            /// </summary>
            public static class Tags
            {
                public const int DatasetLoaded = 0;
                public const int ErrorOccurred = 1;
                public const int CloseDialog = 2;
            }

            private readonly int _tag;

            /// <summary>
            /// The constructor is private, so only the nested classes can derive from ExternalMsg,
            /// which limits it to the cases declared here.
            /// </summary>
            private ExternalMsg(int tag)
            {
                _tag = tag;
            }

            public int Tag => _tag;

            /// <summary>The analysis set is loaded: the program analyses it.</summary>
            [Serializable]
            public sealed class DatasetLoaded : ExternalMsg
            {
                /// <summary>
                /// The constructor is internal, so code outside the assembly builds this case
                /// through NewDatasetLoaded.
                /// </summary>
                internal DatasetLoaded(StoredDataset storedDataset, string datasetName, ScheduleCaching.LoadedDataset dataset)
                    : base(Tags.DatasetLoaded)
                {
                    _storedDataset = storedDataset;
                    _datasetName = datasetName;
                    item3 = dataset;
                }

                public StoredDataset _storedDataset { get; }
                public string _datasetName { get; }
                public ScheduleCaching.LoadedDataset item3 { get; }
            }

            /// <summary>The screen failed: the program closes it and shows the error.</summary>
            [Serializable]
            public sealed class ErrorOccurred : ExternalMsg
            {
                internal ErrorOccurred(Exception item)
                    : base(Tags.ErrorOccurred)
                {
                    this.item = item;
                }

                public Exception item { get; }
            }

            /// <summary>
            /// Represents cases that carry no data. The only instance built here is the shared
            /// CloseDialog value.
            /// </summary>
            [Serializable]
            private sealed class Fieldless : ExternalMsg
            {
                internal Fieldless(int tag)
                    : base(tag)
                {
                }
            }

            /// <summary>The user closed the screen.</summary>
            public static ExternalMsg CloseDialog { get; } = new Fieldless(Tags.CloseDialog);

            /// <summary>
            /// Factory for the loaded case. It returns the base type so callers work with
            /// ExternalMsg and read Tag.
            /// </summary>
            public static ExternalMsg NewDatasetLoaded(StoredDataset storedDataset, string datasetName, ScheduleCaching.LoadedDataset dataset) =>
                new DatasetLoaded(storedDataset, datasetName, dataset);

            public static ExternalMsg NewErrorOccurred(Exception item) => new ErrorOccurred(item);

            /// <summary>
            /// Each check compares only the tag, so it holds for any instance built with that tag.
            /// </summary>
            public bool IsDatasetLoaded => _tag == Tags.DatasetLoaded;
            public bool IsErrorOccurred => _tag == Tags.ErrorOccurred;
            public bool IsCloseDialog => _tag == Tags.CloseDialog;

            public bool Equals(object obj, IEqualityComparer comp)
            {
                // Rejecting a different tag first ensures the casts in the switch below cannot
                // fail.
                if (!(obj is ExternalMsg other) || other._tag != _tag)
                {
                    return false;
                }
                switch (this)
                {
                    case DatasetLoaded loaded:
                        var otherLoaded = (DatasetLoaded)other;
                        // The stored set is compared through its structural Equals, the name with
                        // ordinal string equality, and the loaded data with comp.
                        return loaded._storedDataset.Equals(otherLoaded._storedDataset, comp)
                            && string.Equals(loaded._datasetName, otherLoaded._datasetName)
                            && loaded.item3.Equals(otherLoaded.item3, comp);
                    case ErrorOccurred error:
                        // F# generic equality on exceptions ends in Exception.Equals, which
                        // compares references, so two ErrorOccurred messages are equal only when
                        // they carry the same exception object.
                        return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, error.item, ((ErrorOccurred)other).item);
                    default:
                        // Fieldless cases have no data to compare, so matching tags are enough.
                        return true;
                }
            }

            public override bool Equals(object obj) => Equals(obj, LanguagePrimitives.GenericEqualityComparer);

            public int GetHashCode(IEqualityComparer comp)
            {
                switch (this)
                {
                    case DatasetLoaded loaded:
                        // Mixing the tag into the hash separates cases that carry similar data. A
                        // null dataset name contributes 0 to HashCode.Combine.
                        return HashCode.Combine(_tag, loaded._storedDataset.GetHashCode(comp), loaded._datasetName, loaded.item3.GetHashCode(comp));
                    case ErrorOccurred error:
                        return HashCode.Combine(_tag, LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, error.item));
                    default:
                        // A fieldless case hashes to its tag alone, for example 2 for CloseDialog.
                        return _tag;
                }
            }

            /// <summary>
            /// Uses F#'s generic equality comparer, matching the Equals override.
            /// </summary>
            public override int GetHashCode() => GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }
    }
}
