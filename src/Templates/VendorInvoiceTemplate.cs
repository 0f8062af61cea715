/*
 * Defines the JSON shapes for a memorized supplier invoice layout, for a link from a supplier's
 * raw item text to a master item, and for a package that bundles both for export. Json.NET
 * attributes fix the stored key names, and most optional members are left out of the JSON when
 * null, so saved data holds only what was set. A template copies itself through a
 * serialize-then-deserialize round trip, and the export package keys both collections by strings
 * compared without regard to letter case.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;

namespace AIPurchaseEntry.Templates
{
    /// <summary>
    /// Memorized layout of a supplier's invoice format and its column mappings.
    /// </summary>
    public class VendorInvoiceTemplate
    {
        /// <summary>
        /// With NullValueHandling.Ignore a null value is omitted from the JSON instead of being
        /// written as null. The same setting on the members below keeps unset keywords and columns
        /// out of saved templates.
        /// </summary>
        [JsonProperty("templateName", NullValueHandling = NullValueHandling.Ignore)]
        public string TemplateName { get; set; }

        [JsonProperty("vendorId", NullValueHandling = NullValueHandling.Ignore)]
        public int? VendorId { get; set; }

        /// <summary>
        /// This member has no Ignore setting, so it is always written, as null when unset, and a
        /// null survives Clone as null.
        /// </summary>
        [JsonProperty("vendorName")]
        public string VendorName { get; set; }

        [JsonProperty("supplierNameKeyword", NullValueHandling = NullValueHandling.Ignore)]
        public string SupplierNameKeyword { get; set; }

        [JsonProperty("fallbackSupplierName", NullValueHandling = NullValueHandling.Ignore)]
        public string FallbackSupplierName { get; set; }

        [JsonProperty("invoiceNoKeyword", NullValueHandling = NullValueHandling.Ignore)]
        public string InvoiceNoKeyword { get; set; }

        [JsonProperty("invoiceDateKeyword", NullValueHandling = NullValueHandling.Ignore)]
        public string InvoiceDateKeyword { get; set; }

        [JsonProperty("gstinKeyword", NullValueHandling = NullValueHandling.Ignore)]
        public string GstinKeyword { get; set; }

        [JsonProperty("tableStartKeyword", NullValueHandling = NullValueHandling.Ignore)]
        public string TableStartKeyword { get; set; }

        [JsonProperty("tableStartKeyword2", NullValueHandling = NullValueHandling.Ignore)]
        public string TableStartKeyword2 { get; set; }

        [JsonProperty("tableEndKeyword", NullValueHandling = NullValueHandling.Ignore)]
        public string TableEndKeyword { get; set; }

        [JsonProperty("tableEndKeyword2", NullValueHandling = NullValueHandling.Ignore)]
        public string TableEndKeyword2 { get; set; }

        /// <summary>
        /// Column members are nullable, so an unmapped column stays null and is left out of the
        /// JSON. It is not stored as 0, which would read the same as a real column number of 0.
        /// </summary>
        [JsonProperty("itemCodeCol", NullValueHandling = NullValueHandling.Ignore)]
        public int? ItemCodeCol { get; set; }

        [JsonProperty("nameCol", NullValueHandling = NullValueHandling.Ignore)]
        public int? NameCol { get; set; }

        [JsonProperty("nameColHeader", NullValueHandling = NullValueHandling.Ignore)]
        public string NameColHeader { get; set; }

        [JsonProperty("qtyCol", NullValueHandling = NullValueHandling.Ignore)]
        public int? QtyCol { get; set; }

        [JsonProperty("qtyColHeader", NullValueHandling = NullValueHandling.Ignore)]
        public string QtyColHeader { get; set; }

        [JsonProperty("unitCol", NullValueHandling = NullValueHandling.Ignore)]
        public int? UnitCol { get; set; }

        [JsonProperty("batchCol", NullValueHandling = NullValueHandling.Ignore)]
        public int? BatchCol { get; set; }

        [JsonProperty("rateCol", NullValueHandling = NullValueHandling.Ignore)]
        public int? RateCol { get; set; }

        [JsonProperty("rateColHeader", NullValueHandling = NullValueHandling.Ignore)]
        public string RateColHeader { get; set; }

        [JsonProperty("taxPctCol", NullValueHandling = NullValueHandling.Ignore)]
        public int? TaxPctCol { get; set; }

        [JsonProperty("taxPctColHeader", NullValueHandling = NullValueHandling.Ignore)]
        public string TaxPctColHeader { get; set; }

        [JsonProperty("discountPctCol", NullValueHandling = NullValueHandling.Ignore)]
        public int? DiscountPctCol { get; set; }

        [JsonProperty("amountCol", NullValueHandling = NullValueHandling.Ignore)]
        public int? AmountCol { get; set; }

        [JsonProperty("amountColHeader", NullValueHandling = NullValueHandling.Ignore)]
        public string AmountColHeader { get; set; }

        [JsonProperty("subTotalKeyword", NullValueHandling = NullValueHandling.Ignore)]
        public string SubTotalKeyword { get; set; }

        [JsonProperty("totalTaxKeyword", NullValueHandling = NullValueHandling.Ignore)]
        public string TotalTaxKeyword { get; set; }

        [JsonProperty("totalDiscountKeyword", NullValueHandling = NullValueHandling.Ignore)]
        public string TotalDiscountKeyword { get; set; }

        [JsonProperty("grandTotalKeyword", NullValueHandling = NullValueHandling.Ignore)]
        public string GrandTotalKeyword { get; set; }

        /// <summary>
        /// These string settings default to "auto" through their initializers. Because Ignore drops
        /// a null on write and the initializer runs whenever the key is absent on read, a value set
        /// to null comes back as "auto" after a round trip.
        /// </summary>
        [JsonProperty("supplierNamePosition", NullValueHandling = NullValueHandling.Ignore)]
        public string SupplierNamePosition { get; set; } = "auto";

        [JsonProperty("invoiceNoPosition", NullValueHandling = NullValueHandling.Ignore)]
        public string InvoiceNoPosition { get; set; } = "auto";

        [JsonProperty("datePosition", NullValueHandling = NullValueHandling.Ignore)]
        public string DatePosition { get; set; } = "auto";

        [JsonProperty("dateFormat", NullValueHandling = NullValueHandling.Ignore)]
        public string DateFormat { get; set; } = "auto";

        [JsonProperty("gstinPosition", NullValueHandling = NullValueHandling.Ignore)]
        public string GstinPosition { get; set; } = "auto";

        [JsonProperty("decimalSeparator", NullValueHandling = NullValueHandling.Ignore)]
        public string DecimalSeparator { get; set; } = "auto";

        [JsonProperty("multiLineMode", NullValueHandling = NullValueHandling.Ignore)]
        public string MultiLineMode { get; set; } = "auto";

        /// <summary>
        /// This default is "append_desc", unlike the "auto" used by the neighbouring settings.
        /// </summary>
        [JsonProperty("multiLineDescAction", NullValueHandling = NullValueHandling.Ignore)]
        public string MultiLineDescAction { get; set; } = "append_desc";

        [JsonProperty("layoutType", NullValueHandling = NullValueHandling.Ignore)]
        public string LayoutType { get; set; } = "auto";

        /// <summary>
        /// Ignore has no effect on a non-nullable int, so this value is always written. JSON that
        /// lacks the key yields the initializer's 1.
        /// </summary>
        [JsonProperty("packMultiplier", NullValueHandling = NullValueHandling.Ignore)]
        public int PackMultiplier { get; set; } = 1;

        /// <summary>
        /// Unlike PackMultiplier, this has no default; null means no fixed row count was stored.
        /// </summary>
        [JsonProperty("rowsPerItem", NullValueHandling = NullValueHandling.Ignore)]
        public int? RowsPerItem { get; set; }

        [JsonProperty("autoMarkupPct", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? AutoMarkupPct { get; set; }

        /// <summary>
        /// The timestamp is kept as plain text, so it is written back exactly as it was read, with
        /// no date parsing.
        /// </summary>
        [JsonProperty("updatedAt", NullValueHandling = NullValueHandling.Ignore)]
        public string UpdatedAt { get; set; }

        /// <summary>
        /// Produces an independent deep copy, so editing the clone never touches this instance, by
        /// writing it to JSON and reading it back with default Json.NET settings. The round trip is
        /// not perfectly faithful. For example, a template with DatePosition set to null and
        /// VendorName set to null clones with DatePosition "auto", because the null was dropped and
        /// the initializer refilled it, and with VendorName still null, because that member is
        /// always written.
        /// </summary>
        public VendorInvoiceTemplate Clone()
        {
            var json = JsonConvert.SerializeObject(this);
            return JsonConvert.DeserializeObject<VendorInvoiceTemplate>(json);
        }
    }

    /// <summary>
    /// Records custom item name mappings for specific vendor invoices,
    /// linking the raw item text on a vendor's invoice to a master item.
    /// </summary>
    public class VendorItemAlias
    {
        /// <summary>
        /// Both vendor fields are omitted when null, so an alias may carry only an id, only a name,
        /// or neither.
        /// </summary>
        [JsonProperty("vendorId", NullValueHandling = NullValueHandling.Ignore)]
        public int? VendorId { get; set; }

        [JsonProperty("vendorName", NullValueHandling = NullValueHandling.Ignore)]
        public string VendorName { get; set; }

        /// <summary>
        /// RawItemText, ItemId and MatchedName have no Ignore setting, so they are always written,
        /// as null when unset.
        /// </summary>
        [JsonProperty("rawItemText")]
        public string RawItemText { get; set; }

        /// <summary>
        /// Typed as object, so Json.NET fills it from whatever token the JSON holds: a JSON integer
        /// reads back as a long, and a JSON string reads back as a string. Code comparing ids must
        /// allow for either.
        /// </summary>
        [JsonProperty("itemId")]
        public object ItemId { get; set; }

        [JsonProperty("matchedName")]
        public string MatchedName { get; set; }

        [JsonProperty("updatedAt", NullValueHandling = NullValueHandling.Ignore)]
        public string UpdatedAt { get; set; }
    }

    /// <summary>
    /// Bundles templates and aliases under one root object, together with an export time and a
    /// format version string.
    /// </summary>
    public class VendorTemplateExportPackage
    {
        [JsonProperty("exportedAt")]
        public string ExportedAt { get; set; }

        /// <summary>
        /// The dictionary uses OrdinalIgnoreCase, so keys such as "Alpha" and "ALPHA" address the
        /// same entry. By default Json.NET fills an existing non-null dictionary when
        /// deserializing, so entries loaded from JSON keep this comparer.
        /// </summary>
        [JsonProperty("templates")]
        public Dictionary<string, VendorInvoiceTemplate> Templates { get; set; } = new Dictionary<string, VendorInvoiceTemplate>(StringComparer.OrdinalIgnoreCase);

        [JsonProperty("aliases")]
        public Dictionary<string, VendorItemAlias> Aliases { get; set; } = new Dictionary<string, VendorItemAlias>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// JSON without a version key reads back as "1.0" through this initializer.
        /// </summary>
        [JsonProperty("version")]
        public string Version { get; set; } = "1.0";
    }
}
