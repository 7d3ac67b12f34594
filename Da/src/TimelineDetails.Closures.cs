/*
 * Holds the small function objects and the tag type used for timeline details. DiffType is a
 * tagged value whose equality, hashing and ordering all rest on its integer tag alone. Most
 * closures capture a base DateTime and map an integer minute offset, or an
 * ExternalEarlyStartDate's Date, to an absolute DateTime or to a display string from
 * Helpers.getNiceDateTimeString. The rest look up a calendar name by index, return a visual's
 * activity geometries, order pairs by their Impacts.targetFinishDelay, and turn structure-change
 * revision nodes into four-part count tuples and sum those tuples. The stateless closures share
 * one static Instance each, while the capturing ones keep their captured value in a public field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.FSharp.Core;
using Drarotro.Scheduling;
using Da.Shared;

namespace Da
{
    public static partial class TimelineDetails
    {
        internal partial struct DiffType : IEquatable<DiffType>, IStructuralEquatable, IComparable<DiffType>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Each read builds a new value with tag 1. Equality compares tags only, so any two
            /// Removal values are equal and hash alike, even though they are separate instances.
            /// </summary>
            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal static DiffType Removal
            {
                [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
                [DebuggerNonUserCode]
                get
                {
                    return new DiffType(1);
                }
            }

            [DebuggerNonUserCode]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            internal bool IsRemoval
            {
                [DebuggerNonUserCode]
                get
                {
                    // Only the tag is checked. Any DiffType built through the internal constructor
                    // with 1, not just one from Removal, reports true.
                    return _tag == 1;
                }
            }

            /// <summary>
            /// Stores the tag unchecked, so callers decide which tags are meaningful.
            /// DynamicDependency asks the trimmer to keep this type's fields and properties, so
            /// reflection-based formatting such as %A can still find them after trimming.
            /// </summary>
            [DynamicDependency(DynamicallyAccessedMemberTypes.PublicFields | DynamicallyAccessedMemberTypes.NonPublicFields | DynamicallyAccessedMemberTypes.PublicProperties | DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(DiffType))]
            [DebuggerNonUserCode]
            internal DiffType(int _tag)
            {
                this._tag = _tag;
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [DebuggerNonUserCode]
            internal int Tag
            {
                [DebuggerNonUserCode]
                get
                {
                    return _tag;
                }
            }

            [SpecialName]
            [DebuggerNonUserCode]
            internal object __DebugDisplay()
            {
                // Formats the value through F# structured printing with the %A specifier and its
                // flags. Each call builds a new format object, so this is meant for occasional
                // display, not hot paths.
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<DiffType, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }

            public override string ToString()
            {
                // Uses the same structured %A printing as the debug display, with fewer flags, so
                // ToString output follows F# formatting rather than just the tag number.
                return ExtraTopLevelOperators.PrintFormatToString(new PrintfFormat<FSharpFunc<DiffType, string>, Unit, string, string, DiffType>("%+A")).Invoke(this);
            }

            public int CompareTo(DiffType obj)
            {
                // Ordering is by tag alone. With tags 1 and 0 the equal check fails and 1 - 0 = 1
                // is returned, so the tag-1 value sorts after the tag-0 value. Equal tags
                // short-circuit to 0.
                int tag = this._tag;
                int otherTag = obj._tag;
                if (tag == otherTag)
                {
                    return 0;
                }
                return tag - otherTag;
            }

            public int CompareTo(object obj)
            {
                // Unboxes the argument. A null or any non-DiffType object makes the cast throw
                // rather than return a sign, which differs from Equals(object), which returns
                // false for such input.
                return CompareTo((DiffType)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                // The comparer argument is never used. Structural comparison gives the same result
                // as CompareTo(DiffType), and the unboxing cast throws on other types in the same
                // way.
                DiffType diffType = (DiffType)obj;
                int tag = this._tag;
                int otherTag = diffType._tag;
                if (tag == otherTag)
                {
                    return 0;
                }
                return tag - otherTag;
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                // The hash is the tag itself, so Removal hashes to 1. This agrees with Equals,
                // which also looks only at the tag, and the comparer is ignored.
                return _tag;
            }

            public override int GetHashCode()
            {
                // Routes through the comparer overload so both hash paths give the same number.
                // Since that overload ignores its comparer, the result is still the bare tag.
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            internal bool Equals(DiffType obj, IEqualityComparer comp)
            {
                // Comparer-taking equality also ignores the comparer. Two values are equal exactly
                // when their tags match.
                int tag = this._tag;
                int otherTag = obj._tag;
                return tag == otherTag;
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                // Null and objects of other types fall through to false, so mixed collections
                // never throw here.
                if (obj is DiffType)
                {
                    DiffType y = (DiffType)obj;
                    return Equals(y, comp);
                }
                return false;
            }

            public bool Equals(DiffType obj)
            {
                int tag = this._tag;
                int otherTag = obj._tag;
                return tag == otherTag;
            }

            public override bool Equals(object obj)
            {
                // Same type test as the structural overload. A boxed DiffType compares by tag, and
                // anything else, including null, is unequal.
                if (obj is DiffType)
                {
                    return Equals((DiffType)obj);
                }
                return false;
            }
        }

        /// <summary>
        /// Maps a minute offset to an absolute time measured from a captured base. With an offset
        /// of 90 the result is the base plus one hour thirty minutes, and a negative offset such as
        /// -15 moves earlier. DateTime.AddMinutes throws ArgumentOutOfRangeException if the result
        /// leaves the DateTime range.
        /// </summary>
        [Serializable]
        internal sealed class AddRealTimeClosure1 : FSharpFunc<int, DateTime>
        {
            /// <summary>
            /// The captured base, set once in the constructor. Because the class is Serializable,
            /// this field is its whole serialized state.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public DateTime baseDateTime;

            [DebuggerNonUserCode]
            internal AddRealTimeClosure1(DateTime baseDateTime)
            {
                this.baseDateTime = baseDateTime;
            }

            public override DateTime Invoke(int realTimeMin)
            {
                return baseDateTime.AddMinutes(realTimeMin);
            }
        }

        /// <summary>
        /// Same offset-to-time mapping as AddRealTimeClosure1, with its own captured base.
        /// </summary>
        [Serializable]
        internal sealed class AddRealTimeClosure2 : FSharpFunc<int, DateTime>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public DateTime baseDateTime;

            [DebuggerNonUserCode]
            internal AddRealTimeClosure2(DateTime baseDateTime)
            {
                this.baseDateTime = baseDateTime;
            }

            public override DateTime Invoke(int realTimeMin)
            {
                return baseDateTime.AddMinutes(realTimeMin);
            }
        }

        /// <summary>
        /// Same offset-to-time mapping as AddRealTimeClosure1. An offset of 0 returns the base
        /// unchanged.
        /// </summary>
        [Serializable]
        internal sealed class AddRealTimeClosure3 : FSharpFunc<int, DateTime>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public DateTime baseDateTime;

            [DebuggerNonUserCode]
            internal AddRealTimeClosure3(DateTime baseDateTime)
            {
                this.baseDateTime = baseDateTime;
            }

            public override DateTime Invoke(int realTimeMin)
            {
                return baseDateTime.AddMinutes(realTimeMin);
            }
        }

        /// <summary>
        /// Same offset-to-time mapping as AddRealTimeClosure1, holding its own base.
        /// </summary>
        [Serializable]
        internal sealed class AddRealTimeClosure4 : FSharpFunc<int, DateTime>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public DateTime baseDateTime;

            [DebuggerNonUserCode]
            internal AddRealTimeClosure4(DateTime baseDateTime)
            {
                this.baseDateTime = baseDateTime;
            }

            public override DateTime Invoke(int realTimeMin)
            {
                return baseDateTime.AddMinutes(realTimeMin);
            }
        }

        /// <summary>
        /// Same offset-to-time mapping as AddRealTimeClosure1, holding its own base.
        /// </summary>
        [Serializable]
        internal sealed class AddRealTimeClosure5 : FSharpFunc<int, DateTime>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public DateTime baseDateTime;

            [DebuggerNonUserCode]
            internal AddRealTimeClosure5(DateTime baseDateTime)
            {
                this.baseDateTime = baseDateTime;
            }

            public override DateTime Invoke(int realTimeMin)
            {
                return baseDateTime.AddMinutes(realTimeMin);
            }
        }

        /// <summary>
        /// Turns a calendar id into that calendar's name. The id is used directly as a position in
        /// the schedule's unified calendar array, not looked up as a key, so ids must be valid
        /// positions in that array.
        /// </summary>
        [Serializable]
        internal sealed class CalendarNameLookup<T> : FSharpFunc<int, string>
        {
            /// <summary>
            /// Holds the schedule, not the array. The calendars field is read again on every
            /// Invoke, never cached in the closure.
            /// </summary>
            public Types.UnifiedSchedule<T> unifiedSchedule;

            [DebuggerNonUserCode]
            internal CalendarNameLookup(Types.UnifiedSchedule<T> unifiedSchedule)
            {
                this.unifiedSchedule = unifiedSchedule;
            }

            public override string Invoke(int calId)
            {
                UtilFs.Collections.TypedIndexArray<Types.UnifiedCalendar> array = unifiedSchedule.calendars.unifiedCalendars;
                // Indexes rawArrayUnsafe with the id as given. For example, calId 2 returns the
                // name of the third calendar stored.
                return array.rawArrayUnsafe[calId].name;
            }
        }

        /// <summary>
        /// Same offset-to-time mapping as AddRealTimeClosure1, with its own captured base.
        /// </summary>
        [Serializable]
        internal sealed class AddRealTimeClosure6 : FSharpFunc<int, DateTime>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public DateTime baseDateTime;

            [DebuggerNonUserCode]
            internal AddRealTimeClosure6(DateTime baseDateTime)
            {
                this.baseDateTime = baseDateTime;
            }

            public override DateTime Invoke(int realTimeMin)
            {
                return baseDateTime.AddMinutes(realTimeMin);
            }
        }

        /// <summary>
        /// Stateless projection from a visual structure to its per-activity geometry dictionary.
        /// The single Instance can be reused freely because nothing is captured.
        /// </summary>
        [Serializable]
        internal sealed class GeometryOfVisual : FSharpFunc<ScheduleStructure.VisualStructure, Dictionary<int, Trees.ActivityGeometry>>
        {
            [DebuggerNonUserCode]
            internal GeometryOfVisual()
            {
            }

            public override Dictionary<int, Trees.ActivityGeometry> Invoke(ScheduleStructure.VisualStructure visual)
            {
                // Returns the layout's own Dictionary reference, so changes a caller makes to the
                // result show up in the visual's layout too.
                return visual.activityLayout.activityGeometries;
            }

            internal static readonly GeometryOfVisual Instance = new GeometryOfVisual();
        }

        /// <summary>
        /// Plain static comparison over pairs of an int and an Impacts record. Only
        /// targetFinishDelay decides the order, and the int item is ignored.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Auto)]
        [SpecialName]
        [CompilationMapping(SourceConstructFlags.Closure)]
        internal static class ImpactsComparer
        {
            internal static int Invoke((int, TimelineAggregation.Impacts) x, (int, TimelineAggregation.Impacts) y)
            {
                // Ascending by delay, so the smallest delay comes first when this is used for
                // sorting. Pairs with equal delays compare as 0, and their relative order then
                // depends on the sort used.
                return x.Item2.targetFinishDelay.CompareTo(y.Item2.targetFinishDelay);
            }
        }

        /// <summary>
        /// Adds two count tuples item by item, with the order added activities, removed activities,
        /// added relations, removed relations. For example (2,1,0,3) plus (1,0,4,0) gives
        /// (3,1,4,3). The sum is associative and (0,0,0,0) leaves any tuple unchanged, so it suits
        /// folding or reducing a sequence of node counts.
        /// </summary>
        [Serializable]
        internal sealed class StructureCountsSum1 : OptimizedClosures.FSharpFunc<ValueTuple<int, int, int, int>, ValueTuple<int, int, int, int>, ValueTuple<int, int, int, int>>
        {
            [DebuggerNonUserCode]
            internal StructureCountsSum1()
            {
            }

            public override ValueTuple<int, int, int, int> Invoke(ValueTuple<int, int, int, int> left, ValueTuple<int, int, int, int> right)
            {
                // Items are unpacked from the end first, but each output position adds matching
                // items only, so the unpacking order does not affect the result.
                int leftRemovedRels = left.Item4;
                int leftAddedRels = left.Item3;
                int leftRemovedActs = left.Item2;
                int leftAddedActs = left.Item1;
                int rightRemovedRels = right.Item4;
                int rightAddedRels = right.Item3;
                int rightRemovedActs = right.Item2;
                int rightAddedActs = right.Item1;
                return new ValueTuple<int, int, int, int>(leftAddedActs + rightAddedActs, leftRemovedActs + rightRemovedActs, leftAddedRels + rightAddedRels, leftRemovedRels + rightRemovedRels);
            }

            /// <summary>
            /// Shared stateless instance. Callers use this instead of building new objects.
            /// </summary>
            internal static readonly StructureCountsSum1 Instance = new StructureCountsSum1();
        }

        /// <summary>
        /// Projects a timeline node to its four structure-change counts. It expects only
        /// structure-change revision nodes, so callers must filter nodes before mapping.
        /// </summary>
        [Serializable]
        internal sealed class StructureCountsOfNode1 : FSharpFunc<TimelineNode, ValueTuple<int, int, int, int>>
        {
            [DebuggerNonUserCode]
            internal StructureCountsOfNode1()
            {
            }

            public override ValueTuple<int, int, int, int> Invoke(TimelineNode child)
            {
                TimelineNodeType nodeType = child.nodeType;
                // Two nested type tests must both pass: the node has to be a ScheduleRevision, and
                // that revision's target has to be a StructureChange.
                if (nodeType is TimelineNodeType.ScheduleRevision scheduleRevision)
                {
                    if (scheduleRevision.item.target is RevisionTargetProps.StructureChange structureChange)
                    {
                        StructureChangeCounts<int, int, int, int> counts = structureChange.item;
                        // The tuple uses the same item order that StructureCountsSum1 adds across.
                        // A change with 3 added activities, 0 removed, 2 added relations and 1
                        // removed yields (3,0,2,1).
                        return new ValueTuple<int, int, int, int>(counts.numAddedActs, counts.numRemovedActs, counts.numAddedRels, counts.numRemovedRels);
                    }
                }
                // Any other node kind, or a revision whose target is not a structure change, ends
                // here with a general Exception instead of a zero tuple, so no node is silently
                // counted as empty.
                throw new Exception("impossible");
            }

            internal static readonly StructureCountsOfNode1 Instance = new StructureCountsOfNode1();
        }

        /// <summary>
        /// Same item-wise four-count sum as StructureCountsSum1, with the same zero identity.
        /// </summary>
        [Serializable]
        internal sealed class StructureCountsSum2 : OptimizedClosures.FSharpFunc<ValueTuple<int, int, int, int>, ValueTuple<int, int, int, int>, ValueTuple<int, int, int, int>>
        {
            [DebuggerNonUserCode]
            internal StructureCountsSum2()
            {
            }

            public override ValueTuple<int, int, int, int> Invoke(ValueTuple<int, int, int, int> left, ValueTuple<int, int, int, int> right)
            {
                int leftRemovedRels = left.Item4;
                int leftAddedRels = left.Item3;
                int leftRemovedActs = left.Item2;
                int leftAddedActs = left.Item1;
                int rightRemovedRels = right.Item4;
                int rightAddedRels = right.Item3;
                int rightRemovedActs = right.Item2;
                int rightAddedActs = right.Item1;
                // Example: (0,2,1,0) plus (4,0,0,5) gives (4,2,1,5).
                return new ValueTuple<int, int, int, int>(leftAddedActs + rightAddedActs, leftRemovedActs + rightRemovedActs, leftAddedRels + rightAddedRels, leftRemovedRels + rightRemovedRels);
            }

            internal static readonly StructureCountsSum2 Instance = new StructureCountsSum2();
        }

        /// <summary>
        /// Same projection as StructureCountsOfNode1, including the throw for nodes that are not
        /// structure-change revisions.
        /// </summary>
        [Serializable]
        internal sealed class StructureCountsOfNode2 : FSharpFunc<TimelineNode, ValueTuple<int, int, int, int>>
        {
            [DebuggerNonUserCode]
            internal StructureCountsOfNode2()
            {
            }

            public override ValueTuple<int, int, int, int> Invoke(TimelineNode child)
            {
                TimelineNodeType nodeType = child.nodeType;
                if (nodeType is TimelineNodeType.ScheduleRevision scheduleRevision)
                {
                    if (scheduleRevision.item.target is RevisionTargetProps.StructureChange structureChange)
                    {
                        StructureChangeCounts<int, int, int, int> counts = structureChange.item;
                        return new ValueTuple<int, int, int, int>(counts.numAddedActs, counts.numRemovedActs, counts.numAddedRels, counts.numRemovedRels);
                    }
                }
                // Reached for every node that is not a ScheduleRevision carrying a StructureChange
                // target.
                throw new Exception("impossible");
            }

            internal static readonly StructureCountsOfNode2 Instance = new StructureCountsOfNode2();
        }

        /// <summary>
        /// Captures a base date and adds the given minutes to it. An input of 1440 returns the base
        /// plus one day.
        /// </summary>
        [Serializable]
        internal sealed class AddMinutesClosure1 : FSharpFunc<int, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal AddMinutesClosure1(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(int min)
            {
                return baseDate.AddMinutes(min);
            }
        }

        /// <summary>
        /// Same minute-offset mapping as AddMinutesClosure1.
        /// </summary>
        [Serializable]
        internal sealed class AddMinutesClosure2 : FSharpFunc<int, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal AddMinutesClosure2(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(int min)
            {
                return baseDate.AddMinutes(min);
            }
        }

        /// <summary>
        /// Same minute-offset mapping as AddMinutesClosure1.
        /// </summary>
        [Serializable]
        internal sealed class AddMinutesClosure3 : FSharpFunc<int, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal AddMinutesClosure3(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(int min)
            {
                return baseDate.AddMinutes(min);
            }
        }

        /// <summary>
        /// Same minute-offset mapping as AddMinutesClosure1.
        /// </summary>
        [Serializable]
        internal sealed class AddMinutesClosure4 : FSharpFunc<int, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal AddMinutesClosure4(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(int min)
            {
                return baseDate.AddMinutes(min);
            }
        }

        /// <summary>
        /// Turns a minute offset into display text in two steps: the base plus x minutes gives a
        /// DateTime, then Helpers.getNiceDateTimeString formats it. The range rules of AddMinutes
        /// apply before any formatting.
        /// </summary>
        [Serializable]
        internal sealed class NiceDateStringClosure1 : FSharpFunc<int, string>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal NiceDateStringClosure1(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override string Invoke(int x)
            {
                return Helpers.getNiceDateTimeString(baseDate.AddMinutes(x));
            }
        }

        /// <summary>
        /// Same offset-to-text mapping as NiceDateStringClosure1.
        /// </summary>
        [Serializable]
        internal sealed class NiceDateStringClosure2 : FSharpFunc<int, string>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal NiceDateStringClosure2(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override string Invoke(int x)
            {
                return Helpers.getNiceDateTimeString(baseDate.AddMinutes(x));
            }
        }

        /// <summary>
        /// Holds a one-argument string function and passes each call straight to it. The inner
        /// function does all the work.
        /// </summary>
        [Serializable]
        internal sealed class StringFormatClosure1 : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> partlyApplied;

            [DebuggerNonUserCode]
            internal StringFormatClosure1(FSharpFunc<string, string> partlyApplied)
            {
                this.partlyApplied = partlyApplied;
            }

            public override string Invoke(string second)
            {
                return partlyApplied.Invoke(second);
            }
        }

        /// <summary>
        /// Curried two-string function wrapper. Calling it with a first string and then a second
        /// gives the same result as applying the captured format to both in that order.
        /// </summary>
        [Serializable]
        internal sealed class CurriedStringFormatClosure1 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            /// <summary>
            /// The captured curried formatter. It is invoked only from Invoke, once per first
            /// argument.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [DebuggerNonUserCode]
            internal CurriedStringFormatClosure1(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                // format runs once per first argument. The returned wrapper reuses that partly
                // applied function for every second argument.
                FSharpFunc<string, string> partlyApplied = format.Invoke(first);
                return new StringFormatClosure1(partlyApplied);
            }
        }

        /// <summary>
        /// Same offset-to-text mapping as NiceDateStringClosure1.
        /// </summary>
        [Serializable]
        internal sealed class NiceDateStringClosure3 : FSharpFunc<int, string>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal NiceDateStringClosure3(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override string Invoke(int x)
            {
                return Helpers.getNiceDateTimeString(baseDate.AddMinutes(x));
            }
        }

        /// <summary>
        /// Same offset-to-text mapping as NiceDateStringClosure1.
        /// </summary>
        [Serializable]
        internal sealed class NiceDateStringClosure4 : FSharpFunc<int, string>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal NiceDateStringClosure4(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override string Invoke(int x)
            {
                return Helpers.getNiceDateTimeString(baseDate.AddMinutes(x));
            }
        }

        /// <summary>
        /// Forwards its argument to the partly applied function given to the constructor, like
        /// StringFormatClosure1.
        /// </summary>
        [Serializable]
        internal sealed class StringFormatClosure2 : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> partlyApplied;

            [DebuggerNonUserCode]
            internal StringFormatClosure2(FSharpFunc<string, string> partlyApplied)
            {
                this.partlyApplied = partlyApplied;
            }

            public override string Invoke(string second)
            {
                return partlyApplied.Invoke(second);
            }
        }

        [Serializable]
        internal sealed class CurriedStringFormatClosure2 : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [DebuggerNonUserCode]
            internal CurriedStringFormatClosure2(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                // format runs once here, and the resulting function is kept in the returned
                // wrapper for each second argument.
                FSharpFunc<string, string> partlyApplied = format.Invoke(first);
                return new StringFormatClosure2(partlyApplied);
            }
        }

        /// <summary>
        /// Same minute-offset mapping as AddMinutesClosure1.
        /// </summary>
        [Serializable]
        internal sealed class AddMinutesClosure5 : FSharpFunc<int, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal AddMinutesClosure5(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(int min)
            {
                return baseDate.AddMinutes(min);
            }
        }

        /// <summary>
        /// Same minute-offset mapping as AddMinutesClosure1.
        /// </summary>
        [Serializable]
        internal sealed class AddMinutesClosure6 : FSharpFunc<int, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal AddMinutesClosure6(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(int min)
            {
                return baseDate.AddMinutes(min);
            }
        }

        /// <summary>
        /// Same minute-offset mapping as AddMinutesClosure1.
        /// </summary>
        [Serializable]
        internal sealed class AddMinutesClosure7 : FSharpFunc<int, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal AddMinutesClosure7(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(int min)
            {
                return baseDate.AddMinutes(min);
            }
        }

        /// <summary>
        /// Same minute-offset mapping as AddMinutesClosure1.
        /// </summary>
        [Serializable]
        internal sealed class AddMinutesClosure8 : FSharpFunc<int, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal AddMinutesClosure8(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(int min)
            {
                return baseDate.AddMinutes(min);
            }
        }

        /// <summary>
        /// Converts an external early start to an absolute time by reading its integer Date as a
        /// minute offset from the captured base. A Date of 480 gives the base plus eight hours.
        /// </summary>
        [Serializable]
        internal sealed class ExternalEarlyStartClosure1 : FSharpFunc<ExternalEarlyStartDate, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal ExternalEarlyStartClosure1(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(ExternalEarlyStartDate ees)
            {
                // Only Date is read from the early-start value. Nothing else on it affects the
                // result.
                int date = ees.Date;
                return baseDate.AddMinutes(date);
            }
        }

        /// <summary>
        /// Same early-start-to-time mapping as ExternalEarlyStartClosure1.
        /// </summary>
        [Serializable]
        internal sealed class ExternalEarlyStartClosure2 : FSharpFunc<ExternalEarlyStartDate, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal ExternalEarlyStartClosure2(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(ExternalEarlyStartDate ees)
            {
                int date = ees.Date;
                return baseDate.AddMinutes(date);
            }
        }

        /// <summary>
        /// Formats an external early start for display. Its Date is read as minutes from the base,
        /// and the resulting DateTime is then passed to Helpers.getNiceDateTimeString.
        /// </summary>
        [Serializable]
        internal sealed class ExternalEarlyStartStringClosure1 : FSharpFunc<ExternalEarlyStartDate, string>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal ExternalEarlyStartStringClosure1(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override string Invoke(ExternalEarlyStartDate ees)
            {
                int date = ees.Date;
                return Helpers.getNiceDateTimeString(baseDate.AddMinutes(date));
            }
        }

        /// <summary>
        /// Same early-start-to-text mapping as ExternalEarlyStartStringClosure1.
        /// </summary>
        [Serializable]
        internal sealed class ExternalEarlyStartStringClosure2 : FSharpFunc<ExternalEarlyStartDate, string>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal ExternalEarlyStartStringClosure2(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override string Invoke(ExternalEarlyStartDate ees)
            {
                int date = ees.Date;
                return Helpers.getNiceDateTimeString(baseDate.AddMinutes(date));
            }
        }

        /// <summary>
        /// Same early-start-to-time mapping as ExternalEarlyStartClosure1.
        /// </summary>
        [Serializable]
        internal sealed class ExternalEarlyStartClosure3 : FSharpFunc<ExternalEarlyStartDate, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal ExternalEarlyStartClosure3(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(ExternalEarlyStartDate ees)
            {
                int date = ees.Date;
                return baseDate.AddMinutes(date);
            }
        }

        /// <summary>
        /// Same early-start-to-time mapping as ExternalEarlyStartClosure1.
        /// </summary>
        [Serializable]
        internal sealed class ExternalEarlyStartClosure4 : FSharpFunc<ExternalEarlyStartDate, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal ExternalEarlyStartClosure4(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(ExternalEarlyStartDate ees)
            {
                int date = ees.Date;
                return baseDate.AddMinutes(date);
            }
        }

        /// <summary>
        /// Same offset-to-time mapping as the other AddRealTime closures, though its captured field
        /// is named baseDate instead of baseDateTime.
        /// </summary>
        [Serializable]
        internal sealed class AddRealTimeClosure7 : FSharpFunc<int, DateTime>
        {
            public DateTime baseDate;

            [DebuggerNonUserCode]
            internal AddRealTimeClosure7(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override DateTime Invoke(int realTimeMin)
            {
                // With an offset of 60 this returns the base plus one hour. An offset that leaves
                // the DateTime range makes AddMinutes throw.
                return baseDate.AddMinutes(realTimeMin);
            }
        }
    }
}
