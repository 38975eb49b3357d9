// Stand-in for the ReportViewer control's ServerReport and its helper types (the package is not
// served here). Render asks the report server by URL access, as the real control's export does.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    /// <summary>
    /// This stub's interface has only NetworkCredentials; the real one also has ImpersonationUser
    /// and GetFormsCredentials.
    /// </summary>
    public interface IReportServerCredentials
    {
        ICredentials NetworkCredentials { get; }
    }

    public class ReportServerCredentials
    {
        public ICredentials NetworkCredentials { get; set; }
    }

    public class ReportParameter
    {
        public ReportParameter(string name, string value)
        {
            Name = name;
            Values.Add(value);
        }

        public string Name { get; set; }

        public StringCollection Values { get; } = new StringCollection();
    }

    public class Warning
    {
    }

    public class ServerReport
    {
        private static readonly Dictionary<string, string> Extensions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "PDF", "pdf" }, { "EXCEL", "xls" }, { "EXCELOPENXML", "xlsx" }, { "WORD", "doc" }, { "WORDOPENXML", "docx" }
        };

        private readonly Dictionary<string, string[]> parameters = new Dictionary<string, string[]>();

        public Uri ReportServerUrl { get; set; }

        public string ReportPath { get; set; }

        public ReportServerCredentials ReportServerCredentials { get; } = new ReportServerCredentials();

        public void SetParameters(IEnumerable<ReportParameter> parameters)
        {
            foreach (ReportParameter parameter in parameters)
            {
                this.parameters[parameter.Name] = parameter.Values.Cast<string>().ToArray();
            }
        }

        public byte[] Render(string format, string deviceInfo)
        {
            return Render(format, deviceInfo, out _, out _, out _, out _, out _);
        }

        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding,
            out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            var query = new List<string> { Uri.EscapeDataString(ReportPath), "rs:Command=Render", "rs:Format=" + Uri.EscapeDataString(format) };
            if (!string.IsNullOrEmpty(deviceInfo))
            {
                query.AddRange(XElement.Parse(deviceInfo).Elements().Select(e => "rc:" + e.Name.LocalName + "=" + Uri.EscapeDataString(e.Value)));
            }
            query.AddRange(parameters.SelectMany(p => p.Value.Select(v => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(v ?? ""))));

            using (var client = new WebClient { Credentials = ReportServerCredentials.NetworkCredentials })
            {
                byte[] bytes = client.DownloadData(ReportServerUrl.AbsoluteUri + "?" + string.Join("&", query));
                mimeType = client.ResponseHeaders[HttpResponseHeader.ContentType];
                // Here encoding is always null and streams and warnings are always empty, whatever
                // the server sends back, whereas the real control reports the warnings the server
                // returns.
                encoding = null;
                Extensions.TryGetValue(format, out fileNameExtension);
                streams = new string[0];
                warnings = new Warning[0];
                return bytes;
            }
        }
    }
}
