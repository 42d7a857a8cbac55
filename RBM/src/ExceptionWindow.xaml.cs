/*
 * Shows an exception's message and stack trace, followed by those of each nested inner exception,
 * in a dialog that the user can drag by its header and close with a button. The constructor
 * formats the text through BuildExceptionString. The three header mouse handlers share
 * _movingWindow and _movingOffset, so the window only moves between a captured left press and the
 * release. ShowExceptionDialog opens the dialog only when a setting allows it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;

namespace RBM
{
    /// <summary>
    /// Interaction logic for ExceptionWindow.xaml
    /// </summary>
    public partial class ExceptionWindow : Window
    {
        /// <summary>
        /// True only between a captured left press on the header and its release; MouseMove ignores
        /// movement otherwise.
        /// </summary>
        private bool _movingWindow = false;
        /// <summary>
        /// Cursor position inside the window at press time, subtracted on every move so the grabbed
        /// point stays under the cursor.
        /// </summary>
        private Point _movingOffset = new Point();

        public ExceptionWindow(Exception ex)
        {
            InitializeComponent();

            string exText = string.Empty;
            if (ex != null)
            {
                exText = BuildExceptionString(ex);
            }

            // An empty or whitespace-only result, for example from a null exception, becomes a
            // fixed fallback message.
            if (exText == null)
                exText = string.Empty;
            exText = exText.Trim();
            if (exText.Length <= 0)
                exText = "Unknown error.";

            txtDetail.Text = exText;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private string BuildExceptionString(Exception ex)
        {
            if (ex == null) return string.Empty;

            var str = $"{ex.Message}{Environment.NewLine}{Environment.NewLine}{ex.StackTrace}";
            var inner = ex.InnerException;
            while (inner != null)
            {
                // Each inner exception follows after three line breaks, and the walk ends when
                // InnerException is null.
                str += $"{Environment.NewLine}{Environment.NewLine}{Environment.NewLine}{inner.Message}{Environment.NewLine}{Environment.NewLine}{inner.StackTrace}";
                inner = inner.InnerException;
            }
            return str;
        }

        private void tbHeader_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // If capture fails, no drag starts.
            if (!tbHeader.CaptureMouse())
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

            Point mousePos = this.GetMousePosition();
            mousePos.X = mousePos.X - _movingOffset.X;
            mousePos.Y = mousePos.Y - _movingOffset.Y;

            Point snapPos = this.SnapToScreenEdge(20, mousePos);
            if (snapPos.X != this.Left)
            {
                this.Left = snapPos.X;
            }
            if (snapPos.Y != this.Top)
            {
                this.Top = snapPos.Y;
            }
        }

        private void tbHeader_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _movingWindow = false;
            tbHeader.ReleaseMouseCapture();

            // Once the drag ends, the border's height is capped at the value
            // GetAvailableScreenHeight returns.
            brdMain.MaxHeight = this.GetAvailableScreenHeight();
        }

        private void Window_Loaded(object sender, RoutedEventArgs args)
        {
            if (Settings.SoftwareGraphicsOverride)
            {
                // This runs in Loaded because the HwndSource exists only after the window has a
                // handle.
                var hwndSource = (PresentationSource.FromVisual(this) as HwndSource);
                hwndSource.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            }
        }

        public static void ShowExceptionDialog(Exception ex)
        {
            if (Settings.ShowDebugWindowOnError)
            {
                ExceptionWindow wnd = new ExceptionWindow(ex);
                // ShowDialog is modal, so the caller blocks until the window closes.
                wnd.ShowDialog();
            }
        }
    }
}
