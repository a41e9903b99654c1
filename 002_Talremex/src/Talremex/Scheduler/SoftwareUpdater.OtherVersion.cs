/*
 * Checks a download server for newer builds, fetches the update package and hands control to an
 * installer or a separate updater process, and also unpacks bundled DLL archives beside the
 * executable. A timer drives the cycle. Each tick runs checkVersion, which reuses a version file
 * and package left in the global data folder or else deletes them and starts async downloads of
 * the version files. versionChecked then calls downloadUpdate, and downloadCompleted promotes the
 * temporary package and calls launchUpdater, sometimes after asking the user. The fields
 * last_version, last_test_version, downloading and updateAvailable carry state between these
 * callbacks, and the static updateURL decides which launch branch runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Talremex.Database;
using System.IO;
using System.Net;
using FileEmbedder;
using System.Security.Cryptography;
using System.Management;
using System.Timers;
using System.Threading;
using Talremex.GUI;
using System.Reflection;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.IO.Compression;

namespace Talremex.Scheduler
{
    public class SoftwareUpdater
    {
        /// <summary>
        /// Shared prefix for the package URL below and for the archive names fetched by
        /// DownloadDLLs.
        /// </summary>
        public static string basedownloadurl = "https://www.renvavik.com/downloads/";

        /// <summary>
        /// Static and mutable: versionChecked and launchUpdater overwrite it with installer
        /// addresses, and the change lasts for the rest of the process. launchUpdater picks its
        /// branch by whether this ends in ".exe".
        /// </summary>
        public static string updateURL = basedownloadurl + "Renvavik.gz";
        private static bool is_tester = false;
        /// <summary>
        /// Only a positive result is cached. While the marker file is missing, every call checks
        /// the disk again, so a tester.txt created during a run takes effect on the next check.
        /// </summary>
        public static bool isTester()
        {
            if (is_tester) return true;
            string tester_path = Path.Combine(Database.UsersData.GlobalDataDir, "tester.txt");
            is_tester = File.Exists(tester_path);
            return is_tester;
        }
        private static bool isNewerVersion(string ver)
        {
            Version parsed;
            if (Version.TryParse(ver.Trim(), out parsed))
                return parsed > new Version(3, 1, 2, 2);
            return ver.CompareTo("3.1.2.2 ") > 0;
        }
        /// <summary>
        /// Set just before an async package download starts and cleared first thing in
        /// downloadCompleted. downloadUpdate refuses to start while it is set.
        /// </summary>
        public bool downloading = false;
        /// <summary>
        /// Set when checkVersion reuses a cached package or when downloadCompleted installs a fresh
        /// one. updatesReadyToInstall reports it.
        /// </summary>
        public bool updateAvailable = false;
        public System.Timers.Timer timer;

        public string updateFilePath = "";
        public string lastversion_path = "";
        public string lastversion_test_path = "";

        /// <summary>
        /// Raw text of the version files. downloadCompleted compares the two strings to choose the
        /// version shown to the user.
        /// </summary>
        private string last_version = "";
        private string last_test_version = "";
        /// <summary>
        /// Builds the data-folder paths and creates the timer without starting it, so init must be
        /// called before any check runs. With startup set, the first tick comes after two minutes;
        /// otherwise it comes after one second.
        /// </summary>
        public SoftwareUpdater(bool startup = false)
        {
            try
            {
                lastversion_path = Path.Combine(Database.UsersData.GlobalDataDir, "ver.txt");
                lastversion_test_path = Path.Combine(Database.UsersData.GlobalDataDir, "ver_test.txt");
                updateFilePath = Path.Combine(Database.UsersData.GlobalDataDir, "RenvavikUpdate.gz");
                System.Timers.Timer aTimer = new System.Timers.Timer(1000);

                aTimer.Interval = 1000;
                if (startup || updateAvailable)
                    aTimer.Interval = 2 * 60 * 1000;
                timer = aTimer;
                timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                // Warms the tester cache. Any exception in this block is swallowed.
                isTester();
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Stopping the timer first keeps ticks from overlapping while the check runs. Whatever the
        /// first interval was, every later tick comes 15 minutes after the previous check.
        /// </summary>
        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            checkVersion(sender, e);
            timer.Interval = 15 * 60 * 1000;//15 minutes
            timer.Start();
        }
        public void init()
        {
            timer.Start();
        }
        /// <summary>
        /// The order matters. A cached release version is tried first, then a cached tester
        /// version, and each counts only if the package file also exists. A cached version that is
        /// not newer has its files deleted so a stale package is never reused. When nothing is
        /// launched, all cached files are removed and fresh version downloads begin. Both downloads
        /// report to versionChecked, so it may run twice per check.
        /// </summary>
        public void checkVersion(object sender, EventArgs e)
        {
            if (File.Exists(lastversion_path) && File.Exists(updateFilePath))
            {
                try
                {

                    last_version = File.ReadAllText(lastversion_path);
                    if (isNewerVersion(last_version))
                    {
                        updateAvailable = true;
                        // In a fresh process updateURL still ends in ".gz" here, so launchUpdater
                        // takes the external-updater branch with the cached package.
                        launchUpdater();
                        return;
                    }
                    else
                    {
                        File.Delete(lastversion_path);
                        File.Delete(updateFilePath);
                    }

                }
                catch
                {
                }
            }
            if (isTester() && File.Exists(lastversion_test_path) && File.Exists(updateFilePath))
            {
                try
                {
                    last_test_version = File.ReadAllText(lastversion_test_path);
                    if (isNewerVersion(last_test_version))
                    {
                        updateAvailable = true;
                        launchUpdater();
                        return;
                    }
                    else
                    {
                        File.Delete(lastversion_test_path);
                        File.Delete(updateFilePath);
                    }

                }
                catch
                {
                }
            }
            // Clears leftovers before downloading anew. A single failing delete, for example on a
            // locked file, skips the remaining deletes in this block.
            try
            {
                File.Delete(lastversion_path);
                File.Delete(lastversion_test_path);
                File.Delete(updateFilePath);
            }
            catch { }
            // The two version downloads run concurrently, and this method returns before either
            // finishes.
            Download("https://www.renvavik.com/downloads/ver.txt", lastversion_path, new AsyncCompletedEventHandler(versionChecked));
            if (isTester())
                Download("https://www.renvavik.com/downloads/ver_test.txt", lastversion_test_path, new AsyncCompletedEventHandler(versionChecked));
        }
        /// <summary>
        /// Fire-and-forget: it returns as soon as the transfer starts, and the optional handler
        /// runs when the file is complete or has failed.
        /// </summary>
        public static void Download(string uri_str, string dst_path, AsyncCompletedEventHandler event_handler)
        {
            var webClient = new WebClient();
            webClient.Credentials = CredentialCache.DefaultCredentials;
            webClient.Headers.Add(HttpRequestHeader.UserAgent, "anything");
            if (event_handler != null)
                webClient.DownloadFileCompleted += event_handler;
            webClient.DownloadFileAsync(new Uri(uri_str), dst_path);
        }
        /// <summary>
        /// Differs from Download only by passing dst_path as the user token. It comes back as
        /// e.UserState, which DownloadDLLCompleted uses to find the archive to extract.
        /// </summary>
        public static void DownloadAsync(string uri_str, string dst_path, AsyncCompletedEventHandler event_handler)
        {
            var webClient = new WebClient();
            webClient.Credentials = CredentialCache.DefaultCredentials;
            webClient.Headers.Add(HttpRequestHeader.UserAgent, "anything");
            if (event_handler != null)
                webClient.DownloadFileCompleted += event_handler;
            webClient.DownloadFileAsync(new Uri(uri_str), dst_path, dst_path);
        }

        /// <summary>
        /// Runs once per finished version download. A cancelled or failed download does nothing,
        /// and the next timer tick tries again. On success both files are read regardless of which
        /// download finished, so a second callback may call downloadUpdate again; the downloading
        /// flag then rejects it.
        /// </summary>
        public void versionChecked(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Cancelled)
                {
                    return;
                }
                else if (e.Error != null)
                {
                    string err = "";
                    if (e.Error.InnerException != null)
                        err = e.Error.InnerException.Message;
                }
                else
                {
                    // The tester file is preferred. When it is newer, updateURL switches
                    // permanently to the test installer, so launchUpdater later takes its ".exe"
                    // branch.
                    if (isTester() && File.Exists(lastversion_test_path))
                    {
                        last_test_version = File.ReadAllText(lastversion_test_path);
                        if (isNewerVersion(last_test_version))
                        {
                            updateURL = "https://www.renvavik.com/downloads/Renvavik_install_win_test.exe";
                            downloadUpdate(updateURL);
                            return;
                        }
                    }
                    if (File.Exists(lastversion_path))
                    {
                        last_version = File.ReadAllText(lastversion_path);
                        if (isNewerVersion(last_version))
                        {
                            // Uses whatever updateURL holds now: the ".gz" package, unless an
                            // earlier call replaced it with an installer address.
                            downloadUpdate(updateURL);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                // Exceptions here, such as a version file still being written by the other
                // download, are logged and not rethrown.
                ErrorLogger.logError("SoftwareUpdater", "versionChecked", ex);
            }
        }
        /// <summary>
        /// True only when a package is marked available and no package download is running.
        /// </summary>
        public bool updatesReadyToInstall()
        {
            if (downloading)
                return false;
            if (!updateAvailable)
                return false;
            return true;
        }
        /// <summary>
        /// Downloads into a ".tmp" file so a partial download never sits at updateFilePath, which
        /// checkVersion treats as a complete package.
        /// </summary>
        public void downloadUpdate(string url)
        {
            if (downloading) return;
            var webClient = new WebClient();
            webClient.Credentials = CredentialCache.DefaultCredentials;
            webClient.Headers.Add(HttpRequestHeader.UserAgent, "anything");
            webClient.DownloadFileCompleted += new AsyncCompletedEventHandler(downloadCompleted);
            downloading = true;

            webClient.DownloadFileAsync(new Uri(url), updateFilePath + ".tmp");
        }
        /// <summary>
        /// Clears downloading first so later checks can retry even if the steps below throw. A
        /// cancelled or failed download only removes the temporary file.
        /// </summary>
        private void downloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                downloading = false;
                try
                {
                    if (e.Cancelled)
                    {
                        File.Delete(updateFilePath + ".tmp");
                        return;
                    }
                    else if (e.Error != null)
                    {
                        string err = "";
                        if (e.Error.InnerException != null)
                            err = e.Error.InnerException.Message;
                        File.Delete(updateFilePath + ".tmp");
                        return;
                    }

                }
                catch (Exception ee)
                {
                    if (e.Cancelled || e.Error != null)
                        return;
                }



                updateAvailable = true;
                // Overwrites any older package, then removes the temporary copy.
                File.Copy(updateFilePath + ".tmp", updateFilePath, true);
                File.Delete(updateFilePath + ".tmp");
                string ver = "";
                if (last_version.CompareTo(last_test_version) > 0)
                    ver = last_version;
                else
                    ver = last_test_version + "Test";
                try
                {
                    // The user is asked only while the main window is open, visible, not
                    // minimized, not transparent and not on the sign-in page. In any other case,
                    // or if reading these properties throws, the update is launched at once below.
                    if (!Program.form1.IsDisposed && Program.form1.Visible && Program.form1.WindowState != FormWindowState.Minimized
                        && Program.form1.Opacity != 0 && !Program.form1.guimanager.loadedFile.fileName.EndsWith("default\\signin.htm"))
                    {
                        string message = "Renvavik version " + ver + " is available. Do you want to install it now?";
                        string caption = "Renvavik Update";
                        MessageBoxButtons buttons = MessageBoxButtons.YesNo;

                        DialogResult result;
                        result = MessageBox.Show(message, caption,
                            buttons, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                        // Answering No leaves the package and the version files in place. If the
                        // release file holds a newer version, the next tick's checkVersion finds
                        // both files and launches without asking.
                        if (result == DialogResult.Yes)
                        {
                            launchUpdater();
                        }
                        return;
                    }
                }
                catch (Exception ex)
                {

                }
                launchUpdater();

            }
            catch (Exception ex)
            {
                string message = "Sorry, there was an error while updating Renvavik. To install the new version go to renvavik.com";
                string caption = "Renvavik Update";
                MessageBoxButtons buttons = MessageBoxButtons.OK;

                MessageBox.Show(message, caption,
                    buttons, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1,
                    MessageBoxOptions.RightAlign);
            }
        }
        /// <summary>
        /// Deleting the release version file first means a later checkVersion will not relaunch
        /// from the same cached file.
        /// </summary>
        public void launchUpdater()
        {
            try
            {
                File.Delete(lastversion_path);
            }
            catch
            {
            }
            // Installer branch: the package is copied to a name ending in ".exe" so it can be
            // started directly with silent-install arguments. The other instances, then this
            // process, are then killed.
            if (updateURL.EndsWith(".exe"))
            {
                var startInfo = new ProcessStartInfo();
                string setup_path = updateFilePath + "_setup.exe";
                try
                {
                    File.Delete(setup_path);
                }
                catch
                {
                }
                File.Copy(updateFilePath, setup_path);
                startInfo.FileName = setup_path;
                startInfo.Arguments = "/SP /VERYSILENT";

                startInfo.UseShellExecute = false;

                Process.Start(startInfo);
                var current = Process.GetCurrentProcess();
                // Only processes with the same name and the same executable path are killed, so
                // copies running from other folders survive.
                foreach (var process in Process.GetProcessesByName(current.ProcessName))
                {
                    if (process.Id != current.Id
                        && process.MainModule.FileName == current.MainModule.FileName)
                    {
                        process.Kill();
                    }
                }
                Process.GetCurrentProcess().Kill();
            }
            else
            {

                // Updater branch: the package is handed to a separate updater executable in the
                // startup folder. That executable is recreated through
                // lib_win_client_updater_exe.DecodeFile after old copies are removed.
                var start_path = Application.StartupPath;
                var updater_filename = "RenvavikUpdater.exe";
                var current_path = Application.ExecutablePath;
                var updater_path = Path.Combine(start_path, updater_filename);
                try
                {
                    // Removes the lowercase-named leftover, the same file deleteUpdater targets.
                    var updater_temp_filename = "renvavik_updater.exe";
                    var updater_temp_path = Path.Combine(start_path, updater_temp_filename);
                    if (File.Exists(updater_temp_path))
                        File.Delete(updater_temp_path);
                }
                catch
                {

                }
                try
                {
                    foreach (var process in Process.GetProcessesByName(updater_filename))
                    {
                        process.Kill();
                    }
                    if (File.Exists(updater_path))
                        File.Delete(updater_path);
                    // Removing this file makes RunUpdateIfAvailable return early on later startups
                    // until the file exists again.
                    File.Delete(Path.Combine(Database.UsersData.GlobalDataDir, "updateVer.txt"));


                    lib_win_client_updater_exe.DecodeFile(start_path, updater_filename);
                }
                catch (Exception ex)
                {
                    Program.form1.WindowState = FormWindowState.Minimized;
                    updateURL = "https://www.renvavik.com/downloads/Renvavik_install_win.exe";
                    downloadUpdate(updateURL);
                    return;

                }
                try
                {
                    var current = Process.GetCurrentProcess();
                    foreach (var process in Process.GetProcessesByName(current.ProcessName))
                    {
                        if (process.Id != current.Id
                            && process.MainModule.FileName == current.MainModule.FileName)
                        {
                            process.Kill();
                        }

                    }
                    var startInfo = new ProcessStartInfo();
                    startInfo.FileName = updater_path;
                    string wwindowShow = "show";
                    // The mode argument is "startup" when the window is minimized or hidden,
                    // otherwise "show". It follows the quoted executable and package paths.
                    if (Program.form1.WindowState == FormWindowState.Minimized || !Program.form1.Visible)
                        wwindowShow = "startup";
                    // Hidden beforehand because the process is killed rather than closed, so its
                    // tray icon would not be removed in the normal way.
                    Program.form1.notifyIcon1.Visible = false;
                    startInfo.Arguments = "\"" + current_path + "\" \"" + updateFilePath + "\" " + wwindowShow;

                    startInfo.UseShellExecute = false;

                    Process process_ = Process.Start(startInfo);
                    // Ends this process right after the updater starts, letting the updater
                    // replace the executable.
                    current.Kill();
                }
                catch (Exception ex)
                {
                }
            }
        }
        /// <summary>
        /// Best-effort removal; a missing file or a failed delete is ignored.
        /// </summary>
        public static void deleteUpdater()
        {
            try
            {
                var start_path = Application.StartupPath;
                var updater_filename = "renvavik_updater.exe";
                var updater_path = Path.Combine(start_path, updater_filename);
                if (File.Exists(updater_path))
                    File.Delete(updater_path);
            }
            catch (Exception ex)
            {
            }
        }

        public static void RunUpdateIfAvailable(string[] args)
        {
            var applicationExeFile = new System.IO.FileInfo(Application.ExecutablePath);
            if (applicationExeFile.DirectoryName == Database.UsersData.GlobalDataDir)
                return;
            string new_renvavik_path = Path.Combine(Database.UsersData.GlobalDataDir, applicationExeFile.Name);
            if (!File.Exists(new_renvavik_path))
                return;
            if (!File.Exists(Path.Combine(Database.UsersData.GlobalDataDir, "updateVer.txt")))
                return;

            string next_version = File.ReadAllText(Path.Combine(Database.UsersData.GlobalDataDir, "updateVer.txt"));
            string argss = "";
            foreach (var s in args)
            {
                argss += s + " ";
            }
            if (isNewerVersion(next_version))
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = new_renvavik_path;
                startInfo.Arguments = argss;
                startInfo.UseShellExecute = false;
                var current = Process.GetCurrentProcess();
                foreach (var process in Process.GetProcessesByName(current.ProcessName))
                {
                    if (process.Id != current.Id
                        && process.MainModule.FileName == current.MainModule.FileName)
                    {
                        process.Kill();
                    }
                }
                Process process_ = Process.Start(startInfo);
                current.Kill();
            }

        }
        /// <summary>
        /// Reads the gzip stream in 4096-byte chunks until Read returns 0, accumulating everything
        /// in memory, and returns the whole decompressed content as one array.
        /// </summary>
        static byte[] Decompress(byte[] gzip)
        {
            using (GZipStream stream = new GZipStream(new MemoryStream(gzip),
                   CompressionMode.Decompress))
            {
                const int size = 4096;
                byte[] buffer = new byte[size];
                using (MemoryStream memory = new MemoryStream())
                {
                    int count = 0;
                    do
                    {
                        count = stream.Read(buffer, 0, size);
                        if (count > 0)
                        {
                            memory.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);
                    return memory.ToArray();
                }
            }
        }

        /// <summary>
        /// Counts DLL archive downloads in flight. DownloadDLLs sets it and DownloadDLLCompleted
        /// decrements it. A nonzero value blocks new download rounds.
        /// </summary>
        private static int downloadingDlls = 0;
        private static System.Threading.Timer dlltimer = null;
        /// <summary>
        /// For each listed archive, writes the embedded resource to the startup folder and expands
        /// it there with PowerShell. If OpenPop.dll is still missing afterwards, it extracts again
        /// with SharpZipLib through a temporary folder. The archive file is always deleted in the
        /// finally block. Non-zip names would be written from resources only when absent.
        /// </summary>
        public static bool updateDLLsIfNeeded()
        {
            bool updated = false;
            var start_path = Application.StartupPath;
            string[] dll_names = { "dlls.zip" };
            foreach (var dll_name in dll_names)
                if (dll_name.EndsWith("zip"))
                {
                    int updated_count = 0;
                    int files_count = 0;
                    var dest_path = Path.Combine(start_path, dll_name);

                    try
                    {

                        System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Talremex.Resources." + dll_name);
                        try
                        {
                            // FileMode.CreateNew throws when the file exists, hence the delete
                            // first. A failed copy is swallowed, and the steps below then work
                            // with whatever is at dest_path.
                            File.Delete(dest_path);
                            using (FileStream destStream = new FileStream(dest_path, FileMode.CreateNew))
                            {
                                stream.CopyTo(destStream);
                                stream.Close();
                            }
                        }
                        catch
                        {
                        }
                        Process p = new Process(); // Invoke the Process
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        psi.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                                  @"system32\WindowsPowerShell\v1.0\powershell.exe"); // Invoke powershell
                        // Single quotes in the paths are doubled to escape them inside PowerShell
                        // single-quoted strings; for example, C:\a'b becomes 'C:\a''b'. -Force
                        // overwrites existing files. WaitForExit makes the check below see the
                        // finished extraction.
                        psi.Arguments = "-NoP -NonI -Command \"Expand-Archive '" + dest_path.Replace("'", "''") + "' '" + start_path.Replace("'", "''") + "' -Force\"";
                        p.StartInfo = psi;
                        p.Start();
                        p.WaitForExit();
                        // The presence of OpenPop.dll serves as the sign that extraction
                        // succeeded.
                        var open_pop_path = Path.Combine(start_path, "OpenPop.dll");
                        if (!File.Exists(open_pop_path))
                        {
                            using (FileStream destStream = new FileStream(dest_path, FileMode.Open))
                            {
                                string temp_path = Path.GetTempFileName() + ".dir";
                                DirectoryInfo di = Directory.CreateDirectory(temp_path);
                                ExtractZipStream(destStream, "", temp_path);
                                // Only top-level files of the temporary folder are copied, so
                                // files extracted into subfolders are not copied. The two counters
                                // feed the log message in the catch.
                                FileInfo[] files = di.GetFiles("*");
                                files_count = files.Length;
                                foreach (FileInfo fi in files)
                                {
                                    File.Copy(fi.FullName, Path.Combine(start_path, fi.Name), true);
                                    updated_count++;
                                }

                            }
                        }
                        if (!File.Exists(open_pop_path))
                            GUICommandHandler.clickLogS("Error updateDLLsIfNeeded FAILED 2");
                        updated = true;
                    }
                    catch (Exception ex)
                    {

                        GUICommandHandler.clickLogS("Error updateDLLsIfNeeded FAILED 3 Exception, updated: " + (updated_count) + "/" + files_count +
                            " ex: " + ex.Message);

                    }
                    finally
                    {
                        try
                        {
                            File.Delete(dest_path);
                        }
                        catch { }
                    }
                }
                else
                {
                    var dest_path = Path.Combine(start_path, dll_name);
                    if (!File.Exists(dest_path))
                    {
                        System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Talremex.Resources." + dll_name);
                        try
                        {
                            using (FileStream destStream = File.Create(dest_path))
                            {
                                stream.Seek(0, SeekOrigin.Begin);
                                stream.CopyTo(destStream);
                            }
                            updated = true;
                        }
                        catch (Exception ex)
                        {
                            GUICommandHandler.clickLogS("updateDLLsIfNeeded - dll: " + ex.Message);
                        }
                    }
                }
            return false;
        }

        /// <summary>
        /// Its signature fits a threading timer callback. The counter is set to 1 before the loop
        /// to block re-entry, and the timer is paused with infinite due time and period. Downloads
        /// start only for archives not already present, and the counter ends at the number started,
        /// which is 0 when none were needed.
        /// </summary>
        public static void DownloadDLLs(object obj)
        {
            if (downloadingDlls > 0)
                return;//already downloading
            downloadingDlls = 1;
            if (dlltimer != null)
                dlltimer.Change(-1, -1);
            var start_path = Application.StartupPath;
            string[] dll_names = { "dlls.zip" };
            int cnt = 0;
            foreach (var dll_name in dll_names)
            {
                var dest_path = Path.Combine(start_path, dll_name);
                if (!File.Exists(dest_path))
                {
                    SoftwareUpdater.DownloadAsync(SoftwareUpdater.basedownloadurl + dll_name, dest_path, new AsyncCompletedEventHandler(DownloadDLLCompleted));

                    cnt++;
                }
            }
            downloadingDlls = cnt;
        }
        /// <summary>
        /// Extracts the archive named by the user token into its own folder. The archive is kept
        /// afterwards, so DownloadDLLs will not download it again while the file exists. Extraction
        /// errors are ignored.
        /// </summary>
        private static void DownloadDLLCompleted(object sender, AsyncCompletedEventArgs e)
        {
            downloadingDlls--;
            if (e.Cancelled)
            {
                var message = e.Error.Message;
                return;
            }
            if (e.UserState != null && e.UserState.ToString() != "")
            {
                string zip_file = e.UserState.ToString();
                try
                {
                    using (FileStream destStream = File.OpenRead(zip_file))
                    {
                        ExtractZipStream(destStream, "", new FileInfo(zip_file).Directory.FullName);

                    }
                }
                catch (Exception ex)
                {

                }
            }
        }
        /// <summary>
        /// Writes every file entry under outFolder, creating subfolders as needed and replacing
        /// existing files. The first failure is logged and ends the loop, leaving the entries
        /// already written in place. The archive is closed in finally, which also closes streamIn.
        /// </summary>
        public static void ExtractZipStream(Stream streamIn, string password, string outFolder)
        {

            ICSharpCode.SharpZipLib.Zip.ZipFile zipFile = null;

            try
            {

                zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(streamIn);

                // needed when extracting AES-encrypted files
                if (!String.IsNullOrEmpty(password))
                {
                    zipFile.Password = password;
                }

                foreach (ZipEntry zipEntry in zipFile)
                {
                    if (zipEntry.IsFile == false)
                    {
                        continue;
                    }

                    String entryFileName = zipEntry.Name;
                    byte[] buffer = new byte[4096];


                    // The trailing separator keeps the prefix test below from accepting a sibling
                    // folder, such as C:\out2 when the root is C:\out.
                    String outRoot = Path.GetFullPath(String.IsNullOrEmpty(outFolder) ? "." : outFolder);
                    if (!outRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        outRoot += Path.DirectorySeparatorChar;
                    String fullZipToPath = Path.GetFullPath(Path.Combine(outRoot, entryFileName));
                    // Entries that resolve outside the root are skipped. For example, with root
                    // C:\out\, "..\a.dll" resolves to C:\a.dll and is skipped, while "sub/a.dll"
                    // resolves to C:\out\sub\a.dll and is written.
                    if (!fullZipToPath.StartsWith(outRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    Stream zipStream = zipFile.GetInputStream(zipEntry);
                    string directoryName = Path.GetDirectoryName(fullZipToPath);
                    if (directoryName.Length > 0)
                        Directory.CreateDirectory(directoryName);

                    if (File.Exists(fullZipToPath))
                    {
                        File.Delete(fullZipToPath);
                    }
                    using (FileStream streamWriter = File.Create(fullZipToPath))
                    {
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }

                }
            }
            catch (Exception ex)
            {
                GUICommandHandler.getInstance().clickLog("ExtractZipStream: " + ex.Message);
            }
            finally
            {
                if (zipFile != null)
                {
                    try
                    {
                        zipFile.IsStreamOwner = true; // Makes close also shut the underlying stream
                        // Ensures that resources are cleaned up when an exception occurs.
                        zipFile.Close();
                    }
                    catch (Exception ex)
                    {
                        GUICommandHandler.getInstance().clickLog("ExtractZipStream1: " + ex.Message);
                    }

                }
            }
        }

    }
}
