/*
 * Drives OfflineWinRtOcrExtractor end to end on files the tests generate: PNG images drawn with
 * System.Drawing, and PDFs built with PdfPig that have either a real text layer or only an
 * embedded image of the text. Each test instance gets its own temp folder, created in the
 * constructor and removed with all its contents in Dispose, because xUnit builds a new instance
 * for every test. Every successful case is checked against the same fixed invoice, which is split
 * over Page1 and Page2 so that the two-file test can take one part from each file.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AIPurchaseEntry.Extraction;
using AIPurchaseEntry.Models;
using AIPurchaseEntry.Templates;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace AIPurchaseEntry.Tests
{
    public class OcrTests : IDisposable
    {
        /// <summary>
        /// The rows form an invoice whose items total 600, and the keywords in AcmeTemplate point
        /// at its supplier, number, date, table-start and total lines.
        /// </summary>
        private static readonly string[] Page1 = { "ACME TRADERS", "Invoice No: INV-1001", "Date: 12/03/2024", "Description  Qty  Rate  Amount", "Green Tea  2  100.00  200.00" };
        private static readonly string[] Page2 = { "Orange Powder  1  400.00  400.00", "Total  600.00" };

        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ocr_" + Guid.NewGuid().ToString("N"));
        private readonly OfflineWinRtOcrExtractor _extractor = new OfflineWinRtOcrExtractor();

        public OcrTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose() => Directory.Delete(_folder, true);

        /// <summary>
        /// DateFormat dd/MM/yyyy makes 12/03/2024 read as 12 March, and the single Total keyword
        /// both ends the table and supplies the grand total.
        /// </summary>
        private static VendorInvoiceTemplate AcmeTemplate() => new VendorInvoiceTemplate
        {
            TemplateName = "Acme Test", VendorName = "Acme Traders", SupplierNameKeyword = "ACME TRADERS",
            InvoiceNoKeyword = "Invoice No", InvoiceDateKeyword = "Date", DateFormat = "dd/MM/yyyy",
            TableStartKeyword = "Description", TableEndKeyword = "Total", GrandTotalKeyword = "Total"
        };

        private string DrawImage(string name, params string[] lines)
        {
            string path = Path.Combine(_folder, name);
            // Each row gets 90 pixels plus an 80-pixel margin, so five rows give 90 × 5 + 80 =
            // 530; rows start 40 pixels down at the same 90-pixel step, so size-30 text never
            // overlaps.
            using (var bitmap = new Bitmap(1400, 90 * lines.Length + 80))
            using (var g = Graphics.FromImage(bitmap))
            using (var font = new Font("DejaVu Sans", 30))
            {
                g.Clear(Color.White);
                for (int i = 0; i < lines.Length; i++) g.DrawString(lines[i], font, Brushes.Black, 40, 40 + 90 * i);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        private string WritePdf(string name, bool textLayer, params string[] lines)
        {
            var builder = new PdfDocumentBuilder();
            // An A4 page in points; text lines step down 20 points from y 800 because PDF y runs
            // upward.
            var page = builder.AddPage(595, 842);
            if (textLayer)
            {
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                for (int i = 0; i < lines.Length; i++) page.AddText(lines[i], 12, new PdfPoint(40, 800 - 20 * i), font);
            }
            else
            {
                // Without a text layer the page holds only the drawn PNG, placed over the upper
                // half (y 442 to 842), so the extractor has to read the image instead.
                page.AddPng(File.ReadAllBytes(DrawImage(name + ".png", lines)), new PdfRectangle(0, 442, 595, 842));
            }
            string path = Path.Combine(_folder, name);
            File.WriteAllBytes(path, builder.Build());
            return path;
        }

        private static void AssertAcmeInvoice(ExtractedInvoiceData data)
        {
            // ErrorMessage is passed as the failure text so that a failed extraction shows why it
            // failed.
            Assert.True(data.IsSuccessful, data.ErrorMessage);
            Assert.Equal("ACME TRADERS", data.Header.SupplierName);
            Assert.Equal("INV-1001", data.Header.InvoiceNo);
            Assert.Equal(new DateTime(2024, 3, 12), data.Header.InvoiceDate);
            Assert.Equal(new[] { "Green Tea", "Orange Powder" }, data.Lines.Select(l => l.Name).ToArray());
            Assert.Equal(new[] { 2m, 1m }, data.Lines.Select(l => l.Qty).ToArray());
            Assert.Equal(new[] { 200m, 400m }, data.Lines.Select(l => l.Amount).ToArray());
            Assert.Equal(600m, data.Header.GrandTotal);
        }

        [Fact]
        public async Task AnInvoiceImageIsReadWithASavedTemplateAndByAutoDetect()
        {
            string image = DrawImage("invoice.png", Page1.Concat(Page2).ToArray());
            // The invoice is read first with an explicit template, then with none, so the
            // extractor has to pick the saved template itself.
            AssertAcmeInvoice(await _extractor.ExtractFromFileAsync(image, AcmeTemplate()));

            var service = VendorTemplateService.Instance;
            // The template goes into the shared singleton store, so it is deleted in finally to
            // keep it from being detected in other tests.
            service.SaveTemplate(AcmeTemplate());
            try
            {
                var data = await _extractor.ExtractFromFileAsync(image);
                AssertAcmeInvoice(data);
                Assert.Equal(image, data.SourceFilePath);
                Assert.Contains("Offline", data.ExtractionEngineUsed);
            }
            finally
            {
                service.DeleteTemplate("Acme Traders", "Acme Test", null);
            }
        }

        [Fact]
        public async Task PdfsAreReadFromTheirTextLayerOrElseFromTheirImages()
        {
            var lines = Page1.Concat(Page2).ToArray();
            AssertAcmeInvoice(await _extractor.ExtractFromFileAsync(WritePdf("text.pdf", true, lines), AcmeTemplate()));
            AssertAcmeInvoice(await _extractor.ExtractFromFileAsync(WritePdf("scan.pdf", false, lines), AcmeTemplate()));
        }

        [Fact]
        public async Task TwoPageFilesAreReadAsOneInvoice()
        {
            // The first file is an image and the second a PDF with text; the merged result must
            // equal the single-file invoice and report the first file as its source.
            string first = DrawImage("page1.png", Page1), second = WritePdf("page2.pdf", true, Page2);
            var data = await _extractor.ExtractFromMultipleFilesAsync(new[] { first, second }, AcmeTemplate());
            AssertAcmeInvoice(data);
            Assert.Equal(first, data.SourceFilePath);
        }

        [Fact]
        public async Task AMissingFileOrATextWithoutItemsFails()
        {
            // A missing path fails with a message instead of throwing, and a PDF with text but no
            // item rows also fails with some message.
            var missing = await _extractor.ExtractFromFileAsync(Path.Combine(_folder, "none.png"));
            Assert.False(missing.IsSuccessful);
            Assert.Contains("File not found", missing.ErrorMessage);

            var empty = await _extractor.ExtractFromFileAsync(WritePdf("letter.pdf", true, "Dear customer,", "Thank you for your order."));
            Assert.False(empty.IsSuccessful);
            Assert.NotNull(empty.ErrorMessage);
        }
    }
}
