/*
 * Contract for invoice extractors that asynchronously turn a file path, or raw image bytes with a
 * MIME type, into ExtractedInvoiceData.
 */
using AIPurchaseEntry.Models;
using System.Threading.Tasks;

namespace AIPurchaseEntry.Extraction
{
    public interface IInvoiceExtractor
    {
        string Name { get; }
        Task<ExtractedInvoiceData> ExtractFromFileAsync(string filePath);
        Task<ExtractedInvoiceData> ExtractFromImageBytesAsync(byte[] imageBytes, string format = "image/jpeg");
    }
}
