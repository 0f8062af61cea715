using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AIPurchaseEntry.Config;
using AIPurchaseEntry.Extraction;
using CloudAi;
using Xunit;

namespace AIPurchaseEntry.Tests
{
    /// <summary>
    /// Cloud extraction against the loopback stand-in; it replies with the uploaded document's text,
    /// so the tests upload invoices and templates written as JSON.
    /// </summary>
    public class CloudTests : IDisposable
    {
        /// <summary>
        /// The fence, padded lowercase GSTIN, zero quantity, zero amount and batch-and-expiry text
        /// inside the name are all inputs the extractor is expected to clean.
        /// </summary>
        private const string Invoice = "```json\n{\"supplierName\":\"Acme\",\"supplierGstin\":\" 29abcde1234f1z5 \",\"invoiceNo\":\"INV-9\",\"invoiceDate\":\"2024-03-12\",\"items\":[{\"name\":\"Green Tea Batch: GT1 Exp: 08/27\",\"qty\":0,\"rate\":100,\"amount\":0},{\"name\":\"Sugar\",\"qty\":0.5,\"rate\":40,\"amount\":85}],\"grandTotal\":185}\n```";
        private const string SecondPage = "{\"supplierName\":\"Ignored\",\"items\":[{\"name\":\"Salt\",\"qty\":1,\"rate\":20,\"amount\":20}]}";
        /// <summary>
        /// "Powder" continues the first item on a second row. The template test expects this
        /// receipt to yield two rows per item and append_name.
        /// </summary>
        private const string ThermalReceipt = "THERMAL MART\nSN Item Qty Rate Amount\n1 Orange 1 400.00 448.00\nPowder\n2 Green Tea 2 100.00 224.00\nTotal 672.00";

        private readonly CloudAiStandIn _standIn = new CloudAiStandIn(new[] { "g-key" }, new[] { "q-key" }, new[] { "text-embedding-004", "gemini-9-flash", "gemini-test", "llama-test" });
        private readonly SettingsScope _scope = new SettingsScope();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own listener, settings
        /// scope and folder.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "cloud_" + Guid.NewGuid().ToString("N"));

        public CloudTests()
        {
            Directory.CreateDirectory(_folder);
            var settings = _scope.Settings;
            settings.GeminiApiBaseUrl = settings.GroqApiBaseUrl = _standIn.BaseUrl;
            settings.ActiveCloudProvider = "gemini";
            settings.Gemini = new ProviderKeyConfig { PrimaryApiKey = "g-key", Model = "gemini-test" };
            settings.Groq = new ProviderKeyConfig { PrimaryApiKey = "q-key", Model = "llama-test" };
        }

        public void Dispose()
        {
            _standIn.Dispose();
            _scope.Dispose();
            Directory.Delete(_folder, true);
        }

        private string Document(string name, string text)
        {
            string path = Path.Combine(_folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public async Task GeminiExtractsOneFileAsTheParserMapsIt()
        {
            string file = Document("invoice.jpg", Invoice);
            var data = await new CloudVisionAiExtractor().ExtractFromFileAsync(file);

            Assert.True(data.IsSuccessful, data.ErrorMessage);
            // The GSTIN is expected trimmed and upper-cased, and the ISO date string becomes a
            // DateTime.
            Assert.Equal(("29ABCDE1234F1Z5", "INV-9", new DateTime(2024, 3, 12), file), (data.Header.SupplierGstin, data.Header.InvoiceNo, data.Header.InvoiceDate.Value, data.SourceFilePath));
            var tea = data.Lines[0];
            // Tracing the tea line: the name is split into "Green Tea", batch GT1 and expiry
            // 08/27, read as 31 August 2027. Quantity 0 becomes 1, and amount 0 becomes 1 × 100 =
            // 100.
            Assert.Equal(("Green Tea", "GT1", new DateTime(2027, 8, 31), 1m, 100m), (tea.Name, tea.BatchNo, tea.ExpiryDate.Value, tea.Qty, tea.Amount));
            // Sugar keeps 85 although 0.5 × 40 is 20, so a nonzero amount is taken as given.
            Assert.Equal((0.5m, 85m), (data.Lines[1].Qty, data.Lines[1].Amount));
            Assert.Equal("Gemini (gemini-test)", data.ExtractionEngineUsed);
        }

        [Fact]
        public async Task KeysFallBackToTheBackupAndAreRequired()
        {
            var settings = _scope.Settings;
            string file = Document("invoice.png", Invoice);
            settings.Gemini.PrimaryApiKey = "revoked";
            settings.Gemini.BackupApiKey = "g-key";
            Assert.True((await new CloudVisionAiExtractor().ExtractFromFileAsync(file)).IsSuccessful);

            settings.Gemini.BackupApiKey = "";
            var failed = await new CloudVisionAiExtractor().ExtractFromFileAsync(file);
            Assert.False(failed.IsSuccessful);
            // With both keys failing, the message names the HTTP status, BadRequest.
            Assert.Contains("BadRequest", failed.ErrorMessage);

            // A whitespace primary with an empty backup must fail with the missing-key message.
            settings.Gemini.PrimaryApiKey = " ";
            Assert.StartsWith("No Google Gemini API key", (await new CloudVisionAiExtractor().ExtractFromFileAsync(file)).ErrorMessage);
        }

        [Fact]
        public async Task GroqExtractsOneFile()
        {
            _scope.Settings.ActiveCloudProvider = "groq";
            var data = await new CloudVisionAiExtractor().ExtractFromFileAsync(Document("invoice.pdf", Invoice));

            Assert.True(data.IsSuccessful, data.ErrorMessage);
            Assert.Equal(2, data.Lines.Count);
            Assert.Equal("Groq (llama-test)", data.ExtractionEngineUsed);
        }

        [Fact]
        public async Task SeveralFilesAreOneInvoiceForGeminiAndTheFirstPageForGroq()
        {
            // The third path does not exist. The Gemini run still succeeds and reports two pages,
            // so missing files are dropped.
            var files = new[] { Document("p1.jpg", Invoice), Document("p2.jpg", SecondPage), Path.Combine(_folder, "missing.jpg") };
            var data = await new CloudVisionAiExtractor().ExtractFromMultipleFilesAsync(files);
            Assert.True(data.IsSuccessful, data.ErrorMessage);
            Assert.Equal(new[] { "Green Tea", "Sugar", "Salt" }, data.Lines.Select(l => l.Name).ToArray());
            // Row numbers run 1 to 3 across pages rather than restarting on each page.
            Assert.Equal(new[] { 1, 2, 3 }, data.Lines.Select(l => l.RowNumber).ToArray());
            Assert.Equal(("Acme", files[0]), (data.Header.SupplierName, data.SourceFilePath));
            Assert.EndsWith("Multi-Page (2 pages)", data.ExtractionEngineUsed);

            _scope.Settings.ActiveCloudProvider = "groq";
            data = await new CloudVisionAiExtractor().ExtractFromMultipleFilesAsync(files);
            // Groq yields only the first page's two lines.
            Assert.Equal(2, data.Lines.Count);
        }

        [Fact]
        public async Task TheConnectionTestFindsAWorkingModelOrSaysWhy()
        {
            // The padded key must be trimmed. The requested model is not served, so the test
            // expects a fall back to a listed one.
            var gemini = await AIPurchaseSettings.TestConnectionAsync("Gemini", " g-key ", "gemini-missing");
            Assert.True(gemini.Success, gemini.Message);
            Assert.Equal("gemini-9-flash", gemini.WorkingModel);
            Assert.Equal(new[] { "gemini-9-flash", "gemini-test", "llama-test" }, gemini.DiscoveredModels.ToArray());

            var wrongKey = await AIPurchaseSettings.TestConnectionAsync("gemini", "bad", "gemini-test");
            Assert.False(wrongKey.Success);
            Assert.Contains("BadRequest", wrongKey.Message);

            var groq = await AIPurchaseSettings.TestConnectionAsync("groq", "q-key", "llama-test");
            Assert.Equal(("llama-test", true), (groq.WorkingModel, groq.Success));
            // Gemini's 400 surfaces as BadRequest and Groq's 401 as Unauthorized.
            Assert.Contains("Unauthorized", (await AIPurchaseSettings.TestConnectionAsync("groq", "bad", "llama-test")).Message);

            Assert.Equal("API Key cannot be blank.", (await AIPurchaseSettings.TestConnectionAsync("gemini", " ", "x")).Message);
            Assert.Equal("Unknown provider: openai", (await AIPurchaseSettings.TestConnectionAsync("openai", "k", "x")).Message);
        }

        [Fact]
        public async Task ATemplateThatFailsTheDryRunIsRepairedAndNormalized()
        {
            string first = "{\"templateName\":\"\",\"vendorName\":\"Thermal Mart\",\"layoutType\":\"multi_row_item\",\"rowsPerItem\":3,\"tableStartKeyword\":\"SN Item\"}";
            var (success, template, error) = await new CloudVisionAiExtractor().GenerateTemplateFromBytesAsync(Encoding.UTF8.GetBytes(first), "image/jpeg", ThermalReceipt);

            Assert.True(success, error);
            // The result must have layout thermal_receipt, two rows per item, append_name, and the
            // vendor name standing in for the blank template name.
            Assert.Equal(("thermal_receipt", 2, "append_name", "Thermal Mart"), (template.LayoutType, template.RowsPerItem.Value, template.MultiLineDescAction, template.TemplateName));
            Assert.Equal(2, _standIn.Prompts.Count);
            Assert.Contains("CRITICAL FIX", _standIn.Prompts[1]);
            Assert.Contains("1 Orange 1 400.00 448.00", _standIn.Prompts[0]);

            (success, template, _) = await new CloudVisionAiExtractor().GenerateTemplateFromBytesAsync(Encoding.UTF8.GetBytes("{\"layoutType\":\"tabular\"}"));
            Assert.Equal(("AI Generated Template", "AI Generated Template"), (template.TemplateName, template.VendorName));

            (success, template, error) = await new CloudVisionAiExtractor().GenerateTemplateFromBytesAsync(Encoding.UTF8.GetBytes("Sorry, I cannot read this."));
            Assert.False(success);
            Assert.StartsWith("Failed to parse AI template", error);
        }

        [Fact]
        public async Task ATemplateIsGeneratedFromAFileWhoseOcrStepFails()
        {
            // The template name must come from vendorName, since the object has no templateName.
            string file = Document("sample.jpg", "{\"vendorName\":\"Acme\",\"nameCol\":2}");
            var (success, template, error) = await new CloudVisionAiExtractor().GenerateTemplateWithAiAsync(file);

            Assert.True(success, error);
            Assert.Equal(("Acme", 2), (template.TemplateName, template.NameCol.Value));
        }
    }
}
