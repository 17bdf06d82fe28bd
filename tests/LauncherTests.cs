/*
 * End-to-end tests that run Program.Main against a local HTTP server started once in the static
 * constructor; each test calls Run, which packs a zip, puts it and the server version into shared
 * static fields, then runs Main on a fresh game folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ValraVan
{
    public class LauncherTests
    {
        private static string version;
        private static byte[] zip;

        static LauncherTests()
        {
            // Binding to port 0 lets the OS choose a free port; the probe is stopped so
            // HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new HttpListener();
            server.Prefixes.Add(url + "/");
            server.Start();
            Environment.SetEnvironmentVariable("UPDATE_SERVER", url);
            Task.Run(() =>
            {
                while (true)
                {
                    var context = server.GetContext();
                    // Only the archive path returns the zip; every other path gets the version
                    // text.
                    var isZip = context.Request.Url.AbsolutePath == "/updates/update.zip";
                    context.Response.OutputStream.Write(isZip ? zip : Encoding.UTF8.GetBytes(version));
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Arguments alternate entry name and entry text, so an odd count throws on the missing
        /// text.
        /// </summary>
        private static int Run(string game, string serverVersion, params string[] namesAndTexts)
        {
            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                for (var i = 0; i < namesAndTexts.Length; i += 2)
                {
                    var entry = archive.CreateEntry(namesAndTexts[i]);
                    entry.ExternalAttributes = 0x1ED << 16;
                    using (var writer = new StreamWriter(entry.Open()))
                        writer.Write(namesAndTexts[i + 1]);
                }
            }
            version = serverVersion;
            zip = stream.ToArray();
            // Result blocks until Main finishes and yields its exit code.
            return Program.Main(new[] { game }).Result;
        }

        private static string Game()
        {
            // The extra game level keeps a relative entry such as ../outside.txt inside a private
            // temp folder.
            return Directory.CreateTempSubdirectory().CreateSubdirectory("game").FullName;
        }

        [Fact]
        public void UpdateInstallsRecordsAndStartsTheGame()
        {
            var game = Game();
            Assert.Equal(0, Run(game, "2.0", "EvtaRio.exe", "#!/bin/sh\ntouch started", "data/a.txt", "a"));
            Assert.Equal("a", File.ReadAllText(Path.Combine(game, "data", "a.txt")));
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(game, "version.txt")));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "update.zip")));
            // The script touches started in its working directory, the game folder; the process
            // runs independently, so the test waits up to five seconds.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(game, "started")), 5000));
        }

        [Fact]
        public void EqualVersionsDownloadNothingAndAMissingGameIsReported()
        {
            var game = Game();
            File.WriteAllText(Path.Combine(game, "version.txt"), "2.0");
            var error = new StringWriter();
            Console.SetError(error);
            // Equal versions skip the download, so the zipped executable never arrives and Main
            // returns 1.
            Assert.Equal(1, Run(game, "2.0", "EvtaRio.exe", ""));
            Assert.Contains("EvtaRio.exe was not found", error.ToString());
        }

        [Fact]
        public void AnEntryOutsideTheGameFolderIsRefused()
        {
            var game = Game();
            Run(game, "2.0", "../outside.txt", "x");
            Assert.False(File.Exists(Path.Combine(game, "..", "outside.txt")));
            // Main catches the failure, so the absent version.txt shows the refused update was not
            // recorded.
            Assert.False(File.Exists(Path.Combine(game, "version.txt")));
        }
    }
}
