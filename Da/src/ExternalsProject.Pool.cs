using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Drarotro;
using Drarotro.Xer;
using Microsoft.FSharp.Core;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using UtilFs.Collections;

namespace Da
{
    /// <summary>
    /// The pool of the XER catalog: every project that the chosen XER files export, its activities,
    /// and the external projects it relates to, resolved against the other projects of the pool.
    /// A lineage is the series of snapshots of one project.
    /// </summary>
    public static partial class ExternalsProject
    {
        /// <summary>A date field of an XER row: a date, a value that is not a date (HasError), or empty.</summary>
        public sealed class XerDate
        {
            private readonly FSharpValueOption<DateTime> value;

            public XerDate(FSharpValueOption<DateTime> value, bool hasError)
            {
                this.value = value;
                this.HasError = hasError;
            }

            public bool HasValidDateTime => value.IsSome;
            public bool HasError { get; }
            /// <summary>The date; meaningful only when HasValidDateTime.</summary>
            public DateTime DateTime => value.IsSome ? value.Value : default;

            public static XerDate parse(string text)
            {
                if (text.Length == 0)
                {
                    return new XerDate(FSharpValueOption<DateTime>.None, false);
                }
                return XerSchedules.tryParseDate(text, out DateTime date)
                    ? new XerDate(FSharpValueOption<DateTime>.Some(date), false)
                    : new XerDate(FSharpValueOption<DateTime>.None, true);
            }
        }

        /// <summary>
        /// A row of the PROJECT table as a file records it. ProjectId is proj_short_name (P6's
        /// "Project ID"), or proj_id for a project the file names without its row; ProjectName is
        /// the name of its root WBS node. BaseDate is the origin of the minute offsets of its
        /// external relationships.
        /// </summary>
        public sealed class ProjectHeader
        {
            public ProjectHeader(string containingFile, string projectId, FSharpValueOption<string> projectName, XerDate plannedStart, XerDate dataDate, DateTime baseDate)
            {
                this.ContainingFile = containingFile;
                this.ProjectId = projectId;
                this.ProjectName = projectName;
                this.PlannedStart = plannedStart;
                this.DataDate = dataDate;
                this.BaseDate = baseDate;
            }

            public string ContainingFile { get; }
            public string ProjectId { get; }
            public FSharpValueOption<string> ProjectName { get; }
            public XerDate PlannedStart { get; }
            public XerDate DataDate { get; }
            public DateTime BaseDate { get; }
        }

        /// <summary>An activity of a pool project: nameIdx is its name in ActivityStringLookup.</summary>
        public sealed class ActivityRec
        {
            public ActivityRec(int nameIdx)
            {
                this.nameIdx = nameIdx;
            }

            public int nameIdx { get; }
        }

        /// <summary>The other pool project most similar to one (similarity 0 to 1).</summary>
        public sealed class ClosestMatch
        {
            public ClosestMatch(PoolProject project, double similarity)
            {
                this.project = project;
                this.similarity = similarity;
            }

            public PoolProject project { get; }
            public double similarity { get; }
        }

        /// <summary>
        /// A project of the pool: its index in the pool, its header, its data date, its activities by
        /// activity id, the external projects it relates to, its closest match, and whether an earlier
        /// copy of itself (same data date, strongly similar) accounts for it.
        /// </summary>
        public sealed class PoolProject
        {
            public PoolProject(int poolIdx, ProjectHeader header, DateTime dataDate, Dictionary<int, ActivityRec> activities, ExternalProjectRelationships[] externals, FSharpValueOption<ClosestMatch> closestMatch, bool isAccountedFor)
            {
                this.poolIdx = poolIdx;
                this.header = header;
                this.dataDate = dataDate;
                this.activities = activities;
                this.externals = externals;
                this.closestMatch = closestMatch;
                this.isAccountedFor = isAccountedFor;
            }

            public int poolIdx { get; }
            public ProjectHeader header { get; }
            public DateTime dataDate { get; }
            public Dictionary<int, ActivityRec> activities { get; }
            public ExternalProjectRelationships[] externals { get; }
            /// <summary>Set once the whole pool is read, as it refers to other pool projects.</summary>
            public FSharpValueOption<ClosestMatch> closestMatch { get; internal set; }
            public bool isAccountedFor { get; }
        }

        /// <summary>
        /// One external project that a pool project relates to: its relationships, its header as the
        /// referencing file records it, the pool project of the same project and data date (match),
        /// and the other snapshots of that project in the pool (pool index, closeness), nearest first.
        /// Each of them holds every activity that the relationships reach.
        /// </summary>
        public sealed class ExternalProjectRelationships
        {
            public ExternalProjectRelationships(Dictionary<RelationshipIdentity, ExternalRelationshipInfo> relationships, ProjectHeader header, FSharpValueOption<int> match, List<ValueTuple<int, double>> candidates)
            {
                this.relationships = relationships;
                this.header = header;
                this.match = match;
                this.candidates = candidates;
            }

            public Dictionary<RelationshipIdentity, ExternalRelationshipInfo> relationships { get; }
            public ProjectHeader header { get; }
            public FSharpValueOption<int> match { get; }
            public List<ValueTuple<int, double>> candidates { get; }
        }

        /// <summary>
        /// An external relationship: the activity ids of its predecessor and successor, its type, and
        /// whether the external project holds the predecessor.
        /// </summary>
        public sealed class RelationshipIdentity : IEquatable<RelationshipIdentity>
        {
            public RelationshipIdentity(int predActivityId, int succActivityId, RelationshipType relType, bool externalIsPred)
            {
                this.predActivityId = predActivityId;
                this.succActivityId = succActivityId;
                this.relType = relType;
                this.externalIsPred = externalIsPred;
            }

            public int predActivityId { get; }
            public int succActivityId { get; }
            public RelationshipType relType { get; }
            public bool externalIsPred { get; }

            public bool Equals(RelationshipIdentity obj)
            {
                return obj != null && predActivityId == obj.predActivityId && succActivityId == obj.succActivityId && relType == obj.relType && externalIsPred == obj.externalIsPred;
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as RelationshipIdentity);
            }

            public override int GetHashCode()
            {
                int hash = 0;
                hash = -1640531527 + ((externalIsPred ? 1 : 0) + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + ((int)relType + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (succActivityId + ((hash << 6) + (hash >> 2)));
                hash = -1640531527 + (predActivityId + ((hash << 6) + (hash >> 2)));
                return hash;
            }
        }

        /// <summary>
        /// What the referencing file records of an external relationship: the names of its predecessor
        /// and successor, the predecessor's driving date and the successor's driven date (minutes from
        /// the referencing project's BaseDate, int.MinValue when unknown), and the relationship's start
        /// and finish (TASKPRED aref and arls).
        /// </summary>
        public sealed class ExternalRelationshipInfo
        {
            public ExternalRelationshipInfo(int predNameIdx, int succNameIdx, int predDateMinutes, int succDateMinutes, FSharpValueOption<DateTime> relStart, FSharpValueOption<DateTime> relFinish)
            {
                this.predNameIdx = predNameIdx;
                this.succNameIdx = succNameIdx;
                this.predDateMinutes = predDateMinutes;
                this.succDateMinutes = succDateMinutes;
                this.relStart = relStart;
                this.relFinish = relFinish;
            }

            public int predNameIdx { get; }
            public int succNameIdx { get; }
            public int predDateMinutes { get; }
            public int succDateMinutes { get; }
            public FSharpValueOption<DateTime> relStart { get; }
            public FSharpValueOption<DateTime> relFinish { get; }
        }

        /// <summary>The distinct activity codes and names of the pool, in the files' encoding.</summary>
        public sealed class ActivityStrings
        {
            public ActivityStrings(byte[][] codes, byte[][] names)
            {
                this.codes = codes;
                this.names = names;
            }

            public byte[][] codes { get; }
            public byte[][] names { get; }
        }

        /// <summary>The pool's strings, with the index of each activity id's code and of each name index's name in them.</summary>
        public sealed class ActivityStringLookup
        {
            public ActivityStringLookup(ActivityStrings strings, int[] activityCodes, int[] nameIndexes)
            {
                this.strings = strings;
                this.activityCodes = activityCodes;
                this.nameIndexes = nameIndexes;
            }

            public ActivityStrings strings { get; }
            public int[] activityCodes { get; }
            public int[] nameIndexes { get; }
        }

        /// <summary>A cell of the sheet of one lineage.</summary>
        public sealed class LineageWorksheetRef
        {
            public LineageWorksheetRef(int lineageIdx, int row, int col)
            {
                this.lineageIdx = lineageIdx;
                this.row = row;
                this.col = col;
            }

            public int lineageIdx { get; }
            public int row { get; }
            public int col { get; }
        }

        /// <summary>Where a pool project's id is written in the lineage sheets (destination) and the cells that refer to it (references).</summary>
        public sealed class LinkedPoolProjectTrackingInfo
        {
            public LinkedPoolProjectTrackingInfo(FSharpValueOption<LineageWorksheetRef> destination, List<LineageWorksheetRef> references)
            {
                this.destination = destination;
                this.references = references;
            }

            public FSharpValueOption<LineageWorksheetRef> destination { get; set; }
            public List<LineageWorksheetRef> references { get; }
        }

        /// <summary>The remaining start and finish an activity had in an earlier project of a lineage.</summary>
        public sealed class ActXerDates
        {
            public ActXerDates(FSharpValueOption<DateTime> remStart, FSharpValueOption<DateTime> remFinish)
            {
                this.remStart = remStart;
                this.remFinish = remFinish;
            }

            public FSharpValueOption<DateTime> remStart { get; set; }
            public FSharpValueOption<DateTime> remFinish { get; set; }
        }

        /// <summary>The dates a relationship had in an earlier project of a lineage.</summary>
        public sealed class RelXerDates
        {
            public RelXerDates(FSharpValueOption<DateTime> relStart, FSharpValueOption<DateTime> relFinish)
            {
                this.relStart = relStart;
                this.relFinish = relFinish;
            }

            public FSharpValueOption<DateTime> relStart { get; set; }
            public FSharpValueOption<DateTime> relFinish { get; set; }
        }

        /// <summary>A project that externals refer to and the pool lacks (an F# anonymous record).</summary>
        public sealed class MissingExternal<TDataDate, TNumRefs, TProjId, TProjName>
        {
            public MissingExternal(TDataDate dataDate, TNumRefs numRefs, TProjId projId, TProjName projName)
            {
                this.dataDate = dataDate;
                this.numRefs = numRefs;
                this.projId = projId;
                this.projName = projName;
            }

            public TDataDate dataDate { get; }
            public TNumRefs numRefs { get; }
            public TProjId projId { get; }
            public TProjName projName { get; }
        }

        /// <summary>Whether a pool project relates to external projects.</summary>
        internal static class HasExternals
        {
            internal static readonly FSharpFunc<PoolProject, bool> Instance = FSharpFunc<PoolProject, bool>.FromConverter(pp => pp.externals.Length > 0);
        }

        /// <summary>Whether a pool project relates to an external project that the pool cannot resolve.</summary>
        internal static class HasUnresolvedExternals
        {
            internal static readonly FSharpFunc<PoolProject, bool> Instance = FSharpFunc<PoolProject, bool>.FromConverter(pp => pp.externals.Any(IsUnresolved.Instance.Invoke));
        }

        /// <summary>Whether a pool project relates to external projects (the #Ext and #Unr columns).</summary>
        internal static class NeedsExternalsColumns
        {
            internal static readonly FSharpFunc<PoolProject, bool> Instance = FSharpFunc<PoolProject, bool>.FromConverter(pp => pp.externals.Length > 0);
        }

        /// <summary>Whether an external project is unresolved: no pool project of its data date and no other snapshot.</summary>
        internal static class IsUnresolved
        {
            internal static readonly FSharpFunc<ExternalProjectRelationships, bool> Instance = FSharpFunc<ExternalProjectRelationships, bool>.FromConverter(e => e.match.IsNone && e.candidates.Count == 0);
        }

        /// <summary>Writes a date with the date format of the catalog.</summary>
        internal sealed class DateCellWriterClosure : FSharpFunc<ExcelRange, Unit>
        {
            public DateCellWriterClosure(DateTime date)
            {
                this.date = date;
            }

            public readonly DateTime date;

            public override Unit Invoke(ExcelRange cell)
            {
                cell.Value = date;
                cell.Style.Numberformat.Format = "dd-MMM-yy";
                return null;
            }
        }

        /// <summary>Counts one more of row in a multiset of rows.</summary>
        internal sealed class RowCounterClosure<TRow> : FSharpFunc<Dictionary<TRow, int>, Unit>
        {
            public RowCounterClosure(TRow row)
            {
                this.row = row;
            }

            public readonly TRow row;

            public override Unit Invoke(Dictionary<TRow, int> counts)
            {
                counts[row] = (counts.TryGetValue(row, out int n) ? n : 0) + 1;
                return null;
            }
        }

        /// <summary>Marks a date that moved: ◄ left of it when earlier, ► right of it when later.</summary>
        internal static void writeMoveMarker(bool isEarlier, ExcelRange cell)
        {
            cell.Value = isEarlier ? "◄" : "►";
            cell.Style.Font.Color.SetColor(isEarlier ? System.Drawing.Color.FromArgb(0, 112, 192) : System.Drawing.Color.FromArgb(192, 0, 0));
            cell.Style.HorizontalAlignment = isEarlier ? ExcelHorizontalAlignment.Right : ExcelHorizontalAlignment.Left;
        }

        /// <summary>
        /// The pool read from a set of XER files, with its lineages, the projects that externals
        /// refer to and the pool lacks, and the files that could not be read (path, error).
        /// </summary>
        public sealed class Pool
        {
            public Pool(TypedIndexArray<PoolProject> projects, ActivityStringLookup strings, List<List<PoolProject>> lineages, MissingExternal<DateTime, int, string, string>[] missingExternals, Tuple<string, string>[] failures)
            {
                this.Projects = projects;
                this.Strings = strings;
                this.Lineages = lineages;
                this.MissingExternals = missingExternals;
                this.Failures = failures;
            }

            public TypedIndexArray<PoolProject> Projects { get; }
            public ActivityStringLookup Strings { get; }
            public List<List<PoolProject>> Lineages { get; }
            public MissingExternal<DateTime, int, string, string>[] MissingExternals { get; }
            public Tuple<string, string>[] Failures { get; }
        }

        /// <summary>The tables the pool reads.</summary>
        private static readonly string[] poolTables = { "PROJECT", "PROJWBS", "TASK", "TASKPRED" };

        /// <summary>
        /// Reads the projects that the files export (in the order of the files, then of their
        /// PROJECT tables) and their external relationships. A relationship is external when its
        /// two activities belong to different projects; the file may hold the other project's row
        /// and activities (export_flag N) or only its proj_id. Then groups the pool into lineages,
        /// finds each project's closest match and resolves the externals.
        /// </summary>
        public static Pool readPool(string[] files, Encoding encoding)
        {
            var strings = new StringsBuilder(encoding);
            var read = new List<ReadProject>();
            var failures = new List<Tuple<string, string>>();
            foreach (string path in files)
            {
                try
                {
                    read.AddRange(readFile(path, encoding, strings));
                }
                catch (XerFormatException e)
                {
                    failures.Add(Tuple.Create(path, e.Detail));
                }
            }
            ActivityStringLookup lookup = strings.build();
            int n = read.Count;
            int[][] codes = read.Select(p => p.Activities.Keys.Select(a => lookup.activityCodes[a]).Distinct().OrderBy(c => c).ToArray()).ToArray();
            var similarity = new double[n, n];
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    similarity[i, j] = similarity[j, i] = jaccard(codes[i], codes[j]);
                }
            }
            var projects = new PoolProject[n];
            for (int i = 0; i < n; i++)
            {
                ReadProject p = read[i];
                bool accountedFor = Enumerable.Range(0, i).Any(j => read[j].DataDate == p.DataDate && similarity[i, j] >= StrongSimilarityThreshold);
                ExternalProjectRelationships[] externals = p.Externals.Values.Select(e => resolve(i, e, read)).ToArray();
                projects[i] = new PoolProject(i, p.Header, p.DataDate, p.Activities, externals, FSharpValueOption<ClosestMatch>.None, accountedFor);
            }
            var lineageOf = Enumerable.Range(0, n).ToArray();
            int root(int i) => lineageOf[i] == i ? i : (lineageOf[i] = root(lineageOf[i]));
            for (int i = 0; i < n; i++)
            {
                int best = -1;
                for (int j = 0; j < n; j++)
                {
                    if (j == i || similarity[i, j] <= 0.0)
                    {
                        continue;
                    }
                    if (best < 0 || similarity[i, j] > similarity[i, best]
                        || (similarity[i, j] == similarity[i, best] && Math.Abs((read[j].DataDate - read[i].DataDate).Ticks) < Math.Abs((read[best].DataDate - read[i].DataDate).Ticks)))
                    {
                        best = j;
                    }
                    if (similarity[i, j] >= BasicSimilarityThreshold
                        || (similarity[i, j] >= BasicSimilarityThresholdSamePlannedStart && samePlannedStart(read[i].Header, read[j].Header)))
                    {
                        lineageOf[root(j)] = root(i);
                    }
                }
                if (best >= 0)
                {
                    projects[i].closestMatch = FSharpValueOption<ClosestMatch>.Some(new ClosestMatch(projects[best], similarity[i, best]));
                }
            }
            // Lineages in the order of their first project, each from its earliest data date.
            List<List<PoolProject>> lineages = Enumerable.Range(0, n)
                .GroupBy(root)
                .Select(g => g.Select(i => projects[i]).OrderBy(p => p.dataDate).ThenBy(p => p.poolIdx).ToList())
                .ToList();
            MissingExternal<DateTime, int, string, string>[] missing = projects
                .SelectMany(p => p.externals)
                .Where(IsUnresolved.Instance.Invoke)
                .GroupBy(e => e.header.ProjectId, StringComparer.Ordinal)
                .OrderBy(g => g.Key, StringComparer.Ordinal)
                .Select(g => new MissingExternal<DateTime, int, string, string>(
                    g.Where(e => e.header.DataDate.HasValidDateTime).Select(e => e.header.DataDate.DateTime).DefaultIfEmpty().Max(),
                    g.Count(),
                    g.Key,
                    g.Select(e => ValueOption.DefaultValue("", e.header.ProjectName)).FirstOrDefault(name => name.Length > 0) ?? ""))
                .ToArray();
            return new Pool(new TypedIndexArray<PoolProject>(projects), lookup, lineages, missing, failures.ToArray());
        }

        private static bool samePlannedStart(ProjectHeader a, ProjectHeader b)
        {
            return a.PlannedStart.HasValidDateTime && b.PlannedStart.HasValidDateTime && a.PlannedStart.DateTime == b.PlannedStart.DateTime;
        }

        /// <summary>Shared codes over all codes of two sorted sets of code indexes.</summary>
        private static double jaccard(int[] a, int[] b)
        {
            int shared = 0;
            for (int i = 0, j = 0; i < a.Length && j < b.Length;)
            {
                if (a[i] == b[j]) { shared++; i++; j++; }
                else if (a[i] < b[j]) { i++; }
                else { j++; }
            }
            int all = a.Length + b.Length - shared;
            return all == 0 ? 0.0 : (double)shared / all;
        }

        /// <summary>
        /// The pool projects of the external's project id that hold every activity its
        /// relationships reach: the one of its recorded data date is the match, the others are
        /// candidates, nearest data date first, valued 1 / (1 + days apart).
        /// </summary>
        private static ExternalProjectRelationships resolve(int self, ReadExternal external, List<ReadProject> read)
        {
            var match = FSharpValueOption<int>.None;
            var candidates = new List<ValueTuple<int, double>>();
            XerDate recorded = external.Header.DataDate;
            for (int j = 0; j < read.Count; j++)
            {
                ReadProject q = read[j];
                if (j == self || q.Header.ProjectId != external.Header.ProjectId || !external.Activities.All(q.Activities.ContainsKey))
                {
                    continue;
                }
                if (match.IsNone && recorded.HasValidDateTime && q.DataDate == recorded.DateTime)
                {
                    match = FSharpValueOption<int>.Some(j);
                }
                else
                {
                    candidates.Add(new ValueTuple<int, double>(j, recorded.HasValidDateTime ? 1.0 / (1.0 + Math.Abs((q.DataDate - recorded.DateTime).TotalDays)) : 0.0));
                }
            }
            return new ExternalProjectRelationships(external.Relationships, external.Header, match, candidates.OrderByDescending(c => c.Item2).ThenBy(c => c.Item1).ToList());
        }

        /// <summary>A project of a file as read, before the pool is resolved.</summary>
        private sealed class ReadProject
        {
            public ProjectHeader Header;
            public DateTime DataDate;
            public Dictionary<int, ActivityRec> Activities = new Dictionary<int, ActivityRec>();
            /// <summary>By the external project's id.</summary>
            public Dictionary<string, ReadExternal> Externals = new Dictionary<string, ReadExternal>(StringComparer.Ordinal);
        }

        private sealed class ReadExternal
        {
            public ProjectHeader Header;
            public Dictionary<RelationshipIdentity, ExternalRelationshipInfo> Relationships = new Dictionary<RelationshipIdentity, ExternalRelationshipInfo>();
            /// <summary>The activities of the external project that the relationships reach.</summary>
            public HashSet<int> Activities = new HashSet<int>();
        }

        /// <summary>A row of the TASK table as the pool needs it.</summary>
        private sealed class TaskRow
        {
            public string ProjId;
            public int ActivityId;
            public int NameIdx;
            public XerDate Start;
            public XerDate Finish;
        }

        /// <summary>Interns activity codes and names; an activity is its project's id and its code.</summary>
        private sealed class StringsBuilder
        {
            private readonly Encoding encoding;
            private readonly Dictionary<string, int> codes = new Dictionary<string, int>(StringComparer.Ordinal);
            private readonly Dictionary<string, int> names = new Dictionary<string, int>(StringComparer.Ordinal);
            private readonly Dictionary<Tuple<string, string>, int> activities = new Dictionary<Tuple<string, string>, int>();
            private readonly List<int> activityCodes = new List<int>();

            public StringsBuilder(Encoding encoding)
            {
                this.encoding = encoding;
            }

            public int activity(string projectId, string code)
            {
                var key = Tuple.Create(projectId, code);
                if (!activities.TryGetValue(key, out int id))
                {
                    id = activities.Count;
                    activities.Add(key, id);
                    activityCodes.Add(intern(codes, code));
                }
                return id;
            }

            public int name(string name)
            {
                return intern(names, name);
            }

            private static int intern(Dictionary<string, int> table, string text)
            {
                if (!table.TryGetValue(text, out int idx))
                {
                    idx = table.Count;
                    table.Add(text, idx);
                }
                return idx;
            }

            public ActivityStringLookup build()
            {
                byte[][] bytes(Dictionary<string, int> table) => table.OrderBy(kv => kv.Value).Select(kv => encoding.GetBytes(kv.Key)).ToArray();
                return new ActivityStringLookup(new ActivityStrings(bytes(codes), bytes(names)), activityCodes.ToArray(), Enumerable.Range(0, names.Count).ToArray());
            }
        }

        private static List<ReadProject> readFile(string path, Encoding encoding, StringsBuilder strings)
        {
            XerFile file = XerReader.readTables(path, encoding, poolTables);
            XerProject[] projectRows = XerSchedules.readProjects(file);
            Dictionary<string, string> rootNames = XerSchedules.rootWbsNames(file);
            XerTable projectTable = file.TryGetTable("PROJECT");
            var headers = new Dictionary<string, ProjectHeader>(StringComparer.Ordinal);
            var exported = new Dictionary<string, ReadProject>(StringComparer.Ordinal);
            var result = new List<ReadProject>();
            for (int i = 0; i < projectRows.Length; i++)
            {
                XerProject row = projectRows[i];
                var header = new ProjectHeader(path, row.ProjectCode,
                    rootNames.TryGetValue(row.ProjectId, out string name) ? FSharpValueOption<string>.Some(name) : FSharpValueOption<string>.None,
                    new XerDate(row.PlanStart, false), new XerDate(FSharpValueOption<DateTime>.Some(row.DataDate), false), row.DataDate.Date);
                headers[row.ProjectId] = header;
                if (XerSchedules.isExported(projectTable, projectTable.Rows[i]))
                {
                    var project = new ReadProject { Header = header, DataDate = row.DataDate };
                    exported[row.ProjectId] = project;
                    result.Add(project);
                }
            }
            ProjectHeader headerOf(string id) => headers.TryGetValue(id, out ProjectHeader h) ? h
                : headers[id] = new ProjectHeader(path, id, FSharpValueOption<string>.None, XerDate.parse(""), XerDate.parse(""), new DateTime(2000, 1, 1));
            var tasks = new Dictionary<string, TaskRow>(StringComparer.Ordinal);
            XerTable taskTable = file.TryGetTable("TASK");
            if (taskTable != null)
            {
                var taskReader = new XerSchedules.RowReader(path, taskTable);
                int taskId = taskReader.Field("task_id"), taskProject = taskReader.Field("proj_id");
                int code = taskReader.Field("task_code"), taskName = taskReader.Field("task_name");
                for (taskReader.Row = 0; taskReader.Row < taskTable.Rows.Count; taskReader.Row++)
                {
                    string[] row = taskTable.Rows[taskReader.Row];
                    var task = new TaskRow
                    {
                        ProjId = row[taskProject],
                        ActivityId = strings.activity(headerOf(row[taskProject]).ProjectId, row[code]),
                        NameIdx = strings.name(row[taskName]),
                        Start = firstDate(taskReader, "act_start_date", "restart_date", "early_start_date"),
                        Finish = firstDate(taskReader, "act_end_date", "reend_date", "early_end_date"),
                    };
                    tasks[row[taskId]] = task;
                    if (exported.TryGetValue(task.ProjId, out ReadProject owner))
                    {
                        owner.Activities[task.ActivityId] = new ActivityRec(task.NameIdx);
                    }
                }
            }
            XerTable preds = file.TryGetTable("TASKPRED");
            if (preds == null)
            {
                return result;
            }
            var predReader = new XerSchedules.RowReader(path, preds);
            int succField = predReader.Field("task_id"), predField = predReader.Field("pred_task_id"), typeField = predReader.Field("pred_type");
            for (predReader.Row = 0; predReader.Row < preds.Rows.Count; predReader.Row++)
            {
                string[] row = preds.Rows[predReader.Row];
                tasks.TryGetValue(row[predField], out TaskRow pred);
                tasks.TryGetValue(row[succField], out TaskRow succ);
                string predProject = pred?.ProjId ?? predReader.Text(predReader.OptionalField("pred_proj_id"));
                string succProject = succ?.ProjId ?? predReader.Text(predReader.OptionalField("proj_id"));
                if (predProject == succProject)
                {
                    continue;
                }
                RelationshipType type = XerSchedules.relationshipType(predReader, typeField);
                int predActivity = pred?.ActivityId ?? strings.activity(headerOf(predProject).ProjectId, "#" + row[predField]);
                int succActivity = succ?.ActivityId ?? strings.activity(headerOf(succProject).ProjectId, "#" + row[succField]);
                FSharpValueOption<DateTime> relStart = XerDate.parse(predReader.Text(predReader.OptionalField("aref"))).toOption();
                FSharpValueOption<DateTime> relFinish = XerDate.parse(predReader.Text(predReader.OptionalField("arls"))).toOption();
                // The relationship is external to each of its two projects that the file exports.
                foreach (bool externalIsPred in new[] { true, false })
                {
                    if (!exported.TryGetValue(externalIsPred ? succProject : predProject, out ReadProject owner))
                    {
                        continue;
                    }
                    string externalProject = externalIsPred ? predProject : succProject;
                    if (!owner.Externals.TryGetValue(externalProject, out ReadExternal external))
                    {
                        external = new ReadExternal { Header = headerOf(externalProject) };
                        owner.Externals.Add(externalProject, external);
                    }
                    DateTime baseDate = owner.Header.BaseDate;
                    bool predFinish = type == RelationshipType.FinishToStart || type == RelationshipType.FinishFinish;
                    bool succFinish = type == RelationshipType.FinishFinish || type == RelationshipType.StartFinish;
                    external.Relationships[new RelationshipIdentity(predActivity, succActivity, type, externalIsPred)] = new ExternalRelationshipInfo(
                        pred == null ? strings.name("") : pred.NameIdx,
                        succ == null ? strings.name("") : succ.NameIdx,
                        minutesFrom(baseDate, pred == null ? null : predFinish ? pred.Finish : pred.Start),
                        minutesFrom(baseDate, succ == null ? null : succFinish ? succ.Finish : succ.Start),
                        relStart,
                        relFinish);
                    external.Activities.Add(externalIsPred ? predActivity : succActivity);
                }
            }
            return result;
        }

        private static FSharpValueOption<DateTime> toOption(this XerDate date)
        {
            return date.HasValidDateTime ? FSharpValueOption<DateTime>.Some(date.DateTime) : FSharpValueOption<DateTime>.None;
        }

        private static int minutesFrom(DateTime baseDate, XerDate date)
        {
            return date != null && date.HasValidDateTime ? (int)Math.Round((date.DateTime - baseDate).TotalMinutes) : int.MinValue;
        }

        private static XerDate firstDate(XerSchedules.RowReader reader, params string[] fields)
        {
            foreach (string name in fields)
            {
                XerDate date = XerDate.parse(reader.Text(reader.OptionalField(name)));
                if (date.HasValidDateTime)
                {
                    return date;
                }
            }
            return XerDate.parse("");
        }
    }
}
