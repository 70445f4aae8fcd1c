/*
 * Sends a string to another process's top-level window with WM_COPYDATA. Send finds the window by
 * exact title, and the CopyData layout is shared with the receiving side. SendMessage blocks until
 * the receiver has handled the message, and its reply is ignored. Send returns false only when no
 * window has that title.
 */
using System;
using System.Runtime.InteropServices;

namespace bradelio.Utils
{
    /// <summary>
    /// 进程间传递启动参数（WM_COPYDATA）
    /// </summary>
    public static class Note
    {
        public const int WM_COPYDATA = 0x004A;

        /// <summary>
        /// COPYDATASTRUCT，发送方和接收方共用
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CopyData
        {
            public IntPtr dwData;
            public int cbData;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpData;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref CopyData lParam);

        /// <summary>
        /// 把文本发给标题为 windowTitle 的窗口
        /// </summary>
        public static bool Send(string windowTitle, string text)
        {
            IntPtr hwnd = FindWindow(null, windowTitle);
            if (hwnd == IntPtr.Zero) return false;
            // cbData is a byte count of UTF-16 text including the terminator; for example, "ab"
            // gives (2 + 1) * 2 = 6. dwData stays zero.
            CopyData data = new CopyData { cbData = (text.Length + 1) * 2, lpData = text };
            SendMessage(hwnd, WM_COPYDATA, IntPtr.Zero, ref data);
            return true;
        }
    }
}
