/*
 * Supplies ordering, equality and hashing helpers for the NodeStats, StoredDataset and
 * OpenProjectModel records, small array helpers, lookups over the opened-dataset node tree, and a
 * pass that classifies opened nodes as removable. Every array helper returns a new array and
 * leaves its input unchanged. Several static properties forward to state held in
 * Startup.DatasetManagement, including the shared nextNodeId counter. classifyNode walks folders,
 * XER files and snapshots. As it goes it fills caller-owned lists, a multi-value dictionary and
 * FSharpRef counters, which the caller reads once the walk is done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.Collections.Extensions;
using Controls;
using Da.Shared;

namespace Da
{
    public static partial class DatasetManagement
    {
        /// <summary>
        /// Comparison function over NodeStats type
        /// </summary>
        internal static int compareNodeStats(DatasetManagement.NodeStats @this, DatasetManagement.NodeStats obj, Unit unitVar)
        {
            // Orders by includedSnapshotCount, then errorCount, then the two id sets, then
            // suggestedName. The first field that differs decides the result, and later fields are
            // not read. The unitVar argument is not used.
            int left = @this.includedSnapshotCount;
            int right = obj.includedSnapshotCount;
            // The ternary yields exactly -1, 0 or 1. Unlike left - right it cannot overflow;
            // int.MaxValue compared with -1 would wrap to a negative difference.
            int order = (left > right) ? 1 : ((left < right) ? (-1) : 0);
            if (order < 0) return order;
            if (order > 0) return order;
            left = @this.errorCount;
            right = obj.errorCount;
            order = (left > right) ? 1 : ((left < right) ? (-1) : 0);
            if (order < 0) return order;
            if (order > 0) return order;
            // The sets are compared with the default generic comparer. compareNodeStatsWithComparer uses the comparer
            // passed in, and otherwise the two orders match field for field.
            order = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpSet<int>>(LanguagePrimitives.GenericComparer, @this.duplicateDataDateIds, obj.duplicateDataDateIds);
            if (order < 0) return order;
            if (order > 0) return order;
            order = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpSet<int>>(LanguagePrimitives.GenericComparer, @this.removableIds, obj.removableIds);
            if (order < 0) return order;
            if (order > 0) return order;
            // string.CompareOrdinal orders null before any string and treats two nulls as equal,
            // so a null suggestedName does not throw here.
            return string.CompareOrdinal(@this.suggestedName, obj.suggestedName);
        }


        /// <summary>
        /// Gives the same field order as compareNodeStats. comp is used only for the two set
        /// comparisons; the int fields and suggestedName ignore it.
        /// </summary>
        internal static int compareNodeStatsWithComparer(IComparer comp, DatasetManagement.NodeStats @this, DatasetManagement.NodeStats obj, Unit unitVar)
        {
            int left = @this.includedSnapshotCount;
            int right = obj.includedSnapshotCount;
            int order = (left > right) ? 1 : ((left < right) ? (-1) : 0);
            if (order < 0) return order;
            if (order > 0) return order;
            left = @this.errorCount;
            right = obj.errorCount;
            order = (left > right) ? 1 : ((left < right) ? (-1) : 0);
            if (order < 0) return order;
            if (order > 0) return order;
            order = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpSet<int>>(comp, @this.duplicateDataDateIds, obj.duplicateDataDateIds);
            if (order < 0) return order;
            if (order > 0) return order;
            order = LanguagePrimitives.HashCompare.GenericComparisonWithComparerIntrinsic<FSharpSet<int>>(comp, @this.removableIds, obj.removableIds);
            if (order < 0) return order;
            if (order > 0) return order;
            return string.CompareOrdinal(@this.suggestedName, obj.suggestedName);
        }

        /// <summary>
        /// Comparison function over StoredDataset type
        /// </summary>
        internal static int compareStoredDataset(DatasetManagement.StoredDataset @this, DatasetManagement.StoredDataset obj, Unit unitVar)
        {
            // EncodingIdx is the primary key, so datasets with different encodings never
            // interleave by name. For example, EncodingIdx 1 named "a" sorts after EncodingIdx 0
            // named "z".
            int left = @this.EncodingIdx;
            int right = obj.EncodingIdx;
            int order = (left > right) ? 1 : ((left < right) ? (-1) : 0);
            if (order < 0) return order;
            if (order > 0) return order;

            order = string.CompareOrdinal(@this.Name, obj.Name);
            if (order < 0) return order;
            if (order > 0) return order;

            // DateTime.Compare looks only at ticks, so two values that differ only in Kind compare
            // as equal here.
            order = DateTime.Compare(@this.Created, obj.Created);
            if (order < 0) return order;
            if (order > 0) return order;

            order = DateTime.Compare(@this.LastLoad, obj.LastLoad);
            if (order < 0) return order;
            if (order > 0) return order;

            // Records that tie on all four fields above are ordered by compareRemainingStoredDatasetFields.
            return compareRemainingStoredDatasetFields(@this, obj, null);
        }

        internal static int compareStoredDatasetStructurally(DatasetManagement.StoredDataset @this, DatasetManagement.StoredDataset obj, int priorOrder, Unit unitVar)
        {
            // A positive priorOrder is returned as is. Zero or a negative priorOrder does not stop the
            // field-by-field comparison below.
            if (priorOrder > 0) return priorOrder;
            // From here the steps repeat compareStoredDataset exactly. Once priorOrder is not
            // positive, both methods give the same order for any pair.
            int left = @this.EncodingIdx;
            int right = obj.EncodingIdx;
            int order = (left > right) ? 1 : ((left < right) ? (-1) : 0);
            if (order < 0) return order;
            if (order > 0) return order;

            order = string.CompareOrdinal(@this.Name, obj.Name);
            if (order < 0) return order;
            if (order > 0) return order;

            order = DateTime.Compare(@this.Created, obj.Created);
            if (order < 0) return order;
            if (order > 0) return order;
            order = DateTime.Compare(@this.LastLoad, obj.LastLoad);
            if (order < 0) return order;
            if (order > 0) return order;
            return compareRemainingStoredDatasetFields(@this, obj, null);
        }


        internal static int hashStoredDataset(IEqualityComparer comp, DatasetManagement.StoredDataset @this, Unit unitVar)
        {
            // Hashes exactly the fields equalsStoredDataset compares, from Files back to Key, so records equalsStoredDataset calls
            // equal get equal hashes. A field added to one method must be added to the other. The
            // arithmetic must wrap on overflow, because in a checked context these lines would
            // throw.
            int hash = 0;
            // Files and Snapshots are dereferenced without a null check, so a null tuple throws
            // NullReferenceException.
            Tuple<int, int, int> triple = @this.Files;
            // + binds tighter than ^, so this is (Item1*33) ^ Item2, and the next line folds in
            // Item3 the same way. For Files (1, 2, 3): 33 ^ 2 = 35, then 35*33 = 1155, and 1155 ^
            // 3 = 1152. Starting from hash 0, the step yields -1640531527 + 1152 = -1640530375.
            int mixed = (triple.Item1 << 5) + triple.Item1 ^ triple.Item2;
            // Each step adds the field hash to hash*64 plus hash >> 2, then adds the constant. The
            // shift is arithmetic on int, so negative values stay negative. Because the earlier
            // hash feeds each step, swapping two field values changes the result.
            hash = -1640531527 + ((((mixed << 5) + mixed) ^ triple.Item3) + ((hash << 6) + (hash >> 2)));
            triple = @this.Snapshots;
            mixed = (triple.Item1 << 5) + triple.Item1 ^ triple.Item2;
            hash = -1640531527 + ((((mixed << 5) + mixed) ^ triple.Item3) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<DateTime>(comp, @this.LastLoad) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<DateTime>(comp, @this.Created) + ((hash << 6) + (hash >> 2)));
            string text = @this.Name;
            // A null Name contributes 0, which fits string.Equals treating two null names as
            // equal.
            hash = -1640531527 + (((text == null) ? 0 : text.GetHashCode()) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (@this.EncodingIdx + ((hash << 6) + (hash >> 2)));
            text = @this.Settings;
            hash = -1640531527 + (((text == null) ? 0 : text.GetHashCode()) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (@this.Id + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<Guid>(comp, @this.Key) + ((hash << 6) + (hash >> 2)));
            return hash;
        }
        internal static bool equalsStoredDataset(DatasetManagement.StoredDataset @this, DatasetManagement.StoredDataset obj, Unit unitVar)
        {
            if (obj != null)
            {
                if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<Guid>(@this.Key, obj.Key))
                {
                    if (@this.Id == obj.Id)
                    {
                        // The static string.Equals compares ordinally and accepts nulls, so two
                        // null Settings count as equal.
                        if (string.Equals(@this.Settings, obj.Settings))
                        {
                            if (@this.EncodingIdx == obj.EncodingIdx)
                            {
                                if (string.Equals(@this.Name, obj.Name))
                                {
                                    // DateTime.Equals compares ticks only, the same basis
                                    // DateTime.Compare uses for ordering above.
                                    if (DateTime.Equals(@this.Created, obj.Created))
                                    {
                                        if (DateTime.Equals(@this.LastLoad, obj.LastLoad))
                                        {
                                            // The tuples are compared item by item rather than by
                                            // reference, so two separately built (1, 2, 3) tuples
                                            // are equal.
                                            if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<Tuple<int, int, int>>(@this.Snapshots, obj.Snapshots))
                                            {
                                                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<Tuple<int, int, int>>(@this.Files, obj.Files);
                                            }
                                            return false;
                                        }
                                        return false;
                                    }
                                    return false;
                                }
                                return false;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Compares only SnapshotItems, ConversionItems, the two optional view models and the four
        /// encoding indexes, stopping at the first mismatch. The value options, and the arrays or
        /// view models inside them, are compared through comp.
        /// </summary>
        internal static bool equalsOpenProjectModelLastFields(DatasetManagement.OpenProjectModel @this, DatasetManagement.OpenProjectModel obj, IEqualityComparer comp, Unit unitVar)
        {
            FSharpValueOption<SuperListBoxItem[]> thisItems = @this.SnapshotItems;
            FSharpValueOption<SuperListBoxItem[]> otherItems = obj.SnapshotItems;
            if (thisItems.Equals(otherItems, comp))
            {
                thisItems = @this.ConversionItems;
                otherItems = obj.ConversionItems;
                if (thisItems.Equals(otherItems, comp))
                {
                    FSharpValueOption<Da.XerCatalog.ExportXerCatalogVM> thisCatalog = @this.XerCatalogVMOpt;
                    FSharpValueOption<Da.XerCatalog.ExportXerCatalogVM> otherCatalog = obj.XerCatalogVMOpt;
                    if (thisCatalog.Equals(otherCatalog, comp))
                    {
                        // Encoding indexes are plain ints compared directly; comp is not consulted
                        // for them.
                        if (@this.XerCatalogEncodingIdx == obj.XerCatalogEncodingIdx)
                        {
                            FSharpValueOption<DatasetManagement.ScheduleMergeVM> thisMerge = @this.ScheduleMergeVMOpt;
                            FSharpValueOption<DatasetManagement.ScheduleMergeVM> otherMerge = obj.ScheduleMergeVMOpt;
                            if (thisMerge.Equals(otherMerge, comp))
                            {
                                if (@this.ScheduleMergeEncodingIdx == obj.ScheduleMergeEncodingIdx)
                                {
                                    if (@this.LastEncodingIdx == obj.LastEncodingIdx)
                                    {
                                        return @this.DefaultEncodingIdx == obj.DefaultEncodingIdx;
                                    }
                                    return false;
                                }
                                return false;
                            }
                            return false;
                        }
                        return false;
                    }
                    return false;
                }
                return false;
            }
            return false;
        }
        public const string UserDefaultEncodingCodePageSetting = "user default encoding code page";
        public const string XerCatalogEncodingCodePageSetting = "xer catalog encoding code page";
        public const string ScheduleMergeEncodingCodePageSetting = "schedule merge encoding code page";
        /// <summary>
        /// Forwards to Startup.DatasetManagement, which holds the collection views and encoding
        /// indexes; these properties add no caching of their own.
        /// </summary>
        public static System.Windows.Data.ListCollectionView encodingsWithGrouping
        {
            get
            {
                return Startup.DatasetManagement.encodingsWithGrouping;
            }
        }
        internal static System.Windows.Data.ListCollectionView encodingsWithoutGrouping
        {
            get
            {
                return Startup.DatasetManagement.encodingsWithoutGrouping;
            }
        }
        public static int appDefaultEncodingIdx
        {
            get
            {
                return Startup.DatasetManagement.appDefaultEncodingIdx;
            }
        }
        /// <summary>
        /// Appends a value to the end of an array and returns the result.
        /// </summary>
        internal static T[] appendToArray<T>(T element, T[] array)
        {
            // Example: appending 9 to [1, 2] builds a fresh [1, 2, 9], and the original
            // two-element array is untouched.
            T[] result = ArrayModule.ZeroCreate<T>(ArrayModule.Length<T>(array) + 1);
            Array.Copy(array, result, array.Length);
            result[result.Length - 1] = element;
            return result;
        }
        public static DatasetManagement.NodeStats emptyValidationResults
        {
            get
            {
                return Startup.DatasetManagement.emptyValidationResults;
            }
        }
        /// <summary>
        /// Inserts a value into an array at the given index, returning the result. Elements starting at the index are pushed to the right by one slot.
        /// </summary>
        internal static T[] insertAt<T>(int idx, T element, T[] array)
        {
            T[] result = ArrayModule.ZeroCreate<T>(ArrayModule.Length<T>(array) + 1);
            // idx must lie in 0..array.Length; idx equal to array.Length appends, and any value
            // outside that range makes Array.Copy throw. Example: inserting 7 at 1 into [1, 2, 3]
            // copies [1], places 7, then shifts [2, 3] right to give [1, 7, 2, 3].
            Array.Copy(array, 0, result, 0, idx);
            result[idx] = element;
            Array.Copy(array, idx, result, idx + 1, array.Length - idx);
            return result;
        }
        /// <summary>
        /// Reads and writes the value held in Startup.DatasetManagement, so every caller shares one
        /// nextNodeId.
        /// </summary>
        public static int nextNodeId
        {
            get
            {
                return Startup.DatasetManagement.nextNodeId;
            }
            set
            {
                Startup.DatasetManagement.nextNodeId = value;
            }
        }
        /// <summary>
        /// Expects array to be already sorted by comparer. The scan stops at the first existing
        /// element that is not less than element, so the new value goes before any equal ones.
        /// Inserting 3 into [1, 3, 5] stops at index 1 and yields [1, 3(new), 3, 5]. An empty array
        /// gives a one-element result.
        /// </summary>
        internal static T[] insertIntoOrderedArray<T>(FSharpFunc<T, FSharpFunc<T, int>> comparer, T element, T[] array)
        {
            T[] result = ArrayModule.ZeroCreate<T>(ArrayModule.Length<T>(array) + 1);
            int position = 0;
            // comparer is called as comparer existing element, and only a negative result moves
            // past the existing item.
            while (position < array.Length && FSharpFunc<T, T>.InvokeFast<int>(comparer, array[position], element) < 0)
            {
                result[position] = array[position];
                position++;
            }
            result[position] = element;
            for (int i = position; i < array.Length; i++)
            {
                result[i + 1] = array[i];
            }
            return result;
        }
        internal static T[] replaceArrayElement<T>(int idx, T element, T[] array)
        {
            // Copies first, so the caller's array stays unchanged; an idx outside the array throws
            // IndexOutOfRangeException on the assignment.
            T[] result = ArrayModule.Copy<T>(array);
            result[idx] = element;
            return result;
        }
        /// <summary>
        /// Looks only at the given level, not inside folder children. A folder's label is matched
        /// against displayPath with ordinal comparison, and the loop stops at the first match.
        /// Returns None when nothing matches, including for an empty nodes array.
        /// </summary>
        internal static FSharpOption<int> tryFindIndexOfFolderWithDisplayPath(ReadOnlySpan<char> displayPath, IOpenedDatasetNode[] nodes)
        {
            int i = 0;
            int foundIndex = -1;
            while (foundIndex == -1 && i < nodes.Length)
            {
                IOpenedDatasetNode node = nodes[i];
                if (node is DatasetManagement.OpenedFolder)
                {
                    DatasetManagement.OpenedFolder openedFolder = (DatasetManagement.OpenedFolder)node;
                    if (MemoryExtensions.Equals(MemoryExtensions.AsSpan(openedFolder.label), displayPath, StringComparison.Ordinal))
                    {
                        foundIndex = i;
                    }
                }
                i++;
            }
            FSharpOption<int> result;
            if (foundIndex == -1)
            {
                result = null;
            }
            else
            {
                result = FSharpOption<int>.Some(foundIndex);
            }
            return result;
        }
        internal static FSharpOption<DatasetManagement.OpenedFolder> tryPickFolderWithDisplayPath(ReadOnlySpan<char> displayPath, IOpenedDatasetNode[] nodes)
        {
            int i = 0;
            // Works like tryFindIndexOfFolderWithDisplayPath but returns the folder itself. found
            // doubles as the stop flag, because None is null.
            FSharpOption<DatasetManagement.OpenedFolder> found = null;
            while (found == null && i < nodes.Length)
            {
                IOpenedDatasetNode node = nodes[i];
                if (node is DatasetManagement.OpenedFolder)
                {
                    DatasetManagement.OpenedFolder openedFolder = (DatasetManagement.OpenedFolder)node;
                    if (MemoryExtensions.Equals(MemoryExtensions.AsSpan(openedFolder.label), displayPath, StringComparison.Ordinal))
                    {
                        found = FSharpOption<DatasetManagement.OpenedFolder>.Some(openedFolder);
                    }
                }
                i++;
            }
            return found;
        }
        internal static FSharpOption<DatasetManagement.OpenedXerFile> tryPickXerFileWithDisplayPath(ReadOnlySpan<char> displayPath, IOpenedDatasetNode[] nodes)
        {
            int i = 0;
            // Runs the same first-match scan at one level, but considers only OpenedXerFile nodes,
            // so a folder with the same label is skipped.
            FSharpOption<DatasetManagement.OpenedXerFile> found = null;
            while (found == null && i < nodes.Length)
            {
                IOpenedDatasetNode node = nodes[i];
                if (node is DatasetManagement.OpenedXerFile)
                {
                    DatasetManagement.OpenedXerFile openedXerFile = (DatasetManagement.OpenedXerFile)node;
                    if (MemoryExtensions.Equals(MemoryExtensions.AsSpan(openedXerFile.label), displayPath, StringComparison.Ordinal))
                    {
                        found = FSharpOption<DatasetManagement.OpenedXerFile>.Some(openedXerFile);
                    }
                }
                i++;
            }
            return found;
        }
        /// <summary>
        /// Places XER files before folders: a folder compared with a XER file returns 1, and the
        /// reverse returns -1. Nodes of the same kind are ordered by label with String.CompareTo,
        /// which is culture-sensitive, unlike the ordinal lookups above. Any other pairing returns
        /// 0.
        /// </summary>
        internal static int compareOpenedDatasetNodes(IOpenedDatasetNode node1, IOpenedDatasetNode node2)
        {
            if (node1 is DatasetManagement.OpenedFolder)
            {
                if (node2 is DatasetManagement.OpenedFolder)
                {
                    DatasetManagement.OpenedFolder otherFolder = (DatasetManagement.OpenedFolder)node2;
                    DatasetManagement.OpenedFolder folder = (DatasetManagement.OpenedFolder)node1;
                    return folder.label.CompareTo(otherFolder.label);
                }
                if (node2 is DatasetManagement.OpenedXerFile)
                {
                    return 1;
                }
            }
            else if (node1 is DatasetManagement.OpenedXerFile)
            {
                if (node2 is DatasetManagement.OpenedXerFile)
                {
                    DatasetManagement.OpenedXerFile otherXerFile = (DatasetManagement.OpenedXerFile)node2;
                    DatasetManagement.OpenedXerFile xerFile = (DatasetManagement.OpenedXerFile)node1;
                    return xerFile.label.CompareTo(otherXerFile.label);
                }
                if (node2 is DatasetManagement.OpenedFolder)
                {
                    return -1;
                }
            }
            return 0;
        }
        internal static FSharpValueOption<DatasetManagement.OpenedSnapshot> tryGetSnapshot(int id, IOpenedDatasetNode[] rootNodes)
        {
            // FindSnapshot is built once for id and then applied to each root node.
            FSharpFunc<IOpenedDatasetNode, FSharpValueOption<DatasetManagement.OpenedSnapshot>> findSnapshot = new DatasetManagement.FindSnapshot(id);
            // Seq.map is lazy, so FindSnapshot runs only on as many root nodes as tryPickv
            // enumerates.
            return UtilFs.Collections.Seq.tryPickv<FSharpValueOption<DatasetManagement.OpenedSnapshot>, DatasetManagement.OpenedSnapshot>(DatasetManagement.SnapshotOptionIdentity.Instance, SeqModule.Map<IOpenedDatasetNode, FSharpValueOption<DatasetManagement.OpenedSnapshot>>(findSnapshot, rootNodes));
        }

        internal static string longestCommonPrefix(IReadOnlyList<string> strs, Unit unitVar)
        {
            // strs must hold at least one string, since strs[0] is read unconditionally. This
            // first loop finds the shortest length, so the character scan below never indexes past
            // any string.
            int minLength = strs[0].Length;
            int index = 1;
            int lastIndex = strs.Count - 1;
            if (lastIndex >= index)
            {
                do
                {
                    minLength = Math.Min(minLength, strs[index].Length);
                    index++;
                }
                while (index != lastIndex + 1);
            }


            int limit = minLength;
            string first = strs[0];
            int position = -1;
            bool allMatch = true;
            // position ends at the last index checked. Example: ["abcd", "abxy"] matches at 0 and
            // 1, fails at 2, and returns "ab". A single string returns itself, because the inner
            // loop is skipped and allMatch stays true.
            while (allMatch && position < limit - 1)
            {
                position++;
                char c = first[position];
                int other = 1;
                lastIndex = strs.Count - 1;
                if (lastIndex >= other)
                {
                    do
                    {
                        bool same;
                        // Once a mismatch is seen, the remaining strings are not indexed, and
                        // allMatch stays false so the outer loop exits.
                        if (allMatch)
                        {
                            same = (strs[other][position] == c);
                        }
                        else
                        {
                            same = false;
                        }
                        allMatch = same;
                        other++;
                    }
                    while (other != lastIndex + 1);
                }

            }

            // allMatch still being true means every position up to limit - 1 matched, so the
            // prefix has limit characters. With limit 0 the loop never runs, position + 1 is 0,
            // and the result is empty.
            if (allMatch)
            {
                return first.Substring(0, position + 1);
            }
            // After a mismatch at position p, the prefix is the first p characters; a mismatch at
            // 0 gives an empty string.
            return first.Substring(0, Math.Max(position, 0));
        }

        /// <summary>
        /// Returns whether node is removable, and if so adds its Id to removableNodes.
        /// snapshotNames, activeIdsByDataDate, removableNodes and the three counters are only
        /// appended to or incremented, never cleared, so each pass needs fresh ones. Inactive nodes
        /// are removable only at root level, and their contents are neither visited nor counted.
        /// </summary>
        internal static bool classifyNode<TStorageError, TDataError>(FSharpSet<int> inactiveIds, FSharpMap<int, TStorageError> storageErrors, FSharpMap<int, TDataError> dataErrors, MultiValueDictionary<DateTime, int> activeIdsByDataDate, List<string> snapshotNames, List<int> removableNodes, FSharpRef<int> numActiveSnapshots, FSharpRef<int> numActiveNodesWithStorageErrors, FSharpRef<int> numActiveSnapshotsWithDataErrors, bool isRoot, IOpenedDatasetNode node)
        {
            // classifier carries the same shared state; classifier.Invoke(false) below applies it
            // to children with isRoot set to false.
            FSharpFunc<bool, FSharpFunc<IOpenedDatasetNode, bool>> classifier = new DatasetManagement.NodeClassifier<TStorageError, TDataError>(inactiveIds, storageErrors, dataErrors, activeIdsByDataDate, snapshotNames, removableNodes, numActiveSnapshots, numActiveNodesWithStorageErrors, numActiveSnapshotsWithDataErrors);
            bool removable;
            if (node is DatasetManagement.OpenedFolder)
            {
                DatasetManagement.OpenedFolder openedFolder = (DatasetManagement.OpenedFolder)node;
                bool isInactive = SetModule.Contains<int>(openedFolder.id, inactiveIds);
                if (isInactive)
                {
                    removable = isRoot;
                }
                else if (storageErrors.ContainsKey(openedFolder.id))
                {
                    // A storage error on an active folder is counted once and makes it removable
                    // without visiting its children.
                    numActiveNodesWithStorageErrors.contents++;
                    removable = true;
                }
                else
                {
                    DatasetManagement.IsTrue removableOnly = DatasetManagement.IsTrue.Instance;
                    IOpenedDatasetNode[] children = openedFolder.children;
                    // Seq.length enumerates the whole mapped sequence, so every child is
                    // classified, side effects included, before the root and empty checks below.
                    // IsTrue keeps only the children whose result is true.
                    int brokenChildren = SeqModule.Length<bool>(SeqModule.Filter<bool>(removableOnly, SeqModule.Map<IOpenedDatasetNode, bool>(classifier.Invoke(false), children)));
                    // Root folders and empty folders are always removable. A folder with more than
                    // one child is removable only when every child counts as broken, and a folder
                    // with exactly one child when that child does.
                    if (isRoot || openedFolder.children.Length == 0)
                    {
                        removable = true;
                    }
                    else if (openedFolder.children.Length > 1)
                    {
                        removable = (brokenChildren == openedFolder.children.Length);
                    }
                    else
                    {
                        removable = (brokenChildren == 1);
                    }
                }
            }
            else if (node is DatasetManagement.OpenedXerFile)
            {
                DatasetManagement.OpenedXerFile openedXerFile = (DatasetManagement.OpenedXerFile)node;
                bool isInactive = SetModule.Contains<int>(openedXerFile.id, inactiveIds);
                if (isInactive)
                {
                    removable = isRoot;
                }
                else if (storageErrors.ContainsKey(openedXerFile.id))
                {
                    numActiveNodesWithStorageErrors.contents++;
                    removable = true;
                }
                else
                {
                    // Only active snapshots are recorded: their name, their id under
                    // projectInfo.gyt in activeIdsByDataDate, and the count. Inactive snapshots
                    // leave no trace.
                    DatasetManagement.OpenedSnapshot[] snapshots = openedXerFile.snapshots;
                    int i = 0;
                    while (i < snapshots.Length)
                    {
                        DatasetManagement.OpenedSnapshot openedSnapshot = snapshots[i];
                        bool snapshotInactive = SetModule.Contains<int>(openedSnapshot.id, inactiveIds);
                        if (!snapshotInactive)
                        {
                            snapshotNames.Add(openedSnapshot.projectInfo.snapshotName);
                            activeIdsByDataDate.Add(openedSnapshot.projectInfo.gyt, openedSnapshot.id);
                            numActiveSnapshots.contents++;
                            if (storageErrors.ContainsKey(openedSnapshot.id))
                            {
                                // A snapshot with a storage error has its own id added to
                                // removableNodes, whether or not the XER file itself turns out
                                // removable. A data error is only counted and does not make the
                                // snapshot removable.
                                removableNodes.Add(openedSnapshot.id);
                                numActiveNodesWithStorageErrors.contents++;
                            }
                            else if (dataErrors.ContainsKey(openedSnapshot.id))
                            {
                                numActiveSnapshotsWithDataErrors.contents++;
                            }
                        }
                        i++;
                    }
                    // An active XER file without a storage error is removable only at root level,
                    // whatever errors its snapshots have.
                    removable = isRoot;
                }
            }
            else
            {
                // Any node kind other than OpenedFolder or OpenedXerFile throws, so a new node
                // type must be handled here before it reaches this method.
                throw new Exception("impossible");
            }
            if (removable)
            {
                // Ids are appended in visiting order, so a folder's removable children appear
                // before the folder, since children are classified first.
                removableNodes.Add(node.Id);
            }
            return removable;
        }
    }
}
