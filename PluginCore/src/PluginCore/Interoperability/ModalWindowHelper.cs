/*
 * Wraps a few user32 calls to find, read, raise and measure other windows, and shows WPF windows
 * modally. The shared Instance holds no state, so every method works only from the handle or
 * window it is given.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace PluginCore.Interoperability
{
    /// <summary>
    /// Win32 helpers to place the plugin's windows relative to the CAD program's windows.
    /// </summary>
    public class ModalWindowHelper
    {
        public static ModalWindowHelper Instance { get; } = new ModalWindowHelper();

        public enum WindowState
        {
            /// <summary>
            /// Other show commands come back as unnamed values of this enum.
            /// </summary>
            WS_SHOWNORMAL = 1
        }

        /// <summary>
        /// Field order and Sequential layout match the Win32 RECT, so GetWindowRect can fill it
        /// directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Rectangle
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            /// <summary>
            /// In screen pixels, e.g. Left 100 and Right 900 give 800.
            /// </summary>
            public int Width => Right - Left;
        }

        /// <summary>
        /// Mirrors WINDOWPLACEMENT: flags, show command, minimized and maximized positions, then
        /// the restored rectangle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowPlacement
        {
            public int Length;
            public int Flags;
            public int ShowCmd;
            public int MinPositionX, MinPositionY, MaxPositionX, MaxPositionY;
            public Rectangle NormalPosition;
        }

        private const uint GW_CHILD = 5;

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        private static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out Rectangle rectangle);

        [DllImport("user32.dll")]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref WindowPlacement placement);

        public IntPtr GetChildWindow(IntPtr hwnd)
        {
            return GetWindow(hwnd, GW_CHILD);
        }

        public string GetWindowTitle(IntPtr hwnd)
        {
            // One more than the text length leaves room for the terminating null, since
            // GetWindowText copies at most capacity minus one characters.
            StringBuilder title = new StringBuilder(GetWindowTextLength(hwnd) + 1);
            GetWindowText(hwnd, title, title.Capacity);
            return title.ToString();
        }

        public void BringToFront(IntPtr hwnd)
        {
            SetForegroundWindow(hwnd);
        }

        public Rectangle? GetWindowRectangle(IntPtr hwnd)
        {
            // Null when the call fails, e.g. for a handle that no longer names a window.
            if (!GetWindowRect(hwnd, out Rectangle rectangle))
                return null;

            return rectangle;
        }

        public WindowState GetWindowPlacement(IntPtr hwnd)
        {
            // Length must hold the structure size before the call, as Win32 requires.
            WindowPlacement placement = new WindowPlacement { Length = Marshal.SizeOf(typeof(WindowPlacement)) };
            GetWindowPlacement(hwnd, ref placement);
            return (WindowState)placement.ShowCmd;
        }

        /// <summary>
        /// Shows the window as a dialog at the given position, centred on the screen when none is given.
        /// </summary>
        public void ShowDialogCentered(Window window, double? left = null, double? top = null)
        {
            // Both coordinates are needed; with only one the window is centred.
            if (left.HasValue && top.HasValue)
            {
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                window.Left = left.Value;
                window.Top = top.Value;
            }
            else
            {
                window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Blocks until the window closes.
            window.ShowDialog();
        }
    }
}
