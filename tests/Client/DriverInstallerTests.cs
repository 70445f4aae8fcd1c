/*
 * Tests for DriverInstaller's download cache, served by a TestServer. A package zip is downloaded
 * and extracted under the user data folder, no zip is left beside it, and a second call is
 * answered from the cache. An extraction that fails caches nothing, so the next call downloads
 * again. Single files are cached the same way. A 404 gives null and a log line that names the URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using bradelio.Utils;
using System.Threading.Tasks;
using Xunit;

namespace Tests.Client
{
    public class DriverInstallerTests
    {
        private readonly List<string> log = new List<string>();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with its own empty cache
        /// folder.
        /// </summary>
        public DriverInstallerTests()
        {
            // The cache lies under the user's local data folder; point it at a new folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME",
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "driver-cache-" + Guid.NewGuid())).FullName);
        }

        /// <summary>
        /// Only the exact path gets the content; any other path gets a 404, which the A404 test
        /// relies on.
        /// </summary>
        private static TestServer Serve(string path, byte[] content)
        {
            return new TestServer(ctx =>
            {
                if (ctx.Request.Url.AbsolutePath != path) { ctx.Response.StatusCode = 404; return; }
                ctx.Response.OutputStream.Write(content, 0, content.Length);
            });
        }

        [Fact]
        public async Task EnsurePackageAsync_DownloadsAndExtractsOnceThenUsesTheCache()
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("YS30-Driver/DPInst.exe").Open()))
                writer.Write("installer");
            using var server = Serve("/drivers/snh.zip", zip.ToArray());

            // The log callback records only the text and ignores the colour argument.
            string dir = await DriverInstaller.EnsurePackageAsync(server.Url + "drivers/", "snh", (t, c) => log.Add(t));

            Assert.Equal("installer", File.ReadAllText(Path.Combine(dir, "YS30-Driver", "DPInst.exe")));
            Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), dir);
            // The downloaded zip is removed once it has been extracted.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(dir), "snh.zip")));
            // The base URL without its trailing slash gives the same folder, and a null log
            // callback is accepted. A request count of 1 proves that this call read the cache.
            Assert.Equal(dir, await DriverInstaller.EnsurePackageAsync(server.Url + "drivers", "snh", null));
            Assert.Equal(1, server.Requests);
        }

        [Fact]
        public async Task EnsurePackageAsync_LeavesNoPartlyExtractedPackage()
        {
            // The second entry needs a folder where the first one put a file, so extraction stops midway.
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                archive.CreateEntry("DPInst.exe").Open().Dispose();
                archive.CreateEntry("DPInst.exe/readme.txt").Open().Dispose();
            }
            using var server = Serve("/snh.zip", zip.ToArray());

            // Both calls give null and the server sees two requests, so the half-extracted package
            // was not kept as a cache hit.
            Assert.Null(await DriverInstaller.EnsurePackageAsync(server.Url, "snh", (t, c) => log.Add(t)));
            Assert.Null(await DriverInstaller.EnsurePackageAsync(server.Url, "snh", (t, c) => log.Add(t)));

            Assert.Contains(log, l => l.StartsWith("解压驱动包失败"));
            Assert.Equal(2, server.Requests);
        }

        [Fact]
        public async Task EnsureFileAsync_DownloadsOnceThenUsesTheCache()
        {
            using var server = Serve("/drivers/CH341SER.EXE", Encoding.UTF8.GetBytes("setup"));

            // The file name is used as given, with no ".zip" added, unlike a package name.
            string file = await DriverInstaller.EnsureFileAsync(server.Url + "drivers", "CH341SER.EXE", null);

            Assert.Equal("setup", File.ReadAllText(file));
            Assert.Equal(file, await DriverInstaller.EnsureFileAsync(server.Url + "drivers", "CH341SER.EXE", null));
            Assert.Equal(1, server.Requests);
        }

        [Fact]
        public async Task A404_GivesNullAndIsLogged()
        {
            using var server = Serve("/elsewhere", new byte[0]);

            Assert.Null(await DriverInstaller.EnsurePackageAsync(server.Url, "xrite", (t, c) => log.Add(t)));
            Assert.Null(await DriverInstaller.EnsureFileAsync(server.Url, "vc_redist.x86.exe", (t, c) => log.Add(t)));

            // The package name "xrite" is requested as xrite.zip, and the logged URL ends with it.
            Assert.Contains(log, l => l.StartsWith("下载失败 HTTP 404") && l.EndsWith("/xrite.zip"));
            Assert.Contains(log, l => l.StartsWith("下载失败 HTTP 404") && l.EndsWith("/vc_redist.x86.exe"));
        }
    }
}
