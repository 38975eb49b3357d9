namespace BraveNor.LIMS.ServiceObjects
{
    /// <summary>
    /// The formats GenerateReport can ask the report server for.
    /// </summary>
    public enum ReportFileType
    {
        PDF,
        Excel,
        Word,
        HwordOpenXML,
        ExcelOpenXML
    }
}
