/*
 * Computes, packs and shows per-activity time series for a schedule report: at-complete duration
 * (ACD) per snapshot, plus pending, new, realized and failed acceleration derived from ACD
 * changes. While building, each activity's HistogramCreationState collects run-length or sparse
 * records in pooled buffers. compressHistograms then copies every buffer into a few shared int
 * arrays and keeps one handle per activity. DataRepository decodes series on demand into pooled,
 * cached lists and formats cells in days. createView builds the immutable view,
 * initActivityHistograms lays out the main table, and setPeriod rebuilds the per-period detail
 * grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Da.UtilFsCandidates;
using Da.Report;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Da.Shared;
using Controls;
using UtilFs;
using UtilFs.Collections;
using Da.Views;
using Drarotro.Scheduling;
using static Drarotro.Scheduling.Calendars;

namespace Da.Report
{
    public static partial class ActivityHistograms
    {
        /// <summary>
        /// Points to one activity's encoded run-length data: the words start..start+length-1 inside
        /// buffers[bufferIdx] of a CompressedHistograms. Ordering compares start first, then
        /// bufferIdx, then length.
        /// </summary>
        [Serializable]
        public readonly struct CompressedHistogramsHandle : IEquatable<CompressedHistogramsHandle>, IStructuralEquatable, IComparable<CompressedHistogramsHandle>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Word offset of the activity's first encoded word inside the chosen array.
            /// compressHistograms resets its running offset to 0 whenever it starts a new array, so
            /// the same start can appear in several arrays.
            /// </summary>
            internal readonly int _start;
            /// <summary>
            /// Index into CompressedHistograms.buffers. It is stored as a short, matching the
            /// narrowing done when compressHistograms builds each handle.
            /// </summary>
            internal readonly short _bufferIdx;
            /// <summary>
            /// Counts encoded words, not periods. A packed record takes one word and a two-word
            /// record takes two, so a long run of equal values can cover many periods in a single
            /// word.
            /// </summary>
            internal readonly short _length;

            public int start => this._start;
            public short bufferIdx => this._bufferIdx;
            public short length => this._length;

            public CompressedHistogramsHandle(int start, short bufferIdx, short length)
            {
                this._start = start;
                this._bufferIdx = bufferIdx;
                this._length = length;
            }

            /// <summary>
            /// %+A is F#'s structured printing, so the text lists every field by name rather than
            /// giving a display string.
            /// </summary>
            public override string ToString()
            {
                return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new global::Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<ActivityHistograms.CompressedHistogramsHandle, string>, Unit, string, string, ActivityHistograms.CompressedHistogramsHandle>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Lexicographic order: start decides first, and bufferIdx and then length only break
            /// ties. For example, (start 0, bufferIdx 1, length 5) sorts before (start 0, bufferIdx
            /// 2, length 3), because bufferIdx decides once the starts are equal.
            /// </summary>
            public int CompareTo(CompressedHistogramsHandle obj)
            {
                int byStart;
                int y = this.start;
                int y2 = obj.start;
                // The sign is computed as (a > b) - (a < b), giving only -1, 0 or 1. Unlike a - b,
                // this cannot overflow when the starts are far apart, for example int.MinValue
                // against 1.
                byStart = ((y > y2) ? 1 : 0) - ((y < y2) ? 1 : 0);
                if (byStart < 0)
                {
                    return byStart;
                }
                else if (byStart > 0)
                {
                    return byStart;
                }
                else
                {
                    short val = this.bufferIdx;
                    short val2 = obj.bufferIdx;
                    // The short pair uses the same sign formula, so this step also returns only
                    // -1, 0 or 1.
                    y = (val > val2 ? 1 : 0) - (val < val2 ? 1 : 0);
                    if (y < 0)
                    {
                        return y;
                    }
                    else if (y > 0)
                    {
                        return y;
                    }
                    else
                    {
                        val = this.length;
                        val2 = obj.length;
                        // Length is the last tie-breaker. A result of 0 therefore means all three
                        // fields match, which agrees with Equals.
                        return (val > val2 ? 1 : 0) - (val < val2 ? 1 : 0);
                    }
                }
            }

            public int CompareTo(object obj)
            {
                // obj is unboxed. A value that is not a boxed handle throws InvalidCastException,
                // and null throws NullReferenceException; null is not sorted first.
                return this.CompareTo((ActivityHistograms.CompressedHistogramsHandle)obj);
            }

            /// <summary>
            /// The IComparer is not consulted, so the result always matches
            /// CompareTo(CompressedHistogramsHandle).
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                // Same unboxing rule as the object overload: any value other than a boxed handle
                // throws.
                ActivityHistograms.CompressedHistogramsHandle other = (ActivityHistograms.CompressedHistogramsHandle)obj;
                int byStart;
                int y = this.start;
                int y2 = other.start;
                byStart = ((y > y2) ? 1 : 0) - ((y < y2) ? 1 : 0);
                if (byStart < 0)
                {
                    return byStart;
                }
                else if (byStart > 0)
                {
                    return byStart;
                }
                else
                {
                    short val = this.bufferIdx;
                    short val2 = other.bufferIdx;
                    y = ((val > val2 ? 1 : 0) - (val < val2 ? 1 : 0));
                    if (y < 0)
                    {
                        return y;
                    }
                    else if (y > 0)
                    {
                        return y;
                    }
                    else
                    {
                        val = this.length;
                        val2 = other.length;
                        return (val > val2 ? 1 : 0) - (val < val2 ? 1 : 0);
                    }
                }
            }

            /// <summary>
            /// Each step adds the field and (h &lt;&lt; 6) + (h &gt;&gt; 2) to a fixed constant.
            /// Every field that Equals checks therefore affects the hash, and swapping two field
            /// values generally changes it.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp)
            {
                int h = 0;
                // Each short is widened so its bits show up in both halves of the int before being
                // mixed. The fields are combined in reverse order of declaration.
                h = -1640531527 + (((ushort)this.length | (this.length << 16)) + ((h << 6) + (h >> 2)));
                h = -1640531527 + (((ushort)this.bufferIdx | (this.bufferIdx << 16)) + ((h << 6) + (h >> 2)));
                // start is already an int, so it is mixed in without the widening used for the two
                // shorts.
                return -1640531527 + (this.start + ((h << 6) + (h >> 2)));
            }

            public override int GetHashCode()
            {
                // The overload called here never reads comp, so this returns the same hash for any
                // comparer.
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// comp is ignored. The answer is the same as Equals(CompressedHistogramsHandle): all
            /// three fields must match exactly.
            /// </summary>
            public bool Equals(CompressedHistogramsHandle obj, IEqualityComparer comp)
            {
                if (this.start == obj.start)
                {
                    return this.bufferIdx == obj.bufferIdx && this.length == obj.length;
                }
                else
                {
                    return false;
                }
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                // Only a boxed handle can match. Null or any other type returns false instead of
                // throwing, unlike the CompareTo overloads.
                if (obj is ActivityHistograms.CompressedHistogramsHandle other)
                {
                    return this.Equals(other, comp);
                }
                return false;
            }

            public bool Equals(CompressedHistogramsHandle obj)
            {
                if (this.start == obj.start)
                {
                    return this.bufferIdx == obj.bufferIdx && this.length == obj.length;
                }
                else
                {
                    return false;
                }
            }

            public override bool Equals(object obj)
            {
                if (obj is ActivityHistograms.CompressedHistogramsHandle)
                {
                    return this.Equals((ActivityHistograms.CompressedHistogramsHandle)obj);
                }
                return false;
            }
        }

        /// <summary>
        /// One total, in minutes, for a period-detail cell, plus a flag the view uses for
        /// highlighting. Ordering is by value and then by the flag, with false before true.
        /// </summary>
        [Serializable]
        public sealed class PeriodTotalsValue : IEquatable<ActivityHistograms.PeriodTotalsValue>, IStructuralEquatable, IComparable<ActivityHistograms.PeriodTotalsValue>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Stored in minutes as a long. DisplayValue converts it to days only when it is shown.
            /// </summary>
            internal readonly long _value;
            /// <summary>
            /// Used only as the second sort key and in equality. It does not affect DisplayValue.
            /// </summary>
            internal readonly bool _isEmphasized;

            public long value => this._value;
            public bool isEmphasized => this._isEmphasized;

            public PeriodTotalsValue(long value, bool isEmphasized)
            {
                this._value = value;
                this._isEmphasized = isEmphasized;
            }

            public override string ToString()
            {
                return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new global::Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<ActivityHistograms.PeriodTotalsValue, string>, Unit, string, string, ActivityHistograms.PeriodTotalsValue>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Sorts by value first. For equal values, an unemphasized total sorts before an
            /// emphasized one. For example, (480, true) against (480, false) gives 1, while (240,
            /// true) against (480, false) gives -1 because value decides first.
            /// </summary>
            public int CompareTo(ActivityHistograms.PeriodTotalsValue obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        int byValue;
                        long thisValue = this.value;
                        long otherValue = obj.value;
                        // Taking the sign from two comparisons, instead of subtracting, means
                        // values near long.MinValue and long.MaxValue cannot overflow the result.
                        byValue = ((thisValue > otherValue ? 1 : 0) - (thisValue < otherValue ? 1 : 0));
                        if (byValue < 0)
                        {
                            return byValue;
                        }
                        else if (byValue > 0)
                        {
                            return byValue;
                        }
                        else
                        {
                            bool thisIsEmphasized = this.isEmphasized;
                            bool otherIsEmphasized = obj.isEmphasized;
                            // true becomes 1 and false becomes 0, so true against false gives 1
                            // and false against true gives -1.
                            return (thisIsEmphasized ? 1 : 0) - (otherIsEmphasized ? 1 : 0);
                        }
                    }
                    else
                    {
                        // Any instance compares greater than a null argument, so null totals sort
                        // first.
                        return 1;
                    }
                }
                else
                {
                    return ((obj != null) ? -1 : 0);
                }
            }

            public int CompareTo(object obj)
            {
                // A reference that is not a PeriodTotalsValue throws InvalidCastException. Null
                // passes the cast and then compares as smaller, giving 1.
                return this.CompareTo((ActivityHistograms.PeriodTotalsValue)obj);
            }

            /// <summary>
            /// comp is unused, so this overload orders exactly like the typed one. That is why
            /// CumAccelPeriodTotals can pass any comparer here.
            /// </summary>
            public int CompareTo(object obj, IComparer comp)
            {
                ActivityHistograms.PeriodTotalsValue other = (ActivityHistograms.PeriodTotalsValue)obj;
                if (this != null)
                {
                    if ((ActivityHistograms.PeriodTotalsValue)obj != null)
                    {
                        int byValue;
                        long thisValue = this.value;
                        long otherValue = other.value;
                        byValue = ((thisValue > otherValue ? 1 : 0) - (thisValue < otherValue ? 1 : 0));
                        if (byValue < 0)
                        {
                            return byValue;
                        }
                        else if (byValue > 0)
                        {
                            return byValue;
                        }
                        else
                        {
                            bool thisIsEmphasized = this.isEmphasized;
                            bool otherIsEmphasized = other.isEmphasized;
                            return (thisIsEmphasized ? 1 : 0) - (otherIsEmphasized ? 1 : 0);
                        }
                    }
                    else
                    {
                        return 1;
                    }
                }
                else
                {
                    return ((obj != null) ? -1 : 0);
                }
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                if (this != null)
                {
                    int h = 0;
                    // isEmphasized is mixed first and the folded value last. Both fields that
                    // Equals compares feed the hash, so equal totals always hash alike.
                    h = -1640531527 + ((this.isEmphasized ? 1 : 0) + ((h << 6) + (h >> 2)));
                    // The long is folded to an int by XOR-ing its high and low halves.
                    return -1640531527 + (((int)this.value ^ (int)(this.value >> 32)) + ((h << 6) + (h >> 2)));
                }
                else
                {
                    return 0;
                }
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// comp is unused. Both value and isEmphasized must match exactly, and a null argument
            /// gives false.
            /// </summary>
            public bool Equals(ActivityHistograms.PeriodTotalsValue obj, IEqualityComparer comp)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        if (this.value == obj.value)
                        {
                            return this.isEmphasized == obj.isEmphasized;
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
                    return (obj == null);
                }
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                ActivityHistograms.PeriodTotalsValue val = this;
                // Any object that is not a PeriodTotalsValue, including null, returns false.
                if (obj is ActivityHistograms.PeriodTotalsValue other)
                {
                    return val.Equals(other, comp);
                }
                return false;
            }

            /// <summary>
            /// Converts minutes to days at 1440 minutes per day, with one decimal. For example,
            /// 2160 shows as "1.5". The conversion uses calendar days, not working days.
            /// </summary>
            public string DisplayValue
            {
                get
                {
                    long minutes = this.value;
                    double days = minutes / (24d * 60d);
                    // ToString uses the current culture, so the separator can be a comma. Rounding
                    // to one decimal turns 100 minutes (about 0.069 days) into "0.1", and 30
                    // minutes (about 0.021 days) into "0.0".
                    return days.ToString("0.0");
                }
            }

            public bool Equals(ActivityHistograms.PeriodTotalsValue obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        if (this.value == obj.value)
                        {
                            return this.isEmphasized == obj.isEmphasized;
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
                    return (obj == null);
                }
            }

            public override bool Equals(object obj)
            {
                if (obj is ActivityHistograms.PeriodTotalsValue)
                {
                    return this.Equals((ActivityHistograms.PeriodTotalsValue)obj);
                }
                return false;
            }
        }

        /// <summary>
        /// Period totals for the detail grid. A period is split at a half step into two halves, and
        /// each half records new, realized and failed acceleration from progress and from revision.
        /// Pending acceleration is recorded at the start, at the half step and at the finish.
        /// </summary>
        [Serializable]
        public sealed class CumAccelPeriodTotals : IEquatable<ActivityHistograms.CumAccelPeriodTotals>, IStructuralEquatable, IComparable<ActivityHistograms.CumAccelPeriodTotals>, IComparable, IStructuralComparable
        {
            /// <summary>
            /// Fields are declared in the same order as the detail grid's headings. First come
            /// start pending and the progress figures, then half-step pending and the revision
            /// figures, then finish pending.
            /// </summary>
            internal readonly ActivityHistograms.PeriodTotalsValue _periodStartTotalAccel;
            internal readonly ActivityHistograms.PeriodTotalsValue _newAccelProgress;
            internal readonly ActivityHistograms.PeriodTotalsValue _realizedAccelProgress;
            internal readonly ActivityHistograms.PeriodTotalsValue _failedAccelProgress;
            internal readonly ActivityHistograms.PeriodTotalsValue _halfStepTotalAccel;
            internal readonly ActivityHistograms.PeriodTotalsValue _newAccelRevision;
            internal readonly ActivityHistograms.PeriodTotalsValue _realizedAccelRevision;
            internal readonly ActivityHistograms.PeriodTotalsValue _failedAccelRevision;
            internal readonly ActivityHistograms.PeriodTotalsValue _periodFinishTotalAccel;

            public ActivityHistograms.PeriodTotalsValue periodStartTotalAccel => this._periodStartTotalAccel;
            public ActivityHistograms.PeriodTotalsValue newAccelProgress => this._newAccelProgress;
            public ActivityHistograms.PeriodTotalsValue realizedAccelProgress => this._realizedAccelProgress;
            public ActivityHistograms.PeriodTotalsValue failedAccelProgress => this._failedAccelProgress;
            public ActivityHistograms.PeriodTotalsValue halfStepTotalAccel => this._halfStepTotalAccel;
            public ActivityHistograms.PeriodTotalsValue newAccelRevision => this._newAccelRevision;
            public ActivityHistograms.PeriodTotalsValue realizedAccelRevision => this._realizedAccelRevision;
            public ActivityHistograms.PeriodTotalsValue failedAccelRevision => this._failedAccelRevision;
            public ActivityHistograms.PeriodTotalsValue periodFinishTotalAccel => this._periodFinishTotalAccel;

            public CumAccelPeriodTotals(ActivityHistograms.PeriodTotalsValue periodStartTotalAccel, ActivityHistograms.PeriodTotalsValue newAccelProgress, ActivityHistograms.PeriodTotalsValue realizedAccelProgress, ActivityHistograms.PeriodTotalsValue failedAccelProgress, ActivityHistograms.PeriodTotalsValue halfStepTotalAccel, ActivityHistograms.PeriodTotalsValue newAccelRevision, ActivityHistograms.PeriodTotalsValue realizedAccelRevision, ActivityHistograms.PeriodTotalsValue failedAccelRevision, ActivityHistograms.PeriodTotalsValue periodFinishTotalAccel)
            {
                this._periodStartTotalAccel = periodStartTotalAccel;
                this._newAccelProgress = newAccelProgress;
                this._realizedAccelProgress = realizedAccelProgress;
                this._failedAccelProgress = failedAccelProgress;
                this._halfStepTotalAccel = halfStepTotalAccel;
                this._newAccelRevision = newAccelRevision;
                this._realizedAccelRevision = realizedAccelRevision;
                this._failedAccelRevision = failedAccelRevision;
                this._periodFinishTotalAccel = periodFinishTotalAccel;
            }

            public override string ToString()
            {
                return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new global::Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<ActivityHistograms.CumAccelPeriodTotals, string>, Unit, string, string, ActivityHistograms.CumAccelPeriodTotals>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Compares the nine totals in declaration order and returns the first non-zero result.
            /// periodStartTotalAccel therefore dominates, and periodFinishTotalAccel matters only
            /// when the other eight are all equal.
            /// </summary>
            public int CompareTo(ActivityHistograms.CumAccelPeriodTotals obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        int byPeriodStartTotalAccel;
                        // The typed overload passes F#'s generic comparer, while the IComparer
                        // overload forwards its own comp. PeriodTotalsValue ignores the comparer,
                        // so both overloads produce the same order.
                        IComparer genericComparer = LanguagePrimitives.GenericComparer;
                        ActivityHistograms.PeriodTotalsValue thisTotal = this.periodStartTotalAccel;
                        ActivityHistograms.PeriodTotalsValue otherTotal = obj.periodStartTotalAccel;
                        byPeriodStartTotalAccel = thisTotal.CompareTo(otherTotal, genericComparer);
                        if (byPeriodStartTotalAccel < 0)
                        {
                            return byPeriodStartTotalAccel;
                        }
                        else if (byPeriodStartTotalAccel > 0)
                        {
                            return byPeriodStartTotalAccel;
                        }
                        else
                        {
                            genericComparer = LanguagePrimitives.GenericComparer;
                            thisTotal = this.newAccelProgress;
                            otherTotal = obj.newAccelProgress;
                            int byNewAccelProgress = thisTotal.CompareTo(otherTotal, genericComparer);
                            if (byNewAccelProgress < 0)
                            {
                                return byNewAccelProgress;
                            }
                            else if (byNewAccelProgress > 0)
                            {
                                return byNewAccelProgress;
                            }
                            else
                            {
                                genericComparer = LanguagePrimitives.GenericComparer;
                                thisTotal = this.realizedAccelProgress;
                                otherTotal = obj.realizedAccelProgress;
                                int byRealizedAccelProgress = thisTotal.CompareTo(otherTotal, genericComparer);
                                if (byRealizedAccelProgress < 0)
                                {
                                    return byRealizedAccelProgress;
                                }
                                else if (byRealizedAccelProgress > 0)
                                {
                                    return byRealizedAccelProgress;
                                }
                                else
                                {
                                    genericComparer = LanguagePrimitives.GenericComparer;
                                    thisTotal = this.failedAccelProgress;
                                    otherTotal = obj.failedAccelProgress;
                                    int byFailedAccelProgress = thisTotal.CompareTo(otherTotal, genericComparer);
                                    if (byFailedAccelProgress < 0)
                                    {
                                        return byFailedAccelProgress;
                                    }
                                    else if (byFailedAccelProgress > 0)
                                    {
                                        return byFailedAccelProgress;
                                    }
                                    else
                                    {
                                        genericComparer = LanguagePrimitives.GenericComparer;
                                        thisTotal = this.halfStepTotalAccel;
                                        otherTotal = obj.halfStepTotalAccel;
                                        int byHalfStepTotalAccel = thisTotal.CompareTo(otherTotal, genericComparer);
                                        if (byHalfStepTotalAccel < 0)
                                        {
                                            return byHalfStepTotalAccel;
                                        }
                                        else if (byHalfStepTotalAccel > 0)
                                        {
                                            return byHalfStepTotalAccel;
                                        }
                                        else
                                        {
                                            genericComparer = LanguagePrimitives.GenericComparer;
                                            thisTotal = this.newAccelRevision;
                                            otherTotal = obj.newAccelRevision;
                                            int byNewAccelRevision = thisTotal.CompareTo(otherTotal, genericComparer);
                                            if (byNewAccelRevision < 0)
                                            {
                                                return byNewAccelRevision;
                                            }
                                            else if (byNewAccelRevision > 0)
                                            {
                                                return byNewAccelRevision;
                                            }
                                            else
                                            {
                                                genericComparer = LanguagePrimitives.GenericComparer;
                                                thisTotal = this.realizedAccelRevision;
                                                otherTotal = obj.realizedAccelRevision;
                                                int byRealizedAccelRevision = thisTotal.CompareTo(otherTotal, genericComparer);
                                                if (byRealizedAccelRevision < 0)
                                                {
                                                    return byRealizedAccelRevision;
                                                }
                                                else if (byRealizedAccelRevision > 0)
                                                {
                                                    return byRealizedAccelRevision;
                                                }
                                                else
                                                {
                                                    genericComparer = LanguagePrimitives.GenericComparer;
                                                    thisTotal = this.failedAccelRevision;
                                                    otherTotal = obj.failedAccelRevision;
                                                    int byFailedAccelRevision = thisTotal.CompareTo(otherTotal, genericComparer);
                                                    if (byFailedAccelRevision < 0)
                                                    {
                                                        return byFailedAccelRevision;
                                                    }
                                                    else if (byFailedAccelRevision > 0)
                                                    {
                                                        return byFailedAccelRevision;
                                                    }
                                                    else
                                                    {
                                                        genericComparer = LanguagePrimitives.GenericComparer;
                                                        thisTotal = this.periodFinishTotalAccel;
                                                        otherTotal = obj.periodFinishTotalAccel;
                                                        return thisTotal.CompareTo(otherTotal, genericComparer);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // A non-null instance sorts after a null argument, the same rule
                        // PeriodTotalsValue uses.
                        return 1;
                    }
                }
                else
                {
                    return ((obj != null) ? -1 : 0);
                }
            }

            public int CompareTo(object obj)
            {
                // The cast is to a class type: a wrong type throws InvalidCastException, while
                // null passes through and compares as smaller.
                return this.CompareTo((ActivityHistograms.CumAccelPeriodTotals)obj);
            }

            public int CompareTo(object obj, IComparer comp)
            {
                ActivityHistograms.CumAccelPeriodTotals other = (ActivityHistograms.CumAccelPeriodTotals)obj;
                if (this != null)
                {
                    if ((ActivityHistograms.CumAccelPeriodTotals)obj != null)
                    {
                        int byPeriodStartTotalAccel;
                        ActivityHistograms.PeriodTotalsValue thisTotal = this.periodStartTotalAccel;
                        ActivityHistograms.PeriodTotalsValue otherTotal = other.periodStartTotalAccel;
                        byPeriodStartTotalAccel = thisTotal.CompareTo(otherTotal, comp);
                        if (byPeriodStartTotalAccel < 0)
                        {
                            return byPeriodStartTotalAccel;
                        }
                        else if (byPeriodStartTotalAccel > 0)
                        {
                            return byPeriodStartTotalAccel;
                        }
                        else
                        {
                            thisTotal = this.newAccelProgress;
                            otherTotal = other.newAccelProgress;
                            int byNewAccelProgress = thisTotal.CompareTo(otherTotal, comp);
                            if (byNewAccelProgress < 0)
                            {
                                return byNewAccelProgress;
                            }
                            else if (byNewAccelProgress > 0)
                            {
                                return byNewAccelProgress;
                            }
                            else
                            {
                                thisTotal = this.realizedAccelProgress;
                                otherTotal = other.realizedAccelProgress;
                                int byRealizedAccelProgress = thisTotal.CompareTo(otherTotal, comp);
                                if (byRealizedAccelProgress < 0)
                                {
                                    return byRealizedAccelProgress;
                                }
                                else if (byRealizedAccelProgress > 0)
                                {
                                    return byRealizedAccelProgress;
                                }
                                else
                                {
                                    thisTotal = this.failedAccelProgress;
                                    otherTotal = other.failedAccelProgress;
                                    int byFailedAccelProgress = thisTotal.CompareTo(otherTotal, comp);
                                    if (byFailedAccelProgress < 0)
                                    {
                                        return byFailedAccelProgress;
                                    }
                                    else if (byFailedAccelProgress > 0)
                                    {
                                        return byFailedAccelProgress;
                                    }
                                    else
                                    {
                                        thisTotal = this.halfStepTotalAccel;
                                        otherTotal = other.halfStepTotalAccel;
                                        int byHalfStepTotalAccel = thisTotal.CompareTo(otherTotal, comp);
                                        if (byHalfStepTotalAccel < 0)
                                        {
                                            return byHalfStepTotalAccel;
                                        }
                                        else if (byHalfStepTotalAccel > 0)
                                        {
                                            return byHalfStepTotalAccel;
                                        }
                                        else
                                        {
                                            thisTotal = this.newAccelRevision;
                                            otherTotal = other.newAccelRevision;
                                            int byNewAccelRevision = thisTotal.CompareTo(otherTotal, comp);
                                            if (byNewAccelRevision < 0)
                                            {
                                                return byNewAccelRevision;
                                            }
                                            else if (byNewAccelRevision > 0)
                                            {
                                                return byNewAccelRevision;
                                            }
                                            else
                                            {
                                                thisTotal = this.realizedAccelRevision;
                                                otherTotal = other.realizedAccelRevision;
                                                int byRealizedAccelRevision = thisTotal.CompareTo(otherTotal, comp);
                                                if (byRealizedAccelRevision < 0)
                                                {
                                                    return byRealizedAccelRevision;
                                                }
                                                else if (byRealizedAccelRevision > 0)
                                                {
                                                    return byRealizedAccelRevision;
                                                }
                                                else
                                                {
                                                    thisTotal = this.failedAccelRevision;
                                                    otherTotal = other.failedAccelRevision;
                                                    int byFailedAccelRevision = thisTotal.CompareTo(otherTotal, comp);
                                                    if (byFailedAccelRevision < 0)
                                                    {
                                                        return byFailedAccelRevision;
                                                    }
                                                    else if (byFailedAccelRevision > 0)
                                                    {
                                                        return byFailedAccelRevision;
                                                    }
                                                    else
                                                    {
                                                        thisTotal = this.periodFinishTotalAccel;
                                                        otherTotal = other.periodFinishTotalAccel;
                                                        return thisTotal.CompareTo(otherTotal, comp);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        return 1;
                    }
                }
                else
                {
                    return ((obj != null) ? -1 : 0);
                }
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                if (this != null)
                {
                    int h = 0;
                    // The fields are mixed from periodFinishTotalAccel back to
                    // periodStartTotalAccel, each through PeriodTotalsValue's own hash. Because
                    // these are the same nine fields that Equals checks, equal totals hash alike.
                    h = -1640531527 + (this.periodFinishTotalAccel.GetHashCode(comp) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (this.failedAccelRevision.GetHashCode(comp) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (this.realizedAccelRevision.GetHashCode(comp) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (this.newAccelRevision.GetHashCode(comp) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (this.halfStepTotalAccel.GetHashCode(comp) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (this.failedAccelProgress.GetHashCode(comp) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (this.realizedAccelProgress.GetHashCode(comp) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (this.newAccelProgress.GetHashCode(comp) + ((h << 6) + (h >> 2)));
                    return -1640531527 + (this.periodStartTotalAccel.GetHashCode(comp) + ((h << 6) + (h >> 2)));
                }
                else
                {
                    return 0;
                }
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(ActivityHistograms.CumAccelPeriodTotals obj, IEqualityComparer comp)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        // Walks the nine totals in declaration order and stops at the first one
                        // that differs. comp is passed down to each PeriodTotalsValue, which
                        // ignores it.
                        if (this.periodStartTotalAccel.Equals(obj.periodStartTotalAccel, comp))
                        {
                            if (this.newAccelProgress.Equals(obj.newAccelProgress, comp))
                            {
                                if (this.realizedAccelProgress.Equals(obj.realizedAccelProgress, comp))
                                {
                                    if (this.failedAccelProgress.Equals(obj.failedAccelProgress, comp))
                                    {
                                        if (this.halfStepTotalAccel.Equals(obj.halfStepTotalAccel, comp))
                                        {
                                            if (this.newAccelRevision.Equals(obj.newAccelRevision, comp))
                                            {
                                                if (this.realizedAccelRevision.Equals(obj.realizedAccelRevision, comp))
                                                {
                                                    if (this.failedAccelRevision.Equals(obj.failedAccelRevision, comp))
                                                    {
                                                        return this.periodFinishTotalAccel.Equals(obj.periodFinishTotalAccel, comp);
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
                        return false;
                    }
                }
                else
                {
                    return (obj == null);
                }
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                ActivityHistograms.CumAccelPeriodTotals val = this;
                if (obj is ActivityHistograms.CumAccelPeriodTotals other)
                {
                    return val.Equals(other, comp);
                }
                return false;
            }

            public bool Equals(ActivityHistograms.CumAccelPeriodTotals obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        // Uses PeriodTotalsValue's typed Equals for every field, so this gives the
                        // same answer as the comparer overload.
                        if (this.periodStartTotalAccel.Equals(obj.periodStartTotalAccel))
                        {
                            if (this.newAccelProgress.Equals(obj.newAccelProgress))
                            {
                                if (this.realizedAccelProgress.Equals(obj.realizedAccelProgress))
                                {
                                    if (this.failedAccelProgress.Equals(obj.failedAccelProgress))
                                    {
                                        if (this.halfStepTotalAccel.Equals(obj.halfStepTotalAccel))
                                        {
                                            if (this.newAccelRevision.Equals(obj.newAccelRevision))
                                            {
                                                if (this.realizedAccelRevision.Equals(obj.realizedAccelRevision))
                                                {
                                                    if (this.failedAccelRevision.Equals(obj.failedAccelRevision))
                                                    {
                                                        return this.periodFinishTotalAccel.Equals(obj.periodFinishTotalAccel);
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
                        return false;
                    }
                }
                else
                {
                    return (obj == null);
                }
            }

            public override bool Equals(object obj)
            {
                if (obj is ActivityHistograms.CumAccelPeriodTotals)
                {
                    return this.Equals((ActivityHistograms.CumAccelPeriodTotals)obj);
                }
                return false;
            }
        }

        /// <summary>
        /// Everything the report computed across all periods. There are four compressed histograms,
        /// one per series. For each period there are two activity lists: activities whose pending
        /// acceleration changed, and activities whose pending acceleration stayed the same. There
        /// are also period totals for each period. The per-period arrays are indexed by period id.
        /// </summary>
        [Serializable]
        public sealed class ReportDataACD : IEquatable<ActivityHistograms.ReportDataACD>, IStructuralEquatable
        {
            /// <summary>
            /// The four series share one handle layout. An activity id finds its words in each
            /// series through that series' own histogramLookup.
            /// </summary>
            internal readonly ActivityHistograms.CompressedHistograms _histogramsACD;
            internal readonly ActivityHistograms.CompressedHistograms _histogramsCumAccel;
            internal readonly ActivityHistograms.CompressedHistograms _histogramsRealizedAccel;
            internal readonly ActivityHistograms.CompressedHistograms _histogramsFailedAccel;
            internal readonly CumAccelerationChartData _cumAccelChartData;
            /// <summary>
            /// For each period id, these activity ids become the first rows of the detail grid.
            /// initPeriodCumDetailForPeriod adds them before the unchanged ones.
            /// </summary>
            internal readonly TypedIndexArray<List<int>> _actsWithCumAccelChanges;
            /// <summary>
            /// For each period id, these activity ids are added after the changed ones. createView
            /// and setPeriod add both list counts to get the detail row count.
            /// </summary>
            internal readonly TypedIndexArray<List<int>> _actsWithUnchangedPendingCumAccel;
            /// <summary>
            /// One entry per period id. createView treats an empty array as a dataset with no
            /// period.
            /// </summary>
            internal readonly TypedIndexArray<ActivityHistograms.CumAccelPeriodTotals> _periodTotals;

            public ActivityHistograms.CompressedHistograms histogramsACD => this._histogramsACD;
            public ActivityHistograms.CompressedHistograms histogramsCumAccel => this._histogramsCumAccel;
            public ActivityHistograms.CompressedHistograms histogramsRealizedAccel => this._histogramsRealizedAccel;
            public ActivityHistograms.CompressedHistograms histogramsFailedAccel => this._histogramsFailedAccel;
            public CumAccelerationChartData cumAccelChartData => this._cumAccelChartData;
            public TypedIndexArray<List<int>> actsWithCumAccelChanges => this._actsWithCumAccelChanges;
            public TypedIndexArray<List<int>> actsWithUnchangedPendingCumAccel => this._actsWithUnchangedPendingCumAccel;
            public TypedIndexArray<ActivityHistograms.CumAccelPeriodTotals> periodTotals => this._periodTotals;

            public ReportDataACD(ActivityHistograms.CompressedHistograms histogramsACD, ActivityHistograms.CompressedHistograms histogramsCumAccel, ActivityHistograms.CompressedHistograms histogramsRealizedAccel, ActivityHistograms.CompressedHistograms histogramsFailedAccel, CumAccelerationChartData cumAccelChartData, TypedIndexArray<List<int>> actsWithCumAccelChanges, TypedIndexArray<List<int>> actsWithUnchangedPendingCumAccel, TypedIndexArray<ActivityHistograms.CumAccelPeriodTotals> periodTotals)
            {
                this._histogramsACD = histogramsACD;
                this._histogramsCumAccel = histogramsCumAccel;
                this._histogramsRealizedAccel = histogramsRealizedAccel;
                this._histogramsFailedAccel = histogramsFailedAccel;
                this._cumAccelChartData = cumAccelChartData;
                this._actsWithCumAccelChanges = actsWithCumAccelChanges;
                this._actsWithUnchangedPendingCumAccel = actsWithUnchangedPendingCumAccel;
                this._periodTotals = periodTotals;
            }

            public override string ToString()
            {
                return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new global::Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<ActivityHistograms.ReportDataACD, string>, Unit, string, string, ActivityHistograms.ReportDataACD>("%+A")).Invoke(this);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                if (this != null)
                {
                    // Delegates to hashReportDataACD, which mixes all eight fields through comp.
                    return ActivityHistograms.hashReportDataACD(comp, this, null);
                }
                return 0;
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(ActivityHistograms.ReportDataACD obj, IEqualityComparer comp)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        // Equality of the fields is delegated to equalsReportDataACD, which
                        // receives comp.
                        return ActivityHistograms.equalsReportDataACD(this, obj, comp, null);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return (obj == null);
                }
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                if (obj is ActivityHistograms.ReportDataACD other)
                {
                    return this.Equals(other, comp);
                }
                return false;
            }

            public bool Equals(ActivityHistograms.ReportDataACD obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        // Compares the eight fields in declaration order with F# generic equality
                        // and stops at the first mismatch. Unlike the IEqualityComparer overload,
                        // this one takes no comparer.
                        if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.histogramsACD, obj.histogramsACD))
                        {
                            if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.histogramsCumAccel, obj.histogramsCumAccel))
                            {
                                if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.histogramsRealizedAccel, obj.histogramsRealizedAccel))
                                {
                                    if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.histogramsFailedAccel, obj.histogramsFailedAccel))
                                    {
                                        if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.cumAccelChartData, obj.cumAccelChartData))
                                        {
                                            if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.actsWithCumAccelChanges, obj.actsWithCumAccelChanges))
                                            {
                                                if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.actsWithUnchangedPendingCumAccel, obj.actsWithUnchangedPendingCumAccel))
                                                {
                                                    return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.periodTotals, obj.periodTotals);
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
                    return (obj == null);
                }
            }

            public override bool Equals(object obj)
            {
                if (obj is ActivityHistograms.ReportDataACD)
                {
                    return this.Equals((ActivityHistograms.ReportDataACD)obj);
                }
                return false;
            }

        }

        /// <summary>
        /// Mutable working state for one activity while the series are built.
        /// getNextCumAccelFigures reads currACD and currCumAccel, and stops once
        /// currIsActivityComplete is true. The four pooled buffers collect encoded words.
        /// compressHistograms copies each buffer out, nulls the field through the matching Clear
        /// class and disposes the buffer, so the buffer fields are null after packing.
        /// </summary>
        [Serializable]
        public sealed class HistogramCreationState : IEquatable<ActivityHistograms.HistogramCreationState>, IStructuralEquatable
        {
            /// <summary>
            /// getNextCumAccelFigures reads this as the previous snapshot's ACD, so acdDecrease is
            /// currACD minus the new ACD.
            /// </summary>
            public int _currACD;
            public int _currACDInstances;
            public PooledResizeArray<int> _bufACD;
            /// <summary>
            /// Pending acceleration so far. getNextCumAccelFigures adds gains to it, takes losses
            /// from it, and moves it to realized or failed when the activity finishes.
            /// </summary>
            public int _currCumAccel;
            public int _currCumAccelInstances;
            public PooledResizeArray<int> _bufCumAccel;
            /// <summary>
            /// Once true, getNextCumAccelFigures returns (0, 0, 0, 0) for every later snapshot,
            /// whatever the ACD does.
            /// </summary>
            public bool _currIsActivityComplete;
            /// <summary>
            /// A gap counter of the kind addSparseValue takes, counting the periods since the last
            /// stored value.
            /// </summary>
            public int _instancesSinceLastRealizedAccel;
            public PooledResizeArray<int> _bufRealizedAccel;
            public int _instancesSinceLastFailedAccel;
            public PooledResizeArray<int> _bufFailedAccel;

            public int currACD { get => this._currACD; set => this._currACD = value; }
            public int currACDInstances { get => this._currACDInstances; set => this._currACDInstances = value; }
            public PooledResizeArray<int> bufACD { get => this._bufACD; set => this._bufACD = value; }
            public int currCumAccel { get => this._currCumAccel; set => this._currCumAccel = value; }
            public int currCumAccelInstances { get => this._currCumAccelInstances; set => this._currCumAccelInstances = value; }
            public PooledResizeArray<int> bufCumAccel { get => this._bufCumAccel; set => this._bufCumAccel = value; }
            public bool currIsActivityComplete { get => this._currIsActivityComplete; set => this._currIsActivityComplete = value; }
            public int instancesSinceLastRealizedAccel { get => this._instancesSinceLastRealizedAccel; set => this._instancesSinceLastRealizedAccel = value; }
            public PooledResizeArray<int> bufRealizedAccel { get => this._bufRealizedAccel; set => this._bufRealizedAccel = value; }
            public int instancesSinceLastFailedAccel { get => this._instancesSinceLastFailedAccel; set => this._instancesSinceLastFailedAccel = value; }
            public PooledResizeArray<int> bufFailedAccel { get => this._bufFailedAccel; set => this._bufFailedAccel = value; }

            public HistogramCreationState (int currACD, int currACDInstances, PooledResizeArray<int> bufACD, int currCumAccel, int currCumAccelInstances, PooledResizeArray<int> bufCumAccel, bool currIsActivityComplete, int instancesSinceLastRealizedAccel, PooledResizeArray<int> bufRealizedAccel, int instancesSinceLastFailedAccel, PooledResizeArray<int> bufFailedAccel)
            {
                this._currACD = currACD;
                this._currACDInstances = currACDInstances;
                this._bufACD = bufACD;
                this._currCumAccel = currCumAccel;
                this._currCumAccelInstances = currCumAccelInstances;
                this._bufCumAccel = bufCumAccel;
                this._currIsActivityComplete = currIsActivityComplete;
                this._instancesSinceLastRealizedAccel = instancesSinceLastRealizedAccel;
                this._bufRealizedAccel = bufRealizedAccel;
                this._instancesSinceLastFailedAccel = instancesSinceLastFailedAccel;
                this._bufFailedAccel = bufFailedAccel;
            }

            public override string ToString()
            {
                return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new global::Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<ActivityHistograms.HistogramCreationState, string>, Unit, string, string, ActivityHistograms.HistogramCreationState>("%+A")).Invoke(this);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                if (this != null)
                {
                    return ActivityHistograms.hashHistogramCreationState(comp, this, null);
                }
                return 0;
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(ActivityHistograms.HistogramCreationState obj, IEqualityComparer comp)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        // currACD and currACDInstances are checked here. The remaining fields are
                        // handed, with comp, to equalsHistogramCreationStateWithComparer.
                        if (this.currACD == obj.currACD)
                        {
                            if (this.currACDInstances == obj.currACDInstances)
                            {
                                return ActivityHistograms.equalsHistogramCreationStateWithComparer(this, obj, comp, null);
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
                        return false;
                    }
                }
                else
                {
                    return (obj == null);
                }
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                if (obj is ActivityHistograms.HistogramCreationState other)
                {
                    return this.Equals(other, comp);
                }
                return false;
            }

            public bool Equals(ActivityHistograms.HistogramCreationState obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        // Unlike the comparer overload, this overload checks only currACD before
                        // delegating, and leaves currACDInstances to equalsHistogramCreationState.
                        if (this.currACD == obj.currACD)
                        {
                            return ActivityHistograms.equalsHistogramCreationState(this, obj, null);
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
                    return (obj == null);
                }
            }

            public override bool Equals(object obj)
            {
                if (obj is ActivityHistograms.HistogramCreationState)
                {
                    return this.Equals((ActivityHistograms.HistogramCreationState)obj);
                }
                return false;
            }
        }

        /// <summary>
        /// Produces the column header text for period i from the dates of its diffed snapshots.
        /// </summary>
        [Serializable]
        internal sealed class PeriodLabelFunc : OptimizedClosures.FSharpFunc<int, DiffedSnapshots, TextFragment[]>
        {
            /// <summary>
            /// The minute offsets in each DiffedSnapshots are added to this date to produce the
            /// label dates.
            /// </summary>
            public DateTime baseDate;

            [System.Diagnostics.DebuggerNonUserCode]
            internal PeriodLabelFunc(DateTime baseDate)
            {
                this.baseDate = baseDate;
            }

            public override TextFragment[] Invoke(int periodIdx, DiffedSnapshots diff)
            {
                // The header depends only on baseDate and the start and finish offsets in diff.
                return ActivityHistograms.periodRangeTextFragments(this.baseDate, periodIdx, diff);
            }
        }

        /// <summary>
        /// Selector and clearer pairs, one pair per series, let compressHistograms pack a single
        /// series without knowing which field holds it.
        /// </summary>
        [Serializable]
        internal sealed class SelectBufACD : FSharpFunc<ActivityHistograms.HistogramCreationState, PooledResizeArray<int>>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal SelectBufACD()
            {
            }

            public override PooledResizeArray<int> Invoke(ActivityHistograms.HistogramCreationState state)
            {
                return state._bufACD;
            }

            /// <summary>
            /// The selector holds no state, so one shared instance serves every call.
            /// </summary>
            internal static readonly ActivityHistograms.SelectBufACD Instance = new ActivityHistograms.SelectBufACD();
        }

        [Serializable]
        internal sealed class ClearBufACD : FSharpFunc<ActivityHistograms.HistogramCreationState, Unit>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal ClearBufACD()
            {
            }

            public override Unit Invoke(ActivityHistograms.HistogramCreationState state)
            {
                // Writing through the property nulls the state's reference. The method returns
                // null, which is how F# represents its unit value.
                state.bufACD = null;
                return null;
            }

            internal static readonly ActivityHistograms.ClearBufACD Instance = new ActivityHistograms.ClearBufACD();
        }

        [Serializable]
        internal sealed class SelectBufCumAccel : FSharpFunc<ActivityHistograms.HistogramCreationState, PooledResizeArray<int>>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal SelectBufCumAccel()
            {
            }

            public override PooledResizeArray<int> Invoke(ActivityHistograms.HistogramCreationState state)
            {
                // Same pattern as SelectBufACD, but reads the pending-acceleration buffer.
                return state._bufCumAccel;
            }

            internal static readonly ActivityHistograms.SelectBufCumAccel Instance = new ActivityHistograms.SelectBufCumAccel();
        }

        [Serializable]
        internal sealed class ClearBufCumAccel : FSharpFunc<ActivityHistograms.HistogramCreationState, Unit>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal ClearBufCumAccel()
            {
            }

            public override Unit Invoke(ActivityHistograms.HistogramCreationState state)
            {
                // Same pattern as ClearBufACD for the pending-acceleration buffer.
                state.bufCumAccel = null;
                return null;
            }

            internal static readonly ActivityHistograms.ClearBufCumAccel Instance = new ActivityHistograms.ClearBufCumAccel();
        }

        [Serializable]
        internal sealed class SelectBufRealizedAccel : FSharpFunc<ActivityHistograms.HistogramCreationState, PooledResizeArray<int>>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal SelectBufRealizedAccel()
            {
            }

            public override PooledResizeArray<int> Invoke(ActivityHistograms.HistogramCreationState state)
            {
                // Reads the realized-acceleration buffer for compressHistograms.
                return state._bufRealizedAccel;
            }

            internal static readonly ActivityHistograms.SelectBufRealizedAccel Instance = new ActivityHistograms.SelectBufRealizedAccel();
        }

        [Serializable]
        internal sealed class ClearBufRealizedAccel : FSharpFunc<ActivityHistograms.HistogramCreationState, Unit>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal ClearBufRealizedAccel()
            {
            }

            public override Unit Invoke(ActivityHistograms.HistogramCreationState state)
            {
                state.bufRealizedAccel = null;
                return null;
            }

            internal static readonly ActivityHistograms.ClearBufRealizedAccel Instance = new ActivityHistograms.ClearBufRealizedAccel();
        }

        [Serializable]
        internal sealed class SelectBufFailedAccel : FSharpFunc<ActivityHistograms.HistogramCreationState, PooledResizeArray<int>>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal SelectBufFailedAccel()
            {
            }

            public override PooledResizeArray<int> Invoke(ActivityHistograms.HistogramCreationState state)
            {
                // Reads the failed-acceleration buffer for compressHistograms.
                return state._bufFailedAccel;
            }

            internal static readonly ActivityHistograms.SelectBufFailedAccel Instance = new ActivityHistograms.SelectBufFailedAccel();
        }

        [Serializable]
        internal sealed class ClearBufFailedAccel : FSharpFunc<ActivityHistograms.HistogramCreationState, Unit>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal ClearBufFailedAccel()
            {
            }

            public override Unit Invoke(ActivityHistograms.HistogramCreationState state)
            {
                state.bufFailedAccel = null;
                return null;
            }

            internal static readonly ActivityHistograms.ClearBufFailedAccel Instance = new ActivityHistograms.ClearBufFailedAccel();
        }

        /// <summary>
        /// Run-length state for the activity status series. The buffer is fixed at construction,
        /// and only the open run can change.
        /// </summary>
        [Serializable]
        public sealed class HistogramCreationStateActStatus : IEquatable<ActivityHistograms.HistogramCreationStateActStatus>, IStructuralEquatable
        {
            /// <summary>
            /// currValue and currInstances can be set after construction. buf is readonly, but only
            /// the reference is fixed; its contents can still grow.
            /// </summary>
            public int _currValue;
            public int _currInstances;
            internal readonly PooledResizeArray<int> _buf;

            public int currValue { get => this._currValue; set => this._currValue = value; }
            public int currInstances { get => this._currInstances; set => this._currInstances = value; }
            public PooledResizeArray<int> buf => this._buf;

            public HistogramCreationStateActStatus(int currValue, int currInstances, PooledResizeArray<int> buf)
            {
                this._currValue = currValue;
                this._currInstances = currInstances;
                this._buf = buf;
            }

            public override string ToString()
            {
                return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new global::Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<ActivityHistograms.HistogramCreationStateActStatus, string>, Unit, string, string, ActivityHistograms.HistogramCreationStateActStatus>("%+A")).Invoke(this);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                if (this != null)
                {
                    int h = 0;
                    // buf is hashed with F# generic hashing through comp, then currInstances and
                    // currValue are mixed in. These are the same three fields that Equals
                    // compares.
                    h = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this.buf) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (this.currInstances + ((h << 6) + (h >> 2)));
                    return -1640531527 + (this.currValue + ((h << 6) + (h >> 2)));
                }
                else
                {
                    return 0;
                }
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(ActivityHistograms.HistogramCreationStateActStatus obj, IEqualityComparer comp)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        if (this.currValue == obj.currValue)
                        {
                            if (this.currInstances == obj.currInstances)
                            {
                                // The comparer overload passes comp to the buffer comparison,
                                // while the typed overload uses F#'s default ER equality.
                                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, this.buf, obj.buf);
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
                        return false;
                    }
                }
                else
                {
                    return (obj == null);
                }
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                if (obj is ActivityHistograms.HistogramCreationStateActStatus other)
                {
                    return this.Equals(other, comp);
                }
                return false;
            }

            public bool Equals(ActivityHistograms.HistogramCreationStateActStatus obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        if (this.currValue == obj.currValue)
                        {
                            if (this.currInstances == obj.currInstances)
                            {
                                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.buf, obj.buf);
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
                        return false;
                    }
                }
                else
                {
                    return (obj == null);
                }
            }

            public override bool Equals(object obj)
            {
                if (obj is ActivityHistograms.HistogramCreationStateActStatus)
                {
                    return this.Equals((ActivityHistograms.HistogramCreationStateActStatus)obj);
                }
                return false;
            }
        }

        [Serializable]
        public partial class DataRepository : ISuperListBoxDynamicDataContextSource, ISuperGridBoxDataSource, IActivityHistogramsDataRepository
        {
            internal Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule;
            internal ObservableCollection<ActivityTimeSeries> timeSeries;
            internal ReportDataACD reportDataACD;
            internal CompressedHistograms histogramsActStatus;
            internal List<ActivityHistogramsTableCell> tableCellBuffer;
            internal List<SuperGridBoxCell> tableCellBuffer2;
            internal List<SuperListBoxRowDataContext> emptyDataContextBuffer;
            /// <summary>
            /// Every row whose series matches no case in selectHistogram receives this same list
            /// instance.
            /// </summary>
            internal List<int> emptyHistogram;
            /// <summary>
            /// A single pool shared by every series cache. A list freed from one series can be
            /// handed out for another, which is why the new-acceleration path clears what it pops.
            /// </summary>
            internal Stack<List<int>> histogramBufferPool;
            /// <summary>
            /// One cache per series, each keyed by activity id. A single activity can hold up to
            /// six pooled lists at once, one per cache.
            /// </summary>
            internal Dictionary<int, List<int>> loadedHistogramACDCache;
            internal Dictionary<int, List<int>> loadedHistogramCumAccelCache;
            internal Dictionary<int, List<int>> loadedHistogramActStatusCache;
            internal Dictionary<int, List<int>> loadedHistogramRealizedAccelCache;
            internal Dictionary<int, List<int>> loadedHistogramFailedAccelCache;
            internal Dictionary<int, List<int>> loadedHistogramNewAccelCache;
            /// <summary>
            /// Index into ReportDataACD's per-period arrays, used for the detail grid.
            /// </summary>
            internal int _periodId;

            public int PeriodId { get => this._periodId; set => this._periodId = value; }

            /// <summary>
            /// Decodes an activity's histogram once and then serves it from the cache. List objects
            /// are reused from histogramBufferPool to avoid allocating a new one per row. The list
            /// stays owned by the cache until returnHistogram puts it back in the pool.
            /// </summary>
            internal List<int> getHistogram(ActivityHistograms.CompressedHistograms histograms, Dictionary<int, List<int>> cache, int actId)
            {
                // On a cache hit, the same list object already given out for this activity is
                // returned, with no second decode.
                FSharpValueOption<List<int>> cached = UtilFs.General.tryFindValue<int, List<int>>(cache, actId);
                if (cached.IsSome)
                {
                    return cached.Item;
                }
                // Pop reuses a list handed back by returnHistogram. When the pool is empty, a new
                // list is created instead.
                List<int> histogram = ((this.histogramBufferPool.Count > 0) ? this.histogramBufferPool.Pop() : new List<int>());
                histograms.LoadHistogram(actId, histogram);
                // This is reached only after a cache miss, so the key is new and Add cannot throw
                // for a duplicate.
                cache.Add(actId, histogram);
                return histogram;
            }

            /// <summary>
            /// New acceleration for each column is worked out from the decoded ACD and status
            /// histograms rather than stored. Column 0 is always 0. Column k+1 is the drop in ACD
            /// from column k to column k+1 (for example 2400 to 1920 gives 480), unless the status
            /// at column k is 2; a rise or no change gives 0. The output has the same count as
            /// histogramActStatus, and histogramACD must be at least that long.
            /// </summary>
            internal List<int> getNewAccelHistogram(int actId, List<int> histogramActStatus, List<int> histogramACD)
            {
                // The cache key is actId alone, so a hit ignores the two lists passed in. Changed
                // input lists take effect only after returnHistogram removes this entry from
                // loadedHistogramNewAccelCache.
                FSharpValueOption<List<int>> cached = UtilFs.General.tryFindValue<int, List<int>>(this.loadedHistogramNewAccelCache, actId);
                if (cached.IsSome)
                {
                    return cached.Item;
                }
                List<int> newAccel = ((this.histogramBufferPool.Count > 0) ? this.histogramBufferPool.Pop() : new List<int>());
                // Clear is needed because a list taken from the pool may still hold values from a
                // previous activity.
                newAccel.Clear();
                // Column 0 has no earlier column to compare with, so its new acceleration is 0.
                newAccel.Add(0);
                int iMax;
                int col = 0;
                // The loop stops one short of the last index because each step also reads col + 1.
                // With fewer than two status entries, the loop is skipped and the result is just
                // [0].
                iMax = histogramActStatus.Count - 2;
                if (iMax >= col)
                {
                    do
                    {
                        int acd = histogramACD[col];
                        int nextAcd = histogramACD[col + 1];
                        int value;
                        // Example: ACD [2400, 1920, 1920, 2000] with status [1, 1, 1, 1] gives [0,
                        // 480, 0, 0]. The drop gives 480, and both the flat step and the rise give
                        // 0. If status[0] were 2, the first drop would also give 0.
                        if (nextAcd < acd && histogramActStatus[col] != 2)
                        {
                            value = acd - nextAcd;
                        }
                        else
                        {
                            value = 0;
                        }
                        newAccel.Add(value);
                        col++;
                    }
                    while (col != iMax + 1);
                }
                // The new list stays in loadedHistogramNewAccelCache until returnHistogram is
                // called for that cache and actId.
                this.loadedHistogramNewAccelCache.Add(actId, newAccel);
                return newAccel;
            }

            /// <summary>
            /// Sends a cached list back to the pool and removes it from the cache. Does nothing if
            /// actId was never loaded. Anyone still holding the list will see it empty and later
            /// reused.
            /// </summary>
            internal void returnHistogram(Dictionary<int, List<int>> cache, int actId)
            {
                // The lookup is by actId only, so a second call for the same id finds nothing and
                // changes nothing.
                FSharpValueOption<List<int>> cached = UtilFs.General.tryFindValue<int, List<int>>(cache, actId);
                if (cached.IsSome)
                {
                    List<int> histogram = cached.Item;
                    histogram.Clear();
                    this.histogramBufferPool.Push(histogram);
                    cache.Remove(actId);
                }
            }

            /// <summary>
            /// Column header text for each series. Any value outside the five listed cases gets an
            /// empty name.
            /// </summary>
            internal string getTimeSeriesColumnName(ActivityTimeSeries timeSeries)
            {
                switch (timeSeries)
                {
                    case ActivityTimeSeries.ACD:
                        return "ACD";
                    case ActivityTimeSeries.PendingAccel:
                        return "Pending Accel.";
                    case ActivityTimeSeries.NewAccel:
                        return "New Accel.";
                    case ActivityTimeSeries.RealizedAccel:
                        return "Realized Accel.";
                    case ActivityTimeSeries.FailedAccel:
                        return "Failed Accel.";
                    default:
                        return "";

                }
            }

            /// <summary>
            /// Returns (same as previous cell, is zero, status, text in days). Columns past the end
            /// of the histogram show as blank completed cells. A cell counts as "same" only when
            /// both its value and its status match the column before, so column 0 is never "same".
            /// </summary>
            internal Tuple<bool, bool, ActivityStatus, string> getHistogramCellValue(List<int> actStatusHistogram, List<int> histogram, int colIdx)
            {
                // Past-the-end columns report both same-as-previous and zero as true, so they look
                // like repeated empty cells.
                if (colIdx >= histogram.Count)
                {
                    return new Tuple<bool, bool, ActivityStatus, string>(true, true, ActivityStatus.Completed, "");
                }
                int value = histogram[colIdx];
                // Only histogram's length is checked above, so actStatusHistogram must have at
                // least colIdx + 1 entries.
                int status = actStatusHistogram[colIdx];
                string text;
                double days = value / (24d * 60d);
                // Example: a value of 2160 gives 1.5 days and the text "1.5". The text follows the
                // current culture's decimal separator.
                text = days.ToString("0.0");
                bool isSameAsPrevious;
                if (colIdx > 0)
                {
                    // Example: values [1440, 1440] with statuses [1, 1] make column 1 the same as
                    // column 0. Statuses [1, 3] make it different even though the values match.
                    if (histogram[colIdx - 1] == value)
                    {
                        isSameAsPrevious = actStatusHistogram[colIdx - 1] == status;
                    }
                    else
                    {
                        isSameAsPrevious = false;
                    }
                }
                else
                {
                    isSameAsPrevious = false;
                }
                // The status int is cast straight to ActivityStatus with no range check, so any
                // stored code passes through unchanged.
                return new Tuple<bool, bool, ActivityStatus, string>(isSameAsPrevious, value == 0, (ActivityStatus)status, text);
            }
        }

        /// <summary>
        /// Immutable snapshot of the report UI. setPeriod builds a new one rather than changing
        /// this one, even though it does modify the repository and the grid controller.
        /// </summary>
        [Serializable]
        public sealed class ActivityHistogramsView : IEquatable<ActivityHistograms.ActivityHistogramsView>, IStructuralEquatable
        {
            internal readonly ActivityHistograms.ReportDataACD _reportDataACD;
            internal readonly ActivityHistograms.DataRepository _repository;
            internal readonly Da.Views.ActivityHistogramsTableController _activityHistogramsController;
            internal readonly SuperGridBoxController _cumAccelDetailTableController;
            /// <summary>
            /// The number of changed plus unchanged activities at the selected period, or 0 when
            /// there are no periods.
            /// </summary>
            internal readonly int _cumAccelDetailPeriodNumRows;
            /// <summary>
            /// Null when the dataset has no period, as createView sets it.
            /// </summary>
            internal readonly ActivityHistograms.CumAccelPeriodTotals _cumAccelDetailPeriodTotals;
            /// <summary>
            /// createView passes this same collection object to the DataRepository constructor, and
            /// reorderTimeSeries moves items in it in place.
            /// </summary>
            internal readonly ObservableCollection<ActivityTimeSeries> _activeTimeSeries;
            internal readonly Types.UnifiedSchedule<ProcessedCalendar> _unifiedSchedule;
            /// <summary>
            /// The count of diffed snapshot pairs. initActivityHistograms turns it into 2 *
            /// numPeriods + 1 histogram columns.
            /// </summary>
            internal readonly int _numPeriods;

            public ActivityHistograms.ReportDataACD reportDataACD => this._reportDataACD;
            public ActivityHistograms.DataRepository repository => this._repository;
            public Da.Views.ActivityHistogramsTableController activityHistogramsController => this._activityHistogramsController;
            public SuperGridBoxController cumAccelDetailTableController => this._cumAccelDetailTableController;
            public int cumAccelDetailPeriodNumRows => this._cumAccelDetailPeriodNumRows;
            public ActivityHistograms.CumAccelPeriodTotals cumAccelDetailPeriodTotals => this._cumAccelDetailPeriodTotals;
            public ObservableCollection<ActivityTimeSeries> activeTimeSeries => this._activeTimeSeries;
            public Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule => this._unifiedSchedule;
            public int numPeriods => this._numPeriods;

            public ActivityHistogramsView(ActivityHistograms.ReportDataACD reportDataACD, ActivityHistograms.DataRepository repository, Da.Views.ActivityHistogramsTableController activityHistogramsController, SuperGridBoxController cumAccelDetailTableController, int cumAccelDetailPeriodNumRows, ActivityHistograms.CumAccelPeriodTotals cumAccelDetailPeriodTotals, ObservableCollection<ActivityTimeSeries> activeTimeSeries, Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule, int numPeriods)
            {
                this._reportDataACD = reportDataACD;
                this._repository = repository;
                this._activityHistogramsController = activityHistogramsController;
                this._cumAccelDetailTableController = cumAccelDetailTableController;
                this._cumAccelDetailPeriodNumRows = cumAccelDetailPeriodNumRows;
                this._cumAccelDetailPeriodTotals = cumAccelDetailPeriodTotals;
                this._activeTimeSeries = activeTimeSeries;
                this._unifiedSchedule = unifiedSchedule;
                this._numPeriods = numPeriods;
            }

            public override string ToString()
            {
                return global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString(new global::Microsoft.FSharp.Core.PrintfFormat<FSharpFunc<ActivityHistograms.ActivityHistogramsView, string>, Unit, string, string, ActivityHistograms.ActivityHistogramsView>("%+A")).Invoke(this);
            }

            public int GetHashCode(IEqualityComparer comp)
            {
                if (this != null)
                {
                    int h = 0;
                    // numPeriods is mixed first and reportDataACD last, covering all nine fields
                    // that Equals compares.
                    h = -1640531527 + (this.numPeriods + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (this.unifiedSchedule.GetHashCode(comp) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this.activeTimeSeries) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (this.cumAccelDetailPeriodTotals.GetHashCode(comp) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (this.cumAccelDetailPeriodNumRows + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this.cumAccelDetailTableController) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this.activityHistogramsController) + ((h << 6) + (h >> 2)));
                    h = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, this.repository) + ((h << 6) + (h >> 2)));
                    return -1640531527 + (this.reportDataACD.GetHashCode(comp) + ((h << 6) + (h >> 2)));
                }
                else
                {
                    return 0;
                }
            }

            public override int GetHashCode()
            {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            public bool Equals(ActivityHistograms.ActivityHistogramsView obj, IEqualityComparer comp)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        // Fields are checked in declaration order, returning at the first
                        // mismatch. The repository, both controllers and activeTimeSeries go
                        // through F# generic equality with comp.
                        if (this.reportDataACD.Equals(obj.reportDataACD, comp))
                        {
                            if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, this.repository, obj.repository))
                            {
                                if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, this.activityHistogramsController, obj.activityHistogramsController))
                                {
                                    if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, this.cumAccelDetailTableController, obj.cumAccelDetailTableController))
                                    {
                                        if (this.cumAccelDetailPeriodNumRows == obj.cumAccelDetailPeriodNumRows)
                                        {
                                            if (this.cumAccelDetailPeriodTotals.Equals(obj.cumAccelDetailPeriodTotals, comp))
                                            {
                                                if (LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, this.activeTimeSeries, obj.activeTimeSeries))
                                                {
                                                    if (this.unifiedSchedule.Equals(obj.unifiedSchedule, comp))
                                                    {
                                                        return this.numPeriods == obj.numPeriods;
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
                        return false;
                    }
                }
                else
                {
                    return (obj == null);
                }
            }

            public bool Equals(object obj, IEqualityComparer comp)
            {
                ActivityHistograms.ActivityHistogramsView val = this;
                if (obj is ActivityHistograms.ActivityHistogramsView other)
                {
                    return val.Equals(other, comp);
                }
                return false;
            }

            public bool Equals(ActivityHistograms.ActivityHistogramsView obj)
            {
                if (this != null)
                {
                    if (obj != null)
                    {
                        // Same field order as the comparer overload, but nested records use their
                        // typed Equals and the rest use F# ER equality.
                        if (this.reportDataACD.Equals(obj.reportDataACD))
                        {
                            if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.repository, obj.repository))
                            {
                                if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.activityHistogramsController, obj.activityHistogramsController))
                                {
                                    if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.cumAccelDetailTableController, obj.cumAccelDetailTableController))
                                    {
                                        if (this.cumAccelDetailPeriodNumRows == obj.cumAccelDetailPeriodNumRows)
                                        {
                                            if (this.cumAccelDetailPeriodTotals.Equals(obj.cumAccelDetailPeriodTotals))
                                            {
                                                if (LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(this.activeTimeSeries, obj.activeTimeSeries))
                                                {
                                                    if (this.unifiedSchedule.Equals(obj.unifiedSchedule))
                                                    {
                                                        return this.numPeriods == obj.numPeriods;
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
                        return false;
                    }
                }
                else
                {
                    return (obj == null);
                }
            }

            public override bool Equals(object obj)
            {
                if (obj is ActivityHistograms.ActivityHistogramsView)
                {
                    return this.Equals((ActivityHistograms.ActivityHistogramsView)obj);
                }
                return false;
            }
        }

        [Serializable]
        internal sealed partial class MatchTimeSeries : FSharpFunc<ActivityTimeSeries, bool>
        {
            /// <summary>
            /// Captured when the closure is built; it is the only state this closure carries.
            /// </summary>
            public ActivityTimeSeries timeSeries;

            [System.Diagnostics.DebuggerNonUserCode]
            internal MatchTimeSeries(ActivityTimeSeries timeSeries)
            {
                this.timeSeries = timeSeries;
            }
        }

        [Serializable]
        internal sealed partial class MatchTimeSeriesOther : FSharpFunc<ActivityTimeSeries, bool>
        {
            /// <summary>
            /// Same single captured series as in MatchTimeSeries.
            /// </summary>
            public ActivityTimeSeries timeSeries;

            [System.Diagnostics.DebuggerNonUserCode]
            internal MatchTimeSeriesOther(ActivityTimeSeries timeSeries)
            {
                this.timeSeries = timeSeries;
            }
        }

        [Serializable]
        public partial class CompressedHistograms
        {
            /// <summary>
            /// Stored exactly as passed to compressHistograms through its isCumulative argument.
            /// </summary>
            internal bool isCumulative;
            /// <summary>
            /// One handle per activity, indexed by activity id. compressHistograms sizes it to the
            /// schedule's activity count.
            /// </summary>
            internal TypedIndexArray<ActivityHistograms.CompressedHistogramsHandle> histogramLookup;
            /// <summary>
            /// The packed arrays. A handle's bufferIdx selects one array, and its start and length
            /// select the words.
            /// </summary>
            internal int[][] buffers;
        }

        /// <summary>
        /// ACD = working minutes already spent plus remaining duration. Elapsed time is counted
        /// from the actual start to the actual finish, or to the data date while the activity is
        /// still running. An actual start of int.MaxValue means "not started", so elapsed is 0 and
        /// ACD is just the remaining duration. For example, if 2 working days have elapsed on a
        /// 480-minute calendar day and 960 minutes remain, ACD is 1920.
        /// </summary>
        public static int computeAtCompleteDurationInputs(int dataDate, ActivityInputs activity, TypedIndexArray<ProcessedCalendar> calendars)
        {
            int elapsed;
            // int.MaxValue is the not-started marker, so any smaller actualStartR counts as
            // started.
            if (activity.actualStartR < int.MaxValue)
            {
                // calendarId indexes the raw array with no bounds check other than the CLR's own
                // array check, so it must be a valid index into calendars.
                ProcessedCalendar calendar = calendars.rawArrayUnsafe[activity.calendarId];
                // A finished activity measures elapsed time up to its actual finish. An unfinished
                // one measures up to dataDate, so its elapsed time grows as later data dates
                // arrive.
                int finish = (activity.actualFinishR < int.MaxValue) ? activity.actualFinishR : dataDate;
                elapsed = calendar.GetWorkingMinutesBetween(activity.actualStartR, finish);
            }
            else
            {
                elapsed = 0;
            }
            // Example: a not-started activity with remainingDuration 2400 gives 2400. A finished
            // one with remainingDuration 0 gives just the working minutes between its actual start
            // and finish.
            return elapsed + activity.remainingDuration;
        }

        /// <summary>
        /// Same formula as computeAtCompleteDurationInputs, but every field is read from
        /// per-snapshot arrays indexed by actId. The calendar is resolved in two steps: activity
        /// calendar id, then calendar version, then calendarIdx into calendars.
        /// </summary>
        public static int computeAtCompleteDurationSnapshot(int dataDate, int actId, TypedIndexArray<int> activityActualStarts, TypedIndexArray<int> activityActualFinishes, TypedIndexArray<int> activityRemDurations, TypedIndexArray<int> activityCalIds, TypedIndexArray<Types.UnifiedCalendarVersion> calendarVersions, TypedIndexArray<ProcessedCalendar> calendars)
        {
            int elapsed;
            // Same marker as in computeAtCompleteDurationInputs: int.MaxValue means not started.
            int actualStart = activityActualStarts.rawArrayUnsafe[actId];
            if (actualStart < int.MaxValue)
            {
                // Indexing calendars directly by the activity calendar id would pick the wrong
                // calendar. The id must first be mapped through calendarVersions.
                int calendarIdx = calendarVersions.rawArrayUnsafe[activityCalIds.rawArrayUnsafe[actId]].calendarIdx;
                ProcessedCalendar calendar = calendars.rawArrayUnsafe[calendarIdx];
                int actualFinish = activityActualFinishes.rawArrayUnsafe[actId];
                // Same finish rule: the actual finish when it is set, otherwise dataDate.
                int finish = (actualFinish < int.MaxValue) ? actualFinish : dataDate;
                elapsed = calendar.GetWorkingMinutesBetween(actualStart, finish);
            }
            else
            {
                elapsed = 0;
            }
            // The remaining duration is added for every activity, whether or not it has started.
            return elapsed + activityRemDurations.rawArrayUnsafe[actId];
        }

        internal static int hashReportDataACD(IEqualityComparer comp, ActivityHistograms.ReportDataACD @this, Unit unitVar)
        {
            int hash = 0;
            // The eight fields are mixed in reverse declaration order, periodTotals first and
            // histogramsACD last, each through F#'s generic hash with comp.
            hash = -1640531527 + ((int)LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic <TypedIndexArray<ActivityHistograms.CumAccelPeriodTotals>>(comp, @this.periodTotals) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((int)LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic <TypedIndexArray<List<int>>>(comp, @this.actsWithUnchangedPendingCumAccel) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((int)LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic <TypedIndexArray<List<int>>>(comp, @this.actsWithCumAccelChanges) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((int)LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic <CumAccelerationChartData>(comp, @this.cumAccelChartData) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((int)LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic <ActivityHistograms.CompressedHistograms>(comp, @this.histogramsFailedAccel) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((int)LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic <ActivityHistograms.CompressedHistograms>(comp, @this.histogramsRealizedAccel) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((int)LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic <ActivityHistograms.CompressedHistograms>(comp, @this.histogramsCumAccel) + ((hash << 6) + (hash >> 2)));
            return hash = -1640531527 + ((int)LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic <ActivityHistograms.CompressedHistograms>(comp, @this.histogramsACD) + ((hash << 6) + (hash >> 2)));
        }

        internal static int hashHistogramCreationState(IEqualityComparer comp, ActivityHistograms.HistogramCreationState @this, Unit unit)
        {
            int hash = 0;
            // All eleven fields are mixed from bufFailedAccel back to currACD. The pooled buffers
            // go through F#'s generic hash, ints are added directly, and the bool counts as 1 or
            // 0.
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic <PooledResizeArray<int>>(comp, @this.bufFailedAccel) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (@this.instancesSinceLastFailedAccel + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic <PooledResizeArray<int>>(comp, @this.bufRealizedAccel) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (@this.instancesSinceLastRealizedAccel + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + ((@this.currIsActivityComplete ? 1 : 0) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic <PooledResizeArray<int>>(comp, @this.bufCumAccel) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (@this.currCumAccelInstances + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (@this.currCumAccel + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic <PooledResizeArray<int>>(comp, @this.bufACD) + ((hash << 6) + (hash >> 2)));
            hash = -1640531527 + (@this.currACDInstances + ((hash << 6) + (hash >> 2)));
            return hash = -1640531527 + (@this.currACD + ((hash << 6) + (hash >> 2)));
        }

        /// <summary>
        /// Splits the change in at-complete duration between two consecutive snapshots into four
        /// figures: pending acceleration, new acceleration, realized acceleration and failed
        /// acceleration. acdDecrease is the previous ACD minus the new one, so a positive acdDecrease means the
        /// activity got shorter. A finished activity moves everything pending into realized or
        /// failed, and an unfinished one keeps it pending. Once currIsActivityComplete is set,
        /// every later step reports all zeros.
        /// </summary>
        public static Tuple<int, int, int, int> getNextCumAccelFigures(ref ActivityHistograms.HistogramCreationState actState, int acd, bool isActFinished)
        {
            // Example: currACD 2400 with acd 1920 gives acdDecrease 480, and acd 2600 would give
            // -200.
            int acdDecrease = actState.currACD - acd;
            // The tuple is always (pending, new, realized, failed). actState is only read here, so
            // the next call measures acdDecrease from whatever currACD holds at that time.
            if (actState.currIsActivityComplete)
            {
                return new Tuple<int, int, int, int>(0, 0, 0, 0);
            }
            // Finishing with no change realizes all pending acceleration. For example, with
            // currCumAccel 600 and acdDecrease 0 the result is (0, 0, 600, 0).
            if (isActFinished)
            {
                // In every finished branch, realized plus failed equals the old pending plus the
                // new figure, and pending drops to 0. Nothing that was pending is lost or counted
                // twice.
                if (acdDecrease == 0)
                {
                    return new Tuple<int, int, int, int>(0, 0, actState.currCumAccel, 0);
                }
                // Finishing with a further speed-up counts the speed-up as new acceleration and
                // also realizes it straight away, on top of what was pending. For example, with
                // pending 600 and acdDecrease 120 the result is (0, 120, 720, 0).
                if (acdDecrease > 0)
                {
                    return new Tuple<int, int, int, int>(0, acdDecrease, actState.currCumAccel + acdDecrease, 0);
                }
                // Finishing later than expected eats into the pending acceleration. Realized is
                // clamped at 0 and the lost part is reported as failed. For example, with pending
                // 600 and acdDecrease -900, realized is 0 and failed is 600. With pending 600 and acdDecrease
                // -200, realized is 400 and failed is 200. Failed can never exceed the pending
                // amount.
                int unclampedRealized = actState.currCumAccel + acdDecrease;
                int realized;
                if (0 < unclampedRealized)
                {
                    realized = unclampedRealized;
                }
                else
                {
                    realized = 0;
                }
                // With pending 0, any slowdown gives realized 0 and failed 0, so a finish can
                // never create failed acceleration from nothing.
                return new Tuple<int, int, int, int>(0, 0, realized, actState.currCumAccel - realized);
            }
            // Unfinished and unchanged, so pending carries over as is: pending 600 gives (600, 0,
            // 0, 0). In every unfinished branch, the new pending equals the old pending plus new
            // minus failed.
            if (acdDecrease == 0)
            {
                return new Tuple<int, int, int, int>(actState.currCumAccel, 0, 0, 0);
            }
            // An unfinished activity that sped up adds the gain to pending and also reports it as
            // new. For example, with pending 600 and acdDecrease 120 the result is (720, 120, 0, 0).
            if (acdDecrease > 0)
            {
                return new Tuple<int, int, int, int>(actState.currCumAccel + acdDecrease, acdDecrease, 0, 0);
            }
            // An unfinished activity that slowed down loses pending acceleration. Pending never
            // goes below 0, and whatever was lost is reported as failed.
            int unclampedPending = actState.currCumAccel + acdDecrease;
            // Example: pending 600 with acdDecrease -200 gives (400, 0, 0, 200), and acdDecrease
            // -900 gives (0, 0, 0, 600). With pending 0, a slowdown gives all zeros.
            int pending;
            if (0 < unclampedPending)
            {
                pending = unclampedPending;
            }
            else
            {
                pending = 0;
            }
            return new Tuple<int, int, int, int>(pending, 0, 0, actState.currCumAccel - pending);
        }

        /// <summary>
        /// Run-length accumulator for histograms that carry a value in every period. A repeat of
        /// the current value only extends the run. A change flushes the finished run (currInstances
        /// copies of currValue) into buf and starts a new run of 1. numBufWords grows by the 1 or 2
        /// words actually written, so it stays equal to the total size that compressHistograms
        /// later allocates for.
        /// </summary>
        public static void addRunLengthValue(PooledResizeArray<int> buf, ref int numBufWords, ref int currValue, ref int currInstances, int newValue)
        {
            // Example: with currValue 480 and currInstances 1, the inputs 480, 480, 960 write one
            // packed word for the run of three 480s. numBufWords rises by 1, leaving currValue 960
            // and currInstances 1.
            if (newValue == currValue)
            {
                // The open run is not in buf until a different value arrives, so the final run of
                // a series stays only in currValue and currInstances.
                currInstances++;
            }
            else
            {
                // The count is taken before encoding because encodeTimesAndValue can write either
                // one word or two.
                int count = buf.Count;
                ActivityHistograms.encodeTimesAndValue(buf, currInstances, currValue);
                numBufWords += buf.Count - count;
                currValue = newValue;
                currInstances = 1;
            }
        }

        /// <summary>
        /// Sparse encoder for event-style histograms where most periods are zero. Zero or negative
        /// values are not stored and only count up the gap. A positive value is stored with the
        /// number of periods skipped since the previous stored value, and the gap then resets to 0.
        /// For example, the inputs 0, 0, 5 store one record (2, 5).
        /// </summary>
        public static void addSparseValue(PooledResizeArray<int> buf, ref int numBufWords, ref int instancesSinceLast, int newValue)
        {
            // Negative values are treated the same as zero here, so they are never written.
            if (newValue > 0)
            {
                // Example: after a stored 5, the inputs 0 then 7 store (1, 7). Zeros after the
                // last positive value only raise instancesSinceLast and are never written.
                int count = buf.Count;
                ActivityHistograms.encodeTimesAndValue(buf, instancesSinceLast, newValue);
                numBufWords += buf.Count - count;
                instancesSinceLast = 0;
            }
            else
            {
                instancesSinceLast++;
            }
        }

        /// <summary>
        /// Appends one run-length record to buf: a run of "times" repeats (or gaps) followed by
        /// "value". When times &lt; 32768 and value &lt; 65536 the pair is packed into a single
        /// word with the sign bit set as a marker: bits 16..30 hold times and bits 0..15 hold
        /// value. For example, times 3 and value 480 become 0x800301E0. Any other pair is written
        /// as two plain words, times then value. A reader can tell the forms apart by the sign bit,
        /// provided times is never negative. A negative value would spill into the times bits of
        /// the packed word, so values are expected to be non-negative.
        /// </summary>
        public static void encodeTimesAndValue(PooledResizeArray<int> buf, int times, int value)
        {
            // Example of the two-word form: times 2 with value 70000 writes 2 then 70000, because
            // 70000 needs more than 16 bits. Times 40000 with value 480 is also split, because
            // times needs more than 15 bits.
            if (times < 32768 && value < 65536)
            {
                // The addition happens before the OR. Because times < 32768, times << 16 never
                // reaches bit 31, and the OR with int.MinValue is the only thing that sets the
                // marker bit.
                buf.Add((times << 16) + value | int.MinValue);
            }
            else
            {
                buf.Add(times);
                buf.Add(value);
            }
        }

        internal static TextFragment[] periodRangeTextFragments(DateTime baseDate, int idx, DiffedSnapshots diff)
        {
            // diff's start and finish dates are minute offsets from baseDate.
            int minutes = diff.startDate.minutes;
            DateTime start = baseDate.AddMinutes((double)minutes);
            minutes = diff.finishDate.minutes;
            DateTime finish = baseDate.AddMinutes((double)minutes);
            // Day and month are primary text, and the two-digit year is secondary. The backslash
            // escapes the apostrophe so it prints literally before yy rather than opening a quoted
            // section. Month names follow the current culture.
            return new global::Da.Shared.TextFragment[]
            {
                new TextFragment(start.ToString("d MMM "), TextFragmentEmphasis.Primary),
                new TextFragment(start.ToString("\\'yy"), TextFragmentEmphasis.Secondary),
                new TextFragment(" to ", TextFragmentEmphasis.Primary),
                new TextFragment(finish.ToString("d MMM "), TextFragmentEmphasis.Primary),
                new TextFragment(finish.ToString("\\'yy"), TextFragmentEmphasis.Secondary)
            };
        }

        /// <summary>
        /// Packs every activity's encoded buffer, in activity order, into a few large int arrays
        /// and records a handle (start, buffer index, length) for each activity. Each array has
        /// room for the smaller of maxBufferLength and the number of words still left, so the last
        /// array is trimmed to fit. numBufWords must equal the sum of all buffer counts, otherwise
        /// the arrays come out too small. An activity's data is never split across two arrays,
        /// which means any single buffer longer than maxBufferLength would not fit.
        /// </summary>
        internal static ActivityHistograms.CompressedHistograms compressHistograms(Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule, ActivityHistograms.HistogramCreationState[] actStates, bool isCumulative, int maxBufferLength, int numBufWords, FSharpFunc<ActivityHistograms.HistogramCreationState, PooledResizeArray<int>> bufSelector, FSharpFunc<ActivityHistograms.HistogramCreationState, Unit> bufRefClearer)
        {
            List<int[]> arrays = new List<int[]>();
            // Sized to the schedule's activity count. actStates is expected to be indexed by the
            // same activity ids, since lookup slot j takes actStates[j].
            TypedIndexArray<ActivityHistograms.CompressedHistogramsHandle> lookup = new TypedIndexArray<ActivityHistograms.CompressedHistogramsHandle>(ArrayModule.ZeroCreate<ActivityHistograms.CompressedHistogramsHandle>(unifiedSchedule.counts.activitiesCount));
            int wordsLeft = numBufWords;
            int bufferIdx = 0;
            int firstArrayLength;
            // Worked example: numBufWords 10, maxBufferLength 4 and buffer counts 3, 2, 3, 2 give
            // arrays of lengths 4, 4, 4, 2. The handles are (0,0,3), (0,1,2), (0,2,3) and (0,3,2).
            // The unused tail words of the first three arrays stay 0.
            if (wordsLeft < maxBufferLength)
            {
                firstArrayLength = wordsLeft;
            }
            else
            {
                firstArrayLength = maxBufferLength;
            }
            int[] array = ArrayModule.ZeroCreate<int>(firstArrayLength);
            int offset = 0;
            arrays.Add(array);
            // actStates is walked in index order, so activity j's handle always goes into lookup
            // slot j.
            for (int j = 0; j < actStates.Length; j++)
            {
                ActivityHistograms.HistogramCreationState state = actStates[j];
                PooledResizeArray<int> buffer = bufSelector.Invoke(state);
                // When the current array cannot hold this activity's data, a new array is started.
                // Its size is based on the words still remaining, counting this activity.
                if (offset + buffer.count > array.Length)
                {
                    bufferIdx++;
                    int nextArrayLength;
                    if (wordsLeft < maxBufferLength)
                    {
                        nextArrayLength = wordsLeft;
                    }
                    else
                    {
                        nextArrayLength = maxBufferLength;
                    }
                    array = ArrayModule.ZeroCreate<int>(nextArrayLength);
                    offset = 0;
                    arrays.Add(array);
                }
                // Only the first buffer.count words are copied, because buffer.buf is a pooled
                // array that can be longer than its count.
                ReadOnlySpan<int> readOnlySpan = new ReadOnlySpan<int>(buffer.buf, 0, buffer.count);
                // A buffer with count 0 never starts a new array; it gets a handle with length 0
                // at the current offset.
                readOnlySpan.CopyTo(new Span<int>(array, offset, buffer.count));
                // Both the buffer index and the length are narrowed to short. This assumes fewer
                // than 32768 arrays and fewer than 32768 words per activity; larger values would
                // wrap.
                lookup.rawArrayUnsafe[j] = new ActivityHistograms.CompressedHistogramsHandle(offset, (short)bufferIdx, (short)buffer.count);
                offset += buffer.count;
                // wordsLeft counts the words not yet copied, and this drives the size of the next array.
                wordsLeft -= buffer.count;
                // The reference is cleared before Dispose so the state never keeps hold of a
                // pooled array that has already gone back to the pool.
                bufRefClearer.Invoke(state);
                ((IDisposable)buffer).Dispose();
            }
            // Arguments go in the order isCumulative, the packed arrays, then the per-activity
            // lookup.
            return new ActivityHistograms.CompressedHistograms(isCumulative, arrays.ToArray(), lookup);
        }

        /// <summary>
        /// Any series that does not match a case gets the shared empty histogram. That list must
        /// never be modified.
        /// </summary>
        internal static List<int> selectHistogram(ActivityHistograms.DataRepository @this, List<int> histogramACD, List<int> histogramCumAccel, List<int> histogramRealizedAccel, List<int> histogramFailedAccel, List<int> histogramNewAccel, ActivityTimeSeries timeSeries)
        {
            // Returns the caller's list object itself, not a copy, so the row shares the cached
            // instance.
            switch (timeSeries)
            {
                case ActivityTimeSeries.ACD:
                    return histogramACD;
                case ActivityTimeSeries.PendingAccel:
                    return histogramCumAccel;
                case ActivityTimeSeries.NewAccel:
                    return histogramNewAccel;
                case ActivityTimeSeries.RealizedAccel:
                    return histogramRealizedAccel;
                case ActivityTimeSeries.FailedAccel:
                    return histogramFailedAccel;
                default:
                    return @this.emptyHistogram;
            }
        }

        /// <summary>
        /// The period detail count and totals are read at the repository's current PeriodId. That
        /// id is a period index; a dataset of one snapshot has no period, so no detail rows and no totals.
        /// </summary>
        public static ActivityHistograms.ActivityHistogramsView createView(Da.Views.ActivityHistogramsTableController activityHistogramsController, SuperGridBoxController cumAccelDetailTableController, Da.Arrows.Core.PartitionedDataset dataset, ScheduleCaching.ScheduleInputsOutputsCache scheduleCache)
        {
            // The status series is built separately from ReportDataACD and handed to the
            // repository alongside it.
            CompressedHistograms actStatusHistograms = ActivityHistograms.computeActStatusHistograms(dataset, scheduleCache);
            ReportDataACD reportDataACD = ActivityHistograms.computeReportDataACD(dataset, scheduleCache);
            ObservableCollection<ActivityTimeSeries> activeTimeSeries = new ObservableCollection<ActivityTimeSeries>();
            // Default order of an activity's sub-rows: ACD, pending, new, realized, failed.
            // reorderTimeSeries later changes this order in place.
            activeTimeSeries.Add(ActivityTimeSeries.ACD);
            activeTimeSeries.Add(ActivityTimeSeries.PendingAccel);
            activeTimeSeries.Add(ActivityTimeSeries.NewAccel);
            activeTimeSeries.Add(ActivityTimeSeries.RealizedAccel);
            activeTimeSeries.Add(ActivityTimeSeries.FailedAccel);
            ActivityHistograms.DataRepository repository = new ActivityHistograms.DataRepository(dataset.scheduleData.unifiedSchedule, reportDataACD, actStatusHistograms, activeTimeSeries);
            // activityViews is assigned after construction, before the view is returned.
            repository.activityViews = Annotations.ScheduleElementViewsModule.create(dataset.simulatedDataset.customizedDataset.dataset).activities;
            bool noPeriod = reportDataACD.periodTotals.rawArrayUnsafe.Length == 0;
            // PeriodId here is whatever the DataRepository constructor set. The same id indexes
            // both activity lists and periodTotals, so each must be longer than it.
            int cumAccelDetailPeriodNumRows = noPeriod ? 0 : reportDataACD.actsWithCumAccelChanges.rawArrayUnsafe[repository.PeriodId].Count + reportDataACD.actsWithUnchangedPendingCumAccel.rawArrayUnsafe[repository.PeriodId].Count;
            ActivityHistograms.CumAccelPeriodTotals periodTotals = noPeriod ? null : reportDataACD.periodTotals.rawArrayUnsafe[repository.PeriodId];
            Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule = dataset.scheduleData.unifiedSchedule;
            // numPeriods counts diffedSnapshotsArray, while the no-period test above reads
            // periodTotals.
            int numPeriods = dataset.snapshotData.diffedSnapshotsArray.rawArrayUnsafe.Length;
            return new ActivityHistograms.ActivityHistogramsView(reportDataACD, repository, activityHistogramsController, cumAccelDetailTableController, cumAccelDetailPeriodNumRows, periodTotals, activeTimeSeries, unifiedSchedule, numPeriods);
        }

        /// <summary>
        /// Builds the table with fixed columns followed by two histogram columns per period, Start
        /// at index 2k and Half-Step at index 2k+1, and then one Finish column at index
        /// 2*numPeriods. That gives 2*numPeriods+1 histogram columns. For example, 3 periods give
        /// columns 0 to 6, and the last one is headed "Period 3 Finish". Each activity gets one row
        /// per active series.
        /// </summary>
        public static void initActivityHistograms(ActivityHistograms.ActivityHistogramsView view)
        {
            Da.Views.ActivityHistogramsTableController activityHistogramsController = view.activityHistogramsController;
            // Init runs before any columns or rows are added, and receives the repository the
            // table reads from.
            activityHistogramsController.Init(view.repository);
            List<ActivityHistogramsTableColumnInfo> columns = new List<ActivityHistogramsTableColumnInfo>();
            columns.Add(new ActivityHistogramsTableColumnInfo(new ActivityHistogramsTableColumn(ActivityHistogramsTableColumnKind.Id, 0), "Id"));
            columns.Add(new ActivityHistogramsTableColumnInfo(new ActivityHistogramsTableColumn(ActivityHistogramsTableColumnKind.Name, 0), "Name"));
            columns.Add(new ActivityHistogramsTableColumnInfo(new ActivityHistogramsTableColumn(ActivityHistogramsTableColumnKind.Series, 0), "Series"));
            int endInc;
            int item = 0;
            // The do-while behind this guard runs for item 0 to numPeriods - 1 and is skipped when
            // numPeriods is 0. With 0 periods, only the Finish column is added, at index 0, headed
            // "Period 0 Finish".
            endInc = view.numPeriods - 1;
            if (endInc >= item)
            {
                do
                {
                    // Headers use item + 1, so periods are numbered from 1 while column indexes
                    // start at 0. The Finish column reuses numPeriods, the last period's number.
                    columns.Add(new ActivityHistogramsTableColumnInfo(new ActivityHistogramsTableColumn(ActivityHistogramsTableColumnKind.Histogram, 2 * item), PrintfModule.PrintFormatToStringThen<string>(new PrintfFormat<string, Unit, string, string, int>("Period %P() Start", new object[]
                    {
                        item + 1
                    }, null))));
                    columns.Add(new ActivityHistogramsTableColumnInfo(new ActivityHistogramsTableColumn(ActivityHistogramsTableColumnKind.Histogram, 2 * item + 1), PrintfModule.PrintFormatToStringThen<string>(new PrintfFormat<string, Unit, string, string, int>("Period %P() Half-Step", new object[]
                    {
                        item + 1
                    }, null))));
                    item++;
                }
                while (item != endInc + 1);
            }
            columns.Add(new ActivityHistogramsTableColumnInfo(new ActivityHistogramsTableColumn(ActivityHistogramsTableColumnKind.Histogram, 2 * view.numPeriods), PrintfModule.PrintFormatToStringThen<string>(new PrintfFormat<string, Unit, string, string, int>("Period %P() Finish", new object[]
            {
                view.numPeriods
            }, null))));
            // Chart comes after every histogram column.
            columns.Add(new ActivityHistogramsTableColumnInfo(new ActivityHistogramsTableColumn(ActivityHistogramsTableColumnKind.Chart, 0), "Chart"));
            // The active series count is passed with the columns and again with the rows.
            activityHistogramsController.AddColumns(columns, view.activeTimeSeries.Count);
            // Row ids are the activity ids 0 to activitiesCount - 1, in order, with none filtered
            // out.
            List<int> rows = new List<int>(view.unifiedSchedule.counts.activitiesCount);
            item = 0;
            endInc = view.unifiedSchedule.counts.activitiesCount - 1;
            if (endInc >= item)
            {
                do
                {
                    rows.Add(item);
                    item++;
                }
                while (item != endInc + 1);
            }
            activityHistogramsController.AddRows(rows, view.activeTimeSeries.Count);
        }

        /// <summary>
        /// Rebuilds the detail grid for a single period. Rows and columns are cleared first so that
        /// switching period never leaves the previous period's rows behind. Rows list the changed
        /// activities first and then the unchanged pending ones, matching the count that setPeriod
        /// stores.
        /// </summary>
        public static void initPeriodCumDetailForPeriod(int periodId, ActivityHistograms.ActivityHistogramsView view)
        {
            SuperGridBoxController cumAccelDetailTableController = view.cumAccelDetailTableController;
            cumAccelDetailTableController.Rows.Clear();
            cumAccelDetailTableController.ClearColumns();
            // The repository is set as both the cell data source and the row data-context source
            // before any rows are added.
            cumAccelDetailTableController.DataSource = view.repository;
            cumAccelDetailTableController.Rows.DynamicDataContextSource = view.repository;
            List<SuperGridBoxColumn> columns = new List<SuperGridBoxColumn>();
            Nullable<int> viewId = default(Nullable<int>);
            // Column ids are not in screen order. The two New Accel. columns use 15 and 16, while
            // their neighbours use 5 to 8 and 11 to 14.
            columns.Add(new SuperGridBoxColumn(0, "Id", new Nullable<int>(0), viewId, 0, 130.0));
            List<SuperGridBoxColumn> list2 = columns;
            int num = 1;
            string displayName = "Name";
            Nullable<int> viewId2 = new Nullable<int>(0);
            viewId = default(Nullable<int>);
            list2.Add(new SuperGridBoxColumn(num, displayName, viewId2, viewId, 0, 270.0));
            columns.Add(new SuperGridBoxColumn(2, "Period Start\nPend. Accel.", new Nullable<int>(1), new Nullable<int>(2), 1, 80.0));
            columns.Add(new SuperGridBoxColumn(5, "Δ ACD\n(Start 🠚 Half Step)", new Nullable<int>(0), new Nullable<int>(3), 2, 140.0));
            columns.Add(new SuperGridBoxColumn(15, "New\nAccel.", new Nullable<int>(2), new Nullable<int>(4), 1, 80.0));
            columns.Add(new SuperGridBoxColumn(6, "Realized\nAccel.", new Nullable<int>(3), new Nullable<int>(5), 1, 80.0));
            columns.Add(new SuperGridBoxColumn(7, "Failed\nAccel.", new Nullable<int>(4), new Nullable<int>(6), 1, 80.0));
            columns.Add(new SuperGridBoxColumn(8, "Half Step\nPend. Accel.", new Nullable<int>(1), new Nullable<int>(7), 1, 80.0));
            columns.Add(new SuperGridBoxColumn(11, "Δ ACD\n(Half Step 🠚 Finish)", new Nullable<int>(0), new Nullable<int>(8), 2, 140.0));
            columns.Add(new SuperGridBoxColumn(16, "New\nAccel.", new Nullable<int>(5), new Nullable<int>(9), 1, 80.0));
            columns.Add(new SuperGridBoxColumn(12, "Realized\nAccel.", new Nullable<int>(6), new Nullable<int>(10), 1, 80.0));
            columns.Add(new SuperGridBoxColumn(13, "Failed\nAccel.", new Nullable<int>(7), new Nullable<int>(11), 1, 80.0));
            columns.Add(new SuperGridBoxColumn(14, "Period Finish\nPend. Accel.", new Nullable<int>(1), new Nullable<int>(12), 1, 80.0));
            cumAccelDetailTableController.AddColumns(columns);
            // periodId indexes the per-period arrays directly, so a value outside their range
            // throws IndexOutOfRangeException.
            List<int> changedActs = view.reportDataACD.actsWithCumAccelChanges.rawArrayUnsafe[periodId];
            List<int> unchangedActs = view.reportDataACD.actsWithUnchangedPendingCumAccel.rawArrayUnsafe[periodId];
            List<SuperListBoxItem> rows = new List<SuperListBoxItem>(changedActs.Count + unchangedActs.Count);
            foreach (int actId in changedActs)
            {
                // Each row carries only the activity id. Its text is empty and its boolean flags
                // are false.
                rows.Add(new SuperListBoxItem(actId, "", default(Nullable<int>), 0, false, false, false, false, false));
            }
            foreach (int actId in unchangedActs)
            {
                rows.Add(new SuperListBoxItem(actId, "", default(Nullable<int>), 0, false, false, false, false, false));
            }
            cumAccelDetailTableController.Rows.AddRange(rows);
        }

        /// <summary>
        /// The repository's PeriodId is set before the grid is rebuilt, because the grid pulls its
        /// cell data from the repository using that id.
        /// </summary>
        public static ActivityHistograms.ActivityHistogramsView setPeriod(ActivityHistograms.ActivityHistogramsView view, int periodId)
        {
            view.repository.PeriodId = periodId;
            ActivityHistograms.initPeriodCumDetailForPeriod(periodId, view);
            // The row count is recomputed the same way createView does it. periodTotals is indexed
            // without createView's empty check, so periodId must be a valid period.
            return new ActivityHistograms.ActivityHistogramsView(view.reportDataACD, view.repository, view.activityHistogramsController, view.cumAccelDetailTableController, view.reportDataACD.actsWithCumAccelChanges.rawArrayUnsafe[periodId].Count + view.reportDataACD.actsWithUnchangedPendingCumAccel.rawArrayUnsafe[periodId].Count, view.reportDataACD.periodTotals.rawArrayUnsafe[periodId], view.activeTimeSeries, view.unifiedSchedule, view.numPeriods);
        }

        /// <summary>
        /// Moves a series in the shared activeTimeSeries collection and then refreshes, so every
        /// row re-reads its series in the new order.
        /// </summary>
        public static void reorderTimeSeries(ActivityHistograms.ActivityHistogramsView view, ActivityTimeSeriesReorderedEventArgs args)
        {
            // Counts each reorder under this name.
            Framework.Log.IncrementCounter("time series re-order");
            // The series is read before RemoveAt, and NewIndex applies to the shortened list.
            // Moving index 0 to 2 in [A, B, C, D] gives [B, C, A, D].
            ActivityTimeSeries series = view.activeTimeSeries[args.OldIndex];
            view.activeTimeSeries.RemoveAt(args.OldIndex);
            view.activeTimeSeries.Insert(args.NewIndex, series);
            view.activityHistogramsController.Refresh();
        }
    }
}
