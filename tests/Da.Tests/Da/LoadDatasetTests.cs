/*
 * Loads XER snapshot files through ScheduleCaching.loadDataset and checks the resulting dataset:
 * the order of its snapshots, the activities, relationships and calendars it parses, the ids it
 * unifies across snapshots, WBS nodes, forward-pass outputs, and the messages for files that fail.
 * Each test instance makes its own temporary folder, which holds the SQLite store that context
 * sets up and any altered data files a test writes. Dispose clears the SQLite connection pools
 * before deleting that folder. context and dataFile are internal static, so DelayCalculationTests
 * builds its context and finds its data files the same way.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Drarotro;
using Drarotro.Scheduling;
using Microsoft.FSharp.Core;
using Xunit;

namespace Da.Tests.Da
{
    /// <summary>
    /// Three weekly snapshots of one small project (tests/Da.Tests/Data/demo-*.xer): Start is done on
    /// 8 Jan, Design (40 h) follows it, Review (8 h, SS + 16 h from Design) is added in the second,
    /// Build (80 h, on a 6-day 10-hour calendar) follows both, and Finish follows Build after 8 h,
    /// not before 9 Feb 17:00. The third snapshot adds a holiday to the 5-day calendar.
    /// </summary>
    public sealed class LoadDatasetTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives every test its own store and scratch files, so tests never
        /// see each other's state.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "da-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Types.ApplicationContext appCtx;
        /// <summary>
        /// Windows-1252; altered copies are read and written in it, and it is the encoding handed
        /// to the loader, so edited files keep the bytes the loader expects.
        /// </summary>
        private readonly Encoding encoding;

        public LoadDatasetTests()
        {
            // Created before context, whose configuration and setup are given paths inside it.
            Directory.CreateDirectory(folder);
            appCtx = context(folder);
            encoding = Types.encodings.First(e => e.Encoding.CodePage == 1252).Encoding;
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep store.sqlite open, and an open file would make
            // the recursive delete fail.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        /// <summary>The context as the program makes it, over folder; unless given, its dialogs show nothing and answer no.</summary>
        internal static Types.ApplicationContext context(string folder, Types.Dialogs dialogs = null)
        {
            var configuration = new Types.Configuration(Path.Combine(folder, "store.sqlite"));
            // For any argument, the notifier does nothing, the yes/no question answers false, and
            // both prompts return no value.
            dialogs ??= new Types.Dialogs(_ => { }, _ => false, (title, path) => FSharpValueOption<string>.ValueNone, (prompt, text) => FSharpValueOption<string>.ValueNone);
            return new Types.ApplicationContext(Types.SetUp.create(configuration, folder), dialogs, configuration, new Types.Caching(configuration));
        }

        /// <summary>
        /// CallerFilePath supplies the calling source file's path, so names resolve to the Data
        /// folder beside the test folder whatever the working directory is.
        /// </summary>
        internal static string dataFile(string name, [CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "..", "Data", name);
        }

        private ScheduleCaching.SnapshotToLoad snapshot(int id, string path)
        {
            // Every snapshot asks for project "101"; the rejection test passes "999" to show that
            // this id picks the project.
            return new ScheduleCaching.SnapshotToLoad(id, path, "101", encoding);
        }

        private FSharpResult<ScheduleCaching.LoadedDataset, ScheduleCaching.LoadFailureInfo> load(params ScheduleCaching.SnapshotToLoad[] snapshots)
        {
            // Blocks on the task, so each test runs synchronously.
            return ScheduleCaching.loadDataset(appCtx, snapshots).Result;
        }

        private ScheduleCaching.LoadedDataset loadDemo()
        {
            // The ids are passed as 3, 1, 2, so the first test can show that loading sorts the
            // snapshots by data date rather than keeping the argument order.
            var result = load(
                snapshot(3, dataFile("demo-2024-01-22.xer")),
                snapshot(1, dataFile("demo-2024-01-08.xer")),
                snapshot(2, dataFile("demo-2024-01-15.xer")));
            Assert.True(result.IsOk);
            return result.ResultValue;
        }

        [Fact]
        public void LoadDataset_ReturnsTheSnapshotsInDataDateOrderWithWhatTheirFilesHold()
        {
            ScheduleCaching.LoadedDataset dataset = loadDemo();

            Assert.Equal(new[] { 1, 2, 3 }, dataset.snapshotsToLoad.rawArrayUnsafe.Select(s => s.snapshotId));
            // Index 1 is the second snapshot after sorting, the one with data date 15 Jan.
            Types.ProjectInfoSDA info = dataset.projectInfos.rawArrayUnsafe[1];
            Assert.Equal(("DEMO", "Demo Bridge", "demo-2024-01-15", new DateTime(2024, 1, 15, 8, 0, 0)), (info.projectCode, info.projectName, info.snapshotName, info.gyt));

            ScheduleCaching.Schedule second = dataset.schedules.rawArrayUnsafe[1];
            Activity[] activities = second.Activities.rawArrayUnsafe;
            // Review (A1015) first appears here, between Design and Build.
            Assert.Equal(new[] { "A1000", "A1010", "A1015", "A1020", "A1030" }, activities.Select(a => a.Code));
            Activity design = activities[1];
            // Durations are in minutes: 16 * 60 = 960 remaining.
            Assert.Equal(("Design", ActivityType.TaskDependent, new DateTime(2024, 1, 8, 8, 0, 0), false, 16 * 60),
                (design.Name, design.ActivityType, design.ActualStart.Value, design.ActualFinish.IsSome, design.RemainingDuration));
            // The completed start milestone has only an actual start in the file.
            Assert.Equal(new DateTime(2024, 1, 8, 8, 0, 0), activities[0].ActualFinish.Value);

            // Activity and relationship indices are per snapshot, so here 2 is Review, not its
            // unified id.
            FlatRelationship review = second.Relationships.rawArrayUnsafe.Single(r => r.succ == 2);
            Assert.Equal((1, RelationshipType.StartStart, 16 * 60), (review.pred, review.relType, review.lag));
            // Start-Design, Design-Review, Design-Build, Review-Build and Build-Finish.
            Assert.Equal(5, second.Relationships.rawArrayUnsafe.Length);

            Assert.Equal(new[] { "Standard 5 Day", "6 Day" }, second.Calendars.rawArrayUnsafe.Select(c => c.Name));
            Calendar standard = second.Calendars.rawArrayUnsafe[0].Calendar;
            // StandardShifts is indexed by DayOfWeek as an int, so Sunday is 0; an empty entry
            // means no work that day.
            Assert.Empty(standard.StandardShifts[(int)DayOfWeek.Sunday]);
            Assert.Equal(new[] { (8, 12), (13, 17) }, standard.StandardShifts[(int)DayOfWeek.Monday].Select(s => (s.Start.Hours, s.Finish.Hours)));
            // A holiday is an exception date with zero shifts.
            CalendarException holiday = Assert.Single(standard.Exceptions);
            Assert.Equal((new DateTime(2024, 1, 1), 0), (holiday.Date, holiday.Shifts.Length));
            Calendar sixDay = second.Calendars.rawArrayUnsafe[1].Calendar;
            Assert.Equal((7, 17, 10.0), (sixDay.StandardShifts[(int)DayOfWeek.Saturday][0].Start.Hours, sixDay.StandardShifts[(int)DayOfWeek.Saturday][0].Finish.Hours, sixDay.ConversionFactors.HoursPerDay));
            // ActivityCalendars holds, for each activity index, an index into Calendars; activity
            // 3 is Build.
            Assert.Equal("6 Day", second.Calendars.rawArrayUnsafe[second.ActivityCalendars.rawArrayUnsafe[3]].Name);
        }

        [Fact]
        public void LoadDataset_GivesEveryActivityAndCalendarOneIdAcrossTheSnapshots()
        {
            ScheduleCaching.LoadedDataset dataset = loadDemo();
            Types.UnifiedSchedule<Calendars.ProcessedCalendar> unified = dataset.unifiedSchedule;

            // Review counts once although it exists only in later snapshots.
            Assert.Equal((5, 5), (unified.counts.activitiesCount, unified.counts.relationshipsCount));
            // The first snapshot has no Review, so its index 2 is Build.
            int build = dataset.schedules.rawArrayUnsafe[0].ActivityIds.rawArrayUnsafe[2];
            // Build keeps one unified id in every snapshot, even though its per-snapshot index
            // moves when Review is inserted.
            Assert.All(dataset.schedules.rawArrayUnsafe, s => Assert.Equal(build, s.ActivityIds.rawArrayUnsafe[s.Activities.rawArrayUnsafe.ToList().FindIndex(a => a.Code == "A1020")]));
            int review = dataset.schedules.rawArrayUnsafe[1].ActivityIds.rawArrayUnsafe[2];
            ScheduleInputs<Types.UnifiedCalendarVersion>[] inputs = dataset.scheduleInputs.rawArrayUnsafe;
            // The sign bit (int.MinValue mask) reads as whether the activity exists in that
            // snapshot: Review is absent on 8 Jan and present on 15 Jan.
            Assert.Equal((false, true), ((inputs[0].activities.rawArrayUnsafe[review].exists_activityConstraint & int.MinValue) != 0, (inputs[1].activities.rawArrayUnsafe[review].exists_activityConstraint & int.MinValue) != 0));

            // Build's predecessors are Design (FS) and, from the second snapshot on, Review (FS).
            ActivityInputs buildInputs = inputs[1].activities.rawArrayUnsafe[build];
            // Shifting right by 3 drops the low three bits, which carry the activity type, and
            // leaves the predecessor offset; the next activity's offset ends Build's range.
            int first = buildInputs.predsOffset_activityType >> 3;
            int last = inputs[1].activities.rawArrayUnsafe[build + 1].predsOffset_activityType >> 3;
            // Build has one slot per predecessor that it has in any snapshot, laid out the same
            // way in each snapshot, so the offsets taken from inputs[1] also apply to inputs[0].
            Assert.Equal(2, last - first);
            Assert.All(inputs[1].predecessorRelationships.rawArrayUnsafe.Skip(first).Take(2), r => Assert.True(r.exists_ignored_hasLag_unused_isFinal_relType_id < 0));
            // In the first snapshot only Design's slot is marked as existing, because Review is
            // not yet there.
            Assert.Single(inputs[0].predecessorRelationships.rawArrayUnsafe.Skip(first).Take(2), r => r.exists_ignored_hasLag_unused_isFinal_relType_id < 0);

            // The 5-day calendar changed in the third snapshot: a second version of the same calendar.
            Assert.Equal(new[] { "24 Hour", "Standard 5 Day", "6 Day" }, unified.calendars.unifiedCalendars.rawArrayUnsafe.Select(c => c.name));
            // Standard 5 Day has two versions (before and after the holiday), plus one each for 24
            // Hour and 6 Day.
            Assert.Equal(4, unified.calendars.versions.rawArrayUnsafe.Length);
            // Start is on the 5-day calendar, so its calendarId is that calendar's unified id.
            int standard = inputs[0].activities.rawArrayUnsafe[0].calendarId;
            Assert.NotEqual(inputs[1].calendarVersions.rawArrayUnsafe[standard], inputs[2].calendarVersions.rawArrayUnsafe[standard]);
            // Assert.Same: a snapshot's calendar is the very processed calendar that its version
            // points at.
            Assert.Same(unified.calendars.processedCalendars.rawArrayUnsafe[inputs[2].calendarVersions.rawArrayUnsafe[standard].calendarIdx], inputs[2].calendars.rawArrayUnsafe[standard]);
        }

        [Fact]
        public void LoadDataset_GivesEachActivityItsWbsNodeWithOneIdAcrossTheSnapshots()
        {
            // wbs-*.xer: the second snapshot renames Start and DES, adds TST and moves Design from DES to BLD.
            ScheduleCaching.LoadedDataset dataset = load(snapshot(1, dataFile("wbs-2024-01-08.xer")), snapshot(2, dataFile("wbs-2024-01-15.xer"))).ResultValue;
            ScheduleInputs<Types.UnifiedCalendarVersion>[] inputs = dataset.scheduleInputs.rawArrayUnsafe;
            // Activities 0 Start, 1 Design; nodes 0 WBS, 1 DES, 2 BLD, 3 TST.
            Assert.Equal(new[] { 1, 1 }, inputs[0].activityWbsNodes.rawArrayUnsafe);
            // Design moves from DES (1) to BLD (2).
            Assert.Equal(new[] { 1, 2 }, inputs[1].activityWbsNodes.rawArrayUnsafe);
            // TST (3) does not exist in the first snapshot.
            Assert.Equal(new[] { true, true, true, false }, inputs[0].wbsNodeExists.rawArrayUnsafe);
            Assert.Equal(4, inputs[1].wbsNodeExists.rawArrayUnsafe.Count(e => e));
            // Compares, for one unified id, the name that each snapshot gives it.
            bool sameName(Func<ScheduleInputs<Types.UnifiedCalendarVersion>, UtilFs.Collections.TypedIndexArray<int>> names, int id) => names(inputs[0]).rawArrayUnsafe[id] == names(inputs[1]).rawArrayUnsafe[id];
            // Start was renamed and Design was not; DES was renamed and BLD was not.
            Assert.Equal((false, true, false, true), (sameName(i => i.activityNames, 0), sameName(i => i.activityNames, 1), sameName(i => i.wbsNodeNames, 1), sameName(i => i.wbsNodeNames, 2)));
        }

        [Fact]
        public void LoadedSnapshots_AreScheduledByTheEngine()
        {
            ScheduleCaching.LoadedDataset dataset = loadDemo();
            // getOutputs(i) gives the engine's results for snapshot i from the dataset's schedule
            // inputs.
            var cache = new ScheduleCaching.ScheduleInputsOutputsCache(dataset.scheduleInputs);
            // Engine dates are minutes after dataset.baseDate.
            DateTime date(int minutes) => dataset.baseDate.AddMinutes(minutes);
            // Maps an activity code in one snapshot to its unified id, which indexes the engine's
            // output arrays.
            int id(int snapshot, string code)
            {
                ScheduleCaching.Schedule schedule = dataset.schedules.rawArrayUnsafe[snapshot];
                return schedule.ActivityIds.rawArrayUnsafe[schedule.Activities.rawArrayUnsafe.ToList().FindIndex(a => a.Code == code)];
            }

            ForwardPassOutput first = cache.getOutputs(0).forwardPass;
            // Design ends Friday 12 Jan; Build starts on Saturday on its 6-day calendar.
            Assert.Equal(new DateTime(2024, 1, 12, 17, 0, 0), date(first.actRemEarlyFinishes.rawArrayUnsafe[id(0, "A1010")]));
            Assert.Equal(new DateTime(2024, 1, 13, 7, 0, 0), date(first.actRemEarlyStarts.rawArrayUnsafe[id(0, "A1020")]));
            // 80 h at 10 h a day is eight working days from Saturday 13 Jan, skipping Sunday: 13
            // and 15-20 Jan make seven, and Monday 22 Jan at 17:00 ends the eighth.
            Assert.Equal(new DateTime(2024, 1, 22, 17, 0, 0), date(first.actRemEarlyFinishes.rawArrayUnsafe[id(0, "A1020")]));
            // Finish on or after 9 Feb 17:00 holds the project finish.
            Assert.Equal(new DateTime(2024, 2, 9, 17, 0, 0), date(first.projectFinish));

            // Third snapshot: 64 h of Build remain from the data date, Monday 22 Jan 08:00.
            ForwardPassOutput third = cache.getOutputs(2).forwardPass;
            Assert.Equal(new DateTime(2024, 1, 29, 12, 0, 0), date(third.actRemEarlyFinishes.rawArrayUnsafe[id(2, "A1020")]));
            // Build has an actual start by this snapshot, so it is scheduled as in progress from
            // the data date.
            Assert.Equal(ActivityStatus.InProgress, third.actStatuses.rawArrayUnsafe[id(2, "A1020")]);
        }

        [Fact]
        public void AStartToStartLagFromAStartedActivity_RunsFromItsActualStartUnlessTheProjectSaysEarlyStart()
        {
            // Second snapshot: Design started 8 Jan 08:00, so Review (SS + 16 h) may start at the
            // data date, 15 Jan 08:00; lags from early starts put it 16 h after the data date.
            string text = File.ReadAllText(dataFile("demo-2024-01-15.xer"), encoding);
            string early = Path.Combine(folder, "early.xer");
            // Adds a sched_lag_early_start_flag column after sched_retained_logic in the header
            // and a Y value in the matching position of the data row, which turns the option on.
            File.WriteAllText(early, text.Replace("sched_retained_logic", "sched_retained_logic\tsched_lag_early_start_flag").Replace("rcal_Predecessor\tY", "rcal_Predecessor\tY\tY"), encoding);
            // Loads the one file as a single snapshot and returns Review's remaining early start
            // as a date.
            DateTime reviewStart(string path)
            {
                ScheduleCaching.LoadedDataset dataset = load(snapshot(1, path)).ResultValue;
                int review = dataset.schedules.rawArrayUnsafe[0].ActivityIds.rawArrayUnsafe[2];
                return dataset.baseDate.AddMinutes(new ScheduleCaching.ScheduleInputsOutputsCache(dataset.scheduleInputs).getOutputs(0).forwardPass.actRemEarlyStarts.rawArrayUnsafe[review]);
            }

            Assert.Equal(new DateTime(2024, 1, 15, 8, 0, 0), reviewStart(dataFile("demo-2024-01-15.xer")));
            // Sixteen working hours from 15 Jan 08:00 on 8-hour days fill 15 and 16 Jan, so Review
            // starts 17 Jan 08:00.
            Assert.Equal(new DateTime(2024, 1, 17, 8, 0, 0), reviewStart(early));
        }

        [Fact]
        public void LoadDataset_NamesTheFileOfEachSnapshotThatCannotBeLoaded()
        {
            string broken = dataFile("demo-broken-task.xer");
            // The first file is valid, so the error must belong to snapshot 2 alone.
            var result = load(snapshot(1, dataFile("demo-2024-01-08.xer")), snapshot(2, broken));

            Assert.True(result.IsError);
            // Item1 is a short title that names the file; Item2 gives the full path, the table and
            // the line.
            Tuple<string, string> failure = Assert.Single(result.ErrorValue.errorsBySnapshotId).Value;
            Assert.Equal(2, result.ErrorValue.errorsBySnapshotId.Keys.Single());
            Assert.Equal("Cannot load demo-broken-task.xer", failure.Item1);
            Assert.StartsWith(broken + ": table TASK, line ", failure.Item2);
        }

        [Fact]
        public void LoadDataset_RejectsALoopAndAProjectTheFileDoesNotHold()
        {
            // Design after Finish closes a loop Design - Build - Finish.
            string text = File.ReadAllText(dataFile("demo-2024-01-08.xer"), encoding);
            string looped = Path.Combine(folder, "looped.xer");
            // Inserts one extra relationship row just before the %E end marker, leaving the rest
            // of the file unchanged.
            File.WriteAllText(looped, text.Replace("%E", "%R\t16\t2\t4\t101\t101\tPR_FS\t0\r\n%E"), encoding);

            // Only the looped snapshot should report an error; the valid second one adds none.
            var loop = load(snapshot(1, looped), snapshot(2, dataFile("demo-2024-01-15.xer")));
            var missing = load(new ScheduleCaching.SnapshotToLoad(3, dataFile("demo-2024-01-15.xer"), "999", encoding));

            Assert.Equal(looped + ": the relationships of project DEMO form a loop", Assert.Single(loop.ErrorValue.errorsBySnapshotId).Value.Item2);
            // EndsWith, since the path in front comes from dataFile.
            Assert.EndsWith("demo-2024-01-15.xer: no project 999", missing.ErrorValue.errorsBySnapshotId[3].Item2);
        }
    }
}
