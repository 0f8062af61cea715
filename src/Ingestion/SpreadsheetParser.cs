/*
 * Turns a CSV or Excel purchase invoice into an ExtractedInvoiceData with one line per item row.
 * ParseSpreadsheet chooses the path by extension and marks the result successful only when at
 * least one line was read. Both paths map header text to fixed keys through MapHeaderKey, then
 * read every later row by key. Each row fills missing quantity, rate or amount from the others,
 * passes through the inline batch and expiry step, and is recalculated. The grand total is the sum
 * of the recalculated line amounts. Missing or unreadable cells become null or 0 rather than
 * errors, and any exception ends up in ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DevExpress.Spreadsheet;
using NLog;
using AIPurchaseEntry.Models;
using AIPurchaseEntry.Extraction;

namespace AIPurchaseEntry.Ingestion
{
    /// <summary>
    /// Parses purchase invoices provided as Excel spreadsheets (.xlsx, .xls) or CSVs (.csv)
    /// using DevExpress Spreadsheet Engine or lightweight CSV reader.
    /// Intelligently maps headers like "Product Name", "Qty", "Rate" etc. to structured lines.
    /// </summary>
    public class SpreadsheetParser
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Does not rethrow; callers check IsSuccessful and ErrorMessage on the returned object.
        /// </summary>
        public ExtractedInvoiceData ParseSpreadsheet(string filePath)
        {
            var data = new ExtractedInvoiceData
            {
                SourceFilePath = filePath,
                ExtractionEngineUsed = "Spreadsheet Parser (DevExpress Spreadsheet / CSV)"
            };

            try
            {
                // Anything that is not .csv goes to the Excel path.
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                if (ext == ".csv")
                {
                    ParseCsv(filePath, data);
                }
                else
                {
                    ParseExcel(filePath, data);
                }

                // An error message a parser already set, such as "Worksheet is empty.", is kept;
                // only a silent empty result gets the generic text.
                data.IsSuccessful = data.Lines.Count > 0;
                if (!data.IsSuccessful && string.IsNullOrEmpty(data.ErrorMessage))
                {
                    data.ErrorMessage = "No recognizable item rows found in spreadsheet.";
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed to parse spreadsheet file: {0}", filePath);
                data.IsSuccessful = false;
                // Lines added before the exception stay in data.Lines, but the result is still
                // marked unsuccessful.
                data.ErrorMessage = "Error reading spreadsheet: " + ex.Message;
            }

            return data;
        }

        private void ParseExcel(string filePath, ExtractedInvoiceData data)
        {
            // Use DevExpress Spreadsheet Workbook
            using (Workbook wb = new Workbook())
            {
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                // Only .xls is loaded as the old binary format; every other extension is treated
                // as .xlsx.
                DocumentFormat format = ext == ".xls" ? DocumentFormat.Xls : DocumentFormat.Xlsx;
                
                wb.LoadDocument(filePath, format);
                if (wb.Worksheets.Count == 0)
                {
                    data.ErrorMessage = "Excel file has no worksheets.";
                    return;
                }

                // Only the first worksheet is read.
                Worksheet ws = wb.Worksheets[0];
                CellRange usedRange = ws.GetUsedRange();
                if (usedRange == null || usedRange.RowCount == 0 || usedRange.ColumnCount == 0)
                {
                    data.ErrorMessage = "Worksheet is empty.";
                    return;
                }

                // Cells are indexed from the sheet's first cell, and the used range may start
                // below or right of it, so its last row and column bound the loops.
                int totalRows = usedRange.BottomRowIndex + 1;
                // Example: a used range of C5:H40 gives totalRows 40 and totalCols 8, and both
                // loops start at index 0.
                int totalCols = usedRange.RightColumnIndex + 1;

                // 1. Locate header row and map columns
                int headerRowIdx = -1;
                Dictionary<string, int> colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                // Search first 25 rows for header row keywords
                for (int r = 0; r < Math.Min(totalRows, 25); r++)
                {
                    Dictionary<string, int> detected = DetectHeaderColumns(ws, r, totalCols);
                    if (detected.ContainsKey("name") && (detected.ContainsKey("qty") || detected.ContainsKey("rate") || detected.ContainsKey("amount")))
                    {
                        headerRowIdx = r;
                        colMap = detected;
                        break;
                    }
                }

                if (headerRowIdx == -1)
                {
                    // Fallback to assuming first row is header
                    headerRowIdx = 0;
                    // Row 0 is mapped with whatever it holds; if it has no name column, every data
                    // row is skipped and the result reports no recognizable rows.
                    colMap = DetectHeaderColumns(ws, 0, totalCols);
                }

                // Counts only kept rows, so skipped rows leave no gaps in RowNumber.
                int autoRowCounter = 1;

                // 2. Read data rows
                for (int r = headerRowIdx + 1; r < totalRows; r++)
                {
                    string itemName = GetStringValue(ws, r, colMap, "name");
                    // A blank name skips just that row; reading continues to the end of the used
                    // range.
                    if (string.IsNullOrWhiteSpace(itemName))
                        continue;

                    decimal qty = GetDecimalValue(ws, r, colMap, "qty");
                    decimal rate = GetDecimalValue(ws, r, colMap, "rate");
                    decimal amt = GetDecimalValue(ws, r, colMap, "amount");

                    // Worked examples: rate 25 and amount 100 with no qty give qty 4. Amount 100
                    // alone gives qty 1, then rate 100. Qty 3 and rate 10 with no amount give
                    // amount 30.
                    if (qty <= 0 && amt > 0 && rate > 0) qty = Math.Round(amt / rate, 2);
                    if (qty <= 0) qty = 1;
                    if (rate <= 0 && amt > 0 && qty > 0) rate = Math.Round(amt / qty, 2);
                    if (amt <= 0 && qty > 0 && rate > 0) amt = Math.Round(qty * rate, 2);

                    var line = new ExtractedInvoiceLine
                    {
                        RowNumber = autoRowCounter++,
                        Name = itemName,
                        Description = GetStringValue(ws, r, colMap, "desc"),
                        HsnCode = GetStringValue(ws, r, colMap, "hsn"),
                        Barcode = GetStringValue(ws, r, colMap, "barcode"),
                        BatchNo = GetStringValue(ws, r, colMap, "batch"),
                        ExpiryDate = GetDateValue(ws, r, colMap, "expiry"),
                        Qty = qty,
                        Unit = GetStringValue(ws, r, colMap, "unit") ?? "PCS",
                        Rate = rate,
                        DiscountPct = GetDecimalValue(ws, r, colMap, "discountpct"),
                        TaxPct = GetDecimalValue(ws, r, colMap, "taxpct"),
                        Amount = amt
                    };

                    // Perform inline batch/expiry check on item name
                    OfflineWinRtOcrExtractor.ExtractInlineBatchAndExpiry(line);
                    // Recomputes Amount from qty, rate, discount and tax, replacing the sheet's
                    // amount. The sheet amount therefore only serves to derive a missing qty or
                    // rate. Example: qty 2, rate 50, tax 18 gives 118.
                    line.RecalculateAmount();

                    data.Lines.Add(line);
                }

                if (data.Lines.Count > 0)
                {
                    // Any total printed in the sheet itself is not read.
                    data.Header.GrandTotal = data.Lines.Sum(l => l.Amount);
                }
            }
        }

        private void ParseCsv(string filePath, ExtractedInvoiceData data)
        {
            // The first line is always the header; there is no header search as in the Excel path.
            string[] lines = File.ReadAllLines(filePath);
            // A header and at least one data row are needed.
            if (lines.Length < 2)
            {
                data.ErrorMessage = "CSV file has insufficient lines.";
                return;
            }

            // Auto delimiter detection (comma, semicolon, tab)
            char delimiter = ',';
            // The delimiter is chosen from the header only. Tab wins; a semicolon is used only
            // when there is no comma, so "Item;Qty;Rate" splits on ';' but "Item;Qty,Rate" splits
            // on ','.
            if (lines[0].Contains('\t')) delimiter = '\t';
            else if (lines[0].Contains(';') && !lines[0].Contains(',')) delimiter = ';';

            // A delimiter inside a quoted field, such as "1,250.50", does not split it.
            string splitPattern = Regex.Escape(delimiter.ToString()) + "(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)";
            string[] headers = Regex.Split(lines[0], splitPattern);
            var colMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int c = 0; c < headers.Length; c++)
            {
                // Quotes and spaces are trimmed before matching, so "\"Qty\"" maps as Qty.
                string h = headers[c].Trim('"', ' ');
                MapHeaderKey(h, c, colMap);
            }

            int autoRowCounter = 1;
            for (int r = 1; r < lines.Length; r++)
            {
                string row = lines[r];
                if (string.IsNullOrWhiteSpace(row)) continue;

                string[] parts = Regex.Split(row, splitPattern);
                // With no name column every row is skipped, and ParseSpreadsheet reports no
                // recognizable rows.
                int nameIdx = colMap.ContainsKey("name") ? colMap["name"] : -1;
                // A row with fewer fields than the name column's index is skipped.
                if (nameIdx < 0 || parts.Length <= nameIdx) continue;

                string itemName = parts[nameIdx].Trim('"', ' ');
                if (string.IsNullOrWhiteSpace(itemName)) continue;

                decimal qty = GetCsvDecimal(parts, colMap, "qty");
                decimal rate = GetCsvDecimal(parts, colMap, "rate");
                decimal amt = GetCsvDecimal(parts, colMap, "amount");

                // Unlike the Excel path, qty is not derived from the amount here. Amount 150 with
                // no rate gives qty 1 and rate 150, as the recalculation needs a rate.
                if (qty <= 0) qty = 1;
                if (rate <= 0 && amt > 0) rate = Math.Round(amt / qty, 2);
                if (amt <= 0 && rate > 0) amt = Math.Round(qty * rate, 2);

                var line = new ExtractedInvoiceLine
                {
                    RowNumber = autoRowCounter++,
                    Name = itemName,
                    Description = GetCsvString(parts, colMap, "desc"),
                    HsnCode = GetCsvString(parts, colMap, "hsn"),
                    Barcode = GetCsvString(parts, colMap, "barcode"),
                    BatchNo = GetCsvString(parts, colMap, "batch"),
                    ExpiryDate = GetCsvDate(parts, colMap, "expiry"),
                    Qty = qty,
                    Rate = rate,
                    DiscountPct = GetCsvDecimal(parts, colMap, "discountpct"),
                    TaxPct = GetCsvDecimal(parts, colMap, "taxpct"),
                    Amount = amt,
                    Unit = GetCsvString(parts, colMap, "unit") ?? "PCS"
                };

                OfflineWinRtOcrExtractor.ExtractInlineBatchAndExpiry(line);
                // As in the Excel path, this overwrites the amount taken from the file.
                line.RecalculateAmount();
                data.Lines.Add(line);
            }

            if (data.Lines.Count > 0)
            {
                data.Header.GrandTotal = data.Lines.Sum(l => l.Amount);
            }
        }

        /// <summary>
        /// Matches on the cell's display text, so a header cell is read as it appears in the sheet.
        /// </summary>
        private Dictionary<string, int> DetectHeaderColumns(Worksheet ws, int row, int totalCols)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int c = 0; c < totalCols; c++)
            {
                string text = GetCellText(ws.Cells[row, c]);
                if (string.IsNullOrEmpty(text)) continue;

                MapHeaderKey(text, c, map);
            }
            return map;
        }

        /// <summary>
        /// The first matching branch wins, so branch order decides ambiguous headers. "Item Code"
        /// maps to name and "Tax Amount" maps to amount. "Unit Price" maps to rate because "price"
        /// is tested before "unit". A "Description" header becomes the name column, or the
        /// description column when a name column comes before it.
        /// </summary>
        private void MapHeaderKey(string header, int colIndex, Dictionary<string, int> map)
        {
            // Matching is substring-based on lower case. "Net Rate" maps to rate, because rate is
            // tested before amount. "Discount Amount" maps to amount, and "Discount %" maps to
            // discountpct. A later column matching the same key replaces an earlier one, except
            // for name, which keeps the first. Headers matching nothing are ignored.
            string h = header.ToLowerInvariant();
            if (h.Contains("item") || h.Contains("product") || h.Contains("particular") || h.Contains("description") || h == "name")
            {
                // Only a description column can take the desc slot, and only after a name column
                // has been found.
                if (!map.ContainsKey("name")) map["name"] = colIndex;
                else if (h.Contains("description")) map["desc"] = colIndex;
            }
            else if (h.Contains("qty") || h.Contains("quantity") || h.Contains("pcs"))
            {
                map["qty"] = colIndex;
            }
            else if (h.Contains("rate") || h.Contains("price") || h.Contains("cost") || h.Contains("unit price"))
            {
                map["rate"] = colIndex;
            }
            else if (h.Contains("amount") || h.Contains("total") || h.Contains("net"))
            {
                map["amount"] = colIndex;
            }
            else if (h.Contains("hsn") || h.Contains("sac"))
            {
                map["hsn"] = colIndex;
            }
            else if (h.Contains("barcode") || h.Contains("upc") || h.Contains("ean") || h.Contains("code"))
            {
                map["barcode"] = colIndex;
            }
            else if (h.Contains("batch") || h.Contains("lot"))
            {
                map["batch"] = colIndex;
            }
            else if (h.Contains("exp") || h.Contains("expiry") || h.Contains("expire"))
            {
                map["expiry"] = colIndex;
            }
            else if (h.Contains("tax") || h.Contains("gst"))
            {
                map["taxpct"] = colIndex;
            }
            else if (h.Contains("disc"))
            {
                map["discountpct"] = colIndex;
            }
            else if (h.Contains("unit") || h.Contains("uom"))
            {
                map["unit"] = colIndex;
            }
        }

        private string GetStringValue(Worksheet ws, int row, Dictionary<string, int> colMap, string key)
        {
            // Returns null when the key has no column, and GetCellText returns null for an empty
            // cell.
            if (colMap.TryGetValue(key, out var col))
            {
                return GetCellText(ws.Cells[row, col]);
            }
            return null;
        }

        private DateTime? GetDateValue(Worksheet ws, int row, Dictionary<string, int> colMap, string key)
        {
            if (colMap.TryGetValue(key, out var col))
            {
                Cell cell = ws.Cells[row, col];
                // A native date value is used as is; any other text goes to TryParseExpiryDate,
                // and null comes back if that fails.
                if (cell != null && !cell.Value.IsEmpty)
                {
                    if (cell.Value.IsDateTime)
                    {
                        return cell.Value.DateTimeValue;
                    }
                    string txt = GetCellText(cell);
                    if (!string.IsNullOrWhiteSpace(txt) && OfflineWinRtOcrExtractor.TryParseExpiryDate(txt, out var dt))
                    {
                        return dt;
                    }
                }
            }
            return null;
        }

        private string GetCsvString(string[] parts, Dictionary<string, int> colMap, string key)
        {
            // Gives null when the row has too few fields or the field is blank after trimming.
            if (colMap.TryGetValue(key, out var col) && col < parts.Length)
            {
                string val = parts[col].Trim('"', ' ');
                return string.IsNullOrWhiteSpace(val) ? null : val;
            }
            return null;
        }

        private DateTime? GetCsvDate(string[] parts, Dictionary<string, int> colMap, string key)
        {
            string str = GetCsvString(parts, colMap, key);
            if (!string.IsNullOrWhiteSpace(str) && OfflineWinRtOcrExtractor.TryParseExpiryDate(str, out var dt))
            {
                return dt;
            }
            return null;
        }

        /// <summary>
        /// Returns 0 for an unmapped column, an empty cell or unparseable text. The row logic
        /// treats 0 or less as missing.
        /// </summary>
        private decimal GetDecimalValue(Worksheet ws, int row, Dictionary<string, int> colMap, string key)
        {
            if (colMap.TryGetValue(key, out var col))
            {
                Cell cell = ws.Cells[row, col];
                if (cell.Value.IsNumeric)
                {
                    // A cell formatted as a percentage holds the fraction, so 18% is stored as
                    // 0.18 and read here as 18.
                    decimal numeric = Convert.ToDecimal(cell.Value.NumericValue);
                    return cell.NumberFormat.Contains("%") ? numeric * 100 : numeric;
                }
                else
                {
                    string txt = GetCellText(cell);
                    if (!string.IsNullOrWhiteSpace(txt))
                    {
                        // Thousands separators are stripped before the invariant-culture parse, so
                        // "1,250.50" reads as 1250.50.
                        string clean = txt.Replace(",", "").Trim();
                        if (decimal.TryParse(clean, NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
                        {
                            return val;
                        }
                    }
                }
            }
            return 0m;
        }

        private string GetCellText(Cell cell)
        {
            if (cell == null || cell.Value.IsEmpty) return null;
            // The display text is preferred so the value is read as formatted; the raw value is
            // used only when nothing is displayed.
            string display = cell.DisplayText?.Trim();
            if (!string.IsNullOrEmpty(display)) return display;
            return cell.Value.ToString()?.Trim();
        }

        private decimal GetCsvDecimal(string[] parts, Dictionary<string, int> colMap, string key)
        {
            if (colMap.TryGetValue(key, out var col) && col < parts.Length)
            {
                // Strips quotes, spaces and commas, so "\"1,250.50\"" becomes 1250.50. Otherwise
                // it returns 0 on the same terms as GetDecimalValue.
                string raw = parts[col].Trim('"', ' ').Replace(",", "");
                if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var val))
                {
                    return val;
                }
            }
            return 0m;
        }
    }
}
