/*
 * Runs a notification-area icon on its own STA thread with its own WinForms message loop,
 * alongside the WPF dispatcher that hosts the scanner and settings windows. The constructor
 * captures the WPF dispatcher and starts the tray thread, which builds the context menu and icon
 * and then blocks in Application.Run until Dispose ends that loop. Menu clicks and left clicks on
 * the icon go back to the WPF dispatcher to open windows. Count and status text changes are sent
 * to the tray thread through the menu's BeginInvoke. Dispose forwards itself to the tray thread
 * through the captured synchronization context, so cleanup and ExitThread run there.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms;
using AIPurchaseEntry.Config;
using AIPurchaseEntry.Views;
using NLog;

namespace AIPurchaseEntry
{
    public class TrayIconManager : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        
        private NotifyIcon _notifyIcon;
        private ContextMenuStrip _contextMenu;
        private ToolStripMenuItem _statusMenuItem;
        private ToolStripMenuItem _countMenuItem;
        /// <summary>
        /// Owns every WinForms object in this class. Those objects may be touched only on this
        /// thread.
        /// </summary>
        private Thread _trayThread;
        /// <summary>
        /// Captured once at construction; all WPF windows are created through it.
        /// </summary>
        private Dispatcher _wpfDispatcher;
        /// <summary>
        /// Stays null until the tray thread has built the menu. A Dispose call made before then
        /// runs on the calling thread.
        /// </summary>
        private SynchronizationContext _trayContext;

        /// <summary>
        /// Incremented with Interlocked from any thread and read on the tray thread when the menu
        /// text is rebuilt.
        /// </summary>
        private int _processedCount = 0;
        private Icon _currentCustomIcon = null;

        /// <summary>
        /// Frees the native icon handle that Bitmap.GetHicon allocates, which the managed Icon
        /// wrapper does not release on its own.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        public TrayIconManager()
        {
            // With no WPF Application, CurrentDispatcher returns, creating it if needed, the
            // dispatcher of the constructing thread. Windows then open only if that thread pumps
            // its dispatcher.
            _wpfDispatcher = System.Windows.Application.Current != null 
                ? System.Windows.Application.Current.Dispatcher 
                : System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // The constructor returns as soon as the thread starts, so the menu fields can still
            // be null for a short time. This is why UpdateStatusUI and ShowNotification check them
            // for null.
            _trayThread = new Thread(RunTrayMessageLoop);
            // WinForms controls and the shell notification icon need a single-threaded apartment.
            _trayThread.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the process alive if Dispose is never
            // called.
            _trayThread.IsBackground = true;
            _trayThread.Start();
        }

        private void RunTrayMessageLoop()
        {
            try
            {
                _contextMenu = new ContextMenuStrip();
                // Creating the menu installed this thread's WinForms context; Dispose sends its
                // cleanup through it.
                _trayContext = SynchronizationContext.Current;

                // Status item
                _statusMenuItem = new ToolStripMenuItem("✨ AI Purchase Scanner: Ready");
                // Disabled, so it serves as a label and cannot be clicked.
                _statusMenuItem.Enabled = false;
                _contextMenu.Items.Add(_statusMenuItem);

                _countMenuItem = new ToolStripMenuItem("📊 Processed: 0 invoices (Click to Reset)");
                // This handler runs on the tray thread, so UpdateStatusUI finds InvokeRequired
                // false and applies the new text immediately.
                _countMenuItem.Click += (s, e) =>
                {
                    _processedCount = 0;
                    UpdateStatusUI();
                };
                _contextMenu.Items.Add(_countMenuItem);

                _contextMenu.Items.Add(new ToolStripSeparator());

                // Launch Scanner
                var launchItem = new ToolStripMenuItem("📥 Launch AI Invoice Scanner...");
                launchItem.Font = new System.Drawing.Font(_contextMenu.Font, System.Drawing.FontStyle.Bold);
                launchItem.Click += (s, e) => ShowScannerWindow();
                _contextMenu.Items.Add(launchItem);

                // Configuration & Settings
                var configItem = new ToolStripMenuItem("⚙️ Configuration & API Settings...");
                configItem.Click += (s, e) => ShowConfigWindow();
                _contextMenu.Items.Add(configItem);

                // Current engine label
                var engineItem = new ToolStripMenuItem("Engine: " + AIPurchaseSettings.Instance.EngineMode);
                // The engine text is fixed when the menu is built. UpdateStatusUI rewrites only
                // the status and count items, so this label keeps its original text.
                engineItem.Enabled = false;
                _contextMenu.Items.Add(engineItem);

                // Separator & Open documentation Manual HTML
                _contextMenu.Items.Add(new ToolStripSeparator());
                var htmlManualItem = new ToolStripMenuItem("📖 Open User Manual & Configuration Guide (HTML)...");
                htmlManualItem.Click += (s, e) => OpenUserManual();
                _contextMenu.Items.Add(htmlManualItem);

                _currentCustomIcon = GenerateTrayIcon();

                _notifyIcon = new NotifyIcon
                {
                    Text = "AI Purchase Scanner: Ready",
                    Icon = _currentCustomIcon ?? SystemIcons.Application,
                    ContextMenuStrip = _contextMenu,
                    Visible = true
                };

                // Only a left click opens the scanner; a right click shows the context menu
                // through ContextMenuStrip.
                _notifyIcon.MouseClick += (s, e) =>
                {
                    if (e.Button == MouseButtons.Left)
                    {
                        ShowScannerWindow();
                    }
                };

                // With no form passed in, this pumps messages on this thread until ExitThread is
                // called here, and then the thread ends.
                System.Windows.Forms.Application.Run();
            }
            catch (Exception ex)
            {
                // After an error the thread ends and no tray icon remains. The failure is only
                // logged.
                _logger.Error(ex, "Error in AIPurchaseEntry TrayIcon message loop");
            }
        }

        /// <summary>
        /// Safe to call from any thread: Interlocked keeps concurrent increments from being lost,
        /// and the text update is sent to the tray thread.
        /// </summary>
        public void IncrementProcessedCount()
        {
            Interlocked.Increment(ref _processedCount);
            UpdateStatusUI();
        }

        /// <summary>
        /// Builds the new menu text and runs it on the tray thread. After three increments, for
        /// example, the count item reads "📊 Processed: 3 invoices (Click to Reset)". On the first
        /// update the status item switches from "Ready" to the current engine mode.
        /// </summary>
        private void UpdateStatusUI()
        {
            try
            {
                Action updateAction = () =>
                {
                    if (_statusMenuItem != null)
                    {
                        _statusMenuItem.Text = "✨ AI Purchase: " + AIPurchaseSettings.Instance.EngineMode;
                    }
                    if (_countMenuItem != null)
                    {
                        _countMenuItem.Text = $"📊 Processed: {_processedCount} invoices (Click to Reset)";
                    }
                };

                // InvokeRequired is true when the caller is not the tray thread, and BeginInvoke
                // queues the update without waiting. If the menu does not exist yet, the action
                // runs inline, and its null checks make it do nothing.
                if (_contextMenu != null && _contextMenu.InvokeRequired)
                {
                    _contextMenu.BeginInvoke(updateAction);
                }
                else
                {
                    updateAction();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Draws a 16×16 invoice glyph in code: a teal sheet, a dark inner panel and two green
        /// lines. It returns the stock application icon if drawing fails.
        /// </summary>
        private Icon GenerateTrayIcon()
        {
            try
            {
                using (Bitmap bmp = new Bitmap(16, 16))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.Clear(System.Drawing.Color.Transparent);

                        // Draw an invoice paper background
                        using (SolidBrush paperBrush = new SolidBrush(System.Drawing.Color.FromArgb(0, 173, 181)))
                        {
                            g.FillRectangle(paperBrush, 2, 1, 12, 14);
                        }

                        // Draw dark navy paper inner
                        using (SolidBrush innerBrush = new SolidBrush(System.Drawing.Color.FromArgb(28, 34, 46)))
                        {
                            g.FillRectangle(innerBrush, 4, 3, 8, 10);
                        }

                        // Draw green data lines
                        using (System.Drawing.Pen linePen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(46, 204, 113), 1f))
                        {
                            g.DrawLine(linePen, 5, 6, 11, 6);
                            g.DrawLine(linePen, 5, 8, 9, 8);
                        }

                        // Icon.FromHandle does not take ownership of the handle. Clone gives a
                        // managed icon with its own copy, so the original handle can be destroyed
                        // right away and the returned icon stays valid.
                        IntPtr hIcon = bmp.GetHicon();
                        Icon icon = (Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
                        DestroyIcon(hIcon);
                        return icon;
                    }
                }
            }
            catch
            {
                return SystemIcons.Application;
            }
        }

        /// <summary>
        /// BeginInvoke returns at once, so the tray message loop is not blocked while the modal
        /// scanner dialog is open. If no dispatcher is available, nothing happens.
        /// </summary>
        public void ShowScannerWindow()
        {
            try
            {
                var dispatcher = _wpfDispatcher ?? System.Windows.Application.Current?.Dispatcher;
                dispatcher?.BeginInvoke(new Action(() =>
                {
                    var window = new AIInvoiceScannerWindow();
                    var mainWin = System.Windows.Application.Current?.MainWindow;
                    // Ownership is set only to a main window that is already loaded and is not the
                    // new window itself. WPF refuses an owner that has not been shown.
                    if (mainWin != null && mainWin != window && mainWin.IsLoaded)
                    {
                        window.Owner = mainWin;
                    }

                    // The result is passed on only when the dialog closes with a true result and
                    // holds an extraction.
                    if (window.ShowDialog() == true && window.ExtractedResult != null)
                    {
                        AIPurchaseEntryPlugin.Instance?.NotifyInvoiceExtracted(window.ExtractedResult);
                    }
                }));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error opening AI Invoice Scanner window from tray");
            }
        }

        /// <summary>
        /// Shows a balloon for 5000 ms. It does nothing before the tray thread has created the icon
        /// or after Dispose has hidden it, and failures are logged as warnings.
        /// </summary>
        public void ShowNotification(string title, string text, ToolTipIcon icon = ToolTipIcon.Info)
        {
            try
            {
                if (_notifyIcon != null && _notifyIcon.Visible)
                {
                    _notifyIcon.ShowBalloonTip(5000, title, text, icon);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to show balloon tip");
            }
        }

        /// <summary>
        /// Opens the settings dialog modally on the WPF dispatcher; its result is not used.
        /// </summary>
        public void ShowConfigWindow()
        {
            try
            {
                var dispatcher = _wpfDispatcher ?? System.Windows.Application.Current?.Dispatcher;
                dispatcher?.BeginInvoke(new Action(() =>
                {
                    var window = new AIScannerConfigWindow();
                    window.ShowDialog();
                }));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error opening AI Scanner Configuration window from tray");
            }
        }

        /// <summary>
        /// Checks the candidate locations in list order, the plugin assembly's folder first. It
        /// opens the first file that exists and shows a message box if none is found.
        /// </summary>
        public static void OpenUserManual()
        {
            try
            {
                var pluginAssemblyDir = Path.GetDirectoryName(typeof(TrayIconManager).Assembly.Location);
                var startupDir = AppDomain.CurrentDomain.BaseDirectory;
                var standardPluginPath = Path.Combine(startupDir, "Plugin", "AIPurchaseEntry");

                var paths = new[]
                {
                    Path.Combine(pluginAssemblyDir, "AIPurchaseEntry_UserManual.html"),
                    Path.Combine(standardPluginPath, "AIPurchaseEntry_UserManual.html"),
                    Path.Combine(startupDir, "AIPurchaseEntry_UserManual.html"),
                    @"D:\Software Developements\InventoryPlus\Source\Main\InventoryPlus\Plugin\AIPurchaseEntry\AIPurchaseEntry_UserManual.html"
                };

                foreach (var p in paths)
                {
                    if (File.Exists(p))
                    {
                        // Shell execution opens the .html file in its associated program instead
                        // of trying to run it as an executable.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = p,
                            UseShellExecute = true
                        });
                        return;
                    }
                }
                System.Windows.Forms.MessageBox.Show("User Manual (AIPurchaseEntry_UserManual.html) not found.", 
                    "User Manual", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error opening user manual HTML");
            }
        }

        /// <summary>
        /// Cleanup order is icon image, then notification icon, then menu, then the end of the
        /// message loop. Fields are set to null as they are released, so a second call skips the
        /// work already done. Any exception is swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The tray controls belong to the tray thread, and ExitThread ends only the loop
                // of the thread that calls it, so a call from any other thread is sent there.
                if (_trayContext != null && _trayThread.IsAlive && Thread.CurrentThread != _trayThread)
                {
                    // Send is synchronous, so the caller waits while Dispose runs again on the
                    // tray thread. There the thread check fails and the cleanup below proceeds.
                    _trayContext.Send(_ => Dispose(), null);
                    return;
                }

                if (_currentCustomIcon != null)
                {
                    try { _currentCustomIcon.Dispose(); } catch { }
                    _currentCustomIcon = null;
                }

                if (_notifyIcon != null)
                {
                    // Hiding the icon before disposing it removes it from the notification area
                    // immediately.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                    _notifyIcon = null;
                }
                _contextMenu?.Dispose();
                // Ends the tray thread's message loop.
                System.Windows.Forms.Application.ExitThread();
            }
            catch { }
        }
    }
}
