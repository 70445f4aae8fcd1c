/*
 * Fetches driver files from an HTTP base URL into a per-user cache under LocalApplicationData and
 * starts installers with an elevation request. EnsureFileAsync and EnsurePackageAsync look in the
 * cache first and only call DownloadAsync when the target is missing or empty; the package variant
 * then extracts a zip into a folder named after the brand and deletes the archive. Failures go to
 * the optional log callback as a message plus colour string and come back as null or false instead
 * of exceptions. Run takes an installer path, such as one inside a cached folder, and blocks until
 * it exits.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO.Compression;

namespace bradelio.Utils
{
    /// <summary>
    /// 驱动下载与安装：下载 → 入本地缓存 → 提权执行。
    /// </summary>
    public static class DriverInstaller
    {
        /// <summary>
        /// One shared client serves every download, with a ten-minute timeout in place of the
        /// default 100 seconds.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };

        // ---------------- 下载 ----------------

        private static string CacheDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaTia", "Drivers");

        /// <summary>下载 baseUrl/fileName 到本地缓存里的同名文件；已有就直接返回。文件不存在 / 网络挂了返回 null。</summary>
        public static async Task<string> EnsureFileAsync(string baseUrl, string fileName, Action<string, string> log)
        {
            string local = Path.Combine(CacheDir, fileName);
            // A zero-length file counts as absent, so an empty leftover is downloaded again.
            if (File.Exists(local) && new FileInfo(local).Length > 0) return local;

            // Trailing slashes on the base are trimmed so exactly one separator sits before the
            // file name.
            string url = baseUrl.TrimEnd('/') + "/" + fileName;
            return await DownloadAsync(url, local, log) ? local : null;
        }

        /// <summary>
        /// 下载驱动安装包：zip 包，解压到缓存目录，返回那个目录。
        /// 服务器上要有 {baseUrl}/{brand}.zip。
        /// </summary>
        public static async Task<string> EnsurePackageAsync(string baseUrl, string brand, Action<string, string> log)
        {
            string dir = Path.Combine(CacheDir, brand);
            // The folder counts as complete if it holds at least one file in any subfolder; an
            // empty folder leads to a fresh download.
            if (Directory.Exists(dir) && Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length > 0)
                return dir;

            string zip = Path.Combine(CacheDir, brand + ".zip");
            // A non-empty zip left in the cache, such as one kept after a blocked extraction, is
            // reused without downloading.
            if (!File.Exists(zip) || new FileInfo(zip).Length == 0)
            {
                if (!await DownloadAsync(baseUrl.TrimEnd('/') + "/" + brand + ".zip", zip, log))
                    return null;
            }

            try
            {
                Directory.CreateDirectory(dir);
                // The true flag overwrites files already in the folder; the zip is deleted only
                // after extraction succeeds.
                ZipFile.ExtractToDirectory(zip, dir, true);
                File.Delete(zip);
                return dir;
            }
            catch (UnauthorizedAccessException)
            {
                // 解压被拦截时压缩包已经在本地了，提示用户手动解压，再把目录打开。
                log?.Invoke("安全软件拦截了自动解压（常见于360主动防御）", "#F00");
                log?.Invoke("驱动包已下载到：" + zip + "，请手动解压后运行里面的安装程序", "#E6A23C");
                OpenContainingFolder(zip, log);
                try { Directory.Delete(dir, true); } catch { } // 解到半截的目录不能当成完整的包
                return null;
            }
            catch (Exception ex)
            {
                log?.Invoke("解压驱动包失败：" + ex.Message, "#F00");
                // On any other error the archive is deleted as well, so the next call downloads a
                // fresh copy instead of reusing a possibly damaged one.
                try { File.Delete(zip); } catch { }
                try { Directory.Delete(dir, true); } catch { }
                return null;
            }
        }

        /// <summary>交给资源管理器打开文件所在的目录（并选中文件）。</summary>
        private static void OpenContainingFolder(string path, Action<string, string> log)
        {
            try
            {
                // The /select switch opens the folder with the file highlighted; the path is
                // quoted so spaces survive.
                Process.Start(new ProcessStartInfo("explorer.exe")
                {
                    Arguments = "/select,\"" + path + "\"",
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                log?.Invoke("打开目录失败：" + ex.Message, "#E6A23C");
            }
        }

        private static async Task<bool> DownloadAsync(string url, string local, Action<string, string> log)
        {
            log?.Invoke("正在下载：" + Path.GetFileName(local), "#E6A23C");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                string tmp = local + ".part"; // 下到半截不能留成正式文件
                // ResponseHeadersRead returns once headers arrive, letting the body stream
                // straight to disk rather than being buffered in memory first.
                using (var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        log?.Invoke("下载失败 HTTP " + (int)resp.StatusCode + "：" + url, "#F00");
                        return false;
                    }
                    using (var src = await resp.Content.ReadAsStreamAsync())
                    using (var dst = File.Create(tmp))
                        await src.CopyToAsync(dst);
                }
                // The old file is removed first because File.Move throws when the destination
                // already exists.
                if (File.Exists(local)) File.Delete(local);
                File.Move(tmp, local);
                log?.Invoke("下载完成：" + Path.GetFileName(local), "Green");
                return true;
            }
            catch (Exception ex)
            {
                log?.Invoke("下载失败：" + ex.Message, "#F00");
                return false;
            }
        }

        // ---------------- 安装 ----------------

        /// <summary>
        /// 以管理员身份跑安装程序并等它结束。
        /// 用户取消 UAC 时抛 Win32Exception(1223)，这里接住返回 false。
        /// </summary>
        public static bool Run(string path, string arguments, Action<string, string> log)
        {
            log?.Invoke("正在安装：" + Path.GetFileName(path), "#E6A23C");
            try
            {
                var psi = new ProcessStartInfo(path)
                {
                    UseShellExecute = true,
                    Verb = "runas", // 主动申请管理员身份
                };
                if (arguments != null) psi.Arguments = arguments;
                // Start may return null when the shell hands the file to an existing process,
                // hence the null check; Run reports true whenever the process started, whatever
                // the installer's exit code.
                using (var process = Process.Start(psi)) process?.WaitForExit();
                return true;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED：用户点了否
            {
                log?.Invoke("已取消管理员授权，未安装：" + Path.GetFileName(path), "#F00");
                return false;
            }
            catch (Exception ex)
            {
                log?.Invoke("安装失败：" + ex.Message, "#F00");
                return false;
            }
        }
    }
}
