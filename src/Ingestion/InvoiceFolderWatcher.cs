/*
 * Watches one configured folder and raises InvoiceFileDetected with the full path of each new or
 * renamed PDF or image file, once that file can be opened exclusively and is non-empty. Start
 * reads the settings, tears down any earlier watcher, creates the folder if it is missing and
 * hooks Created and Renamed to one handler. Stop unhooks and disposes that watcher. The handler
 * filters by extension and moves the readiness wait onto the thread pool, so the event is raised
 * on a background thread. One shared instance is handed out through Instance.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using NLog;

namespace AIPurchaseEntry.Ingestion
{
    /// <summary>
    /// Monitors a network or sub-folder directory using FileSystemWatcher
    /// Automatically reports purchase invoice PDFs or scans dropped into the monitored folder.
    /// </summary>
    public class InvoiceFolderWatcher : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created on the first read of Instance and kept for the life of the process.
        /// </summary>
        private static InvoiceFolderWatcher _instance;
        private FileSystemWatcher _watcher;
        private bool _isDisposed;

        public static InvoiceFolderWatcher Instance => _instance ?? (_instance = new InvoiceFolderWatcher());

        /// <summary>
        /// Event fired when a new valid invoice file is detected in the watched directory.
        /// </summary>
        public event EventHandler<string> InvoiceFileDetected;

        /// <summary>
        /// Private, so code outside the class can only reach the shared object through Instance.
        /// </summary>
        private InvoiceFolderWatcher()
        {
        }

        public void Start()
        {
            try
            {
                // Stopping first means a second Start, for example after the settings change,
                // replaces the old watcher rather than leaving two subscribed to the same handler.
                Stop();
                var settings = Config.AIPurchaseSettings.Instance;
                // Stop has already run, so calling Start with the feature disabled leaves nothing
                // watching.
                if (!settings.WatchFolderEnabled || string.IsNullOrWhiteSpace(settings.WatchFolderPath))
                {
                    _logger.Debug("InvoiceFolderWatcher is disabled or path is not set.");
                    return;
                }

                if (!Directory.Exists(settings.WatchFolderPath))
                {
                    // FileSystemWatcher throws for a directory that does not exist, so the folder
                    // is created first.
                    Directory.CreateDirectory(settings.WatchFolderPath);
                }

                // The filter lets every name through; OnFileArrived does the extension check.
                _watcher = new FileSystemWatcher(settings.WatchFolderPath)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    Filter = "*.*",
                    EnableRaisingEvents = true
                };

                _watcher.Created += OnFileArrived;
                // A file written under a temporary name and then renamed to its final one is seen
                // only by the rename.
                _watcher.Renamed += OnFileArrived;
                _logger.Info("InvoiceFolderWatcher started monitoring: " + settings.WatchFolderPath);
            }
            catch (Exception ex)
            {
                // Any failure, including folder creation, is logged as a warning and not rethrown.
                _logger.Warn(ex, "Failed to initialize InvoiceFolderWatcher on: " + Config.AIPurchaseSettings.Instance.WatchFolderPath);
            }
        }

        public void Stop()
        {
            // Does nothing when no watcher is running, so Start and Dispose call it without
            // checking.
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Created -= OnFileArrived;
                _watcher.Renamed -= OnFileArrived;
                _watcher.Dispose();
                _watcher = null;
                _logger.Debug("InvoiceFolderWatcher stopped.");
            }
        }

        private void OnFileArrived(object sender, FileSystemEventArgs e)
        {
            // Compared in lower case, so "SCAN.PDF" passes. For a rename, FullPath is the new
            // name.
            string ext = Path.GetExtension(e.FullPath).ToLowerInvariant();
            if (ext != ".pdf" && ext != ".jpg" && ext != ".jpeg" && ext != ".png" && ext != ".bmp")
                return;

            _logger.Info("Incoming invoice document detected in watch folder: " + e.FullPath);

            // Auto-process with async waiting (File may still be writing/downloading)
            Task.Run(async () =>
            {
                // A 15 second budget with 500 ms pauses gives about 30 open attempts.
                if (await WaitForFileReadyAsync(e.FullPath, TimeSpan.FromSeconds(15)))
                {
                    // Runs on a thread-pool thread; a subscriber that touches UI must marshal back
                    // itself.
                    InvoiceFileDetected?.Invoke(this, e.FullPath);
                }
                else
                {
                    _logger.Warn($"File {e.FullPath} remained locked after timeout. Skipping ingestion.");
                }
            });
        }

        private async Task<bool> WaitForFileReadyAsync(string filePath, TimeSpan timeout)
        {
            var start = DateTime.UtcNow;
            while (DateTime.UtcNow - start < timeout)
            {
                try
                {
                    // FileShare.None fails with IOException while another process still holds the
                    // file, and an empty file counts as not ready yet.
                    using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        if (stream.Length > 0)
                            return true;
                    }
                    await Task.Delay(500).ConfigureAwait(false);
                }
                catch (IOException)
                {
                    // FileNotFoundException derives from IOException, so a file removed after
                    // detection is also retried until the timeout.
                    await Task.Delay(500).ConfigureAwait(false);
                }
            }
            return false;
        }

        public void Dispose()
        {
            // Guarded, so a second Dispose does nothing.
            if (!_isDisposed)
            {
                Stop();
                _isDisposed = true;
            }
        }
    }
}
