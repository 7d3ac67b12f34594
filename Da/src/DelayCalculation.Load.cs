/*
 * Loads the snapshots of a dataset from XER files and orders them for building it. Each distinct
 * file and encoding is parsed once through the context's cache, and each snapshot takes the
 * schedule of its project from it. A file that fails to parse, or that lacks the project, records
 * a failure for that snapshot. Any failure makes the whole load an error listing every failed
 * snapshot; otherwise the schedules are sorted by data date and passed to createDataset.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Drarotro.Xer;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Da
{
    public static partial class DelayCalculation
    {
        /// <summary>How far a calculation has gone: stage of numStages, and percent of that stage.</summary>
        public sealed class CalculationProgress
        {
            public CalculationProgress(int stage, int numStages, string stageName, int percent)
            {
                this.Stage = stage;
                this.NumStages = numStages;
                this.StageName = stageName;
                this.Percent = percent;
            }

            public int Stage { get; }
            public int NumStages { get; }
            public string StageName { get; }
            public int Percent { get; }
        }

        /// <summary>
        /// Reads the snapshots from their files (through the context's cache) and builds the
        /// dataset. Every snapshot whose file cannot be read, or that its file does not hold, is
        /// named in the failure with its file.
        /// </summary>
        public static FSharpResult<ScheduleCaching.LoadedDataset, ScheduleCaching.LoadFailureInfo> loadDataset(Types.ApplicationContext appCtx, CancellationToken cancellationToken, ScheduleCaching.SnapshotToLoad[] snapshotsToLoad)
        {
            // Parsed files keyed by path and code page, holding errors as well as schedules, so a
            // file shared by several snapshots is read once per encoding and each of its snapshots
            // reports the same error.
            var files = new Dictionary<Tuple<string, int>, FSharpResult<XerSchedule[], XerFormatException>>();
            // Failures by snapshot id; a repeated id keeps only its last failure.
            var failures = MapModule.Empty<int, Tuple<string, string>>();
            var loaded = new List<Tuple<ScheduleCaching.SnapshotToLoad, XerSchedule>>();
            foreach (ScheduleCaching.SnapshotToLoad snapshot in snapshotsToLoad)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var key = Tuple.Create(snapshot.filePath, snapshot.encoding.CodePage);
                if (!files.TryGetValue(key, out FSharpResult<XerSchedule[], XerFormatException> file))
                {
                    try
                    {
                        file = FSharpResult<XerSchedule[], XerFormatException>.NewOk(
                            XerSchedules.readSchedules(appCtx.Caching.getScheduleTables(snapshot.filePath, snapshot.encoding)));
                    }
                    catch (XerFormatException e)
                    {
                        file = FSharpResult<XerSchedule[], XerFormatException>.NewError(e);
                    }
                    files.Add(key, file);
                }
                if (file.IsError)
                {
                    failures = failures.Add(snapshot.snapshotId, ScheduleCaching.fileFailure(snapshot, file.ErrorValue.Detail));
                    continue;
                }
                // The first schedule of the file whose project id matches; null when none does.
                XerSchedule schedule = Array.Find(file.ResultValue, s => s.Project.ProjectId == snapshot.projectId);
                if (schedule == null)
                {
                    failures = failures.Add(snapshot.snapshotId, ScheduleCaching.fileFailure(snapshot, $"no project {snapshot.projectId}"));
                    continue;
                }
                loaded.Add(Tuple.Create(snapshot, schedule));
            }
            // Loading is all or nothing: one failed snapshot returns an error with every failure
            // found, and no dataset is built.
            if (!failures.IsEmpty)
            {
                return FSharpResult<ScheduleCaching.LoadedDataset, ScheduleCaching.LoadFailureInfo>.NewError(new ScheduleCaching.LoadFailureInfo(failures));
            }
            // The snapshots go in the order of their data dates; List.Sort is not stable, so equal
            // dates keep the order asked for through the index.
            var indexes = new List<int>();
            for (int i = 0; i < loaded.Count; i++)
            {
                indexes.Add(i);
            }
            indexes.Sort((a, b) =>
            {
                int byDate = loaded[a].Item2.Project.DataDate.CompareTo(loaded[b].Item2.Project.DataDate);
                return byDate != 0 ? byDate : a.CompareTo(b);
            });
            var snapshots = new ScheduleCaching.SnapshotToLoad[loaded.Count];
            var schedules = new XerSchedule[loaded.Count];
            // Snapshots and schedules are filled in the same sorted order, so index i of both
            // names the same snapshot.
            for (int i = 0; i < indexes.Count; i++)
            {
                snapshots[i] = loaded[indexes[i]].Item1;
                schedules[i] = loaded[indexes[i]].Item2;
            }
            // Checked again after the last snapshot, so a cancellation during sorting stops before
            // the dataset is built.
            cancellationToken.ThrowIfCancellationRequested();
            return ScheduleCaching.createDataset(snapshots, schedules);
        }
    }
}
