/*
 * Bundles every input a scheduling pass reads into one mutable record of 29 properties:
 * per-activity arrays, calendars and their versions, predecessor and successor relationships with
 * their lags, WBS node tables, option flags and two topological orders. The constructor stores
 * each argument as given, so the caller's arrays, dictionaries and list are shared with the
 * instance. Equals checks the properties in declaration order, while GetHashCode mixes them in
 * reverse order. CopyTo refills an existing instance of the same shape from another one.
 * EstimateSize turns activity and relationship counts into a linear size figure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Microsoft.FSharp.Core;
using static Drarotro.Scheduling.Calendars;
using UtilFs.Collections;

namespace Drarotro.Scheduling
{
    /// <summary>
    /// Marked serializable and as a record type; the Field attributes below number the properties 0
    /// to 28, in the order the constructor takes them. It implements both IEquatable and
    /// IStructuralEquatable, so it can be compared with plain equality or with a caller-supplied
    /// comparer.
    /// </summary>
    [Serializable]
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class ScheduleInputs<TCalendarVersion> : IEquatable<ScheduleInputs<TCalendarVersion>>, System.Collections.IStructuralEquatable
    {
        /// <summary>
        /// Takes all 29 values by position and assigns them with no checks and no copies. Null is
        /// not rejected here, but CopyTo reads lengths and entries from the collection properties,
        /// so they must be present before it is called.
        /// </summary>
        [DebuggerNonUserCode]
        public ScheduleInputs(int dataDate, TypedIndexArray<ActivityInputs> activities, TypedIndexArray<double> activityPhysicalPercentCompletes, TypedIndexArray<int> activityNames, TypedIndexArray<int> activityWbsNodes, TypedIndexArray<ActivityConstraint> activityConstraints, System.Collections.Generic.Dictionary<int, System.ValueTuple<int, int>> activitySuspendResumeDates, System.Collections.Generic.Dictionary<int, ExternalEarlyStartDate> activityExternalEarlyStarts, TypedIndexArray<ProcessedCalendar> calendars, TypedIndexArray<TCalendarVersion> calendarVersions, TypedIndexArray<RelationshipInputs> predecessorRelationships, RelationshipInputs[] successorRelationships, TypedIndexArray<int> lags, TypedIndexArray<int> remLags, TypedIndexArray<Boolean> wbsNodeExists, TypedIndexArray<int> wbsNodeNames, int periodStartDataDate, Boolean areExternalRelationshipsActive, Boolean useExpectedFinishes, Boolean ignoreRetainedLogicForStartToStart, Boolean useProgressOverride, int structure, int[] topoSortedActivityIds, System.Collections.Generic.List<int> topoSortedAlapActivityIds, int activeActivityOffset, ForwardPassMode currentForwardPassMode, LagCalendarMode lagCalendarMode, ProcessedCalendar calendar24hr, FSharpValueOption<int> projectDefaultCalendarId) 
        {
            // Each assignment keeps the reference it is given. Later changes the caller makes to
            // these collections show through the properties, and CopyTo on a destination clears
            // and refills its dictionaries and list in place.
            this.dataDate = dataDate;
            this.activities = activities;
            this.activityPhysicalPercentCompletes = activityPhysicalPercentCompletes;
            this.activityNames = activityNames;
            this.activityWbsNodes = activityWbsNodes;
            this.activityConstraints = activityConstraints;
            this.activitySuspendResumeDates = activitySuspendResumeDates;
            this.activityExternalEarlyStarts = activityExternalEarlyStarts;
            this.calendars = calendars;
            this.calendarVersions = calendarVersions;
            this.predecessorRelationships = predecessorRelationships;
            this.successorRelationships = successorRelationships;
            this.lags = lags;
            this.remLags = remLags;
            this.wbsNodeExists = wbsNodeExists;
            this.wbsNodeNames = wbsNodeNames;
            this.periodStartDataDate = periodStartDataDate;
            this.areExternalRelationshipsActive = areExternalRelationshipsActive;
            this.useExpectedFinishes = useExpectedFinishes;
            this.ignoreRetainedLogicForStartToStart = ignoreRetainedLogicForStartToStart;
            this.useProgressOverride = useProgressOverride;
            this.structure = structure;
            // topoSortedActivityIds is an array that the setter and CopyTo can replace as a whole,
            // while topoSortedAlapActivityIds is a List with no setter that is only ever refilled
            // in place.
            this.topoSortedActivityIds = topoSortedActivityIds;
            this.topoSortedAlapActivityIds = topoSortedAlapActivityIds;
            this.activeActivityOffset = activeActivityOffset;
            this.currentForwardPassMode = currentForwardPassMode;
            this.lagCalendarMode = lagCalendarMode;
            this.calendar24hr = calendar24hr;
            this.projectDefaultCalendarId = projectDefaultCalendarId;
        }

        /// <summary>
        /// Settable, unlike the collection properties: CopyTo overwrites it on the destination,
        /// while get-only collection properties keep their instance and have their contents copied
        /// in instead.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 0)]
        public int dataDate { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        /// <summary>
        /// Get-only, so the array instance is fixed for the object's life, which is why CopyTo
        /// copies contents into the destination's array rather than assigning. Its raw length is
        /// the activity count that CopyTo checks.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 1)]
        public TypedIndexArray<ActivityInputs> activities { [DebuggerNonUserCode] get; }

        [CompilationMapping(SourceConstructFlags.Field, 2)]
        public TypedIndexArray<double> activityPhysicalPercentCompletes { [DebuggerNonUserCode] get; }

        [CompilationMapping(SourceConstructFlags.Field, 3)]
        public TypedIndexArray<int> activityNames { [DebuggerNonUserCode] get; }

        [CompilationMapping(SourceConstructFlags.Field, 4)]
        public TypedIndexArray<int> activityWbsNodes { [DebuggerNonUserCode] get; }

        [CompilationMapping(SourceConstructFlags.Field, 5)]
        public TypedIndexArray<ActivityConstraint> activityConstraints { [DebuggerNonUserCode] get; }

        /// <summary>
        /// Keyed by int with two ints per entry. CopyTo clears the destination's dictionary before
        /// re-adding entries, so keys absent from the source do not survive a copy.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 6)]
        public System.Collections.Generic.Dictionary<int, System.ValueTuple<int, int>> activitySuspendResumeDates { [DebuggerNonUserCode] get; }

        /// <summary>
        /// Refilled the same way by CopyTo, so after a copy only keys present in the source remain
        /// on the destination.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 7)]
        public System.Collections.Generic.Dictionary<int, ExternalEarlyStartDate> activityExternalEarlyStarts { [DebuggerNonUserCode] get; }

        [CompilationMapping(SourceConstructFlags.Field, 8)]
        public TypedIndexArray<ProcessedCalendar> calendars { [DebuggerNonUserCode] get; }

        [CompilationMapping(SourceConstructFlags.Field, 9)]
        public TypedIndexArray<TCalendarVersion> calendarVersions { [DebuggerNonUserCode] get; }

        /// <summary>
        /// Its raw length is the relationship count that CopyTo checks before writing anything.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 10)]
        public TypedIndexArray<RelationshipInputs> predecessorRelationships { [DebuggerNonUserCode] get; }

        /// <summary>
        /// A plain array rather than a TypedIndexArray, so CopyTo copies it with a span copy
        /// instead of Temporary.copyTo.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 11)]
        public RelationshipInputs[] successorRelationships { [DebuggerNonUserCode] get; }

        [CompilationMapping(SourceConstructFlags.Field, 12)]
        public TypedIndexArray<int> lags { [DebuggerNonUserCode] get; }

        [CompilationMapping(SourceConstructFlags.Field, 13)]
        public TypedIndexArray<int> remLags { [DebuggerNonUserCode] get; }

        /// <summary>
        /// Its raw length is the WBS node count that CopyTo checks before copying anything.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 14)]
        public TypedIndexArray<Boolean> wbsNodeExists { [DebuggerNonUserCode] get; }

        [CompilationMapping(SourceConstructFlags.Field, 15)]
        public TypedIndexArray<int> wbsNodeNames { [DebuggerNonUserCode] get; }

        [CompilationMapping(SourceConstructFlags.Field, 16)]
        public int periodStartDataDate { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        [CompilationMapping(SourceConstructFlags.Field, 17)]
        public Boolean areExternalRelationshipsActive { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        [CompilationMapping(SourceConstructFlags.Field, 18)]
        public Boolean useExpectedFinishes { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        [CompilationMapping(SourceConstructFlags.Field, 19)]
        public Boolean ignoreRetainedLogicForStartToStart { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        [CompilationMapping(SourceConstructFlags.Field, 20)]
        public Boolean useProgressOverride { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        [CompilationMapping(SourceConstructFlags.Field, 21)]
        public int structure { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        /// <summary>
        /// Settable array: CopyTo assigns the source's reference, so after a copy both instances
        /// share one array.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 22)]
        public int[] topoSortedActivityIds { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        /// <summary>
        /// Get-only list; CopyTo clears it and appends the source's ids, so the destination keeps
        /// its own list object.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 23)]
        public System.Collections.Generic.List<int> topoSortedAlapActivityIds { [DebuggerNonUserCode] get; }

        [CompilationMapping(SourceConstructFlags.Field, 24)]
        public int activeActivityOffset { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        /// <summary>
        /// ForwardPassMode has Equals and GetHashCode overloads that take a comparer, and the
        /// comparer-taking Equals and GetHashCode here pass the caller's comparer on to them.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 25)]
        public ForwardPassMode currentForwardPassMode { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        /// <summary>
        /// Which calendar measures relationship lags.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 26)]
        public LagCalendarMode lagCalendarMode { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        /// <summary>
        /// Assigned directly by CopyTo, like the other settable scalar properties.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 27)]
        public ProcessedCalendar calendar24hr { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        /// <summary>
        /// The project's default calendar: an index into calendars, if the project names one.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Field, 28)]
        public FSharpValueOption<int> projectDefaultCalendarId { [DebuggerNonUserCode] get; [DebuggerNonUserCode] set; }

        /// <summary>
        /// Renders the whole record with the F# %+A structured format, which lays out each property
        /// by name.
        /// </summary>
        [DebuggerNonUserCode]
        public override String ToString()
        {
            return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<ScheduleInputs<TCalendarVersion>, String>>(new PrintfFormat<FSharpFunc<ScheduleInputs<TCalendarVersion>, String>, Unit, String, String, ScheduleInputs<TCalendarVersion>>("%+A")).Invoke(this);
        }

        /// <summary>
        /// Combines one hash per property into a single int, feeding them in the reverse of
        /// declaration order. Each step computes hash = C + (fieldHash + (hash &lt;&lt; 6) + (hash
        /// &gt;&gt; 2)) with the same constant C, so every earlier property influences every later
        /// step. Collection properties are hashed through the comparer passed in.
        /// </summary>
        [DebuggerNonUserCode]
        public Int32 GetHashCode(System.Collections.IEqualityComparer comp)
        {
            ScheduleInputs<TCalendarVersion> Instance = this;
            if (Instance != null)
            {
                // Starting from 0, the first step reduces to C plus the first property's hash,
                // because both shifts of 0 give 0.
                Int32 hash = 0;
                // The default calendar id goes in first and the data date last. The order of these
                // lines decides the result.
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpValueOption<int>>(comp, projectDefaultCalendarId) + ((hash << 6) + (hash >> 2))));
                // Worked step: if hash is 8 here, (8 << 6) + (8 >> 2) = 512 + 2 = 514, and the
                // property's hash and the constant are added to that. The >> on an int keeps the
                // sign, so a negative hash stays negative after shifting, and the unchecked sum
                // wraps on overflow instead of throwing.
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<ProcessedCalendar>(comp, calendar24hr) + ((hash << 6) + (hash >> 2))));
                // The enum's underlying int value serves as its hash.
                hash = -1640531527 + (unchecked((int)lagCalendarMode + ((hash << 6) + (hash >> 2))));
                // Uses ForwardPassMode's own comparer-aware hash rather than the generic helper.
                hash = -1640531527 + (unchecked(currentForwardPassMode.GetHashCode(comp) + ((hash << 6) + (hash >> 2))));
                // Plain ints such as this offset are mixed in as their own value.
                hash = -1640531527 + (unchecked(activeActivityOffset + ((hash << 6) + (hash >> 2))));
                // A List is neither an array nor IStructuralEquatable, so F# generic hashing falls
                // back to the list's own GetHashCode rather than its elements.
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<System.Collections.Generic.List<int>>(comp, topoSortedAlapActivityIds) + ((hash << 6) + (hash >> 2))));
                // An int[] is hashed by its contents through F# generic hashing, so two arrays
                // with equal elements contribute the same value.
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<int[]>(comp, topoSortedActivityIds) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(structure + ((hash << 6) + (hash >> 2))));
                // Booleans become 1 or 0 before mixing, so each flag shifts the hash by at most
                // one before the next step spreads it.
                hash = -1640531527 + (unchecked((useProgressOverride ? 1 : 0) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked((ignoreRetainedLogicForStartToStart ? 1 : 0) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked((useExpectedFinishes ? 1 : 0) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked((areExternalRelationshipsActive ? 1 : 0) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(periodStartDataDate + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypedIndexArray<int>>(comp, wbsNodeNames) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypedIndexArray<bool>>(comp, wbsNodeExists) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypedIndexArray<int>>(comp, remLags) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypedIndexArray<int>>(comp, lags) + ((hash << 6) + (hash >> 2))));
                // successorRelationships, a plain array, is hashed by content like the int array
                // above.
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<RelationshipInputs[]>(comp, successorRelationships) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypedIndexArray<RelationshipInputs>>(comp, predecessorRelationships) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypedIndexArray<TCalendarVersion>>(comp, calendarVersions) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypedIndexArray<ProcessedCalendar>>(comp, calendars) + ((hash << 6) + (hash >> 2))));
                // Dictionaries, like the List, are hashed through their own GetHashCode rather
                // than entry by entry.
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<System.Collections.Generic.Dictionary<int, ExternalEarlyStartDate>>(comp, activityExternalEarlyStarts) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<System.Collections.Generic.Dictionary<int, ValueTuple<int, int>>>(comp, activitySuspendResumeDates) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypedIndexArray<ActivityConstraint>>(comp, activityConstraints) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypedIndexArray<int>>(comp, activityWbsNodes) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypedIndexArray<int>>(comp, activityNames) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypedIndexArray<double>>(comp, activityPhysicalPercentCompletes) + ((hash << 6) + (hash >> 2))));
                hash = -1640531527 + (unchecked(LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TypedIndexArray<ActivityInputs>>(comp, activities) + ((hash << 6) + (hash >> 2))));
                // dataDate is folded in last and returned directly, so no later shifting touches
                // it: raising dataDate by 5 raises the result by exactly 5, wrapped to int range.
                return -1640531527 + (unchecked(dataDate + ((hash << 6) + (hash >> 2))));
            }
            else
            {
                return 0;
            }
        }

        [DebuggerNonUserCode]
        public sealed override Int32 GetHashCode()
        {
            // Delegates to the comparer-taking overload with F#'s GenericEqualityComparer, so both
            // hash overloads share one mixing sequence.
            return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
        }

        /// <summary>
        /// Compares property by property with the given comparer: scalars with ==, and collections
        /// through F# generic equality, which compares arrays element by element but compares
        /// Dictionary and List instances through their own Equals. So two separate dictionaries
        /// holding the same entries count as different.
        /// </summary>
        [DebuggerNonUserCode]
        public Boolean Equals(ScheduleInputs<TCalendarVersion> obj, System.Collections.IEqualityComparer comp)
        {
            ScheduleInputs<TCalendarVersion> Instance = this;
            if (Instance != null)
            {
                ScheduleInputs<TCalendarVersion> other = obj;
                if (other != null)
                {
                    // Properties are checked in declaration order and && stops at the first
                    // mismatch, so the cheap dataDate test runs before any collection comparison.
                    if (dataDate == other.dataDate && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypedIndexArray<ActivityInputs>>(comp, activities, other.activities) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypedIndexArray<double>>(comp, activityPhysicalPercentCompletes, other.activityPhysicalPercentCompletes) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypedIndexArray<int>>(comp, activityNames, other.activityNames) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypedIndexArray<int>>(comp, activityWbsNodes, other.activityWbsNodes) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypedIndexArray<ActivityConstraint>>(comp, activityConstraints, other.activityConstraints) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<System.Collections.Generic.Dictionary<int, ValueTuple<int, int>>>(comp, activitySuspendResumeDates, other.activitySuspendResumeDates) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<System.Collections.Generic.Dictionary<int, ExternalEarlyStartDate>>(comp, activityExternalEarlyStarts, other.activityExternalEarlyStarts) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypedIndexArray<ProcessedCalendar>>(comp, calendars, other.calendars) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypedIndexArray<TCalendarVersion>>(comp, calendarVersions, other.calendarVersions) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypedIndexArray<RelationshipInputs>>(comp, predecessorRelationships, other.predecessorRelationships) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<RelationshipInputs[]>(comp, successorRelationships, other.successorRelationships) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypedIndexArray<int>>(comp, lags, other.lags) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypedIndexArray<int>>(comp, remLags, other.remLags) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypedIndexArray<bool>>(comp, wbsNodeExists, other.wbsNodeExists) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<TypedIndexArray<int>>(comp, wbsNodeNames, other.wbsNodeNames) && periodStartDataDate == other.periodStartDataDate && areExternalRelationshipsActive == other.areExternalRelationshipsActive && useExpectedFinishes == other.useExpectedFinishes && ignoreRetainedLogicForStartToStart == other.ignoreRetainedLogicForStartToStart && useProgressOverride == other.useProgressOverride && structure == other.structure && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<int[]>(comp, topoSortedActivityIds, other.topoSortedActivityIds) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<System.Collections.Generic.List<int>>(comp, topoSortedAlapActivityIds, other.topoSortedAlapActivityIds) && activeActivityOffset == other.activeActivityOffset)
                    {
                        // The forward pass mode is compared next, using the same comparer, so the
                        // comparison takes any structure inside it into account.
                        return currentForwardPassMode.Equals(other.currentForwardPassMode, comp) && lagCalendarMode == other.lagCalendarMode && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<ProcessedCalendar>(comp, calendar24hr, other.calendar24hr) && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpValueOption<int>>(comp, projectDefaultCalendarId, other.projectDefaultCalendarId);
                    }
                    else
                    {
                        // Reached when any of the first 25 properties differs, so the last four
                        // are never compared.
                        return false;
                    }
                }
                else
                {
                    // A non-null instance never equals null.
                    return false;
                }
            }
            else
            {
                return obj == null;
            }
        }

        /// <summary>
        /// Entry point for IStructuralEquatable. Any object that is not a ScheduleInputs with the
        /// same TCalendarVersion, including null, gives false.
        /// </summary>
        [DebuggerNonUserCode]
        public Boolean Equals(object obj, System.Collections.IEqualityComparer comp)
        {
            if (obj is ScheduleInputs<TCalendarVersion>)
            {
                return Equals((ScheduleInputs<TCalendarVersion>)obj, comp);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Overwrites every property of an existing destination with this instance's values after
        /// checking its shape. Settable properties are assigned, while get-only collections keep
        /// their instances and have their contents copied in.
        /// </summary>
        [DebuggerNonUserCode]
        public void CopyTo(ScheduleInputs<TCalendarVersion> destination)
        {
            // Counts come from rawArrayUnsafe lengths and all three checks run before any write.
            // For example, 120 source activities against 119 in the destination throws a plain
            // Exception and leaves the destination unchanged.
            Int32 activityCount = activities.rawArrayUnsafe.Length;
            Int32 destinationActivityCount = destination.activities.rawArrayUnsafe.Length;
            if (activityCount != destinationActivityCount)
            {
                throw new Exception("different number of activities");
            }
            // The relationship count is taken from the predecessor array only.
            Int32 relationshipCount = predecessorRelationships.rawArrayUnsafe.Length;
            Int32 destinationRelationshipCount = destination.predecessorRelationships.rawArrayUnsafe.Length;
            if (relationshipCount != destinationRelationshipCount)
            {
                throw new Exception("different number of relationships");
            }
            // The WBS node count is taken from wbsNodeExists.
            Int32 wbsNodeCount = wbsNodeExists.rawArrayUnsafe.Length;
            Int32 destinationWbsNodeCount = destination.wbsNodeExists.rawArrayUnsafe.Length;
            if (wbsNodeCount != destinationWbsNodeCount)
            {
                throw new Exception("different number of wbs nodes");
            }
            // From here on the destination is written in place. The TypedIndexArray properties
            // have no setters, so their contents go through Temporary.copyTo instead of
            // reassignment.
            destination.dataDate = dataDate;
            Temporary.copyTo(activities, destination.activities);
            Temporary.copyTo(activityPhysicalPercentCompletes, destination.activityPhysicalPercentCompletes);
            Temporary.copyTo(activityNames, destination.activityNames);
            Temporary.copyTo(activityWbsNodes, destination.activityWbsNodes);
            Temporary.copyTo(activityConstraints, destination.activityConstraints);
            // Clear comes first because Dictionary.Add throws on a key that already exists. After
            // it, each source key is added once, and keys in a dictionary are unique, so no Add
            // can clash.
            destination.activitySuspendResumeDates.Clear();
            foreach (KeyValuePair<int, ValueTuple<int, int>> kv in activitySuspendResumeDates)
            {
                destination.activitySuspendResumeDates.Add(kv.Key, kv.Value);
            }

            // The same clear-then-add refill, applied to the external early starts.
            destination.activityExternalEarlyStarts.Clear();
            foreach (KeyValuePair<int, ExternalEarlyStartDate> kv in activityExternalEarlyStarts)
            {
                destination.activityExternalEarlyStarts.Add(kv.Key, kv.Value);
            }

            Temporary.copyTo(calendars, destination.calendars);
            Temporary.copyTo(calendarVersions, destination.calendarVersions);
            Temporary.copyTo(predecessorRelationships, destination.predecessorRelationships);
            // Span copying throws ArgumentException if the destination array is shorter than the
            // source, and leaves any extra destination elements as they were.
            successorRelationships.AsSpan().CopyTo(destination.successorRelationships);
            Temporary.copyTo(lags, destination.lags);
            Temporary.copyTo(remLags, destination.remLags);
            Temporary.copyTo(wbsNodeExists, destination.wbsNodeExists);
            Temporary.copyTo(wbsNodeNames, destination.wbsNodeNames);
            destination.periodStartDataDate = periodStartDataDate;
            destination.areExternalRelationshipsActive = areExternalRelationshipsActive;
            destination.useExpectedFinishes = useExpectedFinishes;
            destination.ignoreRetainedLogicForStartToStart = ignoreRetainedLogicForStartToStart;
            destination.useProgressOverride = useProgressOverride;
            destination.structure = structure;
            // The array reference is shared rather than copied, so writing an element through
            // either instance shows in the other.
            destination.topoSortedActivityIds = topoSortedActivityIds;
            // Cleared first, then AddRange appends the source ids in their order, so the
            // destination ends with exactly the source's sequence in its own list object.
            destination.topoSortedAlapActivityIds.Clear();
            destination.topoSortedAlapActivityIds.AddRange(topoSortedAlapActivityIds);
            destination.activeActivityOffset = activeActivityOffset;
            // The remaining settable properties are assigned directly.
            destination.currentForwardPassMode = currentForwardPassMode;
            destination.lagCalendarMode = lagCalendarMode;
            destination.calendar24hr = calendar24hr;
            destination.projectDefaultCalendarId = projectDefaultCalendarId;
        }

        /// <summary>
        /// Returns a figure that grows linearly: 440 plus 88 per activity plus 24 per relationship.
        /// For example, 100 activities and 200 relationships give 440 + 8800 + 4800 = 14040.
        /// </summary>
        [DebuggerNonUserCode]
        public static int EstimateSize(int numActivities, int numRelationships)
        {
            // The arithmetic is done in int, so with more than about 24 million activities, 88
            // times the count alone passes int.MaxValue.
            return 440 + numActivities * 88 + numRelationships * 24;
        }

        /// <summary>
        /// Follows the same order and short-circuiting as the comparer overload, but passes no
        /// comparer. Each collection goes through F#'s ER equality, under which NaN is treated as
        /// equal to NaN wherever the comparison reaches a double.
        /// </summary>
        [DebuggerNonUserCode]
        public bool Equals(ScheduleInputs<TCalendarVersion> obj)
        {
            ScheduleInputs<TCalendarVersion> Instance = this;
            if (Instance != null)
            {
                ScheduleInputs<TCalendarVersion> other = obj;
                if (other != null)
                {
                    if (dataDate == other.dataDate && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypedIndexArray<ActivityInputs>>(activities, other.activities) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypedIndexArray<double>>(activityPhysicalPercentCompletes, other.activityPhysicalPercentCompletes) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypedIndexArray<int>>(activityNames, other.activityNames) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypedIndexArray<int>>(activityWbsNodes, other.activityWbsNodes) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypedIndexArray<ActivityConstraint>>(activityConstraints, other.activityConstraints) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<System.Collections.Generic.Dictionary<int, ValueTuple<int, int>>>(activitySuspendResumeDates, other.activitySuspendResumeDates) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<System.Collections.Generic.Dictionary<int, ExternalEarlyStartDate>>(activityExternalEarlyStarts, other.activityExternalEarlyStarts) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypedIndexArray<ProcessedCalendar>>(calendars, other.calendars) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypedIndexArray<TCalendarVersion>>(calendarVersions, other.calendarVersions) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypedIndexArray<RelationshipInputs>>(predecessorRelationships, other.predecessorRelationships) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<RelationshipInputs[]>(successorRelationships, other.successorRelationships) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypedIndexArray<int>>(lags, other.lags) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypedIndexArray<int>>(remLags, other.remLags) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypedIndexArray<bool>>(wbsNodeExists, other.wbsNodeExists) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<TypedIndexArray<int>>(wbsNodeNames, other.wbsNodeNames) && periodStartDataDate == other.periodStartDataDate && areExternalRelationshipsActive == other.areExternalRelationshipsActive && useExpectedFinishes == other.useExpectedFinishes && ignoreRetainedLogicForStartToStart == other.ignoreRetainedLogicForStartToStart && useProgressOverride == other.useProgressOverride && structure == other.structure && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<int[]>(topoSortedActivityIds, other.topoSortedActivityIds) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<System.Collections.Generic.List<int>>(topoSortedAlapActivityIds, other.topoSortedAlapActivityIds) && activeActivityOffset == other.activeActivityOffset)
                    {
                        // currentForwardPassMode uses its plain Equals here, not the comparer
                        // overload.
                        return currentForwardPassMode.Equals(other.currentForwardPassMode) && lagCalendarMode == other.lagCalendarMode && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<ProcessedCalendar>(calendar24hr, other.calendar24hr) && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpValueOption<int>>(projectDefaultCalendarId, other.projectDefaultCalendarId);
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
            }
            else
            {
                return obj == null;
            }
        }

        [DebuggerNonUserCode]
        public sealed override bool Equals(object obj)
        {
            // The is check gives false for null or any other type before the typed Equals runs.
            return obj is ScheduleInputs<TCalendarVersion> && Equals((ScheduleInputs<TCalendarVersion>)obj);
        }
    }
}
