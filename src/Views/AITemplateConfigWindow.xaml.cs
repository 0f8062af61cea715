/*
 * Edits one vendor invoice layout template in a dialog and persists it through
 * VendorTemplateService. The constructor loads a stored template or builds a new one from the
 * vendor name, LoadTemplateToUi copies its fields into text boxes and combo boxes, and
 * SaveTemplate_Click reads them back into the same object before saving. The shared _template
 * field is replaced by reset, AI auto-generation and import, and each replacement is followed by
 * LoadTemplateToUi so the controls match. Combo boxes map to template strings through their item
 * Tag values, with column and row numbers parsed to nullable ints. The caller reads DialogResult
 * and SavedTemplate, which becomes null after a deletion.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using AIPurchaseEntry.Templates;
using AIPurchaseEntry.Config;
using AIPurchaseEntry.Extraction;

namespace AIPurchaseEntry.Views
{
    public partial class AITemplateConfigWindow : Window
    {
        /// <summary>
        /// The template being edited. Save writes the controls into this same object, while reset,
        /// AI generation and import swap in a different object.
        /// </summary>
        private VendorInvoiceTemplate _template;
        /// <summary>
        /// Set only by ResetDefaults_Click. Both save and delete close with DialogResult true, so
        /// SavedTemplate uses this flag to tell the caller which of the two happened.
        /// </summary>
        private bool _isDeleted = false;
        /// <summary>
        /// Kept from the constructor so that reset can also delete a template stored under this
        /// name, even when the template's VendorName differs or was filled in later on save.
        /// </summary>
        private readonly string _initialVendorName;
        /// <summary>
        /// Sample invoice for AI auto-configuration. When it is empty or missing on disk, the user
        /// is asked to pick a file instead. It is updated after a successful generation, so the
        /// next run reuses that file.
        /// </summary>
        private string _sampleFilePath;

        /// <summary>
        /// Returns the current object however the window closed, unless it was deleted, so callers
        /// pair it with DialogResult.
        /// </summary>
        public VendorInvoiceTemplate? SavedTemplate => _isDeleted ? null : _template;

        /// <summary>
        /// All three parameters are optional. A vendorName of "New Template" is treated the same as
        /// no vendor name when a fresh template is built.
        /// </summary>
        public AITemplateConfigWindow(string? vendorName = null, string? templateName = null, string? sampleFilePath = null)
        {
            InitializeComponent();
            ThemeHelper.ApplyTheme(this);
            _initialVendorName = vendorName!;
            _sampleFilePath = sampleFilePath!;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Owner-relative centering runs on Loaded because ActualWidth and ActualHeight are
            // only known after layout. Until then, CenterScreen placement applies.
            this.Loaded += (s, e) => CenterDialog();
            
            // When the lookup returns nothing, a new template is seeded from the arguments. For
            // example, vendorName "VendorA" with no templateName gives TemplateName "VendorA", and
            // the vendor name, keyword and fallback all become "VendorA". With vendorName "New
            // Template" and no templateName, TemplateName becomes "Default Layout" and the other
            // three stay empty.
            _template = VendorTemplateService.Instance.GetTemplate(vendorName, null, templateName)
                        ?? new VendorInvoiceTemplate
                        {
                            TemplateName = !string.IsNullOrWhiteSpace(templateName) ? templateName : (!string.IsNullOrWhiteSpace(vendorName) && vendorName != "New Template" ? vendorName : "Default Layout"),
                            VendorName = !string.IsNullOrWhiteSpace(vendorName) && vendorName != "New Template" ? vendorName : string.Empty,
                            SupplierNameKeyword = !string.IsNullOrWhiteSpace(vendorName) && vendorName != "New Template" ? vendorName : string.Empty,
                            FallbackSupplierName = !string.IsNullOrWhiteSpace(vendorName) && vendorName != "New Template" ? vendorName : string.Empty
                        };

            LoadTemplateToUi();
        }

        /// <summary>
        /// Without an Owner, the CenterScreen position is kept. Example: owner Left 100 and Width
        /// 1000 with dialog ActualWidth 600 gives Left = 100 + (1000 - 600) / 2 = 300.
        /// </summary>
        private void CenterDialog()
        {
            if (Owner != null)
            {
                this.Left = Owner.Left + (Owner.Width - this.ActualWidth) / 2;
                this.Top = Owner.Top + (Owner.Height - this.ActualHeight) / 2;
            }
        }

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the call only runs while it is
            // pressed.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Controls are only written into _template by save, so closing here leaves the
            // template object unchanged.
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Null string fields show as empty text, and null combo-backed fields fall back to default
        /// tags such as "auto". A tag that matches no item leaves that combo's previous selection
        /// in place.
        /// </summary>
        private void LoadTemplateToUi()
        {
            // The title falls back from template name to vendor name, then to "New Template".
            string displayName = !string.IsNullOrWhiteSpace(_template.TemplateName) ? _template.TemplateName : _template.VendorName;
            txtTitle.Text = $"Template Configuration — {(!string.IsNullOrWhiteSpace(displayName) ? displayName : "New Template")}";

            // --- General ---
            txtTemplateName.Text = _template.TemplateName ?? string.Empty;

            // --- Header Tab ---
            txtSupplierNameKeyword.Text = _template.SupplierNameKeyword ?? string.Empty;
            SelectComboByTag(cmbSupplierNamePosition, _template.SupplierNamePosition ?? "auto");
            txtFallbackSupplierName.Text = _template.FallbackSupplierName ?? string.Empty;

            txtDateKeyword.Text = _template.InvoiceDateKeyword ?? string.Empty;
            SelectComboByTag(cmbDatePosition, _template.DatePosition ?? "auto");
            SelectComboByTag(cmbDateFormat, _template.DateFormat ?? "auto");

            txtInvoiceNoKeyword.Text = _template.InvoiceNoKeyword ?? string.Empty;
            SelectComboByTag(cmbInvoiceNoPosition, _template.InvoiceNoPosition ?? "auto");

            txtGstinKeyword.Text = _template.GstinKeyword ?? string.Empty;
            SelectComboByTag(cmbGstinPosition, _template.GstinPosition ?? "auto");

            // --- Table Tab ---
            txtTableStart1.Text = _template.TableStartKeyword ?? "Description of Goods";
            txtTableStart2.Text = _template.TableStartKeyword2 ?? string.Empty;
            txtTableEnd1.Text = _template.TableEndKeyword ?? "Total";
            txtTableEnd2.Text = _template.TableEndKeyword2 ?? string.Empty;

            txtNameColHeader.Text = _template.NameColHeader ?? string.Empty;
            // Column indexes are nullable ints. Null becomes an empty tag, which selects an item
            // only if one carries an empty Tag.
            SelectComboByTag(cmbNameCol, _template.NameCol?.ToString() ?? string.Empty);

            txtQtyColHeader.Text = _template.QtyColHeader ?? string.Empty;
            SelectComboByTag(cmbQtyCol, _template.QtyCol?.ToString() ?? string.Empty);

            txtRateColHeader.Text = _template.RateColHeader ?? string.Empty;
            SelectComboByTag(cmbRateCol, _template.RateCol?.ToString() ?? string.Empty);

            txtTaxPctColHeader.Text = _template.TaxPctColHeader ?? string.Empty;
            SelectComboByTag(cmbTaxPctCol, _template.TaxPctCol?.ToString() ?? string.Empty);

            txtAmountColHeader.Text = _template.AmountColHeader ?? string.Empty;
            SelectComboByTag(cmbAmountCol, _template.AmountCol?.ToString() ?? string.Empty);

            // --- Totals Tab ---
            txtSubTotalKw.Text = _template.SubTotalKeyword ?? string.Empty;
            txtTotalTaxKw.Text = _template.TotalTaxKeyword ?? string.Empty;
            txtTotalDiscountKw.Text = _template.TotalDiscountKeyword ?? string.Empty;
            txtGrandTotalKw.Text = _template.GrandTotalKeyword ?? string.Empty;

            SelectComboByTag(cmbLayoutType, _template.LayoutType ?? "auto");
            SelectComboByTag(cmbRowsPerItem, _template.RowsPerItem?.ToString() ?? string.Empty);
            SelectComboByTag(cmbDecimalSeparator, _template.DecimalSeparator ?? "auto");
            // Unlike the other combos, this one defaults to "append_desc" rather than "auto".
            SelectComboByTag(cmbMultiLineDescAction, _template.MultiLineDescAction ?? "append_desc");
        }

        /// <summary>
        /// Order matters here: TemplateName is resolved first, because VendorName may fall back to
        /// it. Example: with blank name and vendor and a fallback supplier of "VendorA",
        /// TemplateName becomes "Custom Template" and VendorName becomes "VendorA".
        /// </summary>
        private void SaveTemplate_Click(object sender, RoutedEventArgs e)
        {
            // --- General ---
            _template.TemplateName = txtTemplateName.Text?.Trim();
            if (string.IsNullOrWhiteSpace(_template.TemplateName))
                _template.TemplateName = !string.IsNullOrWhiteSpace(_template.VendorName) ? _template.VendorName : "Custom Template";

            // --- Header Tab ---
            _template.SupplierNameKeyword = txtSupplierNameKeyword.Text?.Trim();
            _template.SupplierNamePosition = GetComboTag(cmbSupplierNamePosition);
            _template.FallbackSupplierName = txtFallbackSupplierName.Text?.Trim();
            // VendorName is filled only when blank, so this dialog never overwrites an existing
            // vendor name.
            if (string.IsNullOrWhiteSpace(_template.VendorName))
                _template.VendorName = !string.IsNullOrWhiteSpace(_template.FallbackSupplierName) ? _template.FallbackSupplierName : _template.TemplateName;

            _template.InvoiceDateKeyword = txtDateKeyword.Text?.Trim();
            _template.DatePosition = GetComboTag(cmbDatePosition);
            _template.DateFormat = GetComboTag(cmbDateFormat);

            _template.InvoiceNoKeyword = txtInvoiceNoKeyword.Text?.Trim();
            _template.InvoiceNoPosition = GetComboTag(cmbInvoiceNoPosition);

            _template.GstinKeyword = txtGstinKeyword.Text?.Trim();
            _template.GstinPosition = GetComboTag(cmbGstinPosition);

            // --- Table Tab ---
            _template.TableStartKeyword = txtTableStart1.Text?.Trim();
            _template.TableStartKeyword2 = txtTableStart2.Text?.Trim();
            _template.TableEndKeyword = txtTableEnd1.Text?.Trim();
            _template.TableEndKeyword2 = txtTableEnd2.Text?.Trim();

            _template.NameColHeader = txtNameColHeader.Text?.Trim();
            // The selected tag is parsed, so "auto", an empty tag or a missing tag stores null
            // instead of an index. For example, tag "2" stores 2.
            _template.NameCol = ParseNullableInt(GetComboTag(cmbNameCol));

            _template.QtyColHeader = txtQtyColHeader.Text?.Trim();
            _template.QtyCol = ParseNullableInt(GetComboTag(cmbQtyCol));

            _template.RateColHeader = txtRateColHeader.Text?.Trim();
            _template.RateCol = ParseNullableInt(GetComboTag(cmbRateCol));

            _template.TaxPctColHeader = txtTaxPctColHeader.Text?.Trim();
            _template.TaxPctCol = ParseNullableInt(GetComboTag(cmbTaxPctCol));

            _template.AmountColHeader = txtAmountColHeader.Text?.Trim();
            _template.AmountCol = ParseNullableInt(GetComboTag(cmbAmountCol));

            // --- Totals Tab ---
            _template.SubTotalKeyword = txtSubTotalKw.Text?.Trim();
            _template.TotalTaxKeyword = txtTotalTaxKw.Text?.Trim();
            _template.TotalDiscountKeyword = txtTotalDiscountKw.Text?.Trim();
            _template.GrandTotalKeyword = txtGrandTotalKw.Text?.Trim();

            _template.LayoutType = GetComboTag(cmbLayoutType);
            _template.RowsPerItem = ParseNullableInt(GetComboTag(cmbRowsPerItem));
            _template.DecimalSeparator = GetComboTag(cmbDecimalSeparator);
            _template.MultiLineDescAction = GetComboTag(cmbMultiLineDescAction);

            // The template is persisted before the dialog closes with DialogResult true, which
            // makes SavedTemplate return this object.
            VendorTemplateService.Instance.SaveTemplate(_template);
            MessageBox.Show($"Template '{_template.TemplateName}' saved successfully!", "Template Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            this.DialogResult = true;
            this.Close();
        }

        /// <summary>
        /// Nothing changes unless the user confirms. After confirmation, the template is deleted,
        /// the UI is cleared and the window closes.
        /// </summary>
        private void ResetDefaults_Click(object sender, RoutedEventArgs e)
        {
            string displayName = !string.IsNullOrWhiteSpace(_template.TemplateName) ? _template.TemplateName : _template.VendorName;
            var result = MessageBox.Show(
                $"Are you sure you want to delete the layout template '{displayName}' and reset all rules to defaults?\n\nAll custom table boundaries, anchor keywords, and column mappings will be cleared and permanently deleted.",
                "Delete Template & Reset Defaults",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                // Delete by vendor name, template name and vendor id
                VendorTemplateService.Instance.DeleteTemplate(_template.VendorName, _template.TemplateName, _template.VendorId);
                
                // Also delete the template stored under the vendor name the window was opened with
                if (!string.IsNullOrWhiteSpace(_initialVendorName))
                {
                    VendorTemplateService.Instance.DeleteTemplate(_initialVendorName);
                }

                // Create a blank template object to clear UI fields
                _template = new VendorInvoiceTemplate
                {
                    TemplateName = string.Empty,
                    VendorName = string.Empty
                };
                // This flag must be set before closing so that SavedTemplate reports null to the
                // caller.
                _isDeleted = true;

                // Loads the blank template into the controls. Combos with no item matching the
                // default tags keep their earlier selection.
                LoadTemplateToUi();
                MessageBox.Show("Template deleted and layout rules reset successfully.", "Template Deleted", MessageBoxButton.OK, MessageBoxImage.Information);
                this.DialogResult = true;
                this.Close();
            }
        }

        /// <summary>
        /// An async void event handler. It checks that an AI engine is configured, picks a sample
        /// file, awaits the extractor and, on success, replaces _template with the generated
        /// object. The result is not persisted until Save is clicked.
        /// </summary>
        private async void AiAutoGenerate_Click(object sender, RoutedEventArgs e)
        {
            if (!AIPurchaseSettings.Instance.IsAnyAiEngineConfigured)
            {
                MessageBox.Show("AI Auto-Configuration is disabled because no AI engine is configured.\n\nPlease open AI Scanner Configuration Settings and enter a valid Google Gemini or Groq API key.",
                                "AI Engine Not Configured", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string targetFile = _sampleFilePath;
            // The stored sample path is reused only if the file still exists; otherwise a file
            // must be chosen, and cancelling ends the handler with no change.
            if (string.IsNullOrWhiteSpace(targetFile) || !File.Exists(targetFile))
            {
                var ofd = new OpenFileDialog
                {
                    Title = "Select Sample Invoice to Auto-Configure Template with AI",
                    Filter = "Supported Invoices (*.pdf;*.png;*.jpg;*.jpeg)|*.pdf;*.png;*.jpg;*.jpeg|PDF Documents (*.pdf)|*.pdf|Image Files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
                };
                if (ofd.ShowDialog() != true) return;
                targetFile = ofd.FileName;
            }

            try
            {
                // The button stays disabled while the await is pending, which blocks a second
                // overlapping run. The finally block restores it even when the extractor throws.
                btnAiAutoGenerate.IsEnabled = false;
                btnAiAutoGenerate.Content = "⏳ AI Analyzing Invoice...";

                var extractor = new CloudVisionAiExtractor();
                // The result is a tuple of success flag, template and error text. A failure
                // without error text shows a generic message.
                var (success, generatedTemplate, error) = await extractor.GenerateTemplateWithAiAsync(targetFile);

                if (success && generatedTemplate != null)
                {
                    // The whole object is replaced, so the vendor and template names now come from
                    // the generated template rather than the ones the window opened with.
                    _template = generatedTemplate;
                    _sampleFilePath = targetFile;
                    LoadTemplateToUi();

                    MessageBox.Show($"✨ Template '{_template.TemplateName}' auto-configured successfully by AI!\n\nAll header rules, column indices, and totals rules have been pre-populated across the 3 tabs. You can review them and click 'Save Template'.",
                                    "AI Template Auto-Config Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"AI auto-configuration could not extract layout template:\n\n{error ?? "No template rules could be detected from the sample file."}",
                                    "Auto-Configuration Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"AI auto-configuration failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnAiAutoGenerate.IsEnabled = true;
                btnAiAutoGenerate.Content = "✨ Auto-Configure with AI";
            }
        }

        /// <summary>
        /// The export name comes from VendorName, then TemplateName, then "template". The file name
        /// uses a lowercased copy with invalid file name characters replaced by '_'. For example,
        /// "VendorA/North" becomes "vendora_north".
        /// </summary>
        private void ExportSelectedVendor_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string nameToExport = !string.IsNullOrWhiteSpace(_template.VendorName) ? _template.VendorName : _template.TemplateName;
                if (string.IsNullOrWhiteSpace(nameToExport)) nameToExport = "template";

                var safeFileName = nameToExport.Trim().ToLowerInvariant();
                foreach (var c in Path.GetInvalidFileNameChars())
                    safeFileName = safeFileName.Replace(c, '_');

                var sfd = new SaveFileDialog
                {
                    Filter = "JSON Files (*.json)|*.json",
                    FileName = $"inventoryplus_template_{safeFileName}_{DateTime.Now:yyyyMMdd}.json"
                };

                if (sfd.ShowDialog() == true)
                {
                    // The service receives the unmodified name, not the sanitized file-name text.
                    var json = VendorTemplateService.Instance.ExportTemplatesJson(nameToExport);
                    File.WriteAllText(sfd.FileName, json);
                    MessageBox.Show($"Vendor template '{nameToExport}' exported successfully!", "Export Template", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Follows the same save-dialog flow as the single export, but passes null to the service
        /// instead of a name.
        /// </summary>
        private void ExportAllTemplates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sfd = new SaveFileDialog
                {
                    Filter = "JSON Files (*.json)|*.json",
                    FileName = $"inventoryplus_vendor_templates_all_{DateTime.Now:yyyyMMdd}.json"
                };

                if (sfd.ShowDialog() == true)
                {
                    var json = VendorTemplateService.Instance.ExportTemplatesJson(null);
                    File.WriteAllText(sfd.FileName, json);
                    MessageBox.Show("All vendor templates exported successfully!", "Export Templates", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Export failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Another event entry point that runs the export-all flow.
        /// </summary>
        private void ExportTemplates_Click(object sender, RoutedEventArgs e) => ExportAllTemplates_Click(sender, e);

        /// <summary>
        /// The import counts as successful when either count is positive. The current template is
        /// then fetched again by vendor name so that any imported version of it shows in the UI.
        /// </summary>
        private void ImportTemplates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new OpenFileDialog { Filter = "JSON Files (*.json)|*.json" };
                if (dialog.ShowDialog() == true)
                {
                    var json = File.ReadAllText(dialog.FileName);
                    var (importedTemplates, importedAliases) = VendorTemplateService.Instance.ImportTemplatesDetailed(json);
                    if (importedTemplates > 0 || importedAliases > 0)
                    {
                        MessageBox.Show($"Imported {importedTemplates} vendor templates and {importedAliases} item aliases successfully!",
                                        "Import Templates", MessageBoxButton.OK, MessageBoxImage.Information);
                        // The lookup uses only VendorName. When it returns null, the object
                        // already being edited is kept.
                        _template = VendorTemplateService.Instance.GetTemplate(_template.VendorName, null, null) ?? _template;
                        LoadTemplateToUi();
                    }
                    else
                    {
                        MessageBox.Show("Invalid template JSON format or no templates found.", "Import Failed", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Import failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // --- Helper UI Selection ---
        private static void SelectComboByTag(System.Windows.Controls.ComboBox? cmb, string tag)
        {
            // Matching is case-insensitive and the first match wins. A null combo or tag leaves
            // the selection untouched.
            if (cmb == null || tag == null) return;
            // The cast in this loop requires every item to be a ComboBoxItem; any other item type
            // throws during the loop.
            foreach (System.Windows.Controls.ComboBoxItem item in cmb.Items)
            {
                if (string.Equals(item.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
                {
                    cmb.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the selected item's Tag text, which is null for an item without a Tag. Returns
        /// "auto" when nothing is selected or the selection is not a ComboBoxItem.
        /// </summary>
        private static string GetComboTag(System.Windows.Controls.ComboBox? cmb)
        {
            if (cmb?.SelectedItem is System.Windows.Controls.ComboBoxItem item)
                return item.Tag?.ToString();
            return "auto";
        }

        /// <summary>
        /// Text that does not parse as an integer, such as "auto", empty or null, gives null. For
        /// example, "3" gives 3.
        /// </summary>
        private static int? ParseNullableInt(string val)
        {
            if (int.TryParse(val, out int result))
                return result;
            return null;
        }
    }
}
