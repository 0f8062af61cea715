using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Windows;
using InventoryPlusPlugIn; // Host inventory plugin API
using NLog;

namespace AIPurchaseEntry
{
    /// <summary>
    /// The core plugin class that integrates into the Inventory Plus host.
    /// Implements MEF Export for IVisualPlugin, INotifyPropertyChanged, and IDisposable.
    /// </summary>
    [Export(typeof(IVisualPlugin))]
    public class AIPurchaseEntryPlugin : System.ComponentModel.INotifyPropertyChanged, IVisualPlugin, IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private TrayIconManager _trayManager;
        private static readonly object _initLock = new object();
        private bool _isInitialized = false;
        private string _name = "AI Purchase Entry";
        private string _connection;
        private byte[] _imageBytes;

        /// <summary>
        /// Singleton access to the plugin instance to allow background and MEF registration.
        /// </summary>
        public static AIPurchaseEntryPlugin Instance { get; private set; }

        /// <summary>
        /// Configures the instance as the main plugin singleton.
        /// </summary>
        public AIPurchaseEntryPlugin()
        {
            // A later-constructed instance replaces this one as Instance. It is assigned before
            // initialization, so it is set even if setup fails.
            Instance = this;
            EnsureInitialized();
        }

        /// <summary>
        /// Thread-safe lazy initializer to register the tray icon and the invoice folder watcher.
        /// </summary>
        public void EnsureInitialized()
        {
            // The lock is static and shared by all plugin instances, but _isInitialized belongs to
            // this instance. Each instance therefore runs the setup once.
            lock (_initLock)
            {
                if (_isInitialized)
                    return;

                // If creating the tray manager throws, _isInitialized stays false, so the next
                // call (for example from the Connection setter) tries again. A watcher failure is
                // only logged as a warning and still counts as initialized, so the watcher is not
                // retried.
                try
                {
                    // The null check keeps an existing tray manager when a retry follows a failure
                    // later in setup.
                    if (_trayManager == null)
                    {
                        _trayManager = new TrayIconManager();
                    }

                    // Start the folder watcher as soon as the plug-in loads
                    try
                    {
                        var watcher = Ingestion.InvoiceFolderWatcher.Instance;
                        // The watcher is a singleton. Every instance that initializes adds another
                        // handler to the same event.
                        watcher.InvoiceFileDetected += (s, path) =>
                        {
                            _logger.Info($"Hot Watch Folder detected invoice: {path}");
                            // Dispose sets _trayManager to null, but this handler stays subscribed
                            // to the watcher. The check lets later detections skip the
                            // notification.
                            if (_trayManager != null)
                            {
                                _trayManager.ShowNotification(
                                    "New Invoice Ingested",
                                    $"Invoice received: {Path.GetFileName(path)}. Ready for 1-click review.",
                                    System.Windows.Forms.ToolTipIcon.Info
                                );
                            }
                        };
                        watcher.Start();
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "Could not start InvoiceFolderWatcher");
                    }

                    _isInitialized = true;
                    _logger.Info("AIPurchaseEntryPlugin successfully initialized.");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Failed to initialize AIPurchaseEntryPlugin");
                }
            }
        }

        /// <summary>
        /// The core UI plugin name displayed in the menu.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Name)));
                }
            }
        }

        /// <summary>
        /// Database connection string injected by the plugin container.
        /// </summary>
        public string Connection
        {
            get => _connection;
            set
            {
                // PropertyChanged fires only on a real change, but EnsureInitialized runs on every
                // assignment. It returns at once after a successful setup.
                if (_connection != value)
                {
                    _connection = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Connection)));
                }

                // Ensure services are started when host sets connection string
                EnsureInitialized();
            }
        }

        /// <summary>
        /// The embedded icon resource of the AI Scanner.
        /// </summary>
        public byte[] image
        {
            get
            {
                // A missing resource gives null, which is not cached, so every get reads the
                // assembly again.
                if (_imageBytes == null)
                {
                    _imageBytes = LoadEmbeddedResourceBytes("AIPurchaseEntry.Images.AIPurchase32x32.png");
                }
                return _imageBytes;
            }
        }

        private static byte[] LoadEmbeddedResourceBytes(string resourceName)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var stream = asm.GetManifestResourceStream(resourceName))
                {
                    // A missing resource or any read error gives null instead of throwing.
                    if (stream == null) return null;
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Extension list defining integration points into core menus.
        /// </summary>
        public List<PluginType> Extention
        {
            // A new list is built on each get, so callers cannot change what the next caller sees.
            get => new List<PluginType>
            {
            PluginType.GUITasks, // Creates top-level AI Purchase Entry menu button
            PluginType.Purchases // Adds the scanner to the existing Purchases menu
        };
        }

        /// <summary>
        /// The core host parameter context.
        /// </summary>
        public object param { get; set; }

        /// <summary>
        /// Permission level required to use the plugin.
        /// </summary>
        public int Permission
        {
            get => 3;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised to deliver extracted invoice data to the host.
        /// </summary>
        public event EventHandler<PluginEventArgs> RaisePluginEvent;

        /// <summary>
        /// Called when the user clicks on the plugin entry in the menu.
        /// Launches the AI Invoice Scanner window.
        /// </summary>
        public void Proc()
        {
            try
            {
                var scannerView = new Views.AIInvoiceScannerWindow();
                
                // Set window owner to the active host window to display correctly centered
                var owner = System.Windows.Application.Current?.MainWindow;
                // WPF throws if Owner is set to a window that has not been shown. IsLoaded guards
                // against that.
                if (owner != null && !ReferenceEquals(owner, scannerView) && owner.IsLoaded)
                {
                    scannerView.Owner = owner;
                }

                // ShowDialog returns bool?. Cancel or close gives false or null, and nothing is
                // delivered.
                if (scannerView.ShowDialog() == true)
                {
                    // Successfully completed scan window - deliver payload back to host
                    if (scannerView.ExtractedResult != null)
                    {
                        NotifyInvoiceExtracted(scannerView.ExtractedResult);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in AIPurchaseEntryPlugin.Proc()");
            }
        }

        /// <summary>
        /// Internal callback triggered after an invoice is extracted or manually entered.
        /// Emits PluginEventArgs carrying the extracted invoice to the host.
        /// </summary>
        internal void NotifyInvoiceExtracted(AIPurchaseEntry.Models.ExtractedInvoiceData extractedData)
        {
            // A null result is dropped without counting or raising the event.
            if (extractedData == null) return;

            if (_trayManager != null)
            {
                // The count goes up before the event and whether or not anyone subscribes.
                _trayManager.IncrementProcessedCount();
            }

            // Raise container event with the extracted invoice as parameter
            RaisePluginEvent?.Invoke(this, new PluginEventArgs
            {
                pluginType = PluginType.GUITasks,
                param = extractedData
            });
        }

        /// <summary>
        /// Executes plugin actions when spoken or triggered programmatically.
        /// </summary>
        public void Func(dynamic paramIn)
        {
            try
            {
                // A null argument returns without setting Success.
                if (paramIn == null) return;

                // Check if command is "Scan" or "Configure" via action string
                string action = paramIn.Action?.ToString() ?? "Scan";

                // A missing or null Action means Scan. Any action other than Scan or Configure
                // does nothing and leaves Success unset.
                if (string.Equals(action, "Scan", StringComparison.OrdinalIgnoreCase))
                {
                    var scannerView = new Views.AIInvoiceScannerWindow();
                    var owner = System.Windows.Application.Current?.MainWindow;
                    if (owner != null && !ReferenceEquals(owner, scannerView) && owner.IsLoaded)
                    {
                        scannerView.Owner = owner;
                    }
                    if (scannerView.ShowDialog() == true && scannerView.ExtractedResult != null)
                    {
                        // This path reports the result only through paramIn. RaisePluginEvent is
                        // not raised here.
                        paramIn.Success = true;
                        paramIn.ExtractedData = scannerView.ExtractedResult;
                        _trayManager?.IncrementProcessedCount();
                    }
                    else
                    {
                        paramIn.Success = false;
                    }
                }
                else if (string.Equals(action, "Configure", StringComparison.OrdinalIgnoreCase))
                {
                    var configView = new Views.AIScannerConfigWindow();
                    var owner = System.Windows.Application.Current?.MainWindow;
                    if (owner != null && !ReferenceEquals(owner, configView) && owner.IsLoaded)
                    {
                        configView.Owner = owner;
                    }
                    // Configure never sets Success, whatever the dialog returns.
                    configView.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error in AIPurchaseEntryPlugin.Func()");
                // Errors, including a paramIn that lacks the members read here, are reported by
                // writing Success and ErrorMessage back to paramIn.
                if (paramIn != null)
                {
                    paramIn.Success = false;
                    paramIn.ErrorMessage = ex.Message;
                }
            }
        }

        /// <summary>
        /// Retrives code-behind/xaml representation of the plugin.
        /// </summary>
        public object GetView()
        {
            // There is no embedded view. The UI is shown only as dialogs from Proc and Func.
            return null;
        }

        /// <summary>
        /// Retrives specific context-parameterized view.
        /// </summary>
        public object GetView(dynamic paramIn)
        {
            return null;
        }

        /// <summary>
        /// Clean up and dispose resources when host closes.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _trayManager?.Dispose();
                _trayManager = null;
            }
            catch
            {
                // Ignore cleanup exceptions
            }
        }
    }
}
