/*
 * Fills in the match fields of each extracted invoice line in place, so the caller reads the
 * results from the same list it passed in. The catalogue is loaded and copied to a list once per
 * call, and every rule below scans that list. Each line stops at its first successful rule, and
 * Apply records the match. Only auto-create writes to the host, and a new item it saves is never
 * added to the in-memory list. Two identical new names in one invoice therefore each create an
 * item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AIPurchaseEntry.Config;
using AIPurchaseEntry.Models;
using AIPurchaseEntry.Templates;
using Business.Data;
using NLog;

namespace AIPurchaseEntry.Reconciliation
{
    /// <summary>
    /// Links each invoice line to a catalogue item. The first rule that fits wins: the vendor's item
    /// alias, the barcode, the exact name, the closest name at or above the fuzzy threshold, and
    /// last a new item when auto-create is on.
    /// </summary>
    public class ItemMatcher
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null catalogue reads the items from the host. supplierKey (GSTIN or name) only labels
        /// the log; aliases are looked up by supplier name and id.
        /// </summary>
        public async Task MatchItemsAsync(string supplierKey, List<ExtractedInvoiceLine> lines, IEnumerable<Items> catalog, VendorInvoiceTemplate template, string supplierName, int? supplierId)
        {
            // Returning here means the host catalogue is never read for an empty invoice.
            if (lines == null || lines.Count == 0) return;
            // A null catalogue, or a null reply from the bridge, becomes an empty list. Every
            // named line then falls through to auto-create or Unmatched.
            var items = (catalog ?? await HostCatalogBridge.GetItemsAsync().ConfigureAwait(false))?.ToList() ?? new List<Items>();
            var settings = AIPurchaseSettings.Instance;

            foreach (var line in lines)
            {
                // The multiplier is copied before the name check, so even lines skipped for a
                // blank name or left Unmatched carry it.
                if (template != null)
                {
                    line.PackMultiplier = template.PackMultiplier;
                }

                string name = line.Name?.Trim();
                // A blank line is skipped without touching its Status, so it keeps whatever status
                // it had.
                if (string.IsNullOrEmpty(name)) continue;

                var alias = Templates.VendorTemplateService.Instance.GetItemAlias(name, supplierName, supplierId);
                if (alias?.ItemId != null)
                {
                    // The alias wins even when its id is not in the loaded catalogue. aliased is
                    // then null, so Apply writes only the id, the alias's MatchedName (null if it
                    // has none) and ExactMatch.
                    long aliasId = Convert.ToInt64(alias.ItemId);
                    var aliased = items.FirstOrDefault(i => i.Id == aliasId);
                    Apply(line, MatchStatus.ExactMatch, aliasId, alias.MatchedName ?? aliased?.name, aliased);
                    continue;
                }

                // Both barcodes are trimmed and compared ignoring case. A blank line barcode skips
                // straight to the name test.
                var match = string.IsNullOrWhiteSpace(line.Barcode)
                    ? null
                    : items.FirstOrDefault(i => string.Equals(i.barcode?.Trim(), line.Barcode.Trim(), StringComparison.OrdinalIgnoreCase));
                // On duplicate names or barcodes the first catalogue item in list order wins.
                match = match ?? items.FirstOrDefault(i => string.Equals(i.name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    Apply(line, MatchStatus.ExactMatch, match.Id, match.name, match);
                    continue;
                }

                // The threshold is inclusive. OrderByDescending is stable, so equal scores keep
                // catalogue order. With a threshold of 0.8 and scores 0.85 then 0.9, the 0.9 item
                // wins.
                var best = items.Select(i => new { Item = i, Score = SupplierMatcher.NameSimilarity(name, i.name) })
                                .Where(x => x.Score >= settings.FuzzyMatchThreshold)
                                .OrderByDescending(x => x.Score)
                                .FirstOrDefault();
                if (best != null)
                {
                    Apply(line, MatchStatus.FuzzyMatch, best.Item.Id, best.Item.name, best.Item);
                    continue;
                }

                if (settings.AutoCreateItems)
                {
                    // The new item carries only name, barcode and the line's rate, so Apply later
                    // reports that rate as both MatchedCost and PreviousCost.
                    var created = new Items { name = name, barcode = line.Barcode, purchase_rate = line.Rate };
                    long newId = await HostCatalogBridge.SaveItemAsync(created).ConfigureAwait(false);
                    // An id of zero or less counts as a failed save, and the line drops to
                    // Unmatched.
                    if (newId > 0)
                    {
                        Apply(line, MatchStatus.NewItem, newId, name, created);
                        continue;
                    }
                }

                line.Status = MatchStatus.Unmatched;
                _logger.Debug("No catalogue item for '{0}' of supplier {1}.", name, supplierKey);
            }
        }

        /// <summary>
        /// MatchedCost and PreviousCost both start at the catalogue purchase rate. With a null
        /// item, the unit and rate fields keep their earlier values.
        /// </summary>
        private static void Apply(ExtractedInvoiceLine line, MatchStatus status, long itemId, string itemName, Items item)
        {
            line.MatchedItemId = itemId;
            line.MatchedItemName = itemName;
            if (item != null)
            {
                line.MatchedUnitId = item.unit_id;
                line.MatchedCost = item.purchase_rate;
                line.PreviousCost = item.purchase_rate;
                line.MatchedSellingRate = item.sale_rate;
                line.MatchedMrp = item.mrp;
            }
            line.Status = status;
        }
    }
}
