using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Da.Report;
using Da.Shared;
using DatasetModelG = Da.Program.DatasetModel<Da.Gantt.GanttViewState>;

namespace Da
{
    /// <summary>The report's three charts, as the rows the window lists.</summary>
    public static partial class Program
    {
        /// <summary>Minutes as days with one decimal, as the report shows its figures.</summary>
        private static string days(long minutes) => new ActivityHistograms.PeriodTotalsValue(minutes, false).DisplayValue;

        /// <summary>The project finish of each snapshot of the dataset's periods (minutes from the base date).</summary>
        private static long[] projectFinishes(DatasetModelG dataset) =>
            dataset.partitionedDataset.scheduleData.snapshots.rawArrayUnsafe.Select(s => (long)dataset.cache.getOutputs(s.snapshotIdx).forwardPass.projectFinish).ToArray();

        private static int[] snapshotDates(DatasetModelG dataset) =>
            dataset.partitionedDataset.scheduleData.snapshots.rawArrayUnsafe.Select(s => s.dataDate).ToArray();

        /// <summary>
        /// The rows of a chart, its header first: the x of each point and the series' values there.
        /// A point is a column of the data: its data date (minutes from the base date) and its
        /// period number (the period it ends; 0 for the first snapshot). Cumulative shows each
        /// column as it stands; per period shows, at each period's last column, how much the series
        /// changed over the period. The x range is the data's extremes after "Fit x axis", else
        /// the periods from the overview period to the detail period.
        /// </summary>
        private static string[][] chartRows(DatasetModelG dataset, ChartSeriesMode seriesMode, ChartXAxisMode xAxisMode, int[] dates, int[] periodNumbers, string[] seriesNames, long[][] series, Func<long, string> show)
        {
            ReportViewState report = dataset.reportView;
            int numPeriods = periodNumbers[periodNumbers.Length - 1];
            int first = 0;
            int last = numPeriods;
            if (!report.xAxisFitsExtremes)
            {
                first = Math.Min(Math.Min(report.overviewPeriodIdx, report.detailPeriodIdx), Math.Max(numPeriods - 1, 0));
                last = Math.Min(Math.Max(report.overviewPeriodIdx, report.detailPeriodIdx) + 1, numPeriods);
            }
            DateTime baseDate = dataset.partitionedDataset.scheduleData.baseDate;
            var rows = new List<string[]> { new[] { xAxisMode.IsDataDates ? "Data date" : "Period" }.Concat(seriesNames).ToArray() };
            int periodStart = 0;
            for (int c = 0; c < dates.Length; c++)
            {
                int period = periodNumbers[c];
                bool periodEnds = c == dates.Length - 1 || periodNumbers[c + 1] != period;
                bool shown = seriesMode.IsCumulative ? first <= period && period <= last : periodEnds && first < period && period <= last;
                if (shown)
                {
                    string x = xAxisMode.IsDataDates ? baseDate.AddMinutes(dates[c]).ToString("d MMM yyyy", CultureInfo.InvariantCulture) : period.ToString(CultureInfo.InvariantCulture);
                    rows.Add(new[] { x }.Concat(series.Select(s => show(seriesMode.IsCumulative ? s[c] : s[c] - s[periodStart]))).ToArray());
                }
                if (periodEnds)
                {
                    periodStart = c;
                }
            }
            return rows.ToArray();
        }

        /// <summary>The project finish of each snapshot; per period, how many days it moved.</summary>
        private static string[][] projectFinishChart(DatasetModelG dataset)
        {
            ReportViewState report = dataset.reportView;
            DateTime baseDate = dataset.partitionedDataset.scheduleData.baseDate;
            int[] dates = snapshotDates(dataset);
            return chartRows(dataset, report.projectFinishSeriesMode, report.projectFinishXAxisMode, dates, Enumerable.Range(0, dates.Length).ToArray(),
                new[] { report.projectFinishSeriesMode.IsCumulative ? "Project finish" : "Finish moved (days)" }, new[] { projectFinishes(dataset) },
                report.projectFinishSeriesMode.IsCumulative ? minutes => baseDate.AddMinutes(minutes).ToString("d MMM yyyy", CultureInfo.InvariantCulture) : (Func<long, string>)days);
        }

        /// <summary>The project's remaining duration at each snapshot (days from the data date to the project finish).</summary>
        private static string[][] projectRemDurChart(DatasetModelG dataset)
        {
            ReportViewState report = dataset.reportView;
            int[] dates = snapshotDates(dataset);
            long[] finishes = projectFinishes(dataset);
            return chartRows(dataset, report.remDurSeriesMode, report.remDurXAxisMode, dates, Enumerable.Range(0, dates.Length).ToArray(),
                new[] { "Remaining duration (days)" }, new[] { finishes.Select((finish, s) => finish - dates[s]).ToArray() }, days);
        }

        /// <summary>The cumulative-acceleration chart (cumAccelChartData), in days, at each column of the histograms.</summary>
        private static string[][] cumAccelChart(DatasetModelG dataset)
        {
            ReportViewState report = dataset.reportView;
            CumAccelerationChartData chart = dataset.Histograms.reportDataACD.cumAccelChartData;
            return chartRows(dataset, report.cumAccelSeriesMode, report.cumAccelXAxisMode, chart.columnDates, Enumerable.Range(0, chart.columnDates.Length).Select(c => (c + 1) / 2).ToArray(),
                new[] { "Pending", "New", "Realized", "Failed" }, new[] { chart.pendingAccel, chart.newAccel, chart.realizedAccel, chart.failedAccel }, days);
        }
    }
}
