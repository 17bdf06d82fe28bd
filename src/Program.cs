/*
 * Compares the installed version with the server's, downloads and applies the update when they
 * differ, and records the server version; any failure is printed and the launch still proceeds,
 * returning 1 if the game executable is missing.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ValraVan
{
    internal static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // The first argument, when given, names the game directory; otherwise the program's
            // own folder is used.
            var core = new UpdaterCore(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
            try
            {
                var local = core.GetLocalVersion();
                Console.WriteLine("Installed version: " + local);
                var remote = await core.GetRemoteVersionAsync();
                Console.WriteLine("Server version: " + remote);
                if (local != remote)
                {
                    await core.DownloadAndApplyUpdateAsync(
                        new Progress<int>(percent => Console.WriteLine(percent + "%")),
                        new Progress<string>(Console.WriteLine));
                    // Reached only when the update call did not throw, so a failed update leaves
                    // the old version recorded.
                    core.SaveLocalVersion(remote);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
            if (!core.GameExeExists())
            {
                Console.Error.WriteLine("EvtaRio.exe was not found in " + core.GameDirectory);
                return 1;
            }
            Process.Start(new ProcessStartInfo(core.GameExePath()) { WorkingDirectory = core.GameDirectory });
            return 0;
        }
    }
}
