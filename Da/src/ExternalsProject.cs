/*
 * Writes lineages of schedules to an Excel worksheet through EPPlus, placing each lineage as its
 * own block of columns side by side, with every block starting at row 1. A block is a shaded title
 * card of summary counts, then a header row, then one row per schedule, then widths, number
 * formats and alignment for its columns. Row and column positions are passed by ref, and
 * getThenInc acts as the cursor: each cell write takes the current column and moves one to the
 * right. exportLineages also fills linkTrackingInfo with each schedule's row and block start
 * column, keyed by pool index.
 */
using System;
using System.Linq;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Unit = Microsoft.FSharp.Core.Unit;
using Microsoft.FSharp.Core.CompilerServices;
namespace Da
{
  [Microsoft.FSharp.Core.CompilationMapping(Microsoft.FSharp.Core.SourceConstructFlags.Module)]
  public static partial class ExternalsProject
  {
    public const double StrongSimilarityThreshold = 0.95;
    public const double BasicSimilarityThreshold = 0.4;
    public const double BasicSimilarityThresholdSamePlannedStart = 0.05;
    /// <summary>
    /// Works like a post-increment on a ref variable. It returns the current value and then
    /// advances it. For example, with col = 5 it returns 5 and leaves col at 6. The layout code
    /// uses it so that each cell takes the next free column.
    /// </summary>
    public static int getThenInc(ref int count)
    {
      int value = count;
      count = value + 1;
      return value;
    }

    /// <summary>
    /// Draws a four-row summary card at (row, col). The rows are a title, the number of schedules,
    /// the number with externals, and the number with unresolved externals. Each count fills
    /// numbersWidth merged columns and is followed by a label cell. On return, row is two past the
    /// card's last row, so one blank row is left before the caller's header row, and col is back at
    /// the card's first column.
    /// </summary>
    public static void lineageTitleCard(int lineageIdx, global::System.Collections.Generic.List<global::Da.ExternalsProject.PoolProject> lineage, ref int row, ref int col, int width, int numbersWidth, global::OfficeOpenXml.ExcelWorksheet ws)
    {
      int cardRow = row;
      int cardCol = col;
      // getThenInc moves col here, but col is reset to cardCol before the next row, so the title
      // takes only the first column.
      global::OfficeOpenXml.ExcelRange titleCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
      // The title is one-based for display, so lineageIdx 0 prints "Lineage 1".
      titleCell.Value = Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<System.String>(new Microsoft.FSharp.Core.PrintfFormat<System.String, Unit, System.String, System.String, System.Int32>("Lineage %P()", new object[] {lineageIdx + 1}, null));
      titleCell.Style.Indent = 1;
      titleCell.Style.Font.Size = 16f;
      ws.Row(row).Height = 23.0;

      row = row + 1;
      col = cardCol;
      global::OfficeOpenXml.ExcelRange schedulesCountCell = ws.Cells[row, col];
      schedulesCountCell.Value = lineage.Count;
      schedulesCountCell.Style.Font.Bold = true;
      schedulesCountCell.Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
      // Moves col to the last column of the number span. With numbersWidth 3 and col = cardCol,
      // col becomes cardCol + 2, the merge covers cardCol to cardCol + 2, and the label lands at
      // cardCol + 3. With numbersWidth 1 the merge is a single cell.
      if (numbersWidth > 1)
      {
        col = col + numbersWidth - 1;
      }

      ws.Cells[row, schedulesCountCell.Start.Column, row, col].Merge = true;
      col = col + 1;
      global::OfficeOpenXml.ExcelRange schedulesLabelCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
      schedulesLabelCell.Value = "Schedules";
      schedulesLabelCell.Style.Indent = 1;

      row = row + 1;
      col = cardCol;
      int numSchedulesWithExternals = lineage.Count(HasExternals.Instance.Invoke);
      global::OfficeOpenXml.ExcelRange withExternalsCountCell = ws.Cells[row, col];
      withExternalsCountCell.Value = numSchedulesWithExternals;
      withExternalsCountCell.Style.Font.Bold = true;
      withExternalsCountCell.Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
      if (numbersWidth > 1)
      {
        col = col + numbersWidth - 1;
      }

      ws.Cells[row, withExternalsCountCell.Start.Column, row, col].Merge = true;
      col = col + 1;
      global::OfficeOpenXml.ExcelRange withExternalsLabelCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
      withExternalsLabelCell.Value = "Schedules with externals";
      withExternalsLabelCell.Style.Indent = 1;

      row = row + 1;
      col = cardCol;
      int numSchedulesWithUnresolvedExternals = lineage.Count(HasUnresolvedExternals.Instance.Invoke);
      global::OfficeOpenXml.ExcelRange unresolvedCountCell = ws.Cells[row, col];
      unresolvedCountCell.Value = numSchedulesWithUnresolvedExternals;
      // The unresolved count turns red only when it is above zero. The other two counts keep the
      // default colour.
      if (numSchedulesWithUnresolvedExternals > 0)
      {
        unresolvedCountCell.Style.Font.Color.SetColor(System.Drawing.Color.Red);
      }

      unresolvedCountCell.Style.Font.Bold = true;
      unresolvedCountCell.Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
      if (numbersWidth > 1)
      {
        col = col + numbersWidth - 1;
      }

      ws.Cells[row, unresolvedCountCell.Start.Column, row, col].Merge = true;
      col = col + 1;
      global::OfficeOpenXml.ExcelRange unresolvedLabelCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
      unresolvedLabelCell.Value = "Schedules with unresolved externals";
      unresolvedLabelCell.Style.Indent = 1;
      ws.Row(row).Height = 18.75;
      ws.Row(row).Style.VerticalAlignment = global::OfficeOpenXml.Style.ExcelVerticalAlignment.Top;
      // The shading must line up with the table below it. With numbersWidth = 1, col is cardCol + 2
      // here. For width 11 that gives cardCol + 9, which is ten columns, and for width 9 it gives
      // cardCol + 7, which is eight columns. These match the header counts with and without the two
      // extra columns.
      int toColumn = width > 7 ? (col + 3) + (width - 7) : col + 3;
      global::OfficeOpenXml.ExcelRange cardRange = ws.Cells[cardRow, cardCol, row, toColumn];
      cardRange.Style.Fill.PatternType = global::OfficeOpenXml.Style.ExcelFillStyle.Solid;
      cardRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(242, 242, 242));
      // Skipping two rows leaves one blank row between the card and whatever the caller writes
      // next.
      row = row + 2;
      col = cardCol;
    }

    /// <summary>
    /// Lays out one block per lineage, moving right across the sheet. For each block, the title
    /// card is drawn first, then the header row, then one row per schedule, and then the columns
    /// are formatted. linkTrackingInfo must not already hold any poolIdx that appears in lineages.
    /// </summary>
    public static void exportLineages(bool useAutoFit, global::System.Collections.Generic.Dictionary<int, ValueTuple<int, int>> linkTrackingInfo, global::System.Collections.Generic.List<global::System.Collections.Generic.List<global::Da.ExternalsProject.PoolProject>> lineages, global::OfficeOpenXml.ExcelWorksheet ws)
    {
      global::System.Drawing.Color isAccountedForColor = System.Drawing.Color.FromArgb(144, 144, 144);
      // Column 1 is kept as a narrow margin, so the first block starts at column 2.
      int col = 2;
      ws.Column(1).Width = 4.0;
      for (int lineageIdx = 0; lineageIdx < lineages.Count; ++lineageIdx)
      {
        int blockCol = col;
        int row = 1;
        global::System.Collections.Generic.List<global::Da.ExternalsProject.PoolProject> lineage = lineages[lineageIdx];
        // The choice is made once per lineage. If any schedule needs the #Ext and #Unr columns,
        // every row in that block gets them, and the title card is told width 11 instead of 9.
        bool anyExternalsInLineage = lineage.Any(NeedsExternalsColumns.Instance.Invoke);
        global::Da.ExternalsProject.lineageTitleCard(lineageIdx, lineage, ref row, ref col, anyExternalsInLineage ? 11 : 9, 1, ws);
        global::OfficeOpenXml.ExcelRange idHeader = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
        idHeader.Value = "ID";

        global::OfficeOpenXml.ExcelRange dataDateHeader = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
        dataDateHeader.Value = "Data Date";

        global::OfficeOpenXml.ExcelRange fileNameHeader = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
        fileNameHeader.Value = "File Name";

        global::OfficeOpenXml.ExcelRange actsHeader = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
        actsHeader.Value = "#Acts";

        global::OfficeOpenXml.ExcelRange projIdHeader = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
        projIdHeader.Value = "Proj ID";

        global::OfficeOpenXml.ExcelRange projNameHeader = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
        projNameHeader.Value = "Proj Name";

        global::OfficeOpenXml.ExcelRange projStartHeader = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
        projStartHeader.Value = "Proj Start";

        global::OfficeOpenXml.ExcelRange closestToHeader = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
        closestToHeader.Value = "Closest To";

        if (anyExternalsInLineage)
        {
          global::OfficeOpenXml.ExcelRange extHeader = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
          extHeader.Value = "#Ext";

          global::OfficeOpenXml.ExcelRange unrHeader = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
          unrHeader.Value = "#Unr";
        }

        // col is one past the last header written, so col - 1 is the last header column. This
        // covers either 8 or 10 columns.
        global::OfficeOpenXml.ExcelRange headerRange = ws.Cells[row, blockCol, row, col - 1];
        headerRange.Style.Fill.PatternType = global::OfficeOpenXml.Style.ExcelFillStyle.Solid;
        headerRange.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(217, 217, 217));
        headerRange.Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
        headerRange.Style.Border.Top.Style = global::OfficeOpenXml.Style.ExcelBorderStyle.Thin;
        headerRange.Style.Border.Top.Color.SetColor(System.Drawing.Color.White);
        headerRange.Style.Border.Bottom.Style = global::OfficeOpenXml.Style.ExcelBorderStyle.Thin;
        headerRange.Style.Border.Bottom.Color.SetColor(System.Drawing.Color.White);
        headerRange.Style.Border.Right.Style = global::OfficeOpenXml.Style.ExcelBorderStyle.Thin;
        headerRange.Style.Border.Right.Color.SetColor(System.Drawing.Color.White);
        headerRange.Style.Border.Left.Style = global::OfficeOpenXml.Style.ExcelBorderStyle.Thin;
        headerRange.Style.Border.Left.Color.SetColor(System.Drawing.Color.White);
        row = row + 1;
        col = blockCol;
        int firstRow = row;
        foreach (PoolProject pp in lineage)
        {
          // col is reset for each schedule so every row starts at the block's first column and
          // lines up under the headers.
          col = blockCol;
          // Dictionary.Add throws if the key already exists. The same poolIdx appearing twice, in
          // this lineage or in an earlier one, stops the export.
          linkTrackingInfo.Add(pp.poolIdx, new ValueTuple<int, int>(row, blockCol));
          global::OfficeOpenXml.ExcelRange idCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
          idCell.Value = pp.poolIdx;
          idCell.Style.Font.UnderLine = true;

          global::OfficeOpenXml.ExcelRange dataDateCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
          dataDateCell.Value = pp.dataDate;

          global::OfficeOpenXml.ExcelRange fileNameCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
          fileNameCell.Value = System.IO.Path.GetFileNameWithoutExtension(pp.header.ContainingFile);

          global::OfficeOpenXml.ExcelRange actsCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
          actsCell.Value = pp.activities.Count;

          global::OfficeOpenXml.ExcelRange projIdCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
          projIdCell.Value = pp.header.ProjectId;

          global::OfficeOpenXml.ExcelRange projNameCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
          // A schedule with no project name gets an empty string.
          projNameCell.Value = UtilFs.ValueOption.getOrElse<string>("", pp.header.ProjectName);

          global::OfficeOpenXml.ExcelRange projStartCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
          // If the planned start has no valid date, the value is null and the cell stays blank
          // rather than showing a default date.
          projStartCell.Value = pp.header.PlannedStart.HasValidDateTime ? (object)pp.header.PlannedStart.DateTime : null;

          global::OfficeOpenXml.ExcelRange closestToCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
          var closestMatch = pp.closestMatch;
          // Only a closest match shows the matched schedule and its similarity to two
          // decimals. For example, "12 (0.97)". Without one the cell stays empty.
          closestToCell.Value = closestMatch.IsSome ? Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<System.String>(new Microsoft.FSharp.Core.PrintfFormat<System.String, Unit, System.String, System.String, System.Tuple<int, double>>("%P() (%.2f%P())", new object[] {closestMatch.Item.project.poolIdx, closestMatch.Item.similarity}, null)) : String.Empty;

          if (anyExternalsInLineage)
          {
            global::OfficeOpenXml.ExcelRange extCountCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
            // Both counts show blank instead of 0 to keep the table uncluttered. For example, 3
            // externals with none unresolved shows "3" and an empty #Unr cell.
            extCountCell.Value = pp.externals.Length > 0 ? ((object)pp.externals.Length) : null;

            int numUnresolvedExts = pp.externals.Count(IsUnresolved.Instance.Invoke);
            global::OfficeOpenXml.ExcelRange unrCountCell = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
            unrCountCell.Value = numUnresolvedExts == 0 ? null : ((object)numUnresolvedExts);
          }

          // Schedules that are accounted for are greyed across every column written for this row,
          // from blockCol to col - 1.
          if (pp.isAccountedFor)
          {
            ws.Cells[row, blockCol, row, col - 1].Style.Font.Color.SetColor(isAccountedForColor);
          }

          row = row + 1;
        }

        // The formatting pass steps through columns with getThenInc in the same order as the
        // headers. Adding, removing or reordering a header means changing this sequence to match,
        // or widths and formats will land on the wrong columns.
        col = blockCol;
        int idColumn = global::Da.ExternalsProject.getThenInc(ref col);
        ws.Column(idColumn).Width = 7.0;
        // row is now one past the last data row, so these ranges also cover one empty row below
        // the table. For an empty lineage, that empty row is the only row they cover.
        ws.Cells[firstRow, idColumn, row, idColumn].Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
        int dataDateColumn = global::Da.ExternalsProject.getThenInc(ref col);
        global::OfficeOpenXml.ExcelColumn dataDateCol = ws.Column(dataDateColumn);
        // The number format is set on the whole worksheet column. Because each block has its own
        // columns, it only affects this lineage's dates.
        dataDateCol.Style.Numberformat.Format = "dd-MMM-yy";
        dataDateCol.Width = 14.0;
        ws.Cells[firstRow, dataDateColumn, row, dataDateColumn].Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
        global::OfficeOpenXml.ExcelColumn fileNameCol = ws.Column(global::Da.ExternalsProject.getThenInc(ref col));
        fileNameCol.Width = 15.0;
        int actsColumn = global::Da.ExternalsProject.getThenInc(ref col);
        global::OfficeOpenXml.ExcelColumn actsCol = ws.Column(actsColumn);
        actsCol.Style.Numberformat.Format = "#,##0";
        actsCol.Width = 8.0;
        ws.Cells[firstRow, actsColumn, row, actsColumn].Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
        global::OfficeOpenXml.ExcelColumn projIdCol = ws.Column(global::Da.ExternalsProject.getThenInc(ref col));
        // AutoFit sizes the column from its content but is capped at 21, so long IDs cannot widen
        // it further. Without autofit the column is always 21 wide.
        if (useAutoFit)
        {
          projIdCol.AutoFit();
          projIdCol.Width = Math.Min(21.0, projIdCol.Width);
        }
        else
        {
          projIdCol.Width = 21.0;
        }

        global::OfficeOpenXml.ExcelColumn projNameCol = ws.Column(global::Da.ExternalsProject.getThenInc(ref col));
        // Same rule as Proj ID, with a cap of 60 for names.
        if (useAutoFit)
        {
          projNameCol.AutoFit();
          projNameCol.Width = Math.Min(60.0, projNameCol.Width);
        }
        else
        {
          projNameCol.Width = 60.0;
        }

        int projStartColumn = global::Da.ExternalsProject.getThenInc(ref col);
        global::OfficeOpenXml.ExcelColumn projStartCol = ws.Column(projStartColumn);
        projStartCol.Style.Numberformat.Format = "dd-MMM-yy";
        projStartCol.Width = 13.5;
        ws.Cells[firstRow, projStartColumn, row, projStartColumn].Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
        int closestToColumn = global::Da.ExternalsProject.getThenInc(ref col);
        ws.Column(closestToColumn).Width = 12.0;
        ws.Cells[firstRow, closestToColumn, row, closestToColumn].Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
        // The two externals columns exist only when their headers were written, so both are sized
        // here only in that case. This keeps col in step with the block's real width.
        if (anyExternalsInLineage)
        {
          global::OfficeOpenXml.ExcelColumn column = ws.Column(global::Da.ExternalsProject.getThenInc(ref col));
          column.Width = 5.6;
          ws.Column(global::Da.ExternalsProject.getThenInc(ref col)).Width = 5.6;
        }

        // col is already one past the block's last column, so adding one more leaves an empty
        // column between this block and the next.
        col = col + 1;
      }
    }
  }
}
