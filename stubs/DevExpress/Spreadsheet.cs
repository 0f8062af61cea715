// Stand-in for the DevExpress Spreadsheet API (DevExpress.Spreadsheet): the workbook is read with
// ExcelDataReader, and each sheet is held as a grid of cell values and their number formats.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ExcelDataReader;

namespace DevExpress.Spreadsheet
{
    public enum DocumentFormat
    {
        Xlsx,
        Xls
    }

    public class Workbook : IDisposable
    {
        /// <summary>
        /// A new Workbook has no worksheets here, unlike DevExpress, where a new Workbook already
        /// holds one empty sheet.
        /// </summary>
        public List<Worksheet> Worksheets { get; } = new List<Worksheet>();

        public void LoadDocument(string fileName, DocumentFormat format)
        {
            Worksheets.Clear();
            using (var stream = File.OpenRead(fileName))
            using (var reader = format == DocumentFormat.Xls ? ExcelReaderFactory.CreateBinaryReader(stream) : ExcelReaderFactory.CreateOpenXmlReader(stream))
            {
                do
                {
                    var rows = new List<object[]>();
                    var formats = new List<string[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        var rowFormats = new string[reader.FieldCount];
                        for (int c = 0; c < row.Length; c++)
                        {
                            row[c] = reader.GetValue(c);
                            rowFormats[c] = reader.GetNumberFormatString(c);
                        }
                        rows.Add(row);
                        formats.Add(rowFormats);
                    }
                    Worksheets.Add(new Worksheet(rows, formats));
                } while (reader.NextResult());
            }
        }

        public void Dispose()
        {
        }
    }

    public class Worksheet
    {
        private readonly List<object[]> _rows;
        private readonly List<string[]> _formats;

        internal Worksheet(List<object[]> rows, List<string[]> formats)
        {
            _rows = rows;
            _formats = formats;
            Cells = new CellCollection(this);
        }

        public CellCollection Cells { get; }

        /// <summary>
        /// The smallest block that holds every non-empty cell; it need not start at A1.
        /// </summary>
        public CellRange GetUsedRange()
        {
            int top = -1, left = int.MaxValue, bottom = -1, right = -1;
            for (int r = 0; r < _rows.Count; r++)
            {
                for (int c = 0; c < _rows[r].Length; c++)
                {
                    if (new CellValue(_rows[r][c]).IsEmpty) continue;
                    if (top < 0) top = r;
                    bottom = r;
                    left = Math.Min(left, c);
                    right = Math.Max(right, c);
                }
            }
            // An empty sheet gives a range with RowCount and ColumnCount of 0, whereas DevExpress
            // returns the single cell A1 as the used range.
            if (top < 0) return new CellRange();
            return new CellRange { TopRowIndex = top, LeftColumnIndex = left, BottomRowIndex = bottom, RightColumnIndex = right };
        }

        public class CellCollection
        {
            private readonly Worksheet _sheet;

            internal CellCollection(Worksheet sheet)
            {
                _sheet = sheet;
            }

            public Cell this[int row, int column]
            {
                get
                {
                    bool inSheet = row < _sheet._rows.Count && column < _sheet._rows[row].Length;
                    return new Cell(new CellValue(inSheet ? _sheet._rows[row][column] : null), inSheet ? _sheet._formats[row][column] : null);
                }
            }
        }
    }

    public class CellRange
    {
        public int TopRowIndex { get; internal set; }
        public int LeftColumnIndex { get; internal set; }
        public int BottomRowIndex { get; internal set; } = -1;
        public int RightColumnIndex { get; internal set; } = -1;
        public int RowCount => BottomRowIndex - TopRowIndex + 1;
        public int ColumnCount => RightColumnIndex - LeftColumnIndex + 1;
    }

    public class Cell
    {
        internal Cell(CellValue value, string numberFormat)
        {
            Value = value;
            NumberFormat = numberFormat ?? "General";
        }

        public CellValue Value { get; }

        public string NumberFormat { get; }

        /// <summary>
        /// DisplayText ignores NumberFormat: numbers print in invariant culture and dates always as
        /// dd/MM/yyyy. DevExpress formats the shown text with the cell's number format.
        /// </summary>
        public string DisplayText => Value.ToString();
    }

    public class CellValue
    {
        private readonly object _value;

        internal CellValue(object value)
        {
            _value = value is string s && s.Length == 0 ? null : value;
        }

        public bool IsEmpty => _value == null;
        public bool IsNumeric => _value is double || _value is int || _value is long || _value is decimal;
        public double NumericValue => IsNumeric ? Convert.ToDouble(_value, CultureInfo.InvariantCulture) : 0d;
        public bool IsDateTime => _value is DateTime;
        public DateTime DateTimeValue => IsDateTime ? (DateTime)_value : DateTime.MinValue;

        public override string ToString()
        {
            if (_value is DateTime date) return date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            return Convert.ToString(_value, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
