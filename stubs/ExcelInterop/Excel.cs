// Stand-in for Excel, a host program that can't be had here: only the members that the watcher's
// export dialog calls. The cells it is given are written to a real .xlsx file through ClosedXML.
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// SaveAs writes an .xlsx to the given name and ignores the format, passwords and every other
    /// argument, which Excel's SaveAs honours.
    /// </summary>
    public enum XlSaveAsAccessMode { xlNoChange = 1, xlShared = 2, xlExclusive = 3 }

    public class Application
    {
        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook => Workbooks.Last;
        public object ActiveSheet => ActiveWorkbook?.Sheet;
        public bool DisplayAlerts { get; set; } = true;
        public bool Visible { get; set; }

        public Application() => Workbooks = new Workbooks();
        public void Quit() { }
    }

    public class Workbooks
    {
        public Workbook Last { get; private set; }
        public Workbook Add(object template) => Last = new Workbook();
    }

    public class Workbook
    {
        private readonly XLWorkbook book = new XLWorkbook();
        private string path;
        public Worksheet Sheet { get; }

        public Workbook() => Sheet = new Worksheet(book.AddWorksheet("Sheet1"));

        public void SaveAs(object fileName, object format, object password, object writeResPassword, object readOnlyRecommended, object createBackup,
            XlSaveAsAccessMode accessMode, object conflictResolution, object addToMru, object textCodepage, object textVisualLayout, object local)
        {
            path = (string)fileName;
            book.SaveAs(path);
        }

        public void Save()
        {
            if (path != null) book.Save();
        }

        public void Close(object saveChanges, object fileName, object routeWorkbook) => book.Dispose();
        public void Activate() { }
    }

    public class Worksheet
    {
        private readonly IXLWorksheet sheet;
        public Worksheet(IXLWorksheet sheet) => this.sheet = sheet;

        public Range Columns => new Range(sheet, 1, 1, true);
        public Range Cells => new Range(sheet, 1, 1, false);
        public Range this[string address] => new Range(sheet, sheet.Cell(address).Address.RowNumber, sheet.Cell(address).Address.ColumnNumber, false);
    }

    /// <summary>A cell, or with bColumn the whole column of that cell.</summary>
    public class Range
    {
        private readonly IXLWorksheet sheet;
        private readonly int row, column;
        private readonly bool bColumn;

        public Range(IXLWorksheet sheet, int row, int column, bool bColumn)
        {
            this.sheet = sheet;
            this.row = row;
            this.column = column;
            this.bColumn = bColumn;
        }

        public Range EntireColumn => new Range(sheet, row, column, true);
        public Offsets Offset => new Offsets(this);
        public object this[int nRow, int nColumn]
        {
            get => sheet.Cell(nRow, nColumn).Value.ToString();
            // Every value is stored as text here, where Excel keeps a number as a number.
            set => sheet.Cell(nRow, nColumn).Value = value?.ToString() ?? "";
        }

        public object Value
        {
            get => sheet.Cell(row, column).Value.ToString();
            set => sheet.Cell(row, column).Value = value?.ToString() ?? "";
        }

        public double ColumnWidth
        {
            get => sheet.Column(column).Width;
            set { if (bColumn) sheet.Columns().Width = value; }
        }

        public object NumberFormat
        {
            get => sheet.Column(column).Style.NumberFormat.Format;
            set => sheet.Column(column).Style.NumberFormat.Format = (string)value;
        }

        /// <summary>
        /// AutoFit here fits every column of the sheet; Excel's AutoFit fits only the range's
        /// columns.
        /// </summary>
        public void AutoFit() => sheet.Columns().AdjustToContents();

        public class Offsets
        {
            private readonly Range range;
            public Offsets(Range range) => this.range = range;
            public Range this[int nRows, int nColumns] => new Range(range.sheet, range.row + nRows, range.column + nColumns, range.bColumn);
        }
    }
}
