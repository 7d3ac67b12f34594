/*
 * Gives the DatasetManagement message type value equality and a hash that agrees with it: two
 * messages match only when they are the same kind (tag) and their payloads match field by field.
 * GetHashCode(IEqualityComparer) seeds a running hash with the tag and folds in each payload
 * field, while Equals(Msg, IEqualityComparer) checks the tag first and then compares the same
 * fields. The comparer passed in is handed down to option, array, dictionary and nested record
 * comparisons, while strings and plain integer and boolean fields are handled directly. The
 * parameterless GetHashCode and the object overload of Equals both route into these two methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Da.Cs.Shared;
using Elmish.WPF;
using Elmish;
using UtilFs;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Da;

public static partial class DatasetManagement
{
    public partial class Msg : IEquatable<DatasetManagement.Msg>, IStructuralEquatable
    {
        /// <summary>
        /// Hashes a message from its kind and its contents so that messages that are Equals also
        /// hash alike. Each field is mixed in with hash = -1640531527 + (fieldHash + ((hash &lt;&lt; 6) +
        /// (hash &gt;&gt; 2))), starting from hash = tag. For RemoveNode with item 3: hash = 8, 8 &lt;&lt; 6
        /// = 512, 8 &gt;&gt; 2 = 2, 512 + 2 + 3 = 517, and -1640531527 + 517 gives -1640531010.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            // A null receiver hashes to 0, and every other message goes through the per-kind
            // switch below.
            if (this != null)
            {
                int hash = 0;
                // Only kinds that carry data have a case here. Each case casts to its own
                // subclass, resets hash to its tag and then mixes in its fields, so two kinds
                // holding the same payload still hash apart through their different seeds.
                switch (Tag)
                {
                    case 1:
                    {
                        DatasetManagement.Msg.LoadDialogCompletedOrCanceled loadDialogCompletedOrCanceled = (DatasetManagement.Msg.LoadDialogCompletedOrCanceled) this;
                        hash = 1;
                        // The option payload is hashed with the F# generic hash and the caller's
                        // comparer, so the wrapped model's own structural hash is used. Cases 1
                        // and 37 carry the same payload type but start from different seeds: with
                        // field hash h, case 1 adds 1 << 6 plus 1 >> 2 = 64, and case 37 adds 2368
                        // plus 9 = 2377.
                        hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpOption<OpenProjectModel>>(comp, loadDialogCompletedOrCanceled.item) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 5:
                    {
                        DatasetManagement.Msg.BrowseForFilesCompleted browseForFilesCompleted = (DatasetManagement.Msg.BrowseForFilesCompleted) this;
                        hash = 5;
                        // The optional array of paths goes through the F# generic hash, so the
                        // array's contents are hashed rather than its reference. Two separate
                        // arrays holding the same paths in the same order hash alike.
                        hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpOption<string[]>>(comp, browseForFilesCompleted.item) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 6:
                    {
                        DatasetManagement.Msg.BrowseForFolderCompleted browseForFolderCompleted = (DatasetManagement.Msg.BrowseForFolderCompleted) this;
                        hash = 6;
                        // Here the payload is an optional string and not an array. Hashing goes
                        // through the same comparer so that it matches the option equality used in
                        // case 6 of Equals.
                        hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpOption<string>>(comp, browseForFolderCompleted.item) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 7:
                    {
                        DatasetManagement.Msg.DropFiles dropFiles = (DatasetManagement.Msg.DropFiles) this;
                        hash = 7;
                        // Unlike case 5, the array of dropped paths is not wrapped in an option,
                        // but it is still hashed by content through the comparer.
                        hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<string[]>(comp, dropFiles.item) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 8:
                    {
                        DatasetManagement.Msg.RemoveNode removeNode = (DatasetManagement.Msg.RemoveNode) this;
                        hash = 8;
                        hash = -1640531527 + (removeNode.item + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 9:
                    {
                        DatasetManagement.Msg.SetNodeIsActive setNodeIsActive = (DatasetManagement.Msg.SetNodeIsActive) this;
                        hash = 9;
                        // The boolean (item2) is mixed in before the integer (item1), so the first
                        // step depends only on the flag. With item2 true: 9 << 6 = 576, 9 >> 2 =
                        // 2, and 1 + 576 + 2 = 579, giving -1640531527 + 579 = -1640530948.
                        hash = -1640531527 + ((setNodeIsActive.item2 ? 1 : 0) + ((hash << 6) + (hash >> 2)));
                        // This second step shifts a large negative value. << drops the high bits
                        // without throwing, and >> keeps the sign, so the result stays within int
                        // range as a well-mixed value.
                        hash = -1640531527 + (setNodeIsActive.item1 + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 10:
                    {
                        DatasetManagement.Msg.SetSnapshotIsActive setSnapshotIsActive = (DatasetManagement.Msg.SetSnapshotIsActive) this;
                        hash = 10;
                        // Case 10 uses the same flag-then-index order as case 9. Only the seed 10
                        // keeps the two kinds apart when their fields are equal.
                        hash = -1640531527 + ((setSnapshotIsActive.item2 ? 1 : 0) + ((hash << 6) + (hash >> 2)));
                        hash = -1640531527 + (setSnapshotIsActive.item1 + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 11:
                    {
                        DatasetManagement.Msg.SetAllSnapshotsAreActive allSnapshotsAreActive = (DatasetManagement.Msg.SetAllSnapshotsAreActive) this;
                        hash = 11;
                        // Booleans count as 1 or 0. With seed 11 the mix adds 704 + 2, so true
                        // gives -1640531527 + 707 = -1640530820 and false gives -1640530821.
                        hash = -1640531527 + ((allSnapshotsAreActive.item ? 1 : 0) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 13:
                    {
                        DatasetManagement.Msg.OpenStoredDataset openStoredDataset = (DatasetManagement.Msg.OpenStoredDataset) this;
                        hash = 13;
                        // The integer id is added in directly, with no extra hashing.
                        hash = -1640531527 + (openStoredDataset._id + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 15:
                    {
                        DatasetManagement.Msg.RemoveStoredDataset removeStoredDataset = (DatasetManagement.Msg.RemoveStoredDataset) this;
                        hash = 15;
                        // A plain integer payload is added directly, as in case 8.
                        hash = -1640531527 + (removeStoredDataset.item + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 16:
                    {
                        DatasetManagement.Msg.RemoveStoredDatasetCompleted removeStoredDatasetCompleted = (DatasetManagement.Msg.RemoveStoredDatasetCompleted) this;
                        hash = 16;
                        // This is the same integer mix as case 15 but starts from seed 16, so a
                        // removal request and its completion for the same value hash differently.
                        hash = -1640531527 + (removeStoredDatasetCompleted.item + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 17:
                    {
                        DatasetManagement.Msg.UpdateAnalysisSetName updateAnalysisSetName = (DatasetManagement.Msg.UpdateAnalysisSetName) this;
                        hash = 17;
                        string name = updateAnalysisSetName.item;
                        // Strings use their own GetHashCode and not the comparer, and a null name
                        // counts as 0. With a null name, 17 << 6 = 1088 and 17 >> 2 = 4, giving
                        // -1640531527 + 1092 = -1640530435.
                        hash = -1640531527 + ((name == null ? 0 : name.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 18:
                    {
                        DatasetManagement.Msg.UpdateAnalysisSetEncodingIdx setEncodingIdx = (DatasetManagement.Msg.UpdateAnalysisSetEncodingIdx) this;
                        hash = 18;
                        // The encoding index is an integer added directly.
                        hash = -1640531527 + (setEncodingIdx.item + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 21:
                    {
                        DatasetManagement.Msg.LoadDatasetSucceeded datasetSucceeded = (DatasetManagement.Msg.LoadDatasetSucceeded) this;
                        hash = 21;
                        // The loaded dataset hashes itself with the same comparer. The field must
                        // be non-null, or this call throws NullReferenceException.
                        hash = -1640531527 + (datasetSucceeded.item.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 22:
                    {
                        DatasetManagement.Msg.LoadDatasetFailed datasetFailed = (DatasetManagement.Msg.LoadDatasetFailed) this;
                        hash = 22;
                        // The failure info also hashes itself through the comparer and must be
                        // non-null.
                        hash = -1640531527 + (datasetFailed.item.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 23:
                    {
                        DatasetManagement.Msg.ShowUnalignedActivitiesDialog unalignedActivitiesDialog = (DatasetManagement.Msg.ShowUnalignedActivitiesDialog) this;
                        hash = 23;
                        // This case has four fields, mixed in the order dictionary, dataset, name,
                        // stored dataset. Equals checks the same four fields in a different order,
                        // which is harmless because each step only has to agree on which fields
                        // count.
                        hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<Dictionary<int, int[]>>(comp, unalignedActivitiesDialog._unalignedActivities) + ((hash << 6) + (hash >> 2)));
                        hash = -1640531527 + (unalignedActivitiesDialog._dataset.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                        string datasetName = unalignedActivitiesDialog._datasetName;
                        // A null dataset name contributes 0, as in case 17.
                        hash = -1640531527 + ((datasetName == null ? 0 : datasetName.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                        // The stored dataset must be non-null here, just like _dataset two lines
                        // above.
                        hash = -1640531527 + (unalignedActivitiesDialog._storedDataset.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 24:
                    {
                        DatasetManagement.Msg.SetShouldAlignActivities shouldAlignActivities = (DatasetManagement.Msg.SetShouldAlignActivities) this;
                        hash = 24;
                        // A true flag gives 24 << 6 = 1536 plus 24 >> 2 = 6 plus 1, so -1640531527
                        // + 1543 = -1640529984.
                        hash = -1640531527 + ((shouldAlignActivities._shouldAlign ? 1 : 0) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 27:
                    {
                        DatasetManagement.Msg.ShowRdaConversionDialog conversionDialog = (DatasetManagement.Msg.ShowRdaConversionDialog) this;
                        hash = 27;
                        // Mixes _dataset, then the name, then the stored dataset; the two datasets
                        // must be non-null.
                        hash = -1640531527 + (conversionDialog._dataset.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                        string datasetName = conversionDialog._datasetName;
                        hash = -1640531527 + ((datasetName == null ? 0 : datasetName.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                        hash = -1640531527 + (conversionDialog._storedDataset.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 35:
                    {
                        DatasetManagement.Msg.ObfuscateDatasetCompleted datasetCompleted = (DatasetManagement.Msg.ObfuscateDatasetCompleted) this;
                        hash = 35;
                        // The integer error count is mixed first and the output directory second,
                        // while Equals compares the directory first. A null directory counts as 0.
                        hash = -1640531527 + (datasetCompleted._filesWithError + ((hash << 6) + (hash >> 2)));
                        string outputDir = datasetCompleted._outputDir;
                        hash = -1640531527 + ((outputDir == null ? 0 : outputDir.GetHashCode()) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 36:
                    {
                        DatasetManagement.Msg.OperationCompleted operationCompleted = (DatasetManagement.Msg.OperationCompleted) this;
                        hash = 36;
                        // The save flag is mixed before the model, and the model must be non-null
                        // because its GetHashCode(comp) is called directly.
                        hash = -1640531527 + ((operationCompleted._saveDatasetFiles ? 1 : 0) + ((hash << 6) + (hash >> 2)));
                        hash = -1640531527 + (operationCompleted._model.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 37:
                    {
                        DatasetManagement.Msg.OperationCompletedOrCanceled operationCompletedOrCanceled = (DatasetManagement.Msg.OperationCompletedOrCanceled) this;
                        hash = 37;
                        // The option payload goes through the comparer as in case 1, but with seed
                        // 37.
                        hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpOption<OpenProjectModel>>(comp, operationCompletedOrCanceled.item) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                    case 38:
                    {
                        DatasetManagement.Msg.External external = (DatasetManagement.Msg.External) this;
                        hash = 38;
                        // The wrapped external message hashes itself through the comparer and must
                        // be non-null.
                        hash = -1640531527 + (external.item.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                        return hash;
                    }
                }
                // Kinds with no fields have no case above, so they hash to their tag value alone.
                // This matches the default branch of Equals, which treats such messages as equal
                // whenever their tags match.
                return this._tag;
            }
            else
                return 0;
        }

        /// <summary>
        /// Hashing without an explicit comparer uses the F# generic equality comparer, so nested
        /// options, arrays and records are hashed structurally.
        /// </summary>
        public sealed override int GetHashCode() => this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);

        /// <summary>
        /// Two messages are equal when both are null, or when both are non-null, share a tag and
        /// have matching payload fields. Every case reads the same fields that GetHashCode mixes
        /// for that tag.
        /// </summary>
        public bool Equals(DatasetManagement.Msg obj, IEqualityComparer comp)
        {
            // A null receiver equals only a null argument.
            if (this != null)
            {
                // A non-null message never equals null.
                if (obj != null)
                {
                    // The tags are compared before any cast. Without this check, the casts to the
                    // subclass of this.Tag would throw InvalidCastException whenever obj is a
                    // different kind.
                    if (this._tag == obj._tag)
                    {
                        switch (this.Tag)
                        {
                            case 1:
                                DatasetManagement.Msg.LoadDialogCompletedOrCanceled completedOrCanceled1 = (DatasetManagement.Msg.LoadDialogCompletedOrCanceled) this;
                                DatasetManagement.Msg.LoadDialogCompletedOrCanceled completedOrCanceled2 = (DatasetManagement.Msg.LoadDialogCompletedOrCanceled) obj;
                                // Option equality uses the F# generic comparison with the caller's
                                // comparer: two None values are equal, and two Some values are
                                // equal when their models are equal.
                                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpOption<OpenProjectModel>>(comp, completedOrCanceled1.item, completedOrCanceled2.item);
                            case 5:
                                DatasetManagement.Msg.BrowseForFilesCompleted filesCompleted1 = (DatasetManagement.Msg.BrowseForFilesCompleted) this;
                                DatasetManagement.Msg.BrowseForFilesCompleted filesCompleted2 = (DatasetManagement.Msg.BrowseForFilesCompleted) obj;
                                // The optional arrays are compared element by element, so
                                // separately built arrays holding the same paths in the same order
                                // are equal.
                                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpOption<string[]>>(comp, filesCompleted1.item, filesCompleted2.item);
                            case 6:
                                DatasetManagement.Msg.BrowseForFolderCompleted folderCompleted1 = (DatasetManagement.Msg.BrowseForFolderCompleted) this;
                                DatasetManagement.Msg.BrowseForFolderCompleted folderCompleted2 = (DatasetManagement.Msg.BrowseForFolderCompleted) obj;
                                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpOption<string>>(comp, folderCompleted1.item, folderCompleted2.item);
                            case 7:
                                DatasetManagement.Msg.DropFiles dropFiles1 = (DatasetManagement.Msg.DropFiles) this;
                                DatasetManagement.Msg.DropFiles dropFiles2 = (DatasetManagement.Msg.DropFiles) obj;
                                // The dropped-file arrays are compared by content and not by
                                // reference, matching the content hash of case 7.
                                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<string[]>(comp, dropFiles1.item, dropFiles2.item);
                            case 8:
                                DatasetManagement.Msg.RemoveNode removeNode1 = (DatasetManagement.Msg.RemoveNode) this;
                                DatasetManagement.Msg.RemoveNode removeNode2 = (DatasetManagement.Msg.RemoveNode) obj;
                                // Integer payloads compare with ==, matching the direct addition
                                // in the hash.
                                return removeNode1.item == removeNode2.item;
                            case 9:
                                DatasetManagement.Msg.SetNodeIsActive setNodeIsActive1 = (DatasetManagement.Msg.SetNodeIsActive) this;
                                DatasetManagement.Msg.SetNodeIsActive setNodeIsActive2 = (DatasetManagement.Msg.SetNodeIsActive) obj;
                                // Both the integer and the flag must match, and && stops at the
                                // first difference.
                                return setNodeIsActive1.item1 == setNodeIsActive2.item1 && setNodeIsActive1.item2 == setNodeIsActive2.item2;
                            case 10:
                                DatasetManagement.Msg.SetSnapshotIsActive snapshotIsActive1 = (DatasetManagement.Msg.SetSnapshotIsActive) this;
                                DatasetManagement.Msg.SetSnapshotIsActive snapshotIsActive2 = (DatasetManagement.Msg.SetSnapshotIsActive) obj;
                                return snapshotIsActive1.item1 == snapshotIsActive2.item1 && snapshotIsActive1.item2 == snapshotIsActive2.item2;
                            case 11:
                                DatasetManagement.Msg.SetAllSnapshotsAreActive snapshotsAreActive1 = (DatasetManagement.Msg.SetAllSnapshotsAreActive) this;
                                DatasetManagement.Msg.SetAllSnapshotsAreActive snapshotsAreActive2 = (DatasetManagement.Msg.SetAllSnapshotsAreActive) obj;
                                // Only the single flag decides equality for this kind.
                                return snapshotsAreActive1.item == snapshotsAreActive2.item;
                            case 13:
                                DatasetManagement.Msg.OpenStoredDataset openStoredDataset1 = (DatasetManagement.Msg.OpenStoredDataset) this;
                                DatasetManagement.Msg.OpenStoredDataset openStoredDataset2 = (DatasetManagement.Msg.OpenStoredDataset) obj;
                                // Stored datasets are matched by id alone here.
                                return openStoredDataset1._id == openStoredDataset2._id;
                            case 15:
                                DatasetManagement.Msg.RemoveStoredDataset removeStoredDataset1 = (DatasetManagement.Msg.RemoveStoredDataset) this;
                                DatasetManagement.Msg.RemoveStoredDataset removeStoredDataset2 = (DatasetManagement.Msg.RemoveStoredDataset) obj;
                                return removeStoredDataset1.item == removeStoredDataset2.item;
                            case 16:
                                DatasetManagement.Msg.RemoveStoredDatasetCompleted removeStoredDatasetCompleted1 = (DatasetManagement.Msg.RemoveStoredDatasetCompleted) this;
                                DatasetManagement.Msg.RemoveStoredDatasetCompleted removeStoredDatasetCompleted2 = (DatasetManagement.Msg.RemoveStoredDatasetCompleted) obj;
                                return removeStoredDatasetCompleted1.item == removeStoredDatasetCompleted2.item;
                            case 17:
                                DatasetManagement.Msg.UpdateAnalysisSetName updateAnalysisSetName1 = (DatasetManagement.Msg.UpdateAnalysisSetName) this;
                                DatasetManagement.Msg.UpdateAnalysisSetName updateAnalysisSetName2 = (DatasetManagement.Msg.UpdateAnalysisSetName) obj;
                                // String.Equals here is an ordinal comparison that treats two
                                // nulls as equal, in line with the hash, which maps null to 0.
                                return string.Equals(updateAnalysisSetName1.item, updateAnalysisSetName2.item);
                            case 18:
                                DatasetManagement.Msg.UpdateAnalysisSetEncodingIdx encodingIdx1 = (DatasetManagement.Msg.UpdateAnalysisSetEncodingIdx) this;
                                DatasetManagement.Msg.UpdateAnalysisSetEncodingIdx encodingIdx2 = (DatasetManagement.Msg.UpdateAnalysisSetEncodingIdx) obj;
                                return encodingIdx1.item == encodingIdx2.item;
                            case 21:
                                DatasetManagement.Msg.LoadDatasetSucceeded datasetSucceeded1 = (DatasetManagement.Msg.LoadDatasetSucceeded) this;
                                DatasetManagement.Msg.LoadDatasetSucceeded datasetSucceeded2 = (DatasetManagement.Msg.LoadDatasetSucceeded) obj;
                                ScheduleCaching.LoadedDataset loadedDataset1 = datasetSucceeded1.item;
                                ScheduleCaching.LoadedDataset loadedDataset2 = datasetSucceeded2.item;
                                // Equality is handed to the loaded dataset itself, with the
                                // comparer passed down. A null field on the left side throws
                                // NullReferenceException.
                                return loadedDataset1.Equals(loadedDataset2, comp);
                            case 22:
                                DatasetManagement.Msg.LoadDatasetFailed datasetFailed1 = (DatasetManagement.Msg.LoadDatasetFailed) this;
                                DatasetManagement.Msg.LoadDatasetFailed datasetFailed2 = (DatasetManagement.Msg.LoadDatasetFailed) obj;
                                ScheduleCaching.LoadFailureInfo loadFailureInfo1 = datasetFailed1.item;
                                ScheduleCaching.LoadFailureInfo loadFailureInfo2 = datasetFailed2.item;
                                // The failure info is compared by its own Equals with the same
                                // comparer and must be non-null on the left side.
                                return loadFailureInfo1.Equals(loadFailureInfo2, comp);
                            case 23:
                                DatasetManagement.Msg.ShowUnalignedActivitiesDialog unalignedActivitiesDialog1 = (DatasetManagement.Msg.ShowUnalignedActivitiesDialog) this;
                                DatasetManagement.Msg.ShowUnalignedActivitiesDialog unalignedActivitiesDialog2 = (DatasetManagement.Msg.ShowUnalignedActivitiesDialog) obj;
                                DatasetManagement.StoredDataset storedDataset2 = unalignedActivitiesDialog1._storedDataset;
                                DatasetManagement.StoredDataset storedDataset3 = unalignedActivitiesDialog2._storedDataset;
                                // The cheaper checks come first: stored dataset, then name, then
                                // loaded dataset, then the dictionary. Any mismatch returns false
                                // without evaluating the rest.
                                if (storedDataset2.Equals(storedDataset3, comp))
                                {
                                    // Names are compared ordinally, with two nulls counting as
                                    // equal.
                                    if (string.Equals(unalignedActivitiesDialog1._datasetName, unalignedActivitiesDialog2._datasetName))
                                    {
                                        ScheduleCaching.LoadedDataset loadedDataset3 = unalignedActivitiesDialog1._dataset;
                                        ScheduleCaching.LoadedDataset loadedDataset4 = unalignedActivitiesDialog2._dataset;
                                        // The dictionary is compared last, through the F# generic
                                        // equality with the same comparer that its hash used.
                                        if (loadedDataset3.Equals(loadedDataset4, comp))
                                            return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<Dictionary<int, int[]>>(comp, unalignedActivitiesDialog1._unalignedActivities, unalignedActivitiesDialog2._unalignedActivities);
                                        else
                                            return false;
                                    }
                                    else
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    return false;
                                }
                            case 24:
                                DatasetManagement.Msg.SetShouldAlignActivities alignActivities1 = (DatasetManagement.Msg.SetShouldAlignActivities) this;
                                DatasetManagement.Msg.SetShouldAlignActivities alignActivities2 = (DatasetManagement.Msg.SetShouldAlignActivities) obj;
                                // Only the alignment flag is compared, matching the single field
                                // mixed into the hash for tag 24.
                                return alignActivities1._shouldAlign == alignActivities2._shouldAlign;
                            case 27:
                                DatasetManagement.Msg.ShowRdaConversionDialog conversionDialog1 = (DatasetManagement.Msg.ShowRdaConversionDialog) this;
                                DatasetManagement.Msg.ShowRdaConversionDialog conversionDialog2 = (DatasetManagement.Msg.ShowRdaConversionDialog) obj;
                                DatasetManagement.StoredDataset storedDataset4 = conversionDialog1._storedDataset;
                                DatasetManagement.StoredDataset storedDataset5 = conversionDialog2._storedDataset;
                                // The stored dataset, name and _dataset must all match, checked in
                                // that order.
                                if (storedDataset4.Equals(storedDataset5, comp))
                                {
                                    // The dataset names are compared between the stored-dataset
                                    // check and the loaded-dataset check.
                                    if (string.Equals(conversionDialog1._datasetName, conversionDialog2._datasetName))
                                    {
                                        ScheduleCaching.LoadedDataset loadedDataset5 = conversionDialog1._dataset;
                                        ScheduleCaching.LoadedDataset loadedDataset6 = conversionDialog2._dataset;
                                        // The loaded dataset on the left must be non-null, because
                                        // Equals is called on it.
                                        return loadedDataset5.Equals(loadedDataset6, comp);
                                    }
                                    else
                                        return false;
                                }
                                else
                                {
                                    return false;
                                }
                            case 35:
                                DatasetManagement.Msg.ObfuscateDatasetCompleted datasetCompleted1 = (DatasetManagement.Msg.ObfuscateDatasetCompleted) this;
                                DatasetManagement.Msg.ObfuscateDatasetCompleted datasetCompleted2 = (DatasetManagement.Msg.ObfuscateDatasetCompleted) obj;
                                // The output directory is compared before the error count, the
                                // reverse of the hash order. Both fields must match.
                                if (string.Equals(datasetCompleted1._outputDir, datasetCompleted2._outputDir))
                                    return datasetCompleted1._filesWithError == datasetCompleted2._filesWithError;
                                else
                                    return false;
                            case 36:
                                DatasetManagement.Msg.OperationCompleted operationCompleted1 = (DatasetManagement.Msg.OperationCompleted) this;
                                DatasetManagement.Msg.OperationCompleted operationCompleted2 = (DatasetManagement.Msg.OperationCompleted) obj;
                                DatasetManagement.OpenProjectModel model1 = operationCompleted1._model;
                                DatasetManagement.OpenProjectModel model2 = operationCompleted2._model;
                                // The model is compared first, with the comparer passed down, and
                                // the save flag decides only when the models match. The left model
                                // must be non-null.
                                if (model1.Equals(model2, comp))
                                    return operationCompleted1._saveDatasetFiles == operationCompleted2._saveDatasetFiles;
                                else
                                    return false;
                            case 37:
                                DatasetManagement.Msg.OperationCompletedOrCanceled operationCompletedOrCanceled1 = (DatasetManagement.Msg.OperationCompletedOrCanceled) this;
                                DatasetManagement.Msg.OperationCompletedOrCanceled operationCompletedOrCanceled2 = (DatasetManagement.Msg.OperationCompletedOrCanceled) obj;
                                // This is the same option comparison as case 1, reached only when
                                // both tags are 37.
                                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpOption<OpenProjectModel>>(comp, operationCompletedOrCanceled1.item, operationCompletedOrCanceled2.item);
                            case 38:
                                DatasetManagement.Msg.External external1 = (DatasetManagement.Msg.External) this;
                                DatasetManagement.Msg.External external2 = (DatasetManagement.Msg.External) obj;
                                DatasetManagement.ExternalMsg externalMsg1 = external1.item;
                                DatasetManagement.ExternalMsg externalMsg2 = external2.item;
                                // The external message's own Equals decides, with the same
                                // comparer passed down.
                                return externalMsg1.Equals(externalMsg2, comp);
                            default:
                                // Any tag without a case carries no fields, so matching tags alone
                                // make the messages equal. This is consistent with returning the
                                // bare tag as the hash.
                                return true;
                        }
                    }
                    else
                        return false;
                }
                else
                    return false;
            }
            else
                return obj is null;
        }

        public bool Equals(object obj, IEqualityComparer comp)
        {
            // A null argument, or one that is not a Msg, gives false. Otherwise the call goes to
            // the typed overload, which does the tag and field checks.
            return obj is DatasetManagement.Msg msg && this.Equals(msg, comp);
        }
    }
}
