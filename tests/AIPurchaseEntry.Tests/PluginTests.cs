/*
 * Checks AIPurchaseEntryPlugin as the host sees it, first composed through MEF from a catalogue
 * that holds only that type, then as the raiser of RaisePluginEvent when an invoice is passed to
 * NotifyInvoiceExtracted.
 */
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using AIPurchaseEntry.Models;
using InventoryPlusPlugIn;
using Xunit;

namespace AIPurchaseEntry.Tests
{
    public class PluginTests
    {
        [Fact]
        public void MefComposesThePluginWithItsMetadataAndIcon()
        {
            using (var container = new CompositionContainer(new TypeCatalog(typeof(AIPurchaseEntryPlugin))))
            {
                // GetExportedValue throws unless there is exactly one IVisualPlugin export, so
                // this also proves the export is declared once.
                var plugin = container.GetExportedValue<IVisualPlugin>();

                Assert.Equal("AI Purchase Entry", plugin.Name);
                Assert.Equal(3, plugin.Permission);
                Assert.Equal(new[] { PluginType.GUITasks, PluginType.Purchases }, plugin.Extention.ToArray());
                // Only the icon's leading four bytes are compared against a fixed signature.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, plugin.image.Take(4).ToArray());
                Assert.Null(plugin.GetView());
            }
        }

        [Fact]
        public void AnExtractedInvoiceReachesTheHostAndANullOneIsDropped()
        {
            var plugin = new AIPurchaseEntryPlugin();
            var received = new System.Collections.Generic.List<PluginEventArgs>();
            plugin.RaisePluginEvent += (s, e) => received.Add(e);
            var invoice = new ExtractedInvoiceData { IsSuccessful = true };

            // A null invoice raises nothing, so exactly one event arrives, and it carries the very
            // same invoice object as its param.
            plugin.NotifyInvoiceExtracted(null);
            plugin.NotifyInvoiceExtracted(invoice);

            var args = Assert.Single(received);
            Assert.Equal(PluginType.GUITasks, args.pluginType);
            Assert.Same(invoice, args.param);
            plugin.Dispose();
        }
    }
}
