using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AIPurchaseEntry.Config;
using AIPurchaseEntry.Models;
using Business.Data;
using NLog;

namespace AIPurchaseEntry.Reconciliation
{
    /// <summary>
    /// Links the supplier read from an invoice to a trader of the host: by GSTIN first, then by the
    /// closest name at or above the fuzzy threshold.
    /// </summary>
    public class SupplierMatcher
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A null list reads the traders from the host. Without a match the header is left as it
        /// is.
        /// </summary>
        public async Task MatchSupplierAsync(ExtractedInvoiceHeader header, IEnumerable<Heads> traders)
        {
            if (header == null) return;
            var list = (traders ?? await HostCatalogBridge.GetTradersAsync().ConfigureAwait(false))?.ToList() ?? new List<Heads>();

            string gstin = header.SupplierGstin?.Trim();
            Heads match = string.IsNullOrEmpty(gstin)
                ? null
                : list.FirstOrDefault(t => string.Equals(t.gstin?.Trim(), gstin, StringComparison.OrdinalIgnoreCase));

            if (match == null && !string.IsNullOrWhiteSpace(header.SupplierName))
            {
                decimal threshold = AIPurchaseSettings.Instance.FuzzyMatchThreshold;
                match = list.Select(t => new { Trader = t, Score = NameSimilarity(header.SupplierName, t.name) })
                            .Where(x => x.Score >= threshold)
                            .OrderByDescending(x => x.Score)
                            .FirstOrDefault()?.Trader;
            }

            if (match == null)
            {
                _logger.Info("No trader matched supplier '{0}' ({1}).", header.SupplierName, gstin);
                return;
            }

            header.MatchedHeadId = match.Id;
            header.MatchedSupplierName = match.name;
            header.IsSupplierMatched = true;
        }

        /// <summary>
        /// Similarity of two names from 0 to 1: one less the edit distance over the longer length,
        /// after lowercasing and folding punctuation and spacing. "ACME Traders" and "Acme
        /// Traders." give 1.
        /// </summary>
        internal static decimal NameSimilarity(string a, string b)
        {
            string x = Normalize(a), y = Normalize(b);
            if (x.Length == 0 || y.Length == 0) return 0m;
            if (x == y) return 1m;

            var previous = new int[y.Length + 1];
            var current = new int[y.Length + 1];
            for (int j = 0; j <= y.Length; j++) previous[j] = j;
            for (int i = 1; i <= x.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= y.Length; j++)
                {
                    int cost = x[i - 1] == y[j - 1] ? 0 : 1;
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
                }
                var swap = previous; previous = current; current = swap;
            }
            return 1m - (decimal)previous[y.Length] / Math.Max(x.Length, y.Length);
        }

        private static string Normalize(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            return Regex.Replace(s.ToLowerInvariant(), @"[^\p{L}\p{N}]+", " ").Trim();
        }
    }
}
