using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace LegoUniverse.Tests
{
    // Runs the built legouniverse.exe with mono in a fresh game folder against UpdateServer.exe on loopback.
    public class LauncherTests
    {
        /// <summary>
        /// Folder of the test assembly; legouniverse.exe, UpdateServer.exe and client.exe are all
        /// copied or run from here.
        /// </summary>
        static readonly string BuildDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Instance fields, so every test gets its own game and versions folders, because xUnit
        /// builds a new instance per test.
        /// </summary>
        readonly string game = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        readonly string versions = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        /// <summary>
        /// Written into the game folder by two tests: after a successful update all must be gone,
        /// and after a failed one all must remain.
        /// </summary>
        readonly string[] legacyFiles = { "boot.cfg", "boot_backup.cfg", "play.dll", "res/Default/x", "res/ui/frontend/logo_text.gfx" };

        static void Write(string path, string text)
        {
            // Creates the parent folders first, so nested paths such as
            // res/ui/frontend/logo_text.gfx can be written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        static Process Mono(string arguments, string workingDirectory, string api = null)
        {
            // UseShellExecute must be false for both the stdout redirect and the environment
            // variable to take effect.
            var startInfo = new ProcessStartInfo("mono", arguments) { WorkingDirectory = workingDirectory, UseShellExecute = false, RedirectStandardOutput = true };
            startInfo.EnvironmentVariables["LEGOUNIVERSE_API"] = api;
            return Process.Start(startInfo);
        }

        (int exitCode, string output) Launch(string launcherName, string api)
        {
            // The launcher is copied into the game folder under the given name, so it runs from
            // there under that name.
            File.Copy(Path.Combine(BuildDir, "legouniverse.exe"), Path.Combine(game, launcherName));
            Process launcher = Mono(launcherName, game, api);
            // Reading stdout to the end before WaitForExit keeps a full pipe buffer from blocking
            // the launcher forever.
            string output = launcher.StandardOutput.ReadToEnd();
            launcher.WaitForExit();
            return (launcher.ExitCode, output);
        }

        (int exitCode, string output) RunLauncher(string launcherName)
        {
            // Port 0 makes the OS choose a free port; the listener is stopped again so the server
            // can bind that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            using (Process server = Mono($"\"{Path.Combine(BuildDir, "UpdateServer.exe")}\" \"{versions}\" {prefix}", versions))
            {
                // The server prints its "Serving" line only after listener.Start, so this wait
                // keeps the launcher from connecting too early.
                server.StandardOutput.ReadLine();
                try
                {
                    // The server answers by query string alone, so any path under the prefix
                    // reaches it.
                    return Launch(launcherName, prefix + "api");
                }
                finally
                {
                    // The server loops forever, so it is killed even when Launch throws.
                    server.Kill();
                }
            }
        }

        // The stand-in that the launcher starts writes started.log after the launcher has exited.
        string StartedLog()
        {
            string log = Path.Combine(game, "started.log");
            // Polls up to 100 times at 100 ms, so it gives up after about 10 s; tests that expect
            // no start pay that whole wait.
            for (int i = 0; i < 100 && !File.Exists(log); i++)
            {
                Thread.Sleep(100);
            }
            // The extra 200 ms lets a second append arrive, so the exact-text assertions would see
            // a duplicate start.
            Thread.Sleep(200);
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        string ClientStandIn => Path.Combine(BuildDir, "client.exe");

        [Fact]
        public void UpToDateStartsClient()
        {
            // An empty folder is enough for CheckLatestVersion. These tests treat 11 as the
            // launcher's own version: 12 and 13 get installed, and 10 counts as older.
            Directory.CreateDirectory(Path.Combine(versions, "11"));
            File.Copy(ClientStandIn, Path.Combine(game, "client.exe"));
            // A leftover launcher copy from an earlier update; the test expects the launcher to
            // delete it.
            Write(Path.Combine(game, "legouniverse.exe.tmp"), "old launcher");

            var (exitCode, output) = RunLauncher("legouniverse.exe");

            Assert.Equal(0, exitCode);
            Assert.Contains("Latest server version: 11", output);
            Assert.Equal("client.exe\n", StartedLog());
            Assert.False(File.Exists(Path.Combine(game, "legouniverse.exe.tmp")));
            // The launcher is expected to set the compatibility-layer value for both executables,
            // keyed by their full paths.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
            {
                Assert.Equal("~ HIGHDPIAWARE", key.GetValue(Path.Combine(game, "client.exe")));
                Assert.Equal("~ HIGHDPIAWARE", key.GetValue(Path.Combine(game, "legouniverse.exe")));
            }
        }

        [Fact]
        public void ServerOfflineStartsClient()
        {
            File.Copy(ClientStandIn, Path.Combine(game, "client.exe"));

            // No server is started, and nothing is expected on loopback port 1, so the update
            // check fails and the client must start anyway.
            var (exitCode, output) = Launch("legouniverse.exe", "http://127.0.0.1:1/api");

            Assert.Equal(0, exitCode);
            Assert.Contains("Error checking for updates: ", output);
            Assert.Equal("client.exe\n", StartedLog());
        }

        [Fact]
        public void UpdateInstallsNewerVersionsInOrderAndRestarts()
        {
            // Both 12 and 13 hold a.txt, but b.txt exists only in 12. Reading "13" from a.txt
            // while b.txt still exists shows that both versions were applied, 13 last.
            Write(Path.Combine(versions, "12", "res", "a.txt"), "12");
            Write(Path.Combine(versions, "12", "res", "b.txt"), "12");
            Write(Path.Combine(versions, "13", "res", "a.txt"), "13");
            File.Copy(ClientStandIn, Path.Combine(versions, "12", "legouniverse_new.exe"));
            File.Copy(ClientStandIn, Path.Combine(versions, "13", "legouniverse_new.exe"));
            foreach (string file in legacyFiles)
            {
                Write(Path.Combine(game, file), "legacy");
            }
            Write(Path.Combine(game, "keep.txt"), "kept");
            // A copy of sleep running for 600 s plays a running client; the test expects the
            // launcher to end it within 10 s.
            File.Copy("/bin/sleep", Path.Combine(game, "client.exe"));
            Process client = Process.Start(new ProcessStartInfo(Path.Combine(game, "client.exe"), "600") { UseShellExecute = false });

            var (exitCode, _) = RunLauncher("legouniverse.exe");

            Assert.Equal(0, exitCode);
            Assert.True(client.WaitForExit(10000));
            Assert.Equal("13", File.ReadAllText(Path.Combine(game, "res", "a.txt")));
            Assert.True(File.Exists(Path.Combine(game, "res", "b.txt")));
            // The package's legouniverse_new.exe must replace legouniverse.exe, while the running
            // launcher's own file survives as legouniverse.exe.tmp.
            Assert.Equal(File.ReadAllBytes(ClientStandIn), File.ReadAllBytes(Path.Combine(game, "legouniverse.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(BuildDir, "legouniverse.exe")), File.ReadAllBytes(Path.Combine(game, "legouniverse.exe.tmp")));
            Assert.All(legacyFiles, file => Assert.False(File.Exists(Path.Combine(game, file))));
            Assert.True(File.Exists(Path.Combine(game, "keep.txt")));
            Assert.Equal("legouniverse.exe\n", StartedLog());
        }

        // After a failed version the launcher starts legouniverse.exe again: the client stand-in takes that name here.
        [Fact]
        public void MissingVersionSwapsNothingAndStartsLauncherAgain()
        {
            // Only 13 exists, so the request for 12 gets a 404 from the server and that version
            // fails.
            Directory.CreateDirectory(Path.Combine(versions, "13"));
            File.Copy(ClientStandIn, Path.Combine(versions, "13", "legouniverse_new.exe"));
            File.Copy(ClientStandIn, Path.Combine(game, "legouniverse.exe"));
            foreach (string file in legacyFiles)
            {
                Write(Path.Combine(game, file), "legacy");
            }

            var (exitCode, _) = RunLauncher("launcher.exe");

            Assert.Equal(0, exitCode);
            Assert.False(File.Exists(Path.Combine(game, "legouniverse_new.exe")));
            Assert.False(File.Exists(Path.Combine(game, "legouniverse.exe.tmp")));
            Assert.All(legacyFiles, file => Assert.True(File.Exists(Path.Combine(game, file))));
            Assert.Equal("legouniverse.exe\n", StartedLog());
        }

        [Fact]
        public void LauncherNewerThanServerStartsNothing()
        {
            // The server's latest version, 10, is below the launcher's, and the test expects the
            // launcher to start neither the client nor itself.
            Directory.CreateDirectory(Path.Combine(versions, "10"));
            File.Copy(ClientStandIn, Path.Combine(game, "client.exe"));

            var (exitCode, output) = RunLauncher("legouniverse.exe");

            Assert.Equal(0, exitCode);
            Assert.Contains("Latest server version: 10", output);
            Assert.Equal("", StartedLog());
        }
    }
}
