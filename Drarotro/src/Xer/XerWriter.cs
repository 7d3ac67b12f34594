using System.IO;

namespace Drarotro.Xer
{
    /// <summary>
    /// Writes tables in the form XerReader reads: the ERMHDR line, each table as %T, %F and its %R
    /// rows, and %E.
    /// </summary>
    public static class XerWriter
    {
        public static void write(TextWriter writer, XerFile file)
        {
            writeLine(writer, "ERMHDR", file.Header);
            foreach (XerTable table in file.Tables.Values)
            {
                writer.Write("%T\t");
                writer.Write(table.Name);
                writer.Write("\r\n");
                writeLine(writer, "%F", table.Fields);
                foreach (string[] row in table.Rows)
                {
                    writeLine(writer, "%R", row);
                }
            }
            writer.Write("%E\r\n");
        }

        private static void writeLine(TextWriter writer, string code, string[] values)
        {
            writer.Write(code);
            foreach (string value in values)
            {
                writer.Write('\t');
                writer.Write(value);
            }
            writer.Write("\r\n");
        }
    }
}
