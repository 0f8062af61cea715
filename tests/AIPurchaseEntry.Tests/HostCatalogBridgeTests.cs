/*
 * Exercises the static HostCatalogBridge against rows seeded into a HostDatabase with raw SQL,
 * then checks what its reads, duplicate-invoice check and item save return. The second test clears
 * InventoryPlus.DALManager.Instance to show that every bridge call answers with an empty list,
 * false or zero when no data layer is present. It puts the instance back in finally so that later
 * tests still find it.
 */
using System.Linq;
using AIPurchaseEntry.Reconciliation;
using Business.Data;
using Xunit;

namespace AIPurchaseEntry.Tests
{
    public class HostCatalogBridgeTests
    {
        [Fact]
        public async System.Threading.Tasks.Task TheBridgeReadsChecksAndSavesThroughTheHostDataLayer()
        {
            using (var db = new HostDatabase())
            {
                db.Run("INSERT INTO Heads (name, gstin) VALUES (@p0, @p1)", "Acme Traders", "29ABCDE1234F1Z5");
                // The deleted head must not come back from GetTradersAsync, which is why
                // Assert.Single holds although two heads are inserted.
                db.Run("INSERT INTO Heads (name, is_deleted) VALUES (@p0, 1)", "Closed Supplier");
                db.Run("INSERT INTO Items (name, barcode, purchase_rate) VALUES (@p0, @p1, @p2)", "Green Tea", "8901", 100.5);
                db.Run("INSERT INTO Purchase_header (head_id, bill_no) VALUES (1, @p0)", "INV-1");

                var trader = Assert.Single(await HostCatalogBridge.GetTradersAsync());
                Assert.Equal("29ABCDE1234F1Z5", trader.gstin);
                var item = Assert.Single(await HostCatalogBridge.GetItemsAsync());
                Assert.Equal(100.5m, item.purchase_rate);

                // The bill number matches for head 1 or when no head is given, but not for head 2,
                // and an unknown number gives false.
                Assert.True(await HostCatalogBridge.CheckDuplicateInvoiceAsync("INV-1", 1));
                Assert.True(await HostCatalogBridge.CheckDuplicateInvoiceAsync("INV-1"));
                Assert.False(await HostCatalogBridge.CheckDuplicateInvoiceAsync("INV-1", 2));
                Assert.False(await HostCatalogBridge.CheckDuplicateInvoiceAsync("N/A"));

                // A name that differs only in case and outer spaces resolves to the existing item,
                // and so does a matching barcode under another name; only an unseen name and
                // barcode add a row, as the count of 2 confirms.
                Assert.Equal(item.Id, await HostCatalogBridge.SaveItemAsync(new Items { name = " green TEA " }));
                Assert.Equal(item.Id, await HostCatalogBridge.SaveItemAsync(new Items { name = "Other name", barcode = "8901" }));
                long newId = await HostCatalogBridge.SaveItemAsync(new Items { name = "Black Tea", barcode = "8902" });
                Assert.True(newId > item.Id);
                Assert.Equal(2, (await HostCatalogBridge.GetItemsAsync()).Count());
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task WithoutAHostDataLayerTheBridgeAnswersNeutrally()
        {
            var previous = InventoryPlus.DALManager.Instance;
            // Instance is static and shared, so it is restored in finally even when an assertion
            // throws.
            InventoryPlus.DALManager.Instance = null;
            try
            {
                Assert.Empty(await HostCatalogBridge.GetTradersAsync());
                Assert.False(await HostCatalogBridge.CheckDuplicateInvoiceAsync("INV-1"));
                Assert.Equal(0, await HostCatalogBridge.SaveItemAsync(new Items { name = "Tea" }));
                Assert.False(HostCatalogBridge.IsFreeQtyEnabled());
            }
            finally
            {
                InventoryPlus.DALManager.Instance = previous;
            }
        }
    }
}
