using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Da;

public static partial class ScheduleMerge
{
/// <summary>
/// Builds the whole summary worksheet and replaces wsPart.Worksheet with it; layout starts at
/// column 2 (B) and row 2, leaving column A and row 1 empty.
/// </summary>
public static void createMergeSheet(Encoding encoding, WorksheetPart wsPart, MergeExcelReport report)
{
var sheetData = new SheetData();

int i = 2;
int c = 2;

sheetData.AppendChild(
mkRow(i, strCell(getCellRef(i,c),1, "Merge Results")));

i += 2;

var inputSnapshotCount =
report.SubProjects.Sum(x => x.Snapshots.Length);

var inputSnapshotCountStr = convertNumToStr(inputSnapshotCount);

var dataDateCount =
report.OutputXers.SelectMany(x => x.MergedProjects)
.Select(x => x.DataDate)
.Distinct().Count();

var dataDateCountStr = convertNumToStr(dataDateCount);

var subProjectCount = report.SubProjects.Length;
var subProjectCountStr = convertNumToStr(subProjectCount);

// Tag 1 means one .xer per data date; otherwise all snapshots go into one file.
var packagedTailStr =
report.OutputKind.Tag == 1
? $"{dataDateCountStr} .xer files."
: "a single .xer file.";

var msg =
(
$"There were {dataDateCountStr} distinct data dates among the {inputSnapshotCountStr} input " +
$"sub-project snapshots. For each data date, {subProjectCountStr} constituent " +
$"snapshots were combined to create one merged project snapshot. The resulting " +
$"{dataDateCountStr} project snapshots were packaged into {packagedTailStr}"
);

var msgRow = i;

sheetData.AppendChild(
mkRow(i,
strCell(getCellRef(i,c), 2, msg)));

i += 2;

sheetData.AppendChild(
mkRow(i,
strCell(getCellRef(i,c++),3, "Merged XER Path"),
strCell(getCellRef(i,c++),3,"Merged Project ID"),
strCell(getCellRef(i,c++),3,"Merged Project Name"),
strCell(getCellRef(i,c++),4,"Data Date"),
strCell(getCellRef(i,c++),3,"Project ID"),
strCell(getCellRef(i,c++),3,"Project Name"),
strCell(getCellRef(i,c),3,"XER path")
));

c = 2;

i += 1;

var rc = c;

// Rows step diagonally: file path in B, merged snapshot in C–E on the next row, constituents in
// F–H below it, each on its own row.
foreach (var file in report.OutputXers)
{
c = rc;
sheetData.AppendChild(
mkRow(i, strCell(getCellRef(i,c++), 6, file.XerPath)));

i += 1;

var rc2 = c;

foreach (var snap in file.MergedProjects)
{
c = rc2;
sheetData.AppendChild(
mkRow(i,
strCell(getCellRef(i,c++), 6, snap.ProjectId),
strCell(getCellRef(i,c++), 6, snap.ProjectName),
dateCell(getCellRef(i++, c++), 8, snap.DataDate)));

var rc3 = c;

foreach (var proj in snap.Constituents)
{
c = rc3;
sheetData.AppendChild(
mkRow(i,
strCell(getCellRef(i,c++), 0, proj.ProjectId),
strCell(getCellRef(i,c++), 0, proj.ProjectName),
strCell(getCellRef(i++, c++), 0, proj.XerPath)));
}
}
}

var cols = new Columns();
c = 2;

cols.AppendChild(mkCol(c,c,19.43));
c +=1;
cols.AppendChild(mkCol(c,c,38.43));
c +=1;
cols.AppendChild(mkCol(c,c,36.71));
c +=1;
cols.AppendChild(mkCol(c,c,23.43));
c +=1;
cols.AppendChild(mkCol(c,c,15.71));
c +=1;
cols.AppendChild(mkCol(c,c,44.0));
c +=1;
cols.AppendChild(mkCol(c,c,51.0));

var sheetView =
new SheetView() { ShowGridLines = false,WorkbookViewId = 0U };

var SheetViews =
new SheetViews();
SheetViews.AppendChild(sheetView);

var ws =
new Worksheet();
// Child order must be SheetViews, Columns, SheetData, then MergeCells, as the spreadsheet schema
// requires this sequence.
ws.AppendChild(SheetViews);
ws.AppendChild(cols);
ws.AppendChild(sheetData);

// Merges B:E of the message row so the long summary text spans four columns.
var headerCell = string.Concat("B",msgRow.ToString(),":E",msgRow.ToString());

var mergedCell =
new MergeCell() { Reference = headerCell };

var mergeCells =
new MergeCells();
mergeCells.AppendChild(mergedCell);

ws.AppendChild(mergeCells);

setRowHeight(sheetData, 2, 23.25);
setRowHeight(sheetData, msgRow, 34.5);
// Fixed rows 5 and 6 match the layout above: row 5 is blank and row 6 is the column header row.
setRowHeight(sheetData, 5, 15.75);
setRowHeight(sheetData, 6, 34.5);

wsPart.Worksheet = ws;
}
}
