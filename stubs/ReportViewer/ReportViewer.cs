// Stand-in for the ReportViewer WinForms control (its package is not served here): a plain
// Control with only the members the project uses. It shows nothing; ServerReport does the
// rendering through the report server.
using System.Windows.Forms;

namespace Microsoft.Reporting.WinForms
{
    public enum ProcessingMode
    {
        Local,
        Remote
    }

    public enum DisplayMode
    {
        Normal,
        PrintLayout
    }

    public class ReportViewer : Control
    {
        public ProcessingMode ProcessingMode { get; set; }

        public bool ShowParameterPrompts { get; set; }

        public bool ShowRefreshButton { get; set; }

        public bool ShowProgress { get; set; }

        public bool ShowStopButton { get; set; }

        public DisplayMode DisplayMode { get; private set; }

        public ServerReport ServerReport { get; } = new ServerReport();

        public void SetDisplayMode(DisplayMode mode)
        {
            DisplayMode = mode;
        }

        /// <summary>Nothing is displayed, so there is nothing to refresh.</summary>
        public void RefreshReport()
        {
        }
    }
}
