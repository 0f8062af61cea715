/*
 * Runs SupplierMatcher and ItemMatcher against a small seeded catalogue of two suppliers and three
 * items. Each test opens the catalogue in a using block so that it is disposed afterwards. The
 * item tests also open a SettingsScope, whose Settings the test may change, for example to switch
 * on AutoCreateItems. The matchers write their outcome back onto the header or line objects passed
 * in, so the assertions read those objects after the await.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AIPurchaseEntry.Models;
using AIPurchaseEntry.Reconciliation;
using AIPurchaseEntry.Templates;
using Xunit;

namespace AIPurchaseEntry.Tests
{
    public class MatcherTests
    {
        /// <summary>
        /// Heads get ids 1 and 2 and items ids 1 to 3 in insert order, which the id assertions rely
        /// on; Sugar has no barcode, so it can only be reached by name or alias.
        /// </summary>
        private static HostDatabase Catalogue()
        {
            var db = new HostDatabase();
            db.Run("INSERT INTO Heads (name, gstin) VALUES (@p0, @p1), (@p2, @p3)", "Acme Traders", "29ABCDE1234F1Z5", "Northwind Supplies", "27PQRST6789K1Z2");
            db.Run("INSERT INTO Items (name, barcode, unit_id, purchase_rate, sale_rate, mrp) VALUES (@p0, @p1, 2, 90, 120, 130), (@p2, @p3, 1, 40, 55, 60), (@p4, NULL, 1, 10, 15, 16)",
                   "Green Tea 100g", "8901", "Orange Powder", "8902", "Sugar 1kg");
            return db;
        }

        [Fact]
        public async Task SuppliersMatchByGstinOrANearNameAndNotBelowTheThreshold()
        {
            using (Catalogue())
            {
                // The GSTIN wins over a name that does not match, and it is compared after
                // trimming and without regard to case.
                var byGstin = new ExtractedInvoiceHeader { SupplierName = "Someone Else", SupplierGstin = " 27pqrst6789k1z2 " };
                await new SupplierMatcher().MatchSupplierAsync(byGstin, null);
                Assert.Equal((2L, "Northwind Supplies", true), (byGstin.MatchedHeadId, byGstin.MatchedSupplierName, byGstin.IsSupplierMatched));

                // Neither case nor a trailing full stop prevents the name match.
                var byName = new ExtractedInvoiceHeader { SupplierName = "ACME TRADERS." };
                await new SupplierMatcher().MatchSupplierAsync(byName, null);
                Assert.Equal(1L, byName.MatchedHeadId);

                // A name that shares one word with a supplier stays below the threshold, and the
                // matched name is left null.
                var none = new ExtractedInvoiceHeader { SupplierName = "Acme Foods" };
                await new SupplierMatcher().MatchSupplierAsync(none, null);
                Assert.False(none.IsSupplierMatched);
                Assert.Null(none.MatchedSupplierName);
            }
        }

        [Fact]
        public async Task ItemsMatchByAliasBarcodeExactAndNearName()
        {
            // The alias stays in the store; its text is used by no other test.
            VendorTemplateService.Instance.SaveItemAlias(new VendorItemAlias { VendorName = "Acme Traders", RawItemText = "SGR 1KG LOOSE", ItemId = 3, MatchedName = "Sugar 1kg" });
            using (new SettingsScope())
            using (Catalogue())
            {
                var lines = new List<ExtractedInvoiceLine>
                {
                    new ExtractedInvoiceLine { Name = "SGR 1KG LOOSE" },
                    new ExtractedInvoiceLine { Name = "Unknown name", Barcode = "8902" },
                    new ExtractedInvoiceLine { Name = " green tea 100G " },
                    new ExtractedInvoiceLine { Name = "Green Tea 100 g", Rate = 99 },
                    new ExtractedInvoiceLine { Name = "Chamomile" }
                };
                // The template's PackMultiplier of 6 is copied onto the matched lines, and the
                // vendor name and head id are passed so the alias lookup can use them.
                await new ItemMatcher().MatchItemsAsync("29ABCDE1234F1Z5", lines, null, new VendorInvoiceTemplate { PackMultiplier = 6 }, "Acme Traders", 1);

                // The results in order: the first line matches by alias, the second by barcode,
                // the third by exact name after trimming and case folding, the fourth only fuzzily
                // because of the inner space, and the fifth stays unmatched with id 0.
                Assert.Equal(new[] { MatchStatus.ExactMatch, MatchStatus.ExactMatch, MatchStatus.ExactMatch, MatchStatus.FuzzyMatch, MatchStatus.Unmatched }, lines.Select(l => l.Status).ToArray());
                Assert.Equal(new[] { 3L, 2L, 1L, 1L, 0L }, lines.Select(l => l.MatchedItemId).ToArray());
                var near = lines[3];
                // A match copies the item's unit, its purchase rate as PreviousCost, its sale rate
                // and its MRP; the rate of 99 over the cost of 90 then flags a price hike.
                Assert.Equal(("Green Tea 100g", 2L, 90m, 120m, 130m, 6), (near.MatchedItemName, near.MatchedUnitId, near.PreviousCost, near.MatchedSellingRate, near.MatchedMrp, near.PackMultiplier));
                Assert.True(near.IsPriceHike);
            }
        }

        [Fact]
        public async Task UnknownItemsAreCreatedOnlyWhenAutoCreateIsOn()
        {
            using (var scope = new SettingsScope())
            using (Catalogue())
            {
                var line = new ExtractedInvoiceLine { Name = "Chamomile Tea", Rate = 70 };
                // With the default settings an unknown name stays Unmatched.
                await new ItemMatcher().MatchItemsAsync("x", new List<ExtractedInvoiceLine> { line }, null, null, null, null);
                Assert.Equal(MatchStatus.Unmatched, line.Status);

                // The same line is matched again after the switch; it becomes NewItem, and its
                // MatchedItemId points at a new row that carries the line's name and its rate as
                // purchase rate.
                scope.Settings.AutoCreateItems = true;
                await new ItemMatcher().MatchItemsAsync("x", new List<ExtractedInvoiceLine> { line }, null, null, null, null);
                Assert.Equal(MatchStatus.NewItem, line.Status);
                var created = (await HostCatalogBridge.GetItemsAsync()).Single(i => i.Id == line.MatchedItemId);
                Assert.Equal(("Chamomile Tea", 70m), (created.name, created.purchase_rate));
            }
        }
    }
}
