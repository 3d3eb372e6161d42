/*
 * Launches and self-updates a game install that lives in the folder holding the executable. On
 * each start it puts a desktop shortcut to itself, removes leftover .tmp files, and writes
 * per-user compatibility-layer registry values for itself, client.exe and legouniverse.exe. It
 * then asks an update API for the latest version number. If that number matches the built-in
 * version it starts client.exe; if it is higher, it stops running client processes, unpacks one
 * downloaded zip per missing version into the folder while a small window shows progress, swaps in
 * the new legouniverse.exe, removes old asset files and starts the game.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Windows.Forms;

namespace LegoUniverse
{
    class Program
    {
        /// <summary>
        /// Main runs its steps in a fixed order on a single-threaded-apartment thread, which the
        /// COM shell object and the Windows Forms window use. DeleteTmp runs before Update so that
        /// a later rename to legouniverse.exe.tmp does not fail on a file left from the previous
        /// update.
        /// </summary>
        [STAThread]
        static void Main(string[] args) 
        {
            CreateShortcut();
            DeleteTmp();
            MakeDPIAware();
            Update();
        }

        // Creates a desktop shortcut for the exe
        static void CreateShortcut()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string targetPath = System.Reflection.Assembly.GetEntryAssembly().Location;
            string shortcutPath = Path.Combine(desktop, "Lego Universe.lnk");

            try
            {
                // The shell object is created from its ProgID and used through dynamic late
                // binding, so no interop assembly is referenced; each start rewrites the same
                // link.
                dynamic wshShell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic link = wshShell.CreateShortcut(shortcutPath);
                link.TargetPath = targetPath;
                link.WorkingDirectory = Path.GetDirectoryName(targetPath);
                link.Save();
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link);
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(wshShell);
            }
            catch (Exception ex)
            {
                // A failed shortcut is only logged; the registry step below still runs.
                Console.WriteLine("Error creating shortcut: " + ex.Message);
            }

            // Sets DPI awareness
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
            {
                // The value name is the executable's full path and its data is the flag string; it
                // is written under the current user's hive.
                key.SetValue(targetPath, "^ HIGHDPIAWARE");
            }
        }

        // Deletes .tmp leftovers
        static void DeleteTmp()
        {
            // Only the top level of the executable's folder is searched, so .tmp files in
            // subfolders are kept.
            string[] tmpFiles = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.tmp");
            foreach (string file in tmpFiles)
            {
                File.Delete(file);
            }
        }

        // Kills a process by its name
        static void KillProcess(string processName)
        {
            // The name is given without the .exe extension, so "client" matches running client.exe
            // instances; if none are running, nothing is killed or printed.
            Process[] processes = Process.GetProcessesByName(processName);
            foreach (var process in processes)
            {
                process.Kill();
                Console.WriteLine(processName + " process killed.");
            }
        }

        // Makes the game and client DPI aware
        static void MakeDPIAware()
        {
            string targetDir = AppDomain.CurrentDomain.BaseDirectory;
            string clientExePath = Path.Combine(targetDir, "client.exe");
            string gameExePath = Path.Combine(targetDir, "legouniverse.exe");

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers"))
            {
                if (key != null)
                {
                    key.SetValue(clientExePath, "~ HIGHDPIAWARE");
                    key.SetValue(gameExePath, "~ HIGHDPIAWARE");
                    Console.WriteLine("Set client.exe and legouniverse.exe to be DPI aware.");
                }
                else
                {
                    Console.WriteLine("Failed to access registry for setting DPI awareness.");
                }
            }
        }

        // Deletes legacy asset files after update.
        static void DeleteGameFiles()
        {
            try
            {
                // The recursive delete removes the whole res/Default tree, and the existence check
                // keeps a missing folder from throwing.
                string defaultDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "res", "Default");
                if (Directory.Exists(defaultDir))
                {
                    Directory.Delete(defaultDir, true);
                    Console.WriteLine("Deleted: res/Default");
                }

                string[] filesToDelete = new string[]
                {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "res", "ui", "frontend", "logo_text.gfx"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "play.dll"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "res", "play.dll"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "boot.cfg"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "boot_backup.cfg")
                };

                foreach (var file in filesToDelete)
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                        Console.WriteLine("Deleted: " + file);
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch wraps the whole method, so one failed delete stops the rest of the
                // list, yet the update still counts as done.
                Console.WriteLine("Error deleting files: " + ex.Message);
            }
        }

        // Searches for updates using the Public API with a progress bar.
        static void Update()
        {
            // The LEGOUNIVERSE_API environment variable can override the base URL. Both endpoints
            // are this base plus a query string, and the download endpoint gets the version
            // appended, e.g. id=12.
            string apiUrl = Environment.GetEnvironmentVariable("LEGOUNIVERSE_API") ?? "https://updates.example/api";
            string versionApiUrl = apiUrl + "?get=CheckLatestVersion";
            string cdnApiUrl = apiUrl + "?get=DownloadVersion&id=";
            int clientVersion = 11;  // Client updater's version

            // Force TLS 1.2
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            using (HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
            {
                // Because this starts at the built-in version, a failure to fetch or parse the
                // server's answer leads to launching client.exe as if the install were up to date.
                int serverVersion = clientVersion;
                try
                {
                    // .Result blocks until the reply arrives. The body must be a bare integer,
                    // though surrounding whitespace is allowed.
                    serverVersion = int.Parse(httpClient.GetStringAsync(versionApiUrl).Result.Trim());
                    Console.WriteLine($"Latest server version: {serverVersion}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error checking for updates: " + ex.Message);
                }

                if (clientVersion == serverVersion)
                {
                    Process.Start("client.exe");
                }
                else if (clientVersion < serverVersion)
                {
                    // Running clients are stopped first so their files can be overwritten.
                    KillProcess("client");
                    var progressForm = new UpdateForm("New version detected... Please wait...");
                    progressForm.Show();

                    bool success = true;
                    // Each missing version is installed in order, one archive per version. With
                    // version 11 and server 13, id=12 is unpacked before id=13, so the later
                    // archive overwrites files it shares with the earlier one.
                    for (int version = clientVersion + 1; version <= serverVersion; version++)
                    {
                        progressForm.UpdateMessage($"Installing version {version}... Please wait...");
                        string cdnUrl = cdnApiUrl + version.ToString();
                        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                        string zipFilePath = Path.Combine(baseDirectory, version.ToString() + ".zip");

                        try
                        {
                            var response = httpClient.GetAsync(cdnUrl).Result;

                            if (response.IsSuccessStatusCode)
                            {
                                Console.WriteLine($"Downloading version {version}");
                                using (ZipArchive archive = new ZipArchive(response.Content.ReadAsStreamAsync().Result))
                                {
                                    // The trailing separator is forced so that a sibling folder
                                    // such as Game2 cannot pass a prefix test against Game.
                                    string gameDirectory = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                    foreach (var entry in archive.Entries)
                                    {
                                        string destinationPath = Path.GetFullPath(Path.Combine(baseDirectory, entry.FullName));
                                        // Each entry's resolved path must lie inside the game
                                        // folder. An entry such as ../x throws, which ends the
                                        // update through the catch below.
                                        if (!destinationPath.StartsWith(gameDirectory, StringComparison.Ordinal))
                                        {
                                            throw new IOException("Archive entry is outside the game folder: " + entry.FullName);
                                        }
                                        // Entries with an empty Name are directory entries. Their
                                        // folders are created instead as the parents of the files
                                        // they contain.
                                        if (!string.IsNullOrEmpty(entry.Name))
                                        {
                                            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                                            if (File.Exists(destinationPath))
                                            {
                                                // ExtractToFile without the overwrite flag throws on
                                                // an existing file, so the old copy is deleted
                                                // first.
                                                File.Delete(destinationPath);
                                            }
                                            entry.ExtractToFile(destinationPath);
                                        }
                                    }
                                }
                                Console.WriteLine($"Downloaded and extracted version {version}");
                            }
                            else
                            {
                                // A non-success status stops the loop and skips the executable
                                // swap, but the game is still started below.
                                progressForm.UpdateMessage($"Failed to install version {version}... Try again later...");
                                success = false;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("An error occurred: " + ex.Message);
                            progressForm.UpdateMessage("Error: " + ex.Message);
                            success = false;
                            MessageBox.Show("Update error: " + ex.Message, "Update Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            // After the dialog, the process exits with code 1, so nothing after
                            // the loop runs.
                            Environment.Exit(1);
                        }
                    }

                    if (success)
                    {
                        // The running game executable is renamed out of the way, and
                        // legouniverse_new.exe, which an archive must have supplied, takes its
                        // name. These paths are relative and resolve against the current working
                        // directory.
                        File.Move("legouniverse.exe", "legouniverse.exe.tmp");
                        File.Move("legouniverse_new.exe", "legouniverse.exe");

                        // Legacy asset cleanup runs only after every version has installed.
                        DeleteGameFiles();
                    }

                    progressForm.Close();

                    Process.Start("legouniverse.exe");
                }
            }
        }

        /// <summary>
        /// Fixed-size, centered dialog with no close box, so the user cannot dismiss it while files
        /// are being replaced; a single label fills the window.
        /// </summary>
        public class UpdateForm : Form
        {
            private Label messageLabel;

            public UpdateForm(string message)
            {
                Text = "New Update";
                Width = 300;
                Height = 150;
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                ControlBox = false;

                messageLabel = new Label();
                messageLabel.Text = message;
                messageLabel.AutoSize = false;
                messageLabel.TextAlign = ContentAlignment.MiddleCenter;
                messageLabel.Dock = DockStyle.Fill;
                Controls.Add(messageLabel);
            }

            /// <summary>
            /// DoEvents processes pending window messages so the new text gets painted. The update
            /// loop blocks the thread, and no message loop runs for this form.
            /// </summary>
            public void UpdateMessage(string newMessage)
            {
                messageLabel.Text = newMessage;
                Application.DoEvents();
            }
        }
    }
}
