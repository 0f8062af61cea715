/*
 * Feeds plain text straight to ParseTextIntoInvoiceData so the table parser can be tested without
 * OCR, one layout or template option per case. It then checks the static expiry and inline batch
 * helpers, and SpreadsheetParser on a CSV written on the fly and on an XLSX shipped beside the
 * test binaries. Parse joins its lines with newlines and fills a fresh ExtractedInvoiceData in
 * place, which the caller then inspects.
 */
using System;
using System.IO;
using System.Linq;
using AIPurchaseEntry.Extraction;
using AIPurchaseEntry.Ingestion;
using AIPurchaseEntry.Models;
using AIPurchaseEntry.Templates;
using Xunit;

namespace AIPurchaseEntry.Tests
{
    public class ParsingTests
    {
        private static ExtractedInvoiceData Parse(VendorInvoiceTemplate template, params string[] lines)
        {
            var data = new ExtractedInvoiceData();
            new OfflineWinRtOcrExtractor().ParseTextIntoInvoiceData(string.Join("\n", lines), data, template);
            return data;
        }

        [Fact]
        public void ColumnsAreTakenByTheirIndices()
        {
            // Indices 1 to 6 name the columns in order, and the two-word name still lands whole in
            // NameCol; same_line takes the number after the keyword on its own line, skipping the
            // '#', while below_cell takes the date from the line under the ORDER DATE heading.
            var template = new VendorInvoiceTemplate
            {
                TableStartKeyword = "Code", TableEndKeyword = "Total", ItemCodeCol = 1, NameCol = 2, QtyCol = 3, RateCol = 4, TaxPctCol = 5, AmountCol = 6,
                InvoiceNoKeyword = "INVOICE", InvoiceNoPosition = "same_line", InvoiceDateKeyword = "ORDER DATE", DatePosition = "below_cell", DateFormat = "MM/dd/yyyy"
            };
            var data = Parse(template, "INVOICE # 5521", "CUSTOMER   ORDER DATE", "Bob   03/12/2024", "Code Item Qty Rate GST Amount", "1001 Green Tea 2 100.00 5% 210.00", "Total 210.00");

            var line = Assert.Single(data.Lines);
            Assert.Equal(("1001", "Green Tea", 2m, 100m, 5m, 210m), (line.Barcode, line.Name, line.Qty, line.Rate, line.TaxPct, line.Amount));
            Assert.Equal(("5521", new DateTime(2024, 3, 12)), (data.Header.InvoiceNo, data.Header.InvoiceDate.Value));
        }

        [Fact]
        public void AThermalReceiptWrapAppendsToTheName()
        {
            // With RowsPerItem 2 and append_name, a line without numbers that follows an item row
            // is joined onto that item's name.
            var template = new VendorInvoiceTemplate { LayoutType = "thermal_receipt", RowsPerItem = 2, MultiLineDescAction = "append_name", TableStartKeyword = "SN Item" };
            // There is no TableEndKeyword here, yet the Total line must not become an item and
            // still gives the grand total 672 = 448 + 224.
            var data = Parse(template, "SN Item Qty Rate Amount", "1 Orange 1 400.00 448.00", "Powder", "2 Green Tea 2 100.00 224.00", "Total 672.00");

            Assert.Equal(new[] { "Orange Powder", "Green Tea" }, data.Lines.Select(l => l.Name).ToArray());
            var first = data.Lines[0];
            Assert.Equal((1, 1m, 400m, 448m), (first.RowNumber, first.Qty, first.Rate, first.Amount));
            Assert.Equal(2m, data.Lines[1].Qty);
            Assert.Equal(672m, data.Header.GrandTotal);
            // A dry-run validation of this result reports no problems.
            Assert.Empty(CloudVisionAiExtractor.ValidateTemplateDryRun(null, data, template));

            // Under the default action the wrapped words go to the description instead.
            Assert.Equal("Powder", Parse(new VendorInvoiceTemplate { TableStartKeyword = "SN Item" }, "SN Item Qty Rate Amount", "1 Orange 1 400.00 448.00", "Powder").Lines[0].Description);
        }

        [Fact]
        public void MultiRowStackedAndQtyPrefixLayoutsGiveOneItemEach()
        {
            // Each item spans three rows (a name with its price, a Qty label and a Code label),
            // and since no row carries an amount it is computed as 4 × 25 = 100.
            var multiRow = Parse(new VendorInvoiceTemplate { LayoutType = "multi_row", RowsPerItem = 3, TableStartKeyword = "DESCRIPTION" },
                "DESCRIPTION PRICE", "Widget A 25.00", "Qty: 4", "Code: WA-1", "Widget B 10.00", "Qty: 1", "Code: WB-2");
            Assert.Equal(new[] { "Widget A", "Widget B" }, multiRow.Lines.Select(l => l.Name).ToArray());
            Assert.Equal((4m, 25m, 100m, "WA-1"), (multiRow.Lines[0].Qty, multiRow.Lines[0].Rate, multiRow.Lines[0].Amount, multiRow.Lines[0].Barcode));

            // Each Product label starts a new item; an Amount line, when present, overrides
            // quantity × price, so Black Tea is 90 rather than 80, while Green Tea is 3 × 50 =
            // 150.
            var stacked = Parse(new VendorInvoiceTemplate { LayoutType = "stacked_label_value", TableStartKeyword = "Items", GrandTotalKeyword = "Grand Total" },
                "Items", "Product: Green Tea", "Quantity: 3", "Price: 50.00", "Product: Black Tea", "Quantity: 1", "Price: 80.00", "Amount: 90.00", "Grand Total: 240.00");
            Assert.Equal(new[] { "Green Tea", "Black Tea" }, stacked.Lines.Select(l => l.Name).ToArray());
            Assert.Equal(new[] { 150m, 90m }, stacked.Lines.Select(l => l.Amount).ToArray());
            Assert.Equal(240m, stacked.Header.GrandTotal);

            // Each name row is followed by a number row that begins either with a Qty. label or
            // directly with the quantity.
            var qtyPrefix = Parse(new VendorInvoiceTemplate { LayoutType = "qty_prefix_rows", TableStartKeyword = "Particulars" },
                "Particulars", "Paracetamol 500mg Strip", "Qty. 2 35.50 71.00", "Cough Syrup", "3 60.00 180.00");
            Assert.Equal(new[] { "Paracetamol 500mg Strip", "Cough Syrup" }, qtyPrefix.Lines.Select(l => l.Name).ToArray());
            Assert.Equal(new[] { 2m, 3m }, qtyPrefix.Lines.Select(l => l.Qty).ToArray());
        }

        [Fact]
        public void ACommaDecimalSeparatorIsHonoured()
        {
            // With a comma as the decimal separator the dot is read as thousands grouping, so
            // 1.250,50 becomes 1250.50.
            var template = new VendorInvoiceTemplate { DecimalSeparator = ",", TableStartKeyword = "Artikel", TableEndKeyword = "Summe", GrandTotalKeyword = "Summe" };
            var data = Parse(template, "Artikel Menge Preis Betrag", "Kaffee 2 1.250,50 2.501,00", "Summe 2.501,00");

            var line = Assert.Single(data.Lines);
            Assert.Equal((2m, 1250.50m, 2501m), (line.Qty, line.Rate, line.Amount));
            Assert.Equal(2501m, data.Header.GrandTotal);
        }

        [Fact]
        public void ExpiryTextsParseAndInlineMarkersLeaveTheName()
        {
            // Full dates parse to their own day.
            Assert.True(OfflineWinRtOcrExtractor.TryParseExpiryDate("15/08/2027", out var date) && date == new DateTime(2027, 8, 15));
            Assert.True(OfflineWinRtOcrExtractor.TryParseExpiryDate("2027-08-15", out date) && date == new DateTime(2027, 8, 15));
            // Month-and-year forms, with a two- or four-digit year or a month name, resolve to the
            // last day of that month, here 31 August 2027.
            foreach (string text in new[] { "08/27", "08/2027", "08-2027", "AUG-27", "Aug 2027" })
            {
                Assert.True(OfflineWinRtOcrExtractor.TryParseExpiryDate(text, out date), text);
                Assert.Equal(new DateTime(2027, 8, 31), date);
            }
            Assert.False(OfflineWinRtOcrExtractor.TryParseExpiryDate("soon", out _));

            // The bracketed batch and expiry are taken out of the name.
            var line = new ExtractedInvoiceLine { Name = "Amoxicillin 250 (Batch: AX12, Exp: 08/27)" };
            OfflineWinRtOcrExtractor.ExtractInlineBatchAndExpiry(line);
            Assert.Equal(("Amoxicillin 250", "AX12", new DateTime(2027, 8, 31)), (line.Name, line.BatchNo, line.ExpiryDate.Value));

            // An existing BatchNo is kept even though B.No appears, while the expiry is still
            // filled and both markers are removed from the name.
            line = new ExtractedInvoiceLine { Name = "Cetirizine B.No CT9 EXP 08/2028", BatchNo = "KEEP" };
            OfflineWinRtOcrExtractor.ExtractInlineBatchAndExpiry(line);
            Assert.Equal(("Cetirizine", "KEEP", new DateTime(2028, 8, 31)), (line.Name, line.BatchNo, line.ExpiryDate.Value));

            // The letters Exp inside a word such as Export are not taken as an expiry marker.
            line = new ExtractedInvoiceLine { Name = "Lotion Export Pack" };
            OfflineWinRtOcrExtractor.ExtractInlineBatchAndExpiry(line);
            Assert.Equal(("Lotion Export Pack", null), (line.Name, line.BatchNo));
        }

        [Fact]
        public void ACsvIsMappedByItsHeaders()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
            // The file is semicolon-separated, with quoted cells that may contain the separator:
            // the tea row gives 2 × 100 + 5% = 210, the row with no name is skipped, Sugar with no
            // quantity gets 1 PCS, and Salt's rate is derived as 150 / 3 = 50.
            File.WriteAllLines(path, new[] { "Item Description;Qty;Rate;GST %;Amount", "\"Green Tea Batch: GT7 Exp: 09/2027\";2;100;5", ";1;5;0", "Sugar;;40;", "\"Salt; Rock\";3;;;150" });
            try
            {
                var data = new SpreadsheetParser().ParseSpreadsheet(path);
                Assert.True(data.IsSuccessful);
                Assert.Equal(new[] { "Green Tea", "Sugar", "Salt; Rock" }, data.Lines.Select(l => l.Name).ToArray());
                var tea = data.Lines[0];
                Assert.Equal(("GT7", new DateTime(2027, 9, 30), 210m), (tea.BatchNo, tea.ExpiryDate.Value, tea.Amount));
                Assert.Equal((1m, "PCS"), (data.Lines[1].Qty, data.Lines[1].Unit));
                // A row with an amount and no rate keeps its amount.
                Assert.Equal((50m, 150m), (data.Lines[2].Rate, data.Lines[2].Amount));
                // There is no total row, so the grand total is the sum of the line amounts: 210 +
                // 40 + 150 = 400.
                Assert.Equal(400m, data.Header.GrandTotal);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AnXlsxHeaderIsFoundBelowItsTitleBlockAwayFromA1()
        {
            // The workbook is read from the Data folder next to the test assembly, so it has to be
            // copied to the output directory.
            var data = new SpreadsheetParser().ParseSpreadsheet(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "invoice.xlsx"));

            Assert.True(data.IsSuccessful, data.ErrorMessage);
            Assert.Equal(new[] { "Green Tea", "Orange Powder" }, data.Lines.Select(l => l.Name).ToArray());
            var tea = data.Lines[0];
            Assert.Equal((2m, 100.5m, 201m, "GT1", new DateTime(2027, 7, 31)), (tea.Qty, tea.Rate, tea.Amount, tea.BatchNo, tea.ExpiryDate.Value));
            // The tax column is formatted as a percentage.
            Assert.Equal((5m, 420m), (data.Lines[1].TaxPct, data.Lines[1].Amount));
            // The two line amounts add up: 201 + 420 = 621.
            Assert.Equal(621m, data.Header.GrandTotal);

            // A missing file gives IsSuccessful false rather than throwing.
            var missing = new SpreadsheetParser().ParseSpreadsheet(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "none.xls"));
            Assert.False(missing.IsSuccessful);
        }
    }
}
