/*
 * Tests VendorTemplateService against its own JSON file in a fresh temp folder for each test
 * instance, which Dispose removes. A service opened on an absent file starts from four seeded
 * templates. Saves are written through to the file, so a second service on the same path sees
 * them. Item aliases and export and import are keyed by vendor.
 */
using System;
using System.IO;
using AIPurchaseEntry.Templates;
using Xunit;

namespace AIPurchaseEntry.Tests
{
    public class VendorTemplateTests : IDisposable
    {
        /// <summary>
        /// Only the path is built here, so constructing a service must create the folder, or
        /// Dispose would throw.
        /// </summary>
        private readonly string _file = Path.Combine(Path.GetTempPath(), "templates_" + Guid.NewGuid().ToString("N"), "templates.json");

        public void Dispose() => Directory.Delete(Path.GetDirectoryName(_file), true);

        [Fact]
        public void TemplatesAreSavedFoundDeletedAndResetToTheSeeds()
        {
            var service = new VendorTemplateService(_file);
            Assert.Equal(4, service.GetAllTemplates().Count);

            service.SaveTemplate(new VendorInvoiceTemplate { TemplateName = "Acme Bulk", VendorName = "Acme Traders", VendorId = 7, NameCol = 2 });
            service.SaveTemplate(new VendorInvoiceTemplate { TemplateName = "North", FallbackSupplierName = "North Supply" });

            // A new service reads what the first one wrote.
            var reloaded = new VendorTemplateService(_file);
            // Lookup works by vendor id, by template name without regard to case, and by a
            // supplier name containing a template's FallbackSupplierName; an unknown vendor gives
            // null.
            Assert.Equal(2, reloaded.GetTemplate(vendorId: 7).NameCol);
            Assert.Equal("Acme Traders", reloaded.GetTemplate(templateName: "acme bulk").VendorName);
            Assert.Equal("North Supply", reloaded.GetTemplate("North Supply Pvt Ltd").VendorName);
            Assert.Null(reloaded.GetTemplate("Unknown Vendor"));

            // A file that cannot be read at load is not overwritten by a later save.
            VendorTemplateService unread;
            // The exclusive lock makes the constructor's read fail.
            using (File.Open(_file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                unread = new VendorTemplateService(_file);
            }
            unread.SaveTemplate(new VendorInvoiceTemplate { VendorName = "Late Vendor" });
            Assert.Equal(2, new VendorTemplateService(_file).GetTemplate(vendorId: 7).NameCol);

            // Deleting by vendor name returns true once, and false when nothing is left to match.
            Assert.True(reloaded.DeleteTemplate("Acme Traders", null, null));
            Assert.Null(reloaded.GetTemplate(vendorId: 7));
            Assert.False(reloaded.DeleteTemplate("Acme Traders", null, null));

            // Reset drops user templates and restores the seeds, such as the Bioplex date format.
            reloaded.ResetToDefaults();
            Assert.Null(reloaded.GetTemplate("North Supply"));
            Assert.Equal("DD.MM.YYYY", reloaded.GetTemplate("Bioplex").DateFormat);

            // A bare file name is kept in the current folder.
            string previousFolder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetDirectoryName(_file);
            try
            {
                // Constructing with a bare name creates the file at once in the current folder.
                new VendorTemplateService("bare.json");
                Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(_file), "bare.json")));
            }
            finally
            {
                Environment.CurrentDirectory = previousFolder;
            }
        }

        [Fact]
        public void ItemAliasesAreFoundByVendorIdNameOrAnyVendor()
        {
            var service = new VendorTemplateService(_file);
            service.SaveItemAlias(new VendorItemAlias { VendorId = 3, VendorName = "Acme", RawItemText = "GRN TEA 100G", ItemId = 42, MatchedName = "Green Tea" });

            // Raw text matches after trimming and without regard to case, the vendor name also
            // ignores case, and an alias is found even under another vendor name.
            Assert.Equal("Green Tea", service.GetItemAlias(" grn tea 100g ", null, 3).MatchedName);
            Assert.Equal("Green Tea", service.GetItemAlias("GRN TEA 100G", "ACME").MatchedName);
            Assert.Equal(42L, Convert.ToInt64(service.GetItemAlias("grn tea 100g", "Other").ItemId));
            Assert.Null(service.GetItemAlias("black tea", "Acme", 3));
        }

        [Fact]
        public void OneVendorIsExportedAndImportedBack()
        {
            var service = new VendorTemplateService(_file);
            service.SaveTemplate(new VendorInvoiceTemplate { VendorName = "Acme Traders", TableStartKeyword = "Description" });
            service.SaveItemAlias(new VendorItemAlias { VendorName = "Acme Traders", RawItemText = "GRN TEA", ItemId = 42 });

            // Exporting one vendor leaves out other vendors' templates, including the seeds.
            string json = service.ExportTemplatesJson("Acme Traders");
            Assert.DoesNotContain("Bioplex", json);

            service.ResetToDefaults("Acme Traders");
            // A template saved without a name is stored under a name built from the vendor name,
            // as this lookup shows, and the reset removes it.
            Assert.Null(service.GetTemplate(templateName: "name_acmetraders"));

            // Import reports one template and one alias and brings the template back, while
            // malformed JSON returns false.
            Assert.Equal((1, 1), service.ImportTemplatesDetailed(json));
            Assert.Equal("Description", service.GetTemplate("Acme Traders").TableStartKeyword);
            Assert.False(service.ImportTemplatesJson("{ broken"));
        }
    }
}
