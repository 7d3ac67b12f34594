using System;
using System.IO;
using System.Threading;
using Da.Shared;
using Elmish;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using OfficeOpenXml;
using static Da.Arrows.Core;
using DatasetModelG = Da.Program.DatasetModel<Da.Gantt.GanttViewState>;
using MsgCmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Da.Program.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;

namespace Da
{
    /// <summary>The three Excel exports: the report, the Gantt and the timeline's exceptions.</summary>
    public static partial class Program
    {
        private const string DateFormat = "dd-MMM-yy HH:mm";

        private static void writeHeader(ExcelWorksheet sheet, params string[] names)
        {
            for (int c = 0; c < names.Length; c++)
            {
                sheet.Cells[1, c + 1].Value = names[c];
                sheet.Cells[1, c + 1].Style.Font.Bold = true;
            }
        }

        private static void writeDate(ExcelWorksheet sheet, int row, int col, DateTime value)
        {
            sheet.Cells[row, col].Value = value;
            sheet.Cells[row, col].Style.Numberformat.Format = DateFormat;
        }

        /// <summary>
        /// The report as a workbook: "Project Finish" (each snapshot's data date and project finish)
        /// and "Periods" (each period's data dates, target finish before and after, and its delay
        /// in calendar days). Throws OperationCanceledException when the token is cancelled.
        /// </summary>
        public static void writeReportWorkbook(CancellationToken token, string path, DatasetModelG dataset)
        {
            PartitionedDataset partitioned = dataset.partitionedDataset;
            DateTime baseDate = partitioned.scheduleData.baseDate;
            using (var package = new ExcelPackage())
            {
                ExcelWorksheet finishes = package.Workbook.Worksheets.Add("Project Finish");
                writeHeader(finishes, "Snapshot", "Data Date", "Project Finish");
                Customization.CustomizedSnapshot[] snapshots = partitioned.scheduleData.snapshots.rawArrayUnsafe;
                for (int s = 0; s < snapshots.Length; s++)
                {
                    token.ThrowIfCancellationRequested();
                    finishes.Cells[s + 2, 1].Value = dataset.loadedDataset.projectInfos.rawArrayUnsafe[snapshots[s].snapshotIdx].snapshotName;
                    writeDate(finishes, s + 2, 2, baseDate.AddMinutes(snapshots[s].scheduleInputs.dataDate));
                    writeDate(finishes, s + 2, 3, baseDate.AddMinutes(dataset.cache.getOutputs(snapshots[s].snapshotIdx).forwardPass.projectFinish));
                }
                ExcelWorksheet periods = package.Workbook.Worksheets.Add("Periods");
                writeHeader(periods, "Period", "Start", "Finish", "Target Finish Before", "Target Finish After", "Delay (days)");
                Simulation.DiffSimulation[] simulations = partitioned.simulatedDataset.simulations.rawArrayUnsafe;
                for (int p = 0; p < simulations.Length; p++)
                {
                    token.ThrowIfCancellationRequested();
                    Simulation.DiffSimulation period = simulations[p];
                    periods.Cells[p + 2, 1].Value = p + 1;
                    writeDate(periods, p + 2, 2, baseDate.AddMinutes(period.periodStart));
                    writeDate(periods, p + 2, 3, baseDate.AddMinutes(period.periodFinish));
                    writeDate(periods, p + 2, 4, baseDate.AddMinutes(period.initialTargetFinish));
                    writeDate(periods, p + 2, 5, baseDate.AddMinutes(period.finalTargetFinish));
                    periods.Cells[p + 2, 6].Value = (period.finalTargetFinish - period.initialTargetFinish) / 1440.0;
                }
                package.SaveAs(new FileInfo(path));
            }
        }

        /// <summary>
        /// The Gantt's rows as shown (filtered, grouped, sorted): ID, name, remaining early start
        /// and finish, total float (8-hour days) and status.
        /// </summary>
        public static void writeGanttWorkbook(CancellationToken token, string path, Gantt.GanttViewState gantt, DateTime baseDate)
        {
            using (var package = new ExcelPackage())
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Gantt");
                writeHeader(sheet, "Activity ID", "Activity Name", "Start", "Finish", "Total Float (days)", "Status");
                for (int r = 0; r < gantt.rows.Length; r++)
                {
                    token.ThrowIfCancellationRequested();
                    Gantt.GanttActivity activity = gantt.activities[gantt.rows[r]];
                    sheet.Cells[r + 2, 1].Value = activity.code;
                    sheet.Cells[r + 2, 2].Value = activity.name;
                    writeDate(sheet, r + 2, 3, baseDate.AddMinutes(activity.remainingEarlyStart));
                    writeDate(sheet, r + 2, 4, baseDate.AddMinutes(activity.remainingEarlyFinish));
                    sheet.Cells[r + 2, 5].Value = activity.totalFloat / 480.0;
                    sheet.Cells[r + 2, 6].Value = activity.status.ToString();
                }
                package.SaveAs(new FileInfo(path));
            }
        }

        /// <summary>
        /// The timeline's exceptions, the revisions each period's snapshots differ by: one row per
        /// revision with its period and its group.
        /// </summary>
        public static void writeTimelineExceptionsWorkbook(CancellationToken token, string path, TimelineNode[] periods)
        {
            using (var package = new ExcelPackage())
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets.Add("Timeline Exceptions");
                writeHeader(sheet, "Period", "Group", "Revision");
                int row = 2;
                foreach (TimelineNode period in periods)
                {
                    foreach (TimelineNode group in period.cfe)
                    {
                        token.ThrowIfCancellationRequested();
                        foreach (TimelineNode revision in group.cfe)
                        {
                            sheet.Cells[row, 1].Value = period.label;
                            sheet.Cells[row, 2].Value = group.label;
                            sheet.Cells[row, 3].Value = revision.label;
                            row++;
                        }
                    }
                }
                package.SaveAs(new FileInfo(path));
            }
        }

        /// <summary>
        /// Runs an export as a session of CurrentCalculation (which Cancel cancels) under the
        /// Exporting dialog; toMsg turns its result (the path, or Cancelled) into the message that ends it.
        /// </summary>
        private static Tuple<Model, MsgCmd> runExport(Model model, string path, Action<CancellationToken> write, Func<Types.Cancellable<string>, Msg> toMsg)
        {
            MsgCmd cmd = Cmd.OfAsync.either<Unit, Types.Cancellable<string>, Msg>(
                FuncConvert.FromFunc<Unit, FSharpAsync<Types.Cancellable<string>>>(_ => Types.runCancellable(model.CurrentCalculation, token => { write(token); return path; })),
                null,
                FuncConvert.FromFunc(toMsg),
                FuncConvert.FromFunc<Exception, Msg>(ex => Msg.NewErrorOccurred(ex)));
            return Tuple.Create(model.With(modalDisplay: ModalDisplay.NewExporting(path)), cmd);
        }

        /// <summary>Asks where to write the export, suggesting a workbook named after the dataset; then writes it there.</summary>
        private static Tuple<Model, MsgCmd> askAndRunExport(Types.ApplicationContext appCtx, Model model, string title, string what, Func<string, Action<CancellationToken>> write, Func<Types.Cancellable<string>, Msg> toMsg)
        {
            FSharpValueOption<string> path = appCtx.Dialogs.askSaveFile(title, defaultExportPath(datasetOf(model), what));
            return path.IsNone ? noCmd(model) : runExport(model, path.Value, write(path.Value), toMsg);
        }

        private static string defaultExportPath(DatasetModelG dataset, string what) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), dataset.storedDataset.Name + " " + what + ".xlsx");

        /// <summary>Opens the report export dialog on a workbook named after the dataset.</summary>
        public static Tuple<Model, MsgCmd> handleOpenExportReportDialog(Model model)
        {
            var vm = new Gantt.ExportVM("Export report", defaultExportPath(datasetOf(model), "report"));
            return noCmd(model.With(modalDisplay: ModalDisplay.NewExportReportDialog(vm)));
        }

        /// <summary>Writes the report to the dialog's path; without the dialog open nothing happens.</summary>
        public static Tuple<Model, MsgCmd> handleExportReport(Types.ApplicationContext appCtx, Model model)
        {
            if (!(model.ModalDisplay is ModalDisplay.ExportReportDialog dialog))
            {
                return noCmd(model);
            }
            DatasetModelG dataset = datasetOf(model);
            string path = dialog.item.Path;
            return runExport(model, path, token => writeReportWorkbook(token, path, dataset), Msg.NewOnReportExportComplete);
        }

        public static Tuple<Model, MsgCmd> handleOnReportExportComplete(Model model, Types.Cancellable<string> result) =>
            noCmd(model.With(modalDisplay: ModalDisplay.NoModal));

        /// <summary>Asks where to write the Gantt's rows, then writes them.</summary>
        public static Tuple<Model, MsgCmd> handleExportGantt(Types.ApplicationContext appCtx, Model model)
        {
            DatasetModelG dataset = datasetOf(model);
            return askAndRunExport(appCtx, model, "Export Gantt", "gantt",
                path => token => writeGanttWorkbook(token, path, dataset.ganttView, dataset.partitionedDataset.scheduleData.baseDate), Msg.NewOnGanttExportComplete);
        }

        public static Tuple<Model, MsgCmd> handleOnGanttExportComplete(Model model, Types.Cancellable<string> result) =>
            noCmd(model.With(modalDisplay: ModalDisplay.NoModal));

        /// <summary>Asks where to write the timeline's exceptions, then writes them; the dialog closes when they are written.</summary>
        public static Tuple<Model, MsgCmd> handleExportTimelineExceptions(Types.ApplicationContext appCtx, Model model)
        {
            TimelineNode[] periods = datasetOf(model).timeline.nodes;
            return askAndRunExport(appCtx, model, "Export timeline exceptions", "timeline exceptions",
                path => token => writeTimelineExceptionsWorkbook(token, path, periods), _ => Msg.CloseDialog);
        }
    }
}
