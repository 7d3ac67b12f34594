/*
 * Renders a lineage of pool projects into an EPPlus worksheet by moving two shared cursors, row i
 * and column j, through nested loops over projects, their external relationships and, optionally,
 * each relationship's activity links. The local functions at the end capture those cursors, so
 * each helper call writes at the current position and advances j as a side effect. The loops reset
 * j to fixed offsets from each project's start column before every row. Two tracking dictionaries
 * live for the whole call and are filled in lineage order, so each project's dates are compared
 * with those recorded from earlier non-snapshot projects and shown with move markers. Column
 * widths are set last, by absolute column index.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.FSharp.Core;
using Drarotro;
using UtilFs.Collections;
using EPPlus = OfficeOpenXml;

using Color = System.Drawing.Color;

namespace Da
{
    public static partial class ExternalsProject
    {
        /// <summary>
        /// Writes one lineage to its worksheet: a title card, then for each snapshot a header row,
        /// its relationship blocks and, when showRelTables is set, per-relationship pred and succ
        /// rows. It also fills linkTrackingInfo with the cell where each pool project's id was
        /// written (destination) and every cell that refers to it (references), so links can be resolved
        /// after all sheets are written.
        /// </summary>
        public static void exportLineageDetail(bool useAutoFit, bool showRelTables, Encoding encoding, Dictionary<int, LinkedPoolProjectTrackingInfo> linkTrackingInfo, ActivityStringLookup actStrings, TypedIndexArray<PoolProject> poolLookup, 
                                                int lineageIdx, List<PoolProject> lineage, EPPlus.ExcelWorksheet ws)
        {
            // i is the row cursor and j the column cursor, both 1-based EPPlus indices starting at
            // 2; lineageTitleCard receives them by ref and may move them.
            int i = 2, j = 2;
            // Every colour comes in two tints: the plain set is used for projects whose
            // isAccountedFor flag is clear, and the lighter ...SnapShot set for projects where it
            // is set. The choice is made per project at the top of the loop.
            var bgColorTrivial = Color.FromArgb(224, 224, 224);
            var bgColorPred = Color.FromArgb(189, 215, 238);
            var bgColorSucc = Color.FromArgb(198, 224, 180);
            var bgColorMiss = Color.FromArgb(208, 156, 152);
            var fgColorProj = Color.FromArgb(0, 0, 0);
            // Used as the font colour of a name cell whose text differs from the name it is
            // compared with.
            var fgColorMismatch = Color.FromArgb(191, 143, 0);
            var bgColorTrivialSnapShot = Color.FromArgb(242, 242, 242);
            var bgColorPredSnapShot = Color.FromArgb(221, 235, 247);
            var bgColorSuccSnapShot = Color.FromArgb(226, 239, 218);
            var bgColorMissSnapShot = Color.FromArgb(213, 196, 194);
            var fgColorSnapShot = Color.FromArgb(117, 117, 117);

            // Whatever row and column the title card leaves in i and j become the start of the
            // first project block.
            lineageTitleCard(lineageIdx, lineage, ref i, ref j, 7, 2, ws);

            // Keyed only by activity id, not by project, so an entry recorded for one project is
            // seen by every later project in the lineage; read and updated by trackActDates.
            var miscActTracking = new Dictionary<int, ActXerDates>();
            // Keyed by the whole RelationshipIdentity and holding the last relStart and relFinish;
            // read and updated by trackRelDates.
            var miscRelTracking = new Dictionary<RelationshipIdentity, RelXerDates>();

            // Projects are visited in list order and the tracking dictionaries change as they go,
            // so reordering lineage changes which move markers appear.
            foreach (var pp in lineage)
            {
                // BackgroundColor depending on Snapshot and Base.
                var backgroundColor = pp.isAccountedFor ? bgColorTrivialSnapShot : bgColorTrivial;
                var backgroundColorPred = pp.isAccountedFor ? bgColorPredSnapShot : bgColorPred;
                var backgroundColorSucc = pp.isAccountedFor ? bgColorSuccSnapShot : bgColorSucc;
                var backgroundColorMiss = pp.isAccountedFor ? bgColorMissSnapShot : bgColorMiss;
                var fgColorDef = pp.isAccountedFor ? fgColorSnapShot : fgColorProj;

                // mergeStart anchors this project's block. The snapshot label spans
                // mergeStart..mergeStart+2, stub and match rows start at mergeStart+2, and
                // relationship rows start at mergeEnd, four columns in. Because j is reset to
                // mergeStart at the end of each iteration, every project uses the same columns.
                int mergeStart = j, mergeEnd = mergeStart + 4;
                // The "snapshot" label is written for every project; only its fill and font tint
                // differ between snapshot and non-snapshot projects.
                ws.Cells[i, j].Value = "snapshot";
                var mergeRange = ws.Cells[i, j, i, j + 2];
                mergeRange.Style.Fill.PatternType = EPPlus.Style.ExcelFillStyle.Solid;
                mergeRange.Style.Fill.BackgroundColor.SetColor(backgroundColor);
                mergeRange.Style.HorizontalAlignment = EPPlus.Style.ExcelHorizontalAlignment.Center;
                mergeRange.Style.VerticalAlignment = EPPlus.Style.ExcelVerticalAlignment.Center;
                mergeRange.Style.Font.Size = 10;
                mergeRange.Style.Font.Color.SetColor(fgColorDef);
                mergeRange.Merge = true;
                j += 3;
                // For snapshot projects the next 16 cells of the row get the grey font first, so
                // cells written later without their own colour keep it.
                if (pp.isAccountedFor)
                {
                    ws.Cells[i, j, i, j + 15].Style.Font.Color.SetColor(fgColorDef);
                }

                // The id cell's column is kept because j moves on right away; it becomes this
                // project's link destination below.
                int linkColCached = j++;
                var linkCell = ws.Cells[i, linkColCached];
                linkCell.Value = pp.poolIdx;
                linkCell.Style.Font.UnderLine = true;

                // An entry can already exist because an earlier match row referred to this pool
                // project before its own header row was written. In that case only destination is
                // set and the collected references are kept; otherwise a new entry starts with an
                // empty reference list.
                if (linkTrackingInfo.TryGetValue(pp.poolIdx, out var trackingInfo))
                {
                    trackingInfo.destination = FSharpValueOption<LineageWorksheetRef>.Some(
                        new LineageWorksheetRef(lineageIdx, i, linkColCached)
                    );
                }
                else
                {
                    linkTrackingInfo[pp.poolIdx] = new LinkedPoolProjectTrackingInfo(
                        FSharpValueOption<LineageWorksheetRef>.Some(
                            new LineageWorksheetRef(lineageIdx, i, linkColCached)
                        ),
                        new List<LineageWorksheetRef>()
                    );
                }

                var dataDateCell = ws.Cells[i, j++];
                dataDateCell.Value = pp.dataDate;
                dataDateCell.Style.Numberformat.Format = "d-mmm-yy";

                ws.Cells[i, j++].Value = pp.header.ProjectId;
                // A missing project name gives an empty cell here, whereas the external and match
                // rows below show "[missing]".
                ws.Cells[i, j++].Value = UtilFs.ValueOption.getOrElse("", pp.header.ProjectName);

                i += 1;
                // A project with no externals gets only its header row and the blank row added at
                // the end of the iteration.
                if (pp.externals.Length > 0)
                {
                    // pStart remembers the first row of the externals block, so the stub column
                    // can be filled once the block's height is known.
                    var pStart = i;
                    foreach (var relState in pp.externals)
                    {
                        // Each external's stub row is preceded by one empty row.
                        i += 1;
                        // Stub and match rows start two columns in, under the last cell of the
                        // snapshot label.
                        j = mergeStart + 2;
                        // AddExcelStringCell may move j; the data cells begin one column after
                        // wherever it leaves j.
                        AddExcelStringCell("stub", fgColorDef, backgroundColorPred);
                        j += 1;
                        if (pp.isAccountedFor)
                        {
                            ws.Cells[i, j, i, j + 15].Style.Font.Color.SetColor(fgColorDef);
                        }

                        var relDataDateCell = ws.Cells[i, j++];
                        var relDataDate = relState.header.DataDate;
                        // A valid date is written as a formatted date, an error shows as red
                        // "error", and any other state leaves the cell empty.
                        if (relDataDate.HasValidDateTime)
                        {
                            relDataDateCell.Style.Numberformat.Format = "d-mmm-yy";
                            relDataDateCell.Value = relDataDate.DateTime;
                        }
                        else if (relDataDate.HasError)
                        {
                            relDataDateCell.Style.Font.Color.SetColor(Color.Red);
                            relDataDateCell.Value = "error";
                        }
                        else
                        {
                            relDataDateCell.Value = "";
                        }

                        ws.Cells[i, j++].Value = relState.header.ProjectId;
                        ws.Cells[i, j++].Value = UtilFs.ValueOption.getOrElse("[missing]", relState.header.ProjectName);

                        // The match row sits directly below the stub row and starts at the same
                        // column.
                        i += 1;
                        j = mergeStart + 2;

                        // The explicit match is preferred. Otherwise the first candidate is used. If
                        // there is neither, the relationship is reported as "no match".
                        FSharpValueOption<int> matchedPoolIdx;
                        if (relState.match.IsSome)
                        {
                            matchedPoolIdx = relState.match;
                        }
                        else if (relState.candidates.Count == 0)
                        {
                            matchedPoolIdx = FSharpValueOption<int>.None;
                        }
                        else
                        {
                            // Item1 of the first candidate is taken as the pool index; candidate
                            // order is used as given.
                            matchedPoolIdx = FSharpValueOption<int>.Some(relState.candidates[0].Item1);
                        }

                        // Only a matched external gets a filled match row and, when showRelTables
                        // is set, the relationship tables; an unmatched one gets the "no match"
                        // row instead.
                        if (matchedPoolIdx.IsSome)
                        {
                            // The index goes straight into the raw array, so matchedPoolIdx must be a
                            // valid pool index.
                            PoolProject matchedProject = poolLookup.rawArrayUnsafe[matchedPoolIdx.Value];

                            AddExcelStringCell("match", fgColorDef, backgroundColorSucc);
                            if (pp.isAccountedFor)
                            {
                                ws.Cells[i, j, i, j + 15].Style.Font.Color.SetColor(fgColorDef);
                            }
                            // The matched id cell is a link source: its position (column j - 1
                            // after the increment) is added to the target's references. An entry
                            // created here has no destination until the target project's own
                            // header row is written.
                            var linkedPoolProjectCell = ws.Cells[i, j++];
                            linkedPoolProjectCell.Value = matchedProject.poolIdx;
                            if (linkTrackingInfo.TryGetValue(matchedProject.poolIdx, out var linkedInfo))
                            {
                                linkedInfo.references.Add(new LineageWorksheetRef(lineageIdx, i, j - 1));
                            }
                            else
                            {
                                linkTrackingInfo[matchedProject.poolIdx] = new LinkedPoolProjectTrackingInfo(
                                    FSharpValueOption<LineageWorksheetRef>.None,
                                    new List<LineageWorksheetRef> { new LineageWorksheetRef(lineageIdx, i, j - 1) }
                                );
                            }

                            var matchDataDateCell = ws.Cells[i, j++];
                            matchDataDateCell.Value = matchedProject.dataDate;
                            matchDataDateCell.Style.Numberformat.Format = "d-mmm-yy";

                            ws.Cells[i, j++].Value = matchedProject.header.ProjectId;
                            var projectNameCell = ws.Cells[i, j++];
                            projectNameCell.Value = UtilFs.ValueOption.getOrElse("[missing]", matchedProject.header.ProjectName);
                            // Equals compares the two option values, so two missing names count as
                            // equal, while a missing name against a present one counts as a
                            // mismatch.
                            if (!relState.header.ProjectName.Equals(matchedProject.header.ProjectName))
                            {
                                projectNameCell.Style.Font.Color.SetColor(fgColorMismatch);
                            }

                            // Moves below the match row; each table row then starts with i += 1,
                            // so one blank row separates the match row from the first table row.
                            ++i;

                            if (showRelTables)
                            {
                                // These flags only decide whether a blank row separates the pred
                                // block from the succ block; hasSuccRows is set during this first
                                // pass so the check can run before the second.
                                bool hasPredRows = false;
                                bool hasSuccRows = false;

                                //Pred
                                foreach (var relData in relState.relationships)
                                {
                                    var relKey = relData.Key;
                                    var relValue = relData.Value;

                                    // externalIsPred selects the predecessor-side relationships. The others
                                    // are written in the second pass, so all pred rows come before
                                    // all succ rows.
                                    if (relKey.externalIsPred)
                                    {
                                        hasPredRows = true;

                                        i += 1;
                                        // Relationship rows start at mergeEnd, two columns further
                                        // right than the stub and match rows.
                                        j = mergeEnd;
                                        AddExcelStringCell("pred stub", fgColorDef, backgroundColorPred);
                                        if (pp.isAccountedFor)
                                        {
                                            ws.Cells[i, j, i, j + 15].Style.Font.Color.SetColor(fgColorDef);
                                        }

                                        // Codes are found through activityCodes by activity id,
                                        // and names through nameIndexes by the name index stored
                                        // on the relationship value; both yield byte arrays that
                                        // are decoded with the given encoding.
                                        var predCode = encoding.GetString(actStrings.strings.codes[actStrings.activityCodes[relKey.predActivityId]]);
                                        var predName = encoding.GetString(actStrings.strings.names[actStrings.nameIndexes[relValue.predNameIdx]]);
                                        ws.Cells[i, j++].Value = predCode;
                                        ws.Cells[i, j++].Value = predName;

                                        // Each lag column is compared with the date its own
                                        // activity had earlier, as in the succ pass below.
                                        var predTracked = trackActDates(pp, relKey.predActivityId, isPredFinishDriven(relKey.relType), relValue.predDateMinutes);
                                        var succTracked = trackActDates(pp, relKey.succActivityId, isSuccFinishDriven(relKey.relType), relValue.succDateMinutes);
                                        var (trackedRelStart, trackedRelFinish) = trackRelDates(pp, relKey, relValue);

                                        // Five column groups follow in fixed order: pred lag date,
                                        // relStart, type abbreviation, relFinish and succ lag
                                        // date. Each date group takes three columns, which matches
                                        // the column widths set at the end.
                                        writeComparedDate(lagDate(pp, relValue.predDateMinutes), predTracked);
                                        writeComparedDate(relValue.relStart, trackedRelStart);
                                        ws.Cells[i, j++].Value = Helpers.printRelTypeAbbrev(relKey.relType);
                                        writeComparedDate(relValue.relFinish, trackedRelFinish);
                                        writeComparedDate(lagDate(pp, relValue.succDateMinutes), succTracked);

                                        ws.Cells[i, j++].Value =
                                            encoding.GetString(
                                                actStrings.strings.codes[
                                                    actStrings.activityCodes[
                                                        relKey.succActivityId]]);
                                        ws.Cells[i, j++].Value =
                                            encoding.GetString(
                                                actStrings.strings.names[
                                                    actStrings.nameIndexes[
                                                        relValue.succNameIdx]]);

                                        // The pred match row sits directly under its stub row.
                                        i += 1;
                                        j = mergeEnd;
                                        AddExcelStringCell("pred match", fgColorDef, backgroundColorSucc);
                                        if (pp.isAccountedFor)
                                        {
                                            ws.Cells[i, j, i, j + 15].Style.Font.Color.SetColor(fgColorDef);
                                        }

                                        // The name is looked up through the matched project's
                                        // activity table by the same activity id, so activities must
                                        // contain relKey.predActivityId.
                                        var matchedPredName = encoding.GetString(actStrings.strings.names[actStrings.nameIndexes[matchedProject.activities[relKey.predActivityId].nameIdx]]);
                                        // The code cell reuses the external's predCode; only the
                                        // name is taken from the matched project and compared.
                                        ws.Cells[i, j++].Value = predCode;
                                        var relPredNameCell = ws.Cells[i, j++];
                                        relPredNameCell.Value = matchedPredName;
                                        // String.Equals on two strings is an ordinal comparison
                                        // and accepts nulls.
                                        if (!String.Equals(predName, matchedPredName))
                                        {
                                            relPredNameCell.Style.Font.Color.SetColor(fgColorMismatch);
                                        }
                                    }
                                    else { hasSuccRows = true; }
                                }

                                // The separator row is added only when both blocks have rows;
                                // otherwise the succ rows follow the pred rows with no gap.
                                if (hasPredRows && hasSuccRows)
                                {
                                    i += 1;
                                }

                                //Succ
                                foreach (var relData in relState.relationships)
                                {
                                    var relKey = relData.Key;
                                    var relValue = relData.Value;

                                    if (relKey.externalIsPred)
                                    {
                                        continue;
                                    }

                                    // Each succ relationship also takes a stub row and a match
                                    // row, with the same layout as in the pred pass.
                                    i += 1;
                                    j = mergeEnd;
                                    AddExcelStringCell("succ stub", fgColorDef, backgroundColorPred);
                                    if (pp.isAccountedFor)
                                    {
                                        ws.Cells[i, j, i, j + 15].Style.Font.Color.SetColor(fgColorDef);
                                    }

                                    ws.Cells[i, j++].Value =
                                        encoding.GetString(
                                            actStrings.strings.codes[
                                                actStrings.activityCodes[
                                                    relKey.predActivityId]]);
                                    ws.Cells[i, j++].Value =
                                        encoding.GetString(
                                            actStrings.strings.names[
                                                actStrings.nameIndexes[
                                                    relValue.predNameIdx]]);

                                    // The pred-side tracked date is compared against the pred
                                    // lag column.
                                    var predTracked = trackActDates(pp, relKey.predActivityId, isPredFinishDriven(relKey.relType), relValue.predDateMinutes);
                                    var succTracked = trackActDates(pp, relKey.succActivityId, isSuccFinishDriven(relKey.relType), relValue.succDateMinutes);
                                    var (trackedRelStart, trackedRelFinish) = trackRelDates(pp, relKey, relValue);

                                    writeComparedDate(lagDate(pp, relValue.predDateMinutes), predTracked);
                                    writeComparedDate(relValue.relStart, trackedRelStart);
                                    ws.Cells[i, j++].Value = Helpers.printRelTypeAbbrev(relKey.relType);
                                    writeComparedDate(relValue.relFinish, trackedRelFinish);
                                    writeComparedDate(lagDate(pp, relValue.succDateMinutes), succTracked);

                                    // succCode is kept because the succ match row below repeats
                                    // it.
                                    var succCode = encoding.GetString(actStrings.strings.codes[actStrings.activityCodes[relKey.succActivityId]]);
                                    var succName = encoding.GetString(actStrings.strings.names[actStrings.nameIndexes[relValue.succNameIdx]]);
                                    ws.Cells[i, j++].Value = succCode;
                                    ws.Cells[i, j++].Value = succName;

                                    i += 1;
                                    j = mergeEnd;
                                    AddExcelStringCell("succ match", fgColorDef, backgroundColorSucc);
                                    if (pp.isAccountedFor)
                                    {
                                        ws.Cells[i, j, i, j + 15].Style.Font.Color.SetColor(fgColorDef);
                                    }

                                    // As in the pred pass, the matched project's activities table
                                    // must contain relKey.succActivityId.
                                    var matchedSuccName = encoding.GetString(actStrings.strings.names[actStrings.nameIndexes[matchedProject.activities[relKey.succActivityId].nameIdx]]);
                                    // Skips the 15 columns the stub row filled after its label:
                                    // pred code and name (2), four three-column date groups (12)
                                    // and the type cell (1), so 2 + 12 + 1 = 15. This puts the
                                    // matched succ code and name under the stub row's succ code
                                    // and name.
                                    j += 15;
                                    ws.Cells[i, j++].Value = succCode;
                                    var relSuccNameCell = ws.Cells[i, j++];
                                    relSuccNameCell.Value = matchedSuccName;
                                    if (!String.Equals(succName, matchedSuccName))
                                    {
                                        relSuccNameCell.Style.Font.Color.SetColor(fgColorMismatch);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The label is followed by four cells holding a cross glyph drawn in
                            // the miss colour.
                            AddExcelStringCell("no match", fgColorDef, backgroundColorMiss);
                            for (int n = 0; n < 4; n++)
                            {
                                var missAnnounceCell = ws.Cells[i, j++];
                                missAnnounceCell.Value = "❌";
                                missAnnounceCell.Style.Font.Color.SetColor(backgroundColorMiss);
                                missAnnounceCell.Style.HorizontalAlignment = EPPlus.Style.ExcelHorizontalAlignment.Center;
                                missAnnounceCell.Style.VerticalAlignment = EPPlus.Style.ExcelVerticalAlignment.Center;
                            }
                        }

                        // Adds a spacer row after each external, so the next external's stub row
                        // starts two rows further down.
                        i += 1;
                    }

                    // Written after the loop because the block's last row (i - 1) is only known
                    // then; it fills column mergeStart from pStart down, beside all of the
                    // externals.
                    var stubColumnRange = ws.Cells[pStart, mergeStart, i - 1, mergeStart];
                    stubColumnRange.Style.Fill.PatternType = EPPlus.Style.ExcelFillStyle.Solid;
                    stubColumnRange.Style.Fill.BackgroundColor.SetColor(backgroundColor);
                }

                // Adds a blank row between projects and moves j back to the block's first column.
                i += 1;
                j = mergeStart;
            }
            // Widths are set by absolute column from 1 and do not read mergeStart, so they fit the
            // rows above only while the blocks start in the columns the loop uses.
            j = 1;
            ws.Column(j++).Width = 3;
            ws.Column(j++).Width = 3;
            ws.Column(j++).Width = 3;
            ws.Column(j++).Width = 10;
            ws.Column(j).Width = 7.5;
            ws.Column(j++).Style.HorizontalAlignment = EPPlus.Style.ExcelHorizontalAlignment.Center;
            ws.Column(j).Width = 11.5;
            ws.Column(j++).Style.HorizontalAlignment = EPPlus.Style.ExcelHorizontalAlignment.Center;
            // Name-width columns are auto-fitted when useAutoFit is set and otherwise get a fixed
            // width of 60.
            if (useAutoFit) { ws.Column(j).AutoFit(); } else { ws.Column(j).Width = 60; } j++;
            if (useAutoFit) { ws.Column(j).AutoFit(); } else { ws.Column(j).Width = 60; } j++;
            // Each date group is a narrow marker column with a white right border, an 11-wide
            // centred date column, and a narrow marker column with a white left border, matching
            // writeComparedDate's three cells. The 7.5-wide centred column between the second and
            // third groups holds the relationship type.
            ws.Column(j).Width = 3.3;
            ws.Column(j).Style.Border.Right.Style = EPPlus.Style.ExcelBorderStyle.Thin;
            ws.Column(j++).Style.Border.Right.Color.SetColor(Color.White);
            ws.Column(j).Width = 11;
            ws.Column(j).Style.HorizontalAlignment = EPPlus.Style.ExcelHorizontalAlignment.Center; j++;
            ws.Column(j).Width = 3.3;
            ws.Column(j).Style.Border.Left.Style = EPPlus.Style.ExcelBorderStyle.Thin;
            ws.Column(j++).Style.Border.Left.Color.SetColor(Color.White);
            ws.Column(j).Width = 3.3;
            ws.Column(j).Style.Border.Right.Style = EPPlus.Style.ExcelBorderStyle.Thin;
            ws.Column(j++).Style.Border.Right.Color.SetColor(Color.White);
            ws.Column(j).Width = 11;
            ws.Column(j).Style.HorizontalAlignment = EPPlus.Style.ExcelHorizontalAlignment.Center; j++;
            ws.Column(j).Width = 3.3;
            ws.Column(j).Style.Border.Left.Style = EPPlus.Style.ExcelBorderStyle.Thin;
            ws.Column(j++).Style.Border.Left.Color.SetColor(Color.White);
            ws.Column(j).Width = 7.5;
            ws.Column(j).Style.HorizontalAlignment = EPPlus.Style.ExcelHorizontalAlignment.Center; j++;
            ws.Column(j).Width = 3.3;
            ws.Column(j).Style.Border.Right.Style = EPPlus.Style.ExcelBorderStyle.Thin;
            ws.Column(j++).Style.Border.Right.Color.SetColor(Color.White);
            ws.Column(j).Width = 11;
            ws.Column(j).Style.HorizontalAlignment = EPPlus.Style.ExcelHorizontalAlignment.Center; j++;
            ws.Column(j).Width = 3.3;
            ws.Column(j).Style.Border.Left.Style = EPPlus.Style.ExcelBorderStyle.Thin;
            ws.Column(j++).Style.Border.Left.Color.SetColor(Color.White);
            ws.Column(j).Width = 3.3;
            ws.Column(j).Style.Border.Right.Style = EPPlus.Style.ExcelBorderStyle.Thin;
            ws.Column(j++).Style.Border.Right.Color.SetColor(Color.White);
            ws.Column(j).Width = 11;
            ws.Column(j).Style.HorizontalAlignment = EPPlus.Style.ExcelHorizontalAlignment.Center; j++;
            ws.Column(j).Width = 3.3;
            ws.Column(j).Style.Border.Left.Style = EPPlus.Style.ExcelBorderStyle.Thin;
            ws.Column(j++).Style.Border.Left.Color.SetColor(Color.White);

            // The two columns after the fourth date group follow the same auto-fit-or-60 rule.
            if (useAutoFit) { ws.Column(j).AutoFit(); } else { ws.Column(j).Width = 60; } j++;
            if (useAutoFit) { ws.Column(j).AutoFit(); } else { ws.Column(j).Width = 60; } j++;

            // writeLabelCell takes row and column by reference and may advance them, so i and j are passed
            // through FSharpRefs and copied back afterwards to keep the local cursors in step.
            void AddExcelStringCell(string text, Color fontColor, Color fillColor)
            {
                var row = new FSharpRef<int>(i);
                var col = new FSharpRef<int>(j);
                writeLabelCell<string>(ws, row, col, text, fontColor, fillColor);
                i = row.Value;
                j = col.Value;
            }

            // int.MinValue marks "no date". Any other value is a minute offset from the project's
            // BaseDate: for example, 2880 on a BaseDate of 1-Mar 00:00 gives 3-Mar 00:00, and a
            // negative value falls before BaseDate.
            FSharpValueOption<DateTime> lagDate(PoolProject project, int lag) =>
                lag == int.MinValue
                    ? FSharpValueOption<DateTime>.None
                    : FSharpValueOption<DateTime>.Some(project.header.BaseDate.AddMinutes(lag));

            // The tracked sides work out as follows: FinishStart tracks the pred finish and succ
            // start, StartStart both starts, FinishFinish both finishes, and StartFinish the pred
            // start and succ finish.
            bool isPredFinishDriven(RelationshipType relType) =>
                relType != RelationshipType.StartStart && relType != RelationshipType.StartFinish;

            bool isSuccFinishDriven(RelationshipType relType) =>
                relType == RelationshipType.FinishFinish || relType == RelationshipType.StartFinish;

            // Returns the date stored for actId on the requested side before this call, or None
            // when the activity has no entry yet. For example, non-snapshot A with finish 10-Mar
            // creates the entry and gets None. Snapshot B then gets 10-Mar back and changes
            // nothing. Non-snapshot C with 8-Mar gets 10-Mar and stores 8-Mar.
            FSharpValueOption<DateTime> trackActDates(PoolProject project, int actId, bool finishSide, int lag)
            {
                if (miscActTracking.TryGetValue(actId, out var tracked))
                {
                    // Read before any update, so the caller compares against an earlier project's
                    // date rather than this one's own.
                    var previous = finishSide ? tracked.remFinish : tracked.remStart;
                    if (!project.isAccountedFor)
                    {
                        var date = lagDate(project, lag);
                        if (date.IsSome)
                        {
                            // Only the requested side is overwritten; the other side keeps
                            // whatever an earlier project recorded.
                            if (finishSide) { tracked.remFinish = date; } else { tracked.remStart = date; }
                        }
                    }
                    return previous;
                }

                // A snapshot project or a missing date creates no entry, so a later project still
                // gets None for this activity.
                if (!project.isAccountedFor && lag != int.MinValue)
                {
                    miscActTracking.Add(actId,
                        finishSide
                            ? new ActXerDates(FSharpValueOption<DateTime>.None, lagDate(project, lag))
                            : new ActXerDates(lagDate(project, lag), FSharpValueOption<DateTime>.None));
                }
                return FSharpValueOption<DateTime>.None;
            }

            (FSharpValueOption<DateTime>, FSharpValueOption<DateTime>) trackRelDates(PoolProject project, RelationshipIdentity relKey, ExternalRelationshipInfo relValue)
            {
                // Same scheme as trackActDates but keyed by the whole relationship. It returns the
                // earlier (relStart, relFinish) pair before any update, and only non-snapshot projects with
                // at least one date create or change an entry.
                if (miscRelTracking.TryGetValue(relKey, out var relDates))
                {
                    var previous = (relDates.relStart, relDates.relFinish);
                    if (!project.isAccountedFor)
                    {
                        // Each side is replaced only when present, so a missing start keeps the
                        // earlier recorded start.
                        if (relValue.relStart.IsSome) { relDates.relStart = relValue.relStart; }
                        if (relValue.relFinish.IsSome) { relDates.relFinish = relValue.relFinish; }
                    }
                    return previous;
                }

                if (!project.isAccountedFor && (relValue.relStart.IsSome || relValue.relFinish.IsSome))
                {
                    miscRelTracking.Add(relKey, new RelXerDates(relValue.relStart, relValue.relFinish));
                }
                return (FSharpValueOption<DateTime>.None, FSharpValueOption<DateTime>.None);
            }

            // Always advances j by exactly 3: a left marker cell, the date cell and a right marker
            // cell. A date earlier than the tracked one puts writeMoveMarker(true) on the left, a
            // later one puts writeMoveMarker(false) on the right, and an equal date or no tracked
            // date leaves both empty. For example, tracked 10-Mar with date 8-Mar gives a left
            // marker.
            void writeComparedDate(FSharpValueOption<DateTime> date, FSharpValueOption<DateTime> tracked)
            {
                if (date.IsSome)
                {
                    var value = date.Value;
                    if (tracked.IsSome && DateTime.Compare(value, tracked.Value) < 0)
                    {
                        writeMoveMarker(true, ws.Cells[i, j++]);
                    }
                    else { j++; }

                    var dateCell = ws.Cells[i, j++];
                    dateCell.Value = value;
                    dateCell.Style.Numberformat.Format = "d-mmm-yy";

                    if (tracked.IsSome && DateTime.Compare(value, tracked.Value) > 0)
                    {
                        writeMoveMarker(false, ws.Cells[i, j++]);
                    }
                    else { j++; }
                }
                else
                {
                    // A missing date still uses all three columns, with "[missing]" in the middle
                    // one, so the cells after it stay aligned.
                    j++;
                    ws.Cells[i, j++].Value = "[missing]";
                    j++;
                }
            }
        }
    }
}
