using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.FSharp.Core;
using OfficeOpenXml;

namespace Da
{
    /// <summary>
    /// The XER catalog export of the dataset screen (an F# module): a workbook of the lineages of
    /// a pool of XER files, one detail sheet per lineage with the resolution of its external
    /// relationships, and the external projects the pool lacks.
    /// </summary>
    public static partial class XerCatalog
    {
        public const string LineagesSheet = "Lineages";
        public const string MissingExternalsSheet = "Missing Externals";

        public static string lineageSheet(int lineageIdx)
        {
            return $"Lineage {lineageIdx + 1}";
        }

        /// <summary>
        /// The XER files of the paths: files as they are, folders with every .xer file under them;
        /// each once, and of files with the same bytes only the first.
        /// </summary>
        public static string[] xerFiles(string[] paths)
        {
            string[] files = paths
                .SelectMany(p => Directory.Exists(p)
                    ? Directory.EnumerateDirectories(p, "*", SearchOption.AllDirectories).Prepend(p).SelectMany(DatasetManagement.xerFilesIn)
                    : new[] { p })
                .Select(Path.GetFullPath)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToArray();
            var infos = files.Select(f => new ExternalsProject.FileBytesInfo(f, new FileInfo(f).Length, FSharpValueOption<ulong>.None)).ToArray();
            // Contents are hashed only where sizes collide.
            foreach (var sameSize in infos.GroupBy(i => i.size).Where(g => g.Count() > 1))
            {
                foreach (var info in sameSize)
                {
                    info.hash = FSharpValueOption<ulong>.Some(fnv1a(File.ReadAllBytes(info.path)));
                }
            }
            return infos
                .GroupBy(i => Tuple.Create(i.size, i.hash.IsSome ? i.hash.Value : 0UL))
                .Select(g => g.First().path)
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToArray();
        }

        private static ulong fnv1a(byte[] bytes)
        {
            ulong hash = 14695981039346656037UL;
            foreach (byte b in bytes)
            {
                hash = (hash ^ b) * 1099511628211UL;
            }
            return hash;
        }

        /// <summary>
        /// Reads the XER files of the paths into a pool and writes the catalog workbook to
        /// outputPath: the lineages, a sheet per lineage and the missing externals, with links
        /// from each schedule's id to its row in its lineage sheet, back, and from each match to
        /// the matched schedule. Returns the pool, with the files it could not read.
        /// </summary>
        public static ExternalsProject.Pool exportCatalog(string[] paths, Encoding encoding, string outputPath, bool showRelTables, bool useAutoFit)
        {
            ExternalsProject.Pool pool = ExternalsProject.readPool(xerFiles(paths), encoding);
            using (var package = new ExcelPackage())
            {
                ExcelWorksheet overview = package.Workbook.Worksheets.Add(LineagesSheet);
                var overviewCells = new Dictionary<int, ValueTuple<int, int>>();
                ExternalsProject.exportLineages(useAutoFit, overviewCells, pool.Lineages, overview);
                var detailCells = new Dictionary<int, ExternalsProject.LinkedPoolProjectTrackingInfo>();
                var detailSheets = new List<ExcelWorksheet>();
                for (int idx = 0; idx < pool.Lineages.Count; idx++)
                {
                    ExcelWorksheet detailSheet = package.Workbook.Worksheets.Add(lineageSheet(idx));
                    detailSheets.Add(detailSheet);
                    ExternalsProject.exportLineageDetail(useAutoFit, showRelTables, encoding, detailCells, pool.Strings, pool.Projects, idx, pool.Lineages[idx], detailSheet);
                }
                ExternalsProject.exportMissingExternals(useAutoFit, pool.MissingExternals, package.Workbook.Worksheets.Add(MissingExternalsSheet));
                foreach (var kv in detailCells)
                {
                    if (kv.Value.destination.IsNone)
                    {
                        continue;
                    }
                    ExternalsProject.LineageWorksheetRef destination = kv.Value.destination.Value;
                    ExcelRange destinationCell = detailSheets[destination.lineageIdx].Cells[destination.row, destination.col];
                    if (overviewCells.TryGetValue(kv.Key, out ValueTuple<int, int> overviewCell))
                    {
                        link(overview.Cells[overviewCell.Item1, overviewCell.Item2], lineageSheet(destination.lineageIdx), destinationCell.Address);
                        link(destinationCell, LineagesSheet, overview.Cells[overviewCell.Item1, overviewCell.Item2].Address);
                    }
                    foreach (ExternalsProject.LineageWorksheetRef reference in kv.Value.references)
                    {
                        link(detailSheets[reference.lineageIdx].Cells[reference.row, reference.col], lineageSheet(destination.lineageIdx), destinationCell.Address);
                    }
                }
                package.SaveAs(new FileInfo(outputPath));
            }
            return pool;
        }

        private static void link(ExcelRange cell, string sheet, string address)
        {
            cell.Hyperlink = new ExcelHyperLink($"'{sheet}'!{address}", cell.Text);
        }

        /// <summary>
        /// The view model of the catalog export dialog: the XER files or folders to read, their
        /// encoding, the workbook to write, and the commands that choose them and run the export.
        /// </summary>
        public sealed class ExportXerCatalogVM : XerToolVM
        {
            private string outputPath = "";
            private bool showRelTables = true;

            public ExportXerCatalogVM(int encodingIdx) : base(encodingIdx)
            {
                ExportCommand = command(() => { _ = ExportAsync(); }, () => !IsBusy && InputPaths.Length > 0 && OutputPath.Length > 0);
                BrowseFolderCommand = command(BrowseInputFolder, () => !IsBusy);
                BrowseOutputCommand = command(BrowseOutputPath, () => !IsBusy);
            }

            /// <summary>The workbook to write.</summary>
            public string OutputPath
            {
                get { return outputPath; }
                set { outputPath = value ?? ""; changed(nameof(OutputPath)); }
            }

            /// <summary>Whether the lineage sheets list every external relationship.</summary>
            public bool ShowRelTables
            {
                get { return showRelTables; }
                set { showRelTables = value; changed(nameof(ShowRelTables)); }
            }

            /// <summary>Whether columns are fitted to their text; that measures text with GDI+, which only Windows has.</summary>
            public bool UseAutoFit { get; set; } = OperatingSystem.IsWindows();

            public ICommand ExportCommand { get; }
            public ICommand BrowseFolderCommand { get; }
            public ICommand BrowseOutputCommand { get; }

            /// <summary>Runs the export on the chosen paths.</summary>
            public ExternalsProject.Pool Export()
            {
                return exportCatalog(InputPaths, Types.encodings[EncodingIdx].Encoding, OutputPath, ShowRelTables, UseAutoFit);
            }

            /// <summary>Runs Export off the calling thread while IsBusy holds the dialog open, and reports it in StatusMessage.</summary>
            public Task ExportAsync()
            {
                return run("Exporting...", Export,
                    pool => $"{pool.Projects.rawArrayUnsafe.Length} schedule(s) in {pool.Lineages.Count} lineage(s) written to {OutputPath}."
                        + string.Concat(pool.Failures.Select(f => $"\nCould not read {f.Item1}: {f.Item2}")),
                    "The export failed: ");
            }

            public void BrowseInputFolder()
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog { Multiselect = true };
                if (dialog.ShowDialog() == true)
                {
                    InputPaths = dialog.FolderNames;
                }
            }

            public void BrowseOutputPath()
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Excel workbook (*.xlsx)|*.xlsx", FileName = "XER catalog.xlsx" };
                if (dialog.ShowDialog() == true)
                {
                    OutputPath = dialog.FileName;
                }
            }
        }
    }
}
