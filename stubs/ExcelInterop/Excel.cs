// Stand-in for Excel driven through Microsoft.Office.Interop.Excel (neither Excel nor the interop
// package can be had here): only the members the project calls, with the workbooks held and
// written by NPOI.
using System.Collections.Generic;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlFileFormat
    {
        xlOpenXMLWorkbook = 51
    }

    public enum XlSaveAsAccessMode
    {
        xlNoChange = 1
    }

    public enum XlSaveConflictResolution
    {
        xlUserResolution = 1
    }

    public class Application
    {
        public bool Visible { get; set; }

        public Workbooks Workbooks { get; } = new Workbooks();

        public void Quit()
        {
            Workbooks.Items.Clear();
        }
    }

    public class Workbooks
    {
        internal List<Workbook> Items { get; } = new List<Workbook>();

        public int Count
        {
            get { return Items.Count; }
        }

        public Workbook this[int index]
        {
            get { return Items[index - 1]; }
        }

        /// <summary>
        /// "" gives a blank workbook with one sheet; a path gives a new workbook made from that
        /// file, which stays as it is on disk.
        /// </summary>
        public Workbook Add(object template)
        {
            IWorkbook book;
            string path = template as string;
            if (string.IsNullOrEmpty(path))
            {
                book = new XSSFWorkbook();
                book.CreateSheet("Sheet1");
            }
            else
            {
                using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                {
                    book = WorkbookFactory.Create(stream);
                }
            }
            var workbook = new Workbook(this, book);
            Items.Add(workbook);
            return workbook;
        }
    }

    public class Workbook
    {
        private readonly Workbooks owner;

        internal Workbook(Workbooks owner, IWorkbook book)
        {
            this.owner = owner;
            Book = book;
            Worksheets = new Sheets(this);
        }

        internal IWorkbook Book { get; }

        public Sheets Worksheets { get; }

        /// <summary>
        /// This stub's SaveAs only writes the NPOI workbook to Filename and ignores every other
        /// argument, so a book made from an .xls keeps that format even when FileFormat asks for
        /// xlOpenXMLWorkbook, whereas Excel converts to the format given.
        /// </summary>
        public void SaveAs(object Filename, object FileFormat, object Password, object WriteResPassword,
            object ReadOnlyRecommended, object CreateBackup, XlSaveAsAccessMode AccessMode, object ConflictResolution,
            object AddToMru, object TextCodepage, object TextVisualLayout, object Local)
        {
            using (var stream = new FileStream((string)Filename, FileMode.Create, FileAccess.Write))
            {
                Book.Write(stream);
            }
        }

        /// <summary>
        /// SaveChanges is ignored, so nothing is saved here, while Excel saves first when
        /// SaveChanges is true.
        /// </summary>
        public void Close(object SaveChanges, object Filename, object RouteWorkbook)
        {
            owner.Items.Remove(this);
        }
    }

    public class Sheets
    {
        private readonly Workbook workbook;

        internal Sheets(Workbook workbook)
        {
            this.workbook = workbook;
        }

        public int Count
        {
            get { return workbook.Book.NumberOfSheets; }
        }

        public Worksheet this[int index]
        {
            get { return new Worksheet(workbook, workbook.Book.GetSheetAt(index - 1)); }
        }
    }

    public class Worksheet
    {
        private readonly Workbook workbook;
        private readonly ISheet sheet;

        internal Worksheet(Workbook workbook, ISheet sheet)
        {
            this.workbook = workbook;
            this.sheet = sheet;
        }

        public string Name
        {
            get { return sheet.SheetName; }
            set { workbook.Book.SetSheetName(workbook.Book.GetSheetIndex(sheet), value); }
        }

        /// <summary>Copies this sheet's cell values into the workbook of before, placed before it.</summary>
        public void Copy(Worksheet before)
        {
            // Only numeric, boolean and string values are copied, with formulas reduced to their
            // cached results and no formatting; Excel copies the whole sheet.
            IWorkbook target = before.workbook.Book;
            int position = target.GetSheetIndex(before.sheet);
            ISheet copy = target.CreateSheet(sheet.SheetName);
            target.SetSheetOrder(copy.SheetName, position);
            foreach (IRow row in sheet)
            {
                IRow copiedRow = copy.CreateRow(row.RowNum);
                foreach (ICell cell in row)
                {
                    CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                    if (type == CellType.Numeric)
                    {
                        copiedRow.CreateCell(cell.ColumnIndex).SetCellValue(cell.NumericCellValue);
                    }
                    else if (type == CellType.Boolean)
                    {
                        copiedRow.CreateCell(cell.ColumnIndex).SetCellValue(cell.BooleanCellValue);
                    }
                    else if (type == CellType.String)
                    {
                        copiedRow.CreateCell(cell.ColumnIndex).SetCellValue(cell.StringCellValue);
                    }
                }
            }
        }
    }
}
