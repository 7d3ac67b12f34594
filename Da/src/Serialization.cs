/*
 * Converts pane states, Gantt column lists, cases of field-less unions, flags and filter sets to
 * short text and back. Sizes and widths are written with the round-trip "R" format and parsed in
 * the invariant culture, so a value written under one locale reads back unchanged under another.
 * Readers give ValueNone for malformed text, and Filters reuses Case by matching names against
 * GanttFilter.All.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.FSharp.Core;

/// <summary>
/// The text forms of the layout and display settings that the program keeps in the store's global
/// settings (an F# module). Each deserialize gives ValueNone for text it cannot read, so a damaged
/// setting falls back to the default.
/// </summary>
public static class Serialization
{
    /// <summary>A pane as "open;size" ("1;250.5").</summary>
    public static class ScreenPaneState
    {
        public static string serialize(Da.Shared.ScreenPaneState state)
        {
            // Example: expanded at 250.5 gives "1;250.5"; "R" keeps every digit the double needs,
            // so the size reads back equal under ScreenPaneState.Equals.
            return (state.IsExpanded ? "1" : "0") + ";" + state.Size.ToString("R", CultureInfo.InvariantCulture);
        }

        public static FSharpValueOption<Da.Shared.ScreenPaneState> deserialize(string text)
        {
            string[] parts = text.Split(';');
            // Exactly two parts and a first part of "0" or "1" are required, so "1;250;x" and
            // "yes;250" give ValueNone, and the invariant parse rejects a comma decimal such as
            // "1;250,5".
            if (parts.Length == 2 && (parts[0] == "0" || parts[0] == "1")
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double size))
            {
                return FSharpValueOption<Da.Shared.ScreenPaneState>.NewValueSome(new Da.Shared.ScreenPaneState(parts[0] == "1", size));
            }
            return FSharpValueOption<Da.Shared.ScreenPaneState>.ValueNone;
        }
    }

    /// <summary>The Gantt's columns, one "name&lt;tab&gt;width" line each.</summary>
    public static class GanttColumns
    {
        public static string serialize(Da.Shared.GanttColumns columns)
        {
            var lines = new List<string>();
            foreach (Da.Shared.GanttColumn column in columns.Columns)
            {
                // The tab separates name from width and "\n" separates columns, so a name holding
                // either character would not read back as written.
                lines.Add(column.Name + "\t" + column.Width.ToString("R", CultureInfo.InvariantCulture));
            }
            return string.Join("\n", lines);
        }

        public static FSharpValueOption<Da.Shared.GanttColumns> deserialize(string text)
        {
            var columns = new List<Da.Shared.GanttColumn>();
            // Empty lines are dropped, so a trailing newline does no harm, but one line without
            // exactly one tab and a readable width rejects the whole text.
            foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 2 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double width))
                {
                    return FSharpValueOption<Da.Shared.GanttColumns>.ValueNone;
                }
                columns.Add(new Da.Shared.GanttColumn(parts[0], width));
            }
            // No usable line, as with empty text, gives ValueNone rather than an empty column
            // list.
            return columns.Count == 0
                ? FSharpValueOption<Da.Shared.GanttColumns>.ValueNone
                : FSharpValueOption<Da.Shared.GanttColumns>.NewValueSome(new Da.Shared.GanttColumns(columns.ToArray()));
        }
    }

    /// <summary>A case of a union without fields, by its name.</summary>
    public static class Case
    {
        public static string serialize(object unionCase) => unionCase.ToString();

        /// <summary>
        /// Compares text ordinally with each case's ToString in the order of all and returns the
        /// first match: "Gantt" with Screen.All gives Screen.Gantt, while "gantt" gives ValueNone.
        /// </summary>
        public static FSharpValueOption<T> deserialize<T>(string text, T[] all)
        {
            foreach (T unionCase in all)
            {
                if (unionCase.ToString() == text)
                {
                    return FSharpValueOption<T>.NewValueSome(unionCase);
                }
            }
            return FSharpValueOption<T>.ValueNone;
        }
    }

    /// <summary>A flag as "true" or "false".</summary>
    public static class Flag
    {
        public static string serialize(bool flag) => flag ? "true" : "false";

        /// <summary>
        /// Only these exact lowercase words read back; "True", as bool.ToString writes it, gives
        /// ValueNone.
        /// </summary>
        public static FSharpValueOption<bool> deserialize(string text) =>
            text == "true" ? FSharpValueOption<bool>.NewValueSome(true)
            : text == "false" ? FSharpValueOption<bool>.NewValueSome(false)
            : FSharpValueOption<bool>.ValueNone;
    }

    /// <summary>A set of filters as their names, comma-separated.</summary>
    public static class Filters
    {
        /// <summary>
        /// string.Join calls each filter's ToString, giving names such as "Critical,Milestones"
        /// that Case.deserialize can match.
        /// </summary>
        public static string serialize(IEnumerable<Da.Shared.GanttFilter> filters) => string.Join(",", filters);

        public static FSharpValueOption<Da.Shared.GanttFilter[]> deserialize(string text)
        {
            var filters = new List<Da.Shared.GanttFilter>();
            // Unlike GanttColumns, empty text gives ValueSome with an empty array; one unknown
            // name rejects the whole text, and a repeated name is kept twice.
            foreach (string name in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                FSharpValueOption<Da.Shared.GanttFilter> filter = Case.deserialize(name, Da.Shared.GanttFilter.All);
                if (filter.IsNone)
                {
                    return FSharpValueOption<Da.Shared.GanttFilter[]>.ValueNone;
                }
                filters.Add(filter.Value);
            }
            return FSharpValueOption<Da.Shared.GanttFilter[]>.NewValueSome(filters.ToArray());
        }
    }
}
