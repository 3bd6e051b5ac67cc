/*
 * Tests the ZenneNo program end to end, starting it through its entry point with command-line
 * words and checking the files it writes. MergeCSVs turns a folder of .csv files into a sibling
 * .xls workbook, and DismantleExcelToCSVs writes sheets back as .csv files beside the workbook.
 * Each test gets its own fresh temporary root folder, which is deleted afterwards, so the tests
 * share no files.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace ZenneNo.Tests
{
    // One class, so its tests run one after another: some of them capture the console.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps folders apart; xUnit builds a new instance for each test,
        /// so every test starts empty.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "zenneno-" + Guid.NewGuid().ToString("N"));

        public ProgramTests() { Directory.CreateDirectory(root); }

        public void Dispose() { Directory.Delete(root, true); }

        // Starts the program as a user does, with the words typed on the command line.
        static string Run(params string[] args)
        {
            var output = new StringWriter();
            var before = Console.Out;
            Console.SetOut(output);
            // The args array is wrapped in an object array so it reaches the entry point as its
            // single string[] parameter; the finally step restores the console even if the program
            // throws.
            try { Assembly.Load("ZenneNo").EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(before); }
            return output.ToString();
        }

        string MakeFolder(params (string name, string text)[] files)
        {
            // The workbook path used by the tests is this folder plus ".xls", so it lands in root
            // next to the folder.
            string dir = Path.Combine(root, "runs");
            Directory.CreateDirectory(dir);
            foreach (var (name, text) in files)
                File.WriteAllText(Path.Combine(dir, name), text);
            return dir;
        }

        static IWorkbook Open(string path)
        {
            using var fs = File.OpenRead(path);
            return new HSSFWorkbook(fs);
        }

        /// <summary>
        /// Reads every cell as a string, so a row compares as the text of its cells in order.
        /// </summary>
        static string[] Cells(IRow row) => row.Cells.Select(c => c.StringCellValue).ToArray();

        [Fact]
        public void MergeCSVs_writes_a_sheet_per_file_and_replaces_an_earlier_workbook()
        {
            // The quoted "x,y" is split at every comma, giving four cells, as the assertions below
            // expect.
            string dir = MakeFolder(("first.csv", "a,b,c\n1,\"x,y\",3\n"), ("second.csv", "h\n"), ("monthly_sales_report_for_region_north_2024.csv", "n\n"));
            // A file already at the workbook path must be overwritten, not appended to or left in
            // place.
            File.WriteAllText(dir + ".xls", "an earlier workbook");

            Run("MergeCSVs", dir);

            using var workbook = Open(dir + ".xls");
            Assert.Equal(3, workbook.NumberOfSheets);
            Assert.Equal("first", workbook.GetSheetName(0));
            var first = workbook.GetSheet("first");
            Assert.Equal(new[] { "a", "b", "c" }, Cells(first.GetRow(0)));
            Assert.Equal(new[] { "1", "\"x", "y\"", "3" }, Cells(first.GetRow(1)));
            Assert.Equal(new[] { "h" }, Cells(workbook.GetSheet("second").GetRow(0)));
            // A sheet name holds at most 31 characters.
            Assert.Equal(new[] { "n" }, Cells(workbook.GetSheet("monthly_sales_report_for_region").GetRow(0)));
        }

        [Fact]
        public void MergeCSVs_continues_a_long_file_on_a_numbered_sheet()
        {
            // 65540 lines is four more than the 65536 rows an .xls sheet can hold.
            int lines = 65540;
            string dir = MakeFolder(("inventory_snapshot_of_the_main_warehouse.csv", string.Concat(Enumerable.Range(1, lines).Select(i => i + ",v" + i + "\n"))));

            Run("MergeCSVs", dir);

            using var workbook = Open(dir + ".xls");
            var data = workbook.GetSheet("inventory_snapshot_of_the_main_");
            // The continuation name keeps 29 characters and adds "_2", so it stays within 31.
            var rest = workbook.GetSheet("inventory_snapshot_of_the_mai_2");
            Assert.Equal(65536, data.PhysicalNumberOfRows);
            Assert.Equal(new[] { "65536", "v65536" }, Cells(data.GetRow(65535)));
            Assert.Equal(new[] { "65537", "v65537" }, Cells(rest.GetRow(0)));
            // 65540 - 65536 leaves 4 rows on the second sheet, the last holding "65540".
            Assert.Equal(lines - 65536, rest.PhysicalNumberOfRows);
            Assert.Equal(lines.ToString(), rest.GetRow(rest.LastRowNum).GetCell(0).StringCellValue);
        }

        [Fact]
        public void Nothing_is_written_without_csv_files_or_without_arguments()
        {
            string dir = MakeFolder(("notes.txt", "not a csv"));

            Run("MergeCSVs", dir);

            Assert.False(File.Exists(dir + ".xls"));
            // Run with no words prints this message instead of writing anything.
            Assert.Equal("Robin: Please enter path!", Run().Trim());
        }

        [Fact]
        public void DismantleExcelToCSVs_writes_one_or_every_sheet_beside_the_workbook()
        {
            string firstText = "a,b,c\n1,\"x,y\",3\n";
            string dir = MakeFolder(("first.csv", firstText), ("second.csv", "h1,h2\n"));
            Run("MergeCSVs", dir);
            // Deleting the source folder leaves the workbook as the only source for the .csv files
            // checked below.
            Directory.Delete(dir, true);

            Run("DismantleExcelToCSVs", dir + ".xls", "first");

            Assert.Equal(new[] { "first.csv" }, Directory.GetFiles(root, "*.csv").Select(Path.GetFileName));
            // Cells are joined back with commas, so the split "x,y" rejoins and the text matches
            // exactly.
            Assert.Equal(firstText, File.ReadAllText(Path.Combine(root, "first.csv")));

            // An empty sheet name writes every sheet, and first.csv is rewritten in place, so the
            // count is two.
            Run("DismantleExcelToCSVs", dir + ".xls", "");

            Assert.Equal("h1,h2\n", File.ReadAllText(Path.Combine(root, "second.csv")));
            Assert.Equal(2, Directory.GetFiles(root, "*.csv").Length);

            // A row with no cell between two used ones, as other programs write it.
            using (var gaps = new HSSFWorkbook())
            {
                var row = gaps.CreateSheet("gaps").CreateRow(0);
                row.CreateCell(0).SetCellValue("a");
                row.CreateCell(2).SetCellValue("c");
                using var fs = File.Create(Path.Combine(root, "gaps.xls"));
                gaps.Write(fs);
            }

            Run("DismantleExcelToCSVs", Path.Combine(root, "gaps.xls"), "gaps");

            // The missing middle cell becomes an empty field between two commas.
            Assert.Equal("a,,c\n", File.ReadAllText(Path.Combine(root, "gaps.csv")));
        }
    }
}
