/*
 * Shows an extracted invoice for review. The constructor copies the header into the text fields
 * once and binds the lines to the grid. Setting DialogResult closes the window and tells the
 * caller whether the user accepted.
 */
using System.Windows;
using AIPurchaseEntry.Models;
using AIPurchaseEntry.Reconciliation;

namespace AIPurchaseEntry.Views
{
    /// <summary>
    /// Shows a matched invoice for review. Accept closes with DialogResult true, which delivers it
    /// to the host; Cancel closes with false.
    /// </summary>
    public partial class AIScannerReviewWorkbench : Window
    {
        public AIScannerReviewWorkbench(ExtractedInvoiceData data)
        {
            InitializeComponent();
            ThemeHelper.ApplyTheme(this);

            var header = data.Header;
            txtSupplierRead.Text = header.SupplierName;
            // SupplierMatcher sets IsSupplierMatched only when it finds a trader, so an unmatched
            // header shows the placeholder instead of an empty name.
            txtSupplierMatched.Text = header.IsSupplierMatched ? header.MatchedSupplierName : "Not matched";
            txtGstin.Text = header.SupplierGstin;
            // Without an invoice date, only the invoice number is shown, with no separator.
            txtInvoiceNoDate.Text = header.InvoiceNo + (header.InvoiceDate.HasValue ? " / " + header.InvoiceDate.Value.ToString("dd-MMM-yyyy") : string.Empty);
            txtEngine.Text = data.ExtractionEngineUsed;
            // The warning field stays in its markup state unless the header is flagged as a
            // duplicate.
            if (header.IsDuplicate)
            {
                txtDuplicateWarning.Text = header.DuplicateWarning;
                txtDuplicateWarning.Visibility = Visibility.Visible;
            }
            txtTotals.Text = $"Sub total: {header.SubTotal:N2}    Tax: {header.TotalTax:N2}    Grand total: {header.GrandTotal:N2}";

            // Free quantities are shown only where the host takes them.
            colFreeQty.Visibility = HostCatalogBridge.IsFreeQtyEnabled() ? Visibility.Visible : Visibility.Collapsed;
            gridLines.ItemsSource = data.Lines;
        }

        private void btnAccept_Click(object sender, RoutedEventArgs e)
        {
            // Commits a cell edit that is still open, so it reaches the line before the window
            // closes.
            gridLines.CommitEdit();
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
