/*
 * Opens a URL. For BrowserType.Google it uses Chrome's path from its App Paths registry entry, but
 * only when that file exists. Otherwise the shell opens the URL with the default handler.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace bradelio.Utils
{
    /// <summary>
    /// 用浏览器打开网址
    /// </summary>
    public static class BrowserHelper
    {
        public enum BrowserType
        {
            Google,
        }

        /// <summary>
        /// Google：装了 Chrome 就用 Chrome 打开，否则用默认浏览器
        /// </summary>
        public static void OpenBrowserUrl(string url, BrowserType type)
        {
            string chrome = type == BrowserType.Google
                ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", "", null) as string
                : null;
            if (!string.IsNullOrEmpty(chrome) && File.Exists(chrome))
            {
                // The URL is quoted so that it reaches Chrome as a single argument.
                Process.Start(chrome, "\"" + url + "\"");
                return;
            }
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
