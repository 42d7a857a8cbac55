/*
 * Floating window that charts inbound and outbound bits per second for one polled interface, with
 * a settings panel for warning and critical thresholds and a retention limit by time or by data
 * points. The caller sets Task and PollTaskInfo, then calls Initialize, which hosts a WinForms
 * chart in windowsFormsHost1, loads the settings into the panel and adds the plots. Each poll
 * calls UpdateStats, which queues work on the dispatcher to read the latest result from
 * Task.BandwidthData, buffer delayed results, normalize spikes, plot, and update the status icon
 * and error banner. Unloading, or closing before the host loads, runs DisposeInternal, after which
 * queued updates are skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using RBM.Controls.ValidationRules;
using RBM.Interfaces;

namespace RBM
{
    public partial class ChartWindow : IThresholdsProvider
    {
        /// <summary>
        /// Holds the critical threshold as text, so the box can hold input that is not yet valid;
        /// btnUpdate_Click parses it and stores -1 (unset) when it is not an integer.
        /// </summary>
        public static readonly DependencyProperty CriticalProperty = DependencyProperty.Register(
            "Critical", typeof(string), typeof(ChartWindow), new UIPropertyMetadata());

        /// <summary>
        /// Must be set before Initialize; DisposeInternal sets it back to null.
        /// </summary>
        public PollTask Task { get; set; }

        public PollTaskInfo PollTaskInfo { get; set; }

        public static readonly DependencyProperty WarningProperty = DependencyProperty.Register(
            "Warning", typeof(string), typeof(ChartWindow), new UIPropertyMetadata());

        /// <summary>
        /// Stays Unknown until the first non-delayed result reaches UpdateStatus.
        /// </summary>
        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
            "Status", typeof(Status), typeof(ChartWindow), new UIPropertyMetadata(Status.Unknown));

        /// <summary>
        /// Delayed results are buffered for at most this span, measured from the first buffered
        /// timestamp; past it, the buffer is dropped and the delayed result is plotted as it is.
        /// </summary>
        private TimeSpan _delayLimit = TimeSpan.FromSeconds(20.0d);

        private const string TrafficIn = "Traffic In";
        private const string TrafficOut = "Traffic Out";
        /// <summary>
        /// Key of the plot that holds three percentages making up 100: warning, the band up to
        /// critical, and the rest.
        /// </summary>
        private const string ThresholdKey = "Threshold";

        bool _movingWindow;
        /// <summary>
        /// Cursor position inside the window at the moment the header was pressed, kept so the
        /// window moves without jumping under the cursor.
        /// </summary>
        Point _movingOffset;
        bool _disposed;
        /// <summary>
        /// Set once the chart host has loaded; OnClosed disposes manually only while it is still
        /// false.
        /// </summary>
        bool _loaded;

        ChartManager _chartManager;
        StatChart _statChart;
        /// <summary>
        /// Becomes true after the first result with both directions valid and is cleared by a
        /// NoData result; while it is false, a result with both directions valid is not plotted.
        /// </summary>
        bool _hadValidResult;

        string _upsellUrl;
        const string UpsellId = "NPM_upsell_button";

        /// <summary>
        /// The previous result of any kind, including delayed ones; it seeds the delay buffer and
        /// pairs with a spike in normalization.
        /// </summary>
        PollResult _lastResult;
        List<PollResult> _delayedResults;

        /// <summary>
        /// Static cache shared by all chart windows, keyed by the status name, so each status image
        /// is loaded once.
        /// </summary>
        static readonly Dictionary<string, BitmapImage> _bitmaps = new Dictionary<string, BitmapImage>();

        public ChartWindow()
        {
            InitializeComponent();
        }

        public string Warning
        {
            get { return (string)GetValue(WarningProperty); }
            set { SetValue(WarningProperty, value); }
        }

        public string Critical
        {
            get { return (string)GetValue(CriticalProperty); }
            set { SetValue(CriticalProperty, value); }
        }

        public Status Status
        {
            get { return (Status)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        /// <summary>
        /// True only when the time radio button is checked; false or null both mean data-point
        /// mode.
        /// </summary>
        public bool IsTimeLimit
        {
            get { return rbTimeLimit.IsChecked == true; }
        }

        public void Initialize()
        {
            // The chart must exist before LoadSettings, which sets its MaxAge or MaxPoints.
            _statChart = new StatChart();
            _chartManager = new ChartManager();
            windowsFormsHost1.Child = _statChart;
            _statChart.Manager = _chartManager;
            txtDescription.Text = PollTaskInfo.PI_Interface.LongDisplayName;
            txtDescription.ToolTip = this.txtDescription.Text;
            // Appends to the header text, so calling Initialize a second time would append again.
            tbHeader.Text += string.Format("\t{0} - [{1}]", Task.Host.DisplayName, this.PollTaskInfo.PI_Interface.Index);
            txtDate.Text = DateTime.Now.ToString("MMM dd, yyyy");
            _delayedResults = new List<PollResult>();

            LoadSettings();
            if (PollTaskInfo.LimitType == "Time")
            {
                _statChart.MaxAge = TimeSpan.FromMinutes(PollTaskInfo.MaxPointsLimit);
            }
            else
            {
                // The point cap is twice the configured count, for example a limit of 10 gives
                // MaxPoints 20.
                _statChart.MaxPoints = PollTaskInfo.MaxPointsLimit * 2;
            }
            _statChart.MaxValue = PollTaskInfo.PI_Interface.SpeedAtDiscovery;
            _chartManager.AddPlot(TrafficIn, TrafficIn, "bps", false);
            _chartManager.AddPlot(TrafficOut, TrafficOut, "bps", false);
            _statChart.Initialize();
            // Adds the threshold plot after the traffic plots, and only when both thresholds are
            // set.
            UpdateSettings();
            UpdateUpsellButton();
        }

        public void UpdateUpsellButton()
        {
            // The button is only shown when an action with this id has both a title and a URL;
            // otherwise _upsellUrl stays unset and the button keeps its declared visibility.
            if (WebBug.ActionItems.ContainsKey(UpsellId))
            {
                WebBug.WebAction action = WebBug.ActionItems[UpsellId];
                if (!string.IsNullOrEmpty(action.Title) && !string.IsNullOrEmpty(action.Url))
                {
                    btnUpsell.Visibility = Visibility.Visible;
                    txtUpsellText.Text = action.Title;
                    _upsellUrl = action.Url;
                }
            }
        }

        private void LoadSettings()
        {
            // -1 marks an unset threshold; its text is then emptied, so a cancelled edit does
            // not stay.
            if (PollTaskInfo.Warning != -1)
            {
                Warning = PollTaskInfo.Warning.ToString();
            }
            else
            {
                Warning = null;
            }
            if (PollTaskInfo.Critical != -1)
            {
                Critical = PollTaskInfo.Critical.ToString();
            }
            else
            {
                Critical = null;
            }
            if (PollTaskInfo.LimitType == "Time")
            {
                txtLimitTime.Value = PollTaskInfo.MaxPointsLimit;
                // The box for the mode that is not chosen gets 10, so switching modes in the panel
                // starts from 10.
                txtLimitDatapoints.Value = 10;
                rbTimeLimit.IsChecked = true;
                _statChart.MaxAge = TimeSpan.FromMinutes(PollTaskInfo.MaxPointsLimit);
            }
            else
            {
                txtLimitTime.Value = 10;
                txtLimitDatapoints.Value = PollTaskInfo.MaxPointsLimit;
                rbDataLimit.IsChecked = true;
                _statChart.MaxPoints = PollTaskInfo.MaxPointsLimit * 2;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs args)
        {
            if (Settings.SoftwareGraphicsOverride)
            {
                (PresentationSource.FromVisual(this) as HwndSource).CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            }

            // The native handle exists only once the window has loaded. The style word at index
            // -20 is read and written back with bit 0x80 added, keeping all its other bits.
            IntPtr handle = new WindowInteropHelper(this).Handle;
            int style = NativeMethods.GetWindowLong(handle, -20);
            NativeMethods.SetWindowLong(handle, -20, style | 0x80);
        }

        private void UpdateSettings()
        {
            // The threshold plot is removed and rebuilt on every call, so repeated updates do not
            // stack old values.
            if (_chartManager.HasPlot(ThresholdKey))
            {
                _chartManager.RemovePlot(ThresholdKey);
            }
            if (PollTaskInfo.Warning != -1 && PollTaskInfo.Critical != -1)
            {
                _chartManager.AddPlot(ThresholdKey, ThresholdKey, "%", true);
                double warning = PollTaskInfo.Warning;
                // With Warning 70 and Critical 90, the three inserted values are 70, 20 and 10,
                // which add up to 100.
                double critical = PollTaskInfo.Critical - PollTaskInfo.Warning;
                double empty = 100 - PollTaskInfo.Critical;
                _chartManager.InsertData(ThresholdKey, DateTime.Now, warning);
                _chartManager.InsertData(ThresholdKey, DateTime.Now, critical);
                _chartManager.InsertData(ThresholdKey, DateTime.Now, empty);
            }
            if (PollTaskInfo.LimitType == "Time")
            {
                _statChart.MaxAge = TimeSpan.FromMinutes(PollTaskInfo.MaxPointsLimit);
            }
            else
            {
                _statChart.MaxPoints = PollTaskInfo.MaxPointsLimit * 2;
            }
        }

        #region Interface
        private void tbHeader_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }
            // Capturing the mouse keeps move and up events arriving when the cursor leaves the
            // header; without the capture, no drag starts.
            if (!this.tbHeader.CaptureMouse())
            {
                return;
            }
            _movingWindow = true;
            _movingOffset = e.GetPosition(this);
        }

        private void tbHeader_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_movingWindow)
            {
                return;
            }
            // The new top-left corner is the cursor position minus the press offset, passed
            // through SnapToScreenEdge with 20, and assigned only when it differs from the current
            // position.
            Point newPoint = this.GetMousePosition();
            newPoint.X -= _movingOffset.X;
            newPoint.Y -= _movingOffset.Y;
            Point snappedPoint = this.SnapToScreenEdge(20, newPoint);
            if (snappedPoint.X != this.Left || snappedPoint.Y != this.Top)
            {
                this.Left = snappedPoint.X;
                this.Top = snappedPoint.Y;
            }
        }

        private void tbHeader_MouseUp(object sender, MouseButtonEventArgs e)
        {
            _movingWindow = false;
            this.tbHeader.ReleaseMouseCapture();
        }

        private void MainWindowControls_CloseClicked(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void MainWindowControls_HelpClicked(object sender, RoutedEventArgs e)
        {
            App.LaunchHelp();
        }

        private void MainWindowControls_MinimizeClicked(object sender, RoutedEventArgs e)
        {
            // Hides rather than minimizes, so the window leaves the screen but is not closed or
            // disposed.
            this.Hide();
        }

        private void Window_Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            App.LaunchHelp();
        }

        private void imgSwLogo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                Process.Start("http://www.vendor.example");
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Failed to start http://www.vendor.example: " + ex);
            }
        }
        #endregion

        private void CheckTooltipParent()
        {
            // Workaround to fix ultraWinChart tooltip Parent reset issue
            if (_statChart.ultraChart.Tooltips.TooltipControl != null && _statChart.ultraChart.Tooltips.TooltipControl.Parent == null)
            {
                // Re-adds the tooltip control to the chart's parent and places it at child index 1
                // of that parent's controls.
                _statChart.Parent.Controls.Add(_statChart.ultraChart.Tooltips.TooltipControl);
                _statChart.Parent.Controls.SetChildIndex(_statChart.ultraChart.Tooltips.TooltipControl, 1);
            }
        }

        public void UpdateStats()
        {
            // ChartWindow.UpdateStats is only called by PollTask.Timer_Tick, by updating stats we modify
            // some properties of WinForms control and as a consequence we invalidate (thus redraw) the control
            // from the main thread which is not allowed. Therefore to avoid freezes we use the application dispatcher
            // with Background priority to change the properties of the charting control
            Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Skips the tick when the window has been disposed since it was queued, or when
                    // no data has been gathered yet for this interface index.
                    if (!_disposed && Task.BandwidthData.ContainsKey(PollTaskInfo.PI_Interface.Index))
                    {
                        CheckTooltipParent();

                        if (Task.BandwidthData.ContainsKey(this.PollTaskInfo.PI_Interface.Index))
                        {
                            // Only the latest result per interface index is kept, so a tick reads
                            // whatever result the poll stored last.
                            PollResult result = Task.BandwidthData[this.PollTaskInfo.PI_Interface.Index];
                            double speed = PollTaskInfo.PI_Interface.SpeedAtDiscovery;
                            if (!result.IsDelayed)
                            {
                                if (result.NoData)
                                {
                                    // A NoData result drops buffered delayed results and resets
                                    // _hadValidResult, so the next result with both directions
                                    // valid is not plotted.
                                    _delayedResults.Clear();
                                    _hadValidResult = false;
                                }

                                int nDelayedUpdates = _delayedResults.Count;
                                if (nDelayedUpdates > 0)
                                {
                                    // The buffer holds the result before the delay, each delayed
                                    // result, and now this one; it goes to NormalizeResults with
                                    // this result and the interface speed, and is then emptied.
                                    // The message is set so the banner shows.
                                    _delayedResults.Add(result);
                                    PollTask.NormalizeResults(_delayedResults, result, speed);
                                    _delayedResults.Clear();
                                    if (string.IsNullOrEmpty(result.ErrorMessage))
                                    {
                                        result.ErrorMessage = "Counter refresh time is slower than polling interval";
                                    }
                                }

                                // Worked case: the first result with both directions valid skips
                                // this block and only sets _hadValidResult; a result with an
                                // invalid direction is plotted even before that.
                                if (_hadValidResult || !result.IsTrafficInValid || !result.IsTrafficOutValid)
                                {
                                    // A spike is a valid direction above the interface speed, for
                                    // example TrafficIn 150,000,000 against a speed of
                                    // 100,000,000.
                                    if ((result.IsTrafficInValid && result.TrafficIn > speed) || (result.IsTrafficOutValid && result.TrafficOut > speed))
                                    {
                                        // When a delay buffer was just flushed, this result has
                                        // already been normalized with it, so it is not paired
                                        // with _lastResult again.
                                        if (nDelayedUpdates == 0)
                                        {
                                            PollTask.NormalizeResults(new List<PollResult> { _lastResult, result }, result, speed);
                                            Logger.Log.Warn(string.Format("Spike detected: Host={0}, PI_Index={1}, MaxSpeed={2}, BpsIn={3}, BpsOut={4}", Task.Host.IPAddress, PollTaskInfo.PI_Interface.Index, speed, result.TrafficIn, result.TrafficOut));
                                        }
                                    }
                                    InsertData(result);
                                }
                                // The |= keeps the flag true across later partial results until a
                                // NoData result clears it.
                                _hadValidResult |= (result.IsTrafficInValid && result.IsTrafficOutValid);
                                UpdateStatus(result);
                            }
                            else
                            {
                                // The buffer starts with the result from before the delay, so the
                                // time limit is measured from that result.
                                if (_delayedResults.Count == 0 && _lastResult != null)
                                {
                                    _delayedResults.Add(_lastResult);
                                }
                                _delayedResults.Add(result);
                                if (string.IsNullOrEmpty(result.ErrorMessage))
                                {
                                    result.ErrorMessage = "Counter refresh time is slower than polling interval";
                                }
                                // For example, if the buffer starts at time t and this result is
                                // stamped t plus 25 seconds, 25 exceeds 20, so the buffer is
                                // cleared and this result is plotted directly.
                                if (result.TimeStamp - _delayedResults[0].TimeStamp > this._delayLimit)
                                {
                                    _delayedResults.Clear();
                                    InsertData(result);
                                }
                            }
                            txtDate.Text = DateTime.Now.ToString("MMM dd, yyyy");
                            txtErrorMessage.Text = result.ErrorMessage;
                            txtErrorMessage.ToolTip = result.ErrorMessage;
                            brdErrorMessage.Visibility = string.IsNullOrEmpty(result.ErrorMessage) ? Visibility.Collapsed : Visibility.Visible;
                            // Recorded for delayed results too, so the next delay buffer and spike
                            // check start from it.
                            _lastResult = result;
                        }
                    }
                }));
        }

        private void InsertData(PollResult result)
        {
            // Each call adds a point to both series at the same timestamp; an invalid direction
            // gets an empty point instead of a value.
            if (result.IsTrafficInValid)
            {
                _chartManager.InsertData(TrafficIn, result.TimeStamp, result.TrafficIn);
            }
            else
            {
                _chartManager.InsertEmptyData(TrafficIn, result.TimeStamp);
            }
            if (result.IsTrafficOutValid)
            {
                _chartManager.InsertData(TrafficOut, result.TimeStamp, result.TrafficOut);
            }
            else
            {
                _chartManager.InsertEmptyData(TrafficOut, result.TimeStamp);
            }
        }

        private void UpdateStatus(PollResult result)
        {
            Status status = PollTaskInfo.GetStatus(result);
            Status = status;
            statusImage.Source = GetStatusImage(status);
            statusImage.ToolTip = status.ToString();
        }

        private void ClearErrors()
        {
            // Clears the marks left by an earlier attempt, so GetHasError in ValidateSettings
            // reflects only this attempt.
            Validation.ClearInvalid(txtWarning.GetBindingExpression(TextBox.TextProperty));
            Validation.ClearInvalid(txtCritical.GetBindingExpression(TextBox.TextProperty));
        }

        private bool ValidateSettings()
        {
            // Expects the first rule on each box's binding to be a ThresholdsValidationRule.
            ThresholdsValidationRule warningRule = txtWarning.GetBindingExpression(TextBox.TextProperty).ParentBinding.ValidationRules[0] as ThresholdsValidationRule;
            ThresholdsValidationRule criticalRule = txtCritical.GetBindingExpression(TextBox.TextProperty).ParentBinding.ValidationRules[0] as ThresholdsValidationRule;
            // The rules are turned on, and given this window as their provider, only for this
            // explicit push to the source, and they are turned off again afterwards.
            warningRule.IsActive = criticalRule.IsActive = true;
            warningRule.Provider = criticalRule.Provider = this;
            txtWarning.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            txtCritical.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            warningRule.IsActive = criticalRule.IsActive = false;
            return !Validation.GetHasError(txtWarning) && !Validation.GetHasError(txtCritical);
        }

        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            ClearErrors();
            if (ValidateSettings())
            {
                int warning = -1, critical = -1;
                // Empty or non-numeric text becomes -1, which the rest of the window treats as
                // unset; the threshold band is drawn only when both are set.
                if (!int.TryParse(Warning, out warning)) warning = -1;
                if (!int.TryParse(Critical, out critical)) critical = -1;
                PollTaskInfo.Warning = warning;
                PollTaskInfo.Critical = critical;
                if (rbTimeLimit.IsChecked == true)
                {
                    // In time mode the value is stored as minutes, since UpdateSettings turns it
                    // into MaxAge with TimeSpan.FromMinutes.
                    PollTaskInfo.MaxPointsLimit = txtLimitTime.Value;
                    PollTaskInfo.LimitType = "Time";
                }
                else
                {
                    PollTaskInfo.MaxPointsLimit = txtLimitDatapoints.Value;
                    PollTaskInfo.LimitType = "Data";
                }
                UpdateSettings();
                brdGraph.Visibility = Visibility.Visible;
                brdSettings.Visibility = Visibility.Collapsed;
                // Runs after UpdateSettings has applied the new MaxAge or MaxPoints to the chart.
                _chartManager.UpdateDataRetention();
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            CancelSettings();
        }

        private void CancelSettings()
        {
            ClearErrors();
            LoadSettings();
            // The boxes write to Warning and Critical only on Update, and setting either to the
            // value it already holds does not reach its box, so both boxes read them back here.
            txtWarning.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            txtCritical.GetBindingExpression(TextBox.TextProperty).UpdateTarget();
            brdGraph.Visibility = Visibility.Visible;
            brdSettings.Visibility = Visibility.Collapsed;
        }

        private void btnUpsell_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(_upsellUrl);
            }
            catch (Exception ex)
            {
                Logger.Log.Error("Failed to start" + _upsellUrl + " :\t" + ex);
            }
        }

        private void windowsFormsHost1_Loaded(object sender, RoutedEventArgs e)
        {
            // From here on, Unloaded is what triggers disposal; OnClosed disposes only when this
            // never ran.
            _loaded = true;

            // ultraWinChart initialization takes a considerable amount of time,
            // but it would complete before ChartWindow.Initialize() is called
            // However the chart area would render only when the ChartWindow is
            // dragged over, in order to fix it we have used to call ChartWindow.Update
            // (previously), but again ChartWindow.Initialize() may take even
            // more longer time after you open first chart, after closing which
            // the ChartWindow will be disposed, but when the new one will be
            // opened there may not be enough time for WinForms control to initialize
            // completely (hence the ChartWindow.Update call will not be able to
            // fix it), the same issue appears when you add HorizontaLine annotation
            // the chart would not show up unless there is a drag over. This
            // issue is tricky because for different computing settings (Time when
            // considerable to execute WinForms control initialization process) we need
            // to add different time interval before calling ChartWindow.Update.
            // We have found the perfect solution for this, at the moment when the
            // source control (WindowsFormsHost1) is loaded we visualize it from the
            // main thread with Input priority, because of the thread it may take
            // some time but definitely more milliseconds than we should have waited
            // before. Now we can forget about this issue.
            Dispatcher.Invoke(new Action(() =>
                {
                    windowsFormsHost1.Visibility = Visibility.Visible;
                }), DispatcherPriority.Input);
        }

        public string GetLocation()
        {
            // Uses the invariant culture, so the string reads like "100,50,640,480" whatever the
            // user's decimal separator.
            return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", this.Left, this.Top, this.Width, this.Height);
        }

        public void SetLocation(string location)
        {
            try
            {
                string[] xywh = location.Split(new char[] { ',' });
                // A string that does not split into exactly four parts is ignored. A parse failure
                // is swallowed, keeping any fields already assigned; for example, a bad third part
                // leaves the new Left and Top but the old Width and Height.
                if (xywh.Length == 4)
                {
                    this.Left = double.Parse(xywh[0], CultureInfo.InvariantCulture);
                    this.Top = double.Parse(xywh[1], CultureInfo.InvariantCulture);
                    this.Width = double.Parse(xywh[2], CultureInfo.InvariantCulture);
                    this.Height = double.Parse(xywh[3], CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                ;
            }
        }

        private void rbLimit_Checked(object sender, RoutedEventArgs e)
        {
            // Tag "1" enables the time box and "2" the data-point box; any other tag disables
            // both.
            string tag = (sender as RadioButton).Tag.ToString();
            spTimeLimit.IsEnabled = tag == "1";
            spDataLimit.IsEnabled = tag == "2";
        }

        private void tbSettings_MouseUp(object sender, MouseButtonEventArgs e)
        {
            brdGraph.Visibility = Visibility.Collapsed;
            brdSettings.Visibility = Visibility.Visible;
        }

        private void tbThresholds_MouseUp(object sender, RoutedEventArgs e)
        {
            App.LaunchHelp("#thresholds");
        }

        private static BitmapImage GetStatusImage(Status status)
        {
            string key = status.ToString();
            if (!_bitmaps.ContainsKey(key))
            {
                switch (status)
                {
                    case Status.Critical:
                        _bitmaps.Add(key, new BitmapImage(new Uri(@"/RealtimeBandwidthMonitor;component/Images/red-32x32.png", UriKind.Relative)));
                        break;
                    case Status.Warning:
                        _bitmaps.Add(key, new BitmapImage(new Uri(@"/RealtimeBandwidthMonitor;component/Images/yellow-32x32.png", UriKind.Relative)));
                        break;
                    case Status.Good:
                        _bitmaps.Add(key, new BitmapImage(new Uri(@"/RealtimeBandwidthMonitor;component/Images/green-32x32.png", UriKind.Relative)));
                        break;
                    default:
                        // Every status not listed shares the gray image, each under its own cache
                        // key.
                        _bitmaps.Add(key, new BitmapImage(new Uri(@"/RealtimeBandwidthMonitor;component/Images/gray-32x32.png", UriKind.Relative)));
                        break;
                }
            }
            return _bitmaps[key];
        }

        private void window_Unloaded(object sender, RoutedEventArgs e)
        {
            DisposeInternal();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The base close logic runs first, and only then the manual disposal.
            base.OnClosed(e);

            // In case the WindowsFormsHost never gets loaded
            // Dispose manually
            if (!_loaded)
            {
                DisposeInternal();
            }
        }

        /// <summary>
        /// We must seriously dispose the ultraWinChart, otherwise we have
        /// a stupid issue with the control initialization.
        /// </summary>
        internal void DisposeInternal()
        {
            // The guard makes later calls do nothing, since both Unloaded and OnClosed can reach
            // here. Queued UpdateStats work checks _disposed before touching Task, which is set to
            // null below.
            if (!_disposed)
            {
                windowsFormsHost1.Dispose();
                // Breaks the links between the chart and its manager in both directions before
                // both are dropped.
                _statChart.Manager = null;
                _chartManager.StatChart = null;

                _statChart = null;
                _chartManager = null;
                windowsFormsHost1 = null;

                Task = null;
                PollTaskInfo = null;
                _disposed = true;
            }
        }

        private void window_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape discards unsaved settings while the panel is open; otherwise it hides the
                // window without closing it.
                if (brdSettings.Visibility == Visibility.Visible)
                {
                    CancelSettings();
                }
                else
                {
                    Hide();
                }
            }
        }
    }
}
