/*
 * Runs GeneralReportingViewer through a sample sequence, with the report server settings read from
 * App.config. Two LoadReport calls write SampleResults into the export folder, one as PDF and one
 * as Excel. A GenerateReport call for "SampleResults,Certificate" returns PDF bytes in memory.
 * Those bytes are stamped with a QR image, and the stamped bytes are then signed; the signed bytes
 * go to the tracking system. MergePDF and MergeExcel are then given fixed file names in that
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BraveNor.LIMS.ServiceObjects;
using BraveNor.S2ReportsWCF;
using Microsoft.Reporting.WinForms;

namespace Example
{
    /// <summary>
    /// A caller's part: each render call gets a new GeneralReportingViewer, as each call disposes
    /// its ReportViewer. Settings come from App.config.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var settings = ConfigurationManager.AppSettings;
            string url = settings["ReportServerUrl"], path = settings["ReportServerPath"];
            string user = settings["ReportServerUser"], password = settings["ReportServerPassword"];
            string folder = settings["ExportDirectory"];
            // This creates the folder if it is absent and leaves an existing one as it is; a
            // missing ExportDirectory key gives null, which throws here.
            Directory.CreateDirectory(folder);

            foreach (string fileName in new[] { "Results.pdf", "Results.xls" })
            {
                var parameters = new List<ReportParameter>
                {
                    new ReportParameter("StandardGroupSchemeIDs", "ISO 1:1,10,11#ISO 2,12"),
                    new ReportParameter("AnalysisStandard", ""),
                    new ReportParameter("NetCVFormulaID", ""),
                    new ReportParameter("SchemeIDs", "")
                };
                // The flags come from the extension: "Results.pdf" sets GeneratePDF true and
                // GenerateExcel false, and "Results.xls" sets the reverse.
                string error = new GeneralReportingViewer().LoadReport("SampleResults", path, parameters, fileName,
                    GeneratePDF: fileName.EndsWith(".pdf"), GenerateExcel: fileName.EndsWith(".xls"), FileDirectoryToSave: folder,
                    rptAcctName: user, rptAcctPWD: password, rptReportURL: url, IsWCFLogging: true);
                // An empty error string counts as success.
                Console.WriteLine("LoadReport {0} split by standard: {1}", fileName, error == "" ? "saved to " + folder : error);
            }

            ReportObjectSO merged = new GeneralReportingViewer().GenerateReport("SampleResults,Certificate", path, null, true, "",
                user, password, "", url, ReportFileType.PDF);
            Console.WriteLine("GenerateReport SampleResults,Certificate: {0}", merged.IsSuccess ? merged.ReportData.Length + " bytes of PDF" : merged.Message);
            // The later steps all need ReportData, so a failed render ends the run here.
            if (!merged.IsSuccess)
            {
                return;
            }

            var viewer = new GeneralReportingViewer();
            byte[] stamped;
            viewer.TryAttachQRTrackingNumber(merged.ReportData, DrawQRImage(), out stamped);
            // This is plain concatenation, so ExportDirectory must end with a separator:
            // C:\Export\ gives C:\Export\Stamped.pdf, while C:\Export gives C:\ExportStamped.pdf.
            File.WriteAllBytes(folder + "Stamped.pdf", stamped);
            Console.WriteLine("TryAttachQRTrackingNumber: {0} bytes, saved as Stamped.pdf", stamped.Length);

            byte[] signed = viewer.DigitalSign(stamped, settings["DigitalSignatureSetting"]);
            Console.WriteLine("DigitalSign: {0} bytes of CMS SignedData", signed.Length);

            // The plain URL setting is wrapped as "Url=..." to make the key=value setting string;
            // the console line echoes it with the tracking number appended.
            viewer.StoreTrackingAnswer("QR-0001", signed, "application/pkcs7-mime", "Url=" + settings["TrackingSystemUrl"]);
            Console.WriteLine("StoreTrackingAnswer: stored at {0}QR-0001", settings["TrackingSystemUrl"]);

            viewer.MergePDF(new[] { "Results_ISO1.pdf", "Results_ISO2.pdf" }, "Results_merged.pdf", folder);
            Console.WriteLine("MergePDF: Results_merged.pdf");

            // Each array pairs a file name with a label.
            viewer.MergeExcel(new List<string[]> { new[] { "Results_ISO1.xls", "ISO 1" }, new[] { "Results_ISO2.xls", "ISO 2" } },
                "Results_merged.xlsx", folder);
            Console.WriteLine("MergeExcel: Results_merged.xlsx");
        }

        /// <summary>A small black and white checker pattern standing in for a QR code.</summary>
        private static byte[] DrawQRImage()
        {
            using (var bitmap = new Bitmap(21, 21))
            using (var png = new MemoryStream())
            {
                for (int x = 0; x < 21; x++)
                {
                    for (int y = 0; y < 21; y++)
                    {
                        // Pixels are grouped into 3×3 blocks, and the blocks alternate colour:
                        // (0,0) gives 0+0, which is even, so black; (3,0) gives 1, so white; (3,3)
                        // gives 2, so black again.
                        bitmap.SetPixel(x, y, (x / 3 + y / 3) % 2 == 0 ? Color.Black : Color.White);
                    }
                }
                bitmap.Save(png, ImageFormat.Png);
                // The PNG bytes are copied out before the stream and bitmap are disposed.
                return png.ToArray();
            }
        }
    }
}
