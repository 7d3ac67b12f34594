using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Drarotro.Xer;

namespace Da;

/// <summary>
/// Merges sub-projects: the snapshots of several projects, taken on the same data dates, become
/// one project per data date, written to one XER file or one per data date, with an Excel summary.
/// </summary>
public static partial class ScheduleMerge
{
    /// <summary>How the merged snapshots are packaged (an F# union without fields).</summary>
    public sealed class OutputKind
    {
        public static class Tags
        {
            public const int SingleXer = 0;
            public const int XerPerDataDate = 1;
        }

        private OutputKind(int tag)
        {
            this.Tag = tag;
        }

        public int Tag { get; }

        /// <summary>All merged snapshots in one .xer file.</summary>
        public static readonly OutputKind SingleXer = new OutputKind(Tags.SingleXer);
        /// <summary>One .xer file per data date.</summary>
        public static readonly OutputKind XerPerDataDate = new OutputKind(Tags.XerPerDataDate);

        public bool IsSingleXer => Tag == Tags.SingleXer;
        public bool IsXerPerDataDate => Tag == Tags.XerPerDataDate;
    }

    /// <summary>A snapshot of a sub-project: ProjId is its proj_id in the file, ProjectId its proj_short_name.</summary>
    public sealed class SubProjectSnapshot
    {
        public SubProjectSnapshot(string xerPath, string projId, string projectId, string projectName, DateTime dataDate)
        {
            this.XerPath = xerPath;
            this.ProjId = projId;
            this.ProjectId = projectId;
            this.ProjectName = projectName;
            this.DataDate = dataDate;
        }

        public string XerPath { get; }
        public string ProjId { get; }
        public string ProjectId { get; }
        public string ProjectName { get; }
        public DateTime DataDate { get; }
    }

    /// <summary>A project whose snapshots are merged, with its snapshots by data date.</summary>
    public sealed class SubProject
    {
        public SubProject(string projectId, SubProjectSnapshot[] snapshots)
        {
            this.ProjectId = projectId;
            this.Snapshots = snapshots;
        }

        public string ProjectId { get; }
        public SubProjectSnapshot[] Snapshots { get; }
    }

    /// <summary>A sub-project snapshot that went into a merged snapshot.</summary>
    public sealed class Constituent
    {
        public Constituent(string projectId, string projectName, string xerPath)
        {
            this.ProjectId = projectId;
            this.ProjectName = projectName;
            this.XerPath = xerPath;
        }

        public string ProjectId { get; }
        public string ProjectName { get; }
        public string XerPath { get; }
    }

    /// <summary>A merged project snapshot.</summary>
    public sealed class MergedProject
    {
        public MergedProject(string projectId, string projectName, DateTime dataDate, Constituent[] constituents)
        {
            this.ProjectId = projectId;
            this.ProjectName = projectName;
            this.DataDate = dataDate;
            this.Constituents = constituents;
        }

        public string ProjectId { get; }
        public string ProjectName { get; }
        public DateTime DataDate { get; }
        public Constituent[] Constituents { get; }
    }

    /// <summary>A written .xer file and the merged snapshots it holds.</summary>
    public sealed class OutputXer
    {
        public OutputXer(string xerPath, MergedProject[] mergedProjects)
        {
            this.XerPath = xerPath;
            this.MergedProjects = mergedProjects;
        }

        public string XerPath { get; }
        public MergedProject[] MergedProjects { get; }
    }

    /// <summary>What a merge read and wrote, for its summary sheet.</summary>
    public sealed class MergeExcelReport
    {
        public MergeExcelReport(SubProject[] subProjects, OutputXer[] outputXers, OutputKind outputKind, string reportPath)
        {
            this.SubProjects = subProjects;
            this.OutputXers = outputXers;
            this.OutputKind = outputKind;
            this.ReportPath = reportPath;
        }

        public SubProject[] SubProjects { get; }
        public OutputXer[] OutputXers { get; }
        public OutputKind OutputKind { get; }
        /// <summary>The workbook that holds the summary sheet.</summary>
        public string ReportPath { get; }
    }

    /// <summary>
    /// Fields that refer to the key of another field name: a predecessor task is a task, a parent
    /// WBS node a WBS node, a base calendar a calendar.
    /// </summary>
    private static readonly Dictionary<string, string> keyOfField = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "pred_task_id", "task_id" },
        { "pred_proj_id", "proj_id" },
        { "parent_wbs_id", "wbs_id" },
        { "base_clndr_id", "clndr_id" },
    };

    /// <summary>
    /// The tables whose rows a project owns under keys of their own (the first field), which each
    /// merged snapshot numbers anew so that the snapshots of one file do not share ids.
    /// </summary>
    private static readonly HashSet<string> keyedProjectTables = new HashSet<string>(StringComparer.Ordinal)
    {
        "PROJWBS", "TASK", "TASKPRED", "CALENDAR", "TASKRSRC", "TASKMEMO", "TASKPROC", "PROJCOST",
    };

    /// <summary>
    /// Reads the projects that the files export, takes the snapshots of one project (by
    /// proj_short_name) as one sub-project, and merges per data date the latest snapshot of each
    /// sub-project on or before that date into one project (mergedProjectId, mergedProjectName).
    /// Writes the merged snapshots in the encoding to outputFolder, in one .xer or one per data
    /// date, and the summary workbook beside them.
    /// </summary>
    public static MergeExcelReport mergeSchedules(string[] xerPaths, Encoding encoding, string mergedProjectId, string mergedProjectName, OutputKind outputKind, string outputFolder)
    {
        var files = new Dictionary<string, XerFile>(StringComparer.Ordinal);
        var snapshots = new List<SubProjectSnapshot>();
        foreach (string path in xerPaths)
        {
            XerFile file = XerReader.read(path, encoding);
            files[path] = file;
            foreach (XerProject project in XerSchedules.readExportedProjects(file))
            {
                snapshots.Add(new SubProjectSnapshot(path, project.ProjectId, project.ProjectCode, project.ProjectName, project.DataDate));
            }
        }
        SubProject[] subProjects = snapshots
            .GroupBy(s => s.ProjectId, StringComparer.Ordinal)
            .Select(g => new SubProject(g.Key, g.OrderBy(s => s.DataDate).ToArray()))
            .ToArray();
        foreach (SubProject subProject in subProjects)
        {
            for (int i = 1; i < subProject.Snapshots.Length; i++)
            {
                if (subProject.Snapshots[i].DataDate == subProject.Snapshots[i - 1].DataDate)
                {
                    throw new InvalidOperationException($"{subProject.Snapshots[i - 1].XerPath} and {subProject.Snapshots[i].XerPath} both hold project {subProject.ProjectId} on {subProject.Snapshots[i].DataDate:yyyy-MM-dd HH:mm}.");
                }
            }
        }
        // Sub-projects' data dates on one day (06:00 and 07:00) are one data date: the day's latest.
        DateTime[] dataDates = snapshots.GroupBy(s => s.DataDate.Date).Select(g => g.Max(s => s.DataDate)).OrderBy(d => d).ToArray();
        var numbering = new Numbering(files.Values);
        Directory.CreateDirectory(outputFolder);
        var outputs = new List<OutputXer>();
        var merged = new List<MergedProject>();
        MergedFile single = null;
        foreach (DateTime dataDate in dataDates)
        {
            SubProjectSnapshot[] constituents = subProjects
                .Select(p => p.Snapshots.LastOrDefault(s => s.DataDate <= dataDate))
                .Where(s => s != null)
                .ToArray();
            MergedFile target = outputKind.IsSingleXer ? (single ??= new MergedFile(files[constituents[0].XerPath].Header)) : new MergedFile(files[constituents[0].XerPath].Header);
            mergeSnapshot(target, files, constituents, numbering, mergedProjectId, mergedProjectName, dataDate);
            var mergedProject = new MergedProject(mergedProjectId, mergedProjectName, dataDate,
                constituents.Select(s => new Constituent(s.ProjectId, s.ProjectName, s.XerPath)).ToArray());
            if (outputKind.IsXerPerDataDate)
            {
                string path = Path.Combine(outputFolder, fileName($"{mergedProjectId} {dataDate:yyyy-MM-dd}.xer"));
                target.write(path, encoding);
                outputs.Add(new OutputXer(path, new[] { mergedProject }));
            }
            else
            {
                merged.Add(mergedProject);
            }
        }
        if (single != null)
        {
            string path = Path.Combine(outputFolder, fileName(mergedProjectId + ".xer"));
            single.write(path, encoding);
            outputs.Add(new OutputXer(path, merged.ToArray()));
        }
        var report = new MergeExcelReport(subProjects, outputs.ToArray(), outputKind, Path.Combine(outputFolder, fileName(mergedProjectId + " merge report.xlsx")));
        writeMergeReport(report.ReportPath, encoding, report);
        return report;
    }

    private static string fileName(string name)
    {
        return string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    }

    private static string canonicalKey(string field)
    {
        return keyOfField.TryGetValue(field, out string key) ? key : field;
    }

    /// <summary>New ids for each key name, above every id of that name in the input files.</summary>
    private sealed class Numbering
    {
        private readonly Dictionary<string, long> last = new Dictionary<string, long>(StringComparer.Ordinal);

        public Numbering(IEnumerable<XerFile> files)
        {
            foreach (XerTable table in files.SelectMany(f => f.Tables.Values))
            {
                for (int i = 0; i < table.Fields.Length; i++)
                {
                    string key = canonicalKey(table.Fields[i]);
                    foreach (string[] row in table.Rows)
                    {
                        if (long.TryParse(row[i], NumberStyles.None, CultureInfo.InvariantCulture, out long id) && (!last.TryGetValue(key, out long max) || id > max))
                        {
                            last[key] = id;
                        }
                    }
                }
            }
        }

        public string next(string key)
        {
            long id = (last.TryGetValue(key, out long max) ? max : 0) + 1;
            last[key] = id;
            return id.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>The tables of an output file as they fill: fields in order of appearance, rows without repeats.</summary>
    private sealed class MergedFile
    {
        private readonly string[] header;
        private readonly Dictionary<string, MergedTable> tables = new Dictionary<string, MergedTable>(StringComparer.Ordinal);

        public MergedFile(string[] header)
        {
            this.header = header;
        }

        public MergedTable table(string name)
        {
            if (!tables.TryGetValue(name, out MergedTable table))
            {
                table = new MergedTable(name);
                tables.Add(name, table);
            }
            return table;
        }

        public void write(string path, Encoding encoding)
        {
            var xer = new XerFile(path, header, tables.Values.ToDictionary(t => t.Name, t => t.build(), StringComparer.Ordinal));
            // UTF-8 XER files carry no byte order mark.
            using (var writer = new StreamWriter(path, false, encoding.CodePage == 65001 ? new UTF8Encoding(false) : encoding))
            {
                XerWriter.write(writer, xer);
            }
        }
    }

    private sealed class MergedTable
    {
        public readonly string Name;
        private readonly List<string> fields = new List<string>();
        private readonly Dictionary<string, int> fieldIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly List<string[]> rows = new List<string[]>();
        private readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

        public MergedTable(string name)
        {
            Name = name;
        }

        /// <summary>Adds the row unless one with the same key (by key) or the same values (without) is there.</summary>
        public void add(string[] fieldNames, string[] row, bool byKey)
        {
            var values = new string[fields.Count + fieldNames.Count(f => !fieldIndexes.ContainsKey(f))];
            for (int i = 0; i < fieldNames.Length; i++)
            {
                if (!fieldIndexes.TryGetValue(fieldNames[i], out int index))
                {
                    index = fields.Count;
                    fields.Add(fieldNames[i]);
                    fieldIndexes.Add(fieldNames[i], index);
                }
                values[index] = row[i];
            }
            for (int i = 0; i < values.Length; i++)
            {
                values[i] ??= "";
            }
            if (seen.Add(byKey ? fieldNames[0] + "\t" + row[0] : string.Join("\t", fieldNames.Zip(row, (f, v) => f + "=" + v))))
            {
                rows.Add(values);
            }
        }

        public XerTable build()
        {
            return new XerTable(Name, fields.ToArray(), rows.Select(r => r.Length == fields.Count ? r : r.Concat(Enumerable.Repeat("", fields.Count - r.Length)).ToArray()).ToList());
        }
    }

    /// <summary>
    /// Adds to target one merged project of the data date: a PROJECT row from the first
    /// constituent's, a root WBS node above the constituents' root nodes, and every row that the
    /// constituents own or share, with their projects, keyed rows and references numbered anew.
    /// </summary>
    private static void mergeSnapshot(MergedFile target, Dictionary<string, XerFile> files, SubProjectSnapshot[] constituents, Numbering numbering, string mergedProjectId, string mergedProjectName, DateTime dataDate)
    {
        string mergedProjId = numbering.next("proj_id");
        string rootWbsId = numbering.next("wbs_id");
        // New ids by file and key name: files exported from other databases repeat each other's ids.
        var maps = new Dictionary<(string File, string Key), Dictionary<string, string>>();
        Dictionary<string, string> map(string file, string key)
        {
            if (!maps.TryGetValue((file, key), out Dictionary<string, string> newIds))
            {
                newIds = new Dictionary<string, string>(StringComparer.Ordinal);
                maps.Add((file, key), newIds);
            }
            return newIds;
        }
        // The file whose map resolves a row's ids of the project in projField: that of the constituent
        // of that project, one in the row's own file first; the row's own file if no constituent is.
        string fileOf(XerTable table, string[] row, string projField, SubProjectSnapshot constituent)
        {
            int index = table.IndexOf(projField);
            string projId = index >= 0 ? row[index] : null;
            return constituents.Any(c => c.XerPath == constituent.XerPath && c.ProjId == projId) ? constituent.XerPath : (constituents.FirstOrDefault(c => c.ProjId == projId) ?? constituent).XerPath;
        }
        bool owned(XerTable table, string[] row, SubProjectSnapshot owner)
        {
            int projField = table.IndexOf("proj_id");
            int predProjField = table.IndexOf("pred_proj_id");
            // Calendars of no project are numbered anew too: each snapshot keeps its own.
            return row[projField] == owner.ProjId || (predProjField >= 0 && row[predProjField] == owner.ProjId)
                || (table.Name == "CALENDAR" && row[projField].Length == 0);
        }
        foreach (SubProjectSnapshot constituent in constituents)
        {
            map(constituent.XerPath, "proj_id")[constituent.ProjId] = mergedProjId;
            foreach (XerTable table in files[constituent.XerPath].Tables.Values.Where(t => keyedProjectTables.Contains(t.Name) && t.IndexOf("proj_id") >= 0))
            {
                foreach (string[] row in table.Rows.Where(r => owned(table, r, constituent)))
                {
                    // A relationship that two files hold keeps one key: its successor's constituent's.
                    Dictionary<string, string> keys = map(fileOf(table, row, "proj_id", constituent), canonicalKey(table.Fields[0]));
                    if (!keys.ContainsKey(row[0]))
                    {
                        keys.Add(row[0], numbering.next(canonicalKey(table.Fields[0])));
                    }
                }
            }
        }
        // A predecessor's ids resolve through its constituent's map, the row's other ids through the row's project's.
        string[] renumbered(XerTable table, string[] row, SubProjectSnapshot constituent)
        {
            string file = fileOf(table, row, "proj_id", constituent), predFile = fileOf(table, row, "pred_proj_id", constituent);
            var values = (string[])row.Clone();
            for (int i = 0; i < values.Length; i++)
            {
                string field = table.Fields[i];
                if (maps.TryGetValue((field.StartsWith("pred_", StringComparison.Ordinal) ? predFile : file, canonicalKey(field)), out Dictionary<string, string> newIds) && newIds.TryGetValue(values[i], out string id))
                {
                    values[i] = id;
                }
            }
            return values;
        }
        void set(XerTable table, string[] values, string field, string value)
        {
            int index = table.IndexOf(field);
            if (index >= 0)
            {
                values[index] = value;
            }
        }
        SubProjectSnapshot first = constituents[0];
        foreach (SubProjectSnapshot constituent in constituents)
        {
            foreach (XerTable table in files[constituent.XerPath].Tables.Values)
            {
                MergedTable merged = target.table(table.Name);
                if (table.Name == "PROJECT")
                {
                    if (constituent == first)
                    {
                        string[] values = renumbered(table, table.Rows.First(r => r[table.IndexOf("proj_id")] == constituent.ProjId), constituent);
                        set(table, values, "proj_short_name", mergedProjectId);
                        set(table, values, "last_recalc_date", dataDate.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                        set(table, values, "export_flag", "Y");
                        merged.add(table.Fields, values, true);
                    }
                    continue;
                }
                int projField = table.IndexOf("proj_id");
                foreach (string[] row in table.Rows)
                {
                    if (projField >= 0 && row[projField].Length > 0 && !owned(table, row, constituent))
                    {
                        continue;
                    }
                    string[] values = renumbered(table, row, constituent);
                    int rootFlag = table.IndexOf("proj_node_flag");
                    if (table.Name == "PROJWBS" && rootFlag >= 0 && row[rootFlag] == "Y")
                    {
                        if (constituent == first)
                        {
                            var root = (string[])values.Clone();
                            set(table, root, "wbs_id", rootWbsId);
                            set(table, root, "wbs_short_name", mergedProjectId);
                            set(table, root, "wbs_name", mergedProjectName);
                            merged.add(table.Fields, root, true);
                        }
                        set(table, values, "proj_node_flag", "N");
                        set(table, values, "parent_wbs_id", rootWbsId);
                    }
                    // Keyed project rows, and rows of tables that no project owns, repeat under their key.
                    merged.add(table.Fields, values, keyedProjectTables.Contains(table.Name) || (projField < 0 && table.Fields[0].EndsWith("_id", StringComparison.Ordinal)));
                }
            }
        }
    }

    /// <summary>Writes the summary workbook: one sheet, "Merge Results", made by createMergeSheet.</summary>
    public static void writeMergeReport(string path, Encoding encoding, MergeExcelReport report)
    {
        using (SpreadsheetDocument document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
        {
            WorkbookPart workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();
            WorkbookStylesPart stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            stylesPart.Stylesheet = mergeStylesheet();
            WorksheetPart wsPart = workbookPart.AddNewPart<WorksheetPart>();
            createMergeSheet(encoding, wsPart, report);
            var sheets = workbookPart.Workbook.AppendChild(new Sheets());
            sheets.AppendChild(new Sheet { Id = workbookPart.GetIdOfPart(wsPart), SheetId = 1U, Name = "Merge Results" });
            workbookPart.Workbook.Save();
        }
    }

    /// <summary>
    /// The cell formats createMergeSheet uses: 0 plain, 1 title, 2 wrapped message, 3 header,
    /// 4 date header, 6 path and merged snapshot, 8 date (5 and 7 plain).
    /// </summary>
    private static Stylesheet mergeStylesheet()
    {
        Font font(double size, bool bold) => bold
            ? new Font(new Bold(), new FontSize { Val = size }, new FontName { Val = "Calibri" })
            : new Font(new FontSize { Val = size }, new FontName { Val = "Calibri" });
        CellFormat format(uint fontId, uint fillId, uint numberFormatId, HorizontalAlignmentValues horizontal, bool wrap) => new CellFormat(
            new Alignment { Horizontal = horizontal, Vertical = VerticalAlignmentValues.Center, WrapText = wrap })
        {
            FontId = fontId, FillId = fillId, BorderId = 0U, NumberFormatId = numberFormatId,
            ApplyFont = true, ApplyFill = fillId > 0, ApplyNumberFormat = numberFormatId > 0, ApplyAlignment = true,
        };
        return new Stylesheet(
            new NumberingFormats(new NumberingFormat { NumberFormatId = 164U, FormatCode = "dd-mmm-yyyy" }) { Count = 1U },
            new Fonts(font(11, false), font(18, true), font(11, true)) { Count = 3U },
            new Fills(
                new Fill(new PatternFill { PatternType = PatternValues.None }),
                new Fill(new PatternFill { PatternType = PatternValues.Gray125 }),
                new Fill(new PatternFill(new ForegroundColor { Rgb = "FFD9D9D9" }) { PatternType = PatternValues.Solid })) { Count = 3U },
            new Borders(new Border(new LeftBorder(), new RightBorder(), new TopBorder(), new BottomBorder(), new DiagonalBorder())) { Count = 1U },
            new CellFormats(
                new CellFormat { FontId = 0U, FillId = 0U, BorderId = 0U },
                format(1U, 0U, 0U, HorizontalAlignmentValues.Left, false),
                format(0U, 0U, 0U, HorizontalAlignmentValues.Left, true),
                format(2U, 2U, 0U, HorizontalAlignmentValues.Center, true),
                format(2U, 2U, 0U, HorizontalAlignmentValues.Center, true),
                new CellFormat { FontId = 0U, FillId = 0U, BorderId = 0U },
                format(2U, 0U, 0U, HorizontalAlignmentValues.Left, false),
                new CellFormat { FontId = 0U, FillId = 0U, BorderId = 0U },
                format(0U, 0U, 164U, HorizontalAlignmentValues.Left, false)) { Count = 9U });
    }

    internal static Row mkRow(int rowIndex, params Cell[] cells)
    {
        var row = new Row { RowIndex = (uint)rowIndex };
        row.Append(cells);
        return row;
    }

    internal static Cell strCell(string cellRef, uint style, string text)
    {
        return new Cell(new InlineString(new Text(text ?? "") { Space = SpaceProcessingModeValues.Preserve }))
        {
            CellReference = cellRef, StyleIndex = style, DataType = CellValues.InlineString,
        };
    }

    internal static Cell dateCell(string cellRef, uint style, DateTime d)
    {
        return new Cell(new CellValue(d.ToOADate().ToString(CultureInfo.InvariantCulture))) { CellReference = cellRef, StyleIndex = style };
    }

    /// <summary>The A1 reference of a cell, row first: (2, 2) is "B2".</summary>
    internal static string getCellRef(int row, int col)
    {
        string letters = "";
        for (int c = col; c > 0; c = (c - 1) / 26)
        {
            letters = (char)('A' + (c - 1) % 26) + letters;
        }
        return letters + row.ToString(CultureInfo.InvariantCulture);
    }

    internal static string convertNumToStr(int n)
    {
        return n.ToString(CultureInfo.InvariantCulture);
    }

    internal static Column mkCol(int min, int max, double width)
    {
        return new Column { Min = (uint)min, Max = (uint)max, Width = width, CustomWidth = true };
    }

    /// <summary>Sets a row's height; a row not written yet (a blank one) is inserted in row order.</summary>
    internal static void setRowHeight(SheetData sheetData, int rowIndex, double height)
    {
        Row row = sheetData.Elements<Row>().FirstOrDefault(x => x.RowIndex.Value == (uint)rowIndex);
        if (row == null)
        {
            row = new Row { RowIndex = (uint)rowIndex };
            sheetData.InsertBefore(row, sheetData.Elements<Row>().FirstOrDefault(x => x.RowIndex.Value > (uint)rowIndex));
        }
        row.Height = height;
        row.CustomHeight = true;
    }
}
