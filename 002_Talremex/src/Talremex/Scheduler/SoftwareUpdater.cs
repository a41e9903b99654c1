/*
 * Checks a download location for a newer release, downloads it in the background and hands it to
 * an installer or a separate updater process, then ends every running copy of this executable. A
 * timer calls checkVersion, which fetches version text files asynchronously. Their completion
 * handler, versionChecked, starts downloadUpdate. Its completion handler, downloadCompleted, may
 * ask the user and then calls launchUpdater. State passes between these steps through instance
 * fields, the static updateURL and files under UsersData.GlobalDataDir. A separate static group
 * unpacks or downloads a zip of DLLs into the startup directory.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using Talremex.Database;
using Talremex.GUI;
using ICSharpCode.SharpZipLib.Core;
using Application = System.Windows.Forms.Application;

namespace Talremex.Scheduler
{
    /// <summary>
    /// Call init after construction to start the timer. Each tick checks again, so one instance is
    /// meant to live for the whole session.
    /// </summary>
    public class SoftwareUpdater
    {
        /// <summary>
        /// Base URL shared by the version files, the update package, the installers and the DLL
        /// zip. The "UpdateUrl" app setting overrides the built-in default when present.
        /// </summary>
        public static string basedownloadurl = System.Configuration.ConfigurationManager.AppSettings["UpdateUrl"] ?? "https://www.renvavik.example/downloads/";
        /// <summary>
        /// Static and changed at run time: versionChecked and launchUpdater switch it to an
        /// installer .exe, and launchUpdater chooses its install path by whether it ends with
        /// ".exe".
        /// </summary>
        public static string updateURL = basedownloadurl + "Renvavik.gz";
        /// <summary>
        /// The trailing space is harmless because compareVersions trims both sides before parsing.
        /// </summary>
        private const string installedVersion = "4.1.0.7 ";
        /// <summary>
        /// True only while downloadUpdate's WebClient is running. It stops a second package
        /// download from starting when stable and test checks both find a newer version.
        /// </summary>
        public bool downloading;
        public string updateFilePath = "";
        public string lastversion_path = "";
        public string lastversion_test_path = "";
        /// <summary>
        /// Set once a newer package is known or has been downloaded. Together with downloading it
        /// decides updatesReadyToInstall.
        /// </summary>
        public bool updateAvailable;

        /// <summary>
        /// Cached only once it becomes true. While false, isTester checks the disk again on every
        /// call, so creating the marker file takes effect without a restart.
        /// </summary>
        private static bool is_tester = false;

        /// <summary>
        /// Tester mode is on when a file named tester.txt exists in the global data directory.
        /// Testers also check and may receive the test channel.
        /// </summary>
        public static bool isTester()
        {
            if (is_tester)
                return true;
            string tsterpath = System.IO.Path.Combine(UsersData.GlobalDataDir, "tester.txt");
            is_tester = System.IO.File.Exists(tsterpath);
            return is_tester;
        }

        private WindowsPrincipal pricipal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

        public System.Timers.Timer timer;
        /// <summary>
        /// Decides whether the updater process is started elevated and whether the install prompt
        /// is shown. It stays false if the probe throws.
        /// </summary>
        private bool isProgramDirWritable;

        public SoftwareUpdater(bool startup=false)
        {
            try
            {
                // The executable's parent directory, which is the install directory probed for
                // write access.
                var path = new DirectoryInfo(System.Windows.Forms.Application.ExecutablePath).Parent.FullName;
                isProgramDirWritable = hasWriteAccessToFolder(path);
            }
            catch (Exception)
            {
            }

            try
            {
                lastversion_path = System.IO.Path.Combine(UsersData.GlobalDataDir, "ver.txt");
                lastversion_test_path = System.IO.Path.Combine(UsersData.GlobalDataDir, "ver_test.txt");
                updateFilePath = System.IO.Path.Combine(UsersData.GlobalDataDir, "RenvavikUpdate.gz");
                int timerinterval = 1000;
                // The first check runs after 1 second, or after 2 minutes when constructed at
                // startup. timer_Elapsed then resets the interval to 15 minutes.
                if (startup || updateAvailable)
                    timerinterval = 120000;
                timer = new System.Timers.Timer(timerinterval);
                timer.Elapsed += timer_Elapsed;

                // Warms the tester cache. Failures anywhere in this block are swallowed and leave
                // the paths empty or the timer null.
                isTester();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Probes write access by creating and deleting a temp file with a timestamp name. Any
        /// exception, including denied access, yields false.
        /// </summary>
        private bool hasWriteAccessToFolder(string folderPath)
        {
            try
            {
                string fname = Path.Combine(folderPath, DataBase.getTimeStamp() + ".tmp");
                File.WriteAllText(fname, " ");
                File.Delete(fname);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// The timer is stopped while checkVersion runs, so ticks cannot overlap. It restarts with
        /// the fixed 15-minute interval afterwards.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timer.Stop();
            checkVersion(sender, e);
            timer.Interval = 900000;//15 mins
            timer.Start();
        }

        public void init()
        {
            timer.Start();
        }

        private string last_version = "";
        private string last_test_version = "";

        private static int compareVersions(string a, string b)
        {
            Version va, vb;
            if (Version.TryParse(a.Trim(), out va) && Version.TryParse(b.Trim(), out vb))
                return va.CompareTo(vb);
            return a.CompareTo(b);
        }

        /// <summary>
        /// First reuses a package left on disk from an earlier run if its recorded version is
        /// newer. Otherwise it clears all stale files and starts fresh downloads of the version
        /// files. Each finished download calls versionChecked, so a tester can get two callbacks.
        /// </summary>
        public void checkVersion(object sender, EventArgs e)
        {
            //Check if downloaded execution file version is bigger than installed one
            if (File.Exists(lastversion_path) && File.Exists(updateFilePath))
            {
                // A read or delete failure is ignored here; the code then goes on to the test
                // check and the fresh download below.
                try
                {
                    last_version = File.ReadAllText(lastversion_path);
                    // A stored version no newer than the installed one means the package is
                    // outdated, so both files are removed.
                    if (compareVersions(last_version, installedVersion) > 0)
                    {
                        updateAvailable = true;
                        launchUpdater();
                        return;
                    }
                    else
                    {
                        // Stale files are removed so that the unconditional cleanup and
                        // re-download below start from an empty state.
                        File.Delete(lastversion_path);
                        File.Delete(updateFilePath);
                    }
                }
                catch
                {
                }
            }

            //Check if downloaded execution file version is bigger than installed one
            if (isTester() && File.Exists(lastversion_test_path) && File.Exists(updateFilePath))
            {
                try
                {
                    last_test_version = File.ReadAllText(lastversion_test_path);
                    if (compareVersions(last_test_version, installedVersion) > 0)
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

            // Removes every leftover so a new version file is never paired with an old package.
            // Deleting a missing file does not throw.
            try
            {
                File.Delete(lastversion_path);
                File.Delete(lastversion_test_path);
                File.Delete(updateFilePath);
            }
            catch { }

            // Returns at once. versionChecked runs later, on download completion.
            Download(basedownloadurl + "ver.txt", lastversion_path, versionChecked);
            if (isTester())
                Download(basedownloadurl + "ver_test.txt", lastversion_test_path, versionChecked);
        }

        /// <summary>
        /// Fire-and-forget download with a new WebClient per call using the default credentials.
        /// The handler is attached only when one is given.
        /// </summary>
        public static void Download(string uri_str, string dst_path, System.ComponentModel.AsyncCompletedEventHandler event_handler)
        {
            WebClient fileDownloader = new WebClient();
            fileDownloader.Credentials = CredentialCache.DefaultCredentials;
            fileDownloader.Headers.Add(HttpRequestHeader.UserAgent, "anything");
                if (event_handler != null)
                fileDownloader.DownloadFileCompleted += event_handler;
            fileDownloader.DownloadFileAsync(new Uri(uri_str), dst_path);
        }

        /// <summary>
        /// Same as Download except dst_path is also passed as the userToken, which a completion
        /// handler reads back from e.UserState, as DownloadDLLCompleted does.
        /// </summary>
        public static void DownloadAsync(string uri_str, string dst_path, System.ComponentModel.AsyncCompletedEventHandler event_handler)
        {
            WebClient fileDownloader = new WebClient();
            fileDownloader.Credentials = CredentialCache.DefaultCredentials;
            fileDownloader.Headers.Add(HttpRequestHeader.UserAgent, "anything");
            if (event_handler != null)
                fileDownloader.DownloadFileCompleted += event_handler;
            fileDownloader.DownloadFileAsync(new Uri(uri_str), dst_path, dst_path);
        }

        /// <summary>
        /// Runs after each version-file download. Cancelled or failed downloads end quietly.
        /// Otherwise the test channel is tried first, so a newer test build wins over a newer
        /// stable build.
        /// </summary>
        public void versionChecked(object sender, AsyncCompletedEventArgs e)
        {
            //Read the text file
            //if it is bigger than installed version then download file
            try
            {
                if (e.Cancelled)
                {
                    return;
                }
                else if (e.Error != null)
                {
                    // The inner exception message is read but not reported; a failed check simply
                    // waits for the next tick.
                    string errMsg = "";
                    if (e.Error.InnerException != null)
                        errMsg = e.Error.InnerException.Message;
                    return;
                }
                else
                {
                    if (isTester() && File.Exists(lastversion_test_path))
                    {
                        last_test_version = File.ReadAllText(lastversion_test_path);
                        if (compareVersions(last_test_version, installedVersion) > 0)
                        {
                            // Switches the static updateURL to the test installer. Because it ends
                            // in ".exe", launchUpdater will run it as an installer instead of
                            // passing it to the updater process.
                            updateURL = basedownloadurl + "Renvavik_install_win_test.exe";
                            downloadUpdate(updateURL);
                            return;
                        }
                    }

                    if (File.Exists(lastversion_path))
                    {
                        last_version = File.ReadAllText(lastversion_path);
                        if (compareVersions(last_version, installedVersion) > 0)
                        {
                            // Uses whatever updateURL currently holds: the default package, or an
                            // installer URL chosen earlier in this process.
                            downloadUpdate(updateURL);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
               ErrorLogger.logError("SoftwareUpdater", "versionChecked", ex);
            }

        }

        /// <summary>
        /// True only when a newer package is known and no download is in progress.
        /// </summary>
        public bool updatesReadyToInstall()
        {
            if (downloading) return false;
            if (!updateAvailable) return false;
            return true;
        }

        /// <summary>
        /// Downloads to a ".tmp" name first. downloadCompleted copies it to updateFilePath only
        /// after success, so checkVersion never sees a partial package.
        /// </summary>
        public void downloadUpdate(string url)
        {
            if (downloading) return;
            WebClient fileDownloader = new WebClient();
            fileDownloader.Credentials = CredentialCache.DefaultCredentials;
            fileDownloader.Headers.Add(HttpRequestHeader.UserAgent, "anything");
            fileDownloader.DownloadFileCompleted += downloadCompleted;
            // Set before the async start so a second versionChecked callback, arriving during the
            // download, returns at the guard above.
            downloading = true;
            fileDownloader.DownloadFileAsync(new Uri(url), updateFilePath + ".tmp");
        }

        /// <summary>
        /// Clears the downloading flag, discards the temp file on cancel or error, then promotes
        /// the temp file to updateFilePath. It then either prompts the user or installs silently.
        /// Any failure outside the inner try blocks is logged and shown in a message box.
        /// </summary>
        private void downloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                //Signal as downloading update is not updatesReadyToInstall anymore
                downloading = false;

                //File is downloaded in updateFilePath + ".tmp" before renaming it to updateFilePath
                //because Download directory could be scanned while file is being downloaded
                //and code will try to open it (it shouldn't!)
                try
                {
                    // Deleting the partial temp file stops it from being promoted on a later run.
                    if (e.Cancelled)
                    {
                        File.Delete(updateFilePath + ".tmp");
                        return;
                    }
                    else if (e.Error != null)
                    {
                        string errorMessage = "";
                        if (e.Error.InnerException != null)
                            errorMessage = e.Error.InnerException.Message;
                        File.Delete(updateFilePath + ".tmp");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // If deleting the temp file throws, the handler still returns for a failed
                    // download. For a successful one it goes on to promote the file.
                    if (e.Cancelled || e.Error!=null)
                        return;
                }

                updateAvailable = true;
                // Copy with overwrite, then delete, replaces any older package at updateFilePath.
                File.Copy(updateFilePath + ".tmp", updateFilePath, true);
                File.Delete(updateFilePath + ".tmp");

                string last_versionx = "";
                if (compareVersions(last_version, last_test_version) > 0)
                {
                    last_versionx = last_version;
                }
                else
                {
                    last_versionx = last_test_version + "Test";
                }

                //Ask user if it wants to update
                try
                {
                    // Because && binds tighter than ||, the prompt appears either when the main
                    // form is open, visible, not minimized, not transparent and not on the sign-in
                    // page, or whenever the install directory is not writable. Otherwise the
                    // update installs without asking.
                    if (!Program.form1.IsDisposed && Program.form1.Visible && (Program.form1.WindowState != FormWindowState.Minimized) && Program.form1.Opacity != 0 && !Program.form1.guimanager.loadedFile.fileName.EndsWith("default\\signin.htm") || !isProgramDirWritable)
                    {
                        // Answering No only returns. The package and version file stay on disk, so
                        // the next checkVersion finds them and calls launchUpdater directly.
                        var result = MessageBox.Show("Renvavik version " + last_versionx + " is available. Do you want to install it now?", "Renvavik Update"
                            , MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);
                        if (result == DialogResult.Yes)
                        {
                            launchUpdater();
                        }
                        return;
                    }
                }
                catch (Exception ex) { }

                // Reached when no prompt was shown, or when reading the form's state threw, for
                // example because form1 or its loaded file is null.
                launchUpdater();
            }
            catch (Exception ex)
            {
                ErrorLogger.logError("SoftwareUpdater", "Completed error", ex);
                string wrongminsg = ( "Sorry, there was an error while updating Renvavik. To install the new version go to renvavik.example");
                MessageBox.Show(wrongminsg, "Renvavik Update"
                    , MessageBoxButtons.OK, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign);
            }
        }

        /// <summary>
        /// Installs the downloaded file and ends this process. An .exe updateURL is run as a silent
        /// installer. Otherwise a helper updater executable is written to the startup directory and
        /// given this executable's path and the package path.
        /// </summary>
        public void launchUpdater()
        {
            try
            {
                // Without the version file, checkVersion cannot see this package as pending again
                // and downloads a fresh one.
                File.Delete(lastversion_path);//remove for another check
            }
            catch { }

            if (updateURL.EndsWith(".exe"))
            {
                var psi = new ProcessStartInfo();
                // The package is copied to a name ending in "_setup.exe" so it can be started
                // directly. Any earlier copy is deleted first, because File.Copy here does not
                // overwrite.
                string setuppath = updateFilePath+"_setup.exe";
                try
                {
                    File.Delete(setuppath);
                }
                catch { }
                File.Copy(updateFilePath, setuppath);
                psi.FileName = setuppath;
                // Silent-install switches passed to the downloaded installer.
                psi.Arguments = "/SP /VERYSILENT";
                psi.UseShellExecute = false;
                Process.Start(psi);
                Process currentProcess = Process.GetCurrentProcess();
                // Other copies of this program are matched by process name and by full executable
                // path, so a same-named program elsewhere is left running.
                foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName))
                {
                    if (process.Id != currentProcess.Id)
                    {
                        if (process.MainModule.FileName == currentProcess.MainModule.FileName)
                        {
                            process.Kill();
                        }
                    }
                }

                // Kills this process right after starting the installer, so no code after this
                // call runs.
                Process.GetCurrentProcess().Kill();
            }
            else
            {
                // Both names refer to the startup directory. updaterFilePath is actually this
                // executable's own path, and is passed to the helper as its first argument.
                string exepath = System.Windows.Forms.Application.StartupPath;
                string processName = "RenvavikUpdater.exe";
                string updaterFilePath = Application.ExecutablePath;
                string processPath = Path.Combine(exepath, processName);
                try
                {
                    string xpath = System.IO.Path.Combine(exepath, "renvavik_updater.exe");
                    if (File.Exists(xpath))
                    {
                        File.Delete(xpath);
                    }
                }
                catch { }
                
                try
                {
                    // Running copies of the helper are killed before its file is deleted and
                    // written again. Otherwise the delete could fail on a locked file.
                    foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName)))
                    {
                        process.Kill();
                    }
                    if (File.Exists(processPath))
                    {
                        File.Delete(processPath);
                    }
                    // Removes a version marker in the global data directory. RunUpdateIfAvailable
                    // relies on that marker to start a staged copy.
                    File.Delete(Path.Combine(UsersData.GlobalDataDir, "updateVer.txt"));
                    // Writes the helper executable named by processName into the startup
                    // directory. The Process.Start call below expects it at processPath.
                    FileEmbedder.lib_win_client_updater_exe.DecodeFile(exepath, processName);
                }
                catch (Exception exx)
                {
                    // Fallback when the helper cannot be prepared: the full installer is
                    // downloaded. Because updateURL now ends in ".exe", the next launchUpdater
                    // call takes the installer path.
                    Program.form1.WindowState = FormWindowState.Minimized;
                    updateURL = basedownloadurl + "Renvavik_install_win.exe";
                    downloadUpdate(updateURL);
                    return;
                }

                try
                {
                    Process currentProcess = Process.GetCurrentProcess();

                    foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName))
                    {
                        if (process.Id != currentProcess.Id)
                        {
                            if (process.MainModule.FileName == currentProcess.MainModule.FileName)
                            {
                                process.Kill();
                            }
                        }
                    }
                    var psi = new ProcessStartInfo();
                    psi.FileName = processPath;
                    // Tells the helper whether to reopen the program visibly, based on how the
                    // main form looks right now.
                    string args = Program.form1.WindowState == FormWindowState.Minimized || (Program.form1.Visible == false) ? "startup" : "show";
                    Program.form1.notifyIcon1.Visible = false;
                    // Each path is quoted so that spaces in directories do not split the
                    // arguments.
                    psi.Arguments =  '"' + updaterFilePath + '"' + " " + '"' +updateFilePath+ '"' + " " + args;
                    psi.UseShellExecute = false;
                    // Verb "runas" needs UseShellExecute, so this combination asks Windows to
                    // start the helper elevated when the install directory is read-only to this
                    // user.
                    if (!isProgramDirWritable)
                    {
                        psi.UseShellExecute = true;
                        psi.Verb = "runas";
                    }
                    // Only after the helper has started is this process killed, so the helper can
                    // replace the executable.
                    Process start = Process.Start(psi);
                    currentProcess.Kill();
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Deletes a leftover updater executable from the startup directory. All errors, including
        /// denied access, are ignored.
        /// </summary>
        public static void deleteUpdater()
        {
            try
            {
                string exepath = System.Windows.Forms.Application.StartupPath;
                string processName = "renvavik_updater.exe";
                string updaterFilePath = System.IO.Path.Combine(exepath, processName);
                if (File.Exists(updaterFilePath))
                {
                    File.Delete(updaterFilePath);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Meant to run at startup. If the global data directory holds a copy of this executable
        /// and a newer version marker, that copy is started with the same arguments and this
        /// process exits.
        /// </summary>
        public static void RunUpdateIfAvailable(string[] args)
        {
            FileInfo currentExe = new System.IO.FileInfo(Application.ExecutablePath);
            // A copy already running from the global data directory returns here. Without this
            // check the copy would find itself and relaunch in a loop.
            if (currentExe.DirectoryName == UsersData.GlobalDataDir)
                return;

            // The staged copy is expected to have the same file name as the running executable.
            string updateExePath = System.IO.Path.Combine(UsersData.GlobalDataDir, currentExe.Name);
            string updateVerPath = System.IO.Path.Combine(UsersData.GlobalDataDir, "updateVer.txt");
            if (!System.IO.File.Exists(updateExePath) || !System.IO.File.Exists(updateVerPath))
                return;

            // Arguments are joined with single spaces, leaving a trailing space. Example:
            // {"a","b"} becomes "a b ".
            string updateExeVer = System.IO.File.ReadAllText(updateVerPath);
            string args2 = "";
            foreach (string arg in args)
            {
                args2 += arg + " ";
            }

            // Returns without any action unless the marker names a strictly newer version than
            // installedVersion.
            if (compareVersions(updateExeVer, installedVersion) > 0)
            {
                var psi = new ProcessStartInfo();
                psi.FileName = updateExePath;
                psi.Arguments = args2;
                psi.UseShellExecute = false;

                Process currentProcess = Process.GetCurrentProcess();
                foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName))
                {
                    if (process.Id != currentProcess.Id)
                    {
                        if (process.MainModule.FileName == currentProcess.MainModule.FileName)
                        {
                            process.Kill();
                        }
                    }
                }

                Process start = Process.Start(psi);
                currentProcess.Kill();
            }
        }

        /// <summary>
        /// Reads the decompressed data into memory in 4096-byte chunks until Read returns 0, then
        /// returns the bytes as one array.
        /// </summary>
        private static byte[] Decompress(byte[] gzip)
        {
            // Create a GZIP stream with decompression mode.
            // ... Then create a buffer and write into while reading from the GZIP stream.
            using (GZipStream stream = new GZipStream(new MemoryStream(gzip), CompressionMode.Decompress))
            {
                const int size = 4096;
                byte[] buffer = new byte[size];
                using (MemoryStream ms = new MemoryStream())
                {
                    int count = 0;
                    do
                    {
                        count = stream.Read(buffer, 0, size);
                        if (count > 0)
                        {
                            ms.Write(buffer, 0, count);
                        }
                    }
                    while (count > 0);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes the embedded zip resource to the startup directory and unpacks it there with
        /// PowerShell. If OpenPop.dll is still missing, it unpacks again with SharpZipLib. The zip
        /// is always deleted afterwards. Names not ending in "zip" are copied from resources only
        /// when missing.
        /// </summary>
        public static bool updateDLLsIfNeeded()
        {
            bool result = false;
            string exepath = System.Windows.Forms.Application.StartupPath;
            string[] dllsNames = { "dlls.zip" };

            foreach (string dllsName in dllsNames)
            {
                if (dllsName.EndsWith("zip"))
                {
                    int i = 0;
                    int lastDLLs = 0;
                    
                    // Despite the name, this is the path of the zip file written into the startup
                    // directory.
                    string deployDir = System.IO.Path.Combine(exepath, dllsName);
                    try
                    {
                        // The resource name is the assembly's "Resources" namespace plus the file
                        // name. The inner try swallows a write failure, so the steps below still
                        // run against any zip already present.
                        System.IO.Stream imgHandle = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Talremex.Resources." + dllsName);
                            try
                            {
                                System.IO.File.Delete(deployDir);
                                using (var fileStream = new FileStream(deployDir, FileMode.CreateNew))
                                {
                                    imgHandle.CopyTo(fileStream);
                                    imgHandle.Close();
                                }
                            }
                            catch
                            {
                           }


                        Process proc = new Process();
                        ProcessStartInfo start = new ProcessStartInfo();
                        start.WindowStyle = ProcessWindowStyle.Hidden; //Create a variable for ProcessWindowStyle and set to HIDDEN
                        start.FileName = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "system32\\WindowsPowerShell\\v1.0\\powershell.exe");
                        // Single quotes are doubled because both paths sit inside PowerShell
                        // single-quoted strings. -Force overwrites existing files.
                        start.Arguments = "-NoP -NonI -Command \"Expand-Archive '" + deployDir.Replace("'", "''") + "' '" + exepath.Replace("'", "''") + "' -Force\"";
                        proc.StartInfo = start;
                        proc.Start();
                        // Blocks the caller until PowerShell exits, so the file check below sees
                        // the result of the extraction.
                        proc.WaitForExit();


                        string openpop_filename = System.IO.Path.Combine(exepath, "OpenPop.dll");
                        // OpenPop.dll is used as the sign that extraction worked. The second,
                        // in-process path runs only when it is absent.
                        if (!System.IO.File.Exists(openpop_filename))//extra security
                        {
                            using (var fileStream = new FileStream(deployDir, FileMode.Open))
                            {
                                // GetTempFileName creates an empty file, so ".dir" is appended to
                                // get a fresh directory name beside it.
                                string tempFileName = Path.GetTempFileName() + ".dir";
                                DirectoryInfo tempDir = System.IO.Directory.CreateDirectory(tempFileName);

                                // Only top-level files of the temp directory are copied below,
                                // each overwriting its namesake in the startup directory.
                                ExtractZipStream(fileStream, "", tempFileName);

                                System.IO.FileInfo[] filenames = tempDir.GetFiles("*");
                                lastDLLs = filenames.Length;
                                foreach (FileInfo filename in filenames)
                                {
                                    System.IO.File.Copy(filename.FullName, System.IO.Path.Combine(exepath, filename.Name), true);
                                    i++;
                                }
                            }

                        }
                        // Still missing after both attempts: only a log entry is written and
                        // processing continues.
                        if (!System.IO.File.Exists(openpop_filename))
                        {
                            GUICommandHandler.clickLogS("Error updateDLLsIfNeeded FAILED 2");
                        }
                        result = true;
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // i and lastDLLs show how far the copy loop got before the exception, for
                        // example "3/7".
                        GUICommandHandler.clickLogS("Error updateDLLsIfNeeded FAILED 3 Exception, updated: " + i.ToString() + "/" + lastDLLs.ToString() + " ex: " + ex.Message);
                        continue;
                    }
                    finally
                    {
                        // Runs on success and on failure, so the embedded zip never stays in the
                        // startup directory.
                        try
                        {
                            System.IO.File.Delete(deployDir);
                        }
                        catch { }
                    }
                }
                else

                {
                    string deployDir = System.IO.Path.Combine(exepath, dllsName);
                    // Only a missing file is created; an existing DLL of that name is never
                    // replaced.
                    if (!System.IO.File.Exists(deployDir))
                    {
                        try
                        {
                            System.IO.Stream imgHandle = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Talremex.Resources." + dllsName);
                            using (var fileStream = System.IO.File.Create(deployDir))
                            {
                                imgHandle.Seek(0, System.IO.SeekOrigin.Begin);
                                imgHandle.CopyTo(fileStream);
                            }
                            result = true;
                        }
                        catch (Exception ex)
                        {
                            GUICommandHandler.clickLogS("updateDLLsIfNeeded - dll: " + ex.Message);
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Number of DLL downloads still pending. DownloadDLLs does nothing while it is above zero.
        /// </summary>
        static int downloadingDlls = 0;
        static System.Threading.Timer dlltimer = null;

        /// <summary>
        /// The object parameter matches a threading timer callback. Each zip not already in the
        /// startup directory is downloaded and unpacked on completion. A zip left on disk therefore
        /// stops later calls from downloading it again.
        /// </summary>
        public static void DownloadDLLs(Object obj)
        {
            if (downloadingDlls > 0) return;
            // Set to 1 before counting, so a concurrent call returns at the guard while downloads
            // are being started.
            downloadingDlls = 1;
            // Change(-1, -1) disables dlltimer so it does not fire again while the downloads run.
            if (dlltimer != null)
                dlltimer.Change(-1, -1);
            string exepath = System.Windows.Forms.Application.StartupPath;
            string[] dllsNames = { "dlls.zip" };
            int totalDownloads = 0;
            foreach (string dllsName in dllsNames)
            {
                string deployDir = System.IO.Path.Combine(exepath, dllsName);
                if (!File.Exists(deployDir))
                {
                    DownloadAsync(basedownloadurl + dllsName, deployDir, DownloadDLLCompleted);
                    totalDownloads++;
                }
            }
            // Zero when every zip already exists, which lets the next call run again.
            downloadingDlls = totalDownloads;
        }

        private static void DownloadDLLCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Decremented on every outcome, including errors, so a failed download does not block
            // later calls.
            downloadingDlls--;
            if (e.Cancelled)
            {
                return;
            }
            else
            {
                // UserState carries the destination path that DownloadAsync passed as the token.
                if (e.UserState != null && e.UserState.ToString() != "")
                {
                    string deployDir = e.UserState.ToString();
                    try
                    {
                        using (var fileStream = System.IO.File.OpenRead(deployDir))
                        {
                            // The zip is unpacked into its own directory, the startup directory.
                            SoftwareUpdater.ExtractZipStream(fileStream, "", new FileInfo(deployDir).Directory.FullName);
                        }
                    }
                    catch (Exception ex)
                    { }
                }
            }
        }

        /// <summary>
        /// Writes every file entry of the zip under outFolder, creating subdirectories and
        /// replacing existing files. The first failing entry stops the loop and is logged. Entries
        /// already written remain.
        /// </summary>
        public static void ExtractZipStream(Stream streamIn, string password, string outFolder)
        {
            ICSharpCode.SharpZipLib.Zip.ZipFile zipFile = null;
            try
            {
                zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(streamIn);

                if (!string.IsNullOrEmpty(password))
                {
                    zipFile.Password = password;     // AES encrypted entries are handled automatically
                }

                foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry zipEntry in zipFile)
                {
                    // Directory entries are skipped; the directories are created from file paths
                    // below.
                    if (!zipEntry.IsFile)
                    {
                        continue;           // Ignore directories
                    }

                    String entryFileName = zipEntry.Name;

                    // 4K is optimum
                    byte[] buffer = new byte[4096];

                    Stream zipStream = zipFile.GetInputStream(zipEntry);

                    String fullZipToPath = System.IO.Path.Combine(outFolder, entryFileName);
                    string directoryName = System.IO.Path.GetDirectoryName(fullZipToPath);
                    // Creates any parent folders an entry path needs before its file is created.
                    if (directoryName.Length > 0 && !System.IO.Directory.Exists(directoryName))
                        System.IO.Directory.CreateDirectory(directoryName);

                    // Deleting first means File.Create never has to open an existing file of that
                    // name.
                    if (File.Exists(fullZipToPath))
                        File.Delete(fullZipToPath);

                    // Unzip file in buffered chunks. This is just as fast as unpacking to a buffer the full size
                    // of the file, but does not waste memory.
                    // The "using" will close the stream even if an exception occurs.
                    using (FileStream streamWriter = File.Create(fullZipToPath))
                    {
                        // Copies the entry through the shared 4 KB buffer rather than loading the
                        // whole entry into memory.
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }
                }
            }
            catch (Exception ex) { GUICommandHandler.getInstance().clickLog("ExtractZipStream: " + ex.Message); }
            finally
            {
                if (zipFile != null)
                {
                    try
                    {
                        // Closing the zip also closes streamIn, so callers must not use their
                        // stream after this call.
                        zipFile.IsStreamOwner = true; // Makes close also shut the underlying stream
                        zipFile.Close(); // Ensure we release resources
                    }
                    catch (Exception ex) { GUICommandHandler.getInstance().clickLog("ExtractZipStream1: " + ex.Message); }
                }
            }
        }

    }
}
