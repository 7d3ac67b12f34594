/*
 * Defines the immutable, serializable types that a timeline tree is built from. A TimelineNode
 * holds a TimelineNodeType, the index of its period, a label and its child nodes. The node type is
 * a period (with the diff of its snapshots), a group of revisions of one kind, or a single
 * revision. ScheduleRevisionKind is a closed set of shared instances looked up by tag.
 * RevisionTargetProps, AnnotatedSyntheticEvent and TimelineNodeType each follow one union pattern:
 * an abstract base with a private constructor, sealed nested cases, a Tag, Is* tests and New*
 * factories.
 */
using System;
using System.Collections.Generic;
using Annotations;
using Microsoft.FSharp.Core;

namespace Da
{
    /// <summary>
    /// The kind of a schedule revision (an F# union without fields). The tags are the order in
    /// which TimelineDetails.createScheduleRevisionGroupDetails picks the group details.
    /// </summary>
    [Serializable]
    public sealed class ScheduleRevisionKind : IEquatable<ScheduleRevisionKind>
    {
        /// <summary>
        /// Each constant is both a kind's Tag and its index into labels and all, so changing a
        /// value or the order here also changes which label and which shared instance a kind gets.
        /// </summary>
        public static class Tags
        {
            public const int NetworkRevised = 0;
            public const int NetworkRevisedWithInversion = 1;
            public const int CalendarDefinitionRevised = 2;
            public const int CalendarAssignmentRevised = 3;
            public const int ActivityTypeRevised = 4;
            public const int ConstraintRevised = 5;
            public const int ActualStartRevised = 6;
            public const int ActualFinishRevised = 7;
            public const int RemainingDurationRevised = 8;
            public const int SuspendResumeRevised = 9;
            public const int WbsAssignmentRevised = 10;
            public const int ActivityNameRevised = 11;
            public const int ExternalEarlyStartRevised = 12;
            public const int ExternalPredecessorModified = 13;
            public const int LagRevised = 14;
            public const int WbsNodeAddedOrRemoved = 15;
            public const int WbsNodeNameRevised = 16;
            public const int SchedulingOptionChanged = 17;
        }

        /// <summary>
        /// Indexed by tag, so its order must follow Tags. Its length decides how many kinds
        /// createAll makes: 18 labels give tags 0 to 17. A property whose tag is not below the
        /// length would throw IndexOutOfRangeException.
        /// </summary>
        private static readonly string[] labels =
        {
            "Network revised", "Network revised with inversion", "Calendar definition revised", "Calendar assignment revised",
            "Activity type revised", "Constraint revised", "Actual start revised", "Actual finish revised",
            "Remaining duration revised", "Suspend/resume revised", "WBS assignment revised", "Activity name revised",
            "External early start revised", "External predecessor modified", "Lag revised", "WBS node added or removed",
            "WBS node name revised", "Scheduling option changed"
        };

        /// <summary>
        /// C# runs static field initializers in textual order, so labels is already set when
        /// createAll reads labels.Length. If this field were declared above labels, createAll would
        /// read a null array and the type initializer would fail.
        /// </summary>
        private static readonly ScheduleRevisionKind[] all = createAll();

        /// <summary>
        /// Makes exactly one instance per tag, from 0 to labels.Length - 1, so kinds[tag].Tag
        /// always equals tag and the static properties can index all by tag.
        /// </summary>
        private static ScheduleRevisionKind[] createAll()
        {
            var kinds = new ScheduleRevisionKind[labels.Length];
            for (int tag = 0; tag < kinds.Length; tag++)
            {
                kinds[tag] = new ScheduleRevisionKind(tag);
            }
            return kinds;
        }

        /// <summary>
        /// Private, so createAll is the only place that creates kinds, and every property hands out
        /// the same shared instance for a given tag.
        /// </summary>
        private ScheduleRevisionKind(int tag)
        {
            Tag = tag;
        }

        /// <summary>
        /// Ranges over 0 to labels.Length - 1. Both the label lookup and GetHashCode depend on it.
        /// </summary>
        public int Tag { get; }

        /// <summary>How the timeline names a group of this kind.</summary>
        public string label => labels[Tag];

        /// <summary>
        /// Each property returns the shared instance at its tag's index. For example, LagRevised is
        /// all[14], whose label is "Lag revised". Repeated calls return the same object.
        /// </summary>
        public static ScheduleRevisionKind NetworkRevised => all[Tags.NetworkRevised];
        public static ScheduleRevisionKind NetworkRevisedWithInversion => all[Tags.NetworkRevisedWithInversion];
        public static ScheduleRevisionKind CalendarDefinitionRevised => all[Tags.CalendarDefinitionRevised];
        public static ScheduleRevisionKind CalendarAssignmentRevised => all[Tags.CalendarAssignmentRevised];
        public static ScheduleRevisionKind ActivityTypeRevised => all[Tags.ActivityTypeRevised];
        public static ScheduleRevisionKind ConstraintRevised => all[Tags.ConstraintRevised];
        public static ScheduleRevisionKind ActualStartRevised => all[Tags.ActualStartRevised];
        public static ScheduleRevisionKind ActualFinishRevised => all[Tags.ActualFinishRevised];
        public static ScheduleRevisionKind RemainingDurationRevised => all[Tags.RemainingDurationRevised];
        public static ScheduleRevisionKind SuspendResumeRevised => all[Tags.SuspendResumeRevised];
        public static ScheduleRevisionKind WbsAssignmentRevised => all[Tags.WbsAssignmentRevised];
        public static ScheduleRevisionKind ActivityNameRevised => all[Tags.ActivityNameRevised];
        public static ScheduleRevisionKind ExternalEarlyStartRevised => all[Tags.ExternalEarlyStartRevised];
        public static ScheduleRevisionKind ExternalPredecessorModified => all[Tags.ExternalPredecessorModified];
        public static ScheduleRevisionKind LagRevised => all[Tags.LagRevised];
        public static ScheduleRevisionKind WbsNodeAddedOrRemoved => all[Tags.WbsNodeAddedOrRemoved];
        public static ScheduleRevisionKind WbsNodeNameRevised => all[Tags.WbsNodeNameRevised];
        public static ScheduleRevisionKind SchedulingOptionChanged => all[Tags.SchedulingOptionChanged];

        /// <summary>
        /// Compares tags rather than references, so a kind made outside createAll (for example, by
        /// deserializing a [Serializable] instance) still equals the shared instance with its tag.
        /// A null argument gives false.
        /// </summary>
        public bool Equals(ScheduleRevisionKind obj) => obj != null && Tag == obj.Tag;

        /// <summary>
        /// Any object that is not a ScheduleRevisionKind, including null, is unequal. Anything else
        /// is compared by tag through the typed overload.
        /// </summary>
        public override bool Equals(object obj) => obj is ScheduleRevisionKind other && Equals(other);

        /// <summary>
        /// The tag itself is the hash, so the hashes match the equality above, and distinct kinds
        /// get distinct hashes from 0 to 17.
        /// </summary>
        public override int GetHashCode() => Tag;
    }

    /// <summary>
    /// The counts of a structure change (an F# anonymous record, its type arguments in the
    /// alphabetical order of its fields).
    /// </summary>
    [Serializable]
    public sealed class StructureChangeCounts<TNumAddedActs, TNumAddedRels, TNumRemovedActs, TNumRemovedRels>
    {
        /// <summary>
        /// The four counts are stored as given, with no check. RevisionTargetProps instantiates
        /// this type with int for all four type arguments.
        /// </summary>
        public StructureChangeCounts(TNumAddedActs numAddedActs, TNumAddedRels numAddedRels, TNumRemovedActs numRemovedActs, TNumRemovedRels numRemovedRels)
        {
            this.numAddedActs = numAddedActs;
            this.numAddedRels = numAddedRels;
            this.numRemovedActs = numRemovedActs;
            this.numRemovedRels = numRemovedRels;
        }

        /// <summary>
        /// Read-only after construction, like every other type in this file, so a built revision's
        /// counts cannot change later.
        /// </summary>
        public TNumAddedActs numAddedActs { get; }
        public TNumAddedRels numAddedRels { get; }
        public TNumRemovedActs numRemovedActs { get; }
        public TNumRemovedRels numRemovedRels { get; }
    }

    /// <summary>
    /// What a schedule revision changed: the network's structure, an activity, a relationship or a
    /// calendar (unified ids), a WBS node (its code: the short names from the root down, joined by
    /// dots) or a scheduling option (its name).
    /// </summary>
    [Serializable]
    public abstract class RevisionTargetProps
    {
        /// <summary>
        /// These values match the Tag overrides of the nested cases. Code that switches on Tag
        /// relies on them.
        /// </summary>
        public static class Tags
        {
            public const int StructureChange = 0;
            public const int Activity = 1;
            public const int Relationship = 2;
            public const int Calendar = 3;
            public const int WbsNode = 4;
            public const int SchedulingOption = 5;
        }

        /// <summary>
        /// Because the constructor is private, only the nested classes can derive from this type,
        /// so the six cases below are the only ones there can be.
        /// </summary>
        private RevisionTargetProps()
        {
        }

        /// <summary>
        /// Each case returns its own constant from Tags. The Is* tests below compare against those
        /// constants.
        /// </summary>
        public abstract int Tag { get; }

        public bool IsStructureChange => Tag == Tags.StructureChange;
        public bool IsActivity => Tag == Tags.Activity;
        public bool IsRelationship => Tag == Tags.Relationship;
        public bool IsCalendar => Tag == Tags.Calendar;
        public bool IsWbsNode => Tag == Tags.WbsNode;
        public bool IsSchedulingOption => Tag == Tags.SchedulingOption;

        /// <summary>
        /// The factories return the base type, so callers hold a RevisionTargetProps and tell the
        /// cases apart through Tag or the Is* tests. None of them checks its argument.
        /// </summary>
        public static RevisionTargetProps NewStructureChange(StructureChangeCounts<int, int, int, int> item) => new StructureChange(item);
        public static RevisionTargetProps NewActivity(int item) => new Activity(item);
        public static RevisionTargetProps NewRelationship(int item) => new Relationship(item);
        public static RevisionTargetProps NewCalendar(int item) => new Calendar(item);
        /// <summary>
        /// The string is stored as given: a null or empty code is not rejected here.
        /// </summary>
        public static RevisionTargetProps NewWbsNode(string item) => new WbsNode(item);
        public static RevisionTargetProps NewSchedulingOption(string item) => new SchedulingOption(item);

        /// <summary>
        /// The internal constructors mean that code outside this assembly can make a case only
        /// through the New* factories.
        /// </summary>
        [Serializable]
        public sealed class StructureChange : RevisionTargetProps
        {
            internal StructureChange(StructureChangeCounts<int, int, int, int> item) { this.item = item; }
            public StructureChangeCounts<int, int, int, int> item { get; }
            public override int Tag => Tags.StructureChange;
        }

        [Serializable]
        public sealed class Activity : RevisionTargetProps
        {
            internal Activity(int item) { this.item = item; }
            public int item { get; }
            public override int Tag => Tags.Activity;
        }

        [Serializable]
        public sealed class Relationship : RevisionTargetProps
        {
            internal Relationship(int item) { this.item = item; }
            public int item { get; }
            public override int Tag => Tags.Relationship;
        }

        [Serializable]
        public sealed class Calendar : RevisionTargetProps
        {
            internal Calendar(int item) { this.item = item; }
            public int item { get; }
            public override int Tag => Tags.Calendar;
        }

        [Serializable]
        public sealed class WbsNode : RevisionTargetProps
        {
            internal WbsNode(string item) { this.item = item; }
            public string item { get; }
            public override int Tag => Tags.WbsNode;
        }

        [Serializable]
        public sealed class SchedulingOption : RevisionTargetProps
        {
            internal SchedulingOption(string item) { this.item = item; }
            public string item { get; }
            public override int Tag => Tags.SchedulingOption;
        }
    }

    /// <summary>An event that a period's snapshots imply and that a details builder shows.</summary>
    [Serializable]
    public abstract class AnnotatedSyntheticEvent
    {
        /// <summary>
        /// These values match the Tag overrides of the six nested cases, one case for each
        /// AnnotatedEvent payload type.
        /// </summary>
        public static class Tags
        {
            public const int AnnotatedCalendarEdited = 0;
            public const int AnnotatedCalendarReassigned = 1;
            public const int AnnotatedActualStartImproperlyChanged = 2;
            public const int AnnotatedActualFinishImproperlyChanged = 3;
            public const int AnnotatedForecastDurationChanged = 4;
            public const int AnnotatedExternalEarlyStartChanged = 5;
        }

        /// <summary>
        /// Because the constructor is private, the six nested classes are the only cases of this
        /// union.
        /// </summary>
        private AnnotatedSyntheticEvent()
        {
        }

        /// <summary>
        /// Each case returns its constant from Tags. The Is* tests below read it.
        /// </summary>
        public abstract int Tag { get; }

        public bool IsAnnotatedCalendarEdited => Tag == Tags.AnnotatedCalendarEdited;
        public bool IsAnnotatedCalendarReassigned => Tag == Tags.AnnotatedCalendarReassigned;
        public bool IsAnnotatedActualStartImproperlyChanged => Tag == Tags.AnnotatedActualStartImproperlyChanged;
        public bool IsAnnotatedActualFinishImproperlyChanged => Tag == Tags.AnnotatedActualFinishImproperlyChanged;
        public bool IsAnnotatedForecastDurationChanged => Tag == Tags.AnnotatedForecastDurationChanged;
        public bool IsAnnotatedExternalEarlyStartChanged => Tag == Tags.AnnotatedExternalEarlyStartChanged;

        /// <summary>
        /// Each factory wraps an AnnotatedEvent of one event type in the case with the matching
        /// tag. The payload is stored as given and is not checked for null.
        /// </summary>
        public static AnnotatedSyntheticEvent NewAnnotatedCalendarEdited(AnnotatedEvent<CalendarEdited> item) => new AnnotatedCalendarEdited(item);
        public static AnnotatedSyntheticEvent NewAnnotatedCalendarReassigned(AnnotatedEvent<CalendarReassigned> item) => new AnnotatedCalendarReassigned(item);
        public static AnnotatedSyntheticEvent NewAnnotatedActualStartImproperlyChanged(AnnotatedEvent<ActualStartImproperlyChanged> item) => new AnnotatedActualStartImproperlyChanged(item);
        public static AnnotatedSyntheticEvent NewAnnotatedActualFinishImproperlyChanged(AnnotatedEvent<ActualFinishImproperlyChanged> item) => new AnnotatedActualFinishImproperlyChanged(item);
        public static AnnotatedSyntheticEvent NewAnnotatedForecastDurationChanged(AnnotatedEvent<ForecastDurationChanged> item) => new AnnotatedForecastDurationChanged(item);
        public static AnnotatedSyntheticEvent NewAnnotatedExternalEarlyStartChanged(AnnotatedEvent<ExternalEarlyStartChanged> item) => new AnnotatedExternalEarlyStartChanged(item);

        /// <summary>
        /// Every case holds its payload in item and exposes it read-only. The other five cases
        /// below follow the same layout.
        /// </summary>
        [Serializable]
        public sealed class AnnotatedCalendarEdited : AnnotatedSyntheticEvent
        {
            internal AnnotatedCalendarEdited(AnnotatedEvent<CalendarEdited> item) { this.item = item; }
            public AnnotatedEvent<CalendarEdited> item { get; }
            public override int Tag => Tags.AnnotatedCalendarEdited;
        }

        [Serializable]
        public sealed class AnnotatedCalendarReassigned : AnnotatedSyntheticEvent
        {
            internal AnnotatedCalendarReassigned(AnnotatedEvent<CalendarReassigned> item) { this.item = item; }
            public AnnotatedEvent<CalendarReassigned> item { get; }
            public override int Tag => Tags.AnnotatedCalendarReassigned;
        }

        [Serializable]
        public sealed class AnnotatedActualStartImproperlyChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedActualStartImproperlyChanged(AnnotatedEvent<ActualStartImproperlyChanged> item) { this.item = item; }
            public AnnotatedEvent<ActualStartImproperlyChanged> item { get; }
            public override int Tag => Tags.AnnotatedActualStartImproperlyChanged;
        }

        [Serializable]
        public sealed class AnnotatedActualFinishImproperlyChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedActualFinishImproperlyChanged(AnnotatedEvent<ActualFinishImproperlyChanged> item) { this.item = item; }
            public AnnotatedEvent<ActualFinishImproperlyChanged> item { get; }
            public override int Tag => Tags.AnnotatedActualFinishImproperlyChanged;
        }

        [Serializable]
        public sealed class AnnotatedForecastDurationChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedForecastDurationChanged(AnnotatedEvent<ForecastDurationChanged> item) { this.item = item; }
            public AnnotatedEvent<ForecastDurationChanged> item { get; }
            public override int Tag => Tags.AnnotatedForecastDurationChanged;
        }

        [Serializable]
        public sealed class AnnotatedExternalEarlyStartChanged : AnnotatedSyntheticEvent
        {
            internal AnnotatedExternalEarlyStartChanged(AnnotatedEvent<ExternalEarlyStartChanged> item) { this.item = item; }
            public AnnotatedEvent<ExternalEarlyStartChanged> item { get; }
            public override int Tag => Tags.AnnotatedExternalEarlyStartChanged;
        }
    }

    /// <summary>A group of the revisions of one kind in a period, with the number of revisions it holds.</summary>
    [Serializable]
    public sealed class ScheduleRevisionGroupProps
    {
        /// <summary>
        /// The kind is stored as given. Nothing here checks that numRevisions is positive or that
        /// it matches the revisions actually held under the group's node.
        /// </summary>
        public ScheduleRevisionGroupProps(ScheduleRevisionKind kind, int numRevisions)
        {
            this.kind = kind;
            this.numRevisions = numRevisions;
        }

        /// <summary>
        /// Two groups with the same kind compare equal through ScheduleRevisionKind.Equals. The
        /// group object itself keeps reference equality, since it has no override.
        /// </summary>
        public ScheduleRevisionKind kind { get; }
        public int numRevisions { get; }
    }

    /// <summary>One schedule revision: its kind, what it changed (target) and the event its details show, if any.</summary>
    [Serializable]
    public sealed class ScheduleRevisionProps
    {
        /// <summary>
        /// syntheticEvent is ValueNone when the revision has no event for its details to show. The
        /// kind and the target are stored without checking that they agree.
        /// </summary>
        public ScheduleRevisionProps(ScheduleRevisionKind kind, RevisionTargetProps target, FSharpValueOption<AnnotatedSyntheticEvent> syntheticEvent)
        {
            this.kind = kind;
            this.target = target;
            this.syntheticEvent = syntheticEvent;
        }

        /// <summary>
        /// Together with target, this tells which revision kind changed what. The synthetic event,
        /// when there is one, gives what the details show.
        /// </summary>
        public ScheduleRevisionKind kind { get; }
        public RevisionTargetProps target { get; }
        public FSharpValueOption<AnnotatedSyntheticEvent> syntheticEvent { get; }
    }

    /// <summary>What a timeline node stands for: a period, a group of revisions, or one revision.</summary>
    [Serializable]
    public abstract class TimelineNodeType
    {
        /// <summary>
        /// These values match the Tag overrides of Period, ScheduleRevisionGroup and
        /// ScheduleRevision.
        /// </summary>
        public static class Tags
        {
            public const int Period = 0;
            public const int ScheduleRevisionGroup = 1;
            public const int ScheduleRevision = 2;
        }

        /// <summary>
        /// Because the constructor is private, a node's type is always one of the three nested
        /// cases.
        /// </summary>
        private TimelineNodeType()
        {
        }

        /// <summary>
        /// Each case returns its constant from Tags. The Is* tests below compare against those
        /// constants.
        /// </summary>
        public abstract int Tag { get; }

        public bool IsPeriod => Tag == Tags.Period;
        public bool IsScheduleRevisionGroup => Tag == Tags.ScheduleRevisionGroup;
        public bool IsScheduleRevision => Tag == Tags.ScheduleRevision;

        /// <summary>A period; item is the diff of its snapshots.</summary>
        public static TimelineNodeType NewPeriod(DiffedSnapshots item) => new Period(item);
        /// <summary>
        /// The group and revision factories wrap the props objects as given. The node that holds
        /// them supplies the period index.
        /// </summary>
        public static TimelineNodeType NewScheduleRevisionGroup(ScheduleRevisionGroupProps item) => new ScheduleRevisionGroup(item);
        public static TimelineNodeType NewScheduleRevision(ScheduleRevisionProps item) => new ScheduleRevision(item);

        /// <summary>
        /// Only this case carries the period's DiffedSnapshots. Group and revision nodes reach
        /// their period through TimelineNode.periodIdx.
        /// </summary>
        [Serializable]
        public sealed class Period : TimelineNodeType
        {
            internal Period(DiffedSnapshots item) { this.item = item; }
            public DiffedSnapshots item { get; }
            public override int Tag => Tags.Period;
        }

        [Serializable]
        public sealed class ScheduleRevisionGroup : TimelineNodeType
        {
            internal ScheduleRevisionGroup(ScheduleRevisionGroupProps item) { this.item = item; }
            public ScheduleRevisionGroupProps item { get; }
            public override int Tag => Tags.ScheduleRevisionGroup;
        }

        [Serializable]
        public sealed class ScheduleRevision : TimelineNodeType
        {
            internal ScheduleRevision(ScheduleRevisionProps item) { this.item = item; }
            public ScheduleRevisionProps item { get; }
            public override int Tag => Tags.ScheduleRevision;
        }
    }

    /// <summary>A node of the timeline tree: what it stands for, the period (index) it belongs to, its label and its children (cfe).</summary>
    [Serializable]
    public sealed class TimelineNode
    {
        /// <summary>
        /// The children array is stored by reference, not copied, so changes the caller later makes
        /// to the array show in the node. Nothing checks that the children's periodIdx matches this
        /// node's.
        /// </summary>
        public TimelineNode(TimelineNodeType nodeType, int periodIdx, string label, TimelineNode[] cfe)
        {
            this.nodeType = nodeType;
            this.periodIdx = periodIdx;
            this.label = label;
            this.cfe = cfe;
        }

        /// <summary>
        /// Tells how to read the node. Only the Period case carries the snapshot diff.
        /// </summary>
        public TimelineNodeType nodeType { get; }
        /// <summary>
        /// An index that nodes of every type carry, so a group or revision node can be tied to its
        /// period without walking up the tree.
        /// </summary>
        public int periodIdx { get; }
        public string label { get; }
        /// <summary>
        /// The node's children. The node stores the array it was given and does not check it for
        /// null or empty.
        /// </summary>
        public TimelineNode[] cfe { get; }
    }
}
