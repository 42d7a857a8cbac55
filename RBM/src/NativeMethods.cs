using System;
using System.Runtime.InteropServices;

namespace RBM
{
    /// <summary>
    /// Win32 calls and constants used by the windows.
    /// </summary>
    internal static class NativeMethods
    {
        public const int GWL_STYLE = -16;
        public const int WS_MAXIMIZEBOX = 0x10000;

        public const int WM_QUERYENDSESSION = 0x0011;
        public const int WM_ENDSESSION = 0x0016;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_CLOSE = 0xF060;

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        /// <summary>
        /// user32 exports GetWindowLongPtr only in 64-bit processes; a 32-bit process uses
        /// GetWindowLong. Window styles fit in 32 bits, so the value is handed back as an int.
        /// </summary>
        public static int GetWindowLongPtr(IntPtr hWnd, int nIndex)
        {
            if (IntPtr.Size == 8)
            {
                return unchecked((int)GetWindowLongPtr64(hWnd, nIndex).ToInt64());
            }
            return GetWindowLong(hWnd, nIndex);
        }

        public static int SetWindowLongPtr(IntPtr hWnd, int nIndex, int dwNewLong)
        {
            if (IntPtr.Size == 8)
            {
                return unchecked((int)SetWindowLongPtr64(hWnd, nIndex, new IntPtr(dwNewLong)).ToInt64());
            }
            return SetWindowLong(hWnd, nIndex, dwNewLong);
        }
    }
}
