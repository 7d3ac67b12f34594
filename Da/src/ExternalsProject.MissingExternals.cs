/*
 * Writes a list of missing-external records to an EPPlus worksheet and provides small helpers for
 * other sheets. exportMissingExternals writes a grey header row starting at column B, then one row
 * per record, then sets column widths and freezes the header row. dateCellWriter and rowCounter
 * wrap values in F# function objects for F# callers. sameDictionaries compares two dictionaries by
 * key and value. writeLabelCell writes one styled label and advances a shared column reference.
 */
using System;
using System.Collections.Generic;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using UtilFs;
using Microsoft.FSharp.Core;

namespace Da;

public static partial class ExternalsProject{

  public static void exportMissingExternals(bool useAutoFit, MissingExternal<DateTime, int, string, string>[] missingExternals, ExcelWorksheet ws){
    int currCol = 2;
    int currRow = 1;
    var colDataHeaderOriginal = currCol;

    ws.Cells[currRow, currCol].Value = "Proj ID";
    currCol = currCol + 1;

    ws.Cells[currRow, currCol].Value = "Data Date";
    currCol = currCol + 1;

    ws.Cells[currRow, currCol].Value = "Proj Name";
    currCol = currCol + 1;

    ws.Cells[currRow, currCol].Value = "#References";
    currCol = currCol + 1;

    // The range runs from column 2 to currCol - 1, which is B1:E1 after the four headers.
    var rHeader = ws.Cells[currRow, colDataHeaderOriginal, currRow, currCol - 1];

    rHeader.Style.Fill.PatternType = ExcelFillStyle.Solid;
    rHeader.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(217, 217, 217));
    rHeader.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
    rHeader.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
    rHeader.Style.Border.Top.Style = ExcelBorderStyle.Thin;
    rHeader.Style.Border.Top.Color.SetColor(System.Drawing.Color.White);
    rHeader.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
    rHeader.Style.Border.Bottom.Color.SetColor(System.Drawing.Color.White);
    rHeader.Style.Border.Right.Style = ExcelBorderStyle.Thin;
    rHeader.Style.Border.Right.Color.SetColor(System.Drawing.Color.White);
    rHeader.Style.Border.Left.Style = ExcelBorderStyle.Thin;
    rHeader.Style.Border.Left.Color.SetColor(System.Drawing.Color.White);
    ws.Row(1).Height = 20;
    currRow = currRow + 1;
    currCol = colDataHeaderOriginal;
    // Kept so the date alignment below starts at row 2.
    var firstDataRow = currRow;

    foreach(var item in missingExternals) {

      ws.SetValue(currRow, currCol, item.projId);
      currCol = currCol + 1;

      // dateCellWriter returns an F# function, and Invoke applies it to this one cell.
      dateCellWriter(item.dataDate).Invoke(ws.Cells[currRow, currCol]);
      currCol = currCol + 1;

      ws.SetValue(currRow, currCol, item.projName);
      currCol = currCol + 1;

      ws.SetValue(currRow, currCol, item.numRefs);
      currCol = currCol + 1;

      currRow = currRow + 1;
      currCol = colDataHeaderOriginal;
    }

    // After the loop currCol is back at 2, so this sets column A, the empty margin, to width 4.
    ws.Column(currCol - 1).Width = 4;

    // currCol walks columns 2 to 5 again, in the same order the values were written.
    var colProjId = currCol;
    var wsProjId = ws.Column(colProjId);
    currCol = currCol + 1;
    if (useAutoFit) { wsProjId.AutoFit(); }
    // Autofit widths get about 10% of padding, capped at 30 for ids and 90 for names. For example,
    // an autofit width of 20 becomes 22. Without AutoFit the cap is the width, as in the lineage
    // sheets.
    wsProjId.Width = useAutoFit ? Math.Min(30.0, wsProjId.Width * 1.1) : 30.0;

    var colDataDate = currCol;
    currCol = currCol + 1;
    ws.Column(colDataDate).Width = 13;
    // The range ends at currRow, the row just after the last record, so with no records it covers
    // only row 2.
    ws.Cells[firstDataRow, colDataDate, currRow, colDataDate].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

    var colProjName = currCol;
    var wsProjName = ws.Column(colProjName);
    currCol = currCol + 1;
    if (useAutoFit) { wsProjName.AutoFit(); }
    wsProjName.Width = useAutoFit ? Math.Min(90.0, wsProjName.Width * 1.1) : 90.0;

    var colNumRefs = currCol;
    ws.Column(colNumRefs).Width = 14;

    // FreezePanes(2, 1) keeps row 1 in view while scrolling, and no columns are frozen.
    ws.View.FreezePanes(2, 1);
  }

  internal static FSharpFunc<ExcelRange, Unit> dateCellWriter(DateTime date) => new DateCellWriterClosure(date);

  internal static FSharpFunc<Dictionary<TRow, int>, Unit> rowCounter<TRow>(TRow row) => new RowCounterClosure<TRow>(row);

  /// <summary>
  /// Equal counts plus every key of rows1 being found in rows2 with an equal value means equal. Two
  /// empty dictionaries give true. The loop does not stop at the first mismatch, but same stays
  /// false once set.
  /// </summary>
  internal static bool sameDictionaries<TKey, TValue>(Dictionary<TKey, TValue> rows1, Dictionary<TKey, TValue> rows2) {
    if (rows1.Count != rows2.Count) { return false; }

    var same = true;
    foreach (var kv in rows1) {
      var optionalValue = UtilFs.General.tryFindValue<TKey, TValue>(rows2, kv.Key);

      // A missing key falls through to the mismatch below.
      if (optionalValue.IsSome) {
        var v2 = optionalValue.Item;
        var v1 = kv.Value;
        // This is F# structural equality, the same test as F#'s = operator.
        if (LanguagePrimitives.HashCompare.GenericEqualityIntrinsic<TValue>(v2, v1)) {
          continue;
        }
      }
      same = false;
    }

    return same;
  }

  /// <summary>
  /// Writes label at (row, col) and moves col one to the right, so repeated calls fill a row left
  /// to right. row is read and never changed. Only the top and bottom borders are set, both white.
  /// </summary>
  internal static void writeLabelCell<TLabel>(ExcelWorksheet ws, FSharpRef<int> row, FSharpRef<int> col, TLabel label, System.Drawing.Color labelColor, System.Drawing.Color fillColor)    {
    var cell = ws.Cells[row.contents, col.contents];
    col.contents = col.contents + 1;
    cell.Value = label;
    cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
    cell.Style.Fill.BackgroundColor.SetColor(fillColor);
    cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
    cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
    cell.Style.Font.Size = 10.0f;
    cell.Style.Font.Color.SetColor(labelColor);
    cell.Style.Border.Top.Style = ExcelBorderStyle.Thin;
    cell.Style.Border.Top.Color.SetColor(System.Drawing.Color.White);
    cell.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
    cell.Style.Border.Bottom.Color.SetColor(System.Drawing.Color.White);
  }
}
