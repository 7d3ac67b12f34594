/*
 * Parses the nested clndr_data text in two stages: parseNode builds a tree of Node by recursive
 * descent, moving one shared position index passed by ref, then parse looks up DaysOfWeek and
 * Exceptions anywhere in that tree and turns their children into sorted shift arrays. Weekday
 * slots start empty, so a day absent from the text has no work. Exceptions are dated from dayZero
 * and sorted by date before the Calendar is built with the hours-per-day factor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Drarotro.Xer
{
    /// <summary>
    /// Reads the clndr_data field of the CALENDAR table: nested nodes written
    /// (index||name(attributes)(children)), e.g.
    /// (0||CalendarData()((0||DaysOfWeek()((0||2()((0||0(s|08:00|f|16:00)()))) ...))
    /// (0||Exceptions()((0||0(d|45678)()) ...)))). Days of the week are 1 (Sunday) to 7; an
    /// exception's d is a day number counted from 1899-12-30, and its shifts (none for a
    /// non-working day) replace those of its weekday.
    /// </summary>
    public static class CalendarData
    {
        /// <summary>
        /// Day 0 of the exception numbering; d=1 gives 1899-12-31.
        /// </summary>
        private static readonly DateTime dayZero = new DateTime(1899, 12, 30);

        /// <summary>One node of the nested text.</summary>
        private sealed class Node
        {
            public string Name;
            public string Attributes;
            public List<Node> Children = new List<Node>();
        }

        /// <summary>
        /// The calendar that clndr_data describes. Throws FormatException when the text does not
        /// have the nested form.
        /// </summary>
        public static Calendar parse(string clndrData, double hoursPerDay)
        {
            // Every parse step shares position by ref, reads from it and leaves it just past what
            // it consumed.
            int position = 0;
            var roots = new List<Node>();
            skipBlank(clndrData, ref position);
            // The top level may hold several nodes; each must be a complete bracketed node or
            // parseNode throws.
            while (position < clndrData.Length)
            {
                roots.Add(parseNode(clndrData, ref position));
                skipBlank(clndrData, ref position);
            }
            var standardShifts = new WorkShift[7][];
            for (int d = 0; d < 7; d++)
            {
                standardShifts[d] = new WorkShift[0];
            }
            // find searches depth first, so the first DaysOfWeek at any depth is used.
            Node daysOfWeek = find(roots, "DaysOfWeek");
            if (daysOfWeek == null)
            {
                throw new FormatException("clndr_data has no DaysOfWeek");
            }
            foreach (Node day in daysOfWeek.Children)
            {
                // NumberStyles.None rejects signs and spaces; day 1 fills slot 0 and day 7 slot 6,
                // and a repeated day replaces the earlier entry.
                if (!int.TryParse(day.Name, NumberStyles.None, CultureInfo.InvariantCulture, out int dayNumber) || dayNumber < 1 || dayNumber > 7)
                {
                    throw new FormatException($"clndr_data: day of week '{day.Name}'");
                }
                standardShifts[dayNumber - 1] = shifts(day);
            }
            var exceptions = new List<CalendarException>();
            Node exceptionsNode = find(roots, "Exceptions");
            // Text without an Exceptions node gives a calendar with no exceptions.
            if (exceptionsNode != null)
            {
                foreach (Node exception in exceptionsNode.Children)
                {
                    string day = attribute(exception.Attributes, "d");
                    if (day == null || !int.TryParse(day, NumberStyles.None, CultureInfo.InvariantCulture, out int dayNumber))
                    {
                        throw new FormatException($"clndr_data: exception without a day number ({exception.Attributes})");
                    }
                    // For example d=2 gives 1900-01-01; the shifts come from the exception's own
                    // children, so one with no children is a non-working day.
                    exceptions.Add(new CalendarException(dayZero.AddDays(dayNumber), shifts(exception)));
                }
            }
            // List.Sort is unstable, so two exceptions on the same date keep no fixed relative
            // order.
            exceptions.Sort((a, b) => a.Date.CompareTo(b.Date));
            return new Calendar(standardShifts, exceptions.ToArray(), new TimeConversionFactors(hoursPerDay));
        }

        private static WorkShift[] shifts(Node parent)
        {
            var result = new List<WorkShift>();
            foreach (Node shift in parent.Children)
            {
                string start = attribute(shift.Attributes, "s");
                string finish = attribute(shift.Attributes, "f");
                if (start == null || finish == null)
                {
                    throw new FormatException($"clndr_data: shift without s and f ({shift.Attributes})");
                }
                TimeSpan startTime = time(start);
                TimeSpan finishTime = time(finish);
                // A shift that ends at midnight is written 00:00.
                if (finishTime <= startTime)
                {
                    // Equal start and finish, such as 08:00 and 08:00, becomes a 24-hour shift;
                    // 22:00 to 06:00 becomes 22:00 to 30:00.
                    finishTime = finishTime.Add(TimeSpan.FromDays(1));
                }
                result.Add(new WorkShift(startTime, finishTime));
            }
            // Shifts are returned ordered by start time, whatever order the text lists them in.
            result.Sort((a, b) => a.Start.CompareTo(b.Start));
            return result.ToArray();
        }

        private static TimeSpan time(string text)
        {
            string[] parts = text.Split(':');
            // Accepts hours up to 24 and minutes up to 59, so 24:30 gives a TimeSpan longer than
            // one day.
            if (parts.Length != 2
                || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int hours)
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int minutes)
                || hours > 24 || minutes > 59)
            {
                throw new FormatException($"clndr_data: time '{text}'");
            }
            return new TimeSpan(hours, minutes, 0);
        }

        /// <summary>The value after key in "key|value|key|value", or null.</summary>
        private static string attribute(string attributes, string key)
        {
            string[] parts = attributes.Split('|');
            // A trailing key without a value is ignored; keys and values are trimmed, so
            // "s|08:00|f|16:00" with key f gives 16:00.
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                if (parts[i].Trim() == key)
                {
                    return parts[i + 1].Trim();
                }
            }
            return null;
        }

        private static Node find(List<Node> nodes, string name)
        {
            foreach (Node node in nodes)
            {
                if (node.Name == name)
                {
                    return node;
                }
                Node found = find(node.Children, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        private static Node parseNode(string text, ref int position)
        {
            expect(text, ref position, '(');
            // The index written before || is skipped and never read.
            int separator = text.IndexOf("||", position, StringComparison.Ordinal);
            if (separator < 0)
            {
                throw new FormatException($"clndr_data: no || after position {position}");
            }
            position = separator + 2;
            int open = text.IndexOf('(', position);
            if (open < 0)
            {
                throw new FormatException($"clndr_data: node without attributes at position {position}");
            }
            // The name is the trimmed text up to the first '(' after ||; the attributes run to the
            // next ')', so they cannot themselves contain ')'.
            var node = new Node { Name = text.Substring(position, open - position).Trim() };
            position = open + 1;
            int close = text.IndexOf(')', position);
            if (close < 0)
            {
                throw new FormatException($"clndr_data: unclosed attributes at position {position}");
            }
            node.Attributes = text.Substring(position, close - position);
            position = close + 1;
            skipBlank(text, ref position);
            // The children list needs its own brackets even when it is empty, written ().
            expect(text, ref position, '(');
            skipBlank(text, ref position);
            // Children are parsed recursively for as long as the next non-blank character is '('.
            while (position < text.Length && text[position] == '(')
            {
                node.Children.Add(parseNode(text, ref position));
                skipBlank(text, ref position);
            }
            expect(text, ref position, ')');
            skipBlank(text, ref position);
            // This bracket closes the one read by the first expect of this node.
            expect(text, ref position, ')');
            return node;
        }

        private static void expect(string text, ref int position, char c)
        {
            // Blanks before the expected character are skipped; on failure the message reports
            // where reading stopped.
            skipBlank(text, ref position);
            if (position >= text.Length || text[position] != c)
            {
                throw new FormatException($"clndr_data: '{c}' expected at position {position}");
            }
            position++;
        }

        /// <summary>Skips spaces, line breaks and the 0x7F marks that exports put in their place.</summary>
        private static void skipBlank(string text, ref int position)
        {
            // Every character from code 0 to the space counts as blank.
            while (position < text.Length && (text[position] <= ' ' || text[position] == '\x7f'))
            {
                position++;
            }
        }
    }
}
