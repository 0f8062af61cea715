/*
 * Takes an invoice as dropped files, browsed files or clipboard content and turns it into
 * reconciled invoice data for a purchase entry. One file goes through a spreadsheet parser,
 * offline OCR or a cloud vision extractor. Several files go through the extractors' multi-file
 * calls as one invoice. Either path then matches the supplier, flags a duplicate invoice number,
 * picks a vendor template and matches line items, then opens a review workbench. The engine and
 * template combo boxes are read only when processing starts. The loading overlay is shown for the
 * whole run and hidden on every exit path. `ExtractedResult` and `DialogResult` = true are set
 * only when the workbench is accepted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NLog;
using AIPurchaseEntry.Config;
using AIPurchaseEntry.Models;
using AIPurchaseEntry.Extraction;
using AIPurchaseEntry.Ingestion;
using AIPurchaseEntry.Reconciliation;
using DevExpress.Xpf.Core;

namespace AIPurchaseEntry.Views
{
    /// <summary>
    /// Magic Invoice Scan & Reconcile pop-out window.
    /// </summary>
    public partial class AIInvoiceScannerWindow : Window
    {
        /// <summary>
        /// Shared by all instances; it records the cloud-to-offline fallback warnings and the
        /// errors caught in paste and file processing.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Gets the resulting extracted and reconciled invoice data if scan succeeded.
        /// </summary>
        public ExtractedInvoiceData ExtractedResult { get; private set; }

        /// <summary>
        /// Initializes a new scanner window.
        /// </summary>
        public AIInvoiceScannerWindow()
        {
            // `InitializeComponent` must run first because every call after it touches named
            // controls. The engine selector is synced before the badge is drawn, so the badge
            // matches the chosen engine. The explicit `UpdateBadgeUI` call covers the case where
            // setting the selector index raises no change.
            InitializeComponent();
            ThemeHelper.ApplyTheme(this);
            SyncEngineSelectorFromSettings();
            UpdateBadgeUI();
            LoadTemplatesCombo();

            // Handled at window level, so Escape and Ctrl+V work whatever control has focus.
            this.KeyDown += AIInvoiceScannerWindow_KeyDown;
        }

        /// <summary>
        /// Rebuilds the template list from scratch. Item 0 has a null `Tag` and means auto-detect.
        /// Every other item carries its template object in `Tag`, which the processing methods and
        /// the configure button read back with an `as` cast; the cast yields null for item 0.
        /// </summary>
        private void LoadTemplatesCombo()
        {
            cmbVendorTemplate.Items.Clear();

            // Default auto-detect entry
            var defaultItem = new ComboBoxItem { Content = "Auto-detect, or select saved template before processing...", Tag = null };
            cmbVendorTemplate.Items.Add(defaultItem);

            // Only the values are used; the keys play no part in labels or selection.
            var templates = Templates.VendorTemplateService.Instance.GetAllTemplates();
            foreach (var kvp in templates)
            {
                // Shows "vendor [template]" only when both names are non-blank and differ ignoring
                // case, e.g. vendor "Vendor A" and template "Format 2" give "Vendor A [Format 2]".
                // Template "X" with vendor "x" gives just "X". A blank template name falls back to
                // the vendor name.
                string displayLabel = (!string.IsNullOrWhiteSpace(kvp.Value.TemplateName) && !string.IsNullOrWhiteSpace(kvp.Value.VendorName) && !string.Equals(kvp.Value.TemplateName, kvp.Value.VendorName, StringComparison.OrdinalIgnoreCase))
                                      ? (kvp.Value.VendorName + " [" + kvp.Value.TemplateName + "]")
                                      : (!string.IsNullOrWhiteSpace(kvp.Value.TemplateName) ? kvp.Value.TemplateName : kvp.Value.VendorName);
                var item = new ComboBoxItem { Content = displayLabel, Tag = kvp.Value };
                cmbVendorTemplate.Items.Add(item);
            }

            // `Items.Clear` drops the selection, so this puts the auto-detect entry back as the
            // current choice after every rebuild.
            if (cmbVendorTemplate.SelectedIndex < 0 && cmbVendorTemplate.Items.Count > 0)
            {
                cmbVendorTemplate.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Left empty on purpose: the selected template is read only when a scan starts, so
        /// changing it has no immediate effect.
        /// </summary>
        private void cmbVendorTemplate_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // No-op: user selects template explicitly before or during scan.
        }

        /// <summary>
        /// Opens the template editor for the current selection, passing null names when auto-detect
        /// is selected. After a confirmed save it reloads the list and tries to reselect the saved
        /// template.
        /// </summary>
        private void btnConfigureTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The `as` casts give null both when nothing is selected and when the auto-detect item
            // is chosen.
            Templates.VendorInvoiceTemplate selectedTemplate = (cmbVendorTemplate.SelectedItem as ComboBoxItem)?.Tag as Templates.VendorInvoiceTemplate;
            var configWindow = new AITemplateConfigWindow(selectedTemplate?.VendorName, selectedTemplate?.TemplateName, null) { Owner = this };
            if (configWindow.ShowDialog() == true)
            {
                LoadTemplatesCombo();
                if (configWindow.SavedTemplate != null)
                {
                    // Walks items in list order and stops at the first template whose template
                    // name or vendor name equals the saved one, ignoring case. An earlier template
                    // of the same vendor can therefore be picked over the one just saved. Blank
                    // names on the saved template never count as a match.
                    ComboBoxItem matchItem = null;
                    foreach (ComboBoxItem item in cmbVendorTemplate.Items)
                    {
                        var tmpl = item.Tag as Templates.VendorInvoiceTemplate;
                        if (tmpl != null)
                        {
                            bool isMatch = (!string.IsNullOrWhiteSpace(configWindow.SavedTemplate.TemplateName) && string.Equals(tmpl.TemplateName, configWindow.SavedTemplate.TemplateName, StringComparison.OrdinalIgnoreCase))
                                           || (!string.IsNullOrWhiteSpace(configWindow.SavedTemplate.VendorName) && string.Equals(tmpl.VendorName, configWindow.SavedTemplate.VendorName, StringComparison.OrdinalIgnoreCase));
                            if (isMatch)
                            {
                                matchItem = item;
                                break;
                            }
                        }
                    }

                    if (matchItem != null)
                    {
                        // Sets both the combo's `SelectedItem` and the item's own `IsSelected`
                        // flag to the matched entry.
                        cmbVendorTemplate.SelectedItem = matchItem;
                        matchItem.IsSelected = true;
                    }
                    else
                    {
                        // The saved template was not found after the reload, so the selection
                        // falls back to auto-detect rather than staying empty.
                        cmbVendorTemplate.SelectedIndex = 0;
                    }
                }
                else
                {
                    // The dialog was confirmed but reported no saved template; auto-detect is
                    // selected again.
                    cmbVendorTemplate.SelectedIndex = 0;
                }
            }
        }

        private void AIInvoiceScannerWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Close();
            }
            else if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Ctrl+V goes through the same routine as the Paste button.
                HandleClipboardPaste();
            }
        }

        /// <summary>
        /// The cloud item is hidden and disabled unless some AI engine is configured. Its label
        /// reflects which keys are present: only a Gemini key, only a Groq key, or a generic label
        /// when both or neither key is non-blank. The null checks let this run even if the named
        /// items are absent.
        /// </summary>
        private void SyncEngineSelectorFromSettings()
        {
            var settings = AIPurchaseSettings.Instance;
            bool isAiAvailable = settings.IsAnyAiEngineConfigured;

            if (cbiCloudAi != null)
            {
                cbiCloudAi.Visibility = isAiAvailable ? Visibility.Visible : Visibility.Collapsed;
                cbiCloudAi.IsEnabled = isAiAvailable;
                if (isAiAvailable)
                {
                    bool hasGemini = !string.IsNullOrWhiteSpace(settings.Gemini?.GetActiveKey());
                    bool hasGroq = !string.IsNullOrWhiteSpace(settings.Groq?.GetActiveKey());

                    if (hasGemini && !hasGroq)
                    {
                        cbiCloudAi.Content = "✨ Google Gemini Flash";
                    }
                    else if (hasGroq && !hasGemini)
                    {
                        cbiCloudAi.Content = "⚡ Groq Cloud Vision";
                    }
                    else
                    {
                        cbiCloudAi.Content = "⚡ Cloud AI (Gemini / Groq)";
                    }
                }
            }

            // Index 1 is the offline entry and index 0 the cloud entry. Offline is forced whenever
            // no AI engine is available, so a collapsed cloud item is never left selected, and
            // otherwise follows the saved EngineMode.
            bool defaultToOffline = !isAiAvailable || string.Equals(settings.EngineMode, "OfflineOCR", StringComparison.OrdinalIgnoreCase);
            if (cmbPreScanEngine != null)
            {
                cmbPreScanEngine.SelectedIndex = defaultToOffline ? 1 : 0;
            }
        }

        private void cmbPreScanEngine_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateBadgeUI();
        }

        /// <summary>
        /// Returns early if any badge control is null, so it is harmless if the selector raises its
        /// change event before those fields are set. Offline is decided by the selected item's
        /// `Tag` equal to "Offline", falling back to settings EngineMode "OfflineOCR". Both
        /// processing methods repeat this same rule, so the badge matches what they will run; keep
        /// the copies in step.
        /// </summary>
        private void UpdateBadgeUI()
        {
            if (badgeEngine == null || txtBadgeIcon == null || txtBadgeText == null)
                return;

            var settings = AIPurchaseSettings.Instance;
            bool useOffline = false;

            ComboBoxItem selectedItem = null;
            if (cmbPreScanEngine != null)
            {
                selectedItem = cmbPreScanEngine.SelectedItem as ComboBoxItem;
            }

            if (selectedItem != null)
            {
                useOffline = string.Equals(selectedItem.Tag?.ToString(), "Offline", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                useOffline = string.Equals(settings.EngineMode, "OfflineOCR", StringComparison.OrdinalIgnoreCase);
            }

            if (useOffline)
            {
                txtBadgeIcon.Text = "📶 ";
                txtBadgeText.Text = "Offline OCR";
                badgeEngine.BorderBrush = new SolidColorBrush(Color.FromRgb(0, 210, 211));
                txtBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(0, 210, 211));
            }
            else
            {
                txtBadgeIcon.Text = "⚡ ";
                // Any provider value other than "groq", including null, is labelled as Gemini.
                string providerName = string.Equals(settings.ActiveCloudProvider, "groq", StringComparison.OrdinalIgnoreCase)
                                      ? "Groq AI"
                                      : "Gemini AI";
                txtBadgeText.Text = "Cloud " + providerName;
                badgeEngine.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 204, 113));
                txtBadgeText.Foreground = new SolidColorBrush(Color.FromRgb(46, 204, 113));
            }
        }

        /// <summary>
        /// After the settings dialog is confirmed only the badge is refreshed; the engine
        /// selector's items and label are not re-synced here.
        /// </summary>
        private void badgeEngine_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            var configWindow = new AIScannerConfigWindow();
            if (configWindow.ShowDialog() == true)
            {
                UpdateBadgeUI();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Setting `DialogResult` to false marks the window as cancelled; `Close` follows
            // explicitly.
            this.DialogResult = false;
            this.Close();
        }

        private void dropZone_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drops get the copy effect and the highlight tint; other data formats leave
            // the effect as the framework set it.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
                dropZone.Background = new SolidColorBrush(Color.FromArgb(40, 0, 173, 181));
            }
        }

        private void dropZone_DragLeave(object sender, DragEventArgs e)
        {
            // Restores the theme brush from resources instead of a fixed colour, so the drop zone
            // returns to its styled look.
            dropZone.Background = (Brush)FindResource("AiDropZoneBackground");
        }

        private void dropZone_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.Copy;
            }
        }

        private async void dropZone_Drop(object sender, DragEventArgs e)
        {
            // The drop handler resets the background itself so the drag highlight does not persist
            // after a drop.
            dropZone.Background = (Brush)FindResource("AiDropZoneBackground");
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // One file takes the single-file path, which also accepts spreadsheets. Several
                // files are treated as pages of one invoice.
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    if (files.Length == 1)
                    {
                        await ProcessFileAsync(files[0]);
                    }
                    else
                    {
                        await ProcessFilesAsync(files);
                    }
                }
            }
        }

        /// <summary>
        /// Multiselect is on, so more than one chosen file goes to the multi-page path and exactly
        /// one goes to the single-file path via `FileName`.
        /// </summary>
        private async void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var openDlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Purchase Invoice Document(s) or Multi-Page Photos",
                Multiselect = true,
                Filter = "All Supported (*.pdf;*.jpg;*.jpeg;*.png;*.xlsx;*.xls;*.csv)|*.pdf;*.jpg;*.jpeg;*.png;*.xlsx;*.xls;*.csv|PDF Invoices (*.pdf)|*.pdf|Image Invoices (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png|Spreadsheets (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv"
            };
            if (openDlg.ShowDialog() == true)
            {
                if (openDlg.FileNames != null && openDlg.FileNames.Length > 1)
                {
                    await ProcessFilesAsync(openDlg.FileNames);
                }
                else if (!string.IsNullOrWhiteSpace(openDlg.FileName))
                {
                    await ProcessFileAsync(openDlg.FileName);
                }
            }
        }

        private void btnTakePhoto_Click(object sender, RoutedEventArgs e)
        {
            // Shows an information message pointing the user to browse or paste instead; no
            // capture is started.
            DXMessageBox.Show("Document Camera / Scanner integration is ready to link with your WIA device.\nFor immediate scanning, browse for an image or paste a screenshot using Ctrl+V.",
                              "Take Photo / Scanner", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void btnPaste_Click(object sender, RoutedEventArgs e)
        {
            HandleClipboardPaste();
        }

        /// <summary>
        /// An async void handler, so every failure must be caught here. The order of checks is a
        /// file list first, then a bitmap, then a warning when the clipboard has neither.
        /// </summary>
        private async void HandleClipboardPaste()
        {
            try
            {
                if (Clipboard.ContainsFileDropList())
                {
                    var fileList = Clipboard.GetFileDropList();
                    if (fileList != null && fileList.Count > 0)
                    {
                        // The clipboard file list is a string collection; `Cast` turns it into an
                        // array for the same one-versus-many split used by drop and browse.
                        string[] files = fileList.Cast<string>().ToArray();
                        if (files.Length == 1)
                        {
                            await ProcessFileAsync(files[0]);
                        }
                        else
                        {
                            await ProcessFilesAsync(files);
                        }
                        return;
                    }
                }

                if (Clipboard.ContainsImage())
                {
                    BitmapSource img = Clipboard.GetImage();
                    if (img != null)
                    {
                        // A new GUID in each temp file name keeps repeated pastes from overwriting
                        // one another.
                        string tempFile = Path.Combine(Path.GetTempPath(), $"clipboard_invoice_{Guid.NewGuid():N}.png");
                        // The `using` block closes the stream before processing begins, so the PNG
                        // is fully written and released when the extractor opens it.
                        using (var fileStream = new FileStream(tempFile, FileMode.Create))
                        {
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(img));
                            encoder.Save(fileStream);
                        }
                        await ProcessFileAsync(tempFile);
                        return;
                    }
                }

                DXMessageBox.Show("No image or document found in clipboard.\nCopy an image or PDF file to clipboard, then click Paste (Ctrl+V).",
                                  "Clipboard Empty", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error pasting invoice from clipboard");
                DXMessageBox.Show("Failed to paste from clipboard: " + ex.Message, "Paste Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Keeps only non-blank paths that exist; missing files are dropped without a message while
        /// the rest go on. For example, three paths with one missing are processed as two pages. If
        /// only one file is left, it is handed to the single-file path.
        /// </summary>
        private async Task ProcessFilesAsync(string[] filePaths)
        {
            string[] validFiles = filePaths?.Where(f => !string.IsNullOrWhiteSpace(f) && File.Exists(f)).ToArray();
            if (validFiles == null || validFiles.Length == 0)
            {
                DXMessageBox.Show("No valid files selected for processing.", "File Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (validFiles.Length == 1)
            {
                await ProcessFileAsync(validFiles[0]);
                return;
            }

            loadingOverlay.Visibility = Visibility.Visible;
            txtLoadingStatus.Text = $"Staging and extracting {validFiles.Length} invoice pages together...";

            try
            {
                var settings = AIPurchaseSettings.Instance;
                // Same engine rule as `UpdateBadgeUI`: the selector's `Tag` wins, and the saved
                // EngineMode is used only when nothing is selected.
                bool useOffline = false;
                ComboBoxItem selectedItem = null;
                if (cmbPreScanEngine != null)
                {
                    selectedItem = cmbPreScanEngine.SelectedItem as ComboBoxItem;
                }

                if (selectedItem != null)
                {
                    useOffline = string.Equals(selectedItem.Tag?.ToString(), "Offline", StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    useOffline = string.Equals(settings.EngineMode, "OfflineOCR", StringComparison.OrdinalIgnoreCase);
                }

                Templates.VendorInvoiceTemplate selectedTemplate = (cmbVendorTemplate.SelectedItem as ComboBoxItem)?.Tag as Templates.VendorInvoiceTemplate;
                ExtractedInvoiceData data;

                // Only the offline extractor receives the selected template; the cloud extractor
                // is called without it.
                if (useOffline)
                {
                    txtLoadingStatus.Text = $"Extracting {validFiles.Length} pages with Offline Windows OCR...";
                    var ocrExtractor = new OfflineWinRtOcrExtractor();
                    data = await ocrExtractor.ExtractFromMultipleFilesAsync(validFiles, selectedTemplate);
                }
                else
                {
                    txtLoadingStatus.Text = $"Analyzing {validFiles.Length} invoice pages with " + settings.ActiveCloudProvider + " Vision AI...";
                    var cloudExtractor = new CloudVisionAiExtractor();
                    data = await cloudExtractor.ExtractFromMultipleFilesAsync(validFiles);

                    // On the multi-page path any cloud failure, including a null result, falls
                    // back to offline OCR for all pages whatever the EngineMode. The single-file
                    // path falls back only in SmartAuto mode.
                    if (data == null || !data.IsSuccessful)
                    {
                        _logger.Warn("Cloud AI extraction failed ({0}) on multi-image, auto-falling back to Offline Windows OCR...", data?.ErrorMessage);
                        txtLoadingStatus.Text = "Cloud AI call failed. Automatically falling back to Offline Windows OCR for all pages...";
                        var ocrExtractor = new OfflineWinRtOcrExtractor();
                        data = await ocrExtractor.ExtractFromMultipleFilesAsync(validFiles, selectedTemplate);
                    }
                }

                // The overlay is hidden before the message so the window is usable again.
                // Returning leaves the window open for another attempt.
                if (data == null || !data.IsSuccessful)
                {
                    loadingOverlay.Visibility = Visibility.Collapsed;
                    DXMessageBox.Show(data?.ErrorMessage ?? "Failed to extract multi-page invoice data.",
                                      "Extraction Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                txtLoadingStatus.Text = "Reconciling suppliers and matching product catalog across all pages...";

                // Supplier matching runs first because every step below reads the header's matched
                // supplier fields after this call. That includes the duplicate check, the template
                // lookup and the item matcher's supplier inputs.
                var supplierMatcher = new SupplierMatcher();
                await supplierMatcher.MatchSupplierAsync(data.Header, null);

                // The result is stored on the header, and a warning text is added only when a
                // duplicate is reported, so the workbench can show both.
                bool isDup = await HostCatalogBridge.CheckDuplicateInvoiceAsync(data.Header.InvoiceNo, data.Header.MatchedHeadId);
                data.Header.IsDuplicate = isDup;
                if (isDup)
                {
                    data.Header.DuplicateWarning = "⚠️ Duplicate Warning: Invoice #" + data.Header.InvoiceNo + " was already imported in purchase vouchers!";
                }

                // A template the user chose explicitly always wins. Otherwise one is looked up by
                // the matched supplier name, or by the extracted supplier name when no match name
                // was set.
                var effectiveTemplate = selectedTemplate;
                if (effectiveTemplate == null)
                {
                    effectiveTemplate = Templates.VendorTemplateService.Instance.GetTemplate(data.Header.MatchedSupplierName ?? data.Header.SupplierName, null, null);
                }

                var itemMatcher = new ItemMatcher();
                // The supplier key prefers the GSTIN over the name. The id is passed only when
                // positive, so a `MatchedHeadId` of 0 becomes null.
                string supplierKey = !string.IsNullOrWhiteSpace(data.Header.SupplierGstin) ? data.Header.SupplierGstin : data.Header.SupplierName;
                string supplierName = !string.IsNullOrWhiteSpace(data.Header.MatchedSupplierName) ? data.Header.MatchedSupplierName : data.Header.SupplierName;
                int? supplierId = data.Header.MatchedHeadId > 0 ? (int?)data.Header.MatchedHeadId : null;
                await itemMatcher.MatchItemsAsync(supplierKey, data.Lines, null, effectiveTemplate, supplierName, supplierId);

                loadingOverlay.Visibility = Visibility.Collapsed;

                // The workbench is modal and works on the same data object. Only a true result
                // commits it; otherwise this window stays open and `ExtractedResult` is unchanged.
                var workbench = new AIScannerReviewWorkbench(data);
                if (workbench.ShowDialog() == true)
                {
                    ExtractedResult = data;
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                // Any exception in extraction, matching or the workbench hides the overlay and is
                // logged and reported; the window stays open.
                loadingOverlay.Visibility = Visibility.Collapsed;
                _logger.Error(ex, "Error processing multi-page invoice files");
                DXMessageBox.Show("An unexpected error occurred: " + ex.Message, "Processing Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Routes one file by its extension, lower-cased so ".CSV" and ".csv" are treated alike.
        /// Spreadsheets are parsed without an engine or template; other files go to offline OCR or
        /// cloud extraction. The rest mirrors the multi-page path: supplier match, duplicate flag,
        /// template pick, item match and review.
        /// </summary>
        private async Task ProcessFileAsync(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                DXMessageBox.Show("Selected file does not exist.", "File Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            loadingOverlay.Visibility = Visibility.Visible;
            txtLoadingStatus.Text = $"Processing {Path.GetFileName(filePath)}...";

            try
            {
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                Templates.VendorInvoiceTemplate selectedTemplate = (cmbVendorTemplate.SelectedItem as ComboBoxItem)?.Tag as Templates.VendorInvoiceTemplate;

                ExtractedInvoiceData data;

                if (ext == ".xlsx" || ext == ".xls" || ext == ".csv")
                {
                    txtLoadingStatus.Text = "Parsing spreadsheet columns and line items...";
                    var parser = new SpreadsheetParser();
                    // Parsing runs on a worker thread through `Task.Run`, keeping the UI and the
                    // loading overlay responsive.
                    data = await Task.Run(() => parser.ParseSpreadsheet(filePath));
                }
                else
                {
                    var settings = AIPurchaseSettings.Instance;
                    // Same engine rule as `UpdateBadgeUI` and the multi-page path.
                    bool useOffline = false;
                    ComboBoxItem selectedItem = null;
                    if (cmbPreScanEngine != null)
                    {
                        selectedItem = cmbPreScanEngine.SelectedItem as ComboBoxItem;
                    }

                    if (selectedItem != null)
                    {
                        useOffline = string.Equals(selectedItem.Tag?.ToString(), "Offline", StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        useOffline = string.Equals(settings.EngineMode, "OfflineOCR", StringComparison.OrdinalIgnoreCase);
                    }

                    if (useOffline)
                    {
                        txtLoadingStatus.Text = "Extracting with Offline Windows OCR...";
                        var ocrExtractor = new OfflineWinRtOcrExtractor();
                        data = await ocrExtractor.ExtractFromFileAsync(filePath, selectedTemplate);
                    }
                    else
                    {
                        txtLoadingStatus.Text = "Analyzing invoice with " + settings.ActiveCloudProvider + " Vision AI...";
                        var cloudExtractor = new CloudVisionAiExtractor();
                        data = await cloudExtractor.ExtractFromFileAsync(filePath);

                        // Here the offline fallback happens only when the saved EngineMode is
                        // "SmartAuto"; in any other mode a cloud failure is reported as is.
                        if (!data.IsSuccessful && string.Equals(settings.EngineMode, "SmartAuto", StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.Warn("Cloud AI extraction failed ({0}), attempting offline OCR fallback...", data.ErrorMessage);
                            txtLoadingStatus.Text = "Cloud call unavailable. Falling back to Offline OCR...";
                            var ocrExtractor = new OfflineWinRtOcrExtractor();
                            data = await ocrExtractor.ExtractFromFileAsync(filePath, selectedTemplate);
                        }
                    }
                }

                // Covers failures from the spreadsheet parser, either extractor, or the fallback.
                // The method returns with the window still open.
                if (data == null || !data.IsSuccessful)
                {
                    loadingOverlay.Visibility = Visibility.Collapsed;
                    DXMessageBox.Show(data?.ErrorMessage ?? "Failed to extract invoice data.", "Extraction Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                txtLoadingStatus.Text = "Reconciling suppliers and matching product catalog...";

                // Same order as the multi-page path: supplier matching fills the header fields
                // that the duplicate check, the template lookup and item matching read afterwards.
                var supplierMatcher = new SupplierMatcher();
                await supplierMatcher.MatchSupplierAsync(data.Header, null);

                bool isDup = await HostCatalogBridge.CheckDuplicateInvoiceAsync(data.Header.InvoiceNo, data.Header.MatchedHeadId);
                data.Header.IsDuplicate = isDup;
                if (isDup)
                {
                    data.Header.DuplicateWarning = "⚠️ Duplicate Warning: Invoice #" + data.Header.InvoiceNo + " was already imported in purchase vouchers!";
                }

                var effectiveTemplate = selectedTemplate;
                if (effectiveTemplate == null)
                {
                    effectiveTemplate = Templates.VendorTemplateService.Instance.GetTemplate(data.Header.MatchedSupplierName ?? data.Header.SupplierName, null, null);
                }

                var itemMatcher = new ItemMatcher();
                // The GSTIN is preferred as the supplier key; the id is passed only when
                // `MatchedHeadId` is above zero.
                string supplierKey = !string.IsNullOrWhiteSpace(data.Header.SupplierGstin) ? data.Header.SupplierGstin : data.Header.SupplierName;
                string supplierName = !string.IsNullOrWhiteSpace(data.Header.MatchedSupplierName) ? data.Header.MatchedSupplierName : data.Header.SupplierName;
                int? supplierId = data.Header.MatchedHeadId > 0 ? (int?)data.Header.MatchedHeadId : null;
                await itemMatcher.MatchItemsAsync(supplierKey, data.Lines, null, effectiveTemplate, supplierName, supplierId);

                loadingOverlay.Visibility = Visibility.Collapsed;

                // Only an accepted review sets `ExtractedResult` and closes this window with a
                // true `DialogResult`.
                var workbench = new AIScannerReviewWorkbench(data);
                if (workbench.ShowDialog() == true)
                {
                    ExtractedResult = data;
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception ex)
            {
                loadingOverlay.Visibility = Visibility.Collapsed;
                _logger.Error(ex, "Error processing invoice file");
                DXMessageBox.Show("An unexpected error occurred: " + ex.Message, "Processing Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
