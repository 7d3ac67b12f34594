using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Drarotro.Xer;
using OfficeOpenXml;
using Xunit;

namespace Da.Tests.Da
{
    /// <summary>
    /// The XER tools of the dataset screen, run from their dialogs' buttons on the demo snapshots and
    /// other-2024-01-15.xer: project OTHER, whose Handover follows DEMO's Finish (held in the file
    /// as a project it does not export) and whose Survey follows an activity of GONE, a project
    /// no file exports.
    /// </summary>
    public sealed class XerToolsTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "da-tools-" + Guid.NewGuid().ToString("N"));
        private readonly int encodingIdx = Array.FindIndex(Types.encodings, e => e.Encoding.CodePage == 1252);

        public XerToolsTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static string data(string name) => LoadDatasetTests.dataFile(name);

        /// <summary>Runs a tool's button command and waits for the tool to end.</summary>
        private static void click(XerToolVM vm, System.Windows.Input.ICommand command)
        {
            Assert.True(command.CanExecute(null));
            command.Execute(null);
            Assert.True(System.Threading.SpinWait.SpinUntil(() => !vm.IsBusy, TimeSpan.FromSeconds(30)));
        }

        private ExcelPackage exportCatalog(params string[] files) => exportCatalog(out _, files);

        /// <summary>The catalog of the files, written by its Export button; status is what the dialog then says.</summary>
        private ExcelPackage exportCatalog(out string status, params string[] files)
        {
            string output = Path.Combine(folder, "catalog.xlsx");
            var vm = new XerCatalog.ExportXerCatalogVM(encodingIdx) { InputPaths = files };
            Assert.False(vm.ExportCommand.CanExecute(null));
            vm.OutputPath = output;
            click(vm, vm.ExportCommand);
            status = vm.StatusMessage;
            return new ExcelPackage(new FileInfo(output));
        }

        [Fact]
        public void CatalogWritesLineagesMatchesAndMissingExternals()
        {
            using ExcelPackage package = exportCatalog(out string status,
                data("other-2024-01-15.xer"), data("demo-2024-01-08.xer"), data("demo-2024-01-22.xer"), data("demo-2024-01-15.xer"), data("demo-broken-task.xer"));
            Assert.StartsWith($"4 schedule(s) in 2 lineage(s) written to {Path.Combine(folder, "catalog.xlsx")}.\nCould not read {Path.GetFullPath(data("demo-broken-task.xer"))}: ", status);
            ExcelWorksheet lineages = package.Workbook.Worksheets[XerCatalog.LineagesSheet];
            // DEMO's three snapshots in one lineage, each with its closest match; OTHER alone, with
            // two externals of which one (GONE) is unresolved.
            Assert.Equal(new[] { "0", "1", "2" }, new[] { "B7", "B8", "B9" }.Select(c => lineages.Cells[c].Text));
            Assert.Equal(new[] { "1 (0.80)", "2 (1.00)", "1 (1.00)" }, new[] { "I7", "I8", "I9" }.Select(c => lineages.Cells[c].Text));
            Assert.Equal(new[] { "3", "OTHER", "2", "1" }, new[] { "K7", "O7", "S7", "T7" }.Select(c => lineages.Cells[c].Text));
            Assert.Equal("", lineages.Cells["R7"].Text);

            // OTHER's lineage sheet: DEMO's Finish resolves to the DEMO snapshot of the data date
            // that OTHER's file records, linked to its row in DEMO's sheet; GONE matches nothing.
            ExcelWorksheet other = package.Workbook.Worksheets[XerCatalog.lineageSheet(1)];
            ExcelRangeBase match = other.Cells["D:D"].First(c => c.Text == "match");
            Assert.Equal("1", other.Cells[match.Start.Row, 5].Text);
            Assert.Equal("'Lineage 1'!E" + lineageRowOf(package, 1), ((ExcelHyperLink)other.Cells[match.Start.Row, 5].Hyperlink).ReferenceAddress);
            Assert.Single(other.Cells["D:D"], c => c.Text == "no match");
            Assert.Equal("'Lineage 1'!E" + lineageRowOf(package, 1), ((ExcelHyperLink)lineages.Cells["B8"].Hyperlink).ReferenceAddress);

            ExcelWorksheet missing = package.Workbook.Worksheets[XerCatalog.MissingExternalsSheet];
            Assert.Equal(new[] { "GONE", "10-Jan-24", "Gone Project", "1" }, new[] { "B2", "C2", "D2", "E2" }.Select(c => missing.Cells[c].Text));
            Assert.Null(missing.Cells["B3"].Value);
        }

        /// <summary>The row of a pool project's id in the sheet of the first lineage.</summary>
        private static int lineageRowOf(ExcelPackage package, int dia)
        {
            return package.Workbook.Worksheets[XerCatalog.lineageSheet(0)].Cells["E:E"].First(c => c.Text == dia.ToString() && c.Style.Font.UnderLine).Start.Row;
        }

        [Fact]
        public void CatalogComparesEachLagDateWithItsOwnActivity()
        {
            // A later snapshot of OTHER in which DEMO's Finish, its external predecessor, moved a
            // day later, still before Handover's earlier start.
            string later = Path.Combine(folder, "other-2024-01-22.xer");
            File.WriteAllText(later, File.ReadAllText(data("other-2024-01-15.xer"))
                .Replace("2024-01-15 08:00\tY", "2024-01-22 08:00\tY")
                .Replace("2024-02-09 17:00", "2024-02-10 17:00"));
            using ExcelPackage package = exportCatalog(data("demo-2024-01-15.xer"), data("other-2024-01-15.xer"), later);
            ExcelWorksheet sheet = package.Workbook.Worksheets.Single(ws => ws.Cells["F:F"].Any(c => c.Text == "pred stub"));
            int[] predStubs = sheet.Cells["F:F"].Where(c => c.Text == "pred stub").Select(c => c.Start.Row).ToArray();
            Assert.Equal(2, predStubs.Length);
            // The later marker right of the predecessor's date; no marker left of it.
            Assert.Equal("10-Feb-24", sheet.Cells[predStubs[1], 10].Text);
            Assert.Equal(new[] { "", "►" }, new[] { 9, 11 }.Select(col => sheet.Cells[predStubs[1], col].Text));
        }

        [Fact]
        public void MergeWritesOneXerPerDataDateHoldingBothSubProjects()
        {
            var vm = new DatasetManagement.ScheduleMergeVM(encodingIdx)
            {
                InputPaths = new[] { data("demo-2024-01-15.xer"), data("demo-2024-01-22.xer"), data("other-2024-01-15.xer") },
                OutputFolder = folder,
                MergedProjectId = "BIG",
                MergedProjectName = "Big Programme",
                IsXerPerDataDate = true,
            };
            click(vm, vm.MergeCommand);

            string[] xers = Directory.GetFiles(folder, "*.xer").OrderBy(f => f).ToArray();
            string reportPath = Assert.Single(Directory.GetFiles(folder, "*.xlsx"));
            Assert.Equal($"2 .xer file(s) and the summary {reportPath} written.", vm.StatusMessage);
            foreach (var (xer, dataDate) in xers.Zip(new[] { new DateTime(2024, 1, 15, 8, 0, 0), new DateTime(2024, 1, 22, 8, 0, 0) }))
            {
                XerSchedule schedule = Assert.Single(XerSchedules.readSchedules(XerReader.read(xer, Types.encodings[encodingIdx].Encoding)));
                Assert.Equal(("BIG", "Big Programme", dataDate), (schedule.Project.ProjectCode, schedule.Project.ProjectName, schedule.Project.DataDate));
                Assert.Equal(new[] { "A1000", "A1010", "A1015", "A1020", "A1030", "B100", "B110" }, schedule.Activities.Select(a => a.Activity.Code).OrderBy(c => c));
                // DEMO's Finish → OTHER's Handover is now a relationship within the project; GONE's stays outside it.
                string taskOf(string code) => schedule.Activities.Single(a => a.Activity.Code == code).TaskId;
                Assert.Contains(schedule.Relationships, r => r.PredecessorTaskId == taskOf("A1030") && r.SuccessorTaskId == taskOf("B110"));
                Assert.Equal(7, schedule.Relationships.Length);
            }

            using SpreadsheetDocument document = SpreadsheetDocument.Open(reportPath, false);
            WorkbookPart workbook = document.WorkbookPart;
            Worksheet sheet = workbook.WorksheetParts.Single().Worksheet;
            string cell(string reference) => sheet.Descendants<Cell>().SingleOrDefault(c => c.CellReference == reference)?.InnerText;
            Assert.Equal("Merge Results", cell("B2"));
            Assert.StartsWith("There were 2 distinct data dates among the 3 input sub-project snapshots.", cell("B4"));
            Assert.Equal(new[] { xers[0], "BIG", "DEMO", "OTHER", xers[1], "BIG", "DEMO", "OTHER" },
                new[] { "B7", "C8", "F9", "F10", "B11", "C12", "F13", "F14" }.Select(cell));
            Assert.Equal(data("other-2024-01-15.xer"), cell("H14"));
            // The blank row 5 is sized as the layout says, and the rows stay in order.
            Assert.Equal(15.75, sheet.Descendants<Row>().Single(r => r.RowIndex.Value == 5).Height.Value);
            Assert.Equal(sheet.Descendants<Row>().Select(r => r.RowIndex.Value).OrderBy(i => i), sheet.Descendants<Row>().Select(r => r.RowIndex.Value));
        }

        [Fact]
        public void MergeWritesOneXerOfEveryDataDateUnderTheChosenIdAndName()
        {
            // The id, name and output kind as the dialog's boxes set them: both data dates in one file.
            var vm = new DatasetManagement.ScheduleMergeVM(encodingIdx)
            {
                InputPaths = new[] { data("demo-2024-01-08.xer"), data("demo-2024-01-15.xer"), data("other-2024-01-15.xer") },
                OutputFolder = folder,
                MergedProjectId = "BRIDGE",
                MergedProjectName = "Bridge and approach",
                IsXerPerDataDate = false,
            };

            click(vm, vm.MergeCommand);

            Assert.StartsWith("1 .xer file(s) and the summary ", vm.StatusMessage);
            string merged = Assert.Single(Directory.GetFiles(folder, "*.xer"));
            Assert.Equal(new[] { ("BRIDGE", "Bridge and approach", 8), ("BRIDGE", "Bridge and approach", 15) },
                XerSchedules.readProjects(XerReader.read(merged, Types.encodings[encodingIdx].Encoding)).Select(p => (p.ProjectCode, p.ProjectName, p.DataDate.Day)));
        }

        [Fact]
        public void MergeTakesTheDataDatesOfOneDayAsOne()
        {
            // OTHER's data date is an hour later than DEMO's, on the same day.
            string other = Path.Combine(folder, "other-0900.xer");
            File.WriteAllText(other, File.ReadAllText(data("other-2024-01-15.xer")).Replace("2024-01-15 08:00\tY", "2024-01-15 09:00\tY"));
            var vm = new DatasetManagement.ScheduleMergeVM(encodingIdx) { InputPaths = new[] { data("demo-2024-01-15.xer"), other }, OutputFolder = folder, IsXerPerDataDate = true };

            ScheduleMerge.OutputXer output = Assert.Single(vm.Merge().OutputXers);
            Assert.Equal(2, Assert.Single(output.MergedProjects).Constituents.Length);
        }

        [Fact]
        public void MergeKeepsTheRowsOfAFileWhoseIdsRepeatAnothers()
        {
            // GAMMA, from another database, repeats OTHER's project id and DEMO's task, relationship, WBS and calendar ids.
            var vm = new DatasetManagement.ScheduleMergeVM(encodingIdx)
            {
                InputPaths = new[] { data("demo-2024-01-15.xer"), data("other-2024-01-15.xer"), data("gamma-2024-01-15.xer") },
                OutputFolder = folder,
                MergedProjectId = "BIG",
                MergedProjectName = "Big Programme",
                IsXerPerDataDate = false,
            };
            ScheduleMerge.OutputXer output = Assert.Single(vm.Merge().OutputXers);

            XerSchedule schedule = Assert.Single(XerSchedules.readSchedules(XerReader.read(output.XerPath, Types.encodings[encodingIdx].Encoding)));
            XerActivity activity(string code) => schedule.Activities.Single(a => a.Activity.Code == code);
            Assert.Equal(new[] { "A1000", "A1010", "A1015", "A1020", "A1030", "B100", "B110", "C100", "C110" }, schedule.Activities.Select(a => a.Activity.Code).OrderBy(c => c));
            Assert.Contains(schedule.Relationships, r => r.PredecessorTaskId == activity("A1030").TaskId && r.SuccessorTaskId == activity("B110").TaskId);
            Assert.Contains(schedule.Relationships, r => r.PredecessorTaskId == activity("C100").TaskId && r.SuccessorTaskId == activity("C110").TaskId);
            Assert.Equal(8, schedule.Relationships.Length);
            Assert.Equal(("6 Day", "Gamma Shifts"), (schedule.Calendars.Single(c => c.CalendarId == activity("A1020").CalendarId).Name, schedule.Calendars.Single(c => c.CalendarId == activity("C100").CalendarId).Name));
            XerWbsNode civils = schedule.WbsNodes.Single(w => w.WbsId == activity("C100").WbsId);
            Assert.Equal(("CIV", "GAMMA"), (civils.ShortName, schedule.WbsNodes.Single(w => w.WbsId == civils.ParentWbsId).ShortName));
        }

        [Fact]
        public void ObfuscationKeepsEachOfTwoFilesOfTheSameName()
        {
            // Weekly exports often share a name in dated folders.
            string output = Path.Combine(folder, "out");
            Directory.CreateDirectory(output);
            string[] files = { Path.Combine(folder, "a", "export.xer"), Path.Combine(folder, "b", "export.xer") };
            Directory.CreateDirectory(Path.Combine(folder, "a"));
            Directory.CreateDirectory(Path.Combine(folder, "b"));
            File.Copy(data("demo-2024-01-08.xer"), files[0]);
            File.Copy(data("demo-2024-01-15.xer"), files[1]);

            Assert.Equal(System.Tuple.Create(output, 0), DatasetObfuscation.obfuscate(files, output));
            var dataDates = Directory.GetFiles(output, "*.xer").Select(f => Assert.Single(XerSchedules.readProjects(XerReader.read(f, Types.encodings[encodingIdx].Encoding))).DataDate.Day);
            Assert.Equal(new[] { 8, 15 }, dataDates.OrderBy(d => d));
        }
    }
}
