/*
 * Renders server-side Reporting Services reports through the hosted ReportViewer control and
 * returns them as PDF, Excel or Word bytes, optionally saving them under a directory and opening
 * them. GenerateReport and LoadReport set the viewer's remote mode, credentials, server URL,
 * report path and parameters, call RefreshReport, then render through RenderReport or through the
 * CreatePDF, CreateExcel and CreateWord helpers, which also write the file and record the mime
 * type and extension in shared fields. When a StandardGroupSchemeIDs parameter is present, both
 * entry points loop over its '#'-separated entries and render once per entry with rewritten
 * parameters. Both dispose the viewer when they finish, so a form instance serves one such call.
 * Separate helpers merge PDF or Excel files, stamp a QR image onto a PDF and pass content to
 * signing and tracking helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using Microsoft.Reporting.WinForms;
using BraveNor.LIMS.ServiceObjects;
using BraveNor.Utilities;
using log4net;
using System.Diagnostics;

namespace BraveNor.S2ReportsWCF
{
    public partial class GeneralReportingViewer : Form
    {
        /// <summary>
        /// Holds the bytes last rendered by LoadReport; each Create call it makes overwrites this
        /// field, so when several formats are requested the last one wins.
        /// </summary>
        byte[] reportFileBytes;
        /// <summary>
        /// When true, CreatePDF, CreateExcel and CreateWord leave an existing file on disk
        /// untouched: no viewer process is killed, nothing is overwritten, and only the rendered
        /// bytes are returned.
        /// </summary>
        bool isCallingFromWeb = false;
        /// <summary>
        /// One log4net logger for the class, named after its declaring type.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public byte[] ReportFileBytes
        {
            get
            {
                return reportFileBytes;
            }
            set
            {
                reportFileBytes = value;
            }
        }

        /// <summary>
        /// Filled by CreatePDF, CreateExcel and CreateWord from the server's render output;
        /// RenderReport and GenerateReport never set it, so it stays empty if only those ran.
        /// </summary>
        string reportMimeType = string.Empty;

        public string ReportMimeType
        {
            get
            {
                return reportMimeType;
            }
            set
            {
                reportMimeType = value;
            }
        }

        /// <summary>
        /// Set together with reportMimeType, from the file name extension the server reports for
        /// the rendered output.
        /// </summary>
        string reportFileExtension = string.Empty;

        public string ReportFileExtension
        {
            get
            {
                return reportFileExtension;
            }
            set
            {
                reportFileExtension = value;
            }
        }

        /// <summary>
        /// Must be set before LoadReport or LoadReportForWeb, because the Create helpers read the
        /// field at the moment they find an existing file.
        /// </summary>
        public bool IsCallingFromWeb
        {
            get
            {
                return isCallingFromWeb;
            }
            set
            {
                isCallingFromWeb = value;
            }
        }

        public GeneralReportingViewer()
        {
            InitializeComponent();

            // Reads the log4net settings from the application configuration each time a viewer
            // form is constructed, so logging is ready before any report call.
            log4net.Config.XmlConfigurator.Configure();
        }

        /// <summary>
        /// Load handler wired up by the designer; all report work is driven by the public methods
        /// below.
        /// </summary>
        private void GeneralReportingViewer_Load(object sender, EventArgs e)
        {
        }

        /// Method to generate the PDF report.
        private byte[] CreatePDF(string _fileDirectory, string _fileName, bool showPDF, bool IsWCFLogging, out string errMsg)
        {
            string deviceInfo = null;
            Warning[] warnings = null;

            errMsg = string.Empty;

            string[] streamids;
            string mimeType;
            string encoding;
            string filenameExtension;

            // Resolved before the try, so a file name that escapes the directory throws
            // UnauthorizedAccessException to the caller instead of being turned into errMsg.
            string strFilePath = GetReportFilePath(_fileDirectory, _fileName);

            // A4 portrait page size in inches (8.27 by 11.69), passed to the server renderer as
            // device info XML.
            deviceInfo = "<DeviceInfo>"
                                        + "  <OutputFormat>PDF</OutputFormat>"
                                        + "  <PageWidth>8.27in</PageWidth>"
                                        + "  <PageHeight>11.69in</PageHeight>"
                                        + "</DeviceInfo>";

            byte[] bytes = null;

            try
            {
                // Timestamp taken before the render so the elapsed time can be logged; a render
                // that takes 1.5 seconds logs Took 1500 ms.
                DateTime dateTime1 = DateTime.Now;
                // Render runs the report on the server with the parameters the caller set and
                // returns the whole PDF in memory; if it throws, bytes stays null and the outer
                // catch reports the message.
                bytes = this.reportViewer1.ServerReport.Render(
                   "PDF", deviceInfo, out mimeType, out encoding, out filenameExtension, out streamids, out warnings);

                // Timing is logged only when IsWCFLogging is set; the message also includes the
                // device info XML and the returned mime type.
                if (IsWCFLogging)
                {
                    DateTime dateTime2 = DateTime.Now;
                    Logger.Info("reportViewer1.ServerReport.Render " + deviceInfo + "-mimeType-" + mimeType + " - Took " + dateTime2.Subtract(dateTime1).TotalMilliseconds + " ms");
                }

                // Recorded only after a successful render, so the properties describe the bytes
                // being returned.
                reportMimeType = mimeType;
                reportFileExtension = filenameExtension;
                // The object returned here is disposed when all file work on the target directory
                // ends, and that work includes the existence check.
                using (BraveNor.Utilities.ConnectNetwork.NegotiateServerConnection(_fileDirectory))
                {
                    // A new file is written directly; a failure here is logged and reported in
                    // errMsg, but the rendered bytes are still returned.
                    if (!File.Exists(strFilePath))
                    {
                        try
                        {
                            using (FileStream fs = new FileStream(strFilePath, FileMode.Create))
                            {
                                fs.Write(bytes, 0, bytes.Length);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(string.Format("Error saving file in CreatePDF. {0}", strFilePath), ex);
                            errMsg = "SystemError" + Environment.NewLine + ex.Message;
                        }
                    }
                    else
                    {
                        // An existing file is replaced only for non-web callers; web callers skip
                        // to the optional open step with the file left as it was.
                        if (!isCallingFromWeb)
                        {
                            // Reader processes whose window title contains the file name anywhere
                            // are killed so that they release the file before it is overwritten.
                            Process[] pc = System.Diagnostics.Process.GetProcessesByName("AcroRd32");
                            bool isPCKilled = false;

                            foreach (System.Diagnostics.Process p in pc)
                            {
                                if (p.MainWindowTitle.Contains(_fileName))
                                {
                                    p.Kill();
                                    isPCKilled = true;
                                }
                            }
                            // If no matching process was killed, the file is probed first: opening
                            // it read-write with FileShare.Read throws IOException when another
                            // handle blocks that access, and the catch below turns this into an
                            // error message and an early return.
                            if (!isPCKilled)
                            {
                                try
                                {
                                    using (FileStream stream = new FileStream(strFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                                    {
                                        if (!stream.CanWrite)
                                        {
                                            errMsg = "PDF file/report is currently opened by other user, cannot proceed to overwrite existing file/report";
                                            return bytes;
                                        }
                                        // The probe handle is closed before the second open,
                                        // because it shares only reading and would otherwise block
                                        // the FileMode.Create stream below.
                                        stream.Close();

                                        // FileMode.Create truncates the existing file, so no bytes
                                        // of a longer previous report remain after the new
                                        // content.
                                        using (FileStream fs = new FileStream(strFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                                        {
                                            fs.Write(bytes, 0, bytes.Length);
                                        }
                                    }
                                }
                                catch (IOException errorMsg)
                                {
                                    // The IOException text is appended to the fixed message; the
                                    // bytes are still returned, so the caller gets the report even
                                    // though the file was not replaced.
                                    errMsg = "PDF file/report is currently opened by other user, cannot proceed to overwrite existing file/report: " + errorMsg.Message;
                                    return bytes;
                                }
                            }
                            else
                            {
                                // After a holding process has been killed, the file is overwritten
                                // without probing.
                                using (FileStream fs = new FileStream(strFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                                {
                                    fs.Write(bytes, 0, bytes.Length);
                                }
                            }
                        }

                        // The file is opened with its associated program only on this
                        // existing-file branch, and a newly created file is not opened here;
                        // LoadReport always passes false.
                        if (showPDF)
                        {
                            System.Diagnostics.Process.Start(strFilePath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, including one from Render or from the directory scope, comes
                // back as text prefixed with SystemError; bytes holds whatever was assigned before
                // the failure.
                errMsg = "SystemError" + Environment.NewLine + ex.Message;
            }

            return bytes;
        }

        /// Method to generate the Excel report.
        private byte[] CreateExcel(string _fileDirectory, string _fileName, bool showExcel, out string errMsg)
        {
            string deviceInfo = null;
            Warning[] warnings = null;
            errMsg = string.Empty;

            string[] streamids;
            string mimeType;
            string encoding;
            string filenameExtension;

            // Same flow as CreatePDF, minus the timing log: resolve and check the path first,
            // render, then write a new file or replace an existing one.
            string strFilePath = GetReportFilePath(_fileDirectory, _fileName);

            // The device info asks for the legacy XLS output at the A4 size, and the render format
            // name sent to the server is EXCEL.
            deviceInfo = "<DeviceInfo>"
                                        + "  <OutputFormat>XLS</OutputFormat>"
                                        + "  <PageWidth>8.27in</PageWidth>"
                                        + "  <PageHeight>11.69in</PageHeight>"
                                        + "</DeviceInfo>";

            byte[] bytes = null;

            try
            {
                bytes = this.reportViewer1.ServerReport.Render(
                    "EXCEL", deviceInfo, out mimeType, out encoding, out filenameExtension, out streamids, out warnings);

                reportMimeType = mimeType;
                reportFileExtension = filenameExtension;

                using (BraveNor.Utilities.ConnectNetwork.NegotiateServerConnection(_fileDirectory))
                {
                    if (!File.Exists(strFilePath))
                    {
                        try
                        {
                            using (FileStream fs = new FileStream(strFilePath, FileMode.Create))
                            {
                                fs.Write(bytes, 0, bytes.Length);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(string.Format("Error saving file in CreateExcel. {0}", strFilePath), ex);
                            errMsg = "SystemError" + Environment.NewLine + ex.Message;
                        }
                    }
                    else
                    {
                        if (!isCallingFromWeb)
                        {
                            // Excel processes with the file name in their window title are killed
                            // before the overwrite.
                            Process[] pc = System.Diagnostics.Process.GetProcessesByName("EXCEL");
                            bool isPCKilled = false;

                            foreach (System.Diagnostics.Process p in pc)
                            {
                                if (p.MainWindowTitle.Contains(_fileName))
                                {
                                    p.Kill();
                                    isPCKilled = true;
                                }
                            }
                            if (!isPCKilled)
                            {
                                try
                                {
                                    using (FileStream stream = new FileStream(strFilePath, FileMode.Open,FileAccess.ReadWrite, FileShare.Read))
                                    {
                                        if (!stream.CanWrite)
                                        {
                                            errMsg = "Excel file is currently opened by other user, cannot proceed to overwrite existing file";
                                            return bytes;
                                        }
                                        stream.Close();

                                        using (FileStream fs = new FileStream(strFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                                        {
                                            fs.Write(bytes, 0, bytes.Length);
                                        }
                                    }
                                }
                                catch(IOException ex)
                                {
                                    errMsg = "Excel file is currently opened by other user, cannot proceed to overwrite existing file: " +ex.Message;
                                    return bytes;
                                }
                            }
                            else
                            {
                                // This write uses the two-argument FileStream constructor, which
                                // lets other processes only read while it runs.
                                using (FileStream fs = new FileStream(strFilePath, FileMode.Create))
                                {
                                    fs.Write(bytes, 0, bytes.Length);
                                }
                            }
                        }

                        if (showExcel)
                        {
                            System.Diagnostics.Process.Start(strFilePath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errMsg = "SystemError" + Environment.NewLine + ex.Message;
            }

            return bytes;
        }

        /// Method to generate the Word report.
        private byte[] CreateWord(string _fileDirectory, string _fileName, bool showWord, out string errMsg)
        {
            string deviceInfo = null;
            Warning[] warnings = null;
            errMsg = string.Empty;

            string[] streamids;
            string mimeType;
            string encoding;
            string filenameExtension;

            string strFilePath = GetReportFilePath(_fileDirectory, _fileName);

            // US Letter size (8.5 by 11 inches) with all four margins set to zero, in the legacy
            // DOC output that the server names WORD.
            deviceInfo = "<DeviceInfo>"
                                        + "  <OutputFormat>DOC</OutputFormat>"
                                        + "  <PageWidth>8.5in</PageWidth>"
                                        + "  <PageHeight>11in</PageHeight>"
                                        + "  <MarginTop>0.0in</MarginTop>"
                                        + "  <MarginLeft>0.0in</MarginLeft>"
                                        + "  <MarginRight>0.0in</MarginRight>"
                                        + "  <MarginBottom>0.0in</MarginBottom>"
                                        + "</DeviceInfo>";

            byte[] bytes = null;

            try
            {
                bytes = this.reportViewer1.ServerReport.Render(
                    "WORD", deviceInfo, out mimeType, out encoding, out filenameExtension, out streamids, out warnings);

                reportMimeType = mimeType;
                reportFileExtension = filenameExtension;

                using (BraveNor.Utilities.ConnectNetwork.NegotiateServerConnection(_fileDirectory))
                {
                    if (!File.Exists(strFilePath))
                    {
                        try
                        {
                            using (FileStream fs = new FileStream(strFilePath, FileMode.Create))
                            {
                                fs.Write(bytes, 0, bytes.Length);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(string.Format("Error save file in CreateWord. {0}", strFilePath), ex);
                            errMsg = "SystemError" + Environment.NewLine + ex.Message;
                        }
                    }
                    else
                    {
                        if (!isCallingFromWeb)
                        {
                            // Word processes (WINWORD) with the file name in their window title
                            // are killed so the file can be replaced.
                            Process[] pc = System.Diagnostics.Process.GetProcessesByName("WINWORD");
                            bool isPCKilled = false;

                            foreach (System.Diagnostics.Process p in pc)
                            {
                                if (p.MainWindowTitle.Contains(_fileName))
                                {
                                    p.Kill();
                                    isPCKilled = true;
                                }
                            }
                            if (!isPCKilled)
                            {
                                try
                                {
                                    using (FileStream stream = new FileStream(strFilePath, FileMode.Open,FileAccess.ReadWrite, FileShare.Read))
                                    {
                                        if (!stream.CanWrite)
                                        {
                                            errMsg = "Word file is currently opened by other user, cannot proceed to overwrite existing file";
                                            return bytes;
                                        }
                                        stream.Close();

                                        using (FileStream fs = new FileStream(strFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite))
                                        {
                                            fs.Write(bytes, 0, bytes.Length);
                                        }
                                    }
                                }
                                catch (IOException ex)
                                {
                                    errMsg = "Word file is currently opened by other user, cannot proceed to overwrite existing file: " + ex.Message;
                                    return bytes;
                                }
                            }
                            else
                            {
                                using (FileStream fs = new FileStream(strFilePath, FileMode.Create))
                                {
                                    fs.Write(bytes, 0, bytes.Length);
                                }
                            }
                        }

                        if (showWord)
                        {
                            System.Diagnostics.Process.Start(strFilePath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errMsg = "SystemError" + Environment.NewLine + ex.Message;
            }

            return bytes;
        }

        /// <summary>
        /// Renders the report already set up on the viewer in the requested format and returns only
        /// the bytes, without writing files or touching the mime type and extension fields.
        /// </summary>
        private byte[] RenderReport(ReportFileType reportFileType, bool isPortrait, string pageWidth, string pageHeight)
        {
            string deviceInfo = string.Empty;
            string formatType = "PDF";
            // Defaults are A4 in inches: portrait is 8.27 by 11.69, and landscape swaps them to
            // 11.69 by 8.27.
            string width = isPortrait ? "8.27" : "11.69";
            string height = isPortrait ? "11.69" : "8.27";

            // In landscape the caller's width and height are swapped, so sizes are given in
            // portrait terms: isPortrait false with pageWidth 8.5 and pageHeight 14 yields width
            // 14 and height 8.5. An empty value keeps the default for that side.
            if (!string.IsNullOrEmpty(isPortrait ? pageWidth : pageHeight))
            {
                width = isPortrait ? pageWidth : pageHeight;
            }

            if (!string.IsNullOrEmpty(isPortrait ? pageHeight : pageWidth))
            {
                height = isPortrait ? pageHeight : pageWidth;
            }

            // A file type that matches no case leaves deviceInfo empty and renders as PDF.
            switch (reportFileType)
            {
                case ReportFileType.PDF:
                    deviceInfo = "<DeviceInfo>" +
                            "   <OutputFormat>PDF</OutputFormat>" +
                            "   <PageWidth>" + width + "in</PageWidth>" +
                            "   <PageHeight>" + height + "in</PageHeight>" +
                            "</DeviceInfo>";
                    formatType = "PDF";
                    break;
                case ReportFileType.Excel:
                    deviceInfo = "<DeviceInfo>" +
                            "   <OutputFormat>XLS</OutputFormat>" +
                            "   <PageWidth>" + width + "in</PageWidth>" +
                            "   <PageHeight>" + height + "in</PageHeight>" +
                            "</DeviceInfo>";
                    formatType = "EXCEL";
                    break;
                case ReportFileType.Word:
                    deviceInfo = "<DeviceInfo>" +
                            "  <OutputFormat>DOC</OutputFormat>" +
                            "  <PageWidth>" + width + "in</PageWidth>" +
                            "  <PageHeight>" + height + "in</PageHeight>" +
                            "</DeviceInfo>";
                    formatType = "WORD";
                    break;
                // HwordOpenXML maps to the DOCX renderer, which the server names WORDOPENXML.
                case ReportFileType.HwordOpenXML:
                    deviceInfo = "<DeviceInfo>" +
                            "  <OutputFormat>DOCX</OutputFormat>" +
                            "  <PageWidth>" + width + "in</PageWidth>" +
                            "  <PageHeight>" + height + "in</PageHeight>" +
                            "</DeviceInfo>";
                    formatType = "WORDOPENXML";
                    break;
                case ReportFileType.ExcelOpenXML:
                    deviceInfo = "<DeviceInfo>" +
                            "   <OutputFormat>xlsx</OutputFormat>" +
                            "   <PageWidth>" + width + "in</PageWidth>" +
                            "   <PageHeight>" + height + "in</PageHeight>" +
                            "</DeviceInfo>";
                    formatType = "EXCELOPENXML";
                    break;
            };

            // This Render overload returns only the bytes and drops the mime type, extension and
            // warnings.
            return this.reportViewer1.ServerReport.Render(formatType, deviceInfo);
        }

        public ReportObjectSO GenerateReport(string reportName, string rptserverPath, List<ReportParameter> objparams = null,
            bool isPortrait = true, string FileName = "",
            string rptAcctName = "", string rptAcctPWD = "", string rptAcctDomain = "",
            string rptReportURL = "", ReportFileType reportFileType = ReportFileType.PDF, string pageWidth = "", string pageHeight = "")
        {
            // Starts as a failure, so any path that renders nothing, such as a PDF request with an
            // empty reportName, returns IsSuccess false with no data.
            ReportObjectSO obj = new ReportObjectSO() { IsSuccess = false };
            try
            {
                // Prepare Report
                this.reportViewer1.ProcessingMode = Microsoft.Reporting.WinForms.ProcessingMode.Remote;
                this.reportViewer1.ShowParameterPrompts = false;
                this.reportViewer1.ShowRefreshButton = true;
                this.reportViewer1.SetDisplayMode(Microsoft.Reporting.WinForms.DisplayMode.PrintLayout);
                this.reportViewer1.Enabled = true;
                this.reportViewer1.ShowProgress = true;
                this.reportViewer1.ShowStopButton = true;

                // Credentials are built from the account name, password and domain and applied
                // before the server URL is set; a malformed rptReportURL makes the Uri constructor
                // throw into the catch below.
                IReportServerCredentials irsc = new CustomReportCredentials(rptAcctName, rptAcctPWD, rptAcctDomain);

                this.reportViewer1.ServerReport.ReportServerCredentials.NetworkCredentials = irsc.NetworkCredentials;
                this.reportViewer1.ServerReport.ReportServerUrl = new Uri(rptReportURL);

                // There are three routes: PDF without a StandardGroupSchemeIDs parameter may merge
                // several comma-separated reports, other formats without that parameter render one
                // report, and any request that has it renders once per scheme entry.
                if (reportFileType == ReportFileType.PDF && objparams?.FirstOrDefault(x => x.Name == "StandardGroupSchemeIDs") == null)
                {
                    if (objparams?.FirstOrDefault(x => x.Name == "StandardGroupSchemeIDs") == null && !string.IsNullOrEmpty(reportName))
                    {
                        // Split always yields at least one element, so a name with no comma takes
                        // the single-report branch; "A,B" renders A and then B with the same
                        // parameters and merges them.
                        var reportNames = reportName.Split(',').ToList();
                        if (reportNames.Count() == 1)
                        {
                            // The report path is the server folder concatenated with the name, so
                            // rptserverPath must carry its own trailing separator: /Reports/ plus
                            // Summary gives /Reports/Summary.
                            this.reportViewer1.ServerReport.ReportPath = rptserverPath + reportName;
                            if (objparams?.Count > 0)
                            {
                                this.reportViewer1.ServerReport.SetParameters(objparams);
                            }
                            // RefreshReport comes after the path and parameters are set so that
                            // the render below uses them.
                            this.reportViewer1.RefreshReport();
                            obj.ReportData = RenderReport(reportFileType, isPortrait, pageWidth, pageHeight);
                            obj.IsSuccess = true;
                        }
                        else if (reportNames.Count() > 1)
                        {
                            var reportDatas = new List<byte[]>();

                            foreach(var name in reportNames)
                            {
                                this.reportViewer1.ServerReport.ReportPath = rptserverPath + name;
                                if (objparams?.Count > 0)
                                {
                                    this.reportViewer1.ServerReport.SetParameters(objparams);
                                }
                                this.reportViewer1.RefreshReport();

                                var reportData = RenderReport(reportFileType, isPortrait, pageWidth, pageHeight);

                                reportDatas.Add(reportData);
                            }

                            // Each rendered PDF is appended in list order into one document
                            // through PdfSmartCopy, which writes into the memory stream.
                            using (var ms = new MemoryStream())
                            {
                                using (var doc = new iTextSharp.text.Document())
                                {
                                    using (var copy = new iTextSharp.text.pdf.PdfSmartCopy(doc, ms))
                                    {
                                        doc.Open();
                                        foreach (var p in reportDatas)
                                        {
                                            using (var reader = new iTextSharp.text.pdf.PdfReader(p))
                                            {
                                                copy.AddDocument(reader);
                                            }
                                        }
                                        doc.Close();
                                    }
                                }
                                // Read only after doc and copy are disposed, since the merged PDF
                                // is complete only once the document is closed;
                                // MemoryStream.ToArray still works on a closed stream.
                                obj.ReportData = ms.ToArray();
                                obj.IsSuccess = true;
                            }
                        }
                    }
                }
                else if (objparams?.FirstOrDefault(x => x.Name == "StandardGroupSchemeIDs") == null)
                {
                    // Here reportName is used whole, so a comma in it is not split into several
                    // reports.
                    this.reportViewer1.ServerReport.ReportPath = rptserverPath + reportName;
                    if (objparams?.Count > 0)
                    {
                        this.reportViewer1.ServerReport.SetParameters(objparams);
                    }
                    this.reportViewer1.RefreshReport();
                    obj.ReportData = RenderReport(reportFileType, isPortrait, pageWidth, pageHeight);
                    obj.IsSuccess = true;
                }
                else
                {
                    // Values[0] of StandardGroupSchemeIDs holds '#'-separated entries. That
                    // parameter is then removed from the caller's list, and the AnalysisStandard,
                    // SchemeIDs and NetCVFormulaID values in the same list are overwritten for
                    // each entry, so the caller's list is changed after the call.
                    string[] schemeIds = objparams.FirstOrDefault(x => x.Name == "StandardGroupSchemeIDs")?.Values[0].Split('#');
                    objparams.Remove(objparams.FirstOrDefault(x => x.Name == "StandardGroupSchemeIDs"));
                    var analysisStandard = objparams.FirstOrDefault(x => x.Name == "AnalysisStandard");
                    var schemeIDs = objparams.FirstOrDefault(x => x.Name == "SchemeIDs");
                    var netCVFormulaID = objparams.FirstOrDefault(x => x.Name == "NetCVFormulaID");

                    // The report is rendered once per entry and each pass overwrites
                    // obj.ReportData, so the result holds the last entry's output. Word formats
                    // are never rendered on this path, so IsSuccess stays false for them.
                    foreach (string schemeId in schemeIds)
                    {
                        // Each entry is standard:formula followed by comma-separated scheme ids:
                        // "STD A:12,5,6" sets AnalysisStandard to STD A, NetCVFormulaID to 12 and
                        // SchemeIDs to 5,6. Split always returns at least one element, so data[0]
                        // is always present.
                        string[] data = schemeId.Split(',')[0].Split(':');
                        var strAnalysisStandard = string.Empty;
                        var strNetCVFormulaID = string.Empty;
                        if (data.Any())
                        {
                            strAnalysisStandard = data[0];
                        }

                        // With no colon in the first part, NetCVFormulaID is set to an empty
                        // string.
                        if (data.Count() > 1)
                        {
                            strNetCVFormulaID = data[1];
                        }

                        if (analysisStandard != null)
                        {
                            objparams[objparams.IndexOf(analysisStandard)].Values.Clear();
                            objparams[objparams.IndexOf(analysisStandard)].Values.Add(strAnalysisStandard);
                        }

                        if (schemeIDs != null)
                        {
                            objparams[objparams.IndexOf(schemeIDs)].Values.Clear();
                            // Removes the first part together with its comma; an entry with no
                            // comma has nothing removed, so SchemeIDs receives the whole entry.
                            objparams[objparams.IndexOf(schemeIDs)].Values.Add(schemeId.Replace(schemeId.Split(',')[0] + ",", ""));
                        }

                        if (netCVFormulaID != null)
                        {
                            objparams[objparams.IndexOf(netCVFormulaID)].Values.Clear();
                            objparams[objparams.IndexOf(netCVFormulaID)].Values.Add(strNetCVFormulaID);
                        }

                        this.reportViewer1.ServerReport.ReportPath = rptserverPath + reportName;
                        if (objparams.Count > 0)
                        {
                            this.reportViewer1.ServerReport.SetParameters(objparams.ToArray());
                        }
                        this.reportViewer1.RefreshReport();

                        if (reportFileType == ReportFileType.PDF || reportFileType == ReportFileType.Excel || reportFileType == ReportFileType.ExcelOpenXML)
                        {
                            obj.ReportData = RenderReport(reportFileType, isPortrait, pageWidth, pageHeight);
                            obj.IsSuccess = true;
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                // Failures are returned in Message instead of thrown; the inner exception's
                // message, when there is one, is appended on a new line.
                obj.Message = "Error in LoadReport " + reportName + ". " + Environment.NewLine + ex.Message;
                if (ex.InnerException != null)
                {
                    obj.Message = string.Format("{0}{1}{2}", obj.Message, Environment.NewLine, ex.InnerException.Message);
                }
            }
            finally
            {
                // The viewer is disposed on every exit, so this form instance cannot render again
                // afterwards.
                this.reportViewer1?.Dispose();
            }
            return obj;
        }


        /// Method to generate the report.
        public string LoadReport(string ReportName, string rptserver_path, List<ReportParameter> objparams = null, string FileName = "",
            bool GeneratePDF = false, bool GenerateExcel = false, bool GenerateWord = false, bool Drilldown = false, string FileDirectoryToSave = "",
            string rptAcctName = "", string rptAcctPWD = "", string rptAcctDomain = "",
            string rptReportURL = "", string rptGeneralExportDirectory = "", bool IsWCFLogging = false)
        {
            // Returns an empty string on success and the error text otherwise; the rendered bytes
            // are left in reportFileBytes.
            string strErrorMessage = string.Empty;
            try
            {
                // Prepare Report
                this.reportViewer1.ProcessingMode = Microsoft.Reporting.WinForms.ProcessingMode.Remote;
                this.reportViewer1.ShowParameterPrompts = false;
                this.reportViewer1.ShowRefreshButton = true;
                this.reportViewer1.SetDisplayMode(Microsoft.Reporting.WinForms.DisplayMode.PrintLayout);
                this.reportViewer1.Enabled = true;
                this.reportViewer1.ShowProgress = true;
                this.reportViewer1.ShowStopButton = true;

                IReportServerCredentials irsc = new CustomReportCredentials(rptAcctName, rptAcctPWD, rptAcctDomain);

                this.reportViewer1.ServerReport.ReportServerCredentials.NetworkCredentials = irsc.NetworkCredentials;
                this.reportViewer1.ServerReport.ReportServerUrl = new Uri(rptReportURL);

                // Same split as GenerateReport but without the multi-report PDF merge: without
                // StandardGroupSchemeIDs, one report is rendered in each requested format.
                if (objparams?.Where(x => x.Name == "StandardGroupSchemeIDs").FirstOrDefault() == null)
                {
                    this.reportViewer1.ServerReport.ReportPath = rptserver_path + ReportName;
                    if (objparams != null && objparams.Count > 0)
                    {
                        this.reportViewer1.ServerReport.SetParameters(objparams.ToArray());
                    }

                    this.reportViewer1.RefreshReport();

                    // Each flag renders and saves on its own, using FileDirectoryToSave when it is
                    // non-empty and rptGeneralExportDirectory otherwise. When several flags are
                    // set, reportFileBytes and strErrorMessage keep only the last result, with
                    // Word after Excel after PDF.
                    if (GeneratePDF)
                    {
                        if (FileDirectoryToSave.Length > 0)
                        {
                            this.reportFileBytes = CreatePDF(FileDirectoryToSave, FileName, false, IsWCFLogging, out strErrorMessage);
                        }
                        else
                        {
                            this.reportFileBytes = CreatePDF(rptGeneralExportDirectory, FileName, false, IsWCFLogging, out strErrorMessage);
                        }
                    }

                    if (GenerateExcel)
                    {
                        if (FileDirectoryToSave.Length > 0)
                        {
                            this.reportFileBytes = CreateExcel(FileDirectoryToSave, FileName, false, out strErrorMessage);
                        }
                        else
                        {
                            this.reportFileBytes = CreateExcel(rptGeneralExportDirectory, FileName, false, out strErrorMessage);
                        }
                    }

                    if (GenerateWord)
                    {
                        if (FileDirectoryToSave.Length > 0)
                        {
                            this.reportFileBytes = CreateWord(FileDirectoryToSave, FileName, false, out strErrorMessage);
                        }
                        else
                        {
                            this.reportFileBytes = CreateWord(rptGeneralExportDirectory, FileName, false, out strErrorMessage);
                        }
                    }
                }
                else
                {
                    // Extensions are stripped so that a per-entry suffix and the right extension
                    // can be added; Results.pdf becomes Results.
                    FileName = FileName.Replace(".pdf", "");
                    FileName = FileName.Replace(".xls", "");
                    // Parsed as in GenerateReport: the caller's list loses StandardGroupSchemeIDs
                    // and has its three values overwritten for each entry.
                    string[] strSchemeIdArray = objparams.Where(x => x.Name == "StandardGroupSchemeIDs").FirstOrDefault().Values[0].Split('#');
                    objparams.Remove(objparams.Where(x => x.Name == "StandardGroupSchemeIDs").FirstOrDefault());

                    var analysisStandard = objparams.Where(x => x.Name == "AnalysisStandard").FirstOrDefault();
                    var schemeIDs = objparams.Where(x => x.Name == "SchemeIDs").FirstOrDefault();
                    var netCVFormulaID = objparams.Where(x => x.Name == "NetCVFormulaID").FirstOrDefault();

                    foreach (string schemeId in strSchemeIdArray)
                    {
                        string[] data = schemeId.Split(',')[0].Split(':');
                        var strAnalysisStandard = string.Empty;
                        var strNetCVFormulaID = string.Empty;
                        if (data.Count() > 0)
                        {
                            strAnalysisStandard = data[0];
                        }

                        if (data.Count() > 1)
                        {
                            strNetCVFormulaID = data[1];
                        }

                        if (analysisStandard != null)
                        {
                            objparams[objparams.IndexOf(analysisStandard)].Values.Clear();
                            objparams[objparams.IndexOf(analysisStandard)].Values.Add(strAnalysisStandard);
                        }

                        if (schemeIDs != null)
                        {
                            objparams[objparams.IndexOf(schemeIDs)].Values.Clear();
                            objparams[objparams.IndexOf(schemeIDs)].Values.Add(schemeId.Replace(schemeId.Split(',')[0] + ",", ""));
                        }

                        if (netCVFormulaID != null)
                        {
                            objparams[objparams.IndexOf(netCVFormulaID)].Values.Clear();
                            objparams[objparams.IndexOf(netCVFormulaID)].Values.Add(strNetCVFormulaID);
                        }

                        this.reportViewer1.ServerReport.ReportPath = rptserver_path + ReportName;
                        if (objparams != null && objparams.Count > 0)
                        {
                            this.reportViewer1.ServerReport.SetParameters(objparams.ToArray());
                        }

                        this.reportViewer1.RefreshReport();

                        // The file name suffix is the analysis standard with its spaces removed,
                        // so Results and STD A give Results_STDA.pdf. With an empty standard,
                        // fileName stays empty and the file is named only by its extension.
                        string strSchemeId = strAnalysisStandard.Replace(" ", "");
                        string fileName = string.Empty;

                        if (strSchemeId.Length > 0)
                        {
                            fileName = FileName + "_" + strSchemeId;
                        }

                        // For each entry PDF takes precedence over Excel and Word is not produced;
                        // files go only to FileDirectoryToSave, with no fallback to
                        // rptGeneralExportDirectory.
                        if (GeneratePDF)
                        {
                            this.reportFileBytes = CreatePDF(FileDirectoryToSave, fileName + ".pdf", false, IsWCFLogging, out strErrorMessage);
                        }
                        else if (GenerateExcel)
                        {
                            this.reportFileBytes = CreateExcel(FileDirectoryToSave, fileName + ".xls", false, out strErrorMessage);
                        }
                    };
                }
            }
            catch (Exception ex)
            {
                // Errors from setup, parsing or path checks end up here as text and replace any
                // message set earlier; failures that the Create helpers catch themselves come back
                // through their out parameter instead.
                strErrorMessage = string.Format("Error in LoadReport {0}. {1}", ReportName, Environment.NewLine + ex.Message);
            }
            finally
            {
                if (this.reportViewer1 != null)
                {
                    // Disposed on every exit, as in GenerateReport, so the form cannot be used for
                    // another report.
                    this.reportViewer1.Dispose();
                }
            }

            return strErrorMessage;
        }

        public byte[] LoadReportForWeb(string ReportName, string rptserver_path, List<ReportParameter> objparams = null, string FileName = "",            
            string rptAcctName = "", string rptAcctPWD = "", string rptAcctDomain = "",
           string rptReportURL = "")
        {
            // Renders one report as Excel and returns the bytes; any exception is rethrown to the
            // caller instead of being returned as text.
            string strErrorMessage = string.Empty;
            byte[] bytesReport = null;
            try
            {
                // Prepare Report
                this.reportViewer1.ProcessingMode = Microsoft.Reporting.WinForms.ProcessingMode.Remote;
                this.reportViewer1.ShowParameterPrompts = false;
                this.reportViewer1.ShowRefreshButton = true;
                this.reportViewer1.SetDisplayMode(Microsoft.Reporting.WinForms.DisplayMode.PrintLayout);
                this.reportViewer1.Enabled = true;
                this.reportViewer1.ShowProgress = true;
                this.reportViewer1.ShowStopButton = true;

                IReportServerCredentials irsc = new CustomReportCredentials(rptAcctName, rptAcctPWD, rptAcctDomain);
                this.reportViewer1.ServerReport.ReportServerCredentials.NetworkCredentials = irsc.NetworkCredentials;
                this.reportViewer1.ServerReport.ReportServerUrl = new Uri(rptReportURL);
                this.reportViewer1.ServerReport.ReportPath = rptserver_path + ReportName;

                if (objparams != null && objparams.Count > 0)
                {
                    this.reportViewer1.ServerReport.SetParameters(objparams.ToArray());
                }

                this.reportViewer1.RefreshReport();

                // An empty directory makes GetReportFilePath resolve FileName against the current
                // working directory, so CreateExcel writes the file there when it does not exist;
                // an existing file is replaced only if IsCallingFromWeb is false.
                bytesReport = CreateExcel(string.Empty, FileName,  false, out strErrorMessage);

            }
            catch (Exception ex)
            {  
                throw ex;
            }
          
            return bytesReport;
        }

        /// <summary>
        /// Joins directory and fileName by plain concatenation and rejects any result whose full
        /// path lies outside directory, so directory must end with a separator: C:\out\ plus a.pdf
        /// passes, while C:\out plus a.pdf gives C:\outa.pdf and throws, as does C:\out\ plus
        /// ..\a.pdf.
        /// </summary>
        private static string GetReportFilePath(string directory, string fileName)
        {
            string filePath = directory + fileName;
            // An empty directory is checked against the current working directory; the separator
            // added below keeps a sibling such as C:\output from passing as if it were inside
            // C:\out.
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            // The comparison ignores case, matching how Windows compares paths.
            if (!Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("The file path is outside of the target folder: " + fileName);
            }
            return filePath;
        }

        // Method to merge PDF together.
        public void MergePDF(string[] pdffileArray, string OutputPathFileName, string OutputPath)
        {
            // The output name, and later each input name, must resolve inside OutputPath; an input
            // that fails the check throws after the output file has already been created.
            string outputFile = GetReportFilePath(OutputPath, OutputPathFileName);
            if (File.Exists(outputFile))
            {
                // Before an existing output is replaced, reader processes with the output name in
                // their window title are killed; if none is killed and the file cannot be opened
                // read-write, the method returns without merging and without reporting it.
                Process[] pc = System.Diagnostics.Process.GetProcessesByName("AcroRd32");
                bool isPCKilled = false;

                foreach (System.Diagnostics.Process p in pc)
                {
                    if (p.MainWindowTitle.Contains(OutputPathFileName))
                    {
                        p.Kill();
                        isPCKilled = true;
                    }
                }
                if (!isPCKilled)
                {
                    try
                    {
                        using (FileStream stream = new FileStream(outputFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                        {
                            if (!stream.CanWrite)
                            {
                                return;
                            }
                        }
                    }
                    catch(Exception ex)
                    {
                        return;
                    }
                }
            }

            // The output is truncated, so an existing larger file keeps no trailing bytes beyond
            // the new content. Closing doc also closes the FileStream.
            iTextSharp.text.pdf.PdfConcatenate doc = new iTextSharp.text.pdf.PdfConcatenate(new FileStream(outputFile, FileMode.Create, FileAccess.Write));
            // Inputs are appended in array order, with all pages of each file.
            foreach (string reportpdf in pdffileArray)
            {
                using (iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(GetReportFilePath(OutputPath, reportpdf)))
                {
                    doc.AddPages(reader);
                }
            }
            doc.Close();
            
        }

        // Method to merge Excel together.
        public void MergeExcel(List<string[]> excelfileArray, string OutputPathFileName, string OutputPath)
        {
            // Each entry of excelfileArray gives a file name in element 0, resolved inside
            // OutputPath, and a sheet name in element 1; Excel is started through COM and kept
            // hidden.
            string outputFile = GetReportFilePath(OutputPath, OutputPathFileName);
            List<string> excelFiles = excelfileArray.Select(x => GetReportFilePath(OutputPath, x[0])).ToList();
            Microsoft.Office.Interop.Excel.Application app = new Microsoft.Office.Interop.Excel.Application();
            app.Visible = false;
            try
            {
                // This first workbook becomes Workbooks[1], the destination that receives every
                // copied sheet and is saved as the output.
                app.Workbooks.Add("");
                Object missing = System.Reflection.Missing.Value;

                // Files are opened in reverse order, so Workbooks[2] is the last entry and
                // Workbooks[k] is entry Count+1-k, which is the index used for the sheet name
                // below.
                for (int i = excelfileArray.Count - 1; i >= 0; i--)
                {
                    app.Workbooks.Add(excelFiles[i]);
                }
                // Each sheet is copied in front of the destination's first sheet: with entries A,
                // B and C the copies go C, then B before it, then A, giving A, B, C ahead of the
                // destination's own sheets.
                for (int i = 2; i <= app.Workbooks.Count; i++)
                {
                    for (int j = 1; j <= app.Workbooks[i].Worksheets.Count; j++)
                    {
                        Microsoft.Office.Interop.Excel.Worksheet sheet = app.Workbooks[i].Worksheets[j];
                        // Every sheet of a file is renamed to that entry's sheet name before it is
                        // copied.
                        sheet.Name = excelfileArray[excelfileArray.Count + 1 - i][1];
                        sheet.Copy(app.Workbooks[1].Worksheets[1]);
                    }
                }

                // Saved at outputFile in the Open XML workbook (xlsx) format.
                app.Workbooks[1].SaveAs(outputFile,
                    Microsoft.Office.Interop.Excel.XlFileFormat.xlOpenXMLWorkbook, missing, missing,
                    false, false, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlNoChange,
                    Microsoft.Office.Interop.Excel.XlSaveConflictResolution.xlUserResolution, missing, missing, missing, true);
            }
            finally
            {
                // Every workbook is closed without saving and Excel is quit, so no hidden Excel
                // instance is left behind, even when a step above fails. Closing removes the
                // workbook from the collection, so they are closed from the last one down.
                for (int i = app.Workbooks.Count; i >= 1; i--)
                {
                    app.Workbooks[i].Close(false, System.Type.Missing, System.Type.Missing);
                }
                app.Quit();
            }
        }

        public bool TryAttachQRTrackingNumber(byte[] pdfFileContent, byte[] qrImage, out byte[] outputFile,
            float qrWidth = 90f, float qrHeight = 90f, float qrX = 470, float qrY = 700, bool everyPage = false)
        {
            // Returns false with outputFile null when no QR image is given; pdfFileContent is read
            // only when there is an image.
            outputFile = null;
            if (qrImage != null)
            {
                var image = iTextSharp.text.Image.GetInstance(qrImage);
                image.ScaleAbsoluteWidth(qrWidth);
                image.ScaleAbsoluteHeight(qrHeight);
                // iTextSharp positions are in points from the bottom-left corner; on an A4 page
                // (595 by 842 points) the defaults place a 90 point square from x 470 to 560 and y
                // 700 to 790, near the top right.
                image.SetAbsolutePosition(qrX, qrY);
                using (var inFile = new MemoryStream(pdfFileContent))
                using (var outFile = new MemoryStream())
                {
                    using (var reader = new iTextSharp.text.pdf.PdfReader(inFile))
                    using (var stamper = new iTextSharp.text.pdf.PdfStamper(reader, outFile))
                    {
                        // Only page 1 is stamped unless everyPage is true, in which case every
                        // page from 1 to NumberOfPages gets the same image.
                        var endpage = 1;
                        if (everyPage) endpage = reader.NumberOfPages;
                        for (var i = 1; i <= endpage; i++)
                            stamper.GetOverContent(i).AddImage(image);
                    }

                    // Read after the stamper is disposed, because the stamper writes the finished
                    // PDF only when it closes.
                    outputFile = outFile.ToArray();
                    return true;
                }
            }
            return false;
        }

        public byte[] DigitalSign(byte[] fileContent, string digitalSignatureSetting)
        {
            // Signing is handed to the helper in full, with the setting string passed through
            // unchanged.
            return BraveNor.LIMS.DigitalSignature.DigitalCertificationHelper.Sign(fileContent, digitalSignatureSetting);

        }

        public byte[] StoreTrackingAnswer(string trackingNumber, byte[] fileContent,
            string mimeType, string storeTrackingAnswerRequestSetting)
        {
            // The tracking answer is stored through the helper, and the same content array is then
            // returned unchanged.
            BraveNor.LIMS.DigitalSignature.QRTrackingSystemHelper.StoreTrackingAnswer(trackingNumber, fileContent, mimeType, storeTrackingAnswerRequestSetting);
            return fileContent;
        }
    }
}
