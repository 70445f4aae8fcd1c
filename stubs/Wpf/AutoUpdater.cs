// Stand-in for AutoUpdater.NET, not served here: AutoUpdater.Start(url) reads the update XML at url
// (<item><version>…</version><url>…</url></item>) in the background and, when that version is newer
// than the running program's, asks the user and opens the url. Any failure is silent.
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        public static void Start(string url)
        {
            Task.Run(async () =>
            {
                try
                {
                    string xml;
                    using (var client = new HttpClient())
                        xml = await client.GetStringAsync(url);
                    XElement item = XDocument.Parse(xml).Root;
                    Version version = Version.Parse(item.Element("version").Value);
                    string download = item.Element("url").Value;
                    if (version <= Assembly.GetEntryAssembly().GetName().Version) return;
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (MessageBox.Show("有新版本 " + version + "，是否更新？", "更新", MessageBoxButton.YesNo)
                            == MessageBoxResult.Yes)
                        {
                            Process.Start(new ProcessStartInfo(download) { UseShellExecute = true });
                        }
                    });
                }
                catch (Exception)
                {
                }
            });
        }
    }
}
