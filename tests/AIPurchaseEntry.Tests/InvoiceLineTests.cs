/*
 * Checks the derived amounts and warning flags on ExtractedInvoiceLine, which follow the current
 * field values after each change rather than being fixed when the line is built.
 */
using System;
using AIPurchaseEntry.Models;
using Xunit;

namespace AIPurchaseEntry.Tests
{
    public class InvoiceLineTests
    {
        [Fact]
        public void AmountTakesDiscountThenTaxAndFreeQtyLowersTheEffectiveCost()
        {
            // Worked example: 10 × 50 = 500, a 10% discount of 50 leaves 450, and 18% tax of 81
            // gives 531; with no free units EffectiveCost is simply the rate.
            var line = new ExtractedInvoiceLine { Qty = 10, Rate = 50, DiscountPct = 10, TaxPct = 18 };
            Assert.Equal(50m, line.DiscountAmt);
            Assert.Equal(81m, line.TaxAmt);
            Assert.Equal(531m, line.Amount);
            Assert.Equal(50m, line.EffectiveCost);

            // With 2 free units, 531 spread over 12 units gives 44.25.
            line.FreeQty = 2;
            Assert.Equal(44.25m, line.EffectiveCost);

            line.DiscountPct = 0;
            line.TaxPct = 0;
            Assert.Equal((0m, 0m, 500m), (line.DiscountAmt, line.TaxAmt, line.Amount));
        }

        [Fact]
        public void ExpiryAndPriceFlagsFollowTheirInputs()
        {
            // A rate of 110 over a previous cost of 100 is a 10% hike, and a rate above the
            // selling rate of 105 counts as a negative margin.
            var line = new ExtractedInvoiceLine { Rate = 110, PreviousCost = 100, MatchedSellingRate = 105 };
            Assert.Equal(10m, line.PriceHikePct);
            Assert.True(line.IsPriceHike);
            Assert.True(line.IsNegativeMargin);

            line.ExpiryDate = DateTime.Today.AddDays(-1);
            Assert.Equal("🚨 Expired!", line.ExpiryWarning);
            // A date 30 days out still warns, while one 90 days out does not.
            line.ExpiryDate = DateTime.Today.AddDays(30);
            Assert.Equal("⚠️ Near Expiry (30d)", line.ExpiryWarning);
            line.ExpiryDate = DateTime.Today.AddDays(90);
            Assert.False(line.HasExpiryWarning);
        }
    }
}
