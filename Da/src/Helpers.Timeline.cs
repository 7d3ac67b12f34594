using System;
using System.Globalization;

namespace Da
{
    public static partial class Helpers
    {
        /// <summary>A date and time as the panes show it, e.g. "Mon 15-Jan-24 08:00".</summary>
        public static string getNiceDateTimeString(DateTime date)
        {
            return date.ToString("ddd d-MMM-yy HH:mm", CultureInfo.CurrentCulture);
        }
    }
}
