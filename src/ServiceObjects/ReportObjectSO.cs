namespace BraveNor.LIMS.ServiceObjects
{
    /// <summary>
    /// The outcome of an in-memory render: the report bytes on success, else the error message.
    /// </summary>
    public class ReportObjectSO
    {
        public bool IsSuccess { get; set; }

        public byte[] ReportData { get; set; }

        public string Message { get; set; }
    }
}
