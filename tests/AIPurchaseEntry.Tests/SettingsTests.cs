/*
 * Covers AIPurchaseSettings persistence at the real config file path, which the test deletes
 * afterwards, and the InvoiceFolderWatcher singleton, which takes its folder and on-switch from
 * settings changed inside a SettingsScope.
 */
using System.IO;
using AIPurchaseEntry.Config;
using AIPurchaseEntry.Ingestion;
using Xunit;

namespace AIPurchaseEntry.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsSurviveSaveAndLoadAndOldModelsAreMigrated()
        {
            string path = AIPurchaseSettings.GetConfigFilePath();
            try
            {
                var settings = new AIPurchaseSettings { EngineMode = "OfflineOCR", FuzzyMatchThreshold = 0.7m, AutoCreateItems = true };
                settings.Groq.PrimaryApiKey = "gsk-1";
                settings.Save();

                // The values round-trip through the file, and the saved primary key becomes the
                // active key.
                var loaded = AIPurchaseSettings.Load();
                Assert.Equal("OfflineOCR", loaded.EngineMode);
                Assert.Equal(0.7m, loaded.FuzzyMatchThreshold);
                Assert.True(loaded.AutoCreateItems);
                Assert.Equal("gsk-1", loaded.Groq.GetActiveKey());

                // An old model name is rewritten on load, and a backup key is trimmed and used
                // when no primary key is set.
                File.WriteAllText(path, "{ \"Gemini\": { \"Model\": \"gemini-2.0-flash\", \"BackupApiKey\": \" b-key \" } }");
                loaded = AIPurchaseSettings.Load();
                Assert.Equal("gemini-3.8-flash", loaded.Gemini.Model);
                Assert.Equal("b-key", loaded.Gemini.GetActiveKey());

                // A file that is not JSON falls back to default settings instead of throwing.
                File.WriteAllText(path, "not json");
                Assert.Equal("SmartAuto", AIPurchaseSettings.Load().EngineMode);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void TheWatchFolderReportsNewPdfsAndIgnoresSpreadsheets()
        {
            string folder = Path.Combine(Path.GetTempPath(), "watch_" + System.Guid.NewGuid().ToString("N"));
            // The watcher raises its event on another thread, and BlockingCollection lets the test
            // wait for it with a timeout.
            var detected = new System.Collections.Concurrent.BlockingCollection<string>();
            System.EventHandler<string> handler = (s, p) => detected.Add(p);
            using (var scope = new SettingsScope())
            {
                scope.Settings.WatchFolderEnabled = true;
                scope.Settings.WatchFolderPath = folder;
                var watcher = InvoiceFolderWatcher.Instance;
                watcher.InvoiceFileDetected += handler;
                try
                {
                    // Start is called for a folder that does not exist yet, and the file writes
                    // below rely on it existing afterwards.
                    watcher.Start();
                    File.WriteAllText(Path.Combine(folder, "prices.xlsx"), "sheet");
                    File.WriteAllText(Path.Combine(folder, "invoice.pdf"), "%PDF-1.4");

                    // The test waits up to 15 seconds for the PDF, then 1.5 seconds during which
                    // the .xlsx must not be reported.
                    Assert.True(detected.TryTake(out string path, 15000));
                    Assert.Equal("invoice.pdf", Path.GetFileName(path));
                    Assert.False(detected.TryTake(out _, 1500));
                }
                finally
                {
                    // The singleton outlives the test, so the handler is removed and the watcher
                    // stopped before the folder is deleted.
                    watcher.InvoiceFileDetected -= handler;
                    watcher.Stop();
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
