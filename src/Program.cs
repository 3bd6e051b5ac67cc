/*
 * Converts between folders of comma-separated files and legacy .xls workbooks using NPOI. Main
 * picks the mode from the first argument: MergeCSVs reads each .csv of a folder into its own sheet
 * of one new workbook and writes it beside the folder, while DismantleExcelToCSVs writes one named
 * sheet, or every sheet, of an .xls back out as .csv files in the workbook's folder. Fields are
 * split on every comma with no quoting rules, and both directions use the system default encoding.
 */
using System;
using System.Text;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZenneNo
{
    class Program
    {
        /// <summary>
        /// Only used inside Math.Min with the .xls limit, so the smaller .xls limit of 65536 rows
        /// decides when a sheet is full.
        /// </summary>
        const long ExcelRow = 1048576;

        static void MergeCSVs(string rundir)
        {
            Console.WriteLine("Robin: " + rundir);
            Trace.WriteLine("Robin: " + rundir);
            // For a folder C:\runs\a the workbook is C:\runs\a.xls, and any earlier one is deleted
            // first.
            string ofilename = rundir + ".xls";
            if (File.Exists(ofilename))
                File.Delete(ofilename);
            DirectoryInfo dir = new DirectoryInfo(rundir);
            FileInfo[] fis = dir.GetFiles("*.csv");

            // Sheets are created in this order, so the oldest file becomes the first sheet.
            Array.Sort(fis, (x, y) => x.CreationTime.CompareTo(y.CreationTime));
            Console.WriteLine("The number of files starting with c is {0}.", fis.Length);
            Trace.WriteLine("The number of files starting with c is " + fis.Length);
            // An empty folder returns before anything is written, so the earlier .xls stays
            // deleted.
            if (fis.Length == 0) return;
            //One workbook an excel
            HSSFWorkbook workbook = new HSSFWorkbook();

            string sheet_name = "";
            string line;
            int num_row = 0;
            int current_sheet_index = 2;
            ISheet sheet;
            for (int fidx = 0; fidx < fis.Length; fidx++)
            {
                num_row = 0;
                // The first sheet of each file has no suffix, so overflow sheets are numbered from
                // _2.
                current_sheet_index = 2;
                StreamReader sr;
                sheet_name = fis[fidx].Name;
                // Drops the last four characters, the ".csv" extension.
                sheet_name = sheet_name.Substring(0, sheet_name.Length - 4);
                sheet = workbook.CreateSheet(WorkbookUtil.CreateSafeSheetName(sheet_name));
                sr = new StreamReader(fis[fidx].FullName, Encoding.Default);
                while ((line = sr.ReadLine()) != null) // ***每次读取一行***
                {
                    // A quoted field that contains a comma is split too, and an empty line gives
                    // one empty cell.
                    string[] strArr = Regex.Split(line, ",", RegexOptions.IgnoreCase);
                    var row = sheet.CreateRow(num_row);
                    for (int i = 0; i < strArr.Length; i++)
                    {
                        row.CreateCell(i).SetCellValue(strArr[i]);
                    }
                    num_row++;
                    // With 65536 rows, the 65536th row fills the sheet and the next line starts at
                    // row 0 of a new sheet.
                    if (num_row >= Math.Min(ExcelRow, SpreadsheetVersion.EXCEL97.MaxRows))
                    {
                        // A sheet name holds at most 31 characters: the file's part is cut so "_N" still fits.
                        string suffix = "_" + current_sheet_index;
                        sheet = workbook.CreateSheet(WorkbookUtil.CreateSafeSheetName(sheet_name.Substring(0, Math.Min(sheet_name.Length, 31 - suffix.Length)) + suffix));
                        num_row = 0;
                        current_sheet_index++;
                    }
                }
                sr.Close();

            }
            // The workbook is held in memory until every file has been read, then written once.
            FileStream fileStream = new FileStream(ofilename, FileMode.Create);
            workbook.Write(fileStream);
            fileStream.Close();
            workbook.Close();
        }
        /// <summary>
        /// Rows that were never created are skipped, so blank rows vanish from the output; the loop
        /// runs one past LastRowNum, where GetRow returns null. The file sheetname.csv in dir is
        /// overwritten if present.
        /// </summary>
        static void ReadSheetData(ref ISheet sheet, string dir)
        {
            StringBuilder content = new StringBuilder();
            IRow row;
            int rowIdx = 0;
            int colIdx = 0;
            for (rowIdx = 0; rowIdx <= sheet.LastRowNum + 1; rowIdx++)
            {
                row = sheet.GetRow(rowIdx);
                if (row != null)
                {
                    for (colIdx = 0; colIdx < row.LastCellNum; colIdx++)
                    {
                        // LastCellNum is one past the last cell, so that index closes the line; a
                        // missing cell gives an empty field.
                        if (colIdx != row.LastCellNum - 1) content.Append(row.GetCell(colIdx)?.ToString() + ",");
                        else content.Append(row.GetCell(colIdx)?.ToString() + "\n");
                    }
                }
            }
            var fs = new FileStream(Path.Combine(dir, sheet.SheetName + ".csv"), FileMode.Create, FileAccess.ReadWrite);
            StreamWriter sw = new StreamWriter(fs, Encoding.Default);
            sw.Write(content);
            sw.Close();
        }
        static void DismantleExcelToCSVs(string workbook_path, string export_sheet_name)
        {
            string folder = Path.GetDirectoryName(workbook_path);
            IWorkbook workbook = null;
            using FileStream fs = new FileStream(workbook_path, FileMode.Open, FileAccess.Read);
            // Only the .xls format is read here.
            workbook = new HSSFWorkbook(fs);

            ISheet sheet;
            if (!string.IsNullOrEmpty(export_sheet_name))
            {
                sheet = workbook.GetSheet(export_sheet_name);
                if (sheet == null)
                    Console.WriteLine("Robin: No sheet named " + export_sheet_name);
                else
                    ReadSheetData(ref sheet, folder);
            }
            else
            {
                for (int i = 0; i < workbook.NumberOfSheets; i++)
                {
                    sheet = workbook.GetSheetAt(i);
                    ReadSheetData(ref sheet, folder);
                }    
            }
            
        }
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Robin: Please enter path!");
                Trace.WriteLine("Robin: Please enter path!");
            }
            else
            {
                // Both modes need their later arguments (DismantleExcelToCSVs needs three, an
                // empty third exporting every sheet); an unknown mode does nothing.
                if (args[0] == "MergeCSVs")
                    MergeCSVs(args[1]);
                else if (args[0] == "DismantleExcelToCSVs")
                    DismantleExcelToCSVs(args[1], args[2]);
            }
        }
    }
}
