using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace RBM
{
    /// <summary>
    /// Screen helpers for the borderless windows, which move themselves when their header is
    /// dragged. All values are in WPF units (1/96 inch), like Window.Left and Top.
    /// </summary>
    public static class WindowExtensionMethods
    {
        /// <summary>
        /// Mouse position on the screen.
        /// </summary>
        public static Point GetMousePosition(this Window window)
        {
            System.Drawing.Point p = WinForms.Control.MousePosition;
            return FromDevice(window).Transform(new Point(p.X, p.Y));
        }

        /// <summary>
        /// Returns the window position for the wanted top-left point, pulled onto the working-area
        /// edge of the window's screen when a window edge comes within the distance of it.
        /// </summary>
        public static Point SnapToScreenEdge(this Window window, double distance, Point point)
        {
            Rect area = GetWorkingArea(window);
            double width = window.ActualWidth;
            double height = window.ActualHeight;

            if (Math.Abs(point.X - area.Left) < distance)
            {
                point.X = area.Left;
            }
            else if (Math.Abs(point.X + width - area.Right) < distance)
            {
                point.X = area.Right - width;
            }

            if (Math.Abs(point.Y - area.Top) < distance)
            {
                point.Y = area.Top;
            }
            else if (Math.Abs(point.Y + height - area.Bottom) < distance)
            {
                point.Y = area.Bottom - height;
            }

            return point;
        }

        /// <summary>
        /// Height of the working area (the screen less the task bar) of the window's screen.
        /// </summary>
        public static double GetAvailableScreenHeight(this Window window)
        {
            return GetWorkingArea(window).Height;
        }

        /// <summary>
        /// The screen holding most of the window; the primary screen while it has no handle yet.
        /// </summary>
        static Rect GetWorkingArea(Window window)
        {
            IntPtr handle = new WindowInteropHelper(window).Handle;
            WinForms.Screen screen = handle == IntPtr.Zero ? WinForms.Screen.PrimaryScreen : WinForms.Screen.FromHandle(handle);
            System.Drawing.Rectangle r = screen.WorkingArea;
            Matrix m = FromDevice(window);
            return new Rect(m.Transform(new Point(r.Left, r.Top)), m.Transform(new Point(r.Right, r.Bottom)));
        }

        /// <summary>
        /// Pixel to WPF unit transform of the window's display; identity before it is shown.
        /// </summary>
        static Matrix FromDevice(Window window)
        {
            PresentationSource source = PresentationSource.FromVisual(window);
            if (source != null && source.CompositionTarget != null)
            {
                return source.CompositionTarget.TransformFromDevice;
            }
            return Matrix.Identity;
        }
    }
}
