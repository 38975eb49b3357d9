// Stand-in for iTextSharp's Document (iTextSharp is not served here): it gathers the pages a
// PdfSmartCopy adds and, when closed, writes them to the copy's stream through PDFsharp.
using System;
using System.IO;

namespace iTextSharp.text
{
    public class Document : IDisposable
    {
        internal PdfSharp.Pdf.PdfDocument Pages { get; } = new PdfSharp.Pdf.PdfDocument();

        internal Stream Output { get; set; }

        public void Open()
        {
        }

        public void Close()
        {
            if (Output != null)
            {
                Pages.Save(Output, true);
                Output = null;
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
