// Stand-in for iTextSharp's PDF reading, copying and stamping classes (iTextSharp is not served
// here): the members the project calls, with the PDF work handed on to PDFsharp.
using System;
using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Document = iTextSharp.text.Document;
using Image = iTextSharp.text.Image;

namespace iTextSharp.text.pdf
{
    public class PdfReader : IDisposable
    {
        private readonly byte[] content;
        private PdfDocument imported;

        public PdfReader(byte[] content)
        {
            this.content = content;
        }

        public PdfReader(string path) : this(File.ReadAllBytes(path))
        {
        }

        public PdfReader(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                content = copy.ToArray();
            }
        }

        public int NumberOfPages
        {
            get { return Imported.PageCount; }
        }

        /// <summary>The document opened for copying its pages into another one.</summary>
        internal PdfDocument Imported
        {
            get { return imported ?? (imported = Open(PdfDocumentOpenMode.Import)); }
        }

        internal PdfDocument Open(PdfDocumentOpenMode mode)
        {
            return PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(content), mode);
        }

        internal void CopyPagesTo(PdfDocument target)
        {
            foreach (PdfPage page in Imported.Pages)
            {
                target.AddPage(page);
            }
        }

        public void Dispose()
        {
            imported?.Dispose();
            imported = null;
        }
    }

    public class PdfSmartCopy : IDisposable
    {
        private readonly Document document;

        public PdfSmartCopy(Document document, Stream os)
        {
            this.document = document;
            document.Output = os;
        }

        public void AddDocument(PdfReader reader)
        {
            // iTextSharp's PdfSmartCopy also shares identical objects between the copied pages to
            // keep the output small; this stub only appends the reader's pages to document.Pages.
            reader.CopyPagesTo(document.Pages);
        }

        public void Dispose()
        {
        }
    }

    public class PdfConcatenate
    {
        private readonly PdfDocument target = new PdfDocument();
        private readonly Stream os;

        public PdfConcatenate(Stream os)
        {
            this.os = os;
        }

        public void AddPages(PdfReader reader)
        {
            reader.CopyPagesTo(target);
        }

        public void Close()
        {
            target.Save(os, true);
        }
    }

    public class PdfStamper : IDisposable
    {
        private readonly PdfDocument document;
        private readonly Stream os;

        public PdfStamper(PdfReader reader, Stream os)
        {
            document = reader.Open(PdfDocumentOpenMode.Modify);
            this.os = os;
        }

        public PdfContentByte GetOverContent(int pageNumber)
        {
            return new PdfContentByte(document.Pages[pageNumber - 1]);
        }

        public void Dispose()
        {
            document.Save(os, false);
            document.Dispose();
        }
    }

    public class PdfContentByte
    {
        private readonly PdfPage page;

        internal PdfContentByte(PdfPage page)
        {
            this.page = page;
        }

        /// <summary>Draws the image over the page; PDFsharp measures from the top edge.</summary>
        public void AddImage(Image image)
        {
            using (var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
            using (var picture = XImage.FromStream(new MemoryStream(image.Content)))
            {
                // Width and Height stay 0 here until ScaleAbsoluteWidth and ScaleAbsoluteHeight
                // are called, so an unscaled image is drawn at zero size, whereas an iTextSharp
                // Image starts at the picture's own size.
                graphics.DrawImage(picture, image.X, page.Height.Point - image.Y - image.Height, image.Width, image.Height);
            }
        }
    }
}
