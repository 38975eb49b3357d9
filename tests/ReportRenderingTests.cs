using System;
using System.Collections.Generic;
using System.IO;
using BraveNor.LIMS.ServiceObjects;
using Microsoft.Reporting.WinForms;
using Xunit;

namespace BraveNor.S2ReportsWCF.Tests
{
    public class ReportRenderingTests
    {
        /// <summary>
        /// Renders in memory with the valid account unless password is overridden; empty page sizes
        /// leave the size to the viewer.
        /// </summary>
        private static ReportObjectSO Generate(string reportName, List<ReportParameter> parameters, ReportFileType type,
            bool isPortrait = true, string pageWidth = "", string pageHeight = "", string password = StandIn.Password)
        {
            return new GeneralReportingViewer().GenerateReport(reportName, "/Reports/", parameters, isPortrait, "",
                StandIn.User, password, "", StandIn.ReportServerUrl, type, pageWidth, pageHeight);
        }

        /// <summary>
        /// The first value packs groups split by '#': "A:1,10,11" gives standard A, NetCVFormulaID
        /// 1 and schemes 10,11, while "B,12" has no colon and gives standard B, an empty formula
        /// and scheme 12, as the tests below check. The other three parameters are blank slots
        /// filled per group.
        /// </summary>
        private static List<ReportParameter> StandardGroups()
        {
            return new List<ReportParameter>
            {
                new ReportParameter("StandardGroupSchemeIDs", "A:1,10,11#B,12"),
                new ReportParameter("AnalysisStandard", ""),
                new ReportParameter("NetCVFormulaID", ""),
                new ReportParameter("SchemeIDs", "")
            };
        }

        [Fact]
        public void LoadReport_SavesEachFormatAndKeepsTheLastRender()
        {
            string folder = StandIn.NewFolder();
            string generalFolder = StandIn.NewFolder();
            // Each tuple holds the file name, the extension and MIME type the viewer should
            // report, and the bytes the saved file should start with.
            var formats = new[]
            {
                Tuple.Create("rep.pdf", "pdf", "application/pdf", "%PDF-"),
                Tuple.Create("rep.xls", "xls", "application/vnd.ms-excel", "\u00D0\u00CF\u0011\u00E0"),
                Tuple.Create("rep.doc", "doc", "application/msword", @"{\rtf1")
            };
            foreach (var format in formats)
            {
                // A fresh viewer for each format, so ReportFileBytes, ReportFileExtension and
                // ReportMimeType can only come from this render.
                var viewer = new GeneralReportingViewer();
                // Excel goes to the general export folder, as an empty FileDirectoryToSave asks.
                string error = viewer.LoadReport("Rep", "/Reports/", null, format.Item1,
                    format.Item2 == "pdf", format.Item2 == "xls", format.Item2 == "doc", false,
                    format.Item2 == "xls" ? "" : folder, StandIn.User, StandIn.Password, "", StandIn.ReportServerUrl, generalFolder);

                Assert.Equal("", error);
                byte[] saved = File.ReadAllBytes((format.Item2 == "xls" ? generalFolder : folder) + format.Item1);
                Assert.Equal(saved, viewer.ReportFileBytes);
                Assert.StartsWith(format.Item4, StandIn.Text(saved));
                Assert.Equal(format.Item2, viewer.ReportFileExtension);
                Assert.Equal(format.Item3, viewer.ReportMimeType);
            }
        }

        [Fact]
        public void LoadReport_SplitsByStandardIntoOneFileEach()
        {
            string folder = StandIn.NewFolder();
            string error = new GeneralReportingViewer().LoadReport("Rep", "/Reports/", StandardGroups(), "Rep.pdf",
                GeneratePDF: true, FileDirectoryToSave: folder,
                rptAcctName: StandIn.User, rptAcctPWD: StandIn.Password, rptReportURL: StandIn.ReportServerUrl);

            Assert.Equal("", error);
            // Each group is saved as its own file, with an underscore and the standard added
            // before the extension: Rep.pdf becomes Rep_A.pdf and Rep_B.pdf.
            string first = StandIn.Text(File.ReadAllBytes(folder + "Rep_A.pdf"));
            string second = StandIn.Text(File.ReadAllBytes(folder + "Rep_B.pdf"));
            Assert.Contains("(AnalysisStandard=A)", first);
            Assert.Contains("(NetCVFormulaID=1)", first);
            Assert.Contains("(SchemeIDs=10,11)", first);
            Assert.Contains("(AnalysisStandard=B)", second);
            Assert.Contains("(NetCVFormulaID=)", second);
            Assert.Contains("(SchemeIDs=12)", second);
            // The packed parameter is not expected to reach the report server.
            Assert.DoesNotContain("StandardGroupSchemeIDs", first);
        }

        [Theory]
        [InlineData(ReportFileType.PDF, "%PDF-")]
        [InlineData(ReportFileType.Excel, "\u00D0\u00CF\u0011\u00E0")]
        [InlineData(ReportFileType.Word, @"{\rtf1")]
        [InlineData(ReportFileType.HwordOpenXML, "word/document.xml")]
        [InlineData(ReportFileType.ExcelOpenXML, "xl/workbook.xml")]
        public void GenerateReport_RendersEachFileTypeInMemory(ReportFileType type, string marker)
        {
            ReportObjectSO result = Generate("Rep", new List<ReportParameter> { new ReportParameter("Lot", "7") }, type);

            Assert.True(result.IsSuccess, result.Message);
            Assert.Contains(marker, StandIn.Text(result.ReportData));
        }

        [Fact]
        public void GenerateReport_PageSizeFollowsOrientation()
        {
            // The MediaBox is in points, 72 to the inch: with no sizes a portrait page is 595.44
            // by 841.68, that is 8.27 by 11.69 inches, and landscape with 8.5 and 11 gives 792 by
            // 612, the 11 and 8.5 inches swapped.
            Assert.Contains("/MediaBox [0 0 595.44 841.68]", StandIn.Text(Generate("Rep", null, ReportFileType.PDF).ReportData));
            Assert.Contains("/MediaBox [0 0 792 612]", StandIn.Text(Generate("Rep", null, ReportFileType.PDF, false, "8.5", "11").ReportData));
        }

        [Fact]
        public void GenerateReport_WithStandardGroupsReturnsTheLastEntry()
        {
            ReportObjectSO result = Generate("Rep", StandardGroups(), ReportFileType.PDF);

            Assert.True(result.IsSuccess, result.Message);
            // With several standard groups only the last one, B, is in the returned data.
            Assert.Contains("(AnalysisStandard=B)", StandIn.Text(result.ReportData));
            Assert.Contains("(SchemeIDs=12)", StandIn.Text(result.ReportData));
        }

        [Fact]
        public void LoadReportForWeb_ReturnsTheExcelBytes()
        {
            string workingDirectory = Environment.CurrentDirectory;
            // LoadReportForWeb writes its file relative to the current directory, so the test
            // moves to a temporary folder and moves back in finally; the assembly disables test
            // parallelization, so no other test sees the change.
            Environment.CurrentDirectory = StandIn.NewFolder();
            try
            {
                byte[] bytes = new GeneralReportingViewer().LoadReportForWeb("Rep", "/Reports/", null, "web.xls",
                    StandIn.User, StandIn.Password, "", StandIn.ReportServerUrl);

                Assert.Equal(File.ReadAllBytes("web.xls"), bytes);
                Assert.StartsWith("\u00D0\u00CF\u0011\u00E0", StandIn.Text(bytes));
            }
            finally
            {
                Environment.CurrentDirectory = workingDirectory;
            }
        }

        [Fact]
        public void WrongPassword_IsReportedNotSaved()
        {
            string folder = StandIn.NewFolder();
            ReportObjectSO result = Generate("Rep", null, ReportFileType.PDF, password: "wrong");

            Assert.False(result.IsSuccess);
            Assert.Contains("401", result.Message);
            foreach (string fileName in new[] { "rep.pdf", "rep.xls", "rep.doc" })
            {
                string error = new GeneralReportingViewer().LoadReport("Rep", "/Reports/", null, fileName,
                    fileName.EndsWith(".pdf"), fileName.EndsWith(".xls"), fileName.EndsWith(".doc"), false, folder,
                    StandIn.User, "wrong", "", StandIn.ReportServerUrl);

                // LoadReport returns the failure as a string starting with SystemError and must
                // leave no file behind for any of the three formats.
                Assert.StartsWith("SystemError", error);
                Assert.Contains("401", error);
                Assert.False(File.Exists(folder + fileName));
            }
        }

        [Fact]
        public void LoadReport_RefusesAFileNameOutsideTheFolder()
        {
            string folder = StandIn.NewFolder();
            string inner = folder + "inner" + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(inner);

            // inner plus "../x.pdf" resolves to x.pdf in folder, one level up, which the viewer
            // must refuse without writing.
            string error = new GeneralReportingViewer().LoadReport("Rep", "/Reports/", null, "../x.pdf", GeneratePDF: true,
                FileDirectoryToSave: inner, rptAcctName: StandIn.User, rptAcctPWD: StandIn.Password, rptReportURL: StandIn.ReportServerUrl);

            Assert.Contains("outside of the target folder", error);
            Assert.False(File.Exists(folder + "x.pdf"));
        }
    }
}
