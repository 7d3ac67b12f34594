/*
 * Timeline helpers that turn minute offsets into dates, order (id, contributor context) pairs by
 * their nullable driving dates, and wrap each pair as a list box item.
 */
using System;
using Microsoft.FSharp.Core;
using Controls;
using Da.Shared;

namespace Da
{
    public static partial class TimelineDetails
    {
        /// Maps minutes on the real timeline to a date counted from the base date
        internal static FSharpFunc<int, DateTime> realTimeToDate(DateTime baseDate)
        {
            // The base date is captured, so 90 minutes gives the base date plus 1 h 30.
            return FuncConvert.FromFunc<int, DateTime>(realTimeMin => baseDate.AddMinutes(realTimeMin));
        }

        /// Latest after-driving date first
        internal static int compareByAfterDrivingDateDescending(ValueTuple<int, ExternalEarlyStartContributorDataContext> x, ValueTuple<int, ExternalEarlyStartContributorDataContext> y)
        {
            // Negating the comparison reverses the order; since null compares below any date,
            // entries without a date sort last.
            return -Nullable.Compare<DateTime>(x.Item2.AfterDrivingDate, y.Item2.AfterDrivingDate);
        }

        /// Latest before-driving date first
        internal static int compareByBeforeDrivingDateDescending(ValueTuple<int, ExternalEarlyStartContributorDataContext> x, ValueTuple<int, ExternalEarlyStartContributorDataContext> y)
        {
            return -Nullable.Compare<DateTime>(x.Item2.BeforeDrivingDate, y.Item2.BeforeDrivingDate);
        }

        /// <summary>
        /// The list position and the pair's id are passed as separate arguments, so sorting before
        /// this call decides each item's index.
        /// </summary>
        internal static SuperListBoxItem toSuperListBoxItem(int idx, ValueTuple<int, ExternalEarlyStartContributorDataContext> entry)
        {
            int id = entry.Item1;
            ExternalEarlyStartContributorDataContext context = entry.Item2;
            return new SuperListBoxItem(idx, context, null, id, false, false, false, false, false);
        }
    }
}
