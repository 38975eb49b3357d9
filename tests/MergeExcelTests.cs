/*
 * Checks that MergeExcel copies several saved .xls reports into one .xlsx workbook. Each source
 * becomes one sheet, named by the second string of its pair and holding that report's content.
 */
using System.Collections.Generic;
using System.IO;
using NPOI.XSSF.UserModel;
using Xunit;

namespace BraveNor.S2ReportsWCF.Tests
{
    public class MergeExcelTests
    {
        [Fact]
        public void MergeExcel_NamesEachSheetFromItsOwnFile()
        {
            string folder = StandIn.NewFolder();
            StandIn.SaveReport("A", folder, "a.xls");
            StandIn.SaveReport("B", folder, "b.xls");

            // Each array pairs a file in folder with the name its sheet is to get; merged.xlsx is
            // written to the same folder.
            new GeneralReportingViewer().MergeExcel(new List<string[]> { new[] { "a.xls", "First" }, new[] { "b.xls", "Second" } },
                "merged.xlsx", folder);

            using (var stream = File.OpenRead(folder + "merged.xlsx"))
            {
                var workbook = new XSSFWorkbook(stream);
                Assert.Equal(3, workbook.NumberOfSheets);
                Assert.Equal("First", workbook.GetSheetAt(0).SheetName);
                Assert.Equal("/Reports/A", workbook.GetSheetAt(0).GetRow(0).GetCell(0).StringCellValue);
                Assert.Equal("Second", workbook.GetSheetAt(1).SheetName);
                Assert.Equal("/Reports/B", workbook.GetSheetAt(1).GetRow(0).GetCell(0).StringCellValue);
                // A third sheet, Sheet1, is expected after the two copied ones.
                Assert.Equal("Sheet1", workbook.GetSheetAt(2).SheetName);
            }
        }
    }
}
