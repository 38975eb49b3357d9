using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BraveNor.LIMS.ServiceObjects;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BraveNor.S2ReportsWCF.Tests
{
    public class PdfTests
    {
        private static PdfDocument Read(byte[] pdf)
        {
            return PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        }

        /// <summary>The report paths shown on each page, in page order.</summary>
        private static string[] PageReports(PdfDocument document)
        {
            var reports = new string[document.PageCount];
            for (int i = 0; i < reports.Length; i++)
            {
                // The report path is looked for in each page's first content stream only.
                string text = StandIn.Text(document.Pages[i].Contents.Elements.GetDictionary(0).Stream.UnfilteredValue);
                // For text holding "(/Reports/B", IndexOf finds the parenthesis and adding 10
                // skips the ten characters "(/Reports/", so the one-character substring is "B"; a
                // longer report name would be cut to its first letter.
                reports[i] = text.Substring(text.IndexOf("(/Reports/") + 10, 1);
            }
            return reports;
        }

        private static byte[] TwoPageReport()
        {
            // The comma-separated names make GenerateReport render report A and report B and
            // return them as one PDF.
            ReportObjectSO result = new GeneralReportingViewer().GenerateReport("A,B", "/Reports/", null, true, "",
                StandIn.User, StandIn.Password, "", StandIn.ReportServerUrl, ReportFileType.PDF);
            Assert.True(result.IsSuccess, result.Message);
            return result.ReportData;
        }

        [Fact]
        public void GenerateReport_MergesSeveralReportsInOrder()
        {
            Assert.Equal(new[] { "A", "B" }, PageReports(Read(TwoPageReport())));
        }

        [Fact]
        public void MergePDF_ReplacesALargerOutputFile()
        {
            string folder = StandIn.NewFolder();
            foreach (string name in new[] { "A", "B", "C" })
            {
                StandIn.SaveReport(name, folder, name + ".pdf");
            }

            new GeneralReportingViewer().MergePDF(new[] { "C.pdf", "A.pdf", "B.pdf" }, "merged.pdf", folder);
            // This two-file merge writes over the three-page file, so a page left over from it
            // would show as an extra entry.
            new GeneralReportingViewer().MergePDF(new[] { "B.pdf", "A.pdf" }, "merged.pdf", folder);

            Assert.Equal(new[] { "B", "A" }, PageReports(Read(File.ReadAllBytes(folder + "merged.pdf"))));
        }

        [Fact]
        public void TryAttachQRTrackingNumber_StampsTheImage()
        {
            byte[] qrImage;
            using (var bitmap = new Bitmap(8, 8))
            using (var png = new MemoryStream())
            {
                bitmap.SetPixel(1, 1, Color.Black);
                bitmap.Save(png, ImageFormat.Png);
                qrImage = png.ToArray();
            }
            var viewer = new GeneralReportingViewer();
            byte[] report = TwoPageReport();

            Assert.True(viewer.TryAttachQRTrackingNumber(report, qrImage, out byte[] firstPage));
            // With these numbers and true, every page is expected to get a 50 by 50 image at 10,
            // 20, which the last assertion finds as the matrix "50 0 0 50 10 20 cm".
            Assert.True(viewer.TryAttachQRTrackingNumber(report, qrImage, out byte[] everyPage, 50, 50, 10, 20, true));
            Assert.False(viewer.TryAttachQRTrackingNumber(report, null, out byte[] none));

            Assert.Null(none);
            PdfDocument stampedFirst = Read(firstPage), stampedEvery = Read(everyPage);
            Assert.Equal(2, stampedFirst.PageCount);
            // An /XObject resource appears only where an image was drawn, so the default call
            // stamps page one and leaves page two alone.
            Assert.NotNull(stampedFirst.Pages[0].Resources.Elements.GetDictionary("/XObject"));
            Assert.Null(stampedFirst.Pages[1].Resources.Elements.GetDictionary("/XObject"));
            Assert.All<PdfPage>(stampedEvery.Pages, page => Assert.Contains("50 0 0 50 10 20 cm", StandIn.Text(page.Contents.Elements.GetDictionary(page.Contents.Elements.Count - 1).Stream.UnfilteredValue)));
        }
    }
}
