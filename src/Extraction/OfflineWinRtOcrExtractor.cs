/*
 * Turns invoice files into structured invoice data without a network service. Each file is read as
 * text, from the PDF text layer or from Windows OCR of images and of image-only PDF pages. The
 * pages are joined in order and split into trimmed lines. An optional vendor template, given or
 * found by keyword, then steers a rule-based parse: header fields come from keyword searches, item
 * rows come from the lines between the table start and the totals, and totals come from the lines
 * after the table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AIPurchaseEntry.Models;
using AIPurchaseEntry.Templates;
using NLog;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace AIPurchaseEntry.Extraction
{
    /// <summary>
    /// Reads invoices without the cloud: Windows OCR for images and for PDF pages without a text
    /// layer, the PDF text layer otherwise, then a rule-based parse guided by a vendor template.
    /// </summary>
    public class OfflineWinRtOcrExtractor
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const string EngineName = "Offline Windows OCR";

        /// <summary>
        /// Used by TryParseExpiryDate and, when no date format is set, by ParseInvoiceDate.
        /// TryParseExact tries them in order, and the first format that fits the whole string wins.
        /// </summary>
        private static readonly string[] DayMonthYearFormats =
        {
            "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy", "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yy", "dd-MM-yy", "dd.MM.yy",
            "yyyy-MM-dd", "yyyy/MM/dd", "dd-MMM-yyyy", "d-MMM-yyyy", "dd MMM yyyy", "d MMM yyyy", "dd-MMM-yy", "dd/MMM/yyyy"
        };

        /// <summary>
        /// Tried only for expiry dates, after DayMonthYearFormats has failed, so a full date is
        /// never read as month and year.
        /// </summary>
        private static readonly string[] MonthYearFormats =
        {
            "MM/yy", "M/yy", "MM/yyyy", "M/yyyy", "MM-yy", "MM-yyyy", "M-yyyy", "MM.yy", "MM.yyyy",
            "MMM-yy", "MMM yy", "MMM/yy", "MMMyy", "MMM-yyyy", "MMM yyyy", "MMM/yyyy", "MMMM yyyy"
        };

        /// <summary>
        /// Shared by ExpiryMarker as its captured date. Its last two alternatives also accept
        /// month-year forms such as "08/27" and "Aug27".
        /// </summary>
        private const string DatePattern = @"\d{4}-\d{1,2}-\d{1,2}|\d{1,2}[/.\-]\d{1,2}[/.\-]\d{2,4}|\d{1,2}[\s\-/][A-Za-z]{3}[\s\-/]\d{2,4}|\d{1,2}[/.\-]\d{2,4}|[A-Za-z]{3}[\s\-/]?\d{2,4}";

        private static readonly Regex ExpiryMarker = new Regex(@"\b(?:exp(?:iry)?|expires?)\.?(?:\s*(?:date|dt))?\.?\s*[:\-]?\s*(" + DatePattern + @")\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// The captured value starts with a letter or digit and runs through letters, digits, '-'
        /// and '/', so it stops at a space or a comma.
        /// </summary>
        private static readonly Regex BatchMarker = new Regex(@"\b(?:batch(?:\s*no)?|b\.\s*no|bno|lot(?:\s*no)?)\b[.:#\-\s]+([A-Z0-9][A-Z0-9\-/]*)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Finds date-shaped substrings within a header value; ParseInvoiceDate then tries each
        /// candidate in order until one parses.
        /// </summary>
        private static readonly Regex InvoiceDatePattern = new Regex(@"\d{4}[./\-]\d{1,2}[./\-]\d{1,2}|\d{1,2}[./\-]\d{1,2}[./\-]\d{2,4}|\d{1,2}[\s\-/][A-Za-z]{3,9}[\s\-/,]+\d{2,4}", RegexOptions.IgnoreCase);
        /// <summary>
        /// Reads the shape of a GSTIN: two digits, five letters, four digits, a letter, a letter or
        /// digit, a 'Z', and a letter or digit. Matching ignores case, and callers upper-case the
        /// result.
        /// </summary>
        private static readonly Regex GstinPattern = new Regex(@"\b\d{2}[A-Z]{5}\d{4}[A-Z][A-Z0-9]Z[A-Z0-9]\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Anchored at line start, so it marks the first totals line after the table start as the
        /// end of the item rows.
        /// </summary>
        private static readonly Regex TotalsLine = new Regex(@"^\s*(?:sub\s*-?\s*total|total|grand\s*total|net\s*(?:amount|total)|amount\s*due|balance\s*due)\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// A whole token that is a number: an optional sign and currency mark, a leading digit,
        /// then digits and ',', '.' or '_', and an optional '%'. So "Rs.450", "1,234.50" and "18%"
        /// count, but "500mg" does not.
        /// </summary>
        private static readonly Regex NumberToken = new Regex(@"^[-+]?(?:₹|rs\.?|\$|€)?\d[\d,._]*%?$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Labels of the stacked and multi-row layouts; a template's column headers are tried first.
        /// </summary>
        private static readonly (string Field, Regex Label)[] FieldLabels =
        {
            ("name", new Regex(@"^(?:item|product|description|particulars|name)\b", RegexOptions.IgnoreCase)),
            ("qty", new Regex(@"^(?:qty|quantity)\b", RegexOptions.IgnoreCase)),
            ("rate", new Regex(@"^(?:rate|price|unit\s*price)\b", RegexOptions.IgnoreCase)),
            ("amount", new Regex(@"^(?:amount|total|net)\b", RegexOptions.IgnoreCase)),
            ("tax", new Regex(@"^(?:tax|gst|vat)\b", RegexOptions.IgnoreCase)),
            ("discount", new Regex(@"^disc(?:ount)?\b", RegexOptions.IgnoreCase)),
            ("unit", new Regex(@"^(?:unit|uom)\b", RegexOptions.IgnoreCase)),
            ("batch", new Regex(@"^(?:batch|lot)\b", RegexOptions.IgnoreCase)),
            ("code", new Regex(@"^(?:code|sku|barcode)\b", RegexOptions.IgnoreCase))
        };

        /// <summary>
        /// Expiry dates as invoices print them. A month-year form such as 08/27 or AUG-27 gives the
        /// last day of that month.
        /// </summary>
        public static bool TryParseExpiryDate(string text, out DateTime date)
        {
            // The out value must be set on every path, so it starts as the default and stays that
            // way when parsing fails.
            date = default(DateTime);
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Month names are title-cased so that "AUG" and "aug" parse like "Aug".
            string s = TitleCaseWords(Regex.Replace(text.Trim(), @"\s+", " "));
            // For example, "01/08/27" fits "dd/MM/yy" and gives 1 Aug 2027 as it stands, with no
            // end-of-month rule applied.
            if (DateTime.TryParseExact(s, DayMonthYearFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return true;
            if (DateTime.TryParseExact(s, MonthYearFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime month))
            {
                // For example, "AUG-27" becomes "Aug-27", which fits "MMM-yy" as August 2027 and
                // gives 31 Aug 2027.
                date = new DateTime(month.Year, month.Month, DateTime.DaysInMonth(month.Year, month.Month));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Moves inline markers such as "Batch: AX12" or "Exp: 08/27" from the item name into
        /// BatchNo and ExpiryDate, where those are still empty.
        /// </summary>
        public static void ExtractInlineBatchAndExpiry(ExtractedInvoiceLine line)
        {
            // The name is the only source of both markers, so an empty name leaves the line
            // untouched.
            if (line == null || string.IsNullOrWhiteSpace(line.Name)) return;
            string name = line.Name;

            // Expiry goes first, so that the batch value cannot swallow a date.
            var expiry = ExpiryMarker.Match(name);
            // The marker text is removed only when its date parses; an existing ExpiryDate is
            // kept, but the marker still leaves the name.
            if (expiry.Success && TryParseExpiryDate(expiry.Groups[1].Value, out DateTime expiryDate))
            {
                if (!line.ExpiryDate.HasValue) line.ExpiryDate = expiryDate;
                name = name.Remove(expiry.Index, expiry.Length);
            }

            // Searched in the name after any expiry marker was removed. The batch text is always
            // removed when matched, even when BatchNo already has a value.
            var batch = BatchMarker.Match(name);
            if (batch.Success)
            {
                if (string.IsNullOrWhiteSpace(line.BatchNo)) line.BatchNo = batch.Groups[1].Value;
                name = name.Remove(batch.Index, batch.Length);
            }

            // For example, "Paracetamol (Batch: AX12, Exp: 08/27)" becomes "Paracetamol (, )"
            // after both removals, and then just "Paracetamol" after this cleanup.
            if (name != line.Name)
            {
                // Drops brackets and separators left empty by the removal.
                name = Regex.Replace(name, @"[\(\[][\s,;|]*[\)\]]", " ");
                line.Name = Regex.Replace(name, @"\s{2,}", " ").Trim(' ', ',', ';', '|', '-', '/');
            }
        }

        /// <summary>
        /// Recognizes the image with Windows OCR and returns its lines joined by newlines. Throws
        /// when OCR is unavailable or the bytes are not an image.
        /// </summary>
        public async Task<string> RecognizeImageBytesAsync(byte[] imageBytes)
        {
            // Null means none of the user's profile languages has an installed OCR recognizer.
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine == null)
            {
                throw new InvalidOperationException("Windows OCR is not available: no OCR language is installed.");
            }

            using (var stream = new MemoryStream(imageBytes).AsRandomAccessStream())
            {
                // The decoder detects the image format from the bytes, so the file extension of
                // the source does not matter here.
                var decoder = await BitmapDecoder.CreateAsync(stream).ConfigureAwait(false);
                using (var bitmap = await decoder.GetSoftwareBitmapAsync().ConfigureAwait(false))
                {
                    var result = await engine.RecognizeAsync(bitmap).ConfigureAwait(false);
                    // Newline-joined so that ParseTextIntoInvoiceData sees each recognized line as
                    // its own line.
                    return string.Join("\n", result.Lines.Select(l => l.Text));
                }
            }
        }

        public async Task<ExtractedInvoiceData> ExtractFromFileAsync(string filePath, VendorInvoiceTemplate template = null)
        {
            // A single file is handled as a one-page invoice, so both entry points share the same
            // validation and error handling.
            return await ExtractFromMultipleFilesAsync(new[] { filePath }, template).ConfigureAwait(false);
        }

        /// <summary>
        /// The files are pages of one invoice: their texts are joined in file order and parsed
        /// once.
        /// </summary>
        public async Task<ExtractedInvoiceData> ExtractFromMultipleFilesAsync(string[] filePaths, VendorInvoiceTemplate template)
        {
            // Created before any checks, so every path returns an object that carries the source
            // path and engine name.
            var data = new ExtractedInvoiceData { SourceFilePath = filePaths?.FirstOrDefault(), ExtractionEngineUsed = EngineName };
            try
            {
                // All files are checked before any reading begins, so one missing page fails the
                // whole invoice. The message names the first missing path.
                var missing = filePaths?.FirstOrDefault(f => !File.Exists(f));
                if (filePaths == null || filePaths.Length == 0 || missing != null)
                {
                    data.ErrorMessage = "File not found: " + missing;
                    return data;
                }

                var text = new StringBuilder();
                foreach (string path in filePaths)
                {
                    // Only a ".pdf" extension, in any case, takes the PDF path; every other file
                    // is handed to the image decoder.
                    text.AppendLine(string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)
                        ? await ReadPdfTextAsync(path).ConfigureAwait(false)
                        : await RecognizeImageBytesAsync(File.ReadAllBytes(path)).ConfigureAwait(false));
                }
                // Kept on the result so that callers can inspect what the parse worked from.
                data.RawText = text.ToString();

                ParseTextIntoInvoiceData(data.RawText, data, template);
                // Success means at least one item line was found; header fields alone do not
                // count.
                data.IsSuccessful = data.Lines.Count > 0;
                if (!data.IsSuccessful)
                {
                    data.ErrorMessage = "Offline OCR found no item lines in the document.";
                }
            }
            catch (Exception ex)
            {
                // Any failure in reading, OCR or parsing ends up here, so the method returns a
                // result with an error message rather than throwing.
                _logger.Error(ex, "Offline OCR extraction failed for {0}", data.SourceFilePath);
                data.IsSuccessful = false;
                data.ErrorMessage = "Offline OCR failed: " + ex.Message;
            }
            return data;
        }

        /// <summary>
        /// Each page's text layer in content order; a page without one has its images recognized.
        /// </summary>
        private async Task<string> ReadPdfTextAsync(string path)
        {
            var text = new StringBuilder();
            using (var document = PdfDocument.Open(path))
            {
                foreach (var page in document.GetPages())
                {
                    // A page whose extracted text is empty or only whitespace counts as having no
                    // text layer, typically a scanned page.
                    string pageText = ContentOrderTextExtractor.GetText(page);
                    if (string.IsNullOrWhiteSpace(pageText))
                    {
                        foreach (var image in page.GetImages())
                        {
                            // PNG is used when PdfPig can produce it; otherwise the image's raw
                            // stored bytes are passed on, and the bitmap decoder must be able to
                            // read them.
                            byte[] bytes = image.TryGetPng(out byte[] png) ? png : image.RawMemory.ToArray();
                            text.AppendLine(await RecognizeImageBytesAsync(bytes).ConfigureAwait(false));
                        }
                    }
                    else
                    {
                        text.AppendLine(pageText);
                    }
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Fills the header, lines and totals from OCR text. Without a template, the saved
        /// template whose supplier keyword or vendor name appears in the text is used, if any.
        /// </summary>
        public void ParseTextIntoInvoiceData(string ocrText, ExtractedInvoiceData data, VendorInvoiceTemplate template)
        {
            // Both '\r' and '\n' split lines, so Windows and Unix line endings give the same list.
            // Lines that are blank after trimming are dropped.
            var lines = (ocrText ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                                 .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // An explicit template always wins over detection. A null template from both means
            // every template-driven setting below falls back to its "auto" default.
            var t = template ?? DetectTemplate(ocrText);
            string separator = t?.DecimalSeparator ?? "auto";
            var header = data.Header;

            header.SupplierName = FindSupplier(lines, t);
            // FindValue gives null when the template has no invoice keyword, and the regex then
            // takes the token after "Invoice No", "Inv #" or "Bill Number". FirstToken keeps only
            // the first word.
            header.InvoiceNo = FirstToken(FindValue(lines, t?.InvoiceNoKeyword, t?.InvoiceNoPosition)
                                          ?? Regex.Match(ocrText ?? string.Empty, @"\b(?:invoice|inv|bill)\s*(?:no\.?|number|#)\s*[:.#\-]?\s*([A-Za-z0-9][A-Za-z0-9\-/]*)", RegexOptions.IgnoreCase).Groups[1].Value);
            // Without a template keyword, the first line that contains "Date" anywhere, in any
            // case, supplies the date text.
            header.InvoiceDate = ParseInvoiceDate(FindValue(lines, t?.InvoiceDateKeyword ?? "Date", t?.DatePosition), t?.DateFormat);
            string gstin = FindValue(lines, t?.GstinKeyword, t?.GstinPosition);
            // The template's GSTIN value is searched first; without one, the whole text is. If the
            // pattern finds nothing, the first token of the template value is used, upper-cased.
            var gstinMatch = GstinPattern.Match(string.IsNullOrWhiteSpace(gstin) ? ocrText ?? string.Empty : gstin);
            header.SupplierGstin = gstinMatch.Success ? gstinMatch.Value.ToUpperInvariant() : FirstToken(gstin)?.ToUpperInvariant();

            int start = FindLine(lines, 0, t?.TableStartKeyword, t?.TableStartKeyword2);
            // Without template table keywords, the header row is the first line that names a
            // quantity together with a rate, price, amount or total.
            if (start < 0) start = lines.FindIndex(l => Regex.IsMatch(l, @"\b(?:qty|quantity)\b", RegexOptions.IgnoreCase) && Regex.IsMatch(l, @"\b(?:rate|price|amount|total)\b", RegexOptions.IgnoreCase));
            int end = FindLine(lines, start + 1, t?.TableEndKeyword, t?.TableEndKeyword2);
            if (end < 0) end = lines.FindIndex(start + 1, l => TotalsLine.IsMatch(l));
            if (end < 0) end = lines.Count;
            // For example, start 4 and end 9 give rows 5 to 8, so both the header and the totals
            // line are left out.
            var rows = lines.Skip(start + 1).Take(end - start - 1).ToList();

            data.Lines.Clear();
            data.Lines.AddRange(ParseRows(rows, t, separator));
            int rowNumber = 1;
            foreach (var line in data.Lines)
            {
                line.RowNumber = rowNumber++;
                // Quantities below 1, including the zeros left by a missing column, are raised to
                // 1.
                if (line.Qty < 1m) line.Qty = 1m;
                if (string.IsNullOrWhiteSpace(line.Unit)) line.Unit = "PCS";
                // Runs after the defaults, so inline markers can still fill BatchNo and
                // ExpiryDate, which the defaults do not touch.
                ExtractInlineBatchAndExpiry(line);
            }

            // The totals search covers the lines from the table end onward, then the lines before
            // it from nearest to farthest. Totals printed above the table are therefore still
            // found.
            var totalLines = lines.Skip(Math.Max(end, 0)).Concat(lines.Take(Math.Max(end, 0)).Reverse()).ToList();
            // A template keyword is matched as literal text, while the defaults are regular
            // expressions; the boolean tells TotalAfter which one it has.
            header.SubTotal = TotalAfter(totalLines, t?.SubTotalKeyword ?? @"sub\s*-?\s*total", t?.SubTotalKeyword != null, separator);
            header.TotalTax = TotalAfter(totalLines, t?.TotalTaxKeyword ?? @"total\s*tax", t?.TotalTaxKeyword != null, separator);
            header.TotalDiscount = TotalAfter(totalLines, t?.TotalDiscountKeyword ?? @"total\s*discount", t?.TotalDiscountKeyword != null, separator);
            // The bare-"Total" alternative applies only at line start and skips "Total Tax",
            // "Total Discount", "Total Qty" and "Total Items".
            header.GrandTotal = TotalAfter(totalLines, t?.GrandTotalKeyword ?? @"grand\s*total|net\s*amount|amount\s*due|^total(?!\s*(?:tax|discount|qty|items?)\b)", t?.GrandTotalKeyword != null, separator);
        }

        private static VendorInvoiceTemplate DetectTemplate(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Templates are checked in the order the service returns them, and the first one whose
            // supplier keyword or vendor name matches wins.
            foreach (var template in VendorTemplateService.Instance.GetAllTemplates().Values)
            {
                foreach (string name in new[] { template.SupplierNameKeyword, template.VendorName })
                {
                    // The lookarounds require the name to stand as its own word, so "Traders" does
                    // not match inside "Tradersville".
                    if (!string.IsNullOrWhiteSpace(name) && Regex.IsMatch(text, @"(?<!\w)" + Regex.Escape(name.Trim()) + @"(?!\w)", RegexOptions.IgnoreCase))
                    {
                        _logger.Info("Auto-detected vendor template '{0}'.", template.TemplateName);
                        // A clone is returned, so the caller never holds the stored template
                        // instance.
                        return template.Clone();
                    }
                }
            }
            return null;
        }

        private static string FindSupplier(List<string> lines, VendorInvoiceTemplate t)
        {
            // Position values are compared in lower case, so "Top" and "TOP" both count as "top".
            string position = (t?.SupplierNamePosition ?? "auto").ToLowerInvariant();
            string keyword = t?.SupplierNameKeyword;
            string supplier = null;
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                int index = FindLine(lines, 0, keyword, null);
                // A keyword that is a label ("From:", "Vendor:") precedes the name; any other
                // keyword is part of the name, so its whole line is the name.
                bool isLabel = keyword.TrimEnd().EndsWith(":") || (index >= 0 && Regex.IsMatch(lines[index], Regex.Escape(keyword.Trim()) + @"\s*:", RegexOptions.IgnoreCase));
                // A "top" position, or an "auto" position with a non-label keyword, takes the
                // whole matching line. Otherwise the text that the keyword labels is used.
                if (index >= 0 && (position.StartsWith("top") || (position == "auto" && !isLabel)))
                {
                    supplier = lines[index];
                }
                else
                {
                    supplier = FindValue(lines, keyword, position);
                }
            }
            // A template's fallback name is used when its keyword is missing or locates nothing.
            if (string.IsNullOrWhiteSpace(supplier)) supplier = t?.FallbackSupplierName;
            // Guessing from the first line with two letters that does not mention invoice, receipt
            // or bill happens only without a template, or when the template says "top".
            if (string.IsNullOrWhiteSpace(supplier) && (t == null || position.StartsWith("top")))
            {
                supplier = lines.FirstOrDefault(l => Regex.IsMatch(l, @"\p{L}{2}") && !Regex.IsMatch(l, @"invoice|receipt|\bbill\b", RegexOptions.IgnoreCase));
            }
            return string.IsNullOrWhiteSpace(supplier) ? null : supplier.Trim();
        }

        /// <summary>
        /// The text that a keyword labels: right of it on its line ("same_line", "right"), on the
        /// next line ("below"), in the same column of the next line ("below_cell"), or, for "auto",
        /// right of it and else below.
        /// </summary>
        private static string FindValue(List<string> lines, string keyword, string position)
        {
            // A null or blank keyword makes FindLine return -1, so this method returns null and
            // callers fall back to their own defaults.
            int index = FindLine(lines, 0, keyword, null);
            if (index < 0) return null;
            position = (position ?? "auto").ToLowerInvariant();
            string line = lines[index];
            string next = index + 1 < lines.Count ? lines[index + 1] : null;

            if (position == "below_cell" && next != null)
            {
                // Cells are parted by two or more spaces or by a tab, the same gap rule that Cells
                // uses for text.
                var cells = Regex.Split(line, @"\s{2,}|\t");
                int column = Array.FindIndex(cells, c => c.IndexOf(keyword.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                var below = Regex.Split(next, @"\s{2,}|\t");
                // For example, "Invoice No  Date" above "INV-7  12/03/2024" with keyword "Date"
                // gives "12/03/2024". When the cell counts differ, the whole next line is
                // returned.
                return column >= 0 && column < below.Length && below.Length == cells.Length ? below[column] : next;
            }
            if (position.StartsWith("below")) return next;

            int at = line.IndexOf(keyword.Trim(), StringComparison.OrdinalIgnoreCase);
            // For example, "Invoice No: 123" with keyword "Invoice No" gives "123" once the
            // leading ':' and space are trimmed.
            string right = line.Substring(at + keyword.Trim().Length).TrimStart(' ', ':', '#', '-', '.', '\t');
            // Only "auto" moves on to the next line when nothing follows the keyword; "same_line"
            // and "right" return the empty string.
            return right.Length > 0 || position != "auto" ? right : next;
        }

        private static int FindLine(List<string> lines, int from, string keyword, string keyword2)
        {
            foreach (string k in new[] { keyword, keyword2 })
            {
                if (string.IsNullOrWhiteSpace(k)) continue;
                // A case-insensitive substring search from the clamped start index. The second
                // keyword is tried only when the first finds no line.
                int index = lines.FindIndex(Math.Max(from, 0), l => l.IndexOf(k.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
                if (index >= 0) return index;
            }
            return -1;
        }

        private static string FirstToken(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // For example, "INV-204, dated" gives "INV-204". Surrounding ':', '#' and '.' are also
            // trimmed from the token.
            return text.Trim().Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim(':', '#', '.');
        }

        private static DateTime? ParseInvoiceDate(string text, string dateFormat)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string format = (dateFormat ?? "auto").Trim();
            // A custom format is accepted both as given and with unpadded day and month. For
            // example, "DD/MM/YYYY" yields "dd/MM/yyyy" and "d/M/yyyy".
            string[] formats = string.Equals(format, "auto", StringComparison.OrdinalIgnoreCase) || format.Length == 0
                ? DayMonthYearFormats.Concat(new[] { "MMMM d, yyyy", "MMM d, yyyy", "d MMMM yyyy" }).ToArray()
                : new[] { format.Replace("DD", "dd").Replace("YYYY", "yyyy"), Regex.Replace(format.Replace("DD", "d").Replace("YYYY", "yyyy").Replace("dd", "d"), "(?<!M)MM(?!M)", "M") };
            foreach (Match candidate in InvoiceDatePattern.Matches(text))
            {
                // Title-casing lets month names such as "MAR" or "march" parse as "Mar" and
                // "March".
                string value = TitleCaseWords(candidate.Value);
                if (DateTime.TryParseExact(value, formats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime date)) return date;
            }
            return null;
        }

        /// <summary>
        /// The last number of the line that holds the keyword, or of the line below it. The lines
        /// are searched from the end of the item table on.
        /// </summary>
        private static decimal TotalAfter(List<string> lines, string keyword, bool isText, string separator)
        {
            // A line that starts with the keyword is preferred, so "Total" finds "Total 448.00"
            // before "Sub Total 400.00".
            var starts = new Regex("^(?:" + (isText ? Regex.Escape(keyword.Trim()) : keyword) + ")", RegexOptions.IgnoreCase);
            var anywhere = new Regex(isText ? Regex.Escape(keyword.Trim()) : keyword, RegexOptions.IgnoreCase);
            foreach (var pattern in new[] { starts, anywhere })
            {
                for (int i = 0; i < lines.Count; i++)
                {
                    if (!pattern.IsMatch(lines[i])) continue;
                    // A keyword line without a number lets the next line supply the value, for
                    // labels printed above their amounts.
                    foreach (string line in new[] { lines[i], i + 1 < lines.Count ? lines[i + 1] : string.Empty })
                    {
                        // The last number on the line is taken, so "Total  3 items  448.00" gives
                        // 448.00 rather than 3.
                        var number = Cells(line).Where(IsNumber).LastOrDefault();
                        if (number != null) return ParseNumber(number, separator);
                    }
                }
            }
            // Zero stands for a total that was not found.
            return 0m;
        }

        private List<ExtractedInvoiceLine> ParseRows(List<string> rows, VendorInvoiceTemplate t, string separator)
        {
            var items = new List<ExtractedInvoiceLine>();
            string layout = (t?.LayoutType ?? "auto").ToLowerInvariant();
            string action = (t?.MultiLineDescAction ?? "append_desc").ToLowerInvariant();
            int rowsPerItem = Math.Max(t?.RowsPerItem ?? 1, 1);
            // Continuation rows are on unless the template's multi-line mode is "disabled", "off",
            // "none" or "false".
            bool continuations = !Regex.IsMatch(t?.MultiLineMode ?? "auto", "^(?:disabled|off|none|false)$", RegexOptions.IgnoreCase);
            bool fixedGroups = layout.StartsWith("multi_row");
            // A multi-row layout with fewer than two rows per item would have nothing to group, so
            // it is given at least two.
            if (fixedGroups && rowsPerItem < 2) rowsPerItem = 2;

            ExtractedInvoiceLine current = null;
            var pendingName = new List<string>();
            int absorbed = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                if (layout == "stacked_label_value")
                {
                    // Stacked layouts print one field per row. A row with the name label, or the
                    // first unlabelled row, starts an item.
                    var (field, value) = Label(rows[i], t);
                    if (field == "name" || (current == null && field == null))
                    {
                        current = new ExtractedInvoiceLine { Name = field == null ? rows[i] : value };
                        items.Add(current);
                    }
                    else if (field != null)
                    {
                        // SetField ignores a null item, so labelled rows before the first item are
                        // dropped.
                        SetField(current, field, value, separator);
                    }
                    else
                    {
                        AppendText(current, rows[i], action);
                    }
                    continue;
                }

                if (fixedGroups)
                {
                    // The first row of a group holds the name; labelled rows set their field, and
                    // the numbers of the other rows join those of the first.
                    var groupRows = rows.Skip(i).Take(rowsPerItem).ToList();
                    // Advances past the group so that the loop's own increment lands on the next
                    // group's first row; a short final group is simply smaller.
                    i += groupRows.Count - 1;
                    var groupCells = new List<string>(Cells(groupRows[0]));
                    var extraText = new List<string>();
                    var labelled = new List<(string, string)>();
                    foreach (string row in groupRows.Skip(1))
                    {
                        var label = Label(row, t);
                        if (label.Field != null) { labelled.Add(label); continue; }
                        var rowCells = Cells(row);
                        groupCells.AddRange(rowCells.Where(IsNumber));
                        extraText.AddRange(rowCells.Where(c => !IsNumber(c)));
                    }
                    var item = ParseItemCells(groupCells, t, separator);
                    // Discards the whole group, labelled rows included, when its cells hold no
                    // numbers at the end or no usable name.
                    if (item == null) continue;
                    foreach (var (field, value) in labelled) SetField(item, field, value, separator);
                    foreach (string text in extraText) AppendText(item, text, action);
                    items.Add(item);
                    continue;
                }

                var cells = Cells(rows[i]);
                if (!cells.Any(IsNumber))
                {
                    // A row without numbers names the next item when that row has numbers but no
                    // name (qty-prefix and two-row formats); otherwise it continues the last item,
                    // within the rows allowed per item.
                    if (layout == "qty_prefix_rows" || (i + 1 < rows.Count && IsNameless(rows[i + 1])))
                    {
                        pendingName.Add(rows[i]);
                    }
                    else if (current != null && continuations && (t?.RowsPerItem == null || absorbed < rowsPerItem - 1))
                    {
                        AppendText(current, rows[i], action);
                        absorbed++;
                    }
                    continue;
                }

                // The nameless flag lets a numbers-only row become an item, because a pending name
                // is waiting to fill it.
                var parsed = ParseItemCells(cells, t, separator, pendingName.Count > 0);
                if (parsed == null) continue;
                if (pendingName.Count > 0)
                {
                    parsed.Name = string.Join(" ", pendingName);
                    pendingName.Clear();
                }
                current = parsed;
                // A new item resets the continuation count, so each item gets its own allowance of
                // extra rows.
                absorbed = 0;
                items.Add(current);
            }

            // Items that still have no name at the end, for example from stacked rows without a
            // name, are dropped here.
            return items.Where(l => !string.IsNullOrWhiteSpace(l.Name)).ToList();
        }

        /// <summary>
        /// One item from the cells of a row: by the template's 1-based column indices when it has
        /// any, else from the numbers at the end of the row, where the quantity and rate are the
        /// neighbouring pair whose product comes closest to the amount.
        /// </summary>
        private static ExtractedInvoiceLine ParseItemCells(List<string> cells, VendorInvoiceTemplate t, string separator, bool nameless = false)
        {
            var line = new ExtractedInvoiceLine();
            decimal amount = 0m;
            // Any one of the name, quantity, rate or amount columns switches the whole row to
            // index mode.
            bool byIndex = t != null && (t.NameCol ?? t.QtyCol ?? t.RateCol ?? t.AmountCol).HasValue;
            if (byIndex)
            {
                // A column index outside 1 to the cell count gives null rather than throwing.
                string Cell(int? col) => col.HasValue && col.Value >= 1 && col.Value <= cells.Count ? cells[col.Value - 1] : null;
                // A cell that is not a number, or that does not exist, gives zero.
                decimal Number(int? col) => Cell(col) is string c && IsNumber(c) ? ParseNumber(c, separator) : 0m;
                line.Name = Cell(t.NameCol) ?? cells.FirstOrDefault(c => !IsNumber(c));
                line.Unit = Cell(t.UnitCol);
                line.BatchNo = Cell(t.BatchCol);
                line.Barcode = Cell(t.ItemCodeCol);
                line.Qty = Number(t.QtyCol);
                line.Rate = Number(t.RateCol);
                line.DiscountPct = Number(t.DiscountPctCol);
                line.TaxPct = Number(t.TaxPctCol);
                amount = Number(t.AmountCol);
            }
            else
            {
                // tail becomes the index of the first trailing number. For "Paracetamol 500mg",
                // "10", "45.00", "450.00" it is 1.
                int tail = cells.Count;
                while (tail > 0 && IsNumber(cells[tail - 1])) tail--;
                // A leading token such as "1" or "12." directly before a text cell is treated as a
                // serial number and left out of the name.
                int first = cells.Count > 1 && IsSerial(cells[0]) && !IsNumber(cells[1]) ? 1 : 0;
                line.Name = string.Join(" ", cells.Skip(first).Take(tail - first));
                // A row that ends in text cannot be an item. An empty name is allowed only for a
                // nameless row that a pending name will fill.
                if (tail == cells.Count || (line.Name.Length == 0 && !nameless)) return null;

                // Only the first percent sign sets the tax rate, and percent cells are kept out of
                // the quantity, rate and amount pairing.
                var percents = cells.Skip(tail).Where(c => c.EndsWith("%")).ToList();
                if (percents.Count > 0) line.TaxPct = ParseNumber(percents[0], separator);
                var tokens = cells.Skip(tail).Where(c => !c.EndsWith("%")).ToList();
                var numbers = tokens.Select(c => ParseNumber(c, separator)).ToList();
                if (first == 1)
                {
                    // A leading number may be the quantity (quantity-first tables) rather than a
                    // serial number; the pairing below decides.
                    numbers.Insert(0, ParseNumber(cells[0], separator));
                    tokens.Insert(0, cells[0]);
                }
                if (numbers.Count == 0) return null;

                // The last number is the amount. For 10, 45 and 450, the amount is 450.
                amount = numbers[numbers.Count - 1];
                int pair = -1;
                decimal bestError = 0.35m;
                // Each neighbouring pair before the amount is tried, and a later pair replaces an
                // earlier one when its error is equal or smaller. For 10 × 45 = 450 the error is
                // 0, so the pair is (10, 45).
                for (int k = 0; k + 1 < numbers.Count - 1; k++)
                {
                    decimal product = numbers[k] * numbers[k + 1];
                    // The error is relative to the amount, and a pair is accepted only within 35
                    // percent. A zero amount accepts no pair.
                    decimal error = amount > 0 ? Math.Abs(product - amount) / amount : decimal.MaxValue;
                    if (error <= bestError) { bestError = error; pair = k; }
                }
                // When no product comes close, the two numbers just before the amount are used if
                // there are enough of them.
                if (pair < 0 && numbers.Count >= 3 + first) pair = numbers.Count - 3;

                if (pair >= 0)
                {
                    // The whole number of the pair is the quantity.
                    bool swap = tokens[pair].Contains(".") && !tokens[pair + 1].Contains(".");
                    line.Qty = numbers[swap ? pair + 1 : pair];
                    line.Rate = numbers[swap ? pair : pair + 1];
                }
                else if (numbers.Count == 1 || (first == 1 && numbers.Count == 2))
                {
                    // A lone number is the rate; the amount follows from it.
                    line.Qty = 1m;
                    line.Rate = amount;
                    amount = 0m;
                }
                else
                {
                    decimal before = numbers[numbers.Count - 2];
                    // A plain integer before the amount is the quantity. For 3 and 750.00, that
                    // gives quantity 3 and rate 250.00.
                    bool isQty = !tokens[tokens.Count - 2].Contains(".") && !tokens[tokens.Count - 2].Contains(",");
                    // A decimal before the amount is the rate instead. For 25.00 and 100.00, that
                    // gives rate 25.00 and quantity 4, rounded from 100 ÷ 25.
                    line.Qty = isQty ? before : (before > 0 ? Math.Max(1m, Math.Round(amount / before)) : 1m);
                    line.Rate = isQty ? (before > 0 ? Math.Round(amount / before, 2) : amount) : before;
                }
            }

            // A positive amount read from the row is kept as printed; otherwise RecalculateAmount
            // derives one from the line's other fields.
            if (amount > 0m) line.Amount = amount;
            else line.RecalculateAmount();
            return line;
        }

        private static (string Field, string Value) Label(string row, VendorInvoiceTemplate t)
        {
            // Only these five template headers take part in label matching. Discount, unit, batch
            // and code rely on FieldLabels alone.
            var headers = new[] { ("name", t?.NameColHeader), ("qty", t?.QtyColHeader), ("rate", t?.RateColHeader), ("amount", t?.AmountColHeader), ("tax", t?.TaxPctColHeader) };
            foreach (var (field, header) in headers)
            {
                // This is a case-insensitive prefix match on the row, and template headers are
                // tried before the built-in labels.
                if (!string.IsNullOrWhiteSpace(header) && row.StartsWith(header.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return (field, row.Substring(header.Trim().Length).TrimStart(' ', ':', '-', '.', '\t'));
                }
            }
            foreach (var (field, label) in FieldLabels)
            {
                var match = label.Match(row);
                // The value is whatever follows the matched label, with separators such as ':' and
                // '-' trimmed from its start.
                if (match.Success) return (field, row.Substring(match.Length).TrimStart(' ', ':', '-', '.', '\t'));
            }
            return (null, null);
        }

        private static void SetField(ExtractedInvoiceLine line, string field, string value, string separator)
        {
            if (line == null) return;
            // Numeric fields take the first number in the value, and zero when there is none; text
            // fields take the whole value.
            var number = Cells(value).FirstOrDefault(IsNumber);
            decimal n = number != null ? ParseNumber(number, separator) : 0m;
            switch (field)
            {
                case "name": line.Name = value; break;
                case "qty": line.Qty = n; break;
                case "rate": line.Rate = n; break;
                case "amount": line.Amount = n; break;
                case "tax": line.TaxPct = n; break;
                case "discount": line.DiscountPct = n; break;
                case "unit": line.Unit = value; break;
                case "batch": line.BatchNo = value; break;
                case "code": line.Barcode = value; break;
            }
        }

        private static void AppendText(ExtractedInvoiceLine line, string text, string action)
        {
            // The "ignore" action drops extra text; "append_name" joins it to the name, and any
            // other action adds it to the description.
            if (line == null || action == "ignore") return;
            if (action == "append_name") line.Name = (line.Name + " " + text).Trim();
            else line.Description = (line.Description + " " + text).Trim();
        }

        /// <summary>
        /// Splits a row into cells: every number stands alone, and words join into one text cell
        /// unless a wide gap (two or more spaces, or a tab) parts them.
        /// </summary>
        private static List<string> Cells(string row)
        {
            var cells = new List<string>();
            bool joinable = false;
            // Each match pairs the whitespace before a token with the token itself, so the width
            // of each gap is known.
            foreach (Match m in Regex.Matches(row ?? string.Empty, @"(\s*)(\S+)"))
            {
                string token = m.Groups[2].Value;
                // A '|' separator is dropped, and the next word starts a new cell.
                if (token == "|") { joinable = false; continue; }
                bool number = IsNumber(token);
                bool wideGap = m.Groups[1].Value.Length > 1 || m.Groups[1].Value.Contains("\t");
                // For example, "1  Widget Blue  | 2 50.00" gives "1", "Widget Blue", "2" and
                // "50.00".
                if (!number && joinable && !wideGap) cells[cells.Count - 1] += " " + token;
                else cells.Add(token);
                joinable = !number;
            }
            return cells;
        }

        /// <summary>
        /// For example, "AUG" and "aug" both become "Aug". Digits and separators are left as they
        /// are.
        /// </summary>
        private static string TitleCaseWords(string text) => Regex.Replace(text, @"[A-Za-z]+", m => m.Value.Substring(0, 1).ToUpperInvariant() + m.Value.Substring(1).ToLowerInvariant());

        private static bool IsNumber(string token) => NumberToken.IsMatch(token);

        private static bool IsNameless(string row)
        {
            var cells = Cells(row);
            // For example, "Qty 10 45.00 450.00" or "HSN 8471 2" counts as nameless, while a row
            // with no numbers at all does not.
            return cells.Any(IsNumber) && cells.All(c => IsNumber(c) || Regex.IsMatch(c, @"^(?:qty|quantity|hsn)\b", RegexOptions.IgnoreCase));
        }

        /// <summary>
        /// One to three digits with an optional trailing dot, such as "7" or "12.".
        /// </summary>
        private static bool IsSerial(string token) => Regex.IsMatch(token, @"^\d{1,3}\.?$");

        /// <summary>
        /// With "auto", the last of '.' and ',' is the decimal point, and a lone ',' is one unless
        /// three digits follow it. OCR's '_' between digits reads as '.'.
        /// </summary>
        private static decimal ParseNumber(string token, string separator)
        {
            // Currency marks, '%' and letters are stripped first, so "Rs.450" becomes ".450",
            // which parses as 450.
            string s = Regex.Replace(token, @"[^\d.,_\-]", string.Empty).Replace('_', '.');
            char decimalPoint;
            // A template separator of ',' or '.' overrides the detection.
            if (separator == "," || separator == ".") decimalPoint = separator[0];
            else if (s.Contains(",") && s.Contains(".")) decimalPoint = s.LastIndexOf(',') > s.LastIndexOf('.') ? ',' : '.';
            else decimalPoint = s.Contains(",") && !Regex.IsMatch(s, @",\d{3}$") ? ',' : '.';
            // For example, "1.234,50" drops '.' and then turns ',' into '.', giving 1234.50.
            // "1,234" has three digits after its comma, so the comma is dropped and the result is
            // 1234.
            s = s.Replace(decimalPoint == ',' ? "." : ",", string.Empty).Replace(',', '.');
            // A token that still fails to parse gives zero, because the result of TryParse is not
            // checked.
            decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value);
            return value;
        }
    }
}
