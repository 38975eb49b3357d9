// Part of the stand-in report server (SQL Server Reporting Services can't be had here): writes a
// report's lines as a one-page document in the format asked for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.XWPF.UserModel;

namespace StandInServer
{
    public static class ReportRenderer
    {
        public static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "PDF", "application/pdf" },
            { "EXCEL", "application/vnd.ms-excel" },
            { "EXCELOPENXML", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
            { "WORD", "application/msword" },
            { "WORDOPENXML", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" }
        };

        /// <summary>
        /// Unlike Reporting Services, which renders the report definition's layout, this stub
        /// writes only the given lines, here the report path and its parameter pairs, on one page.
        /// </summary>
        public static byte[] Render(string format, IList<string> lines, double pageWidth, double pageHeight)
        {
            switch (format.ToUpperInvariant())
            {
                case "PDF":
                    return Pdf(lines, pageWidth, pageHeight);
                case "EXCEL":
                    return Workbook(new HSSFWorkbook(), lines);
                case "EXCELOPENXML":
                    return Workbook(new XSSFWorkbook(), lines);
                case "WORD":
                    // WORD gives RTF text here, not the binary Word 97-2003 document that
                    // Reporting Services produces.
                    return Encoding.ASCII.GetBytes(@"{\rtf1\ansi\deff0{\fonttbl{\f0 Helvetica;}}\f0 "
                        + string.Join("\\par\n", lines.Select(line => Escape(line, @"\{}"))) + "}");
                default:
                    var document = new XWPFDocument();
                    foreach (string line in lines)
                    {
                        document.CreateParagraph().CreateRun().SetText(line);
                    }
                    return Write(stream => document.Write(stream));
            }
        }

        private static byte[] Workbook(IWorkbook book, IList<string> lines)
        {
            ISheet sheet = book.CreateSheet("Report");
            for (int i = 0; i < lines.Count; i++)
            {
                sheet.CreateRow(i).CreateCell(0).SetCellValue(lines[i]);
            }
            return Write(stream => book.Write(stream, false));
        }

        private static byte[] Write(Action<Stream> write)
        {
            var stream = new MemoryStream();
            write(stream);
            return stream.ToArray();
        }

        private static string Escape(string text, string special)
        {
            return string.Concat(text.Select(c => special.IndexOf(c) >= 0 ? "\\" + c : c.ToString()));
        }

        /// <summary>A minimal one-page PDF: the lines in Helvetica, an inch from the top-left corner.</summary>
        private static byte[] Pdf(IList<string> lines, double width, double height)
        {
            var text = new StringBuilder("BT /F1 12 Tf 14 TL 72 " + Number(height - 72) + " Td\n");
            foreach (string line in lines)
            {
                text.Append("(" + Escape(line, @"\()") + ") Tj T*\n");
            }
            text.Append("ET");
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + Number(width) + " " + Number(height) + "]"
                    + " /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream"
            };

            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (int offset in offsets)
            {
                pdf.Append(offset.ToString("D10") + " 00000 n \n");
            }
            pdf.Append("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return Encoding.GetEncoding("ISO-8859-1").GetBytes(pdf.ToString());
        }

        private static string Number(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
