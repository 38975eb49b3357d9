using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraveNor.S2ReportsWCF.Tests
{
    /// <summary>The stand-in report server and tracking system, started once on a free loopback port.</summary>
    public static class StandIn
    {
        public const string User = "reporter";
        public const string Password = "secret";
        public static readonly string Prefix = Start();

        public static string ReportServerUrl
        {
            get { return Prefix + "ReportServer"; }
        }

        private static string Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = "http://127.0.0.1:" + port + "/";
            new StandInServer.Server(prefix, User, Password).Start();
            return prefix;
        }

        /// <summary>A new temp folder, ending with a separator as the viewer's folders must.</summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>The stand-in's PDFs keep their text uncompressed, so it can be read as bytes.</summary>
        public static string Text(byte[] content)
        {
            return Encoding.GetEncoding("ISO-8859-1").GetString(content);
        }

        /// <summary>Saves report name to folder as a PDF or, for a .xls file name, as Excel, as a caller would.</summary>
        public static void SaveReport(string name, string folder, string fileName)
        {
            string error = new GeneralReportingViewer().LoadReport(name, "/Reports/", null, fileName,
                GeneratePDF: fileName.EndsWith(".pdf"), GenerateExcel: fileName.EndsWith(".xls"), FileDirectoryToSave: folder,
                rptAcctName: User, rptAcctPWD: Password, rptReportURL: ReportServerUrl);
            Assert.Equal("", error);
        }
    }
}
