/*
 * A settings dialog that edits the shared AI purchase settings object. On opening, it copies the
 * stored engine mode, provider, model, API keys, match threshold and auto-create flag into the
 * controls. Changing the provider rebuilds the model list and reloads that provider's keys. A key
 * can be tested to refresh the model list, or the provider's key page can be opened. Nothing is
 * written back until Save copies the controls into the settings and persists them; Cancel closes
 * without writing.
 */
using System;
using System.Windows;
using AIPurchaseEntry.Config;
using DevExpress.Xpf.Core;

namespace AIPurchaseEntry.Views
{
    public partial class AIScannerConfigWindow : ThemedWindow
    {
        /// <summary>
        /// The shared settings instance that this window reads from on load and writes to only in
        /// btnSave_Click.
        /// </summary>
        private readonly AIPurchaseSettings _settings;

        public AIScannerConfigWindow()
        {
            InitializeComponent();
            ThemeHelper.ApplyTheme(this);

            // Must be assigned before LoadCurrentSettings, because every control value is read
            // from it.
            _settings = AIPurchaseSettings.Instance;
            LoadCurrentSettings();
        }

        /// <summary>
        /// Loads existing settings from memory into the UI controls.
        /// </summary>
        private void LoadCurrentSettings()
        {
            // Engine Mode
            if (string.Equals(_settings.EngineMode, "CloudAI", StringComparison.OrdinalIgnoreCase))
                rbCloudOnly.IsChecked = true;
            else if (string.Equals(_settings.EngineMode, "OfflineOCR", StringComparison.OrdinalIgnoreCase))
                rbOfflineOnly.IsChecked = true;
            else
                rbSmartAuto.IsChecked = true;

            // Active Cloud Provider
            if (string.Equals(_settings.ActiveCloudProvider, "groq", StringComparison.OrdinalIgnoreCase))
                cmbProvider.SelectedIndex = 1;
            else
                cmbProvider.SelectedIndex = 0;

            // Called directly so the list is filled even when setting SelectedIndex raised no
            // selection change. The threshold below is shown as a percentage: a stored 0.85
            // appears as 85, and btnSave_Click divides by 100 to store it back.
            UpdateModelList();

            // Threshold & Auto-Create
            spnThreshold.Value = _settings.FuzzyMatchThreshold * 100m;
            chkAutoCreate.IsChecked = _settings.AutoCreateItems;
        }

        private void cmbProvider_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            UpdateModelList();
        }

        private void UpdateModelList()
        {
            // Returns early if the model combo is not yet assigned, as can happen when the
            // provider selection changes while the controls are still being created.
            if (cmbModel == null) return;

            cmbModel.Items.Clear();

            // Index 0 means Gemini and any other index means Groq; RunTestConnection,
            // btnGetApiKey_Click and btnSave_Click use the same mapping.
            bool isGemini = (cmbProvider.SelectedIndex == 0);

            if (isGemini)
            {
                // Gemini Models
                cmbModel.Items.Add("gemini-3.8-flash");
                cmbModel.Items.Add("gemini-3.5-flash");
                cmbModel.Items.Add("gemini-flash-lite-latest");
                cmbModel.Items.Add("gemini-3-flash-preview");
                cmbModel.Items.Add("gemini-flash-latest");

                // A blank saved model, or one equal to either of the two ids checked below, is
                // replaced by the first listed model before it is looked up.
                string saved = _settings.Gemini.Model;
                if (string.Equals(saved, "gemini-2.0-flash", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(saved, "gemini-1.5-flash", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(saved))
                {
                    saved = "gemini-3.8-flash";
                }

                int idx = cmbModel.Items.IndexOf(saved);
                // A saved model that is not in the fixed list selects the first entry instead.
                cmbModel.SelectedIndex = (idx >= 0) ? idx : 0;

                // Reloading the keys from settings means key edits not yet saved are lost when the
                // provider is switched.
                txtPrimaryKey.Text = _settings.Gemini.PrimaryApiKey;
                txtBackupKey.Text = _settings.Gemini.BackupApiKey;
                btnGetApiKey.Content = "🔗 Open Google AI Studio to get a free API Key...";
            }
            else
            {
                // Groq Vision Models
                cmbModel.Items.Add("llama-3.2-90b-vision-preview");
                cmbModel.Items.Add("llama-3.2-11b-vision-preview");
                cmbModel.Items.Add("llama-3.3-70b-versatile");

                // Only null falls back here; an empty or unknown name misses the lookup and
                // selects index 0.
                string saved = _settings.Groq.Model ?? "llama-3.2-90b-vision-preview";
                int idx = cmbModel.Items.IndexOf(saved);
                cmbModel.SelectedIndex = (idx >= 0) ? idx : 0;

                txtPrimaryKey.Text = _settings.Groq.PrimaryApiKey;
                txtBackupKey.Text = _settings.Groq.BackupApiKey;
                btnGetApiKey.Content = "🔗 Open Groq Console to get a free API Key...";
            }
        }

        private async void btnTestPrimary_Click(object sender, RoutedEventArgs e)
        {
            await RunTestConnection(txtPrimaryKey.Text);
        }

        private async void btnTestBackup_Click(object sender, RoutedEventArgs e)
        {
            await RunTestConnection(txtBackupKey.Text);
        }

        private async System.Threading.Tasks.Task RunTestConnection(string key)
        {
            // The provider and model come from the current selections, and the key is passed
            // exactly as typed, without the trimming that Save applies.
            string provider = (cmbProvider.SelectedIndex == 0) ? "gemini" : "groq";
            string model = cmbModel.SelectedItem?.ToString() ?? "";

            lblTestStatus.Visibility = Visibility.Visible;
            lblTestStatus.Foreground = System.Windows.Media.Brushes.LightGray;
            lblTestStatus.Text = "Testing connection to " + provider + "...";

            // The grey "Testing" text stays visible until this call returns.
            var result = await AIPurchaseSettings.TestConnectionAsync(provider, key, model);

            if (result.Success)
            {
                lblTestStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(46, 204, 113)); // Green
                lblTestStatus.Text = "✓ " + result.Message;

                // Replace the model list with the discovered models, if any
                if (result.DiscoveredModels != null && result.DiscoveredModels.Count > 0)
                {
                    // On success the fixed list is replaced by the models the test reported.
                    // Switching provider later rebuilds the fixed list again.
                    cmbModel.Items.Clear();
                    foreach (var m in result.DiscoveredModels)
                    {
                        cmbModel.Items.Add(m);
                    }
                }
                
                if (!string.IsNullOrWhiteSpace(result.WorkingModel))
                {
                    // A working model that the list lacks is inserted at the top so it can be
                    // selected.
                    if (!cmbModel.Items.Contains(result.WorkingModel))
                    {
                        cmbModel.Items.Insert(0, result.WorkingModel);
                    }
                    cmbModel.SelectedItem = result.WorkingModel;
                }
            }
            else
            {
                lblTestStatus.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(231, 76, 60)); // Red
                lblTestStatus.Text = "✗ " + result.Message;
            }
        }

        private void btnGetApiKey_Click(object sender, RoutedEventArgs e)
        {
            // Picks the key page for the selected provider.
            string url = (cmbProvider.SelectedIndex == 0)
                ? "https://aistudio.google.com/app/apikey"
                : "https://console.groq.com/keys";

            try
            {
                // UseShellExecute lets the shell open the address in the default browser. Any
                // failure is caught and ignored, so the click then does nothing.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch { }
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Save Engine Mode
            if (rbCloudOnly.IsChecked == true)
                _settings.EngineMode = "CloudAI";
            else if (rbOfflineOnly.IsChecked == true)
                _settings.EngineMode = "OfflineOCR";
            else
                _settings.EngineMode = "SmartAuto";

            // Save Selected Provider & Keys
            bool isGemini = (cmbProvider.SelectedIndex == 0);
            // Only the selected provider's model and keys are written below; the other provider
            // keeps its stored values.
            _settings.ActiveCloudProvider = isGemini ? "gemini" : "groq";

            if (isGemini)
            {
                // Falls back to a fixed model name when nothing is selected in the combo.
                _settings.Gemini.Model = cmbModel.SelectedItem?.ToString() ?? "gemini-1.5-flash";
                _settings.Gemini.PrimaryApiKey = txtPrimaryKey.Text.Trim();
                _settings.Gemini.BackupApiKey = txtBackupKey.Text.Trim();
            }
            else
            {
                _settings.Groq.Model = cmbModel.SelectedItem?.ToString() ?? "llama-3.2-90b-vision-preview";
                _settings.Groq.PrimaryApiKey = txtPrimaryKey.Text.Trim();
                _settings.Groq.BackupApiKey = txtBackupKey.Text.Trim();
            }

            // Save Matching Threshold & Auto-Create
            _settings.FuzzyMatchThreshold = spnThreshold.Value / 100m;
            // The threshold is stored as a fraction, so an entered 85 is saved as 0.85.
            _settings.AutoCreateItems = chkAutoCreate.IsChecked == true;

            // Persists the in-memory settings that were changed above.
            _settings.Save();

            DXMessageBox.Show("AI Scanner Settings saved successfully to plugin configuration.", 
                "Settings Saved", 
                MessageBoxButton.OK, 
                MessageBoxImage.Information);

            // Reports success to the code that opened the window.
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Nothing has been written to _settings, so the settings in memory stay as they were.
            this.DialogResult = false;
            this.Close();
        }
    }
}
