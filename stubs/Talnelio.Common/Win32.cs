// Stand-in for the host's framework (Talnelio.Common): the user32 window look-ups. On Linux there are no
// Office windows, so every look-up finds none and the plug-in's PopupBlocker idles.
using System;
using System.Drawing;
using System.Text;

namespace Talnelio.Common
{
    public static class Win32
    {
        public const int IDOK = 1, IDCANCEL = 2, IDABORT = 3, IDRETRY = 4, IDIGNORE = 5, IDYES = 6, IDNO = 7;

        public struct RECT
        {
            public int left, top, right, bottom;
            public Size Size => new Size(right - left, bottom - top);
        }

        public struct POINT
        {
            public int x, y;
        }

        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        public static int FindWindow(string className, string windowName) { return 0; }
        public static bool IsWindow(int hWnd) { return false; }
        public static int SendMessage(int hWnd, int msg, int wParam, int lParam) { return 0; }
        public static uint MakeWParam(int low, int high) { return (uint)((low & 0xFFFF) | (high << 16)); }
        public static bool EnumChildWindows(int hWndParent, EnumWindowsProc callback, int lParam) { return false; }
        public static bool ScreenToClient(int hWnd, ref POINT point) { return false; }
        public static bool GetWindowRect(IntPtr hWnd, ref RECT rect) { return false; }
        public static int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount) { return 0; }
        public static int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount) { return 0; }
        public static int GetWindowLong(IntPtr hWnd, int index) { return 0; }
    }
}
