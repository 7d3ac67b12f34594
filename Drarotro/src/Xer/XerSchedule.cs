/*
 * Turns the tables of an already parsed XER file into one schedule per project, made of plain
 * immutable records. XerSchedules.readProjects builds the projects from the PROJECT table, naming
 * each by its root WBS node. readSchedules then reads the calendars and the tasks, and splits the
 * TASKPRED rows into relationships inside a project and predecessors from outside it. Calendars
 * are read before tasks, and tasks before relationships, because each step looks up what the one
 * before it built. Every table is read through a RowReader. Its Row must be set before any value
 * is read, so that a bad value throws XerFormatException naming the file, table and row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Drarotro.Scheduling;
using Microsoft.FSharp.Core;

namespace Drarotro.Xer
{
    /// <summary>A row of the PROJECT table, with its name from the project's root WBS node.</summary>
    public sealed class XerProject
    {
        public XerProject(string projectId, string projectCode, string projectName, DateTime dataDate, FSharpValueOption<DateTime> planStart, string defaultCalendarId, LagCalendarMode lagCalendarMode, ProgressedSchedulingMode progressedSchedulingMode, bool useExpectedFinishes, StartToStartLagMode startToStartLagMode)
        {
            this.ProjectId = projectId;
            this.ProjectCode = projectCode;
            this.ProjectName = projectName;
            this.DataDate = dataDate;
            this.PlanStart = planStart;
            this.DefaultCalendarId = defaultCalendarId;
            this.LagCalendarMode = lagCalendarMode;
            this.ProgressedSchedulingMode = progressedSchedulingMode;
            this.UseExpectedFinishes = useExpectedFinishes;
            this.StartToStartLagMode = startToStartLagMode;
        }

        /// <summary>proj_id: the key that the other tables use.</summary>
        public string ProjectId { get; }
        /// <summary>proj_short_name.</summary>
        public string ProjectCode { get; }
        /// <summary>
        /// The wbs_name of the project's root WBS node, or proj_short_name when PROJWBS has no root
        /// node for this proj_id.
        /// </summary>
        public string ProjectName { get; }
        /// <summary>last_recalc_date.</summary>
        public DateTime DataDate { get; }
        /// <summary>
        /// plan_start_date, or ValueNone when the field is empty or missing. readProjects uses it
        /// as DataDate when last_recalc_date is empty.
        /// </summary>
        public FSharpValueOption<DateTime> PlanStart { get; }
        /// <summary>clndr_id; empty when the project names none.</summary>
        public string DefaultCalendarId { get; }
        /// <summary>
        /// Read from sched_calendar_on_relationship_lag. An empty value or a missing field reads as
        /// the predecessor's calendar.
        /// </summary>
        public LagCalendarMode LagCalendarMode { get; }
        /// <summary>
        /// RetainedLogic unless sched_retained_logic is "N", so a missing field also gives
        /// RetainedLogic. Otherwise ProgressOverride when sched_progress_override is "Y", and
        /// ActualDates when it is anything else.
        /// </summary>
        public ProgressedSchedulingMode ProgressedSchedulingMode { get; }
        /// <summary>
        /// True only when sched_use_expect_end_flag is exactly "Y". An empty value or a missing
        /// field gives false.
        /// </summary>
        public bool UseExpectedFinishes { get; }
        /// <summary>
        /// EarlyStart when sched_lag_early_start_flag is "Y", and ActualStart for any other value
        /// or a missing field.
        /// </summary>
        public StartToStartLagMode StartToStartLagMode { get; }
    }

    /// <summary>A row of the CALENDAR table with its clndr_data read.</summary>
    public sealed class XerCalendar
    {
        public XerCalendar(string calendarId, string name, CalendarType calendarType, Calendar calendar)
        {
            this.CalendarId = calendarId;
            this.Name = name;
            this.CalendarType = calendarType;
            this.Calendar = calendar;
        }

        public string CalendarId { get; }
        public string Name { get; }
        /// <summary>
        /// An empty or missing clndr_type reads as Base.
        /// </summary>
        public CalendarType CalendarType { get; }
        /// <summary>
        /// Parsed from clndr_data with this row's day_hr_cnt, which is 8 when empty. When
        /// clndr_data is blank, it is the base calendar's shifts and exceptions with this row's
        /// hours per day.
        /// </summary>
        public Calendar Calendar { get; }
    }

    /// <summary>A row of the TASK table. Durations are in minutes.</summary>
    public sealed class XerActivity
    {
        public XerActivity(string taskId, string calendarId, string wbsId, Activity activity, int targetDuration, FSharpValueOption<DateTime> earlyStart, FSharpValueOption<DateTime> earlyFinish, ActivityConstraintType constraintType, FSharpValueOption<DateTime> constraintDate, ActivityConstraintType secondaryConstraintType, FSharpValueOption<DateTime> secondaryConstraintDate, FSharpValueOption<DateTime> suspendDate, FSharpValueOption<DateTime> resumeDate, FSharpValueOption<DateTime> expectedFinish, FSharpValueOption<DateTime> externalEarlyStart, double physicalPercentComplete)
        {
            this.TaskId = taskId;
            this.CalendarId = calendarId;
            this.WbsId = wbsId;
            this.Activity = activity;
            this.TargetDuration = targetDuration;
            this.EarlyStart = earlyStart;
            this.EarlyFinish = earlyFinish;
            this.ConstraintType = constraintType;
            this.ConstraintDate = constraintDate;
            this.SecondaryConstraintType = secondaryConstraintType;
            this.SecondaryConstraintDate = secondaryConstraintDate;
            this.SuspendDate = suspendDate;
            this.ResumeDate = resumeDate;
            this.ExpectedFinish = expectedFinish;
            this.ExternalEarlyStart = externalEarlyStart;
            this.PhysicalPercentComplete = physicalPercentComplete;
        }

        public string TaskId { get; }
        /// <summary>
        /// readSchedules throws unless this id is a row of the CALENDAR table. This is why building
        /// a schedule can index the calendar dictionary by it without a check.
        /// </summary>
        public string CalendarId { get; }
        /// <summary>
        /// Empty when the TASK table has no wbs_id field.
        /// </summary>
        public string WbsId { get; }
        /// <summary>Code, name, type, actual dates and remaining duration.</summary>
        public Activity Activity { get; }
        /// <summary>
        /// target_drtn_hr_cnt in hours, rounded to whole minutes: 16 hours gives 960. It is 0 when
        /// the value is empty or the field is missing.
        /// </summary>
        public int TargetDuration { get; }
        /// <summary>The early dates as the export computed them.</summary>
        public FSharpValueOption<DateTime> EarlyStart { get; }
        public FSharpValueOption<DateTime> EarlyFinish { get; }
        /// <summary>
        /// Read from cstr_type. Start-on-or-before and finish-on-or-before, an empty value and a
        /// missing field all read as ASAP.
        /// </summary>
        public ActivityConstraintType ConstraintType { get; }
        public FSharpValueOption<DateTime> ConstraintDate { get; }
        public ActivityConstraintType SecondaryConstraintType { get; }
        public FSharpValueOption<DateTime> SecondaryConstraintDate { get; }
        public FSharpValueOption<DateTime> SuspendDate { get; }
        public FSharpValueOption<DateTime> ResumeDate { get; }
        public FSharpValueOption<DateTime> ExpectedFinish { get; }
        /// <summary>external_early_start_date: an early start set by a relationship from outside the project.</summary>
        public FSharpValueOption<DateTime> ExternalEarlyStart { get; }
        /// <summary>phys_complete_pct, 0 to 100.</summary>
        public double PhysicalPercentComplete { get; }
    }

    /// <summary>A row of the TASKPRED table. The lag is in minutes.</summary>
    public sealed class XerRelationship
    {
        public XerRelationship(string relationshipId, string predecessorTaskId, string successorTaskId, RelationshipType relationshipType, int lag)
        {
            this.RelationshipId = relationshipId;
            this.PredecessorTaskId = predecessorTaskId;
            this.SuccessorTaskId = successorTaskId;
            this.RelationshipType = relationshipType;
            this.Lag = lag;
        }

        public string RelationshipId { get; }
        /// <summary>
        /// These are task_id keys, not task codes. readSchedules maps them to projects to decide
        /// whether the row stays inside one schedule.
        /// </summary>
        public string PredecessorTaskId { get; }
        public string SuccessorTaskId { get; }
        public RelationshipType RelationshipType { get; }
        /// <summary>
        /// lag_hr_cnt in hours, as rounded minutes: 1.5 hours gives 90. A negative lag keeps its
        /// sign.
        /// </summary>
        public int Lag { get; }
    }

    /// <summary>A row of the PROJWBS table: ParentWbsId is empty for a node the file names no parent of.</summary>
    public sealed class XerWbsNode
    {
        public XerWbsNode(string wbsId, string parentWbsId, string shortName, string name)
        {
            this.WbsId = wbsId;
            this.ParentWbsId = parentWbsId;
            this.ShortName = shortName;
            this.Name = name;
        }

        public string WbsId { get; }
        public string ParentWbsId { get; }
        /// <summary>wbs_short_name.</summary>
        public string ShortName { get; }
        /// <summary>
        /// wbs_name, which is required in PROJWBS.
        /// </summary>
        public string Name { get; }
    }

    /// <summary>
    /// A row of the TASKPRED table whose predecessor is not in the successor's project: the
    /// predecessor named by its project's proj_short_name and its task_code, or by pred_proj_id and
    /// "#" + pred_task_id where the file lacks them. The lag is in minutes.
    /// </summary>
    public sealed class XerExternalRelationship
    {
        public XerExternalRelationship(string predecessorProjectCode, string predecessorCode, string successorTaskId, RelationshipType relationshipType, int lag)
        {
            this.PredecessorProjectCode = predecessorProjectCode;
            this.PredecessorCode = predecessorCode;
            this.SuccessorTaskId = successorTaskId;
            this.RelationshipType = relationshipType;
            this.Lag = lag;
        }

        /// <summary>
        /// The proj_short_name of the predecessor's project when that project is a row of PROJECT.
        /// Otherwise it is the raw proj_id, taken from the predecessor's TASK row or from
        /// pred_proj_id, and "" when neither is present.
        /// </summary>
        public string PredecessorProjectCode { get; }
        /// <summary>
        /// The predecessor's task_code when its task is in the TASK table. Otherwise it is "#"
        /// followed by pred_task_id, so an id of 501 gives "#501".
        /// </summary>
        public string PredecessorCode { get; }
        public string SuccessorTaskId { get; }
        public RelationshipType RelationshipType { get; }
        public int Lag { get; }
    }

    /// <summary>
    /// One project of an XER file: its activities, the relationships between them and the
    /// calendars that the project and its activities use.
    /// </summary>
    public sealed class XerSchedule
    {
        public XerSchedule(string path, XerProject project, XerCalendar[] calendars, XerActivity[] activities, XerRelationship[] relationships, XerWbsNode[] wbsNodes, XerExternalRelationship[] externalPredecessors)
        {
            this.Path = path;
            this.Project = project;
            this.Calendars = calendars;
            this.Activities = activities;
            this.Relationships = relationships;
            this.WbsNodes = wbsNodes;
            this.ExternalPredecessors = externalPredecessors;
        }

        /// <summary>
        /// The path of the XerFile the schedule was read from, kept for messages.
        /// </summary>
        public string Path { get; }
        public XerProject Project { get; }
        /// <summary>
        /// Only the calendars this project uses, each once. The project's default calendar comes
        /// first when it names one, then the rest in the order activities first refer to them.
        /// </summary>
        public XerCalendar[] Calendars { get; }
        /// <summary>
        /// In the order of the TASK table, holding only the rows whose proj_id is this project's.
        /// </summary>
        public XerActivity[] Activities { get; }
        /// <summary>The relationships whose two activities are both in this project.</summary>
        public XerRelationship[] Relationships { get; }
        /// <summary>The project's WBS nodes, in the order of the PROJWBS table.</summary>
        public XerWbsNode[] WbsNodes { get; }
        /// <summary>The relationships from activities of other projects (or of none in the file) to this project's activities.</summary>
        public XerExternalRelationship[] ExternalPredecessors { get; }
    }

    /// <summary>
    /// Reads the tables of an XerFile into projects, calendars, activities and relationships.
    /// A missing field or a value that cannot be read throws XerFormatException naming the file,
    /// the table and the row.
    /// </summary>
    public static class XerSchedules
    {
        /// <summary>The tables that readSchedules reads.</summary>
        public static readonly string[] scheduleTables = { "PROJECT", "PROJWBS", "CALENDAR", "TASK", "TASKPRED" };

        /// <summary>The tables that readProjects reads.</summary>
        public static readonly string[] projectTables = { "PROJECT", "PROJWBS" };

        /// <summary>
        /// TryParseExact tries each pattern in turn: minutes, then with seconds, then a bare date,
        /// which parses as midnight.
        /// </summary>
        private static readonly string[] dateFormats = { "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" };

        /// <summary>Reads a date in the forms that XER files write.</summary>
        public static bool tryParseDate(string text, out DateTime date)
        {
            // The invariant culture fixes the separators. DateTimeStyles.None rejects leading or
            // trailing spaces, and the result has DateTimeKind.Unspecified.
            return DateTime.TryParseExact(text, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        /// <summary>
        /// Whether the row of the PROJECT table is a project the file exports: export_flag "N"
        /// marks a project that is there only because exported activities relate to it.
        /// </summary>
        public static bool isExported(XerTable projects, string[] row)
        {
            // With no export_flag field every project counts as exported. Any value other than
            // exactly "N", including an empty one, also counts.
            int field = projects.IndexOf("export_flag");
            return field < 0 || row[field] != "N";
        }

        /// <summary>
        /// The projects the file exports (not those there only for external relationships, export_flag
        /// N), in the order of the PROJECT table.
        /// </summary>
        public static XerProject[] readExportedProjects(XerFile file)
        {
            XerTable projectTable = file.TryGetTable("PROJECT");
            // The index i pairs each project with its PROJECT row, which holds because
            // readProjects returns exactly one project per row, in table order. readProjects runs
            // first and throws when the table is missing, so projectTable is non-null inside the
            // lambda.
            return readProjects(file).Where((p, i) => isExported(projectTable, projectTable.Rows[i])).ToArray();
        }

        /// <summary>The projects of the file, in the order of the PROJECT table.</summary>
        public static XerProject[] readProjects(XerFile file)
        {
            XerTable table = file.TryGetTable("PROJECT");
            if (table == null)
            {
                throw new XerFormatException(file.Path, "no PROJECT table");
            }
            // Read before any project, so that a PROJWBS table lacking proj_id, wbs_name or
            // proj_node_flag throws even when PROJECT itself is fine.
            Dictionary<string, string> names = rootWbsNames(file);
            var r = new RowReader(file.Path, table);
            // Field throws at once when a required column is missing. OptionalField returns -1,
            // which Text reads as "" and Date as ValueNone on every row.
            int projectId = r.Field("proj_id");
            int shortName = r.Field("proj_short_name");
            int calendarId = r.OptionalField("clndr_id");
            int dataDate = r.Field("last_recalc_date");
            int planStart = r.OptionalField("plan_start_date");
            int lagCalendar = r.OptionalField("sched_calendar_on_relationship_lag");
            int retainedLogic = r.OptionalField("sched_retained_logic");
            int progressOverride = r.OptionalField("sched_progress_override");
            int expectedFinishes = r.OptionalField("sched_use_expect_end_flag");
            int lagFromEarlyStart = r.OptionalField("sched_lag_early_start_flag");
            var result = new XerProject[table.Rows.Count];
            for (int i = 0; i < result.Length; i++)
            {
                string[] row = table.Rows[i];
                // Text, Date and Error all work on the row held in r.Row, so it must be set before
                // anything is read from row i.
                r.Row = i;
                string id = row[projectId];
                FSharpValueOption<DateTime> start = r.Date(planStart);
                FSharpValueOption<DateTime> recalc = r.Date(dataDate);
                // The data date falls back to the plan start. The row fails only when both are
                // empty; a malformed date already threw inside Date.
                if (recalc.IsNone && start.IsNone)
                {
                    throw r.Error("last_recalc_date", "no data date");
                }
                // For example, a file without sched_retained_logic gets RetainedLogic whatever the
                // override flag says. "N" with override "Y" gives ProgressOverride, and "N" with
                // any other override value gives ActualDates.
                ProgressedSchedulingMode mode =
                    r.Text(retainedLogic) != "N" ? ProgressedSchedulingMode.RetainedLogic
                    : r.Text(progressOverride) == "Y" ? ProgressedSchedulingMode.ProgressOverride
                    : ProgressedSchedulingMode.ActualDates;
                result[i] = new XerProject(
                    id,
                    row[shortName],
                    names.TryGetValue(id, out string name) ? name : row[shortName],
                    recalc.IsSome ? recalc.Value : start.Value,
                    start,
                    r.Text(calendarId),
                    lagCalendarMode(r, lagCalendar),
                    mode,
                    r.Text(expectedFinishes) == "Y",
                    r.Text(lagFromEarlyStart) == "Y" ? StartToStartLagMode.EarlyStart : StartToStartLagMode.ActualStart);
            }
            return result;
        }

        /// <summary>The names of the projects' root WBS nodes, by proj_id.</summary>
        public static Dictionary<string, string> rootWbsNames(XerFile file)
        {
            // Keys compare ordinally, so proj_id values match only exactly as written.
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            XerTable wbs = file.TryGetTable("PROJWBS");
            if (wbs != null)
            {
                // A missing PROJWBS table leaves the dictionary empty, and every project then
                // takes its short name as its name. A present table must have the three fields
                // below.
                var wbsReader = new RowReader(file.Path, wbs);
                int wbsProject = wbsReader.Field("proj_id");
                int wbsName = wbsReader.Field("wbs_name");
                int wbsRoot = wbsReader.Field("proj_node_flag");
                foreach (string[] row in wbs.Rows)
                {
                    if (row[wbsRoot] == "Y")
                    {
                        // The indexer overwrites, so when one project has several rows flagged
                        // "Y", the last in table order names it.
                        names[row[wbsProject]] = row[wbsName];
                    }
                }
            }
            return names;
        }

        /// <summary>Every project of the file with its activities, relationships and calendars.</summary>
        public static XerSchedule[] readSchedules(XerFile file)
        {
            // PROJECT must exist, because readProjects throws otherwise. CALENDAR, PROJWBS, TASK
            // and TASKPRED may each be absent, giving empty collections.
            XerProject[] projects = readProjects(file);
            Dictionary<string, XerCalendar> calendars = readCalendars(file);
            var activitiesByProject = new Dictionary<string, List<XerActivity>>(StringComparer.Ordinal);
            var projectOfTask = new Dictionary<string, string>(StringComparer.Ordinal);
            // task_id to task_code, and proj_id to proj_short_name. These give external
            // predecessors readable names when their task or project is in the file.
            var codeOfTask = new Dictionary<string, string>(StringComparer.Ordinal);
            var projectCodes = new Dictionary<string, string>(StringComparer.Ordinal);
            var wbsByProject = new Dictionary<string, List<XerWbsNode>>(StringComparer.Ordinal);
            var externalsByProject = new Dictionary<string, List<XerExternalRelationship>>(StringComparer.Ordinal);
            // Only proj_id values from PROJECT get lists. Later lookups in these dictionaries
            // decide whether a WBS row, task or relationship belongs to a schedule.
            foreach (XerProject project in projects)
            {
                activitiesByProject[project.ProjectId] = new List<XerActivity>();
                projectCodes[project.ProjectId] = project.ProjectCode;
                wbsByProject[project.ProjectId] = new List<XerWbsNode>();
                externalsByProject[project.ProjectId] = new List<XerExternalRelationship>();
            }
            XerTable wbs = file.TryGetTable("PROJWBS");
            if (wbs != null)
            {
                var r = new RowReader(file.Path, wbs);
                int wbsId = r.Field("wbs_id");
                int projectId = r.Field("proj_id");
                // parent_wbs_id and wbs_short_name are optional, and become "" in every node when
                // their fields are missing.
                int parent = r.OptionalField("parent_wbs_id");
                int shortName = r.OptionalField("wbs_short_name");
                int name = r.Field("wbs_name");
                for (int i = 0; i < wbs.Rows.Count; i++)
                {
                    r.Row = i;
                    string[] row = wbs.Rows[i];
                    // WBS rows of a proj_id missing from PROJECT are skipped without error, unlike
                    // tasks, which throw.
                    if (wbsByProject.TryGetValue(row[projectId], out List<XerWbsNode> nodes))
                    {
                        nodes.Add(new XerWbsNode(row[wbsId], r.Text(parent), r.Text(shortName), row[name]));
                    }
                }
            }
            XerTable tasks = file.TryGetTable("TASK");
            if (tasks != null)
            {
                var r = new RowReader(file.Path, tasks);
                int projectId = r.Field("proj_id");
                for (int i = 0; i < tasks.Rows.Count; i++)
                {
                    r.Row = i;
                    // readActivity reads the row at r.Row and looks up its own fields on each
                    // call. A bad value in any field throws before the project and calendar checks
                    // below.
                    XerActivity activity = readActivity(r);
                    string project = tasks.Rows[i][projectId];
                    if (!activitiesByProject.TryGetValue(project, out List<XerActivity> list))
                    {
                        throw r.Error("proj_id", $"no project {project}");
                    }
                    // Checked here so that assembling each schedule can index the calendar
                    // dictionary by an activity's calendar id without a failed lookup.
                    if (!calendars.ContainsKey(activity.CalendarId))
                    {
                        throw r.Error("clndr_id", $"no calendar {activity.CalendarId}");
                    }
                    // task_id must be unique across the whole file, not just within a project,
                    // because projectOfTask and codeOfTask are shared by all projects.
                    if (projectOfTask.ContainsKey(activity.TaskId))
                    {
                        throw r.Error("task_id", $"task {activity.TaskId} appears twice");
                    }
                    projectOfTask.Add(activity.TaskId, project);
                    codeOfTask.Add(activity.TaskId, activity.Activity.Code);
                    list.Add(activity);
                }
            }
            var relationshipsByProject = new Dictionary<string, List<XerRelationship>>(StringComparer.Ordinal);
            foreach (XerProject project in projects)
            {
                relationshipsByProject[project.ProjectId] = new List<XerRelationship>();
            }
            XerTable preds = file.TryGetTable("TASKPRED");
            if (preds != null)
            {
                var r = new RowReader(file.Path, preds);
                // task_pred_id, task_id, pred_task_id, pred_type and lag_hr_cnt are required.
                // pred_proj_id is used only to name a predecessor whose task is not in TASK.
                int id = r.Field("task_pred_id");
                int successor = r.Field("task_id");
                int predecessor = r.Field("pred_task_id");
                int type = r.Field("pred_type");
                int lag = r.Field("lag_hr_cnt");
                int predecessorProjectId = r.OptionalField("pred_proj_id");
                for (int i = 0; i < preds.Rows.Count; i++)
                {
                    r.Row = i;
                    string[] row = preds.Rows[i];
                    // The type and lag are parsed before the row is classified, so even a row that
                    // is dropped later must have a known pred_type and a numeric lag.
                    var relationship = new XerRelationship(row[id], row[predecessor], row[successor], relationshipType(r, type), r.Minutes(lag));
                    // A relationship with an activity of another project (or of none in the file)
                    // is external to both schedules.
                    bool hasSuccessor = projectOfTask.TryGetValue(relationship.SuccessorTaskId, out string project);
                    // When the predecessor is not in TASK, TryGetValue leaves predecessorProject
                    // null, which the fallback below relies on.
                    bool hasPredecessor = projectOfTask.TryGetValue(relationship.PredecessorTaskId, out string predecessorProject);
                    // Both ends belong to one project, so the relationship is internal to that
                    // project's schedule.
                    if (hasSuccessor && hasPredecessor && project == predecessorProject)
                    {
                        relationshipsByProject[project].Add(relationship);
                    }
                    else if (hasSuccessor)
                    {
                        string predecessorCode = codeOfTask.TryGetValue(relationship.PredecessorTaskId, out string code) ? code : "#" + relationship.PredecessorTaskId;
                        // A null predecessorProject falls back to pred_proj_id, or to "" when that
                        // field is missing. The lookup below then turns a known proj_id into its
                        // short name.
                        string otherProject = predecessorProject ?? r.Text(predecessorProjectId);
                        externalsByProject[project].Add(new XerExternalRelationship(projectCodes.TryGetValue(otherProject, out string projectCode) ? projectCode : otherProject,
                            predecessorCode, relationship.SuccessorTaskId, relationship.RelationshipType, relationship.Lag));
                    }
                }
            }
            var result = new XerSchedule[projects.Length];
            for (int i = 0; i < projects.Length; i++)
            {
                XerProject project = projects[i];
                List<XerActivity> activities = activitiesByProject[project.ProjectId];
                // The project's default calendar first, then the others in the order the
                // activities first use them.
                var used = new List<XerCalendar>();
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // An empty clndr_id means the project names no default calendar, and the list then
                // holds only the activities' calendars.
                if (project.DefaultCalendarId.Length > 0)
                {
                    if (!calendars.TryGetValue(project.DefaultCalendarId, out XerCalendar projectCalendar))
                    {
                        throw new XerFormatException(file.Path, $"table PROJECT, project {project.ProjectCode}: no calendar {project.DefaultCalendarId}");
                    }
                    used.Add(projectCalendar);
                    seen.Add(project.DefaultCalendarId);
                }
                foreach (XerActivity activity in activities)
                {
                    // HashSet.Add returns false for an id already taken. Each calendar is added
                    // once, at its first use, which keeps first-use order.
                    if (seen.Add(activity.CalendarId))
                    {
                        used.Add(calendars[activity.CalendarId]);
                    }
                }
                result[i] = new XerSchedule(file.Path, project, used.ToArray(), activities.ToArray(), relationshipsByProject[project.ProjectId].ToArray(),
                    wbsByProject[project.ProjectId].ToArray(), externalsByProject[project.ProjectId].ToArray());
            }
            return result;
        }

        /// <summary>The calendars of the CALENDAR table by clndr_id.</summary>
        public static Dictionary<string, XerCalendar> readCalendars(XerFile file)
        {
            var result = new Dictionary<string, XerCalendar>(StringComparer.Ordinal);
            XerTable table = file.TryGetTable("CALENDAR");
            if (table == null)
            {
                // With no CALENDAR table the result is empty, and any TASK row then fails the
                // calendar check in readSchedules.
                return result;
            }
            var r = new RowReader(file.Path, table);
            int id = r.Field("clndr_id");
            int name = r.Field("clndr_name");
            // clndr_type, day_hr_cnt and base_clndr_id are optional. A missing day_hr_cnt gives 8
            // hours per day, and a missing base_clndr_id makes every blank calendar fail.
            int type = r.OptionalField("clndr_type");
            int hoursPerDay = r.OptionalField("day_hr_cnt");
            int data = r.Field("clndr_data");
            int baseCalendar = r.OptionalField("base_clndr_id");
            // A calendar with an empty clndr_data takes that of its base calendar, so those are
            // read once every other calendar is.
            var pending = new List<int>();
            for (int i = 0; i < table.Rows.Count; i++)
            {
                r.Row = i;
                string[] row = table.Rows[i];
                // Data made only of whitespace also counts as empty and waits for its base
                // calendar.
                if (row[data].Trim().Length == 0)
                {
                    pending.Add(i);
                    continue;
                }
                Calendar calendar;
                try
                {
                    // CalendarData.parse gets the hours per day, which is 8 when day_hr_cnt is
                    // empty or missing.
                    calendar = CalendarData.parse(row[data], r.Number(hoursPerDay, 8.0));
                }
                catch (FormatException e)
                {
                    // Only a FormatException is turned into a row error that names clndr_data.
                    // Other exceptions pass up unchanged.
                    throw r.Error("clndr_data", e.Message);
                }
                add(r, result, new XerCalendar(row[id], row[name], calendarType(r, type), calendar));
            }
            // The base must already be in result. That is either a calendar with its own data, or
            // a blank one earlier in table order, since each pending row is added as it is
            // resolved.
            foreach (int i in pending)
            {
                r.Row = i;
                string[] row = table.Rows[i];
                // base_clndr_id is looked up as text. When the field is missing the key is "",
                // which matches only a calendar whose clndr_id is empty.
                if (!result.TryGetValue(r.Text(baseCalendar), out XerCalendar source))
                {
                    throw r.Error("clndr_data", "empty, and no base calendar");
                }
                // The shifts and exceptions come from the base, but the conversion factors come
                // from this row's day_hr_cnt. A base at 8 hours and a derived row at 10 therefore
                // keep the same work pattern while converting days at 10 hours.
                Calendar calendar = new Calendar(source.Calendar.StandardShifts, source.Calendar.Exceptions, new TimeConversionFactors(r.Number(hoursPerDay, 8.0)));
                add(r, result, new XerCalendar(row[id], row[name], calendarType(r, type), calendar));
            }
            return result;
        }

        /// <summary>
        /// Adds the calendar and throws when its clndr_id is already present. The error names the
        /// row now in r.Row, which is the later of the two duplicates.
        /// </summary>
        private static void add(RowReader r, Dictionary<string, XerCalendar> calendars, XerCalendar calendar)
        {
            if (calendars.ContainsKey(calendar.CalendarId))
            {
                throw r.Error("clndr_id", $"calendar {calendar.CalendarId} appears twice");
            }
            calendars.Add(calendar.CalendarId, calendar);
        }

        private static XerActivity readActivity(RowReader r)
        {
            // r.Row must already point at the task being read; readSchedules sets it before each
            // call.
            string[] row = r.Table.Rows[r.Row];
            FSharpValueOption<DateTime> actualStart = r.Date(r.OptionalField("act_start_date"));
            FSharpValueOption<DateTime> actualFinish = r.Date(r.OptionalField("act_end_date"));
            // A completed milestone has only the one actual date of its kind: it is both.
            if (r.Text(r.OptionalField("status_code")) == "TK_Complete")
            {
                if (actualFinish.IsNone)
                {
                    actualFinish = actualStart;
                }
                if (actualStart.IsNone)
                {
                    actualStart = actualFinish;
                }
            }
            // task_code, task_name, task_type and remain_drtn_hr_cnt are required. Field throws a
            // table-level error when one of them is missing.
            var activity = new Activity(
                row[r.Field("task_code")],
                row[r.Field("task_name")],
                activityType(r, r.Field("task_type")),
                actualStart,
                actualFinish,
                r.Minutes(r.Field("remain_drtn_hr_cnt")));
            // task_id and clndr_id are required. Every other field here is optional and reads as
            // empty, ValueNone, ASAP or zero when missing.
            return new XerActivity(
                row[r.Field("task_id")],
                row[r.Field("clndr_id")],
                r.Text(r.OptionalField("wbs_id")),
                activity,
                r.Minutes(r.OptionalField("target_drtn_hr_cnt")),
                r.Date(r.OptionalField("early_start_date")),
                r.Date(r.OptionalField("early_end_date")),
                constraintType(r, r.OptionalField("cstr_type")),
                r.Date(r.OptionalField("cstr_date")),
                constraintType(r, r.OptionalField("cstr_type2")),
                r.Date(r.OptionalField("cstr_date2")),
                r.Date(r.OptionalField("suspend_date")),
                r.Date(r.OptionalField("resume_date")),
                r.Date(r.OptionalField("expect_end_date")),
                r.Date(r.OptionalField("external_early_start_date")),
                r.Number(r.OptionalField("phys_complete_pct"), 0.0));
        }

        /// <summary>
        /// task_type is a required field, so field is a valid index. An empty or unlisted value
        /// throws with the field's name.
        /// </summary>
        private static ActivityType activityType(RowReader r, int field)
        {
            switch (r.Text(field))
            {
                case "TT_Task": return ActivityType.TaskDependent;
                case "TT_Rsrc": return ActivityType.ResourceDependent;
                case "TT_Mile": return ActivityType.StartMilestone;
                case "TT_FinMile": return ActivityType.FinishMilestone;
                case "TT_LOE": return ActivityType.LevelOfEffort;
                case "TT_WBS": return ActivityType.WBSSummary;
                default: throw r.Error(r.Table.Fields[field], $"unknown activity type '{r.Text(field)}'");
            }
        }

        /// <summary>
        /// The constraints that hold an activity's early dates; those that only bound its late
        /// dates (start or finish on or before) read as none.
        /// </summary>
        private static ActivityConstraintType constraintType(RowReader r, int field)
        {
            // A missing cstr_type or cstr_type2 field gives -1, which Text reads as "" and so as
            // ASAP. The throwing branch is reached only with a non-empty value, so field is then a
            // valid index into Fields.
            switch (r.Text(field))
            {
                case "":
                case "CS_MSOB":
                case "CS_MEOB":
                    return ActivityConstraintType.ASAP;
                case "CS_MSO":
                case "CS_MANDSTART":
                    return ActivityConstraintType.MS;
                case "CS_MEO":
                case "CS_MANDFIN":
                    return ActivityConstraintType.MF;
                case "CS_MSOA": return ActivityConstraintType.SOOA;
                case "CS_MEOA": return ActivityConstraintType.FOOA;
                case "CS_ALAP": return ActivityConstraintType.ALAP;
                default: throw r.Error(r.Table.Fields[field], $"unknown constraint '{r.Text(field)}'");
            }
        }

        /// <summary>
        /// Reads pred_type. Any value other than the four listed, an empty one included, throws.
        /// </summary>
        public static RelationshipType relationshipType(RowReader r, int field)
        {
            switch (r.Text(field))
            {
                case "PR_FS": return RelationshipType.FinishToStart;
                case "PR_SS": return RelationshipType.StartStart;
                case "PR_FF": return RelationshipType.FinishFinish;
                case "PR_SF": return RelationshipType.StartFinish;
                default: throw r.Error(r.Table.Fields[field], $"unknown relationship type '{r.Text(field)}'");
            }
        }

        /// <summary>
        /// An empty value or a missing clndr_type reads as Base. Any other unlisted value throws
        /// with the field's name.
        /// </summary>
        private static CalendarType calendarType(RowReader r, int field)
        {
            switch (r.Text(field))
            {
                case "":
                case "CA_Base": return CalendarType.Base;
                case "CA_Project": return CalendarType.Project;
                case "CA_Rsrc": return CalendarType.Resource;
                default: throw r.Error(r.Table.Fields[field], $"unknown calendar type '{r.Text(field)}'");
            }
        }

        /// <summary>
        /// Maps the project's relationship-lag calendar setting. An empty value or a missing field
        /// reads as the predecessor's calendar.
        /// </summary>
        private static LagCalendarMode lagCalendarMode(RowReader r, int field)
        {
            switch (r.Text(field))
            {
                case "":
                case "rcal_Predecessor": return LagCalendarMode.PredecessorCalendar;
                case "rcal_Successor": return LagCalendarMode.SuccessorCalendar;
                case "rcal_24Hour": return LagCalendarMode.Calendar24Hour;
                case "rcal_ProjDefault": return LagCalendarMode.ProjectDefaultCalendar;
                default: throw r.Error(r.Table.Fields[field], $"unknown lag calendar '{r.Text(field)}'");
            }
        }

        /// <summary>Reads the values of one table, row by row, naming the file, table and row in its errors.</summary>
        public sealed class RowReader
        {
            public RowReader(string path, XerTable table)
            {
                Path = path;
                Table = table;
            }

            public readonly string Path;
            public readonly XerTable Table;
            /// <summary>
            /// Zero-based index into Table.Rows. It must be set before Text, Date, Number or
            /// Minutes, and Error reports it as Row + 1.
            /// </summary>
            public int Row;

            public int Field(string name)
            {
                // Returns the column index of a required field, and throws naming only the table
                // when that field is absent.
                int index = Table.IndexOf(name);
                if (index < 0)
                {
                    throw new XerFormatException(Path, $"table {Table.Name}: no field {name}");
                }
                return index;
            }

            /// <summary>
            /// Returns -1 for a missing field. Text, Date and Number treat that index as an empty
            /// value.
            /// </summary>
            public int OptionalField(string name)
            {
                return Table.IndexOf(name);
            }

            public XerFormatException Error(string field, string message)
            {
                // Returned rather than thrown, so callers write "throw r.Error(...)" and the
                // compiler sees the branch end.
                return new XerFormatException(Path, $"table {Table.Name}, row {Row + 1}, {field}: {message}");
            }

            /// <summary>The value, or "" for a field the table does not have.</summary>
            public string Text(int field)
            {
                return field < 0 ? "" : Table.Rows[Row][field];
            }

            /// <summary>
            /// Empty text, or a missing field, gives ValueNone. Non-empty text must match one of
            /// the formats in dateFormats or the row fails.
            /// </summary>
            public FSharpValueOption<DateTime> Date(int field)
            {
                string text = Text(field);
                if (text.Length == 0)
                {
                    return FSharpValueOption<DateTime>.ValueNone;
                }
                if (!tryParseDate(text, out DateTime date))
                {
                    throw Error(Table.Fields[field], $"'{text}' is not a date");
                }
                return FSharpValueOption<DateTime>.NewValueSome(date);
            }

            /// <summary>
            /// ifEmpty is returned for empty text or a missing field. Otherwise NumberStyles.Float
            /// with the invariant culture accepts a "." decimal point, a sign and an exponent, but
            /// not thousands separators.
            /// </summary>
            public double Number(int field, double ifEmpty)
            {
                string text = Text(field);
                if (text.Length == 0)
                {
                    return ifEmpty;
                }
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    throw Error(Table.Fields[field], $"'{text}' is not a number");
                }
                return value;
            }

            /// <summary>A number of hours, as whole minutes.</summary>
            public int Minutes(int field)
            {
                // Math.Round rounds halfway values to the even minute: 2.5 hours gives 150
                // minutes. An empty value or a missing field gives 0.
                return (int)Math.Round(Number(field, 0.0) * 60.0);
            }
        }
    }
}
