/*
 * Runs the main window of an SNMP interface monitor. A three-page wizard takes a host address and
 * an SNMP credential, tests the credential, discovers the host's interfaces and opens one chart
 * window per chosen interface, each backed by a poll task from a lazily created PollTaskManager.
 * Poll results come back through OnDataReady, which refreshes the matching charts and recolours
 * the tray icon to the worst chart status. Window_Loaded loads settings, the SNMPv3 credential
 * pool and the saved pollers with their hosts, and OnClosing writes them back, while a tray icon
 * keeps polling alive when the window is hidden. Credential tests, discovery, chart launching and
 * the banner fetch run on worker threads and pass their results to the UI thread through the
 * dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using System.Windows.Navigation;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml;
using System.Windows.Shell;
using System.IO;
using System.Reflection;
using ValteMex.Net.SNMP;
using RBM.Controls;
using WinForms = System.Windows.Forms;
using System.Threading;
using RBM.Controls.ValidationRules;

using Newtonsoft.Json;
using System.Net;
using System.Runtime.InteropServices;

namespace RBM
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each newly launched chart gets this location string through CreatePollTaskInfo, and
        /// CreateChartWindow passes it to ChartWindow.SetLocation. SaveState later replaces it with
        /// the window's real location from GetLocation, so only charts with no saved state use it.
        /// </summary>
        private const string DefaultChartLocation = "100,100,948,485";
        /// <summary>
        /// Assigned only on the online path of the constructor. GetResponseCallback reads it to
        /// finish the banner request, so it stays null when no connection was found and then no
        /// callback is ever queued.
        /// </summary>
        private readonly WebRequest request;
        /// <summary>
        /// Created in InitTrayIcon during Window_Loaded. CreateTrayMenuItem, RemoveTrayMenuItem and
        /// UpdateGlobalStatus all dereference it, so no chart window may be created before that
        /// point.
        /// </summary>
        WinForms.NotifyIcon _trayIcon;

        /// <summary>
        /// True only between a left press on the title that took mouse capture and the next button
        /// release; MouseMove ignores movement otherwise.
        /// </summary>
        bool _movingWindow = false;
        /// <summary>
        /// The press point relative to the window. It is subtracted from the cursor position so the
        /// window keeps the same grip point while it is dragged.
        /// </summary>
        Point _movingOffset = new Point();

        /// <summary>
        /// Set by WndProc: WindowsShutDown for session-end messages and UserClosing for a
        /// system-menu close. It stays None for Close() calls such as the tray Exit item, and
        /// OnClosing branches on it.
        /// </summary>
        WinForms.CloseReason _closeReason = WinForms.CloseReason.None;
        /// <summary>
        /// Handle of the credential test running now or last run. OnFinishedCredTest reads it on a
        /// pool thread, and CancelCredentialTest, the tray Add item and the cancel link pass it in
        /// to stop the test.
        /// </summary>
        IAsyncResult _testHandle = null;
        SNMPCredentialTester _credTester = null;
        /// <summary>
        /// The device the wizard is working on. RunTestCredentials sets it, and discovery, the
        /// already-monitored check, launching and the device label on the confirmation page all
        /// read it.
        /// </summary>
        Host _host = null;
        /// <summary>
        /// Kept across Refresh clicks and replaced only after ReleaseCurrentDiscovery disposes it.
        /// The progress handlers compare the event sender with it to drop events from older runs.
        /// </summary>
        InterfaceDiscovery _discovery = null;
        /// <summary>
        /// Delegate returned by BeginDiscoveryForAll that cancels the current pass;
        /// StopCurrentDiscovery calls it once and then clears it.
        /// </summary>
        WinForms.MethodInvoker _discoveryCancel = null;
        
        /// <summary>
        /// Mirrors the selected wizard page. SelectWizardPage updates it before it changes the
        /// selection, so the re-entrant SelectionChanged call finds no change.
        /// </summary>
        int _wizardPage;
        PollTaskManager _taskManager;
        List<ChartWindow> _chartWindows;
        /// <summary>
        /// Credential shown in the details panel of the credential list. Null means a new one is
        /// being added, which btnApplyCreds_Click uses to choose between editing in place and
        /// adding.
        /// </summary>
        SNMPCredential _editingCredential;
        CredentialPool _credPool;
        /// <summary>
        /// Starts as Failed so OnFinishedCredTest has a result to report even when no test result
        /// has been fetched.
        /// </summary>
        CredentialTestResult _testResult = new CredentialTestResult() { ResultType = CredentialTestResultType.Failed };
        /// <summary>
        /// Selected interfaces that are not monitored yet. OnSelectInterface fills it and
        /// btnLaunch_Click consumes it; speed dialogs can remove entries from it.
        /// </summary>
        List<PI_Interface> _pInterfaces = new List<PI_Interface>();
        /// <summary>
        /// Discovery results shown in the interface list; it is changed only on the UI thread, from
        /// the dispatcher callbacks of discovery.
        /// </summary>
        ObservableCollection<PI_Interface> _interfacesList = new ObservableCollection<PI_Interface>();
        /// <summary>
        /// Target of the review link. CreateTabsFromManifest replaces it with the manifest's rate
        /// action URL when that action has a title.
        /// </summary>
        String rateLink = "http://www.publisher.example";


        /// <summary>
        /// Set at the start of OnClosing. The launch worker reads it to stop creating charts once
        /// the window is going away.
        /// </summary>
        bool _closing = false;
        /// <summary>
        /// Raised by every change event on the settings controls. Leaving the settings tab while it
        /// is true discards the edits through CancelSettingsChanges.
        /// </summary>
        bool _editingSettings = false;
        /// <summary>
        /// Marks the span of LoadSettings, whose own control updates would otherwise look like user
        /// edits to the tab-change handler.
        /// </summary>
        bool _loadingSettings = false;

        /// <summary>
        /// Kept as fields so chartsItem_DropDownOpening can rename the single-display item and hide
        /// the all-monitors item each time the charts submenu opens.
        /// </summary>
        WinForms.ToolStripMenuItem _tileAllMonitors;
        WinForms.ToolStripMenuItem _tileSingleDisplay;

        /// <summary>
        /// Called once in the constructor to choose between requesting a banner over the network
        /// and showing the bundled image.
        /// </summary>
        [DllImport("wininet.dll", EntryPoint = "InternetGetConnectedState")]
        private static extern bool InternetGetConnectedState(out int flags, int dwReserved);

        /// <summary>
        /// Exposed for binding. DiscoverInterfaces and StartOver clear it, and
        /// DiscoveryProgressHandler appends to it on the UI thread.
        /// </summary>
        public ObservableCollection<PI_Interface> InterfacesList
        {
            get { return this._interfacesList; }
        }

        /// <summary>
        /// Indexed by page number in SelectWizardPage, so it needs an entry for every wizard page
        /// that method can select.
        /// </summary>
        public static readonly string[] WizardHeaders = new[] { "Enter Device Information", "Select Interface", "Bandwidth Monitor Configured" };
        /// <summary>
        /// Created on first access with the thread and grouping limits from Settings, then started
        /// at once. Later poll-interval changes reach it only through SaveSettings. OnClosing also
        /// reads this property, so a manager is created and started there if none existed, then
        /// stopped at once.
        /// </summary>
        private PollTaskManager TaskManager
        {
            get
            {
                if (_taskManager == null)
                {
                    _taskManager = new PollTaskManager(OnDataReady, Settings.ThreadsCount, Settings.ThreadsCount, Settings.GroupingLimit);
                    _taskManager.PollInterval = Settings.PollInterval;

                    _taskManager.Start();
                }
                return _taskManager;
            }
        }

        /// <summary>
        /// Holds every chart window from CreateChartWindow until chartWindow_Closed removes it.
        /// Code that closes charts while walking it must iterate a copy, because each close removes
        /// an entry.
        /// </summary>
        private List<ChartWindow> ChartWindows
        {
            get
            {
                if (_chartWindows == null)
                {
                    _chartWindows = new List<ChartWindow>();
                }
                return _chartWindows;
            }
        }

        /// <summary>
        /// Filled from CredentialPool.xml by LoadCredentials and written back by SaveCredentials
        /// during closing. RestorePollers and the duplicate-name checks look credentials up in it.
        /// </summary>
        private CredentialPool CredentialPool
        {
            get
            {
                if (_credPool == null)
                {
                    _credPool = new CredentialPool();
                }
                return _credPool;
            }
        }

        /// <summary>
        /// Static cache of tray status icons keyed by the Status name. GetStatusIcon fills it on
        /// the first use of each status, so each icon resource is read once per process.
        /// </summary>
        private static readonly Dictionary<string, Drawing.Icon> _icons = new Dictionary<string, Drawing.Icon>();

        /// <summary>
        /// An exception from InitializeComponent is shown in the exception dialog and construction
        /// continues. The connection check picks the banner source: offline shows a bundled image
        /// and returns before any web request, online starts an asynchronous GET whose callback
        /// fills the banner in. Both paths send banner clicks through OpenAdLink.
        /// </summary>
        public MainWindow()
        {
            {
                try
                {
                    InitializeComponent();
                }
                catch (Exception ex)
                {
                    ExceptionWindow.ShowExceptionDialog(ex);
                }
                RestoreLocation();
                int flags;
                // The flags output is not used; only the boolean result decides the path.
                bool activeConnection = InternetGetConnectedState(out flags, 0);

                if (activeConnection == false)
                {

                    // The bundled image is given its size explicitly, 728 by 90, the same slot
                    // size the network request asks for.
                    AdButlerImage.Source = new BitmapImage(new Uri("Images/1707_npm_cnet-banners_728x90_Discover.png", UriKind.Relative));
                    AdButlerImage.Width = 728;
                    AdButlerImage.Height = 90;
                    AdButlerHyperlink.NavigateUri = new System.Uri("https://www.publisher.example/downloads");

                    AdButlerHyperlink.RequestNavigate += (sender, e) =>
                    {
                        OpenAdLink(e.Uri);
                    };
                    // Returning here leaves request null and skips the second handler registration
                    // below, so each banner click is handled once on either path.
                    return;
                }
                request = WebRequest.Create("http://servedbyadbutler.com/adserve/;ID=AD_ACCOUNT_ID;size=728x90;setID=AD_SET_ID;type=json;click=CLICK_MACRO_PLACEHOLDER");
                request.Method = "GET";
                // BeginGetResponse returns at once. GetResponseCallback runs later on a pool
                // thread and sends its changes back through the dispatcher.
                request.BeginGetResponse(new AsyncCallback(GetResponseCallback), request);

                AdButlerHyperlink.RequestNavigate += (sender, e) =>
                {
                    OpenAdLink(e.Uri);
                };
           }
        }

        /// <summary>
        /// The turned-off setting is kept in memory and in the settings checkbox; it reaches disk
        /// when OnClosed calls Settings.SaveSettings.
        /// </summary>
        void _trayIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            //Turn off tray notifications because the user doesnt want to see anymore!
            Settings.ShowTrayNotifications = false;
            cboShowTrayNotifications.IsChecked = false;
        }

        /// <summary>
        /// The tray items select main tabs by index: 2 here and 0 for Add interface. These indexes
        /// follow the tab order declared in the XAML, and manifest tabs are inserted at index 3, so
        /// they do not shift these two.
        /// </summary>
        void OnShowMIClick(object sender, EventArgs e)
        {
            tcTabs.SelectedIndex = 2;
            ActivateWindow();
        }

        /// <summary>
        /// A running credential test is cancelled and discovery stopped before StartOver, because
        /// StartOver disposes the discovery object and clears the wizard state those operations
        /// still report into.
        /// </summary>
        void OnAddInterfaceClick(object sender, EventArgs e)
        {
            if (_testHandle != null)
            {
                CancelCredentialTest(_testHandle);
            }
            StopCurrentDiscovery();
            StartOver();
            tcTabs.SelectedIndex = 0;
            ActivateWindow();
        }

        /// <summary>
        /// Flips the setting, shows it on the clicked item's check mark and saves at once instead
        /// of waiting for close.
        /// </summary>
        void OnAutostartMIClick(object sender, EventArgs e)
        {
            Settings.Autostart = !Settings.Autostart;
            (sender as WinForms.ToolStripMenuItem).Checked = Settings.Autostart;
            Settings.SaveSettings();
        }

        /// <summary>
        /// Only one About window is allowed: an open one is brought forward instead of opening a
        /// second. ShowDialog blocks until the dialog closes, and any exception it throws is
        /// ignored.
        /// </summary>
        void OnAboutMIClick(object sender, EventArgs e)
        {
            // check for existing about windows.  if it exists, just activate that, 
            AboutWindow aboutDialog = null;
            if (System.Windows.Application.Current.Windows != null)
            {
                foreach (var window in System.Windows.Application.Current.Windows)
                {
                    if (window as AboutWindow != null)
                    {
                        aboutDialog = window as AboutWindow;
                        break;
                    }
                }
            }

            if (aboutDialog == null)
            {
                // create dialog
                aboutDialog = new AboutWindow();
                aboutDialog.Owner = this;
                try
                {
                    aboutDialog.ShowDialog();
                }
                catch
                {
                }
 
            }
            else
            {
                aboutDialog.Activate();
                aboutDialog.BringIntoView();
            }
        }

        /// <summary>
        /// Opens the community forum page through App.PerformLaunch.
        /// </summary>
        void OnThwackMIClick(object sender, EventArgs e)
        {
            App.PerformLaunch("https://community.publisher.example/real-time-bandwidth-monitor/");
        }

        /// <summary>
        /// Close() here leaves _closeReason at None, so OnClosing treats it as a non-user close,
        /// hides the window and sends share counts.
        /// </summary>
        void OnExitMIClick(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Restores the window from the tray, undoing the Hide done by the close button, and puts
        /// it back in the taskbar.
        /// </summary>
        void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            this.Visibility = Visibility.Visible;
            this.WindowState = WindowState.Normal;
            ShowInTaskbar = true;
            Activate();
        }

        void OnAllActivateMIClick(object sender, EventArgs e)
        {
           ShowAllCharts();
        }

        /// <summary>
        /// Hiding keeps the windows and their poll tasks alive, so charts go on updating and Show
        /// all brings them back.
        /// </summary>
        void OnAllHideMIClick(object sender, EventArgs e)
        {
            foreach (ChartWindow window in ChartWindows)
            {
                window.Hide();
            }
        }

        void OnAllCloseMIClick(object sender, EventArgs e)
        {
           CloseAllCharts();
        }

        /// <summary>
        /// Places every chart on the primary screen. The single-screen flag makes charts beyond the
        /// grid wrap back to the top-left cell and overlap earlier ones.
        /// </summary>
        void OnTileWindowsMIClick(object sender, EventArgs e)
        {
            TileChartsOnScreen(WinForms.Screen.PrimaryScreen, ChartWindows, true);
        }

        /// <summary>
        /// Places charts screen by screen in AllScreens order and gives each screen only the charts
        /// still unplaced. If charts remain after the last screen, the index wraps to the first
        /// screen and layout starts again there with the rest, until the list is empty.
        /// </summary>
        void OnTileWindowsAllMonitorsMIClick(object sender, EventArgs e)
        {
            List<ChartWindow> unlayoutedCharts = new List<ChartWindow>(ChartWindows);

            for (int screenIndex = 0; unlayoutedCharts.Count > 0; )
            {
                WinForms.Screen screen = WinForms.Screen.AllScreens[screenIndex];
                unlayoutedCharts = TileChartsOnScreen(screen, unlayoutedCharts, false);
                screenIndex += 1;
                if (screenIndex >= WinForms.Screen.AllScreens.Length)
                {
                    screenIndex = 0;
                }               
            }
        }

        /// <summary>
        /// Sizes a grid from the working area and a preferred 550 by 400 cell, reshapes it to suit
        /// the chart count, then places charts left to right and top to bottom. Example: a 1920 by
        /// 1040 area gives 3 by 2 cells; with 4 charts, scaling by 4/6 yields 3 by 2 again, the
        /// shrink loop drops a column to 2 by 2, and each chart is 960 by 520. It returns the
        /// charts not placed, which is all of them when an exception ends the layout early.
        /// </summary>
        List<ChartWindow> TileChartsOnScreen(WinForms.Screen screen, List<ChartWindow> chartWindows, bool singleScreenLayout)
        {
            var unlayoutedChartWindows = new List<ChartWindow>(chartWindows);

            try
            {
                System.Drawing.Rectangle rect = screen.WorkingArea;
                // The count used for sizing is the number of all open charts from ChartWindows,
                // not the length of the list passed in.
                float chartCount = ChartWindows.Count;
                int optimalWindowWidth = 550;
                int optimalWindowHeight = 400;
                int horizontalWindowCount = rect.Width / optimalWindowWidth;
                int verticalWindowCount = rect.Height / optimalWindowHeight;
                int layoutmatrixCount = horizontalWindowCount * verticalWindowCount;
                
                // More cells than charts: both axes are scaled by charts/cells and rounded up by
                // adding one before truncation, then trimmed below.
                if (layoutmatrixCount > chartCount)
                {
                    //scale horizontal and vertical window count up by the same factor to cover whole screen area
                    horizontalWindowCount = (int)(horizontalWindowCount * (chartCount/layoutmatrixCount) + 1);
                    verticalWindowCount = (int)(verticalWindowCount * (chartCount / layoutmatrixCount) + 1);

                    //check if we need a continuous vertical stack of charts
                    if (horizontalWindowCount * verticalWindowCount < chartCount)
                    {
                        // The scaled grid is still too small, so the column count is kept and the
                        // rows become the integer quotient of charts by columns.
                        verticalWindowCount = (int)(chartCount / horizontalWindowCount);
                    }
                    else
                    {
                        //check if we need to adjust the factors to better fit the chart area
                        for (; horizontalWindowCount*verticalWindowCount > chartCount; )
                        {
                            // Removes one from the larger axis, or from rows on a tie, until the
                            // grid holds no more cells than charts. Example: 5 charts on a 3 by 2
                            // grid shrink to 2 by 2 here.
                            if (horizontalWindowCount > verticalWindowCount)
                            {
                                horizontalWindowCount -= 1;
                            }
                            else
                            {
                                verticalWindowCount -= 1;
                            }
                        }

                        // The shrink can go below the chart count, so one more column (when
                        // columns do not exceed rows) or one more row restores room. Continuing
                        // the example, 2 by 2 holds 4 of the 5 charts, so the columns rise to 3,
                        // giving 3 by 2.
                        if (horizontalWindowCount * verticalWindowCount < chartCount)
                        {
                            if (horizontalWindowCount <= verticalWindowCount)
                            {
                                horizontalWindowCount += 1;
                            }
                            else
                            {
                                verticalWindowCount += 1;
                            }
                        }
                    }
                }
                else
                {
                    // When the charts fill or exceed the grid, the column count stays and the row
                    // count is limited by this expression. With more than one column the integer
                    // division 1 / columns is zero, so the limit is the chart count itself.
                    verticalWindowCount = Math.Min(verticalWindowCount, (int)(chartCount + 1 / horizontalWindowCount));                    
                };
                
                // The cell size divides the working area evenly. When either count is zero, for
                // example on a working area narrower than 550 pixels, this division throws and the
                // catch below returns the charts unplaced.
                int windowWidth = rect.Width / horizontalWindowCount;
                int windowHeight = rect.Height / verticalWindowCount;
                int xWindowMatrix = 0;
                int yWindowMatrix = 0;
                // The offsets put the grid inside the working area, which may not start at 0,0 on
                // secondary screens or beside a docked taskbar.
                int xOffset = rect.Left;
                int yOffset = rect.Top;                

                foreach (ChartWindow window in chartWindows)
                {
                    window.Height = windowHeight;
                    window.Width = windowWidth;
                    window.Left = xWindowMatrix * windowWidth + xOffset;
                    window.Top = yWindowMatrix * windowHeight + yOffset;                    
                    xWindowMatrix += 1;
                    // After the last column the next chart moves to the first column of the next
                    // row.
                    if (xWindowMatrix >= horizontalWindowCount)
                    {
                        xWindowMatrix = 0;
                        yWindowMatrix += 1;
                    }
                    window.Activate();
                    // Removed as soon as it has a cell, so a break below still counts this chart
                    // as placed.
                    unlayoutedChartWindows.Remove(window);
                    // Grid full: a single-screen layout restarts at the top-left and overlaps
                    // earlier charts, while a multi-screen layout stops and leaves the rest for
                    // the next screen.
                    if (yWindowMatrix >= verticalWindowCount)
                    {
                        if (singleScreenLayout)
                        {
                            yWindowMatrix = 0;
                            xWindowMatrix = 0;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            catch
            {
            }

            return unlayoutedChartWindows;
        }


        /// <summary>
        /// Gives every chart a fixed 948 by 485 size and steps it 36 pixels right and down from the
        /// origin of the primary screen. The rows restart when the bottom edge would reach the
        /// working-area height, and both axes restart when the right edge would reach its width. On
        /// a 1920 by 1040 area, y returns to 0 after reaching 576 and the full reset comes at x =
        /// 972. Any exception stops the cascade silently.
        /// </summary>
        void OnCascadeWindowsMIClick(object sender, EventArgs e)
        {            
            try
            {
                System.Drawing.Rectangle rect = WinForms.Screen.PrimaryScreen.WorkingArea;
                int winWidth = 948, winHeight = 485;
                int x = 0, y = 0;
                int xStep = 36, yStep = 36;
                foreach (ChartWindow window in ChartWindows)
                {
                    window.Height = winHeight;
                    window.Width = winWidth;

                    window.Left = x;
                    window.Top = y;
                    window.Activate();

                    x += xStep;
                    y += yStep;

                    if (y + winHeight >= rect.Height)
                    {
                        y = 0;
                    }

                    if (x + winWidth >= rect.Width)
                    {
                        x = y = 0;
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// The native window handle exists from this point on, so the style change that removes the
        /// maximize box is made here.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

           DisableMaximizeButton();
        }

        /// <summary>
        /// Caps the window height at the available screen height on every measure pass, so the
        /// window cannot grow past the screen.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            this.MaxHeight = this.GetAvailableScreenHeight();
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// When no manifest is present yet, WebBug.Initialize runs on a pool thread. The follow-up
        /// builds UI, so it is sent back to the dispatcher; there the manifest data is loaded, the
        /// manifest tabs are created and each chart's upsell button is refreshed.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            if (!WebBug.HasManifest)
            {
                ThreadPool.QueueUserWorkItem(state =>
                {
                    WebBug.Initialize();

                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        if (WebBug.HasManifest)
                        {
                            WebBug.LoadManifestData();

                            CreateTabsFromManifest();

                            // A copy is walked so that a change to ChartWindows during the update
                            // cannot break the loop.
                            List<ChartWindow> chartWindows = new List<ChartWindow>(this.ChartWindows);
                            foreach (ChartWindow cw in chartWindows)
                            {
                                cw.UpdateUpsellButton();
                            }
                            chartWindows.Clear();
                        }
                    }));
                });
            }
        }

        /// <summary>
        /// Runs after the window has closed. The position is stored as integers and saved with all
        /// other settings; a failed save is logged and not rethrown.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Settings.WindowX = (int)this.Left;
            Settings.WindowY = (int)this.Top;

            try
            {
                Settings.SaveSettings();
            }
            catch (System.Exception)
            {
                // Settings save failed.  Ignore
                Logger.Log.Error("Cannot save settings");
            }

            Logger.Log.Debug("Close App -----------------------------------");
            base.OnClosed(e);
        }

        /// <summary>
        /// Makes the window visible again when it was hidden from the taskbar, then activates and
        /// shows it and restores it from minimized.
        /// </summary>
        public void ActivateWindow()
        {
            if (!this.ShowInTaskbar)
            {
                this.Visibility = Visibility.Visible;
            }
            Activate();
            Show();
            WindowState = WindowState.Normal;
            this.BringIntoView();
        }

        /// <summary>
        /// Uses the saved position only when RestoreWindowLoc is on; otherwise the window opens at
        /// a fixed 200,200.
        /// </summary>
        void RestoreLocation()
        {
            if (Settings.RestoreWindowLoc)
            {
                this.Left = Settings.WindowX;
                this.Top = Settings.WindowY;
            }
            else
            {
                this.Left = 200;
                this.Top = 200;
            }
        }

        /// <summary>
        /// The close button hides the window instead of closing it, so polling goes on in the tray.
        /// The balloon asks for a 5000 ms timeout, and a click on it turns further balloons off.
        /// </summary>
        void MainWindowControls_CloseClicked(object sender, RoutedEventArgs e)
        {
            Hide();

            if (Settings.ShowTrayNotifications)
            {
                _trayIcon.ShowBalloonTip(5000, string.Format("{0} is still running!", App.ApplicationName),
                                         string.Format("{0} will run in system tray so polling will continue.\r\n\r\nClick anywhere inside of this notification to prevent it displaying in the future.", App.ApplicationName),
                                         WinForms.ToolTipIcon.Info);
            }
        }

        void MainWindowControls_HelpClicked(object sender, RoutedEventArgs e)
        {
            App.LaunchHelp();
        }

        void MainWindowControls_MinimizeClicked(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// A drag starts only for the left button and only when the title text took mouse capture,
        /// so MouseMove keeps getting events after the pointer leaves the title.
        /// </summary>
        void windowHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;

            if (tbWindowTitle.CaptureMouse() == false)
                return;

            _movingWindow = true;
            _movingOffset = e.GetPosition(this);
        }

        /// <summary>
        /// The new position is the cursor minus the grip offset, snapped to a screen edge within 20
        /// pixels. Left and Top are written only when they differ from the current values.
        /// </summary>
        void windowHeader_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_movingWindow)
                return;

            Point newPos = WindowExtensionMethods.GetMousePosition(this);
            newPos.X -= _movingOffset.X;
            newPos.Y -= _movingOffset.Y;

            Point snapPos = WindowExtensionMethods.SnapToScreenEdge(this, 20, newPos);

            if (snapPos.X != Left || snapPos.Y != Top)
            {
                Left = snapPos.X;
                Top = snapPos.Y;
            }
        }

        /// <summary>
        /// Ends the drag on any button release and frees the capture taken in MouseDown.
        /// </summary>
        void windowHeader_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _movingWindow = false;
            this.tbWindowTitle.ReleaseMouseCapture();

        }       

        /// <summary>
        /// Builds a tab header panel that holds the tab text and the optional 'new' image, and
        /// keeps the text in the panel's Tag so tcTabs_SelectionChanged can recover it after the
        /// header is rebuilt. The text relation decides orientation and child order. With no image,
        /// or with a relation that matches no branch, the panel is horizontal and a negative left
        /// margin pulls the image back toward the end of the text.
        /// </summary>
        UIElement GetTabItemHeader(string text, bool showNewImage, BitmapImage newImage, WebBug.TextRelation textRelation)
        {
            StackPanel result = new StackPanel();
            Image updateBalloon = new Image();
            TextBlock textHeader = new TextBlock();

            result.Tag = text;
            textHeader.Text = text;

            result.Margin = new Thickness(-2);
            result.Orientation = Orientation.Vertical;

            textHeader.VerticalAlignment = VerticalAlignment.Center;
            textHeader.HorizontalAlignment = HorizontalAlignment.Center;

            updateBalloon.Stretch = Stretch.None;
            updateBalloon.SnapsToDevicePixels = true;
            updateBalloon.Source = newImage;
            // Hidden rather than Collapsed, so the image keeps its layout slot whether or not it
            // is shown.
            updateBalloon.Visibility = showNewImage ? Visibility.Visible : Visibility.Hidden;

            if (newImage != null)
            {
                if (textRelation == WebBug.TextRelation.ImageRightOfText)
                {
                    result.Orientation = Orientation.Horizontal;
                    textHeader.Margin = new Thickness(20, 0, 0, 0);
                    updateBalloon.Margin = new Thickness(-2, 0, 0, 5);
                    updateBalloon.VerticalAlignment = VerticalAlignment.Bottom;
                    updateBalloon.HorizontalAlignment = HorizontalAlignment.Right;
                    result.Children.Add(textHeader);
                    result.Children.Add(updateBalloon);
                }
                else if (textRelation == WebBug.TextRelation.ImageLeftOfText)
                {
                    result.Children.Add(textHeader);
                    result.Children.Add(updateBalloon);
                }
                else if (textRelation == WebBug.TextRelation.ImageAboveText)
                {
                    result.Orientation = Orientation.Vertical;
                    result.Children.Add(updateBalloon);
                    result.Children.Add(textHeader);
                }
                else if (textRelation == WebBug.TextRelation.ImageBelowText)
                {
                    result.Orientation = Orientation.Vertical;
                    result.Children.Add(textHeader);
                    result.Children.Add(updateBalloon);
                }
                else
                {
                    result.Orientation = Orientation.Horizontal;
                    textHeader.Margin = new Thickness(20, 0, 0, 0);
                    updateBalloon.Margin = new Thickness(-2, 0, 0, 5);
                    updateBalloon.VerticalAlignment = VerticalAlignment.Bottom;
                    updateBalloon.HorizontalAlignment = HorizontalAlignment.Right;
                    result.Children.Add(textHeader);
                    result.Children.Add(updateBalloon);
                }
            }
            else
            {
                result.Orientation = Orientation.Horizontal;
                textHeader.Margin = new Thickness(20, 0, 0, 0);
                updateBalloon.Margin = new Thickness(-23, 0, 0, 8);
                updateBalloon.VerticalAlignment = VerticalAlignment.Bottom;
                updateBalloon.HorizontalAlignment = HorizontalAlignment.Right;
                result.Children.Add(textHeader);
                result.Children.Add(updateBalloon);
            }

            return result;
        }

        /// <summary>
        /// Order matters here. The tray icon must exist before LoadState, because restoring pollers
        /// creates chart windows that add tray menu items. The credential pool must be loaded
        /// before LoadState, because restored SNMPv3 hosts look their credential up by name.
        /// _editingSettings is reset again after loading, since setting control values fires the
        /// handlers that raise it.
        /// </summary>
        void Window_Loaded(object sender, RoutedEventArgs args)
        {
            _editingSettings = false;
            InitTrayIcon();
            
            LoadCredentials();

            LoadSettings();
            LoadState();

            ClearWizardV3CredsFields();            
            _editingSettings = false;

            // The hook lets WndProc see session-end and system-command messages and record the
            // close reason.
            var source = PresentationSource.FromDependencyObject(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(WndProc);
            }

            // When the setting is on, this window renders in software from start-up.
            if (Settings.SoftwareGraphicsOverride)
            {
               (PresentationSource.FromVisual(this) as HwndSource).CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
             }

            Logger.Log.Debug("Application started--------------------------");        
        }

        /// <summary>
        /// Polling is stopped and cancelled first, so no OnDataReady updates reach charts that
        /// CloseInternal is about to close. Credentials and state are saved while ChartWindows and
        /// the tasks are still intact, because SaveState reads both.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            _closing = true;
            TaskManager.Stop();
            TaskManager.CancelAll();

            SaveCredentials();
            SaveState();

            // Closes every other application window and hides the tray icon so it does not linger
            // in the notification area.
            CloseInternal();
            
            // Only the system menu close or Alt+F4 sets UserClosing. Tray Exit and session end
            // take this branch, which hides the window at once and sends the share counts.
            if (_closeReason != WinForms.CloseReason.UserClosing)
            {
                Hide();
                WebBug.SendShareCounts();
            }
          
            base.OnClosing(e);
        }

        void Window_Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App.LaunchHelp();
        }

        

        void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            App.PerformLaunch("http://www.publisher.example/");
        }

        /// <summary>
        /// SelectionChanged bubbles up from nested selectors such as combo boxes and lists, so only
        /// events raised by tcTabs itself are handled. A selected manifest tab loses its 'new'
        /// image and is recorded as viewed. Any tab change also swaps the gear image, discards
        /// unsaved settings edits unless settings are loading, clears device errors and ends
        /// credential editing.
        /// </summary>
        void tcTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            TabControl tabControl = sender as TabControl;
            if (tabControl != null && tabControl.Name == "tcTabs" && sender == e.OriginalSource)
            {
                string tabName = string.Empty;
                TabItem newTab = GetTabItemFromList(e.AddedItems);
                TabItemDescriptor tid = null;

                if (newTab != null)
                {
                    tid = newTab.Tag as TabItemDescriptor;
                }

                if (tid != null && tid.IsDynamic)
                {
                    StackPanel sp = newTab.Header as StackPanel;
                    if (sp != null)
                    {
                        // The Tag holds the plain tab text set by GetTabItemHeader. The TextBlock
                        // search covers panels without it and keeps the last text block it finds.
                        if (sp.Tag != null && sp.Tag is string)
                        {
                            tabName = sp.Tag.ToString();
                        }
                        else
                        {
                            foreach (var o in sp.Children)
                            {
                                if (o is TextBlock)
                                {
                                    tabName = (o as TextBlock).Text;
                                }
                            }
                        }

                        if (tabName.Trim().Length > 0)
                        {
                            // The header is rebuilt with no image, so the 'new' marker disappears
                            // once the tab has been seen.
                            newTab.Header = GetTabItemHeader(tabName, false, null, WebBug.TextRelation.Overlay);
                        }
                    }
                    else
                    {
                        // Headers that are not panels use their own string form as the name.
                        tabName = newTab.Header.ToString();
                    }

                    // Trimmed and lower-cased, so the viewed mark does not depend on case or
                    // surrounding spaces; an empty name records nothing.
                    string key = tabName.Trim().ToLowerInvariant();
                    if (key.Length > 0)
                    {
                        Settings.MarkTabAsViewed(key);
                    }
                }

                if (tcTabs.SelectedItem != null)
                {
                    if (((TabItem)tcTabs.SelectedItem).Name == "tiSettings")
                    {
                        string imgUrl = @"pack://application:,,,/RealtimeBandwidthMonitor;component/Images/gear2.png";
                        imgSettingsGear.Source = new BitmapImage(new Uri(imgUrl));
                    }
                    else
                    {
                        string imgUrl = @"pack://application:,,,/RealtimeBandwidthMonitor;component/Images/gear_inactive.png";
                        imgSettingsGear.Source = new BitmapImage(new Uri(imgUrl));
                    }
                    // IsInitialized skips selection events raised while the window is still being
                    // built.
                    if (this.IsInitialized == true)
                    {
                        if (_editingSettings == true && _loadingSettings == false)
                        {
                            CancelSettingsChanges();
                        }
                        ClearDeviceInfoErrors();
                        CancelCredentialEdit();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first TabItem among the added items, or null for a null list or a list with
        /// no TabItem.
        /// </summary>
        TabItem GetTabItemFromList(IList list)
        {
            if (list == null)
            {
                return null;
            }

            foreach (var o in list)
            {
                TabItem ti = o as TabItem;
                if (ti != null)
                {
                    return ti;
                }
            }
            return null;
        }

        /// <summary>
        /// Opens the link target outside the app; a null argument or null URI is ignored.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            if (e != null && e.Uri != null)
            {
                App.PerformLaunch(e.Uri.ToString());
            }
        }

        /// <summary>
        /// Clears only the maximize-box bit in the native window style and writes the style back,
        /// keeping every other bit.
        /// </summary>
        private void DisableMaximizeButton()
        {
            IntPtr hWnd = new WindowInteropHelper(this).Handle;
            int style = NativeMethods.GetWindowLongPtr(hWnd, NativeMethods.GWL_STYLE);

            NativeMethods.SetWindowLongPtr(hWnd, NativeMethods.GWL_STYLE, style & (~NativeMethods.WS_MAXIMIZEBOX));
        }

        /// <summary>
        /// Each share text passes its service key to WebBug.PerformShareAction.
        /// </summary>
        private void textUpdateFacebook_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WebBug.PerformShareAction("facebook");
        }

        private void textTweet_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WebBug.PerformShareAction("twitter");
        }

        private void textEmail_MouseUp(object sender, MouseButtonEventArgs e)
        {
            WebBug.PerformShareAction("email");
        }

        
        /// <summary>
        /// Opens the logo's web page; a failure to start the browser is logged and otherwise
        /// ignored.
        /// </summary>
        private void imgSwLogo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(@"http://www.publisher.example");
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Failed to start http://www.publisher.example: ", ex);
            }
        }


        /// <summary>
        /// Uses the current rateLink, which the manifest may have replaced.
        /// </summary>
        private void RateAndReviewClick()
        {

            try
            {
                System.Diagnostics.Process.Start(rateLink);
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Failed to start" + rateLink + ": " + ex);
            }
        }

        private void textReview_MouseUp(object sender, MouseButtonEventArgs e)
        {
            RateAndReviewClick();
        }

        private void tcTabs_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (tcTabs.SelectedItem != null)
            {
                TabItemDescriptor tid = ((TabItem)tcTabs.SelectedItem).Tag as TabItemDescriptor;
                if (tid != null && tid.IsDynamic)
                {
                    tcTabs.Focus();
                }
            }
        }

        /// <summary>
        /// Escape cancels credential editing, but only while main tab index 1 is shown and the
        /// credential detail grid is enabled.
        /// </summary>
        private void window_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (tcTabs.SelectedIndex == 1)
                {
                    if (this.grdDetailCredentials.IsEnabled)
                    {
                        this.CancelCredentialEdit();
                    }

                }
            }
        }

        /// <summary>
        /// Only records why the window is closing, and always returns zero without setting handled,
        /// so WPF still processes every message. For WM_SYSCOMMAND the low four bits of wParam are
        /// used by the system, so they are masked off before comparing with SC_CLOSE.
        /// </summary>
        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case NativeMethods.WM_ENDSESSION:
                case NativeMethods.WM_QUERYENDSESSION:
                    {
                        // Shutdown windows
                        _closeReason = System.Windows.Forms.CloseReason.WindowsShutDown;
                        break;
                    }
                case NativeMethods.WM_SYSCOMMAND:
                    {
                        if (((int)wParam & 0xFFF0) == NativeMethods.SC_CLOSE)
                        {
                            _closeReason = System.Windows.Forms.CloseReason.UserClosing;
                        }

                        break;
                    }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Closing the chart windows here raises chartWindow_Closed for each one, which updates the
        /// task manager and the tray menu while the app shuts down.
        /// </summary>
        void CloseInternal()
        {
            foreach (var w in System.Windows.Application.Current.Windows)
            {
                if (this != w)
                {
                    (w as System.Windows.Window).Close();
                }
            }
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
            }
        }

        /// <summary>
        /// Writes the NotifyIcon's private text field by reflection, which goes around the shorter
        /// length limit of the public Text setter. It then calls the private UpdateIcon when the
        /// icon has already been added, so the shown tooltip refreshes. Text of 128 characters or
        /// more is rejected first.
        /// </summary>
        private static void SetNotifyIconText(WinForms.NotifyIcon ni, string text)
        {
            if (text.Length >= 128)
                throw new ArgumentOutOfRangeException("Text limited to 127 characters");
            Type t = typeof(WinForms.NotifyIcon);
            BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance;
            t.GetField("text", hidden).SetValue(ni, text);
            if ((bool)t.GetField("added", hidden).GetValue(ni))
                t.GetMethod("UpdateIcon", hidden).Invoke(ni, new object[] { true });
        }

        /// <summary>
        /// The icon comes from a manifest resource named after this class's namespace, so renaming
        /// either the namespace or the icon file breaks the lookup. The charts item is at index 2
        /// of the menu; CreateTrayMenuItem and RemoveTrayMenuItem find it by that index, so no item
        /// may be added above it or removed.
        /// </summary>
        void InitTrayIcon()
        {
            _trayIcon = new WinForms.NotifyIcon();

            Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
            string resourceName = this.GetType().Namespace + ".orion_generic_icon_orange.ico";

            using (var iconStream = thisExe.GetManifestResourceStream(resourceName))
            {
                _trayIcon.Icon = new Drawing.Icon(iconStream);
            }

            _trayIcon.DoubleClick += new EventHandler(TrayIcon_DoubleClick);
            _trayIcon.Visible = true;
            _trayIcon.BalloonTipClicked += new EventHandler(_trayIcon_BalloonTipClicked);

            // The window title becomes the tooltip through the public Text setter and its length
            // limit.
            _trayIcon.Text = this.Title;
            
            WinForms.ContextMenuStrip contextMenu = new WinForms.ContextMenuStrip();
            contextMenu.Items.AddRange(new WinForms.ToolStripItem[]{
                new WinForms.ToolStripMenuItem(string.Format("Show {0} configuration", App.ApplicationName), null, OnShowMIClick),
                new WinForms.ToolStripMenuItem("Add interface...", null, OnAddInterfaceClick),
                new WinForms.ToolStripMenuItem("Chart Windows", null),                
                new WinForms.ToolStripSeparator(),
                new WinForms.ToolStripMenuItem("Autostart with Windows", null, OnAutostartMIClick) { Checked = Settings.Autostart},
                new WinForms.ToolStripSeparator(),
                new WinForms.ToolStripMenuItem(string.Format("About {0}...", App.ApplicationName), null, OnAboutMIClick),
                new WinForms.ToolStripMenuItem("Thwack user forum", null, OnThwackMIClick),
                new WinForms.ToolStripSeparator(),
                new WinForms.ToolStripMenuItem("Exit", null, OnExitMIClick)
            });

            WinForms.ToolStripMenuItem chartsItem = (WinForms.ToolStripMenuItem)contextMenu.Items[2];
            chartsItem.Enabled = false; //switched on when a window is created.

            _tileAllMonitors = new WinForms.ToolStripMenuItem("Tile charts", null, OnTileWindowsAllMonitorsMIClick); //display if system has multiple displays
            _tileSingleDisplay = new WinForms.ToolStripMenuItem("Tile charts on single display", null, OnTileWindowsMIClick);


            // Chart entries are later inserted at index 0, above this first separator, so these
            // fixed commands stay at the bottom of the submenu.
            chartsItem.DropDownItems.AddRange(new WinForms.ToolStripItem[]{
                new WinForms.ToolStripSeparator(),
                new WinForms.ToolStripMenuItem("Show all", null, OnAllActivateMIClick),
                new WinForms.ToolStripMenuItem("Hide all", null, OnAllHideMIClick),
                new WinForms.ToolStripMenuItem("Close all", null, OnAllCloseMIClick),
                new WinForms.ToolStripSeparator(),
                _tileSingleDisplay,                
                _tileAllMonitors, //display if system has multiple displays                
                new WinForms.ToolStripMenuItem("Cascade windows", null, OnCascadeWindowsMIClick)
            });
            chartsItem.DropDownOpening += new EventHandler(chartsItem_DropDownOpening);
            
            _trayIcon.ContextMenuStrip = contextMenu;
        }

        /// <summary>
        /// Screens are counted each time the submenu opens, so monitors added or removed while the
        /// app runs are reflected.
        /// </summary>
        void chartsItem_DropDownOpening(object sender, EventArgs e)
        {
            if (WinForms.Screen.AllScreens.Length < 2)
            {
                _tileSingleDisplay.Text = "Tile charts";
                _tileAllMonitors.Visible = false;
            }
            else
            {
                _tileSingleDisplay.Text = "Tile charts on single display";
                _tileAllMonitors.Visible = true;
            }
        }

        /// <summary>
        /// Adds one web-content tab per manifest tab item and sets up the share panel from the
        /// manifest's rate action. When no manifest is present, it only restores the default logo
        /// tooltip and rate link.
        /// </summary>
        void CreateTabsFromManifest()
        {
            if (!WebBug.HasManifest)
            {
                this.imgSwLogo.ToolTip = "www.publisher.example";
                this.rateLink = "http://www.publisher.example";
                this.shareContent.RateLink = this.rateLink;
                return;

            }

            // With a title, the rate action's URL becomes the rate link and the share panel moves
            // down 44 pixels per manifest tab below a 170-pixel base, so 3 tabs give a top margin
            // of 302. Without a title the panel is collapsed.
            if (WebBug.ActionItems.ContainsKey("ratethis"))
            {                                
                //need the rate this action for the tab
                var action = WebBug.ActionItems["ratethis"];
                
                if (string.IsNullOrEmpty(action.Title) == false)
                {
                    // set the rate link from the manifest
                    this.rateLink = action.Url;
                    this.shareContent.RateLink = this.rateLink;
                    this.shareContent.Margin = new Thickness(10, 170 + (WebBug.TabItems.Count * 44), 0, 0);
                }
                else
                {
                    this.shareContent.Visibility = Visibility.Collapsed;
                }
            }

            // A property descriptor for TabItem.IsSelected lets the code hear selection changes on
            // each new tab without subclassing TabItem.
            System.ComponentModel.DependencyPropertyDescriptor dpDesc =
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(TabItem.IsSelectedProperty,typeof(TabItem));


            var imageData = WebBug.GetImage("tabheadernew");
            foreach (var item in WebBug.TabItems)
            {
                TabItem newTabItem = new TabItem();

                // The 'new' image appears only when the item changed after the tab was last viewed
                // and the manifest provides that image.
                if (item.Value.LastUpdated > Settings.DateTabLastViewed(item.Key) && imageData.Image != null)
                {
                    newTabItem.Header = GetTabItemHeader(item.Key, true, imageData.Image, imageData.TextRelation);
                }
                else
                {
                    newTabItem.Header = GetTabItemHeader(item.Key, false, null, WebBug.TextRelation.Overlay);                
                }

                // UriKind.Absolute makes this throw for a relative URL, which ends tab creation at
                // this item.
                Uri tabUrl = new Uri(item.Value.Url, UriKind.Absolute);
                WebContentControl webContent = new WebContentControl();
                
                // The web content loads lazily: the handler fires on the first IsSelected change,
                // removes itself so it runs once, and only then loads the URL. It is declared
                // before assignment so the lambda can refer to itself.
                EventHandler tabContentLoader = null;
                tabContentLoader = (o, e) =>
                    {
                        dpDesc.RemoveValueChanged(newTabItem, tabContentLoader);
                        webContent.LoadUrl(tabUrl.ToString());
                    };

                newTabItem.Content = webContent;
                // A Ctrl+click on the tab opens the same URL in the default browser. Plain clicks
                // return early and go on to normal tab selection, and errors starting the browser
                // are ignored.
                newTabItem.PreviewMouseLeftButtonDown += (o, e) =>
                    {
                        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                        {
                            return;
                        }

                        try
                        {
                            System.Diagnostics.Process.Start(tabUrl.ToString());
                        }
                        catch (Exception)
                        {
                            //Ignore errors
                        }
                    };

                newTabItem.Tag = new TabItemDescriptor() { IsDynamic = true };
                // Each item is inserted at index 3, which pushes tabs inserted earlier to the
                // right, so the tabs appear in reverse manifest order after the first three: items
                // A then B end up as B, A.
                this.tcTabs.Items.Insert(3, newTabItem);
                dpDesc.AddValueChanged(newTabItem, tabContentLoader);
            }
        }



        /// <summary>
        /// The worst status wins: Critical ends the scan, Warning is kept over Good, and Good is
        /// kept over Unknown. Example: Good, Warning, Good gives Warning, while no windows or only
        /// Unknown statuses give Unknown and the gray icon.
        /// </summary>
        void UpdateGlobalStatus()
        {
            Status status = Status.Unknown;

            foreach (ChartWindow window in ChartWindows)
            {
                if (window.Status == Status.Critical)
                {
                    status = Status.Critical; // this will be max value
                    break;
                }
                else if (window.Status == Status.Warning)
                {
                    status = Status.Warning;
                }
                else if (window.Status == Status.Good)
                {
                    status = status == Status.Warning ? Status.Warning : Status.Good;
                }
            }

            _trayIcon.Icon = GetStatusIcon(status);
        }

        /// <summary>
        /// Loads the icon for a status once and caches it. Any status other than Critical, Warning
        /// or Good maps to the gray icon.
        /// </summary>
        private Drawing.Icon GetStatusIcon(Status status)
        {
            string key = status.ToString();
            if (!(_icons.Keys.Contains(key)))
            {
                switch(status)
                {
                    case Status.Critical:
                        {
                            _icons.Add(key, new Drawing.Icon(System.Windows.Application.GetResourceStream(new Uri("/RealtimeBandwidthMonitor;component/Images/sw-status-icon-red.ico", UriKind.Relative)).Stream));
                            break;
                        }

                    case Status.Warning:
                        {
                            _icons.Add(key, new Drawing.Icon(System.Windows.Application.GetResourceStream(new Uri("/RealtimeBandwidthMonitor;component/Images/sw-status-icon-yellow.ico", UriKind.Relative)).Stream));
                            break;
                        }

                    case Status.Good:
                        {
                            _icons.Add(key, new Drawing.Icon(System.Windows.Application.GetResourceStream(new Uri("/RealtimeBandwidthMonitor;component/Images/sw-status-icon-green.ico", UriKind.Relative)).Stream));
                            
                            break;
                        }

                    default:
                        {
                            _icons.Add(key, new Drawing.Icon(System.Windows.Application.GetResourceStream(new Uri("/RealtimeBandwidthMonitor;component/Images/sw-status-icon-gray.ico", UriKind.Relative)).Stream));
                           
                            break;
                        }
                }
                
            }

            return _icons[key];
        }



        /// <summary>
        /// Walks from the element up through its visual parents, itself included, and reports
        /// whether one has exactly the given type; subclasses do not match.
        /// lstInterfaces_MouseDoubleClick uses it so that only double-clicks inside a row select
        /// interfaces.
        /// </summary>
        bool IsVisualChildOfType(DependencyObject visual, Type type)
        {
            while (visual != null)
            {
                if (visual.GetType() == type)
                    break;
                visual = VisualTreeHelper.GetParent(visual);
            }
            return visual != null;
        }       

        /// <summary>
        /// All polling is cancelled before closing, so no data arrives for windows that are being
        /// torn down.
        /// </summary>
        void CloseAllCharts()
        {
            TaskManager.CancelAll();
            CloseCharts(ChartWindows);
        }

        /// <summary>
        /// Walks a copy, because each Close raises chartWindow_Closed, which removes the window
        /// from ChartWindows and would break enumeration of the original list.
        /// </summary>
        void CloseCharts(List<ChartWindow> charts)
        {
            List<ChartWindow> chartsToClose = new List<ChartWindow>(charts);
            foreach (ChartWindow window in chartsToClose)
            {
                window.Close();
            }
            chartsToClose.Clear();
            chartsToClose = null;
        }

        void ShowAllCharts()
        {
            ShowCharts(ChartWindows);
        }

        /// <summary>
        /// Shows and activates each window in list order, so the last one ends up in front.
        /// </summary>
        void ShowCharts(List<ChartWindow> charts)
        {
            foreach (ChartWindow window in charts)
            {
                window.Show();
                window.Activate();
            }
        }

        /// <summary>
        /// Runs on the UI thread through the BeginInvoke in btnNextFirstPage_Click. An address that
        /// ValidateHostInfo cannot turn into a host is reported at once as a failed test with an
        /// error detail; otherwise the credential is attached to the host and the asynchronous test
        /// starts.
        /// </summary>
        void RunTestCredentials()
        {
            SNMPCredential cred = GetSNMPCredential();
            _host = Host.ValidateHostInfo(txtAddress.Text);
            if (_host != null)
            {
                _host.SnmpCredentialInfo = new SNMPCredentialInfo(cred);
                TestSNMPCredential(_host, cred);                
            }
            else
            {
                HandleTestCredentialsResult(new CredentialTestResult() { ResultType = CredentialTestResultType.Failed, Error = "Unable connect to host" });
            }
        }

        /// <summary>
        /// Maps the outcome to a message and icons. Only Passed and PassedV1 count as success and
        /// move on to interface discovery. Read-only passes, errors and cancels keep the wizard on
        /// the first page with the failure icon, and the tooltip adds the error detail when one is
        /// given. A result type with no case leaves the message empty.
        /// </summary>
        void HandleTestCredentialsResult(CredentialTestResult result)
        {
            string message = string.Empty;
            switch (result.ResultType)
            {
                case CredentialTestResultType.Cancelled:
                    {
                        message = "Credential Test Cancelled";
                        break;
                    }
                case CredentialTestResultType.Failed:
                    {
                        message = "Credential Test Failed";
                        break;
                    }
                case CredentialTestResultType.Passed:
                    {
                        message = "Credential Test Passed";
                        break;
                    }
                case CredentialTestResultType.PassedV1:
                    {
                        message = "Credential Test Passed for SNMPv1";
                        break;
                    }
                case CredentialTestResultType.ErrorCommunicatingWithHost:
                    {
                        message = "Unable to send request to host";
                        break;
                    }
                case CredentialTestResultType.HostDoesNotSupportsysContact:
                    {
                        message = "Read Only test passed, but unable to verify Read/Write";
                        break;
                    }
                case CredentialTestResultType.PassedROFailedRW:
                case CredentialTestResultType.PassedV1FailedRW:
                    {
                        message = "Read Only test passed, but this credential did not pass the Read / Write test";
                        break;
                    }
                case CredentialTestResultType.NonFIPSAlgorithmWithFIPSEnabled:
                    {
                        message = "FIPS restrictions are enabled, but a non-compliant algorith was selected";
                        break;
                    }
            }

            var passed = result.ResultType == CredentialTestResultType.Passed || result.ResultType == CredentialTestResultType.PassedV1;

            spTestStatus.Visibility = Visibility.Visible;
            imgTestingProgress.Visibility = Visibility.Hidden;
            txtCancelConnectivity.Visibility = Visibility.Hidden;
            tbTestResult.Text = message;
            tbTestResult.ToolTip = string.IsNullOrEmpty(result.Error) ? message : string.Format("{0} - {1}", message, result.Error);

            // Next is enabled again for every outcome, so the user can retry.
            btnNextFirstPage.IsEnabled = true;
            imgTestingPassed.Visibility = passed ? Visibility.Visible : Visibility.Collapsed;
            imgTestingFailed.Visibility = passed ? Visibility.Collapsed : Visibility.Visible;

            // A v1 result sets the host's assigned credential to version 1, so later polling of
            // this host uses SNMPv1.
            if (result.ResultType == CredentialTestResultType.PassedV1 || result.ResultType == CredentialTestResultType.PassedV1FailedRW)
            {
                _host.SnmpCredentialInfo.AssignedCredential.Version = 1;
            }

            if (passed)
            {
                MoveToNextPage();
            }
        }

        /// <summary>
        /// Version index 0 builds a community-string credential from the password box. Otherwise it
        /// is SNMPv3: picker entry 0 is the 'New Credential Set' placeholder added by
        /// LoadCredentials, so the credential is built from the wizard fields, and any other entry
        /// is a pool credential used as it is.
        /// </summary>
        SNMPCredential GetSNMPCredential()
        {
            if (cbSNMPVersion.SelectedIndex == 0)
            {
                return new SNMPCredential(2, txtCommunity.Password, null);
            }
            else
            {
                if (cbSNMPV3Creds.SelectedIndex == 0)
                {
                    return BuildCredentialW();
                }
                else
                {
                    return cbSNMPV3Creds.SelectedItem as SNMPCredential;
                }
            }
        }
        public void TestSNMPCredential(Host h, SNMPCredential cred)
        {
            _credTester = new SNMPCredentialTester();

            // A null handle means the test could not start; the Failed result is then shown at
            // once.
            _testHandle = _credTester.BeginCredentialTest(h, cred, null, null);
            _testResult = new CredentialTestResult() { ResultType = CredentialTestResultType.Failed };
            if (_testHandle == null)
            {
                this.Dispatcher.Invoke(new Action(() => HandleTestCredentialsResult(_testResult)));
                return;
            }

            // Waiting for the end of the test moves to a pool thread so the UI stays responsive.
            ThreadPool.QueueUserWorkItem(new WaitCallback(OnFinishedCredTest));
        }

        /// <summary>
        /// Runs on a pool thread and blocks in EndCredentialTest until the test finishes, then
        /// shows the result through a synchronous dispatcher call. A Cancelled _testResult skips
        /// the wait.
        /// </summary>
        void OnFinishedCredTest(object state)
        {
            if (_testHandle != null && _credTester != null && _testResult.ResultType != CredentialTestResultType.Cancelled)
                _testResult = _credTester.EndCredentialTest(_testHandle);

            this.Dispatcher.Invoke(new Action(() => HandleTestCredentialsResult(_testResult)));
        }

        /// <summary>
        /// Marks the async result as Cancelled, stops it and shows the Cancelled message at once.
        /// The pool thread started by TestSNMPCredential still reports its own result when its wait
        /// ends.
        /// </summary>
        public void CancelCredentialTest(IAsyncResult handle)
        {
            CredentialTestAsyncResult res = handle as CredentialTestAsyncResult;
            if (res != null)
            {
                res.CallResult = new CredentialTestResult() { ResultType = CredentialTestResultType.Cancelled };
                res.Cancel();
                this.Dispatcher.Invoke(new Action(() => HandleTestCredentialsResult(res.CallResult)));

            }
        }
       
        /// <summary>
        /// This clears the list and then starts discovery for every interface. Results arrive
        /// through DiscoveryProgressHandler and DiscoveryFinishedHandler on other threads.
        /// </summary>
        public void DiscoverInterfaces()
        {   
            InterfacesList.Clear();
            btnNextSecondPage.IsEnabled = false;

            // The visible progress image is the flag DiscoveryProgressHandler checks before it
            // adds results. The 'Cancel' text is what tbCancelDiscover_MouseUp tests to choose
            // between cancel and refresh.
            imgDiscoveryProgress.Visibility = Visibility.Visible;
            txtCancelDiscovery.Visibility = Visibility.Visible;
            txtCancelDiscovery.Text = "Cancel";
            txtDiscovery.Text = "Retrieving interfaces";

            var cred = _host.SnmpCredentialInfo.AssignedCredential;
            // Names are compared ignoring case. Here a credential built in the wizard joins the
            // pool and both credential lists.
            if (cred.Version == 3)
            {
                //place the run time created credential into the pool; it is saved back to file on exit
                if (this.CredentialPool.Credentials.Where(c => c.Name.ToLower() == cred.Name.ToLower()).Any() == false)
                {
                    this.CredentialPool.Add(cred);
                    lstCredentials.Items.Add(cred);
                    cbSNMPV3Creds.Items.Add(cred);
                }
            }

            // An existing discovery object is reused, as on Refresh; SelectWizardPage releases it
            // before calling here, so each newly tested host gets a fresh one.
            if (_discovery == null)
            {
                _discovery = new InterfaceDiscovery(_host);
            }

            _discoveryCancel = _discovery.BeginDiscoveryForAll(DiscoveryProgressHandler, DiscoveryFinishedHandler, null);
        }

        /// <summary>
        /// Events from a discovery object other than the current one are dropped. Once the finished
        /// handler hides the progress image, late batches are no longer added, and the count text
        /// is shown only when the total is known.
        /// </summary>
        void DiscoveryProgressHandler(object sender, IfDiscoveryProgressArgs e)
        {
            if (sender == _discovery)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    if (imgDiscoveryProgress.Visibility == Visibility.Visible)
                    {
                        if (e.TotalCount > 0)
                        {
                            txtDiscovery.Text = string.Format("Retrieving interface {0} of {1}", e.FinishedCount, e.TotalCount);
                        }

                        foreach (PI_Interface pi in e.Interfaces)
                        {
                            InterfacesList.Add(pi);
                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Turns the cancel link into Refresh, shows the discovery's message or a default one, and
        /// hides the progress image, which also stops further progress batches from being listed.
        /// </summary>
        void DiscoveryFinishedHandler(object sender, IfDiscoveryFinishedArgs e)
        {
            if (sender == _discovery)
            {
                this.Dispatcher.Invoke(new Action(() =>
                {
                    txtCancelDiscovery.Visibility = Visibility.Visible;
                    txtCancelDiscovery.Text = "Refresh";
                    txtDiscovery.Text = string.IsNullOrEmpty(e.Message) ? "Discovery finished" : e.Message;
                    imgDiscoveryProgress.Visibility = Visibility.Hidden;
                }));
            }
        }

        /// <summary>
        /// Cancels only the running pass and keeps the discovery object, so Refresh can reuse it.
        /// </summary>
        void StopCurrentDiscovery()
        {
            if (_discoveryCancel != null)
            {
                _discoveryCancel();
                _discoveryCancel = null;
            }
        }

        /// <summary>
        /// Also disposes the discovery object, so the next DiscoverInterfaces creates a new one for
        /// the current host.
        /// </summary>
        void ReleaseCurrentDiscovery()
        {
            StopCurrentDiscovery();
            if (_discovery != null)
            {
                _discovery.Dispose();
                _discovery = null;
            }
        }

        void CancelDiscovery()
        {
            StopCurrentDiscovery();
        }

        /// <summary>
        /// Index 1 is SNMPv3: the community row is hidden and the credential picker shown, with the
        /// inline fields only for the placeholder entry. Errors are cleared and the last test is
        /// invalidated, because the credential in use has changed.
        /// </summary>
        void cbSNMPVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsInitialized == true)
            {
                bool isV3 = cbSNMPVersion.SelectedIndex == 1;

                txtCommunity.Visibility = tbCommunity.Visibility = txtShowHideCommunity.Visibility = (isV3) ? Visibility.Collapsed : Visibility.Visible;
                cbSNMPV3Creds.Visibility = tbSelectCreds.Visibility = (isV3) ? Visibility.Visible : Visibility.Collapsed;
                grdWizardCreds.Visibility = (isV3 && cbSNMPV3Creds.SelectedIndex == 0) ? Visibility.Visible : Visibility.Collapsed;

                ClearDeviceInfoErrors();
                OnDeviceInfoChanged();
            }
        }

        /// <summary>
        /// Shows the inline SNMPv3 fields only for the placeholder entry and invalidates the last
        /// test, since another credential is now chosen.
        /// </summary>
        void cbSNMPV3Creds_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsInitialized == true)
            {
                bool isV3 = cbSNMPVersion.SelectedIndex == 1;
                grdWizardCreds.Visibility = (isV3 && cbSNMPV3Creds.SelectedIndex == 0) ? Visibility.Visible : Visibility.Collapsed;
                ClearDeviceInfoErrors();
                OnDeviceInfoChanged();
            }
        }

        /// <summary>
        /// Validates the device fields and refuses a new SNMPv3 credential whose trimmed name
        /// already exists in the pool. It then shows progress, locks the later pages, stops any
        /// discovery still running for an earlier host and starts the test.
        /// </summary>
        void btnNextFirstPage_Click(object sender, RoutedEventArgs e)
        {
            btnNextFirstPage.Focus();

            ClearDeviceInfoErrors();
            if (ValidateDeviceInfo())
            {
                if (cbSNMPVersion.SelectedIndex == 1 && cbSNMPV3Creds.SelectedIndex == 0)
                {
                    // This name check ignores case, as DiscoverInterfaces does when it adds the
                    // credential to the pool.
                    var sameNames = (from cred in this.CredentialPool.Credentials where cred.Name.ToLower() == SNMPV3CredentialInfo.WizardInstance.Name.Trim().ToLower() select cred.Name).ToList();
                    if (sameNames.Any())
                    {
                        MessageBox.Show("Credential with the same name already exists.", "Real-Time Bandwidth Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                }

                imgTestingProgress.Visibility = Visibility.Visible;
                txtCancelConnectivity.Visibility = Visibility.Visible;
                btnNextFirstPage.IsEnabled = false;
                DisableTabItems(1);
                StopCurrentDiscovery();
                spTestStatus.Visibility = Visibility.Collapsed;

                // Queued with BeginInvoke so the progress image and the disabled button are
                // rendered before RunTestCredentials, which runs on the UI thread.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    RunTestCredentials();
                }));
            }
        }

        /// <summary>
        /// Asks the task manager whether this interface of the current host already has a poll
        /// task.
        /// </summary>
        bool CheckIfMonitored(PI_Interface pInterface)
        {
            return TaskManager.IsInterfaceMonitored(pInterface, _host);
        }

        void btnNextSecondPage_Click(object sender, RoutedEventArgs e)
        {
            OnSelectInterface();
        }

        void btnBackSecondPage_Click(object sender, RoutedEventArgs e)
        {
            MoveToPrevPage();
        }

        void btnBackThirdPage_Click(object sender, RoutedEventArgs e)
        {
            MoveToPrevPage();
        }

        /// <summary>
        /// Validates the thresholds, asks for a speed for every interface discovered with speed 0,
        /// then launches the charts from a worker with a cancellable progress dialog. Afterwards
        /// the wizard returns to the interface page so more interfaces can be added for the same
        /// host.
        /// </summary>
        void btnLaunch_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidateSettings())
            {
                return;
            }

            btnLaunch.IsEnabled = false;
            List<ChartWindow> newWindows = new List<ChartWindow>();
            
            //First we should check if any of the interfaces selected don't have speed populated
            List<PI_Interface> interfacesWithBadSpeed = _pInterfaces.Where(pi => pi.SpeedAtDiscovery == 0).ToList();
            //if so, we need to post a modal for each such interface where user needs to enter the speed explicitly
            foreach (PI_Interface pInterface in interfacesWithBadSpeed)
            {
                // Each dialog is modal: OK stores the entered speed and Cancel removes the
                // interface from the launch list. The loop walks a separate list, so removing from
                // _pInterfaces here does not break it.
                InterfaceSpeed speedWindow = new InterfaceSpeed(_host.Name, pInterface.LongDisplayName);
                speedWindow.Owner = this;
                var result = speedWindow.ShowDialog();
                if (result == true) {
                    pInterface.SpeedAtDiscovery = speedWindow.SpeedValue;
                } else {
                    _pInterfaces.Remove(pInterface);  //remove interface if the window was cancelled
                }
            }

            // The speed dialogs are modal, so the window may have started closing while they were
            // open; then nothing is launched.
            if (_closing == true)
            {
                return;
            }

            LaunchProgress wnd = new LaunchProgress();
            wnd.Owner = this;

            int number = 0;
            bool cancel = false;

            // The worker paces the launch: each chart is made on the UI thread through a
            // synchronous Invoke, then the worker sleeps 100 ms so the dispatcher can repaint the
            // progress dialog and handle its closing. The dialog opens through BeginInvoke because
            // ShowDialog blocks until the dialog closes.
            ThreadPool.QueueUserWorkItem(x =>
            {
                Dispatcher.BeginInvoke(new Action(() => wnd.ShowDialog()), null);
                foreach (PI_Interface pInterface in _pInterfaces)
                {
                    if (cancel)
                    {
                        break;
                    }
                    if (_closing == true)
                    {
                        break;
                    }

                    Dispatcher.Invoke(new Action(() =>
                    {
                        // Closing the progress dialog is the cancel signal. The interface in hand
                        // is still launched, the loop breaks on its next pass, and the final step
                        // closes all the new windows.
                        cancel = !wnd.IsVisible;
                        // Counter support is checked with the wizard's discovery object, which
                        // therefore must still exist at this point.
                        pInterface.IfxCountersSupported = _discovery.Are64bitCountersSupported(pInterface);
                        ChartWindow chartWindow = LaunchGraph(_host, CreatePollTaskInfo(_host, pInterface), true);
                        newWindows.Add(chartWindow);

                        wnd.SetText(string.Format("Launching monitors ( {0} of {1})", ++number, _pInterfaces.Count));
                    }));

                    Thread.Sleep(100);
                }

                Dispatcher.Invoke(new Action(() =>
                {
                    // A break caused by _closing leaves cancel false, so this step still runs the
                    // pending tasks and shows the windows made so far.
                    if (!cancel)
                    {
                        if (wnd.IsVisible)
                        {
                            wnd.Close();
                        }
                        TaskManager.ExecutePendingTasks();
                        ShowCharts(newWindows);
                    }
                    else
                    {
                        TaskManager.ClearPendingTasks();
                        CloseCharts(newWindows);
                    }

                    newWindows.Clear();

                    // Returns to the interface page in view-only mode, so no new discovery starts,
                    // and disables the confirmation page again.
                    lstInterfaces.SelectedIndex = -1;
                    DisableTabItems(2);
                    SelectWizardPage(1, true);
                    btnLaunch.IsEnabled = true;
                }));
            });
        }

        /// <summary>
        /// Splits the selection into interfaces this host already monitors, which are skipped with
        /// a notice, and new ones, which go to _pInterfaces and are listed on the confirmation
        /// page. With nothing new selected the wizard stays on the interface page, and an empty
        /// selection does nothing.
        /// </summary>
        void OnSelectInterface()
        {            
            if (lstInterfaces.SelectedItems != null && lstInterfaces.SelectedItems.Count > 0)
            {
                _pInterfaces.Clear();
                bool interfaceSkipped = false;
                foreach (PI_Interface pInterface in lstInterfaces.SelectedItems)
                {
                    if (CheckIfMonitored(pInterface))
                    {
                        interfaceSkipped = true;
                    }
                    else
                    {
                        _pInterfaces.Add(pInterface);
                    }
                }

                if (_pInterfaces.Count > 0)
                {
                    if (interfaceSkipped)
                    {
                        MessageBox.Show("Some of selected interfaces are already monitored and will be skipped.", "Real-Time Bandwidth Monitor", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }

                    txtDeviceName.Text = string.Format("Device: {0} [{1}]", _host.DisplayName, _host.Name);
                    txtInterfacesNames.Text = string.Join(Environment.NewLine,
                       (from pInterface in _pInterfaces select pInterface.LongDisplayName).ToArray());

                    MoveToNextPage();                    
                }
                else
                {
                    MessageBox.Show("All of selected interfaces are already monitored.\r\nSelect other interfaces in order to continue", "Real-Time Bandwidth Monitor", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }            
        }

        /// <summary>
        /// The threshold rules are switched on only around this explicit UpdateSource, so they do
        /// not run while the user types. Old errors are cleared first so they do not count.
        /// </summary>
        bool ValidateSettings()
        {
            Validation.ClearInvalid(txtWarning.GetBindingExpression(TextBox.TextProperty));
            Validation.ClearInvalid(txtCritical.GetBindingExpression(TextBox.TextProperty));

            ((txtWarning.GetBindingExpression(TextBox.TextProperty).ParentBinding.ValidationRules[0]) as ThresholdsValidationRule).IsActive = true;
            ((txtCritical.GetBindingExpression(TextBox.TextProperty).ParentBinding.ValidationRules[0]) as ThresholdsValidationRule).IsActive = true;

            txtWarning.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            txtCritical.GetBindingExpression(TextBox.TextProperty).UpdateSource();

            ((txtWarning.GetBindingExpression(TextBox.TextProperty).ParentBinding.ValidationRules[0]) as ThresholdsValidationRule).IsActive = false;
            ((txtCritical.GetBindingExpression(TextBox.TextProperty).ParentBinding.ValidationRules[0]) as ThresholdsValidationRule).IsActive = false;

            return !(Validation.GetHasError(txtWarning) || Validation.GetHasError(txtCritical));
        }

        /// <summary>
        /// Thresholds that do not parse as integers, empty text included, become -1. The point
        /// limit comes from the checked radio button: the datapoint count for Data, the time value
        /// for Time.
        /// </summary>
        PollTaskInfo CreatePollTaskInfo(Host host, PI_Interface pInterface)
        {
            int warning = -1, critical = -1;

            if (!Int32.TryParse(txtWarning.Text, out warning))
            {
                warning = -1;
            }
            if (!Int32.TryParse(txtCritical.Text, out critical))
            {
                critical = -1;
            }

            PollTaskInfo info = new PollTaskInfo() { HostID = host.Guid, PI_Interface = pInterface, Warning = warning, Critical = critical, WindowLocation = DefaultChartLocation };
            info.LimitType = rbDataLimit.IsChecked == true ? "Data" : "Time";
            info.MaxPointsLimit = rbDataLimit.IsChecked == true ? txtLimitDatapoints.Value : txtLimitTime.Value;

            return info;
        }

        /// <summary>
        /// Passes !delayed to the task manager and to CreateChartWindow, so a delayed chart is not
        /// shown here. Delayed callers later call ExecutePendingTasks and show the windows
        /// together, or call ClearPendingTasks and close them on cancel. HostID is overwritten with
        /// the Guid of the host on the returned task, which SaveState uses to pair pollers with
        /// hosts.
        /// </summary>
        ChartWindow LaunchGraph(Host host, PollTaskInfo info, bool delayed)
        {
            PollTask pollTask = TaskManager.CreateTaskForInterfaces(
                new List<PI_Interface>(){info.PI_Interface},
                host, !delayed);
            info.HostID = pollTask.Host.Guid;

            return CreateChartWindow(pollTask, info, !delayed);
        }

        /// <summary>
        /// Closed is subscribed first, so every created window is later removed from ChartWindows,
        /// from its task and from the tray menu. The tray item is added even for windows that are
        /// not shown yet.
        /// </summary>
        ChartWindow CreateChartWindow(PollTask task, PollTaskInfo info, bool showWindow)
        {
            ChartWindow window = new ChartWindow();
            window.Closed += new EventHandler(chartWindow_Closed);
            window.Task = task;
            window.PollTaskInfo = info;
            window.Initialize();
            window.SetLocation(info.WindowLocation);

            ChartWindows.Add(window);
            CreateTrayMenuItem(task.Host, info.PI_Interface, window);

            if (showWindow)
            {
                window.Show();
            }

            return window;
        }

        /// <summary>
        /// Names longer than 100 characters are cut to 97 characters plus an ellipsis, exactly 100.
        /// Each new item goes to index 0 above the fixed commands, so the newest chart is listed
        /// first, and the submenu is enabled.
        /// </summary>
        void CreateTrayMenuItem(Host host, PI_Interface pInterface, ChartWindow window)
        {
            string name = string.Format("{0} - {1}", host.DisplayName, pInterface.LongDisplayName);
            if (name.Length > 100)
            {
                name = name.Substring(0, 97) + "...";
            }

            WinForms.ToolStripMenuItem chartItem = new WinForms.ToolStripMenuItem(name, null, ToolStripMenuItem_Clicked);
            chartItem.Tag = window;

            WinForms.ToolStripMenuItem chartsItem = _trayIcon.ContextMenuStrip.Items[2] as WinForms.ToolStripMenuItem;
            
            chartsItem.Enabled = true;            
            chartsItem.DropDownItems.Insert(0, chartItem);
        }

        /// <summary>
        /// chartWindow_Closed removes the window from ChartWindows before calling this, so the
        /// count reflects the charts left and the submenu is disabled when the last one closes.
        /// Chart entries always sit at the top because they are inserted at index 0, so the search
        /// reaches the match before the fixed items.
        /// </summary>
        void RemoveTrayMenuItem(ChartWindow window)
        {
            WinForms.ToolStripMenuItem chartsItem = _trayIcon.ContextMenuStrip.Items[2] as WinForms.ToolStripMenuItem;

            WinForms.ToolStripMenuItem itemToDelete = null;
            foreach (WinForms.ToolStripMenuItem item in chartsItem.DropDownItems)
            {
                if (item.Tag == window)
                {
                    itemToDelete = item;
                    break;
                }
            }

            if (itemToDelete != null)
            {
                chartsItem.Enabled = ChartWindows.Count > 0;
                chartsItem.DropDownItems.Remove(itemToDelete);
                itemToDelete.Tag = null;
            }
        }

        /// <summary>
        /// The Tag holds the chart window stored by CreateTrayMenuItem.
        /// </summary>
        void ToolStripMenuItem_Clicked(object sender, EventArgs e)
        {
            ChartWindow window = (sender as WinForms.ToolStripMenuItem).Tag as ChartWindow;
            
            window.Show();
            window.Activate();
        }

        /// <summary>
        /// Unsubscribes with a new delegate, which removes the earlier one because delegates
        /// compare by target and method. The list removal must come before RemoveTrayMenuItem and
        /// UpdateGlobalStatus, because both read ChartWindows.
        /// </summary>
        void chartWindow_Closed(object sender, EventArgs e)
        {
            ChartWindow window = sender as ChartWindow;
            window.Closed -= new EventHandler(chartWindow_Closed);

            ChartWindows.Remove(window);
            TaskManager.RemoveInterfacesFromTask(window.Task, new List<PI_Interface>() { window.PollTaskInfo.PI_Interface });
            RemoveTrayMenuItem(window);
            UpdateGlobalStatus();
        }

        /// <summary>
        /// Disables the wizard pages from start onward so the user cannot jump ahead;
        /// SelectWizardPage enables a page again when it is reached.
        /// </summary>
        void DisableTabItems(int start)
        {
            for (int i = start; i < this.wizardControl.Items.Count; i++)
            {
                (this.wizardControl.Items[i] as TabItem).IsEnabled = false;
            }
        }

        void btnStartOver_Click(object sender, RoutedEventArgs e)
        {
            StartOver();
        }

        /// <summary>
        /// Resets the wizard: the typed host and community, the SNMPv3 fields, both interface lists
        /// and the test status. It then disposes the discovery and returns to page 0; when page 0
        /// is already shown, SelectWizardPage does nothing.
        /// </summary>
        void StartOver()
        {
            SettingsInfo.Instance.Community = string.Empty;
            SettingsInfo.Instance.Host = string.Empty;

            ClearWizardV3CredsFields();

            InterfacesList.Clear();
            if (_pInterfaces != null)
            {
                _pInterfaces.Clear();
            }

            spTestStatus.Visibility = Visibility.Collapsed;
            ReleaseCurrentDiscovery();
            DisableTabItems(1);
            SelectWizardPage(0);
        }

        /// <summary>
        /// Empties the shared wizard credential object and resets the wizard combos and key
        /// checkboxes. Setting the version combo to 0 also raises its SelectionChanged, which hides
        /// the SNMPv3 controls once the window is initialized.
        /// </summary>
        void ClearWizardV3CredsFields()
        {
            SNMPV3CredentialInfo v3Creds = SNMPV3CredentialInfo.WizardInstance;
            v3Creds.Name = string.Empty;
            v3Creds.Username = string.Empty;
            v3Creds.Context = string.Empty;
            v3Creds.Authentication = string.Empty;
            v3Creds.Encryption = string.Empty;

            cbSNMPAuthenticationW.SelectedIndex = 0;
            cbSNMPEncryptionW.SelectedIndex = 0;
            cbSNMPAuthenticationPasswordW.IsChecked = false;
            cbSNMPEncryptionPasswordW.IsChecked = false;

            cbSNMPVersion.SelectedIndex = 0;
        }

        void MoveToPrevPage()
        {
            if (_wizardPage > 0)
            {
                SelectWizardPage(_wizardPage - 1, true);
            }
        }

        /// <summary>
        /// Moves forward without onlyView, so reaching page 1 this way records the inputs and
        /// starts discovery.
        /// </summary>
        void MoveToNextPage()
        {
            if (_wizardPage < (wizardControl.Items.Count - 1))
            {
                SelectWizardPage(_wizardPage + 1);
            }
        }

        void SelectWizardPage(int page)
        {
            SelectWizardPage(page, false);
        }

        /// <summary>
        /// Ignores requests for the page already shown. _wizardPage is updated before
        /// SelectedIndex, because changing the selection re-enters through wizard_SelectionChanged,
        /// which then finds the page unchanged. Only page 1 with onlyView false has side effects:
        /// the address and community go into their input histories, the previous discovery is
        /// disposed and a new one starts. Back navigation and tab clicks pass onlyView true and
        /// keep the current list.
        /// </summary>
        void SelectWizardPage(int page, bool onlyView)
        {
            if (_wizardPage != page)
            {
                _wizardPage = page;
                tbWizardHeader.Text = WizardHeaders[page];
                wizardControl.SelectedIndex = page;
                (wizardControl.SelectedItem as TabItem).IsEnabled = true;

                switch (page)
                {
                    case 0:
                        {
                            break;
                        }

                    case 1:
                        {
                            if (!onlyView)
                            {
                                txtAddress.AddText(txtAddress.Text);
                                txtCommunity.AddText(txtCommunity.Password);

                                ReleaseCurrentDiscovery();
                                DiscoverInterfaces();
                            }
                            break;
                        }

                    case 2:
                        {
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Scales every column by the same factor so together they fill the list width. Example: a
        /// 600-pixel list with columns of 100 and 200 has a factor of 2 and gives 200 and 400. On
        /// the first pass, when all widths are zero, the width is split equally.
        /// </summary>
        void lstInterfaces_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ListView list = sender as ListView;
            GridViewColumnCollection columns = (list.View as GridView).Columns;
            double desiredWidth = list.ActualWidth;
            double explicitWidth = 0;
            foreach (GridViewColumn gvc in columns)
            {
                explicitWidth += gvc.ActualWidth;
            }
            if (explicitWidth == 0)
            {
                explicitWidth = desiredWidth / columns.Count;
                foreach (GridViewColumn gvc in columns)
                {
                    gvc.Width = explicitWidth;
                }
            }
            else
            {
                foreach (GridViewColumn gvc in columns)
                {
                    gvc.Width *= (desiredWidth / explicitWidth);
                }
            }
        }

        /// <summary>
        /// A click on a wizard tab is treated as view-only, so it never starts discovery.
        /// </summary>
        void wizard_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsInitialized == true)
            {
                SelectWizardPage(wizardControl.SelectedIndex, true);
            }
        }

        /// <summary>
        /// Returns the first free name of the form generated_N, counting from 0 and comparing
        /// against lower-cased pool names: with generated_0 and Generated_1 in the pool it returns
        /// generated_2.
        /// </summary>
        string GenerateCredName()
        {
            int number = 0;
            const string name = "generated_";

            while (this.CredentialPool.Credentials.Where(c => c.Name.ToLower() == string.Format("{0}{1}", name, number)).Any())
            {
                number++;
            }

            return string.Format("{0}{1}", name, number);
        }

        /// <summary>
        /// Builds a new SNMPv3 credential from the wizard's shared field object. The key checkboxes
        /// decide which slot a secret fills: checked stores it as the key with an empty password,
        /// unchecked does the reverse. The auth and privacy types are cast from combo indexes, so
        /// the combo item order must match the SNMPAuth and SNMPPriv values.
        /// </summary>
        SNMPCredential BuildCredentialW()
        {
            SNMPCredential result = new SNMPCredential();
            
            result.Name = SNMPV3CredentialInfo.WizardInstance.Name.Trim();
            result.Version = 3;                            
            
            if (result.V3Credential == null) result.V3Credential = new CV3SessionHandle();
            
            result.V3Credential.Username = SNMPV3CredentialInfo.WizardInstance.Username.Trim();
            result.V3Credential.ContextName = SNMPV3CredentialInfo.WizardInstance.Context.Trim();
            result.V3Credential.AuthType = (SNMPAuth)cbSNMPAuthenticationW.SelectedIndex;                        
            
            if (cbSNMPAuthenticationPasswordW.IsChecked == true)
            {
                result.V3Credential.AuthPassword = string.Empty;
                result.V3Credential.AuthKey = SNMPV3CredentialInfo.WizardInstance.Authentication.Trim();
            }
            else
            {
                result.V3Credential.AuthPassword = SNMPV3CredentialInfo.WizardInstance.Authentication.Trim();
                result.V3Credential.AuthKey = string.Empty;
            }
            
            result.V3Credential.PrivacyType = (SNMPPriv)cbSNMPEncryptionW.SelectedIndex;
            
            if (cbSNMPEncryptionPasswordW.IsChecked == true)
            {
                result.V3Credential.PrivacyKey = SNMPV3CredentialInfo.WizardInstance.Encryption.Trim();
                result.V3Credential.PrivacyPassword = string.Empty;
            }
            else
            {
                result.V3Credential.PrivacyPassword = SNMPV3CredentialInfo.WizardInstance.Encryption.Trim();
                result.V3Credential.PrivacyKey = string.Empty;
            }
            
            return result;
        }

        /// <summary>
        /// Pushes each relevant field through its binding so its validation rules run, choosing the
        /// fields by mode: the community for index 0, the inline SNMPv3 fields for the placeholder
        /// entry (secrets only when their type is not index 0), or the picker text when nothing is
        /// picked. The result checks every field, including fields not pushed here;
        /// btnNextFirstPage_Click clears all errors first so stale marks do not count.
        /// </summary>
        bool ValidateDeviceInfo()
        {
            txtAddress.GetBindingExpression(TextBox.TextProperty).UpdateSource();
           
            if (cbSNMPVersion.SelectedIndex == 0)
            {
                txtCommunity.GetBindingExpression(PasswordBoxAdv.PasswordProperty).UpdateSource();
            }
            else if (cbSNMPV3Creds.SelectedIndex == 0)
            {
                txtCredentialNameW.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                txtSNMPUserNameW.GetBindingExpression(TextBox.TextProperty).UpdateSource();
                txtSNMPContextW.GetBindingExpression(TextBox.TextProperty).UpdateSource();

                if (cbSNMPAuthenticationW.SelectedIndex > 0)
                {
                    pbSNMPAuthenticationPasswordW.GetBindingExpression(BoundPasswordBox.BoundPasswordProperty).UpdateSource();
                }

                if (cbSNMPEncryptionW.SelectedIndex > 0)
                {
                    pbSNMPEncryptionPasswordW.GetBindingExpression(BoundPasswordBox.BoundPasswordProperty).UpdateSource();
                }
            }
            else if (cbSNMPV3Creds.SelectedIndex == -1)
            {
                cbSNMPV3Creds.GetBindingExpression(ComboBox.TextProperty).UpdateSource();
            }

            return !(Validation.GetHasError(txtAddress) || Validation.GetHasError(txtCommunity) || 
                Validation.GetHasError(cbSNMPV3Creds) ||
                Validation.GetHasError(txtCredentialNameW) ||
                Validation.GetHasError(txtSNMPUserNameW) ||
                Validation.GetHasError(pbSNMPAuthenticationPasswordW) ||
                Validation.GetHasError(pbSNMPEncryptionPasswordW));
        }

        void ClearDeviceInfoErrors()
        {
            Validation.ClearInvalid(txtAddress.GetBindingExpression(TextBox.TextProperty));
            Validation.ClearInvalid(txtCommunity.GetBindingExpression(PasswordBoxAdv.PasswordProperty));

            ClearDeviceV3Errors();
        }

        void ClearDeviceV3Errors()
        {
            Validation.ClearInvalid(txtCredentialNameW.GetBindingExpression(TextBox.TextProperty));
            Validation.ClearInvalid(txtSNMPUserNameW.GetBindingExpression(TextBox.TextProperty));
            Validation.ClearInvalid(cbSNMPV3Creds.GetBindingExpression(ComboBox.TextProperty));
            Validation.ClearInvalid(pbSNMPAuthenticationPasswordW.GetBindingExpression(BoundPasswordBox.BoundPasswordProperty));
            Validation.ClearInvalid(pbSNMPEncryptionPasswordW.GetBindingExpression(BoundPasswordBox.BoundPasswordProperty));
        }

        /// <summary>
        /// This is called by PollTaskManager, possibly off the UI thread. The charts and the tray
        /// icon are updated through the dispatcher, because the chart list is changed and the
        /// NotifyIcon is owned on the UI thread.
        /// </summary>
        void OnDataReady(PollTask task)
        {
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (ChartWindow window in ChartWindows)
                    {
                        // Every window whose Task is the task that just polled refreshes its
                        // statistics; the tray colour is then recomputed across all charts.
                        if (task == window.Task)
                        {
                            window.UpdateStats();
                        }
                    }

                    UpdateGlobalStatus();
                }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// The link text holds the state: 'Cancel' while discovery runs, 'Refresh' after it ends.
        /// Cancel hides the link until the finished handler shows it again as Refresh. Refresh
        /// locks the confirmation page and reruns discovery with the same discovery object.
        /// </summary>
        void tbCancelDiscover_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (txtCancelDiscovery.Text == "Cancel")
            {
                txtCancelDiscovery.Visibility = Visibility.Hidden;
                txtDiscovery.Text = "Cancelling...";

                CancelDiscovery();
            }
            else
            {
                DisableTabItems(2);
                DiscoverInterfaces();
            }            
        }

        /// <summary>
        /// Does nothing when no test has been started.
        /// </summary>
        void tbCancelConnectivity_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_testHandle != null)
            {
                CancelCredentialTest(_testHandle);
            }
        }

        /// <summary>
        /// Only double-clicks inside a list row act as Next; clicks on headers or empty space are
        /// ignored.
        /// </summary>
        void lstInterfaces_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (IsVisualChildOfType(e.OriginalSource as DependencyObject, typeof(ListViewItem)))
            {
                OnSelectInterface();
            }
        }

        /// <summary>
        /// Tag "1" enables the time-limit panel and tag "2" the datapoint panel; the other panel is
        /// disabled.
        /// </summary>
        void rbLimit_Checked(object sender, RoutedEventArgs e)
        {
            if (this.IsInitialized == true)
            {
                string tag = ((RadioButton)sender).Tag.ToString();

                spTimeLimit.IsEnabled = tag == "1";
                spDataLimit.IsEnabled = tag == "2";
            }
        }

        /// <summary>
        /// Index 0 means no authentication, so the secret box, its key checkbox and its label are
        /// hidden.
        /// </summary>
        void cbSNMPAuthenticationW_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsInitialized == true)
            {
                var visibility = cbSNMPAuthenticationW.SelectedIndex == 0 ? Visibility.Collapsed : Visibility.Visible;

                cbSNMPAuthenticationPasswordW.Visibility = visibility;
                pbSNMPAuthenticationPasswordW.Visibility = visibility;
                tbSNMPAuthenticationPasswordW.Visibility = visibility;
            }
        }

        /// <summary>
        /// Index 0 means no encryption, so the secret box, its key checkbox and its label are
        /// hidden.
        /// </summary>
        void cbSNMPEncryptionW_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsInitialized == true)
            {
                var visibility = cbSNMPEncryptionW.SelectedIndex == 0 ? Visibility.Collapsed : Visibility.Visible;
                
                cbSNMPEncryptionPasswordW.Visibility = visibility;
                pbSNMPEncryptionPasswordW.Visibility = visibility;
                tbSNMPEncryptionPasswordW.Visibility = visibility;
            }
        }

        /// <summary>
        /// Switches the community between masked and plain text and labels the link with the next
        /// action.
        /// </summary>
        void txtShowHideCommunity_MouseUp(object sender, MouseButtonEventArgs e)
        {
            txtCommunity.IsInTextMode = !txtCommunity.IsInTextMode;
            txtShowHideCommunity.Text = txtCommunity.IsInTextMode ? "Hide" : "Show";
        }

        void txtCredentials_TextChanged(object sender, TextChangedEventArgs e)
        {
            OnDeviceInfoChanged();
        }

        /// <summary>
        /// Any change to the device fields invalidates the last test: the result is hidden and the
        /// later wizard pages are disabled.
        /// </summary>
        void OnDeviceInfoChanged()
        {
            spTestStatus.Visibility = Visibility.Collapsed;
            DisableTabItems(1);
        }

        /// <summary>
        /// Pushes the timeout, retries and poll interval boxes to their sources so their rules run,
        /// and reports whether any of the three has an error.
        /// </summary>
        bool ValidateSettingsInputs()
        {
            txtSNMPTimeout.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            txtSNMPretries.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            txtPollInterval.GetBindingExpression(TextBox.TextProperty).UpdateSource();

            return !(Validation.GetHasError(txtSNMPTimeout) || Validation.GetHasError(txtSNMPretries) || Validation.GetHasError(txtPollInterval));
        }

        /// <summary>
        /// The reverse direction: re-reads the three boxes from SettingsInfo so reloaded values
        /// replace the typed text.
        /// </summary>
        void UpdateSettingsBindings()
        {
            txtSNMPTimeout.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            txtSNMPretries.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            txtPollInterval.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
        }

        void btnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            SaveSettings();
        }

        void btnCancelSettings_Click(object sender, RoutedEventArgs e)
        {
            CancelSettingsChanges();
        }

        /// <summary>
        /// Fills the logging combo with the TraceLevel values in ascending value order (Off, Error,
        /// Warning, Info, Verbose), so each item's index equals its numeric level. SaveSettings
        /// stores SelectedIndex and this method casts it back, which depends on that match.
        /// </summary>
        void LoadSettings()
        {
            _loadingSettings = true;
            var traceItems = Enum.GetValues(typeof(System.Diagnostics.TraceLevel));
            
            cbLoggingLevel.Items.Clear();

            foreach (var item in traceItems)
            {
                cbLoggingLevel.Items.Add(item);
            }


            Settings.CheckLoadSettings();
            cbLoggingLevel.SelectedItem = (System.Diagnostics.TraceLevel)Settings.LoggingLevel;
            cboShowException.IsChecked = Settings.ShowDebugWindowOnError;
            cboShowTrayNotifications.IsChecked = Settings.ShowTrayNotifications;
            cboOverrideGraphicAcceleration.IsChecked = Settings.SoftwareGraphicsOverride;

            SettingsInfo.Instance.SNMPTimeout = Settings.SNMPTimeout;
            SettingsInfo.Instance.SNMPRetries = Settings.SNMPRetries;
            SettingsInfo.Instance.PollingInterval = Settings.PollInterval;

            SettingsInfo.Instance.Warning = Settings.WarningThreshold;
            SettingsInfo.Instance.Critical = Settings.ErrorThreshold;

            txtLimitDatapoints.Value = Settings.DataLimit;
            txtLimitTime.Value = Settings.TimeLimit;

            _loadingSettings = false;

            Logger.Log.Debug("Settings loaded");
        }
              
        /// <summary>
        /// Writes nothing unless the three numeric inputs are valid. The thresholds and point
        /// limits are not written by this method. The new poll interval is pushed to the running
        /// task manager, so it takes effect without a restart.
        /// </summary>
        void SaveSettings()
        {
            if (ValidateSettingsInputs())
            {
                Settings.LoggingLevel = cbLoggingLevel.SelectedIndex;
                Settings.ShowDebugWindowOnError = cboShowException.IsChecked == true;
                Settings.ShowTrayNotifications = cboShowTrayNotifications.IsChecked == true;
                Settings.SoftwareGraphicsOverride = cboOverrideGraphicAcceleration.IsChecked == true;
                Settings.PollInterval = SettingsInfo.Instance.PollingInterval;
                Settings.SNMPTimeout = SettingsInfo.Instance.SNMPTimeout;
                Settings.SNMPRetries = SettingsInfo.Instance.SNMPRetries;

                Settings.SaveSettings();
                Logger.Log.Debug("Settings saved");

                TaskManager.PollInterval = Settings.PollInterval;
                TaskManager.UpdateSettings();
                _editingSettings = false;

                //everything saved.  move on to the first page.
                tcTabs.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Discards the typed edits: the stored values are reloaded into SettingsInfo and the boxes
        /// refreshed from it, with validation run before and after the reload.
        /// </summary>
        void CancelSettingsChanges()
        {
            ValidateSettingsInputs();
            LoadSettings();
            ValidateSettingsInputs();
            UpdateSettingsBindings();

            _editingSettings = false;
        }

        /// <summary>
        /// Any text change marks settings dirty; leaving the settings tab then discards them
        /// through CancelSettingsChanges.
        /// </summary>
        void txtSettings_TextChanged(object sender, TextChangedEventArgs e)
        {
            _editingSettings = true;
        }

        void cbSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _editingSettings = true;
        }
        
        void cboSettings_Checked(object sender, RoutedEventArgs e)
        {
            _editingSettings = true;
        }

        /// <summary>
        /// Entry 0 of the SNMPv3 picker is the placeholder named 'New Credential Set';
        /// GetSNMPCredential, ValidateDeviceInfo and the visibility handlers treat index 0 as a
        /// request to build a new credential. Pool credentials follow it in pool order and also
        /// fill the management list.
        /// </summary>
        void LoadCredentials()
        {
            Logger.Log.Info("loading credentials");
            
            this.CredentialPool.LoadFromFile("CredentialPool.xml");
            
            cbSNMPV3Creds.Items.Add(new SNMPCredential() { Name = "New Credential Set" });
            
            foreach (var cred in this.CredentialPool.Credentials)
            {
                cbSNMPV3Creds.Items.Add(cred);
                lstCredentials.Items.Add(cred);
            }
        }
       
        /// <summary>
        /// Called only from OnClosing, so credentials added in the wizard or the list reach the
        /// file on close.
        /// </summary>
        void SaveCredentials()
        {
            Logger.Log.Info("Saving credentials");
            this.CredentialPool.SaveToFile("CredentialPool.xml");
        }

        void cbSNMPAuthentication_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsInitialized == true)
            {
                var visibility = cbSNMPAuthentication.SelectedIndex == 0 ? Visibility.Collapsed : Visibility.Visible;

                cbSNMPAuthenticationPassword.Visibility = visibility;
                pbSNMPAuthenticationPassword.Visibility = visibility;

                tbSNMPAuthenticationPassword.Visibility = visibility;
            }
        }

        void cbSNMPEncryption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.IsInitialized == true)
            {
                var visibility = cbSNMPEncryption.SelectedIndex == 0 ? Visibility.Collapsed : Visibility.Visible;
                cbSNMPEncryptionPassword.Visibility = visibility;
                pbSNMPEncryptionPassword.Visibility = visibility;
                tbSNMPEncryptionPassword.Visibility = visibility;
            }
        }

        /// <summary>
        /// Enables Next once anything is selected; only DiscoverInterfaces disables it again.
        /// </summary>
        void lstInterfaces_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstInterfaces.SelectedIndex > -1)
            {
                btnNextSecondPage.IsEnabled = true;
            }
        }

        void ClearSNMPCredsErrors()
        {
            Validation.ClearInvalid(txtCredentialName.GetBindingExpression(TextBox.TextProperty));
            Validation.ClearInvalid(txtSNMPUserName.GetBindingExpression(TextBox.TextProperty));
            Validation.ClearInvalid(pbSNMPAuthenticationPassword.GetBindingExpression(BoundPasswordBox.BoundPasswordProperty));
            Validation.ClearInvalid(pbSNMPEncryptionPassword.GetBindingExpression(BoundPasswordBox.BoundPasswordProperty));
        }

        /// <summary>
        /// Clears old marks, then pushes the name, user name and, for non-zero types, the secrets
        /// through their bindings, and reports whether any of them failed.
        /// </summary>
        bool ValidateSNMPCreds()
        {
            ClearSNMPCredsErrors();

            txtCredentialName.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            txtSNMPUserName.GetBindingExpression(TextBox.TextProperty).UpdateSource();

            if (cbSNMPAuthentication.SelectedIndex > 0)
            {
                pbSNMPAuthenticationPassword.GetBindingExpression(BoundPasswordBox.BoundPasswordProperty).UpdateSource();
            }
            if (cbSNMPEncryption.SelectedIndex > 0)
            {
                pbSNMPEncryptionPassword.GetBindingExpression(BoundPasswordBox.BoundPasswordProperty).UpdateSource();
            }

            return !(Validation.GetHasError(txtCredentialName) || Validation.GetHasError(txtSNMPUserName) || Validation.GetHasError(pbSNMPAuthenticationPassword) ||
                Validation.GetHasError(pbSNMPEncryptionPassword));
        }

        /// <summary>
        /// The name check is exact and case-sensitive and skips the credential being edited, so it
        /// can be saved under its own name. An edited credential is changed in place and is already
        /// in the pool and both lists; only a new one is added to them. The panel then returns to
        /// the list with nothing selected.
        /// </summary>
        void btnApplyCreds_Click(object sender, RoutedEventArgs e)
        {
            if (ValidateSNMPCreds())
            {
                bool isNew = _editingCredential == null;
                string name = SNMPV3CredentialInfo.Instance.Name.Trim();
                var sameNames = (from cred in this.CredentialPool.Credentials 
                          where cred.Name == name && !ReferenceEquals(cred, _editingCredential) select cred.Name).ToList(); //you only have a problem if you save it as one that isn't the one we're changing.
                          
                if (!sameNames.Any())
                {
                    _editingCredential = BuildCredential(_editingCredential);

                    if (isNew)
                    {
                        cbSNMPV3Creds.Items.Add(_editingCredential);
                        lstCredentials.Items.Add(_editingCredential);
                        this.CredentialPool.Add(_editingCredential);
                    }

                    _editingCredential = null;
                    SelectPanel(0);
                    lstCredentials.SelectedIndex = -1;
                }
                else
                {
                    MessageBox.Show("Credential with the same name already exists.", "Real-Time Bandwidth Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// The panel is enabled, then emptied for a new credential, which btnApplyCreds_Click
        /// recognises by the null _editingCredential.
        /// </summary>
        void btnAddSNMPCred_Click(object sender, RoutedEventArgs e)
        {
            SelectPanel(1);
            _editingCredential = null;
            InitDetailCredentials(_editingCredential);
        }

        /// <summary>
        /// Editing only enables the panel; lstCredentials_SelectionChanged loaded the selected
        /// credential into it already.
        /// </summary>
        void btnEditSNMPCred_Click(object sender, RoutedEventArgs e)
        {
            SelectPanel(1);
        }

        void SelectPanel(int index)
        {
            grdListCredentials.IsEnabled = index == 0;
            grdDetailCredentials.IsEnabled = index == 1;
        }

        /// <summary>
        /// The delete button is enabled only while a credential is selected. After confirmation,
        /// tasks whose host uses an equal credential are removed and their charts closed, each
        /// close running chartWindow_Closed. The credential then leaves the pool by name and both
        /// lists, and Cancel in the prompt leaves everything as it was.
        /// </summary>
        void btnDeleteSNMPCred_Click(object sender, RoutedEventArgs e)
        {
            _editingCredential = lstCredentials.SelectedItem as SNMPCredential;
            var tasks = (from t in TaskManager.Tasks
                         where SNMPCredentialInfo.AreEqual(t.Host.SnmpCredentialInfo.AssignedCredential, _editingCredential)
                         select t).ToList();

            bool isOk = true;

            if (tasks.Count > 0)
            {
                isOk = MessageBox.Show("Some of monitored interfaces use this credential and will be closed.\r\nPress OK to continue, otherwise Cancel", "Real-Time Bandwidth Monitor", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
            }

            if (isOk)
            {
                //close charts
                if (tasks.Count > 0)
                {
                    TaskManager.RemoveTasks(tasks);

                    var charts = (from w in ChartWindows where tasks.Contains(w.Task) select w).ToList();
                    foreach (var chart in charts)
                    {
                        chart.Close();
                    }
                }

                this.CredentialPool.Remove(_editingCredential.Name);
                cbSNMPV3Creds.Items.Remove(_editingCredential);
                lstCredentials.Items.Remove(_editingCredential);
            }
        }

        /// <summary>
        /// Same mapping as BuildCredentialW, but from the credential panel's controls and
        /// SNMPV3CredentialInfo.Instance. An existing credential is updated in place rather than
        /// replaced, so every reference to it, including the pool and both lists, sees the change.
        /// </summary>
        SNMPCredential BuildCredential(SNMPCredential existing)
        {
            SNMPCredential result = existing;
            if (result == null)
            {
                result = new SNMPCredential();
            }

            result.Name = SNMPV3CredentialInfo.Instance.Name.Trim();
            result.Version = 3;

            if (result.V3Credential == null) result.V3Credential = new CV3SessionHandle();
            result.V3Credential.Username = SNMPV3CredentialInfo.Instance.Username.Trim();
            result.V3Credential.ContextName = SNMPV3CredentialInfo.Instance.Context.Trim();
            result.V3Credential.AuthType = (SNMPAuth)cbSNMPAuthentication.SelectedIndex;

            if (cbSNMPAuthenticationPassword.IsChecked == true)
            {
                result.V3Credential.AuthPassword = string.Empty;
                result.V3Credential.AuthKey = SNMPV3CredentialInfo.Instance.Authentication.Trim();
            }
            else
            {
                result.V3Credential.AuthPassword = SNMPV3CredentialInfo.Instance.Authentication.Trim();
                result.V3Credential.AuthKey = string.Empty;
            }

            result.V3Credential.PrivacyType = (SNMPPriv)cbSNMPEncryption.SelectedIndex;
            
            if (cbSNMPEncryptionPassword.IsChecked == true)
            {
                result.V3Credential.PrivacyKey = SNMPV3CredentialInfo.Instance.Encryption.Trim();
                result.V3Credential.PrivacyPassword = string.Empty;
            }
            else
            {
                result.V3Credential.PrivacyPassword = SNMPV3CredentialInfo.Instance.Encryption.Trim();
                result.V3Credential.PrivacyKey = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Loads a credential into the panel, or empties it for null. The key checkboxes follow
        /// whether AuthKey or PrivacyKey is non-empty, and the encryption text shows the password
        /// unless it is empty, then the key. The combo indexes come straight from the enum values,
        /// the inverse of BuildCredential.
        /// </summary>
        void InitDetailCredentials(SNMPCredential cred)
        {
            bool noCred = (cred == null);

            SNMPV3CredentialInfo.Instance.Name = noCred ? string.Empty : cred.Name;
            SNMPV3CredentialInfo.Instance.Username = noCred ? string.Empty : cred.V3Credential.Username;
            SNMPV3CredentialInfo.Instance.Context = noCred ? string.Empty : cred.V3Credential.ContextName;

            bool isAuthKey = (!noCred && !string.IsNullOrEmpty(cred.V3Credential.AuthKey));
            bool isEncrKey = (!noCred && !string.IsNullOrEmpty(cred.V3Credential.PrivacyKey));

            SNMPV3CredentialInfo.Instance.Authentication = noCred ? string.Empty : (isAuthKey ? cred.V3Credential.AuthKey : cred.V3Credential.AuthPassword);            
            SNMPV3CredentialInfo.Instance.Encryption = noCred ? string.Empty : (string.IsNullOrEmpty(cred.V3Credential.PrivacyPassword) ? cred.V3Credential.PrivacyKey : cred.V3Credential.PrivacyPassword);            
            
            cbSNMPAuthentication.SelectedIndex = noCred ? 0 : (int)cred.V3Credential.AuthType;
            cbSNMPEncryption.SelectedIndex = noCred ? 0 : (int)cred.V3Credential.PrivacyType;
            cbSNMPAuthenticationPassword.IsChecked = isAuthKey;
            cbSNMPEncryptionPassword.IsChecked = isEncrKey;            
        }

        void btnCancelCreds_Click(object sender, RoutedEventArgs e)
        {
            CancelCredentialEdit();
        }

        /// <summary>
        /// Setting SelectedIndex to -1 raises lstCredentials_SelectionChanged, which clears
        /// _editingCredential, empties the panel and disables Edit and Delete.
        /// </summary>
        void CancelCredentialEdit()
        {
            ClearSNMPCredsErrors();
            SelectPanel(0);
            lstCredentials.SelectedIndex = -1;
        }

        void lstCredentials_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            btnEditCred.IsEnabled = btnDeleteCred.IsEnabled = lstCredentials.SelectedIndex > -1;

            _editingCredential = lstCredentials.SelectedItem as SNMPCredential;

            InitDetailCredentials(_editingCredential);
        }

        /// <summary>
        /// Reads the saved state from the local application data folder; a missing file means
        /// nothing to restore. Pollers and hosts are parsed one element at a time, and each failure
        /// is logged and skipped so one bad entry does not lose the rest. A file that cannot be
        /// loaded at all is logged and ignored.
        /// </summary>
        void LoadState()
        {
            Logger.Log.Info("Loading application state");
            string stateFile = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            stateFile = Path.Combine(stateFile, "Fabrikam\\RBM\\Pollsers.xml");

            if (File.Exists(stateFile))
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver keeps the loader from fetching external DTDs or entities named
                // in the file.
                doc.XmlResolver = null;
                bool isOk = false;
                try
                {
                    doc.Load(stateFile);
                    isOk = true;
                }
                catch(Exception ex) 
                {
                    Logger.Log.Error(string.Format("Unable to open/read Pollers file: \r\n{0}\r\n{1}", stateFile, ex.ToString()));
                }

                if (isOk)
                {
                    List<PollTaskInfo> tasks = new List<PollTaskInfo>();
                    List<HostInfo> hosts = new List<HostInfo>();

                    try
                    {
                        XmlElement pollers = (XmlElement)doc.SelectSingleNode("/AppState/Pollers");
                        XmlElement hostsEl = (XmlElement)doc.SelectSingleNode("/AppState/Hosts");

                        if (pollers != null)
                        {
                            foreach (XmlElement item in pollers.ChildNodes)
                            {
                                try
                                {
                                    if (item.Name == "Poller")
                                    {
                                        PollTaskInfo task = new PollTaskInfo();
                                        task.DeserializeFromXML(item);
                                        tasks.Add(task);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log.Warn("Unable to deserialize task.\r\n" + ex.Message);
                                }
                            }
                        }

                        if (hostsEl != null)
                        {
                            foreach (XmlElement item in hostsEl.ChildNodes)
                            {
                                try
                                {
                                    if (item.Name == "Host")
                                    {
                                        HostInfo h = new HostInfo();
                                        h.DeserializeFromXML(item);
                                        hosts.Add(h);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log.Warn("Unable to deserialize host.\r\n" + ex.Message);
                                }
                            }
                        }

                        RestorePollers(tasks, hosts);
                    }
                    catch(Exception ex)
                    {
                        Logger.Log.Warn("Error occured during loadibng state.\r\n" + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one Poller per open chart, after storing its current location, and one Host entry
        /// per task left after de-duplication, then replaces the file. A failure to create the
        /// folder is only logged, and the save that follows then fails and is logged too.
        /// </summary>
        void SaveState()
        {
            string statePath = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            statePath = Path.Combine(statePath, "Fabrikam\\RBM");

            if (!Directory.Exists(statePath))
            {
                try
                {
                    Directory.CreateDirectory(statePath);
                }
                catch (Exception ex)
                {
                    Logger.Log.Debug(string.Format("Unable to create path: \r\n{0}\r\n{1}", statePath, ex.ToString()));
                }
            }

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("AppState");
            doc.AppendChild(root);

            XmlElement el = doc.CreateElement("Pollers");
            root.AppendChild(el);
            foreach (ChartWindow window in ChartWindows)
            {
                window.PollTaskInfo.WindowLocation = window.GetLocation();

                window.PollTaskInfo.SerializeToXML(el);
            }

            el = doc.CreateElement("Hosts");
            root.AppendChild(el);
            // Tasks are de-duplicated with PollTaskGuidComparer before each task's host is written
            // as a Host entry.
            foreach (PollTask t in TaskManager.Tasks.Distinct(PollTaskGuidComparer.Instance))
            {
                HostInfo info = new HostInfo();
                info.HostID = t.Host.Guid;
                info.IP = t.Host.IPAddress.ToString();
                info.DisplayName = t.Host.DisplayName;
                // RestorePollers chooses the credential from this value: an empty community makes
                // it look the SNMPv3 credential up by the name stored next to it.
                info.Community = t.Host.SnmpCredentialInfo.AssignedCredential.Community;
                info.SNMPV3CredName = t.Host.SnmpCredentialInfo.AssignedCredential.Name;
                info.SerializeToXML(el);
            }

            statePath = statePath + Path.DirectorySeparatorChar.ToString() + "Pollsers.xml";
            try
            {
                // The old file is deleted before saving, so the new document replaces it.
                if (File.Exists(statePath))
                {
                    File.Delete(statePath);
                }
                doc.Save(statePath);
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(string.Format("Unable to create Pollers file: \r\n{0}\r\n{1}", statePath, ex.ToString()));
            }
        }

        /// <summary>
        /// For each saved host that still validates, it rebuilds the credential, records the
        /// address and community in the input histories, tests a live SNMP context to set the
        /// credential version, and attaches the host to its saved pollers by HostID. A host that
        /// fails loses its pollers. The charts are then launched with the same paced, cancellable
        /// progress dialog as btnLaunch_Click.
        /// </summary>
        void RestorePollers(List<PollTaskInfo> tasks, List<HostInfo> hosts)
        {
            List<PollTaskInfo> allTasks = new List<PollTaskInfo>();

            foreach (HostInfo info in hosts)
            {
                try
                {
                    Host h = Host.ValidateHostInfo(info.IP);
                    if (h != null)
                    {
                        SNMPCredential cred = string.IsNullOrEmpty(info.Community) ? this.CredentialPool[info.SNMPV3CredName] : new SNMPCredential(2, info.Community, null);

                        txtAddress.AddText(h.IPAddress.ToString());
                        txtCommunity.AddText(info.Community);

                        h.Guid = info.HostID;
                        h.SnmpCredentialInfo = new SNMPCredentialInfo(cred);
                        // The version of the context that worked becomes the credential's version;
                        // an exception here drops this host and its pollers in the catch below.
                        var ctx = h.CreateAndTestSNMPContext(true);
                        cred.Version = (byte)ctx.SnmpVersion;
                       
                        h.DisplayName = info.DisplayName;
                        var relatedTasks = (from t in tasks where t.HostID == info.HostID select t).ToList();
                        foreach (PollTaskInfo task in relatedTasks)
                        {
                            task.PI_Interface.Host = h;
                        }
                        allTasks.AddRange(relatedTasks);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log.Warn(string.Format("Error occured during restoring pollers: \r\n{0}", ex.ToString()));
                }
            }

            if (allTasks.Count > 0)
            {
                LaunchProgress wnd = new LaunchProgress();
                wnd.Owner = this;

                int number = 0;
                bool cancel = false;

                System.Threading.ThreadPool.QueueUserWorkItem(x =>
                {
                    // Loaded priority lets normal and render work already queued run before the
                    // modal dialog starts.
                    this.Dispatcher.BeginInvoke(new Action(() => wnd.ShowDialog()), System.Windows.Threading.DispatcherPriority.Loaded);
                    foreach (PollTaskInfo info in allTasks)
                    {
                        if (cancel)
                        {
                            break;
                        }

                        // ContextIdle priority is lower still, so each chart is created only when
                        // the dispatcher is otherwise idle, which keeps the dialog responsive.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            cancel = !wnd.IsVisible;
                            Host h = info.PI_Interface.Host;

                            LaunchGraph(h, info, true);
                            wnd.SetText(string.Format("Launching monitors ( {0} of {1})", ++number, allTasks.Count));
                        }),System.Windows.Threading.DispatcherPriority.ContextIdle);
                        Thread.Sleep(100);
                    }

                    Dispatcher.Invoke(new Action(() =>
                    {
                        if (!cancel)
                        {
                            if (wnd.IsVisible)
                            {
                                wnd.Close();
                            }
                            TaskManager.ExecutePendingTasks();
                            // Showing or closing all charts covers every open chart, not only
                            // those created here.
                            ShowAllCharts();
                        }
                        else
                        {
                            TaskManager.ClearPendingTasks();
                            CloseAllCharts();
                        }
                    }));
                });
            }
        }


        /// <summary>
        /// Shape of the banner JSON reply: placements.placement_1 carries the image URL, size and
        /// click target as strings, and Json.NET fills these public fields by name.
        /// </summary>
        public class Response
        {
            public Placements placements;
            public string Status;
        }

        public class Placements
        {
            public Placement placement_1;
        }

        public class Placement
        {
            public string height;
            public string image_url;
            public string redirect_url;
            public string width;
        }

        /// <summary>
        /// Launches only absolute http or https links; anything else, a null URI included, is
        /// ignored.
        /// </summary>
        private static void OpenAdLink(Uri uri)
        {
            if (uri != null && uri.IsAbsoluteUri &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                Process.Start(uri.ToString());
            }
        }

        /// <summary>
        /// Runs on a pool thread: it reads the whole body, parses it into Response and updates the
        /// banner through the application dispatcher. Any failure, such as a network error, a
        /// missing placement or a bad URL, is swallowed and leaves the banner as it was.
        /// </summary>
        private void GetResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                var webResponse = (HttpWebResponse)request.EndGetResponse(asynchronousResult);

                var responseStream = webResponse.GetResponseStream();
                var sr = new StreamReader(responseStream);
                var jsonStrResponse = sr.ReadToEnd();
                responseStream.Close();
                sr.Close();
                webResponse.Close();

                var results = JsonConvert.DeserializeObject<Response>(jsonStrResponse);

                App.Current.Dispatcher.Invoke((Action)(() =>
                {
                    // Dispatcher.Invoke rethrows exceptions raised here, so a bad URL or number
                    // also ends in the catch below.
                    AdButlerImage.Source = new BitmapImage(new Uri(results.placements.placement_1.image_url));
                    // Width and height arrive as strings and are converted with the current
                    // culture.
                    AdButlerImage.Width = Convert.ToDouble(results.placements.placement_1.width);
                    AdButlerImage.Height = Convert.ToDouble(results.placements.placement_1.height);
                    AdButlerHyperlink.NavigateUri = new System.Uri(results.placements.placement_1.redirect_url);
                }));

                Console.WriteLine(jsonStrResponse);
            }
            catch (Exception)
            {
            }
        }

    }
}
