using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Drarotro.Xer
{
    /// <summary>
    /// An XER file that cannot be read: the message names the file, and the table and line where
    /// that is known.
    /// </summary>
    [Serializable]
    public sealed class XerFormatException : Exception
    {
        public XerFormatException(string filePath, string message)
            : base($"{filePath}: {message}")
        {
            this.Detail = message;
        }

        /// <summary>The message without the file name.</summary>
        public string Detail { get; }
    }

    /// <summary>
    /// One table of an XER file: its field names (the %F line) and its rows (the %R lines), each
    /// row holding one value per field.
    /// </summary>
    public sealed class XerTable
    {
        private readonly Dictionary<string, int> fieldIndexes;

        public XerTable(string name, string[] fields, List<string[]> rows)
        {
            this.Name = name;
            this.Fields = fields;
            this.Rows = rows;
            fieldIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < fields.Length; i++)
            {
                fieldIndexes[fields[i]] = i;
            }
        }

        public string Name { get; }
        public string[] Fields { get; }
        public List<string[]> Rows { get; }

        /// <summary>The position of a field, or -1 when the table has no such field.</summary>
        public int IndexOf(string field)
        {
            return fieldIndexes.TryGetValue(field, out int index) ? index : -1;
        }
    }

    /// <summary>
    /// The tables of one XER file, by name.
    /// </summary>
    public sealed class XerFile
    {
        public XerFile(string path, string[] header, Dictionary<string, XerTable> tables)
        {
            this.Path = path;
            this.Header = header;
            this.Tables = tables;
        }

        public string Path { get; }

        /// <summary>The values of the ERMHDR line after its first one (version, export date, ...).</summary>
        public string[] Header { get; }

        public Dictionary<string, XerTable> Tables { get; }

        /// <summary>The table of that name, or null when the file has none.</summary>
        public XerTable TryGetTable(string name)
        {
            return Tables.TryGetValue(name, out XerTable table) ? table : null;
        }
    }

    /// <summary>
    /// Reads the Primavera P6 text export: an ERMHDR line, then for each table a %T line with its
    /// name, one %F line with its fields and %R lines with its rows, all tab-separated, and a final
    /// %E line.
    /// </summary>
    public static class XerReader
    {
        /// <summary>Reads every table of the file.</summary>
        public static XerFile read(string path, Encoding encoding)
        {
            return readTables(path, encoding, null);
        }

        /// <summary>
        /// Reads the file, keeping the rows of the named tables only (all tables when tableNames is
        /// null). Every table is still checked for its form.
        /// </summary>
        public static XerFile readTables(string path, Encoding encoding, string[] tableNames)
        {
            try
            {
                using (var reader = new StreamReader(path, encoding, true))
                {
                    return parse(path, reader, tableNames);
                }
            }
            catch (IOException e)
            {
                throw new XerFormatException(path, e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new XerFormatException(path, e.Message);
            }
        }

        /// <summary>Reads XER text; path is used in error messages and kept in the result.</summary>
        public static XerFile parse(string path, TextReader reader, string[] tableNames)
        {
            HashSet<string> wanted = tableNames == null ? null : new HashSet<string>(tableNames, StringComparer.Ordinal);
            var tables = new Dictionary<string, XerTable>(StringComparer.Ordinal);
            string[] header = null;
            string tableName = null;
            string[] fields = null;
            List<string[]> rows = null;
            bool keepRows = false;
            bool ended = false;
            int lineNumber = 0;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                lineNumber++;
                if (line.Length == 0)
                {
                    continue;
                }
                string[] values = line.Split('\t');
                string code = values[0];
                if (header == null)
                {
                    if (code != "ERMHDR")
                    {
                        throw new XerFormatException(path, "not an XER file: the first line is not ERMHDR");
                    }
                    header = tail(values);
                    continue;
                }
                if (ended)
                {
                    throw new XerFormatException(path, $"line {lineNumber}: text after %E");
                }
                switch (code)
                {
                    case "%T":
                        if (tableName != null && fields == null)
                        {
                            throw new XerFormatException(path, $"table {tableName}: no %F line");
                        }
                        if (values.Length < 2 || values[1].Length == 0)
                        {
                            throw new XerFormatException(path, $"line {lineNumber}: %T without a table name");
                        }
                        tableName = values[1];
                        if (tables.ContainsKey(tableName))
                        {
                            throw new XerFormatException(path, $"table {tableName}: appears twice");
                        }
                        fields = null;
                        keepRows = wanted == null || wanted.Contains(tableName);
                        rows = new List<string[]>();
                        break;
                    case "%F":
                        if (tableName == null)
                        {
                            throw new XerFormatException(path, $"line {lineNumber}: %F outside a table");
                        }
                        if (fields != null)
                        {
                            throw new XerFormatException(path, $"table {tableName}, line {lineNumber}: a second %F line");
                        }
                        fields = tail(values);
                        if (keepRows)
                        {
                            tables.Add(tableName, new XerTable(tableName, fields, rows));
                        }
                        break;
                    case "%R":
                        if (fields == null)
                        {
                            throw new XerFormatException(path, tableName == null
                                ? $"line {lineNumber}: %R outside a table"
                                : $"table {tableName}, line {lineNumber}: %R before %F");
                        }
                        if (values.Length - 1 > fields.Length)
                        {
                            throw new XerFormatException(path, $"table {tableName}, line {lineNumber}: {values.Length - 1} values for {fields.Length} fields");
                        }
                        if (keepRows)
                        {
                            // Exports may leave out trailing empty values; they read as empty.
                            var row = new string[fields.Length];
                            Array.Copy(values, 1, row, 0, values.Length - 1);
                            for (int i = values.Length - 1; i < row.Length; i++)
                            {
                                row[i] = "";
                            }
                            rows.Add(row);
                        }
                        break;
                    case "%E":
                        if (tableName != null && fields == null)
                        {
                            throw new XerFormatException(path, $"table {tableName}: no %F line");
                        }
                        ended = true;
                        break;
                    default:
                        throw new XerFormatException(path, tableName == null
                            ? $"line {lineNumber}: unexpected line"
                            : $"table {tableName}, line {lineNumber}: unexpected line");
                }
            }
            if (header == null)
            {
                throw new XerFormatException(path, "the file is empty");
            }
            if (!ended)
            {
                throw new XerFormatException(path, tableName == null
                    ? "the file ends without %E"
                    : $"table {tableName}: the file ends without %E");
            }
            return new XerFile(path, header, tables);
        }

        private static string[] tail(string[] values)
        {
            var result = new string[values.Length - 1];
            Array.Copy(values, 1, result, 0, result.Length);
            return result;
        }
    }
}
