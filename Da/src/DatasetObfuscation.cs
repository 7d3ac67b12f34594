using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Drarotro.Xer;

namespace Da
{
    /// <summary>Rewrites XER files with their names and codes replaced (an F# module).</summary>
    public static class DatasetObfuscation
    {
        public const string LogFileName = "obfuscation-log.txt";

        /// <summary>
        /// The fields replaced (table, field, what the replacements are called). One value gets
        /// one replacement in every file of a run, so the snapshots of a project still match.
        /// </summary>
        private static readonly string[][] obfuscatedFields =
        {
            new[] { "PROJECT", "proj_short_name", "PROJ-" },
            new[] { "PROJWBS", "wbs_short_name", "W" },
            new[] { "PROJWBS", "wbs_name", "WBS " },
            new[] { "TASK", "task_code", "A" },
            new[] { "TASK", "task_name", "Activity " },
            new[] { "CALENDAR", "clndr_name", "Calendar " },
            new[] { "RSRC", "rsrc_short_name", "R" },
            new[] { "RSRC", "rsrc_name", "Resource " },
            new[] { "ROLES", "role_short_name", "RL" },
            new[] { "ROLES", "role_name", "Role " },
            new[] { "ACCOUNT", "acct_short_name", "C" },
            new[] { "ACCOUNT", "acct_name", "Account " },
            new[] { "OBS", "obs_name", "OBS " },
            new[] { "ACTVTYPE", "actv_code_type", "Code Type " },
            new[] { "ACTVCODE", "short_name", "V" },
            new[] { "ACTVCODE", "actv_code_name", "Code Value " },
            new[] { "UDFTYPE", "udf_type_label", "Field " },
            new[] { "UDFVALUE", "udf_text", "Text " },
            new[] { "MEMOTYPE", "memo_type", "Notebook " },
            new[] { "TASKMEMO", "task_memo", "Note " },
            new[] { "PCATTYPE", "proj_catg_type", "Project Code " },
            new[] { "PCATVAL", "proj_catg_short_name", "PC" },
            new[] { "PCATVAL", "proj_catg_name", "Project Code Value " },
            new[] { "RCATTYPE", "rsrc_catg_type", "Resource Code " },
            new[] { "RCATVAL", "rsrc_catg_short_name", "RC" },
            new[] { "RCATVAL", "rsrc_catg_name", "Resource Code Value " },
        };

        /// <summary>
        /// Writes an obfuscated copy of each file, under its own name (numbered when another file of
        /// the run has that name), into outputDir and lists
        /// the files that failed in obfuscation-log.txt there; returns outputDir and the number
        /// of files that failed. Bytes are read as they are (Latin-1, unless a byte order mark
        /// says otherwise), so the files' own encoding is kept.
        /// </summary>
        public static Tuple<string, int> obfuscate(string[] files, string outputDir)
        {
            var replacements = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            var failures = new List<string>();
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in files)
            {
                try
                {
                    XerFile file;
                    Encoding encoding;
                    using (var reader = new StreamReader(path, Encoding.Latin1, true))
                    {
                        file = XerReader.parse(path, reader, null);
                        encoding = reader.CurrentEncoding;
                    }
                    foreach (string[] field in obfuscatedFields)
                    {
                        XerTable table = file.TryGetTable(field[0]);
                        int index = table == null ? -1 : table.IndexOf(field[1]);
                        if (index < 0)
                        {
                            continue;
                        }
                        if (!replacements.TryGetValue(field[2], out Dictionary<string, string> replaced))
                        {
                            replaced = new Dictionary<string, string>(StringComparer.Ordinal);
                            replacements.Add(field[2], replaced);
                        }
                        foreach (string[] row in table.Rows.Where(r => r[index].Length > 0))
                        {
                            if (!replaced.TryGetValue(row[index], out string replacement))
                            {
                                replacement = field[2] + (replaced.Count + 1);
                                replaced.Add(row[index], replacement);
                            }
                            row[index] = replacement;
                        }
                    }
                    // Files of the same name (from different folders) get " (2)", " (3)", ... rather than overwrite each other.
                    string name = Path.GetFileName(path);
                    for (int n = 2; !written.Add(name); n++)
                    {
                        name = $"{Path.GetFileNameWithoutExtension(path)} ({n}){Path.GetExtension(path)}";
                    }
                    using (var writer = new StreamWriter(Path.Combine(outputDir, name), false, encoding))
                    {
                        XerWriter.write(writer, file);
                    }
                }
                catch (Exception e) when (e is XerFormatException || e is IOException || e is UnauthorizedAccessException)
                {
                    failures.Add($"{path}: {e.Message}");
                }
            }
            File.WriteAllLines(Path.Combine(outputDir, LogFileName),
                new[] { $"{files.Length - failures.Count} of {files.Length} file(s) obfuscated." }
                    .Concat(failures.Count > 0 ? new[] { "These could not be obfuscated:" } : new string[0])
                    .Concat(failures));
            return new Tuple<string, int>(outputDir, failures.Count);
        }
    }
}
