/*
 * Builds a summary worksheet for a schedule merge: a title, one sentence with counts of data
 * dates, input snapshots and sub-projects, a header row, then a nested listing of each output
 * file, its merged project snapshots and their constituent projects. createMergeSheet fills a
 * SheetData row by row through mkRow, strCell, dateCell and getCellRef, moving a running row
 * counter and a column cursor. It then wraps the rows with column widths, a view without gridlines
 * and one merged range, sets row heights once all rows are appended, and assigns the result to the
 * part.
 */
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

        // Both cursors are 1-based, so starting at 2 and 2 puts the first cell in B2.
        int row = 2;
        int col = 2;

        sheetData.AppendChild(
            mkRow(row, strCell(getCellRef(row,col),1, "Merge Results")));

        // Skipping row 3 puts the message in row 4, leaves row 5 blank and puts the header in row
        // 6, which is what the fixed heights near the end assume.
        row += 2;

        // Counts every snapshot of every sub-project, so 3 sub-projects with 4 snapshots each give
        // 12.
        var inputSnapshotCount =
            report.SubProjects.Sum(x => x.Snapshots.Length);

        var inputSnapshotCountStr = convertNumToStr(inputSnapshotCount);

        // Dates are pooled across all output files before Distinct, so a date that appears in two
        // files counts once.
        var dataDateCount =
            report.OutputXers.SelectMany(x => x.MergedProjects)
            .Select(x => x.DataDate)
            .Distinct().Count();

        var dataDateCountStr = convertNumToStr(dataDateCount);

        var subProjectCount = report.SubProjects.Length;
        var subProjectCountStr = convertNumToStr(subProjectCount);

        // With one file per data date the sentence ends with the file count, otherwise with a
        // single file.
        var packagedTailStr =
            report.OutputKind.IsXerPerDataDate
            ? $"{dataDateCountStr} .xer files."
            : "a single .xer file.";

        var msg =
            (
            $"There were {dataDateCountStr} distinct data dates among the {inputSnapshotCountStr} input " +
            $"sub-project snapshots. For each data date, {subProjectCountStr} constituent " +
            $"snapshots were combined to create one merged project snapshot. The resulting " +
            $"{dataDateCountStr} project snapshots were packaged into {packagedTailStr}"
            );

        var msgRow = row;

        sheetData.AppendChild(
            mkRow(row,
            strCell(getCellRef(row,col), 2, msg)));

        row += 2;

        // Each col++ moves the cursor after its cell reference is built, so the seven headers fill
        // B through H and the last call leaves col at H.
        sheetData.AppendChild(
            mkRow(row,
            strCell(getCellRef(row,col++),3, "Merged XER Path"),
            strCell(getCellRef(row,col++),3,"Merged Project ID"),
            strCell(getCellRef(row,col++),3,"Merged Project Name"),
            strCell(getCellRef(row,col++),4,"Data Date"),
            strCell(getCellRef(row,col++),3,"Project ID"),
            strCell(getCellRef(row,col++),3,"Project Name"),
            strCell(getCellRef(row,col),3,"XER path")
            ));

        // Resets to B, because the header row left col at column 8.
        col = 2;

        row += 1;

        var fileCol = col;

        // Rows step diagonally: file path in B, merged snapshot in C–E on the next row, constituents in
        // F–H below it, each on its own row.
        foreach (var file in report.OutputXers)
        {
            col = fileCol;
            sheetData.AppendChild(
                mkRow(row, strCell(getCellRef(row,col++), 6, file.XerPath)));

            row += 1;

            var mergedCol = col;

            foreach (var snap in file.MergedProjects)
            {
                col = mergedCol;
                // Arguments run left to right, so mkRow and the first two cells get the current
                // row and the row++ in the date cell's reference moves the counter on only after
                // that cell is built.
                sheetData.AppendChild(
                    mkRow(row,
                    strCell(getCellRef(row,col++), 6, snap.ProjectId),
                    strCell(getCellRef(row,col++), 6, snap.ProjectName),
                    dateCell(getCellRef(row++, col++), 8, snap.DataDate)));

                // After C, D and E, col is now F, where every constituent row starts.
                var constituentCol = col;

                foreach (var proj in snap.Constituents)
                {
                    col = constituentCol;
                    sheetData.AppendChild(
                        mkRow(row,
                        strCell(getCellRef(row,col++), 0, proj.ProjectId),
                        strCell(getCellRef(row,col++), 0, proj.ProjectName),
                        strCell(getCellRef(row++, col++), 0, proj.XerPath)));
                }
            }
        }

        // One width per column from B to H, in header order; column A keeps its default width.
        var cols = new Columns();
        col = 2;

        cols.AppendChild(mkCol(col,col,19.43));
        col +=1;
        cols.AppendChild(mkCol(col,col,38.43));
        col +=1;
        cols.AppendChild(mkCol(col,col,36.71));
        col +=1;
        cols.AppendChild(mkCol(col,col,23.43));
        col +=1;
        cols.AppendChild(mkCol(col,col,15.71));
        col +=1;
        cols.AppendChild(mkCol(col,col,44.0));
        col +=1;
        cols.AppendChild(mkCol(col,col,51.0));

        var sheetView =
            new SheetView() { ShowGridLines = false,WorkbookViewId = 0U };

        var sheetViews =
            new SheetViews();
        sheetViews.AppendChild(sheetView);

        var worksheet =
            new Worksheet();
        // Child order must be SheetViews, Columns, SheetData, then MergeCells, as the spreadsheet schema
        // requires this sequence.
        worksheet.AppendChild(sheetViews);
        worksheet.AppendChild(cols);
        worksheet.AppendChild(sheetData);

        // Merges B:E of the message row so the long summary text spans four columns.
        var headerCell = string.Concat("B",msgRow.ToString(),":E",msgRow.ToString());

        var mergedCell =
            new MergeCell() { Reference = headerCell };

        var mergeCells =
            new MergeCells();
        mergeCells.AppendChild(mergedCell);

        worksheet.AppendChild(mergeCells);

        // Row 2 holds the title, which gets a taller height than the default.
        setRowHeight(sheetData, 2, 23.25);
        setRowHeight(sheetData, msgRow, 34.5);
        // Fixed rows 5 and 6 match the layout above: row 5 is blank and row 6 is the column header row.
        setRowHeight(sheetData, 5, 15.75);
        setRowHeight(sheetData, 6, 34.5);

        // Assigning here replaces any worksheet the part already held with the one just built.
        wsPart.Worksheet = worksheet;
    }
}
