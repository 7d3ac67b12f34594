using System;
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
    /// Returns the current value and then increments it, like a post-increment. For example, with
    /// count = 5 it returns 5 and leaves count at 6. Every cell write below uses this to move one
    /// column to the right.
    /// </summary>
    public static int getThenInc(ref int count)
    {
      int value;
      value = count;
      count = value + 1;
      return value;
    }

    /// <summary>
    /// Draws a shaded four-row card: a title row and three count rows. It starts at (row, col) and
    /// updates both through ref. On return, row sits two rows below the card, leaving one blank row
    /// before the table, and col is back at its starting column.
    /// </summary>
    public static void lineageTitleCard(int lineageIdx, global::System.Collections.Generic.List<global::Da.ExternalsProject.PoolProject> lineage, ref int row, ref int col, int width, int numbersWidth, global::OfficeOpenXml.ExcelWorksheet ws)
    {
      int row2 = row;
      int col2 = col;
      {
        global::OfficeOpenXml.ExcelRange range = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
        // The lineage index is shown one-based, so index 0 is titled "Lineage 1".
        range.Value = Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<System.String>(new Microsoft.FSharp.Core.PrintfFormat<System.String, Unit, System.String, System.String, System.Int32>("Lineage %P()", new object[] {lineageIdx + 1}, null));
        range.Style.Indent = 1;
        range.Style.Font.Size = 16f;
        ws.Row(row).Height = 23.0;
      }

      row = row + 1;
      col = col2;
      {
        global::OfficeOpenXml.ExcelRange range2 = ws.Cells[row, col];
        range2.Value = lineage.Count;
        range2.Style.Font.Bold = true;
        range2.Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
        // A count cell spans numbersWidth columns. With numbersWidth = 1 the merge below covers a
        // single cell, and its label goes in the next column.
        if (numbersWidth > 1)
        {
          col = col + numbersWidth - 1;
        }

        ws.Cells[row, range2.Start.Column, row, col].Merge = true;
        col = col + 1;
        global::OfficeOpenXml.ExcelRange range3 = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
        range3.Value = "Schedules";
        range3.Style.Indent = 1;
      }

      row = row + 1;
      col = col2;
      int numSchedulesWithExternals = Microsoft.FSharp.Collections.SeqModule.Length<global::Da.ExternalsProject.PoolProject>(Microsoft.FSharp.Collections.SeqModule.Filter<global::Da.ExternalsProject.PoolProject>(global::Da.ExternalsProject.afl.dio, lineage));
      {
        global::OfficeOpenXml.ExcelRange range5 = ws.Cells[row, col];
        range5.Value = numSchedulesWithExternals;
        range5.Style.Font.Bold = true;
        range5.Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
        if (numbersWidth > 1)
        {
          col = col + numbersWidth - 1;
        }

        ws.Cells[row, range5.Start.Column, row, col].Merge = true;
        col = col + 1;
        global::OfficeOpenXml.ExcelRange range6 = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
        range6.Value = "Schedules with externals";
        range6.Style.Indent = 1;
      }

      row = row + 1;
      col = col2;
      int numSchedulesWithUnresolvedExternals = Microsoft.FSharp.Collections.SeqModule.Length<global::Da.ExternalsProject.PoolProject>(Microsoft.FSharp.Collections.SeqModule.Filter<global::Da.ExternalsProject.PoolProject>(global::Da.ExternalsProject.afm.dip, lineage));
      global::OfficeOpenXml.ExcelRange range7 = ws.Cells[row, col];
      range7.Value = numSchedulesWithUnresolvedExternals;
      // Red is used only for a nonzero count, so zero stays in the default colour.
      if (numSchedulesWithUnresolvedExternals > 0)
      {
        range7.Style.Font.Color.SetColor(System.Drawing.Color.Red);
      }

      range7.Style.Font.Bold = true;
      range7.Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
      if (numbersWidth > 1)
      {
        col = col + numbersWidth - 1;
      }

      ws.Cells[row, range7.Start.Column, row, col].Merge = true;
      col = col + 1;
      global::OfficeOpenXml.ExcelRange range8 = ws.Cells[row, global::Da.ExternalsProject.getThenInc(ref col)];
      range8.Value = "Schedules with unresolved externals";
      range8.Style.Indent = 1;
      ws.Row(row).Height = 18.75;
      ws.Row(row).Style.VerticalAlignment = global::OfficeOpenXml.Style.ExcelVerticalAlignment.Top;
      global::OfficeOpenXml.ExcelRange range10 = ws.Cells;
      int fromRow = row2;
      int fromCol = col2;
      int toRow = row;
      // The shading must line up with the table below it. With numbersWidth = 1, col is col2 + 2
      // here. For width 11 that gives col2 + 9, which is ten columns, and for width 9 it gives
      // col2 + 7, which is eight columns. These match the header counts with and without the two
      // extra columns.
      int toColumn = width > 7 ? (col + 3) + (width - 7) : col + 3;
      global::OfficeOpenXml.ExcelRange range11 = range10[fromRow, fromCol, toRow, toColumn];
      range11.Style.Fill.PatternType = global::OfficeOpenXml.Style.ExcelFillStyle.Solid;
      range11.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(242, 242, 242));
      row = row + 2;
      col = col2;
    }

    /// <summary>
    /// Each lineage becomes its own block, starting at row 1. The blocks sit side by side,
    /// separated by one empty column. linkTrackingInfo is filled with the (row, column) of each
    /// schedule's ID cell.
    /// </summary>
    public static void exportLineages(bool useAutoFit, global::System.Collections.Generic.Dictionary<int, ValueTuple<int, int>> linkTrackingInfo, global::System.Collections.Generic.List<global::System.Collections.Generic.List<global::Da.ExternalsProject.PoolProject>> lineages, global::OfficeOpenXml.ExcelWorksheet ws)
    {
      global::System.Drawing.Color isAccountedForColor = System.Drawing.Color.FromArgb(144, 144, 144);
      int col = 2;
      // Column 1 is left as a narrow margin, and blocks start at column 2.
      ws.Column(1).Width = 4.0;
      int count = lineages.Count - 1;
      {
        for (int idx = 0; idx <= count; ++idx)
        {
          int col0 = col;
          int row0 = 1;
          global::System.Collections.Generic.List<global::Da.ExternalsProject.PoolProject> lineage = lineages[idx];
          bool anyExternalsInLineage = Microsoft.FSharp.Collections.SeqModule.Exists<global::Da.ExternalsProject.PoolProject>(global::Da.ExternalsProject.afn.diq, lineage);
          // The width passed in is 11 when the two external-count columns are shown and 9
          // otherwise. This keeps the card's shading as wide as the table.
          global::Da.ExternalsProject.lineageTitleCard(idx, lineage, ref row0, ref col, anyExternalsInLineage ? 11 : 9, 1, ws);
          {
            global::OfficeOpenXml.ExcelRange range = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
            range.Value = "ID";
          }

          {
            global::OfficeOpenXml.ExcelRange range2 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
            range2.Value = "Data Date";
          }

          {
            global::OfficeOpenXml.ExcelRange range3 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
            range3.Value = "File Name";
          }

          {
            global::OfficeOpenXml.ExcelRange range4 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
            range4.Value = "#Acts";
          }

          {
            global::OfficeOpenXml.ExcelRange range5 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
            range5.Value = "Proj ID";
          }

          {
            global::OfficeOpenXml.ExcelRange range6 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
            range6.Value = "Proj Name";
          }

          {
            global::OfficeOpenXml.ExcelRange range7 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
            range7.Value = "Proj Start";
          }

          {
            global::OfficeOpenXml.ExcelRange range8 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
            range8.Value = "Closest To";
          }

          // The #Ext and #Unr columns appear only if some schedule in this lineage passes the
          // filter. The data loop checks the same flag, so the header and the rows stay aligned.
          if (anyExternalsInLineage)
          {
            {
              global::OfficeOpenXml.ExcelRange range9 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
              range9.Value = "#Ext";
            }

            global::OfficeOpenXml.ExcelRange range10 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
            range10.Value = "#Unr";
          }

          // col is already one past the last header, so this range covers exactly the headers
          // written above.
          global::OfficeOpenXml.ExcelRange range11 = ws.Cells[row0, col0, row0, col - 1];
          range11.Style.Fill.PatternType = global::OfficeOpenXml.Style.ExcelFillStyle.Solid;
          range11.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(217, 217, 217));
          range11.Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
          range11.Style.Border.Top.Style = global::OfficeOpenXml.Style.ExcelBorderStyle.Thin;
          range11.Style.Border.Top.Color.SetColor(System.Drawing.Color.White);
          range11.Style.Border.Bottom.Style = global::OfficeOpenXml.Style.ExcelBorderStyle.Thin;
          range11.Style.Border.Bottom.Color.SetColor(System.Drawing.Color.White);
          range11.Style.Border.Right.Style = global::OfficeOpenXml.Style.ExcelBorderStyle.Thin;
          range11.Style.Border.Right.Color.SetColor(System.Drawing.Color.White);
          range11.Style.Border.Left.Style = global::OfficeOpenXml.Style.ExcelBorderStyle.Thin;
          range11.Style.Border.Left.Color.SetColor(System.Drawing.Color.White);
          row0 = row0 + 1;
          col = col0;
          int firstRow = row0;
          {
            int idx2 = 0;
            int count2 = lineage.Count - 1;
            while (idx2 <= count2)
            {
              global::Da.ExternalsProject.PoolProject pp = lineage[idx2];
              col = col0;
              // Dictionary.Add throws if the key already exists. The same dia appearing twice, in
              // this lineage or in an earlier one, stops the export.
              linkTrackingInfo.Add(pp.dia, new ValueTuple<int, int>(row0, col0));
              {
                global::OfficeOpenXml.ExcelRange range12 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
                range12.Value = pp.dia;
                range12.Style.Font.UnderLine = true;
              }

              {
                global::OfficeOpenXml.ExcelRange range13 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
                range13.Value = pp.dic;
              }

              {
                global::OfficeOpenXml.ExcelRange range14 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
                range14.Value = System.IO.Path.GetFileNameWithoutExtension(pp.dib.ContainingFile);
              }

              {
                global::OfficeOpenXml.ExcelRange range15 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
                range15.Value = pp.dif.Count;
              }

              {
                global::OfficeOpenXml.ExcelRange range16 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
                range16.Value = pp.dib.ProjectId;
              }

              {
                global::OfficeOpenXml.ExcelRange range17 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
                range17.Value = UtilFs.ValueOption.getOrElse<string>("", pp.dib.ProjectName);
              }

              {
                global::OfficeOpenXml.ExcelRange range18 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
                // A missing or invalid planned start leaves the cell blank instead of writing a
                // default date.
                range18.Value = pp.dib.PlannedStart.HasValidDateTime ? (object)pp.dib.PlannedStart.DateTime : null;
              }

              {
                global::OfficeOpenXml.ExcelRange range19 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
                var closestProject = pp.dii;
                // Only when Tag is 1 does this show the matched schedule and its similarity to two
                // decimals. For example, "12 (0.97)". Any other tag leaves the cell empty.
                range19.Value = closestProject.Tag == (1) ? Microsoft.FSharp.Core.PrintfModule.PrintFormatToStringThen<System.String>(new Microsoft.FSharp.Core.PrintfFormat<System.String, Unit, System.String, System.String, System.Tuple<int, double>>("%P() (%.2f%P())", new object[] {closestProject.Item.project.dia, closestProject.Item.similarity}, null)) : String.Empty;
              }

              if (anyExternalsInLineage)
              {
                {
                  global::OfficeOpenXml.ExcelRange range20 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
                  // A zero count is written as null so the cell stays blank.
                  range20.Value = pp.dig.Length > 0 ? ((object)pp.dig.Length) : null;
                }

                int numUnresolvedExts = Microsoft.FSharp.Collections.SeqModule.Length<global::Da.ExternalsProject.ExternalProjectRelationships>(Microsoft.FSharp.Collections.SeqModule.Filter<global::Da.ExternalsProject.ExternalProjectRelationships>(global::Da.ExternalsProject.afo.dis, pp.dig));
                global::OfficeOpenXml.ExcelRange range22 = ws.Cells[row0, global::Da.ExternalsProject.getThenInc(ref col)];
                range22.Value = numUnresolvedExts == 0 ? null : ((object)numUnresolvedExts);
              }

              // This runs after all of the row's cells are written, so col - 1 is the row's last
              // column and the grey covers the whole row.
              if (pp.dik)
              {
                ws.Cells[row0, col0, row0, col - 1].Style.Font.Color.SetColor(isAccountedForColor);
              }

              row0 = row0 + 1;
              idx2 = idx2 + 1;
            }
          }

          // Column formats are applied only after the data rows are written, so AutoFit measures
          // the real contents. Widths belong to whole worksheet columns, so a later block never
          // reuses this block's columns. The single gap column between blocks is the one col skips
          // at the end.
          col = col0;
          int idColumn = global::Da.ExternalsProject.getThenInc(ref col);
          ws.Column(idColumn).Width = 7.0;
          // row0 is now one past the last data row, so these ranges also cover one empty row below
          // the table. For an empty lineage, that empty row is the only row they cover.
          ws.Cells[firstRow, idColumn, row0, idColumn].Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
          int dataDateColumn = global::Da.ExternalsProject.getThenInc(ref col);
          global::OfficeOpenXml.ExcelColumn dataDateCol = ws.Column(dataDateColumn);
          // Formats on the whole column also reach the header and card cells. Those cells hold
          // text, so the date format does not change them.
          dataDateCol.Style.Numberformat.Format = "dd-MMM-yy";
          dataDateCol.Width = 14.0;
          ws.Cells[firstRow, dataDateColumn, row0, dataDateColumn].Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
          global::OfficeOpenXml.ExcelColumn fileNameCol = ws.Column(global::Da.ExternalsProject.getThenInc(ref col));
          fileNameCol.Width = 15.0;
          int actsColumn = global::Da.ExternalsProject.getThenInc(ref col);
          global::OfficeOpenXml.ExcelColumn actsCol = ws.Column(actsColumn);
          actsCol.Style.Numberformat.Format = "#,##0";
          actsCol.Width = 8.0;
          ws.Cells[firstRow, actsColumn, row0, actsColumn].Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
          global::OfficeOpenXml.ExcelColumn projIdCol = ws.Column(global::Da.ExternalsProject.getThenInc(ref col));
          if (useAutoFit)
          {
            projIdCol.AutoFit();
            // AutoFit can only shrink the width below the cap of 21, never widen it past 21.
            // Without AutoFit the cap is used as the fixed width.
            projIdCol.Width = Math.Min(21.0, projIdCol.Width);
          }
          else
          {
            projIdCol.Width = 21.0;
          }

          global::OfficeOpenXml.ExcelColumn projNameCol = ws.Column(global::Da.ExternalsProject.getThenInc(ref col));
          if (useAutoFit)
          {
            projNameCol.AutoFit();
            // The same rule applies with a cap of 60 for project names.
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
          ws.Cells[firstRow, projStartColumn, row0, projStartColumn].Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
          int closestToColumn = global::Da.ExternalsProject.getThenInc(ref col);
          ws.Column(closestToColumn).Width = 12.0;
          ws.Cells[firstRow, closestToColumn, row0, closestToColumn].Style.HorizontalAlignment = global::OfficeOpenXml.Style.ExcelHorizontalAlignment.Right;
          if (anyExternalsInLineage)
          {
            global::OfficeOpenXml.ExcelColumn column = ws.Column(global::Da.ExternalsProject.getThenInc(ref col));
            column.Width = 5.6;
            ws.Column(global::Da.ExternalsProject.getThenInc(ref col)).Width = 5.6;
          }

          // Skips one column so the next lineage block is separated from this one.
          col = col + 1;
        }
      }
    }
  }
}
