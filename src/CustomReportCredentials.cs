using System.Net;
using Microsoft.Reporting.WinForms;

namespace BraveNor.S2ReportsWCF
{
    /// <summary>
    /// The report server account, handed to the viewer as network credentials.
    /// </summary>
    public class CustomReportCredentials : IReportServerCredentials
    {
        private readonly NetworkCredential networkCredentials;

        public CustomReportCredentials(string userName, string password, string domain)
        {
            networkCredentials = new NetworkCredential(userName, password, domain);
        }

        public ICredentials NetworkCredentials
        {
            get
            {
                return networkCredentials;
            }
        }
    }
}
