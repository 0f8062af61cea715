/*
 * Bindable models for one extracted invoice: a header, its item lines and a result wrapper. Each
 * setter stores its value and raises PropertyChanged for grid binding. On a line, changing Qty,
 * Rate, DiscountPct, TaxPct or FreeQty reruns RecalculateAmount, which rewrites discount, tax,
 * amount and effective cost into their backing fields and announces them. Setting ExpiryDate
 * reruns CheckExpiryStatus. Read-only flags such as IsMatched, PriceHikePct and IsNegativeMargin
 * are announced by the setters of the values they depend on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AIPurchaseEntry.Models
{
    /// <summary>
    /// Represents the raw header fields extracted from a purchase invoice (PDF/Image).
    /// Implements INotifyPropertyChanged for live DevExpress grid data bindings.
    /// </summary>
    public class ExtractedInvoiceHeader : INotifyPropertyChanged
    {
        private string _supplierName;
        private string _supplierGstin;
        private string _supplierAddress;
        private string _supplierPhone;
        private string _invoiceNo;
        private DateTime? _invoiceDate;
        private DateTime? _dueDate;
        private decimal _subTotal;
        private decimal _totalDiscount;
        private decimal _totalTax;
        private decimal _roundOff;
        private decimal _grandTotal;
        private long _matchedHeadId;
        private string _matchedSupplierName;
        private bool _isDuplicate;
        private string _duplicateWarning;
        private decimal _freightExpense;
        private bool _isSupplierMatched;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling setter's property name.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// Setters do not compare against the old value, so every assignment raises
        /// PropertyChanged, even when the value is unchanged.
        /// </summary>
        public string SupplierName { get => _supplierName; set { _supplierName = value; OnPropertyChanged(); } }
        public string SupplierGstin { get => _supplierGstin; set { _supplierGstin = value; OnPropertyChanged(); } }
        public string SupplierAddress { get => _supplierAddress; set { _supplierAddress = value; OnPropertyChanged(); } }
        public string SupplierPhone { get => _supplierPhone; set { _supplierPhone = value; OnPropertyChanged(); } }
        public string InvoiceNo { get => _invoiceNo; set { _invoiceNo = value; OnPropertyChanged(); } }
        public DateTime? InvoiceDate { get => _invoiceDate; set { _invoiceDate = value; OnPropertyChanged(); } }
        public DateTime? DueDate { get => _dueDate; set { _dueDate = value; OnPropertyChanged(); } }
        public decimal SubTotal { get => _subTotal; set { _subTotal = value; OnPropertyChanged(); } }
        public decimal TotalDiscount { get => _totalDiscount; set { _totalDiscount = value; OnPropertyChanged(); } }
        public decimal TotalTax { get => _totalTax; set { _totalTax = value; OnPropertyChanged(); } }
        public decimal RoundOff { get => _roundOff; set { _roundOff = value; OnPropertyChanged(); } }
        public decimal GrandTotal { get => _grandTotal; set { _grandTotal = value; OnPropertyChanged(); } }

        // Auto-mapped fields
        public long MatchedHeadId { get => _matchedHeadId; set { _matchedHeadId = value; OnPropertyChanged(); } }
        public string MatchedSupplierName { get => _matchedSupplierName; set { _matchedSupplierName = value; OnPropertyChanged(); } }
        public bool IsDuplicate { get => _isDuplicate; set { _isDuplicate = value; OnPropertyChanged(); } }
        public string DuplicateWarning { get => _duplicateWarning; set { _duplicateWarning = value; OnPropertyChanged(); } }
        public decimal FreightExpense { get => _freightExpense; set { _freightExpense = value; OnPropertyChanged(); } }
        public bool IsSupplierMatched { get => _isSupplierMatched; set { _isSupplierMatched = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Represents a single transaction line item extracted from an invoice, 
    /// containing batch details, matches, and calculated amounts.
    /// </summary>
    public class ExtractedInvoiceLine : INotifyPropertyChanged
    {
        private int _rowNumber;
        private string _name;
        private string _description;
        private string _hsnCode;
        private string _barcode;
        private string _batchNo;
        private DateTime? _expiryDate;
        private decimal _qty;
        private string _unit;
        private decimal _rate;
        private decimal _discountPct;
        private decimal _discountAmt;
        private decimal _taxPct;
        private decimal _taxAmt;
        private decimal _amount;

        // Match properties
        private MatchStatus _status = MatchStatus.Unmatched;
        private long _matchedItemId;
        private string _matchedItemName;
        private long _matchedUnitId;
        private decimal _matchedCost;
        private decimal _matchedSellingRate;
        private decimal _matchedMrp;

        // Expiry tracking
        private string _expiryWarning;

        // Free quantity, pack size and cost tracking
        private decimal _freeQty;
        /// <summary>
        /// Starts at 1; RecalculateAmount does not read it.
        /// </summary>
        private int _packMultiplier = 1;
        /// <summary>
        /// A value of 0 means unset, and the EffectiveCost getter then returns Rate.
        /// </summary>
        private decimal _effectiveCost;
        private decimal _previousCost;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        public int RowNumber { get => _rowNumber; set { _rowNumber = value; OnPropertyChanged(); } }
        public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
        public string Description { get => _description; set { _description = value; OnPropertyChanged(); } }
        public string HsnCode { get => _hsnCode; set { _hsnCode = value; OnPropertyChanged(); } }
        public string Barcode { get => _barcode; set { _barcode = value; OnPropertyChanged(); } }
        public string BatchNo { get => _batchNo; set { _batchNo = value; OnPropertyChanged(); } }

        public DateTime? ExpiryDate
        {
            get => _expiryDate;
            set
            {
                _expiryDate = value;
                OnPropertyChanged();
                CheckExpiryStatus();
            }
        }

        /// <summary>
        /// In an object initializer, Qty set before Rate recalculates once with the old rate; the
        /// Rate setter recalculates again.
        /// </summary>
        public decimal Qty { get => _qty; set { _qty = value; OnPropertyChanged(); RecalculateAmount(); } }
        public string Unit { get => _unit; set { _unit = value; OnPropertyChanged(); } }
        /// <summary>
        /// Also announces the hike and margin flags, which are computed from Rate.
        /// </summary>
        public decimal Rate 
        { 
            get => _rate; 
            set 
            { 
                _rate = value; 
                OnPropertyChanged(); 
                OnPropertyChanged(nameof(PriceHikePct));
                OnPropertyChanged(nameof(IsPriceHike));
                OnPropertyChanged(nameof(IsNegativeMargin));
                RecalculateAmount(); 
            } 
        }
        // A percentage taken back to zero drops the amount it gave; a flat amount set with no
        // percentage is kept.
        public decimal DiscountPct { get => _discountPct; set { if (_discountPct > 0 && value <= 0) _discountAmt = 0; _discountPct = value; OnPropertyChanged(); RecalculateAmount(); } }
        /// <summary>
        /// Does not recalculate. A flat discount set here is used at the next recalculation, and
        /// only while DiscountPct is 0, since a positive percentage recomputes it.
        /// </summary>
        public decimal DiscountAmt { get => _discountAmt; set { _discountAmt = value; OnPropertyChanged(); } }
        /// <summary>
        /// Same rule as DiscountPct: moving from a positive percentage to zero clears the tax
        /// amount it produced.
        /// </summary>
        public decimal TaxPct { get => _taxPct; set { if (_taxPct > 0 && value <= 0) _taxAmt = 0; _taxPct = value; OnPropertyChanged(); RecalculateAmount(); } }
        /// <summary>
        /// Like DiscountAmt, kept through recalculation only while TaxPct is 0.
        /// </summary>
        public decimal TaxAmt { get => _taxAmt; set { _taxAmt = value; OnPropertyChanged(); } }
        /// <summary>
        /// Stored without recalculation; the next change to qty, rate, percentages or free qty
        /// overwrites it.
        /// </summary>
        public decimal Amount { get => _amount; set { _amount = value; OnPropertyChanged(); } }

        /// <summary>
        /// Also announces IsMatched and IsUnmatched, which derive from the status.
        /// </summary>
        public MatchStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsMatched));
                OnPropertyChanged(nameof(IsUnmatched));
            }
        }

        /// <summary>
        /// Only ExactMatch and FuzzyMatch count as matched; every other status counts as unmatched.
        /// </summary>
        public bool IsMatched => _status == MatchStatus.ExactMatch || _status == MatchStatus.FuzzyMatch;
        public bool IsUnmatched => !IsMatched;

        public long MatchedItemId { get => _matchedItemId; set { _matchedItemId = value; OnPropertyChanged(); } }
        public string MatchedItemName { get => _matchedItemName; set { _matchedItemName = value; OnPropertyChanged(); } }
        public long MatchedUnitId { get => _matchedUnitId; set { _matchedUnitId = value; OnPropertyChanged(); } }
        public decimal MatchedCost { get => _matchedCost; set { _matchedCost = value; OnPropertyChanged(); } }
        public decimal MatchedSellingRate 
        { 
            get => _matchedSellingRate; 
            set 
            { 
                _matchedSellingRate = value; 
                OnPropertyChanged(); 
                OnPropertyChanged(nameof(IsNegativeMargin)); 
            } 
        }
        public decimal MatchedMrp { get => _matchedMrp; set { _matchedMrp = value; OnPropertyChanged(); } }

        // Free quantity and pack size
        public decimal FreeQty { get => _freeQty; set { _freeQty = value; OnPropertyChanged(); RecalculateAmount(); } }
        /// <summary>
        /// Does not trigger recalculation.
        /// </summary>
        public int PackMultiplier { get => _packMultiplier; set { _packMultiplier = value; OnPropertyChanged(); } }

        /// <summary>
        /// Effective cost per unit (free-qty aware, discount-adjusted).
        /// Falls back to Rate when not set.
        /// </summary>
        public decimal EffectiveCost { get => _effectiveCost > 0 ? _effectiveCost : Rate; set { _effectiveCost = value; OnPropertyChanged(); } }

        /// <summary>
        /// Previous/existing cost from stock register (for color-coded indicators).
        /// </summary>
        public decimal PreviousCost { get => _previousCost; set { _previousCost = value; OnPropertyChanged(); OnPropertyChanged(nameof(PriceHikePct)); OnPropertyChanged(nameof(IsPriceHike)); } }

        /// <summary>
        /// Calculated percentage change from previous cost to new rate.
        /// </summary>
        public decimal PriceHikePct => _previousCost > 0 && Rate > _previousCost
            ? Math.Round((Rate - _previousCost) / _previousCost * 100m, 1)
            : 0m;

        /// <summary>
        /// Whether this line has a price hike.
        /// </summary>
        public bool IsPriceHike => PriceHikePct > 0m;

        /// <summary>
        /// Whether the new cost/rate exceeds the existing selling rate (negative margin).
        /// </summary>
        public bool IsNegativeMargin => MatchedSellingRate > 0 && Rate > MatchedSellingRate;

        /// <summary>
        /// Also announces HasExpiryWarning, which is computed from this value.
        /// </summary>
        public string ExpiryWarning
        {
            get => _expiryWarning;
            set
            {
                _expiryWarning = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasExpiryWarning));
            }
        }

        public bool HasExpiryWarning => !string.IsNullOrWhiteSpace(_expiryWarning);

        /// <summary>
        /// Sets the expiry warning for expired or near-expiry (within 60 days) items.
        /// </summary>
        public void CheckExpiryStatus()
        {
            // With no date the warning is cleared.
            if (!_expiryDate.HasValue)
            {
                ExpiryWarning = null;
                return;
            }

            var today = DateTime.Today;
            // Both sides are compared as dates with no time, so expiry today is not yet expired.
            var expiry = _expiryDate.Value.Date;

            if (expiry < today)
            {
                // Only a date before today counts as expired.
                ExpiryWarning = "🚨 Expired!";
            }
            else if ((expiry - today).TotalDays <= 60)
            {
                // Example: expiry today gives "(0d)", expiry in 60 days gives "(60d)", and 61 days
                // gives no warning.
                int days = (int)(expiry - today).TotalDays;
                ExpiryWarning = $"⚠️ Near Expiry ({days}d)";
            }
            else
            {
                ExpiryWarning = null;
            }
        }

        /// <summary>
        /// Recalculates line amount based on Qty * Rate - Discount + Tax.
        /// </summary>
        public void RecalculateAmount()
        {
            // Midpoints round away from zero: 3 × 0.335 = 1.005 becomes 1.01, not 1.00.
            decimal baseAmt = Math.Round(_qty * _rate, 2, MidpointRounding.AwayFromZero);
            
            // Apply discount
            if (_discountPct > 0)
            {
                // Recomputed only while a percentage is set; otherwise the stored flat amount is
                // kept.
                _discountAmt = Math.Round(baseAmt * (_discountPct / 100m), 2, MidpointRounding.AwayFromZero);
            }
            
            decimal taxable = baseAmt - _discountAmt;
            
            // Apply tax
            if (_taxPct > 0)
            {
                // Tax is charged on the amount after discount. Example: qty 10 at 12.50 gives
                // 125.00; a 10% discount gives 12.50 off, leaving 112.50; 18% tax on that is
                // 20.25, so the amount is 132.75.
                _taxAmt = Math.Round(taxable * (_taxPct / 100m), 2, MidpointRounding.AwayFromZero);
            }
            
            _amount = taxable + _taxAmt;
            
            // Compute effective cost (free qty distribution)
            if (_freeQty > 0 && (_qty + _freeQty) > 0)
            {
                // Continuing the example with 2 free: 132.75 / 12 = 11.0625, which rounds to
                // 11.06. This cost includes discount and tax.
                _effectiveCost = Math.Round(_amount / (_qty + _freeQty), 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                // With no free quantity, the effective cost is the plain rate, before discount and
                // tax.
                _effectiveCost = _rate;
            }

            // Backing fields were written directly, so the changes are announced here rather than
            // through the setters.
            OnPropertyChanged(nameof(DiscountAmt));
            OnPropertyChanged(nameof(TaxAmt));
            OnPropertyChanged(nameof(Amount));
            OnPropertyChanged(nameof(EffectiveCost));
        }
    }

    /// <summary>
    /// Complete structured result of AI/OCR invoice extraction.
    /// </summary>
    public class ExtractedInvoiceData
    {
        /// <summary>
        /// Header and Lines are never null on a new object; parsers add to Lines directly.
        /// </summary>
        public ExtractedInvoiceHeader Header { get; set; } = new ExtractedInvoiceHeader();
        public List<ExtractedInvoiceLine> Lines { get; set; } = new List<ExtractedInvoiceLine>();
        public string RawText { get; set; }
        public string SourceFilePath { get; set; }
        public string ExtractionEngineUsed { get; set; }
        /// <summary>
        /// Set by the producer of the result; in SpreadsheetParser it is true only when at least
        /// one line was read.
        /// </summary>
        public bool IsSuccessful { get; set; }
        public string ErrorMessage { get; set; }
    }
}
