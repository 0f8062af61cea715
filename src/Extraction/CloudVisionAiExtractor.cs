/*
 * Turns invoice images and PDFs into structured invoice data, and into reusable vendor layout
 * templates, by sending the file bytes and a JSON-schema prompt to a cloud vision model. The model
 * is Google Gemini or Groq, chosen from the ActiveCloudProvider setting on each call. File entry
 * points pick a MIME type from the extension and hand off to a provider-specific method, which
 * tries the primary API key and, after a failed call, the backup key once; the returned text is
 * then mapped by ParseExtractedJson. Template generation also runs offline OCR on the file,
 * grounds the prompt with those lines, and dry-runs candidate templates against the OCR text
 * before choosing between the model's answer, one repaired answer and a normalized clone. The
 * static logger and the settings singleton are the only shared state, and each HTTP call builds
 * and disposes its own HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using AIPurchaseEntry.Config;
using AIPurchaseEntry.Models;
using AIPurchaseEntry.Templates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace AIPurchaseEntry.Extraction
{
    /// <summary>
    /// AI Cloud Vision provider supporting Google Gemini 1.5 Vision and Groq Llama Vision models.
    /// Uploads raw image/PDF bytes, prompts the model with an exact structured JSON schema, and parses result.
    /// </summary>
    public class CloudVisionAiExtractor : IInvoiceExtractor
    {
        /// <summary>
        /// The keys in this schema are exactly the keys ParseExtractedJson reads (supplierName,
        /// items[].qty, grandTotal and so on), so renaming one here without changing the parser
        /// leaves that field null or zero. The text is also the default prompt of
        /// CallGeminiApiAsync and CallGroqApiAsync and the tail of MULTI_PAGE_PROMPT. Dates are
        /// requested as YYYY-MM-DD, but the parser reads them with DateTime.TryParse, so other
        /// formats the model returns may still be accepted.
        /// </summary>
        public const string INVOICE_EXTRACTION_PROMPT = @"You are an expert invoice parser. Analyze this invoice image/document and extract structured data.

Return ONLY a valid JSON object matching this exact schema (no markdown, no extra text, no backticks):
{
  ""supplierName"": ""string or null"",
  ""supplierGstin"": ""string or null"",
  ""supplierAddress"": ""string or null"",
  ""supplierPhone"": ""string or null"",
  ""invoiceNo"": ""string or null"",
  ""invoiceDate"": ""YYYY-MM-DD or null"",
  ""dueDate"": ""YYYY-MM-DD or null"",
  ""items"": [
    {
      ""name"": ""string"",
      ""description"": ""string or null"",
      ""hsnCode"": ""string or null"",
      ""barcode"": ""string or null"",
      ""batchNo"": ""string or null"",
      ""expiryDate"": ""YYYY-MM-DD or null"",
      ""qty"": 1.0,
      ""unit"": ""string or null"",
      ""rate"": 0.0,
      ""discountPct"": 0.0,
      ""discountAmt"": 0.0,
      ""taxPct"": 0.0,
      ""taxAmt"": 0.0,
      ""amount"": 0.0
    }
  ],
  ""subTotal"": 0.0,
  ""totalDiscount"": 0.0,
  ""totalTax"": 0.0,
  ""grandTotal"": 0.0,
  ""roundOff"": 0.0
}

Rules:
- Extract ALL line items from the invoice table without omission.
- For Indian GST invoices: combine CGST+SGST into taxPct or use IGST.
- Dates must strictly be in YYYY-MM-DD format.
- Numbers must be numeric decimals (no currency symbols).
- If a field is not found or cannot be determined, use null.";

        /// <summary>
        /// The keys here are deserialized by Newtonsoft into VendorInvoiceTemplate in
        /// ParseTemplateJson. The layoutType and multiLineDescAction strings it offers
        /// ("multi_row_item", "thermal_receipt", "append_name") are the same literals that
        /// CloneAndNormalizeTemplate and GenerateTemplateFromBytesAsync compare against, so wording
        /// changes must be made in both places. Column indices are requested 1-based.
        /// GenerateTemplateFromBytesAsync appends OCR lines and, when repairing, the dry-run errors
        /// to this text.
        /// </summary>
        public const string TEMPLATE_GENERATION_PROMPT = @"You are an expert invoice template layout engineer.
Analyze this invoice image/document and determine the layout rules needed to parse future invoices from this supplier offline.

Return ONLY a valid JSON object matching this schema (no markdown, no backticks, no comments):
{
  ""templateName"": ""Supplier Name"",
  ""vendorName"": ""Supplier Name"",
  ""vendorGstin"": ""GSTIN or Tax ID if found, else null"",
  ""supplierNameKeyword"": ""Label preceding supplier name (e.g. 'From:' or 'Vendor:') or null"",
  ""supplierNamePosition"": ""auto"",
  ""fallbackSupplierName"": ""Exact supplier name found at header"",
  ""invoiceNoKeyword"": ""Header anchor keyword for invoice number (e.g. 'INVOICE #', 'Invoice No', 'Bill No')"",
  ""invoiceNoPosition"": ""auto"",
  ""invoiceDateKeyword"": ""Header anchor keyword for date (e.g. 'ORDER DATE', 'Date', 'Invoice Date')"",
  ""datePosition"": ""auto"",
  ""dateFormat"": ""auto"",
  ""gstinKeyword"": ""Header anchor keyword for GSTIN (e.g. 'GSTIN', 'Tax ID', 'GST No')"",
  ""gstinPosition"": ""auto"",
  ""tableStartKeyword"": ""Primary table header text (e.g. 'Description of Goods', 'Ordered Service', 'Item Description')"",
  ""tableEndKeyword"": ""First anchor keyword marking end of line items table (e.g. 'Subtotal', 'Total', 'Grand Total')"",
  ""subTotalKeyword"": ""Anchor label for subtotal (e.g. 'Subtotal', 'Taxable Value')"",
  ""totalTaxKeyword"": ""Anchor label for total tax (e.g. 'Total Tax', 'Total GST', 'CGST+SGST')"",
  ""totalDiscountKeyword"": ""Anchor label for total discount or null"",
  ""grandTotalKeyword"": ""Anchor label for grand total (e.g. 'Total Due', 'Grand Total', 'Net Amount', 'Total')"",
  ""nameCol"": 1,
  ""nameColHeader"": ""Exact table header text for item description (e.g. 'Description', 'Item', 'Product')"",
  ""qtyCol"": 2,
  ""qtyColHeader"": ""Exact table header text for quantity (e.g. 'Qty', 'Quantity')"",
  ""rateCol"": 3,
  ""rateColHeader"": ""Exact table header text for unit price/rate (e.g. 'Rate', 'Item Price', 'Unit Price')"",
  ""taxPctCol"": 4,
  ""taxPctColHeader"": ""Exact table header text for tax percentage (e.g. 'Tax %', 'GST %', 'VAT %') or null"",
  ""amountCol"": 5,
  ""amountColHeader"": ""Exact table header text for line total amount (e.g. 'Amount', 'Total', 'Item Total')"",
  ""decimalSeparator"": ""auto"",
  ""multiLineDescAction"": ""append_desc"",
  ""layoutType"": ""tabular"" | ""thermal_receipt"" | ""multi_row_item"" | ""qty_prefix_rows"" | ""stacked_label_value"",
  ""rowsPerItem"": 1
}

Rules:
- For multi-row layouts (e.g. Bioplex where item name & price are on line 1, qty on line 2, code on line 3): set layoutType to 'multi_row_item', rowsPerItem to 3, and leave column indices null.
- For thermal receipts or narrow tabular bills where product names wrap onto a second line (e.g. 58mm receipts like '1 Orange 1 400.00 448.00' followed by 'Powder' on the next line): set layoutType to 'thermal_receipt', rowsPerItem to 2, and multiLineDescAction to 'append_name'.
- For 2-row GST or qty-prefix formats (e.g. item name on row 1 and HSN/Qty/Rate/Amount or 'Qty. X Rate Amount' on row 2): set rowsPerItem to 2 and multiLineDescAction to 'append_name'.
- Column indices (nameCol, qtyCol, rateCol, taxPctCol, amountCol) are 1-based (first column in table is 1, second is 2, etc.).
- If a column does not exist on the invoice, set it to null.
- Identify exact anchor text as it visually appears on the invoice.
- Detect the true vendor/supplier name (not the buyer/customer).";

        /// <summary>
        /// One static logger for the class, used for backup-key fallbacks, OCR pre-extraction
        /// warnings and every caught exception.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Label for this extractor; the engine names written into results are built separately
        /// from the provider and model.
        /// </summary>
        public string Name => "Cloud Vision AI";

        /// <summary>
        /// A const concatenation, so it always carries the current INVOICE_EXTRACTION_PROMPT after
        /// its multi-page preamble. Only the Gemini multi-image call uses it.
        /// </summary>
        private const string MULTI_PAGE_PROMPT = @"These images are sequential pages/sections of a single continuous invoice/receipt (scanned or photographed in multiple shots with possible overlap).
Extract ALL unique line items in order, removing any duplicate rows captured across overlapping sections, and combine into a single invoice.
" + INVOICE_EXTRACTION_PROMPT;

        public async Task<ExtractedInvoiceData> ExtractFromMultipleFilesAsync(IEnumerable<string> filePaths)
        {
            // A null sequence becomes an empty list, and paths that do not exist are dropped
            // silently while the rest keep their order, e.g. [a.jpg, missing.png, b.jpg] becomes
            // [a.jpg, b.jpg].
            var filesList = filePaths?.Where(File.Exists).ToList() ?? new List<string>();
            if (filesList.Count == 0)
            {
                return new ExtractedInvoiceData { IsSuccessful = false, ErrorMessage = "No valid files provided for multi-page extraction." };
            }

            // A single surviving file goes through the single-file path, so it gets the plain
            // extraction prompt rather than the multi-page one.
            if (filesList.Count == 1)
            {
                return await ExtractFromFileAsync(filesList[0]).ConfigureAwait(false);
            }

            // Prepare multiple images/pdfs as byte chunks with mime types
            var imageParts = new List<(byte[] Data, string Mime)>();
            foreach (var path in filesList)
            {
                // Only .png and .pdf get their own MIME type; every other extension, including
                // .jpeg, .tif or none, is sent labelled image/jpeg. Lowercasing makes ".PNG"
                // match.
                string ext = Path.GetExtension(path).ToLowerInvariant();
                string mime;
                if (ext == ".png") mime = "image/png";
                else if (ext == ".pdf") mime = "application/pdf";
                else mime = "image/jpeg";
                // Every file is read fully into memory before any request is made, and a read
                // error here is not caught, so it reaches the caller.
                imageParts.Add((File.ReadAllBytes(path), mime));
            }

            var settings = AIPurchaseSettings.Instance;
            // A null provider defaults to Gemini, and any value other than "groq" (any case) also
            // goes to Gemini.
            string provider = settings.ActiveCloudProvider ?? "gemini";

            ExtractedInvoiceData result;
            if (string.Equals(provider, "groq", StringComparison.OrdinalIgnoreCase))
            {
                result = await ExtractMultipleWithGroqAsync(imageParts, settings.Groq).ConfigureAwait(false);
            }
            else
            {
                result = await ExtractMultipleWithGeminiAsync(imageParts, settings.Gemini).ConfigureAwait(false);
            }

            // The combined result records only the first surviving file as its source.
            result.SourceFilePath = filesList[0];
            return result;
        }

        private async Task<ExtractedInvoiceData> ExtractMultipleWithGeminiAsync(List<(byte[] Data, string Mime)> images, ProviderKeyConfig config)
        {
            // Keys are trimmed, so keys pasted with surrounding spaces still work, and a null key
            // counts as empty.
            string primaryKey = config.PrimaryApiKey?.Trim() ?? string.Empty;
            string backupKey = config.BackupApiKey?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(primaryKey) && string.IsNullOrWhiteSpace(backupKey))
            {
                return new ExtractedInvoiceData { IsSuccessful = false, ErrorMessage = "No Google Gemini API key configured. Please configure it in settings." };
            }

            // The primary key is preferred whenever it is non-blank; otherwise the backup key is
            // used for the first call.
            string keyToUse = !string.IsNullOrWhiteSpace(primaryKey) ? primaryKey : backupKey;
            var response = await CallGeminiMultiImageApiAsync(images, keyToUse, config.Model).ConfigureAwait(false);

            // A second attempt happens only when the first call used the primary key and a backup
            // exists; when the primary is blank the backup was already tried, so there is no
            // repeat call.
            if (!response.Success && !string.IsNullOrWhiteSpace(backupKey) && keyToUse == primaryKey)
            {
                _logger.Warn("Gemini primary key failed for multi-image ({0}). Attempting backup key...", response.Message);
                response = await CallGeminiMultiImageApiAsync(images, backupKey, config.Model).ConfigureAwait(false);
            }

            if (!response.Success)
            {
                return new ExtractedInvoiceData { IsSuccessful = false, ErrorMessage = response.Message, ExtractionEngineUsed = "Gemini (" + config.Model + ") Multi-Page" };
            }

            // The engine label carries the configured model and page count, e.g. model "m" with 3
            // images gives "Gemini (m) Multi-Page (3 pages)". It uses config.Model, not the
            // substituted model name.
            return ParseExtractedJson(response.RawJson, "Gemini (" + config.Model + ") Multi-Page (" + images.Count + " pages)");
        }

        /// <summary>
        /// All images travel in one request as inlineData parts after a single text part, so the
        /// model sees the prompt followed by the pages in file order. Exceptions are caught and
        /// reported in the tuple. A reply with no text still returns Success true with a null
        /// RawJson, which ParseExtractedJson turns into "{}" and an empty successful result.
        /// </summary>
        private async Task<(bool Success, string RawJson, string Message)> CallGeminiMultiImageApiAsync(List<(byte[] Data, string Mime)> images, string apiKey, string model)
        {
            try
            {
                // A blank model or exactly "gemini-2.0-flash" (any case) is replaced with
                // "gemini-1.5-flash"; any other name is passed through unchanged.
                string effectiveModel = !string.IsNullOrWhiteSpace(model) && !string.Equals(model, "gemini-2.0-flash", StringComparison.OrdinalIgnoreCase)
                                        ? model : "gemini-1.5-flash";
                // The API key goes in the key query parameter; the base URL comes from settings.
                string url = AIPurchaseSettings.Instance.GeminiApiBaseUrl + "/v1beta/models/" + effectiveModel + ":generateContent?key=" + apiKey;

                var partsList = new List<object>();
                partsList.Add(new { text = MULTI_PAGE_PROMPT });
                foreach (var img in images)
                {
                    partsList.Add(new
                    {
                        inlineData = new
                        {
                            mimeType = img.Mime,
                            data = Convert.ToBase64String(img.Data)
                        }
                    });
                }

                // responseMimeType asks Gemini for JSON output, and temperature 0.1 keeps the
                // answer close to deterministic for the same input.
                var payload = new
                {
                    contents = new[]
                    {
                        new
                        {
                            parts = partsList.ToArray()
                        }
                    },
                    generationConfig = new
                    {
                        responseMimeType = "application/json",
                        temperature = 0.1
                    }
                };

                using (var client = new HttpClient())
                {
                    // This allows 90 seconds, longer than the 60 used by the single-file calls. A
                    // timeout surfaces as an exception and lands in the catch below.
                    client.Timeout = TimeSpan.FromSeconds(90.0);
                    string json = JsonConvert.SerializeObject(payload);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var res = await client.PostAsync(url, content).ConfigureAwait(false);
                    string resBody = await res.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // On an HTTP error status the raw response body becomes the message, so the
                    // caller can log or show the provider's own error text.
                    if (!res.IsSuccessStatusCode)
                    {
                        return (false, null, string.Format("Gemini error ({0}): {1}", res.StatusCode, resBody));
                    }

                    var doc = JObject.Parse(resBody);
                    // The null-conditional chain takes only the first candidate's first part and
                    // yields null rather than throwing when any step is missing.
                    string rawJson = doc["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.ToString();
                    return (true, rawJson, null);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Gemini Multi-Image API call failed");
                return (false, null, ex.Message);
            }
        }

        /// <summary>
        /// Only the first image is sent, through the single-image Groq extraction with the plain
        /// prompt. From ExtractFromMultipleFilesAsync this method is only reached with two or more
        /// images, because zero and one file return earlier.
        /// </summary>
        private async Task<ExtractedInvoiceData> ExtractMultipleWithGroqAsync(List<(byte[] Data, string Mime)> images, ProviderKeyConfig config)
        {
            if (images.Count > 0)
            {
                return await ExtractWithGroqAsync(images[0].Data, images[0].Mime, config).ConfigureAwait(false);
            }
            return new ExtractedInvoiceData { IsSuccessful = false, ErrorMessage = "No images to extract." };
        }

        /// <summary>
        /// Extract structured invoice data from a raw image or PDF file on disk using configured Cloud Vision Provider.
        /// </summary>
        public async Task<ExtractedInvoiceData> ExtractFromFileAsync(string filePath)
        {
            // Every result from this method is a non-null object, so callers can read IsSuccessful
            // and ErrorMessage without null checks.
            if (!File.Exists(filePath))
            {
                return new ExtractedInvoiceData { IsSuccessful = false, ErrorMessage = "File not found: " + filePath };
            }

            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            byte[] fileBytes = File.ReadAllBytes(filePath);
            string mimeType = "image/jpeg";
            
            if (ext == ".png") mimeType = "image/png";
            else if (ext == ".pdf") mimeType = "application/pdf";

            // The dispatcher reads the active provider itself, so this path and the bytes-only
            // entry point behave the same.
            ExtractedInvoiceData result = await ExtractFromImageBytesAsync(fileBytes, mimeType).ConfigureAwait(false);
            // Set on failed results as well, since every provider path returns a non-null object.
            result.SourceFilePath = filePath;
            return result;
        }

        /// <summary>
        /// Core cloud vision engine dispatcher.
        /// </summary>
        public async Task<ExtractedInvoiceData> ExtractFromImageBytesAsync(byte[] fileBytes, string mimeType = "image/jpeg")
        {
            // Settings are read on every call, so a provider or key change takes effect on the
            // next extraction.
            var settings = AIPurchaseSettings.Instance;
            string provider = settings.ActiveCloudProvider ?? "gemini";
            if (string.Equals(provider, "groq", StringComparison.OrdinalIgnoreCase))
            {
                return await ExtractWithGroqAsync(fileBytes, mimeType, settings.Groq).ConfigureAwait(false);
            }
            
            // Default to Gemini
            return await ExtractWithGeminiAsync(fileBytes, mimeType, settings.Gemini).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads physical file from path and runs AI template generation with OCR text grounding.
        /// </summary>
        public async Task<(bool Success, VendorInvoiceTemplate Template, string ErrorMessage)> GenerateTemplateWithAiAsync(string filePath)
        {
            // A missing file fails before any OCR or network work is done.
            if (!File.Exists(filePath))
            {
                return (false, null, "File not found: " + filePath);
            }
            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            byte[] fileBytes = File.ReadAllBytes(filePath);
            string mimeType = "image/jpeg";
            if (ext == ".png") mimeType = "image/png";
            else if (ext == ".pdf") mimeType = "application/pdf";

            // Pre-extract offline text to ground AI parameters
            string ocrText = string.Empty;
            // An OCR failure is logged as a warning only: ocrText stays empty, so generation
            // continues without OCR lines in the prompt and without the dry-run checks.
            try
            {
                var offline = new OfflineWinRtOcrExtractor();
                // PDFs go through the offline extractor's full file path and its RawText; images
                // are recognized straight from the bytes already read.
                if (ext == ".pdf")
                {
                    var pdfData = await offline.ExtractFromFileAsync(filePath).ConfigureAwait(false);
                    ocrText = pdfData?.RawText ?? string.Empty;
                }
                else
                {
                    ocrText = await offline.RecognizeImageBytesAsync(fileBytes).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Could not pre-extract OCR text for grounded template generation: " + ex.Message);
            }

            // Both the image bytes and the OCR text are passed on, so the model sees the picture
            // while the dry-run checks use the text.
            return await GenerateTemplateFromBytesAsync(fileBytes, mimeType, ocrText).ConfigureAwait(false);
        }

        /// <summary>
        /// Generates a VendorInvoiceTemplate from raw image/PDF bytes by asking the AI to analyze the layout and coordinates.
        /// </summary>
        public async Task<(bool Success, VendorInvoiceTemplate Template, string ErrorMessage)> GenerateTemplateFromBytesAsync(byte[] fileBytes, string mimeType = "image/jpeg", string ocrText = null)
        {
            var settings = AIPurchaseSettings.Instance;
            string provider = settings.ActiveCloudProvider ?? "gemini";

            string promptToUse = TEMPLATE_GENERATION_PROMPT;
            if (!string.IsNullOrWhiteSpace(ocrText))
            {
                // Splitting on both '\r' and '\n' with RemoveEmptyEntries drops blank lines, so
                // the 100-line cap counts only non-empty lines; a 250-line OCR text contributes
                // its first 100 non-empty lines.
                var sampleLines = ocrText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Take(100);
                promptToUse += "\n\n=== EXTRACTED OCR TEXT FROM DOCUMENT (Sample Lines 1-100) ===\n" + string.Join("\n", sampleLines) + "\n=== END OCR TEXT ===";
            }

            // Remembers which key produced the accepted response so the repair request below uses
            // the same key.
            string activeKey = string.Empty;
            (bool Success, string RawJson, string Message) response;
            if (string.Equals(provider, "groq", StringComparison.OrdinalIgnoreCase))
            {
                string primaryKey = settings.Groq.PrimaryApiKey?.Trim() ?? string.Empty;
                string backupKey = settings.Groq.BackupApiKey?.Trim() ?? string.Empty;
                // The key choice matches the extract methods: primary if non-blank, otherwise
                // backup, and a blank result fails immediately.
                string keyToUse = !string.IsNullOrWhiteSpace(primaryKey) ? primaryKey : backupKey;
                if (string.IsNullOrWhiteSpace(keyToUse))
                {
                    return (false, null, "No Groq API key configured. Please configure it in AI Scanner Settings.");
                }
                activeKey = keyToUse;
                response = await CallGroqApiAsync(fileBytes, mimeType, keyToUse, settings.Groq.Model, promptToUse).ConfigureAwait(false);
                // The same single retry rule as extraction: the backup key is tried once, and only
                // when the failed call used the primary key.
                if (!response.Success && !string.IsNullOrWhiteSpace(backupKey) && keyToUse == primaryKey)
                {
                    activeKey = backupKey;
                    response = await CallGroqApiAsync(fileBytes, mimeType, backupKey, settings.Groq.Model, promptToUse).ConfigureAwait(false);
                }
            }
            else
            {
                string primaryKey = settings.Gemini.PrimaryApiKey?.Trim() ?? string.Empty;
                string backupKey = settings.Gemini.BackupApiKey?.Trim() ?? string.Empty;
                string keyToUse = !string.IsNullOrWhiteSpace(primaryKey) ? primaryKey : backupKey;
                if (string.IsNullOrWhiteSpace(keyToUse))
                {
                    return (false, null, "No Google Gemini API key configured. Please configure it in AI Scanner Settings.");
                }
                activeKey = keyToUse;
                response = await CallGeminiApiAsync(fileBytes, mimeType, keyToUse, settings.Gemini.Model, promptToUse).ConfigureAwait(false);
                if (!response.Success && !string.IsNullOrWhiteSpace(backupKey) && keyToUse == primaryKey)
                {
                    activeKey = backupKey;
                    response = await CallGeminiApiAsync(fileBytes, mimeType, backupKey, settings.Gemini.Model, promptToUse).ConfigureAwait(false);
                }
            }

            // A failed provider call ends here, and its message is returned as the error.
            if (!response.Success)
            {
                return (false, null, response.Message);
            }

            try
            {
                // A null template means the reply was blank; malformed JSON throws and is handled
                // by the catch at the end of this method.
                var tmpl = ParseTemplateJson(response.RawJson);
                if (tmpl == null)
                {
                    return (false, null, "Failed to parse template from AI response.");
                }

                // Without OCR text there is nothing to dry-run against, so the model's template is
                // returned after only the name and timestamp fill-ins below.
                if (!string.IsNullOrWhiteSpace(ocrText))
                {
                    var offline = new OfflineWinRtOcrExtractor();
                    var testData = new ExtractedInvoiceData();
                    // The offline parser applies the proposed template to the same OCR text, and
                    // the lines it produces are what the validation judges.
                    offline.ParseTextIntoInvoiceData(ocrText, testData, tmpl);

                    var validationErrors = ValidateTemplateDryRun(ocrText, testData, tmpl);
                    // Each message from ValidateTemplateDryRun counts as one error, so the number
                    // of messages is the score used to compare candidate templates.
                    bool needsRepair = validationErrors.Count > 0;

                    if (needsRepair && !string.IsNullOrWhiteSpace(activeKey))
                    {
                        // The repair prompt is the full original prompt, including the OCR lines,
                        // plus the dry-run error list and a thermal-receipt hint. Only one repair
                        // round is made.
                        string repairPrompt = promptToUse + "\n\nCRITICAL FIX: The initial template failed dry-run verification against the actual OCR text:\n- " + string.Join("\n- ", validationErrors) + "\n\nNOTE: If each item row starts with [S.No] [Name] [Qty] [Rate] [Amount] on one line and only the remainder of a long item name wraps onto the next line (like a 58mm thermal bill), DO NOT use 'multi_row_item' — instead set layoutType to 'thermal_receipt', multiLineDescAction to 'append_name', and tableStartKeyword to the full header token (e.g. 'SN Item'). Please return corrected JSON.";
                        
                        (bool Success, string RawJson, string Message) repairResp;
                        if (string.Equals(provider, "groq", StringComparison.OrdinalIgnoreCase))
                            repairResp = await CallGroqApiAsync(fileBytes, mimeType, activeKey, settings.Groq.Model, repairPrompt).ConfigureAwait(false);
                        else
                            repairResp = await CallGeminiApiAsync(fileBytes, mimeType, activeKey, settings.Gemini.Model, repairPrompt).ConfigureAwait(false);

                        // A failed repair call, or a reply that parses to null, keeps the first
                        // template without any error. A repair reply that throws while parsing
                        // reaches the outer catch and fails the whole generation.
                        if (repairResp.Success)
                        {
                            var repTmpl = ParseTemplateJson(repairResp.RawJson);
                            if (repTmpl != null)
                            {
                                var repData = new ExtractedInvoiceData();
                                offline.ParseTextIntoInvoiceData(ocrText, repData, repTmpl);
                                var repErrors = ValidateTemplateDryRun(ocrText, repData, repTmpl);

                                // The repaired template is adopted if it has fewer errors or
                                // yields more lines. For example, 2 errors and 5 lines before
                                // against 2 errors and 7 lines after adopts the repair.
                                if (repErrors.Count < validationErrors.Count || (repData.Lines != null && repData.Lines.Count > (testData.Lines?.Count ?? 0)))
                                {
                                    tmpl = repTmpl;
                                    testData = repData;
                                    validationErrors = repErrors;
                                }
                            }
                        }
                    }

                    // The normalized clone is built from whichever template won so far, and the
                    // input template is left unchanged.
                    var autoNormalizedTmpl = CloneAndNormalizeTemplate(tmpl, ocrText);
                    var autoData = new ExtractedInvoiceData();
                    offline.ParseTextIntoInvoiceData(ocrText, autoData, autoNormalizedTmpl);
                    var autoErrors = ValidateTemplateDryRun(ocrText, autoData, autoNormalizedTmpl);

                    int testTotalNameLen = testData.Lines?.Sum(l => (l.Name ?? string.Empty).Length) ?? 0;
                    int autoTotalNameLen = autoData.Lines?.Sum(l => (l.Name ?? string.Empty).Length) ?? 0;
                    // The normalized clone wins on fewer errors, on more lines, or on an error tie
                    // with longer total name text. For example, 0 errors each and names totalling
                    // 80 against 95 characters picks the clone.
                    bool useAutoNormalized = autoErrors.Count < validationErrors.Count ||
                                            (autoData.Lines != null && autoData.Lines.Count > (testData.Lines?.Count ?? 0)) ||
                                            (autoErrors.Count == validationErrors.Count && autoTotalNameLen > testTotalNameLen);

                    if (useAutoNormalized)
                    {
                        tmpl = autoNormalizedTmpl;
                    }
                    else if (autoNormalizedTmpl.RowsPerItem.GetValueOrDefault(1) >= 2 && tmpl.RowsPerItem.GetValueOrDefault(1) < 2)
                    {
                        // Apply appends of descriptions for thermal wrapping configurations
                        tmpl.RowsPerItem = autoNormalizedTmpl.RowsPerItem;
                        // Only the row count and the append action are copied; layout type,
                        // keywords and columns stay as the model gave them.
                        tmpl.MultiLineDescAction = "append_name";
                    }
                }

                // The ?? fallback replaces only a null VendorName, so an empty VendorName leaves
                // both names empty after these two steps.
                if (string.IsNullOrWhiteSpace(tmpl.TemplateName))
                {
                    tmpl.TemplateName = tmpl.VendorName ?? "AI Generated Template";
                }
                if (string.IsNullOrWhiteSpace(tmpl.VendorName))
                {
                    tmpl.VendorName = tmpl.TemplateName;
                }
                // The "o" format writes an ISO 8601 round-trip timestamp in UTC.
                tmpl.UpdatedAt = DateTime.UtcNow.ToString("o");

                return (true, tmpl, null);
            }
            catch (Exception ex)
            {
                // The raw model reply is logged so the failing JSON can be inspected.
                _logger.Error(ex, "Failed to deserialize AI-generated template JSON: " + response.RawJson);
                return (false, null, "Failed to parse AI template: " + ex.Message);
            }
        }

        /// <summary>
        /// Extracts clean JSON from markdown blocks or conversational response.
        /// </summary>
        private static VendorInvoiceTemplate ParseTemplateJson(string rawJson)
        {
            // A blank reply returns null rather than throwing, which the caller reports as a parse
            // failure.
            if (string.IsNullOrWhiteSpace(rawJson)) return null;
            string trim = rawJson.Trim();
            // A leading "```json" or "```" fence and a trailing "```" are removed, e.g.
            // "```json\n{...}\n```" becomes "{...}" after the final trim.
            if (trim.StartsWith("```json")) trim = trim.Substring(7);
            if (trim.StartsWith("```")) trim = trim.Substring(3);
            if (trim.EndsWith("```")) trim = trim.Substring(0, trim.Length - 3);
            trim = trim.Trim();

            // Handles replies wrapped as {"template": {...}}. The check is only a substring test,
            // so any failure in unwrapping is swallowed and direct deserialization is tried
            // instead.
            if (trim.Contains("\"template\"") && trim.Contains("\"vendorName\""))
            {
                try
                {
                    var dyn = JsonConvert.DeserializeObject<Dictionary<string, object>>(trim);
                    if (dyn != null && dyn.ContainsKey("template"))
                    {
                        // The inner value is serialized back to a JSON string so it can be
                        // deserialized into the typed template.
                        string innerTmplJson = JsonConvert.SerializeObject(dyn["template"]);
                        return JsonConvert.DeserializeObject<VendorInvoiceTemplate>(innerTmplJson);
                    }
                }
                catch { }
            }

            // Unlike the unwrap attempt, errors here are not caught and reach the caller's catch
            // block.
            return JsonConvert.DeserializeObject<VendorInvoiceTemplate>(trim);
        }

        // ---------------------------------------------------------
        // Google Gemini Vision Implementation
        // ---------------------------------------------------------
        private async Task<ExtractedInvoiceData> ExtractWithGeminiAsync(byte[] fileBytes, string mimeType, ProviderKeyConfig config)
        {
            // Key handling matches the multi-image Gemini path: trimmed keys, primary preferred,
            // and one backup retry after a failed primary call.
            string primaryKey = config.PrimaryApiKey?.Trim() ?? string.Empty;
            string backupKey = config.BackupApiKey?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(primaryKey) && string.IsNullOrWhiteSpace(backupKey))
            {
                return new ExtractedInvoiceData { IsSuccessful = false, ErrorMessage = "No Google Gemini API key configured. Please configure it in settings." };
            }

            string keyToUse = !string.IsNullOrWhiteSpace(primaryKey) ? primaryKey : backupKey;
            // Always sends the invoice extraction prompt; template generation calls
            // CallGeminiApiAsync directly with its own prompt.
            var response = await CallGeminiApiAsync(fileBytes, mimeType, keyToUse, config.Model, INVOICE_EXTRACTION_PROMPT).ConfigureAwait(false);

            // Integrate backup key if primary key fails
            if (!response.Success && !string.IsNullOrWhiteSpace(backupKey) && keyToUse == primaryKey)
            {
                _logger.Warn("Gemini primary key failed ({0}). Attempting backup key...", response.Message);
                response = await CallGeminiApiAsync(fileBytes, mimeType, backupKey, config.Model, INVOICE_EXTRACTION_PROMPT).ConfigureAwait(false);
            }

            if (!response.Success)
            {
                // The failure result still names the engine, so users can see which provider and
                // model failed.
                return new ExtractedInvoiceData { IsSuccessful = false, ErrorMessage = response.Message, ExtractionEngineUsed = "Gemini (" + config.Model + ")" };
            }

            // Parse errors are reported in the returned data rather than thrown.
            return ParseExtractedJson(response.RawJson, "Gemini (" + config.Model + ")");
        }

        /// <summary>
        /// Sends one text part and one inline file part. Unlike the multi-image call, a blank reply
        /// is reported as a failure, which lets callers move on to the backup key.
        /// </summary>
        private async Task<(bool Success, string RawJson, string Message)> CallGeminiApiAsync(byte[] fileBytes, string mimeType, string apiKey, string model, string prompt = INVOICE_EXTRACTION_PROMPT)
        {
            try
            {
                // The same substitution rule as the multi-image call: a blank model or
                // "gemini-2.0-flash" becomes "gemini-1.5-flash".
                string effectiveModel = !string.IsNullOrWhiteSpace(model) && !string.Equals(model, "gemini-2.0-flash", StringComparison.OrdinalIgnoreCase)
                                        ? model : "gemini-1.5-flash";
                string url = AIPurchaseSettings.Instance.GeminiApiBaseUrl + "/v1beta/models/" + effectiveModel + ":generateContent?key=" + apiKey;

                // Base64 grows the data by about a third, e.g. a 3 MB scan becomes about 4 MB of
                // request text.
                string base64Data = Convert.ToBase64String(fileBytes);

                var payload = new
                {
                    contents = new[]
                    {
                        new
                        {
                            parts = new object[]
                            {
                                new { text = prompt },
                                new
                                {
                                    inlineData = new
                                    {
                                        mimeType = mimeType,
                                        data = base64Data
                                    }
                                }
                            }
                        }
                    },
                    generationConfig = new
                    {
                        responseMimeType = "application/json",
                        temperature = 0.1
                    }
                };

                using (var client = new HttpClient())
                {
                    // A 60-second limit; when it expires, the exception is caught below and
                    // reported as a failure.
                    client.Timeout = TimeSpan.FromSeconds(60.0);
                    string json = JsonConvert.SerializeObject(payload);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var resp = await client.PostAsync(url, content).ConfigureAwait(false);
                    string respStr = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                    // Non-success statuses return the status code and body as the message, with no
                    // RawJson.
                    if (!resp.IsSuccessStatusCode)
                    {
                        return (false, null, string.Format("Gemini API error ({0}): {1}", resp.StatusCode, respStr));
                    }

                    var jo = JObject.Parse(respStr);
                    // The reply text is taken from the first candidate's first part; any missing
                    // step gives null.
                    string generatedText = jo["candidates"]?[0]?["content"]?["parts"]?[0]?["text"]?.ToString();

                    // A blank reply counts as a failure, so the backup key is tried when it
                    // exists.
                    if (string.IsNullOrWhiteSpace(generatedText))
                    {
                        return (false, null, "Empty response from Gemini vision model.");
                    }

                    return (true, generatedText, null);
                }
            }
            catch (Exception ex)
            {
                // All exceptions, including timeouts and JSON errors in the envelope, become a
                // failed tuple with a "Gemini exception" prefix.
                _logger.Error(ex, "Gemini extraction call failed");
                return (false, null, "Gemini exception: " + ex.Message);
            }
        }

        // ---------------------------------------------------------
        // Groq Llama Vision Implementation
        // ---------------------------------------------------------
        private async Task<ExtractedInvoiceData> ExtractWithGroqAsync(byte[] fileBytes, string mimeType, ProviderKeyConfig config)
        {
            // Groq uses the same key rules as Gemini: trimmed keys, primary preferred, and one
            // backup retry.
            string primaryKey = config.PrimaryApiKey?.Trim() ?? string.Empty;
            string backupKey = config.BackupApiKey?.Trim() ?? string.Empty;

            if (string.IsNullOrWhiteSpace(primaryKey) && string.IsNullOrWhiteSpace(backupKey))
            {
                return new ExtractedInvoiceData { IsSuccessful = false, ErrorMessage = "No Groq API key configured. Please configure it in settings." };
            }

            string keyToUse = !string.IsNullOrWhiteSpace(primaryKey) ? primaryKey : backupKey;
            var response = await CallGroqApiAsync(fileBytes, mimeType, keyToUse, config.Model, INVOICE_EXTRACTION_PROMPT).ConfigureAwait(false);

            if (!response.Success && !string.IsNullOrWhiteSpace(backupKey) && keyToUse == primaryKey)
            {
                // This warning omits the failure message, unlike the Gemini warnings.
                _logger.Warn("Groq primary key failed. Attempting backup key...");
                response = await CallGroqApiAsync(fileBytes, mimeType, backupKey, config.Model, INVOICE_EXTRACTION_PROMPT).ConfigureAwait(false);
            }

            if (!response.Success)
            {
                return new ExtractedInvoiceData { IsSuccessful = false, ErrorMessage = response.Message, ExtractionEngineUsed = "Groq (" + config.Model + ")" };
            }

            return ParseExtractedJson(response.RawJson, "Groq (" + config.Model + ")");
        }

        /// <summary>
        /// Uses the OpenAI-style chat completions route, with the file sent as a base64 data URL
        /// inside an image_url part and the key sent as a Bearer token.
        /// </summary>
        private async Task<(bool Success, string RawJson, string Message)> CallGroqApiAsync(byte[] fileBytes, string mimeType, string apiKey, string model, string prompt = INVOICE_EXTRACTION_PROMPT)
        {
            try
            {
                // Only a blank model is replaced; there is no name substitution as in the Gemini
                // calls.
                string effectiveModel = !string.IsNullOrWhiteSpace(model) ? model : "llama-3.2-90b-vision-preview";
                string url = AIPurchaseSettings.Instance.GroqApiBaseUrl + "/openai/v1/chat/completions";

                string base64Data = Convert.ToBase64String(fileBytes);
                // The extension-based MIME type is embedded as is, so a PDF is sent as a
                // data:application/pdf URL.
                string dataUrl = "data:" + mimeType + ";base64," + base64Data;

                // response_format json_object asks for a JSON reply, temperature 0.1 keeps it
                // steady, and max_tokens caps the reply at 4096 tokens.
                var payload = new
                {
                    model = effectiveModel,
                    messages = new[]
                    {
                        new
                        {
                            role = "user",
                            content = new object[]
                            {
                                new { type = "text", text = prompt },
                                new { type = "image_url", image_url = new { url = dataUrl } }
                            }
                        }
                    },
                    response_format = new { type = "json_object" },
                    temperature = 0.1,
                    max_tokens = 4096
                };

                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(60.0);
                    // The Groq key travels in the Authorization header, while the Gemini calls put
                    // it in the URL.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

                    string json = JsonConvert.SerializeObject(payload);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    var resp = await client.PostAsync(url, content).ConfigureAwait(false);
                    string respStr = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!resp.IsSuccessStatusCode)
                    {
                        return (false, null, string.Format("Groq API error ({0}): {1}", resp.StatusCode, respStr));
                    }

                    var jo = JObject.Parse(respStr);
                    // The reply text is the first choice's message content; a blank value is
                    // treated as a failure below.
                    string generatedText = jo["choices"]?[0]?["message"]?["content"]?.ToString();

                    if (string.IsNullOrWhiteSpace(generatedText))
                    {
                        return (false, null, "Empty response from Groq vision model.");
                    }

                    return (true, generatedText, null);
                }
            }
            catch (Exception ex)
            {
                // Exceptions become a failed tuple with a "Groq exception" prefix instead of being
                // thrown.
                _logger.Error(ex, "Groq extraction call failed");
                return (false, null, "Groq exception: " + ex.Message);
            }
        }

        // ---------------------------------------------------------
        // Safe JSON Parser & Row Tabulation
        // ---------------------------------------------------------
        public static ExtractedInvoiceData ParseExtractedJson(string rawJson, string engineName)
        {
            // RawText keeps the model's unmodified reply, so it is available even when parsing
            // fails. This method never throws.
            var result = new ExtractedInvoiceData { ExtractionEngineUsed = engineName, RawText = rawJson };

            try
            {
                // JObject.Parse throws if the cleaned text is not a JSON object, e.g. a top-level
                // array, and that lands in the catch.
                string clean = CleanJsonString(rawJson);
                var jo = JObject.Parse(clean);

                // Header Mapping
                result.Header.SupplierName = jo["supplierName"]?.ToString();
                // Only the GSTIN is uppercased and trimmed; the other header strings are stored
                // exactly as the model returned them.
                result.Header.SupplierGstin = jo["supplierGstin"]?.ToString()?.ToUpperInvariant()?.Trim();
                result.Header.SupplierAddress = jo["supplierAddress"]?.ToString();
                result.Header.SupplierPhone = jo["supplierPhone"]?.ToString();
                result.Header.InvoiceNo = jo["invoiceNo"]?.ToString();

                DateTime dt;
                // DateTime.TryParse uses the current culture; a missing or unparsable date leaves
                // the header date unassigned.
                if (DateTime.TryParse(jo["invoiceDate"]?.ToString(), out dt)) result.Header.InvoiceDate = dt;
                if (DateTime.TryParse(jo["dueDate"]?.ToString(), out dt)) result.Header.DueDate = dt;

                // SafeDecimal turns a missing, null or non-numeric total into 0.
                result.Header.SubTotal = SafeDecimal(jo["subTotal"]);
                result.Header.TotalDiscount = SafeDecimal(jo["totalDiscount"]);
                result.Header.TotalTax = SafeDecimal(jo["totalTax"]);
                result.Header.RoundOff = SafeDecimal(jo["roundOff"]);
                result.Header.GrandTotal = SafeDecimal(jo["grandTotal"]);

                // Line Items Mapping
                JArray items = jo["items"] as JArray;
                // A missing or non-array items value leaves the line list empty but still marks
                // the result successful.
                if (items != null)
                {
                    int row = 1;
                    foreach (JToken item in items)
                    {
                        // A missing or zero qty becomes 1; a fractional qty such as 0.5 kg or a
                        // negative return qty is kept. Row numbers are 1-based in array order.
                        decimal qty = SafeDecimal(item["qty"]);
                        // Text fields are trimmed, and a missing or null unit becomes "PCS".
                        var line = new ExtractedInvoiceLine
                        {
                            RowNumber = row++,
                            Name = item["name"]?.ToString()?.Trim(),
                            Description = item["description"]?.ToString()?.Trim(),
                            HsnCode = item["hsnCode"]?.ToString()?.Trim(),
                            Barcode = item["barcode"]?.ToString()?.Trim(),
                            BatchNo = item["batchNo"]?.ToString()?.Trim(),
                            Qty = qty != 0m ? qty : 1m,
                            Unit = item.Value<string>("unit")?.Trim() ?? "PCS",
                            Rate = SafeDecimal(item["rate"]),
                            DiscountPct = SafeDecimal(item["discountPct"]),
                            DiscountAmt = SafeDecimal(item["discountAmt"]),
                            TaxPct = SafeDecimal(item["taxPct"]),
                            TaxAmt = SafeDecimal(item["taxAmt"]),
                            Amount = SafeDecimal(item["amount"])
                        };

                        // The offline extractor's expiry parser is tried first, then the general
                        // DateTime.TryParse; if both fail, ExpiryDate is left unset.
                        string expStr = item["expiryDate"]?.ToString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(expStr))
                        {
                            DateTime parsedExp;
                            if (OfflineWinRtOcrExtractor.TryParseExpiryDate(expStr, out parsedExp) || DateTime.TryParse(expStr, out parsedExp))
                            {
                                line.ExpiryDate = parsedExp;
                            }
                        }

                        // Runs for every line after the JSON fields and any expiry date have been
                        // assigned.
                        OfflineWinRtOcrExtractor.ExtractInlineBatchAndExpiry(line);

                        // An amount is derived only when the model gave none (0) and the rate is
                        // positive, e.g. qty 3, rate 40, amount 0; the line's own
                        // RecalculateAmount supplies the value.
                        if (line.Amount == 0m && line.Rate > 0m)
                        {
                            line.RecalculateAmount();
                        }

                        result.Lines.Add(line);
                    }
                }

                // Success means only that the JSON parsed; the lines and totals are not
                // cross-checked here.
                result.IsSuccessful = true;
                return result;
            }
            catch (Exception ex)
            {
                // The full raw reply is logged alongside the exception.
                _logger.Error(ex, "Error parsing invoice JSON: {0}", rawJson);
                result.IsSuccessful = false;
                result.ErrorMessage = "Failed to parse extracted invoice data: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// A null or blank reply becomes "{}", which parses to an empty object and so gives a
        /// successful result with no lines.
        /// </summary>
        private static string CleanJsonString(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "{}";
            string trim = raw.Trim();

            // Strip markdown backticks
            if (trim.StartsWith("```"))
            {
                // With a leading fence, the first line ("```json" or "```") is dropped when a
                // newline follows it, and a trailing fence is cut off.
                int firstLine = trim.IndexOf('\n');
                if (firstLine > 0) trim = trim.Substring(firstLine + 1);
                if (trim.EndsWith("```")) trim = trim.Substring(0, trim.Length - 3);
            }

            // Extract first brace ... last brace
            int brace = trim.IndexOf('{');
            // Keeping only the text from the first '{' to the last '}' removes any surrounding
            // prose. For example, "Here it is: {...} Thanks" becomes "{...}", and a one-line
            // "```{...}```" is also reduced to "{...}".
            int lastBrace = trim.LastIndexOf('}');
            if (brace >= 0 && lastBrace > brace)
            {
                trim = trim.Substring(brace, lastBrace - brace + 1);
            }

            // If no braces are found, the text is returned as is and JObject.Parse then fails in
            // the caller.
            return trim.Trim();
        }

        /// <summary>
        /// Parses the token's string form with decimal.TryParse in the current culture, e.g.
        /// "12.50" gives 12.50. A missing token, a JSON null (which prints as empty) or text such
        /// as "Rs 12" gives 0.
        /// </summary>
        private static decimal SafeDecimal(JToken token)
        {
            if (token == null) return 0m;
            decimal val;
            if (decimal.TryParse(token.ToString(), out val)) return val;
            return 0m;
        }

        /// <summary>
        /// Performs a dry-run of a proposed vendor template against extracted OCR text to ensure correctness.
        /// </summary>
        public static List<string> ValidateTemplateDryRun(string ocrText, ExtractedInvoiceData testData, VendorInvoiceTemplate tmpl)
        {
            // Returns one message per failed check, and an empty list means the template passed.
            // Callers compare candidate templates by the count of messages.
            var result = new List<string>();
            // Zero lines give a single message and skip the other checks.
            if (testData == null || testData.Lines == null || testData.Lines.Count == 0)
            {
                result.Add("Zero line items were extracted with the proposed template.");
                return result;
            }

            // Check for pure numbers in name (shifted columns)
            int pureNumberCount = testData.Lines.Count(l => System.Text.RegularExpressions.Regex.IsMatch((l.Name ?? string.Empty).Trim(), @"^[\d,]+(?:\.\d+)?$"));
            // A threshold of 30% of the lines, rounded up: with 10 lines, 3 pure-number names are
            // flagged; with 1 line, ceiling(0.3) = 1, so one is enough. The pattern accepts
            // "1,250.00" but not "12A".
            if (pureNumberCount > 0 && pureNumberCount >= Math.Ceiling(testData.Lines.Count * 0.3))
            {
                result.Add(string.Format("{0} of {1} item names are pure numbers (column shift detected).", pureNumberCount, testData.Lines.Count));
            }

            // Check for a number at the end of the name (e.g. "Orange 1")
            int spaceNumberSuffixCount = testData.Lines.Count(l => 
                System.Text.RegularExpressions.Regex.IsMatch((l.Name ?? string.Empty).Trim(), @"\s+\d+$") &&
                l.Qty > 1m && l.Rate > 0m && l.Amount > 0m &&
                Math.Abs(l.Qty * l.Rate - l.Amount) > l.Rate * 0.5m);
            // A line is counted when its name ends in a space and digits, qty > 1, rate and amount
            // are positive, and qty × rate misses the amount by more than half a rate. For
            // example, "Orange 1" with qty 2, rate 400 and amount 448 gives 800 − 448 = 352 > 200,
            // so it is counted.
            if (spaceNumberSuffixCount > 0)
            {
                result.Add(string.Format("{0} item(s) have the quantity suffixed to the item name while S.No was misread as Qty.", spaceNumberSuffixCount));
            }

            // Check total align
            decimal totalLineAmt = testData.Lines.Sum(l => l.Amount);
            // Missing header totals count as 0, which can switch off the totals check below.
            decimal docSubTotal = testData.Header?.SubTotal ?? 0m;
            decimal docGrandTotal = testData.Header?.GrandTotal ?? 0m;

            // The totals check runs only when the lines sum above zero and the document has a
            // positive subtotal or grand total.
            if (totalLineAmt > 0m && (docSubTotal > 0m || docGrandTotal > 0m))
            {
                // A 15% tolerance: with a subtotal of 1000, a line sum from 850 to 1150 passes. A
                // sum of 800 passes only if it is within 15% of the grand total.
                bool matchesSub = docSubTotal > 0m && Math.Abs(totalLineAmt - docSubTotal) <= docSubTotal * 0.15m;
                bool matchesGrand = docGrandTotal > 0m && Math.Abs(totalLineAmt - docGrandTotal) <= docGrandTotal * 0.15m;

                if (!matchesSub && !matchesGrand)
                {
                    result.Add(string.Format("Sum of extracted line amounts ({0:0.00}) does not match invoice Subtotal ({1:0.00}) or Grand Total ({2:0.00}). Some items were skipped or misparsed.", totalLineAmt, docSubTotal, docGrandTotal));
                }
            }

            return result;
        }

        /// <summary>
        /// Normalizes a template to correctly parse common complex layouts like 2-row wrapping thermal receipts.
        /// </summary>
        public static VendorInvoiceTemplate CloneAndNormalizeTemplate(VendorInvoiceTemplate source, string ocrText = null)
        {
            // A null source gives a new default template rather than null.
            if (source == null) return new VendorInvoiceTemplate();
            // A JSON round trip makes a deep copy, so the template passed in is never changed by
            // the normalization below.
            var tmpl = JsonConvert.DeserializeObject<VendorInvoiceTemplate>(JsonConvert.SerializeObject(source));

            bool thermalWrapDetected = false;
            if (!string.IsNullOrWhiteSpace(ocrText))
            {
                var lines = ocrText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Scans each adjacent pair of non-empty lines and stops at the first pair that
                // matches, so at least two non-empty OCR lines are needed.
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    string tL = lines[i].Trim();
                    string nL = lines[i + 1].Trim();
                    // Check if current line matches a complete item row (SN Name Qty Rate Amount)
                    // and the next line is a simple textual continuation (no financial totals or tax rows)
                    if (System.Text.RegularExpressions.Regex.IsMatch(tL, @"^\d{1,3}\s+[A-Za-z0-9].*?\s+[\d,]+[\._]\d{2}$") &&
                        System.Text.RegularExpressions.Regex.IsMatch(nL, @"^[A-Za-z][A-Za-z0-9\s%(),\-\/\.]{1,30}$") &&
                        !System.Text.RegularExpressions.Regex.IsMatch(nL, @"^\s*(?:sub\s*total|total|grand\s*total|igst|cgst|sgst|thank\s*you|authorised|bank|account|terms)", System.Text.RegularExpressions.RegexOptions.IgnoreCase) &&
                        !System.Text.RegularExpressions.Regex.IsMatch(nL, @"^(?:brand:|country|color:|size:|mfg:|exp:|batch:)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        // Matches pairs such as "1 Orange 1 400.00 448.00" then "Powder". The
                        // first line must start with a 1 to 3 digit number and end with an amount
                        // with two decimals ('.' or '_'). The next line must start with a letter,
                        // be 2 to 31 characters, and not start with a total, tax, footer or
                        // attribute label.
                        thermalWrapDetected = true;
                        break;
                    }
                }
            }

            // Normalize layout type from AI or fallback check
            if (string.Equals(tmpl.LayoutType, "multi_row_item", StringComparison.OrdinalIgnoreCase))
            {
                // Every multi_row_item template becomes a two-row thermal_receipt that appends to
                // the name, whatever the OCR shows; an AI rowsPerItem of 3 becomes 2.
                tmpl.LayoutType = "thermal_receipt";
                tmpl.RowsPerItem = 2;
                tmpl.MultiLineDescAction = "append_name";
            }
            else if (string.Equals(tmpl.LayoutType, "thermal_receipt", StringComparison.OrdinalIgnoreCase) || thermalWrapDetected)
            {
                // The row count is raised to 2 only when a wrapped row was actually found in the
                // OCR text; a thermal_receipt with no detected wrap keeps its row count but still
                // appends to the name.
                if (thermalWrapDetected && tmpl.RowsPerItem.GetValueOrDefault(1) < 2)
                {
                    tmpl.RowsPerItem = 2;
                }
                tmpl.MultiLineDescAction = "append_name";
            }
            else if (tmpl.RowsPerItem.GetValueOrDefault(1) >= 2)
            {
                // Any other layout with two or more rows per item also switches to appending the
                // extra rows to the name.
                tmpl.MultiLineDescAction = "append_name";
            }

            // Normalize table keyword if it is ambiguous or incorrectly guessed
            if (string.Equals(tmpl.TableStartKeyword?.Trim(), "Item", StringComparison.OrdinalIgnoreCase))
            {
                // A bare "Item" start keyword (any case, trimmed) is replaced with "SN"; every
                // other keyword is kept.
                tmpl.TableStartKeyword = "SN";
            }

            // The returned clone is a new object, so the caller decides whether to adopt it.
            return tmpl;
        }
    }
}
