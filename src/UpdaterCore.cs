/*
 * Keeps a game install in a given directory current by comparing a version string stored beside
 * the game with one fetched from an update server, then downloading a zip to the temp folder and
 * unpacking it over the directory. Callers compare GetLocalVersion with GetRemoteVersionAsync, run
 * DownloadAndApplyUpdateAsync, and only then call SaveLocalVersion, because applying an update
 * never writes the version file. Both server URLs are rebuilt on each read from the UPDATE_SERVER
 * environment variable, with a fixed default host when it is unset.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading.Tasks;

namespace ValraVan
{
    internal class UpdaterCore
    {
        private static string UPDATE_VERSION_URL =>
            (Environment.GetEnvironmentVariable("UPDATE_SERVER") ?? "https://updates.example") + "/updates/version.txt";
        private static string UPDATE_ZIP_URL =>
            (Environment.GetEnvironmentVariable("UPDATE_SERVER") ?? "https://updates.example") + "/updates/update.zip";

        private const string LOCAL_VERSION_FILE = "version.txt";
        private const string GAME_EXE = "EvtaRio.exe";

        public string GameDirectory { get; }

        public UpdaterCore(string gameDirectory)
        {
            GameDirectory = gameDirectory;
        }

        public string GetLocalVersion()
        {
            string path = Path.Combine(GameDirectory, LOCAL_VERSION_FILE);
            // A missing file yields "0.0.0", so any other remote version triggers an update; Trim
            // drops trailing newlines that would spoil a text comparison.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "0.0.0";
        }

        public async Task<string> GetRemoteVersionAsync()
        {
            using (var wc = new WebClient())
                return (await wc.DownloadStringTaskAsync(UPDATE_VERSION_URL)).Trim();
        }

        public async Task DownloadAndApplyUpdateAsync(
            IProgress<int> downloadProgress,
            IProgress<string> statusProgress)
        {
            // The temp path is fixed, so each run overwrites the last download, and the file is
            // deleted only if extraction succeeds.
            string zipPath = Path.Combine(Path.GetTempPath(), "update.zip");

            statusProgress.Report("Downloading update…");

            using (var wc = new WebClient())
            {
                wc.DownloadProgressChanged += (s, e) =>
                    downloadProgress.Report(e.ProgressPercentage);

                await wc.DownloadFileTaskAsync(UPDATE_ZIP_URL, zipPath);
            }

            statusProgress.Report("Applying update…");

            // Extraction runs on a pool thread so a UI caller stays responsive while files are
            // written.
            await Task.Run(() =>
            {
                ExtractZip(zipPath, GameDirectory);
            });

            statusProgress.Report("Cleaning up…");
            File.Delete(zipPath);
        }

        public void SaveLocalVersion(string version)
        {
            File.WriteAllText(
                Path.Combine(GameDirectory, LOCAL_VERSION_FILE),
                version
            );
        }

        public bool GameExeExists()
        {
            return File.Exists(Path.Combine(GameDirectory, GAME_EXE));
        }

        public string GameExePath()
        {
            return Path.Combine(GameDirectory, GAME_EXE);
        }

        private static void ExtractZip(string zipPath, string destination)
        {
            // The trailing separator makes the prefix check below accept only paths inside the
            // folder, so "Game2" does not pass as inside "Game".
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(destination) ? "." : destination);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                baseDir += Path.DirectorySeparatorChar;

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // An empty Name marks a directory entry; folders are created as files need
                    // them.
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;

                    string outputPath = Path.GetFullPath(Path.Combine(
                        baseDir,
                        entry.FullName.Replace('/', Path.DirectorySeparatorChar)
                    ));

                    // An entry resolving outside the base, such as "../x.dll", aborts extraction,
                    // leaving files already written in place.
                    if (!outputPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(
                            "Archive entry lies outside the game directory: " + entry.FullName);

                    Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                    entry.ExtractToFile(outputPath, overwrite: true);
                }
            }
        }
    }
}
