// Stand-in for the DevExpress Spreadsheet API (DevExpress.Spreadsheet): the workbook is read with
// ExcelDataReader, and each sheet is held as a grid of cell values.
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
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        for (int c = 0; c < row.Length; c++) row[c] = reader.GetValue(c);
                        rows.Add(row);
                    }
                    Worksheets.Add(new Worksheet(rows));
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

        internal Worksheet(List<object[]> rows)
        {
            _rows = rows;
            Cells = new CellCollection(this);
        }

        public CellCollection Cells { get; }

        public CellRange GetUsedRange()
        {
            int cols = 0;
            foreach (var row in _rows) cols = Math.Max(cols, row.Length);
            return new CellRange { RowCount = _rows.Count, ColumnCount = cols };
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
                    object value = row < _sheet._rows.Count && column < _sheet._rows[row].Length ? _sheet._rows[row][column] : null;
                    return new Cell(new CellValue(value));
                }
            }
        }
    }

    public class CellRange
    {
        public int RowCount { get; internal set; }
        public int ColumnCount { get; internal set; }
    }

    public class Cell
    {
        internal Cell(CellValue value)
        {
            Value = value;
        }

        public CellValue Value { get; }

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
