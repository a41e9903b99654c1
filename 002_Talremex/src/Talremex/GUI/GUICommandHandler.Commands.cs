/*
 * Runs one command sent from the embedded GUI. It takes the text before the first "***" in Command
 * as the operation name, switches on it, and writes the answer into rsp. Most cases read Argument
 * (often JSON) and work on state shared across calls on this handler: sii (the signed-in user),
 * the web macro fields (sequence, website, website_play, go_sequence, server_sequence, websTable,
 * websiteNumber) used for recording and replaying bank-site logins, importObject for file imports,
 * and the autodownload flags. Cases that need a server answer call server.sendCommand with
 * handleServerResponse and reply "wait", so the real result arrives later through that callback.
 * Some cases jump into others with goto case, and the autodownload cases call handleCommand again.
 * Operations not matched here go to sharedHandleCommand, and any exception becomes rsp "error".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.IO;
using Talremex.Tools;
using Talremex.Database;
using Talremex.DataExtraction;
using Talremex.Scheduler;
using System.Diagnostics;
using Talremex.Tools.PDF;
using CompressString;
using System.Threading.Tasks;
using Talremex.DataExtraction.Web;
using Talremex.DataExtraction.Wrapper;
using Talremex.Cloud;
using System.Net.Mail;
using Talremex.MoneyManager;
using System.Globalization;


namespace Talremex.GUI
{
    public partial class GUICommandHandler
    {
        /// <summary>
        /// rsp starts empty, and each case that has something to report overwrites it, so an empty
        /// reply means the command ran with nothing to say. A few cases leave the method with
        /// return instead of break: exit, BackgroundAutoDownload, playRobotAutoDownload,
        /// sendRprtEmail, and check_forexRates when the accounts table is null. All of them still
        /// leave rsp assigned.
        /// </summary>
        private void hcmd(string Command, string Argument, out string rsp)
        {
            // Empty pieces are dropped, so "impfile***x" and "***impfile***x" both give "impfile".
            // An empty Command or one made only of "***" gives an empty array, so cmd_parts[0]
            // throws inside the try and the reply is "error". A null Command throws here, before
            // the try, and the exception goes to the caller.
            string[] cmd_parts = Command.Split(new[] { "***" }, StringSplitOptions.RemoveEmptyEntries);
            string oper = "";
            // The out parameter must be assigned on every path, including early returns and
            // exceptions caught below, so it is cleared before anything can fail.
            rsp = "";
            try
            {
                oper = cmd_parts[0];
                switch (oper)
                {
                    case "uninstall":
                        {
                            // Builds the uninstall report. The email comes from the last saved
                            // user and is empty when there is none. It also carries the machine
                            // ID, optional fields typed in the uninstall page, the debug log, the
                            // country and antivirus details. The report is sent without waiting
                            // for an answer, and rsp stays empty.
                            Dictionary<string, string> retdic = new Dictionary<string, string>();
                            FFUser.signInInfo sii_old = getLastUserSii();
                            string oldemail = "";
                            if (sii_old != null)
                            {
                                oldemail = sii_old.email;
                            }
                            // Argument is a flat JSON object. Keys the page did not send are
                            // skipped, so reason, getbackmail and the typed email are optional.
                            Dictionary<string, string> dic = ser.Deserialize<Dictionary<string, string>>(Argument);
                            retdic.Add("email", oldemail);
                            retdic.Add("machineID", getMachineID());
                            if (dic.ContainsKey("reason"))
                            {
                                retdic.Add("reason", dic["reason"]);
                            }
                            if (dic.ContainsKey("getbackmail"))
                            {
                                retdic.Add("getbackmail", dic["getbackmail"]);
                            }
                            if (dic.ContainsKey("email"))
                            {
                                string new_email = dic["email"];
                                // The address typed on the uninstall page goes under "email2" so
                                // it does not clash with "email", which holds the stored user's
                                // address. Dictionary.Add would throw on a repeated key.
                                retdic.Add("email2", new_email);
                            }

                            getInstance().clickLog("Uninstall requested");

                            retdic.Add("ulog", UsersData.getDebugLoggerFile("ulog"));
                            retdic.Add("country", GetCountry());
                            retdic.Add("antivirus", Antivirus.GetAntiVirusInfoString("AntiVirusProduct"));
                            // Unlike signIn or signUp, no "wait" reply is set, so the page does
                            // not expect a later answer for this send.
                            server.sendCommand("uninstall", jsonSerializer.Serialize(retdic), handleServerResponse, -1);
                            break;
                        }

                    case "cancelUninstall":
                        {
                            getInstance().clickLog("Uninstall cancelled");
                            // The return value is stored before Quit, so it is already in place
                            // while the main form shuts down.
                            Program.return_value = 1;
                            Program.form1.Quit();
                            break;
                        }

                    case "getCountryCode":
                        {
                            // countryCode is cached in a field. GetCountry is called only when the
                            // cache is empty, and its return value is ignored here, so this relies
                            // on the call filling countryCode as a side effect.
                            if (countryCode == "")
                            {
                                GetCountry();
                            }
                            rsp = countryCode;
                            break;
                        }

                    case "openFile":
                        {
                            getInstance().clickLog("openFile: " + Argument);
                            // Only the exact lower-case extension ".glt" opens as a saved report;
                            // ".GLT" or any other file goes to impfile with the same Argument. The
                            // result of loadGMReport is passed back unchanged.
                            FileInfo fi = new FileInfo(Argument);
                            if (fi.Extension == ".glt")
                            {
                                rsp = Talremex.Reports.Reports.loadGMReport(fi.FullName, sii);
                                break;
                            }
                            goto case "impfile";
                        }

                    // Lets the user pick a file to import. It reopens the dialog in the folder
                    // used last time, which is stored in the per-user "lif" record. After a pick,
                    // it saves the path, extension and the whole file as base64 back into "lif",
                    // which reportError later attaches when a file import is reported.
                    case "chooseimpfile":
                        {
                            string lastdir = "";
                            string lastext = "";
                            var impfileDilaog = new OpenFileDialog();
                            // This starting folder is only a fallback and is replaced below when
                            // the saved "lif" record names a folder that still exists.
                            impfileDilaog.InitialDirectory = "c:\\";
                            impfileDilaog.Filter = "All Files|*.*|All Financial Types|*.htm;*.html;*.csv;*.xls;*.xlsm;*.xlsx;*.ods;*.qif;*.ofx;*.qfx;*.txt|Html files(*.htm,*.html)|*.htm*|csv files (*.csv)|*.csv|tsv files (*.tsv)|*.tsv|Excel files (*.xls,*.xlsx,*.xlsm)|*.xls*|OpenDocument Spreadsheet (*.ods)|*.ods|QIF files(*.qif)|*.qif|OFX files(*.ofx)|*.ofx|QFX files(*.qfx)|*.qfx|Text files(*.txt)|*.txt";
                            impfileDilaog.FilterIndex = 0;
                            impfileDilaog.RestoreDirectory = false;

                            // The "lif" record is stored per user under sii.encemail and holds
                            // JSON with lastdir, lastext and, after an import pick, lastfile and
                            // filebytes. The backup and restore cases also rewrite it.
                            UsersData.loadData("lif", out string dialogData, sii.encemail);
                            if (dialogData != "")
                            {
                                // A malformed record or a missing "lastdir" or "lastext" key is
                                // ignored, and the dialog keeps its default folder.
                                try
                                {
                                    var dataDic = ser.Deserialize<Dictionary<string, string>>(dialogData);
                                    // The saved folder is used only if it still exists, so a
                                    // deleted or unplugged folder falls back to the root of C.
                                    if (Directory.Exists(dataDic["lastdir"]))
                                    {
                                        lastdir = dataDic["lastdir"];
                                        lastext = dataDic["lastext"];
                                        impfileDilaog.InitialDirectory = lastdir;
                                        impfileDilaog.DefaultExt = lastext;
                                    }
                                }
                                catch { }
                            }

                            DialogResult res = impfileDilaog.ShowDialog();
                            if (res == DialogResult.OK)
                            {
                                try
                                {
                                    // impfileName is a field and is not cleared when the dialog is
                                    // cancelled. A name picked earlier therefore still counts
                                    // below and is returned again instead of "cancel".
                                    impfileName = impfileDilaog.FileName;
                                }
                                catch (Exception ex)
                                {
                                    rsp = "imperror";
                                    getInstance().clickLog("impchooseimpfile error: " + ex.Message);
                                    MessageBox.Show("Error: Could not read file. Original error: " + ex.Message);
                                }
                            }

                            if (impfileName != "")
                            {
                                rsp = impfileName;
                                // Clearing the encoding makes the next import start without the
                                // encoding that setImportEncoding chose for a previous file.
                                importEncoding = null;
                                getInstance().clickLog("impchooseimpfile done");
                            }
                            else { rsp = "cancel"; }

                            if (impfileName != "")
                            {
                                var tmp = new Dictionary<string, string>();
                                // The folder and extension are saved so the next chooseimpfile,
                                // backup or restore dialog opens in the same place.
                                tmp["lastdir"] = new FileInfo(impfileName).DirectoryName;
                                tmp["lastext"] = new FileInfo(impfileName).Extension;
                                tmp["lastfile"] = impfileName;

                                FileStream fs = null;
                                try
                                {
                                    // FileShare.ReadWrite lets the file be read even when another
                                    // program still has it open for writing, for example a
                                    // spreadsheet that is still open.
                                    fs = new FileStream(impfileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                    var filearr = new byte[fs.Length];
                                    fs.Read(filearr, 0, Convert.ToInt32(fs.Length));
                                    // The whole file is kept as base64 inside the record. Any
                                    // failure while opening or reading it (locked file, too large
                                    // for one array) is swallowed, and the record is saved without
                                    // "filebytes".
                                    tmp["filebytes"] = Convert.ToBase64String(filearr);
                                }
                                catch (Exception) { }
                                finally
                                {
                                    if (fs != null)
                                    {
                                        fs.Close();
                                    }
                                }
                                try
                                {
                                    // The serializer can run out of memory on a very large base64
                                    // string. In that case the dictionary is serialized without
                                    // that entry and the entry is added back by hand.
                                    dialogData = ser.Serialize(tmp);
                                }
                                catch (OutOfMemoryException)
                                {
                                    string lifile = tmp["filebytes"];
                                    tmp.Remove("filebytes");
                                    dialogData = ser.Serialize(tmp);
                                    // TrimEnd removes the closing brace, and the field is added as
                                    // raw text. For example
                                    // {"lastdir":"C:\\d","lastext":".csv","lastfile":"C:\\d\\a.csv"}
                                    // becomes the same object ending in ,"filebytes":"QUJD"}.
                                    // Base64 uses only letters, digits, '+', '/' and '=', so it
                                    // needs no JSON escaping.
                                    dialogData = dialogData.TrimEnd('}') + ",\"filebytes\":\"" + lifile + "\"}";
                                }

                                UsersData.saveData("lif", dialogData, sii.encemail);
                            }
                            break;
                        }

                    case "getEncodingsOptions":
                        {
                            var builder = new System.Text.StringBuilder();
                            // Builds the HTML option list for the encoding picker, sorted by
                            // display name. Each option value is the encoding's Name, which
                            // setImportEncoding later passes to Encoding.GetEncoding.
                            var encodings = Encoding.GetEncodings().OrderBy(q => q.DisplayName).ToList();
                            foreach (var encinfo in encodings)
                            {
                                builder.Append("<option value=\"" + encinfo.Name + "\">" + encinfo.DisplayName + "</option>");
                            }
                            rsp = builder.ToString();
                            break;
                        }

                    case "setImportEncoding":
                        {
                            // Argument is JSON with "enc" (an encoding name from
                            // getEncodingsOptions) and "impfn" (the file to import). An unknown or
                            // missing encoding name leaves importEncoding null. A missing "impfn"
                            // throws and ends in the "error" reply.
                            Dictionary<string, string> dic = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(Argument);
                            try
                            {
                                importEncoding = Encoding.GetEncoding(dic["enc"]);
                            }
                            catch
                            {
                                importEncoding = null;
                            }
                            Argument = dic["impfn"];
                            // Argument now holds the file name, so impfile runs again on the same
                            // file with the new encoding.
                            goto case "impfile";
                        }

                    case "impfile":
                        {
                            // The log shows the impfileName field. When the case is reached from
                            // openFile or setImportEncoding, that may differ from the Argument
                            // actually imported.
                            getInstance().clickLog("impfile: " + impfileName);
                            // "" and "cancel" are the values chooseimpfile returns when nothing
                            // was picked, so the page can pass that reply straight back.
                            if (Argument == "" || Argument == "cancel")
                            {
                                rsp = "cancel";
                            }
                            else
                            {
                                // Puts the browser back in recording mode and clears all macro and
                                // website state, so the imported page starts a new recording
                                // instead of continuing an earlier playback or autologin.
                                Program.form1.contoBrowser1.webMacroInteraction.browsingMode = WebMacroInteraction.BrowsingMode.Recording;
                                Program.form1.contoBrowser1.webMacroInteraction.FirstNonSearchEngineURL = "";
                                this.sequence = new WebMacroSequence();
                                this.go_sequence = null;
                                this.server_sequence = null;
                                this.websiteNumber = -1;
                                this.webpage_last = null;
                                this.website = null;
                                this.website_play = null;

                                var fi = new FileInfo(Argument);

                                if (fi.Exists)
                                {
                                    // The check is case-sensitive and covers both ".htm" and
                                    // ".html". Every other extension, including ".HTM", goes
                                    // through Import.getHtml, which turns the file into an HTML
                                    // table.
                                    if (!fi.Extension.StartsWith(".htm"))
                                    {
                                        string html = "";
                                        string balstr = "";

                                        try
                                        {
                                            // The import reads a copy in the temp folder that
                                            // keeps the original extension, for example
                                            // ...\tmp1A2B.tmp becomes ...\tmp1A2B.csv. The copy is
                                            // deleted after the import, and failures to delete it
                                            // are ignored.
                                            var tempFilePath = Path.GetTempFileName().Replace(".tmp", fi.Extension);
                                            File.Copy(Argument, tempFilePath);
                                            // Parsing inside Import then runs under the invariant
                                            // culture. The setting is not restored and stays on
                                            // this thread after the command returns.
                                            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                                            this.importObject = new ImportObject();
                                            var dbCommands = UsersData.getDBCommands(sii.encemail);
                                            var language = GetUserSetting(dbCommands, "language");

                                            // getHtml returns the HTML to show and, through the
                                            // out parameter, replaces importObject with the parsed
                                            // data. An empty string means there is nothing to
                                            // display.
                                            html = Import.getHtml(tempFilePath, out this.importObject, language, null, importEncoding);
                                            if (html != "")
                                            {
                                                // Wraps the fragment in a page titled with the file
                                                // name, so the browser has a complete document to
                                                // show.
                                                html = "<html><body><h1>" + fi.Name + "</h1>" + html + "</body></html>";
                                                balstr = "ok";
                                            }

                                            // When the parser recognised the data, the reply
                                            // becomes the import-info JSON instead of "ok". If
                                            // that JSON is empty, the reply is "No data found".
                                            if (importObject.isValid())
                                            {
                                                balstr = importObject.getImpotInfoJSON();
                                                if (balstr == "")
                                                {
                                                    balstr = "No data found";
                                                }
                                            }

                                            try
                                            {
                                                File.Delete(tempFilePath);
                                            }
                                            catch (Exception) { }
                                        }
                                        catch (Exception xcp)
                                        {
                                            // The messages "importseq" and "qdf" are expected
                                            // outcomes. They are neither logged nor reported as
                                            // faults, but like any other exception message they
                                            // become the reply, so the page can react to them.
                                            if (xcp.Message != "importseq" && xcp.Message != "qdf")
                                            {
                                                ErrorLogger.logError("handleCommand in GUICommandHandler Import File Task", "Command=" + Command, xcp);
                                                reportImpFile(sii);
                                            }
                                            balstr = xcp.Message;
                                        }
                                        // The browser navigates even when html is empty or an
                                        // exception occurred, so it may show an empty page next to
                                        // an error reply.
                                        Program.form1.contoBrowser1.GoTo(html, Argument);
                                        rsp = balstr;
                                    }
                                    else
                                    {
                                        var fileUrl = "file://" + Argument;
                                        this.importObject = new ImportObject();
                                        // HTML files open directly through a file URL. Their rows
                                        // are also parsed into importObject.rawRows, which
                                        // findFinancialData uses when the page marks the request
                                        // as a file import.
                                        this.importObject.rawRows = Import.HTML2RawRows(fi, importEncoding);
                                        Program.form1.contoBrowser1.GoTo(fileUrl, Argument);
                                        rsp = "ok";
                                    }
                                }
                                else
                                {
                                    rsp = "File not found";
                                }
                                getInstance().clickLog("impfile done. ext=" + fi.Extension + " rsp=" + rsp);
                                // An empty reply means getHtml produced nothing, the import object
                                // was not valid and no exception was raised. That combination is
                                // reported as "impfileinvalid".
                                if (rsp == "")
                                {
                                    rsp = "impfileinvalid";
                                    getInstance().clickLog("impfile done. ext=" + fi.Extension + " rsp=" + rsp);
                                }
                            }
                            break;
                        }

                    case "do_impobj":
                        {
                            // The import runs on a thread-pool task so the GUI stays responsive.
                            // The command returns an empty reply at once, and the outcome reaches
                            // the page later through the GUI function "do_importDone" with "ok" or
                            // "error". importObject must have been filled by impfile first; if it
                            // is null, the task reports "error".
                            Task.Run(() =>
                            {
                                try
                                {
                                    importObject.DoImport(Argument, sii.encemail, new GUIManager.ProgressReport());
                                    guimanager.callGUIFunction("do_importDone", "ok");
                                }
                                catch (Exception exc)
                                {
                                    ErrorLogger.logError("handleCommand in GUICommandHandler Import File Task", "Command=" + Command, exc);
                                    guimanager.callGUIFunction("do_importDone", "error");
                                }
                            });
                            break;
                        }

                    // Copies a file the user picks into the user's local "tat" folder, named with
                    // a time stamp as its ID plus the original extension, for example
                    // 20240101120000.pdf-style names built from DataBase.getTimeStamp(). The reply
                    // is JSON with the original name and that ID, which delAtt, openAtt and
                    // getAttPath use later to find the copy.
                    case "addAtt":
                        {
                            Stream myStream = null;
                            var attDilaog = new OpenFileDialog();
                            attDilaog.InitialDirectory = Talremex.Database.GlobalData.MyDocumentsRenvavik;

                            // Attachments keep their last folder in the separate "latt" record, so
                            // picking an attachment does not move the folder used for imports and
                            // backups.
                            UsersData.loadData("latt", out string dialogData, sii.encemail);
                            if (dialogData != "")
                            {
                                try
                                {
                                    var dataDic = ser.Deserialize<Dictionary<string, string>>(dialogData);
                                    if (Directory.Exists(dataDic["lastdir"]))
                                    {
                                        attDilaog.InitialDirectory = dataDic["lastdir"];
                                    }
                                }
                                catch { }
                            }

                            attDilaog.FilterIndex = 0;
                            attDilaog.RestoreDirectory = false;

                            DialogResult res = attDilaog.ShowDialog();
                            if (res == DialogResult.OK)
                            {
                                try
                                {
                                    // OpenFile only checks that the file can be opened. The copy
                                    // itself uses File.Copy on the file name, and the using block
                                    // closes the stream.
                                    if ((myStream = attDilaog.OpenFile()) != null)
                                    {
                                        using (myStream)
                                        {
                                            var attid = DataBase.getTimeStamp();
                                            var attFile = new FileInfo(attDilaog.FileName);
                                            var dir = new DirectoryInfo(Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "tat\\"));
                                            if (!dir.Exists)
                                            {
                                                dir.Create();
                                            }
                                            var fileName = Path.Combine(dir.FullName, attid + attFile.Extension);
                                            var fileIn = attDilaog.FileName;
                                            // Overwrite is allowed, but with a time stamp as the
                                            // name a clash would only happen if two attachments
                                            // were added within the same time stamp.
                                            File.Copy(fileIn, fileName, true);
                                            var rspdic = new Dictionary<string, string>();
                                            rspdic.Add("name", attFile.Name);
                                            rspdic.Add("attid", attid);
                                            rsp = CBJSONSerializer.instance.Serialize(rspdic);
                                        }

                                        if (attDilaog.FileName != "")
                                        {
                                            var tmp = new Dictionary<string, string>();
                                            tmp["lastdir"] = new FileInfo(attDilaog.FileName).DirectoryName;
                                            dialogData = ser.Serialize(tmp);
                                            UsersData.saveData("latt", dialogData, sii.encemail);
                                        }
                                    }
                                    else
                                    {
                                        rsp = "invalid";
                                    }
                                    // Every path through this case ends in a break inside the try,
                                    // the catch or the else, because C# does not allow falling
                                    // through into the next case.
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    rsp = "invalid";
                                    getInstance().clickLog("addAt error: " + ex.Message);
                                    MessageBox.Show("Error: Could not read file. Original error: " + ex.Message);
                                    break;
                                }
                            }
                            else
                            {
                                rsp = "cancelled";
                                break;
                            }
                        }

                    case "delAtt":
                        {
                            // Argument is JSON with "name" (the original file name) and "attid".
                            // The path is rebuilt as tat\attid plus the extension of name,
                            // matching how addAtt named the copy. FileInfo.Delete does nothing
                            // when the file is already gone.
                            var delAtt = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(Argument);
                            var file = new FileInfo(delAtt["name"]);
                            string filepath = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "tat\\" + delAtt["attid"] + file.Extension);
                            var fileInfo = new FileInfo(filepath);
                            fileInfo.Delete();
                            break;
                        }

                    case "openAtt":
                        {
                            string name = Argument;
                            var dinfo = new DirectoryInfo(Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "tat"));
                            // Files are found by prefix: every name that starts with the ID
                            // matches, so the ID "123" would also match "1234.pdf". The first
                            // match is opened with its default program through Process.Start. If
                            // the folder does not exist, the reply is "notfound".
                            var attfiles = dinfo.Exists ? dinfo.GetFiles(name + "*.*") : null;
                            if (dinfo.Exists && attfiles != null && attfiles.Length > 0)
                            {
                                string file = attfiles[0].FullName;
                                var startInfo = new ProcessStartInfo();
                                startInfo.FileName = file;
                                Process.Start(startInfo);
                            }
                            else
                            {
                                rsp = "notfound";
                            }
                            break;
                        }

                    case "getAttPath":
                        {
                            string name = Argument;
                            var dinfo = new DirectoryInfo(Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "tat\\"));
                            // "root" returns the attachments folder path even if it does not exist
                            // yet, with single backslashes.
                            if (Argument == "root")
                            {
                                rsp = dinfo.FullName;
                            }
                            else if (!dinfo.Exists || Argument == "")
                            {
                                rsp = "notfound";
                            }
                            else
                            {
                                var attfiles = dinfo.GetFiles(name + "*.*");
                                if (dinfo.Exists && attfiles != null && attfiles.Length > 0)
                                {
                                    rsp = attfiles[0].FullName.Replace("\\", "\\\\");
                                }
                                else
                                {
                                    rsp = "notfound";
                                }
                            }
                            break;
                        }

                    case "checkEmail":
                        {
                            string emailbox = Argument;
                            // Argument names the mailbox to download. The false flag is passed
                            // through unchanged, and the reply stays empty.
                            EmailInbox.downloadUserEmail(sii ,emailbox, false);
                            break;
                        }

                    case "backup":
                        {
                            var saveDialog = new SaveFileDialog();
                            saveDialog.InitialDirectory = Talremex.Database.GlobalData.MyDocumentsRenvavik;
                            saveDialog.Filter = "Renvavik Backup File (*.gb)|*.gb";
                            saveDialog.FilterIndex = 0;
                            saveDialog.RestoreDirectory = false;
                            // The time stamp uses dots instead of colons because Windows does not
                            // allow ':' in file names.
                            saveDialog.FileName = "Renvavik Backup " + DateTime.Now.ToString("yyyy-MM-dd H.mm.ss") + ".gb";

                            UsersData.loadData("lif", out string dialogData, sii.encemail);
                            if (dialogData != "")
                            {
                                try
                                {
                                    var dataDic = ser.Deserialize<Dictionary<string, string>>(dialogData);
                                    if (Directory.Exists(dataDic["lastdir"]))
                                    {
                                        saveDialog.InitialDirectory = dataDic["lastdir"];
                                        saveDialog.DefaultExt = dataDic["lastext"];
                                    }
                                }
                                catch { }
                            }

                            DialogResult res = saveDialog.ShowDialog();
                            if (res == DialogResult.OK)
                            {
                                try
                                {
                                    // An existing file at the chosen path is deleted first so the
                                    // backup writes a new file. A failed delete is ignored, and
                                    // backup then has to deal with the old file.
                                    if (File.Exists(saveDialog.FileName))
                                    {
                                        File.Delete(saveDialog.FileName);
                                    }
                                }
                                catch { }
                                // The reply is whatever UserBackup.backup returns.
                                rsp = UserBackup.backup(saveDialog.FileName, sii);
                            }
                            // FileName was preset above, so this also runs when the dialog is
                            // cancelled. It replaces the whole "lif" record with only lastdir and
                            // lastext, so the import file bytes saved by chooseimpfile are dropped
                            // from it.
                            if(saveDialog.FileName != "")
                            {
                                var tmp = new Dictionary<string, string>();
                                tmp["lastdir"] = new FileInfo(saveDialog.FileName).DirectoryName;
                                tmp["lastext"] = saveDialog.DefaultExt;
                                dialogData = ser.Serialize(tmp);
                                UsersData.saveData("lif", dialogData, sii.encemail);
                            }
                            break;
                        }

                    case "restore":
                        {
                            Stream myStream = null;
                            var openDialog = new OpenFileDialog();
                            openDialog.InitialDirectory = Talremex.Database.GlobalData.MyDocumentsRenvavik;
                            openDialog.Filter = "Renvavik Backup File (*.gb)|*.gb";
                            openDialog.FilterIndex = 0;
                            openDialog.RestoreDirectory = false;

                            UsersData.loadData("lif", out string dialogData, sii.encemail);
                            if (dialogData != "")
                            {
                                try
                                {
                                    var dataDic = ser.Deserialize<Dictionary<string, string>>(dialogData);
                                    if (Directory.Exists(dataDic["lastdir"]))
                                    {
                                        openDialog.InitialDirectory = dataDic["lastdir"];
                                        openDialog.DefaultExt = dataDic["lastext"];
                                    }
                                }
                                catch { }
                            }

                            DialogResult res = openDialog.ShowDialog();
                            if (res == DialogResult.OK)
                            {
                                // OpenFile only checks that the chosen file can be opened before
                                // the restore reads it by name. The reply is whatever restore
                                // returns, and "invalid" when the dialog was cancelled.
                                if ((myStream = openDialog.OpenFile()) != null)
                                {
                                    rsp = UserBackup.restore(openDialog.FileName, sii);
                                }
                            }
                            else
                            {
                                rsp = "invalid";
                            }
                            getInstance().clickLog("restore done - " + rsp);

                            // After a cancel the file name is normally empty, so the "lif" record
                            // is only rewritten when a file was chosen.
                            if(openDialog.FileName != "")
                            {
                                var tmp = new Dictionary<string, string>();
                                tmp["lastdir"] = new FileInfo(openDialog.FileName).DirectoryName;
                                tmp["lastext"] = openDialog.DefaultExt;
                                dialogData = ser.Serialize(tmp);
                                UsersData.saveData("lif", dialogData, sii.encemail);
                            }
                            break;
                        }

                    case "autorecovery":
                        {
                            // The dialog starts in the emergency-backup folder kept by UserBackup
                            // for this user, and the chosen file is restored with
                            // restore_emergency_backup instead of restore.
                            string emergdir = UserBackup.getEmergencyBackupsPath(sii);
                            Stream myStream = null;
                            var openDialog = new OpenFileDialog();
                            openDialog.InitialDirectory = emergdir;
                            if (openDialog.ShowDialog() == DialogResult.OK)
                            {
                                if ((myStream = openDialog.OpenFile()) != null)
                                {
                                    rsp = UserBackup.restore_emergency_backup(openDialog.FileName, sii);
                                }
                            }
                            else
                            {
                                rsp = "invalid";
                            }
                            break;
                        }

                    case "startAutoDownload":
                        {
                            // Used by the process started through BackgroundAutoDownload. It signs
                            // in the last saved user without any input, opens the GUI for that
                            // user and starts playback. The reply is "ok" only when playback
                            // actually started.
                            FFUser.signInInfo user_sii = null;
                            try
                            {
                                // "lu" holds the serialized sign-in data of the last user. It is
                                // read without a user key because it is not tied to one user's
                                // data.
                                UsersData.loadData("lu", out string lastuser);

                                if (lastuser == "")
                                {
                                    rsp = "nolastuser";
                                    break;
                                }
                                else
                                {
                                    user_sii = ser.Deserialize<FFUser.signInInfo>(lastuser);
                                    FFUser.Token newtoken = FFUser.signIn(user_sii);
                                    // An invalid token ends the run with "invalid" and clears the
                                    // background flag, so another BackgroundAutoDownload can start
                                    // later.
                                    if (!newtoken.isValid() || user_sii == null)
                                    {
                                        _autodownloading_inbackground = false;
                                        rsp = "invalid";
                                        break;
                                    }
                                }

                                _autodownloading_inbackground = true;
                                // The field sii is replaced before initUser, so user setup and
                                // everything the playback loads work on this user's database.
                                sii = user_sii;
                                this.setTitle();
                                initUser(null, true);
                                Program.form1.maximizeInForm();

                                string play_log = "";
                                _autodownloading_arg = Argument;
                                // "all", "" and "scheduled" play every stored website. Anything
                                // else is a comma-separated list of docids, and only the first is
                                // used: "d1,d2" plays d1 only.
                                if (Argument == "all" || Argument == "" || Argument == "scheduled")
                                {
                                    handleCommand("playAllSequences", "", out play_log);
                                }
                                else
                                {
                                    string[] docIDs_inline = Argument.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                    var whDic = new Dictionary<string, object>();
                                    whDic.Add("docid", docIDs_inline[0]);
                                    var dbCommands = UsersData.getDBCommands(sii.encemail);
                                    var tbl = dbCommands.db.SelectWhere("moneywebsites", whDic);
                                    if (tbl != null && tbl.Rows.Count != 0)
                                    {
                                        var website = new MoneyWebSite(tbl.Rows[0], sii);

                                        // Account statuses are cleared before the run so the
                                        // statuses shown come only from this download.
                                        website.clearAccountsStatus();

                                        // Runs through playSequence with the serialized website.
                                        // For a website that is not public, playSequence selects
                                        // rows by domain, so every stored site with that domain is
                                        // played.
                                        handleCommand("playSequence", ser.Serialize(website), out play_log);
                                    }
                                }
                                // "running" is what playSequence and playAllSequences return when
                                // playback began. Any other reply, such as "empty" when there are
                                // no websites, ends the background run with an empty reply.
                                if (play_log == "running")
                                {
                                    rsp = "ok";
                                }
                                else
                                {
                                    _autodownloading_inbackground = false;
                                    rsp = "";
                                }
                            }
                            catch (Exception ex)
                            {
                                _autodownloading_inbackground = false;
                                Talremex.Scheduler.ErrorLogger.logError("handleCommand in GUICommandHandler", "Command=" + Command, ex);
                                rsp = "";
                            }
                            break;
                        }

                    // Starts an unattended download for a connection described in Argument, which
                    // is AES-encrypted JSON. The decrypted dictionary is kept in robot_connection,
                    // where playRobotAutoDownload later reads domain, login, docid and logintest.
                    // It must contain clientID, uid and domain. Decryption and parsing run before
                    // the inner try, so their failures end in the outer "error" reply.
                    case "startRobotAutoDownload":
                        {
                            this.robot_autodownloading = true;
                            string jsrc = Crypto.DecryptStringAES(Argument, "ROBOT_CONNECTION_KEY");
                            this.robot_connection = CBJSONSerializer.instance.Deserialize<Dictionary<string, object>>(jsrc);
                            FFUser.signInInfo user_sii = null;

                            try
                            {
                                if (!this.robot_connection.ContainsKey("src"))
                                {
                                    // A missing "src" gets the default "nd" so later readers can
                                    // rely on the key being present.
                                    this.robot_connection["src"] = "nd";
                                }
                                user_sii = new FFUser.signInInfo();
                                // The user is identified as clientID and uid joined by a
                                // backslash, and the clientID is also stored on its own. The token
                                // from signIn is not checked here.
                                user_sii.email = this.robot_connection["clientID"].ToString() + "\\" + this.robot_connection["uid"].ToString();
                                user_sii.clientID = this.robot_connection["clientID"].ToString();
                                FFUser.Token newtoken = FFUser.signIn(user_sii);

                                sii = user_sii;
                                this.setTitle();
                                initUser(null, true);
                                Program.form1.maximizeInForm();

                                string play_log = "";
                                // Fetches the public sequences for the connection's domain. When
                                // there are any, playRobotAutoDownload runs right away through
                                // hcmd and this reply stays empty. With none the reply is "ok" and
                                // nothing is played.
                                string public_sequences = this.getPublicSeqs(this.robot_connection["domain"].ToString(), out play_log, "", true);
                                if (public_sequences.Length > 0)
                                {
                                    string rspstr = "";
                                    this.hcmd("playRobotAutoDownload", public_sequences, out rspstr);
                                }
                                else
                                {
                                    rsp = "ok";
                                }
                            }
                            catch (Exception ex)
                            {
                                _autodownloading_inbackground = false;
                                Talremex.Scheduler.ErrorLogger.logError("handleCommand in GUICommandHandler", "Command=" + Command, ex);
                                rsp = "";
                            }

                            break;
                        }

                    case "playRobotAutoDownload":
                        {
                            try
                            {
                                // An empty sequence list ends the unattended run at once.
                                if (Argument == "")
                                {
                                    Program.finish_autodownload(null);
                                    return;
                                }
                                string play_log = "";
                                MoneyWebSite wb_inn = new MoneyWebSite();
                                wb_inn.domain = this.robot_connection["domain"].ToString();
                                // The "login" entry is decrypted with the connection's docid as
                                // the key. It is a list of login groups, each a list of field
                                // dictionaries.
                                var loginDic = CBJSONSerializer.instance.Deserialize<List<List<Dictionary<string, object>>>>(Crypto.DecryptStringAES(this.robot_connection["login"].ToString(), this.robot_connection["docid"].ToString()));

                                int loginNumber = -1;
                                string loginSer = "";
                                // Picks the first login group that has a field with a "value" key.
                                // With three groups where only the second has a value, loginNumber
                                // ends at 1. If no group has a value, loginNumber ends at the last
                                // index and loginSer stays "". Only an empty list leaves -1, which
                                // breaks out below.
                                foreach (var loginitem in loginDic)
                                {
                                    loginNumber++;
                                    bool found = false;
                                    foreach (var fielditem in loginitem)
                                    {
                                        if (fielditem.ContainsKey("value"))
                                        {
                                            loginSer = CBJSONSerializer.instance.Serialize(loginitem);
                                            found = true;
                                            break;
                                        }
                                    }
                                    if (found)
                                        break;
                                }

                                if (loginNumber < 0)
                                    break;
                                wb_inn.loginNum = loginNumber.ToString();
                                wb_inn.setCredentialsAndLoginuser(loginSer, sii);
                                wb_inn.setPublicSequences(Argument, sii);
                                
                                // In login-test mode the sequence only has to log in. When
                                // playback completes, the login status, in lower case, becomes the
                                // download status and Aggregator.finish_autodownload ends the run.
                                // The website is not saved in this branch.
                                if (this.robot_connection.ContainsKey("logintest") && (bool)this.robot_connection["logintest"])
                                {
                                    this.websiteNumber = 0;
                                    this.sequence = new WebMacroSequence(wb_inn.sequence, true);
                                    this.website_play = wb_inn;
                                    this.website_play.sequence = this.sequence;
                                    this.sequence.onPlayCompleted += delegate (Object sender, EventArgs e)
                                    {
                                        var status = this.website_play.sequence.status_login.ToString().ToLower();
                                        this.website_play.wm_dwnstatus.status = status;
                                        Talremex.Agg.Aggregator.finish_autodownload(this.website_play, "");
                                    };
                                    this.account_last = null;
                                    // Any current playback is stopped and the browser reset before
                                    // the new sequence plays, so actions from an earlier run
                                    // cannot carry on into this one.
                                    Program.form1.contoBrowser1.webMacroInteraction.stop_playing();
                                    Program.form1.contoBrowser1.reset();
                                    Program.form1.contoBrowser1.webMacroInteraction.play(this.sequence, true);
                                    
                                    rsp = "ok";
                                    break;
                                }
                                else
                                {
                                    // Otherwise the website is saved, and its row is reloaded by
                                    // docid into websTable, the table sequence_onPlayCompleted
                                    // walks through.
                                    wb_inn.save(sii);

                                    var whDic = new Dictionary<string, object>();
                                    whDic.Add("docid", wb_inn.docid);
                                    var dbCommands = UsersData.getDBCommands(sii.encemail);
                                    this.websTable = dbCommands.db.SelectWhere("moneywebsites", whDic);
                                    if (this.websTable != null && this.websTable.Rows.Count != 0)
                                    {
                                        var website = new MoneyWebSite(this.websTable.Rows[0], sii);
                                        website.clearAccountsStatus();

                                        // Resetting websiteNumber to -1 and calling the completion
                                        // handler by hand starts the playback loop at the first
                                        // row of websTable, the same way playSequence does.
                                        this.websiteNumber = -1;
                                        this.sequence = null;
                                        this.downloadedNewTransactions = 0;
                                        this.website_play = null;
                                        this.sequence_onPlayCompleted(null, null);
                                        rsp = "ok";
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                Program.finish_autodownload(null);
                                return;
                            }
                            break;
                        }

                    case "getLastUser":
                        {
                            try
                            {
                                // Returns the clientID when the saved user has one, otherwise the
                                // email. A missing record or a record that cannot be read gives
                                // "".
                                UsersData.loadData("lu", out string lastuser, "");
                                FFUser.signInInfo in_sii = ser.Deserialize<FFUser.signInInfo>(lastuser);
                                if (!string.IsNullOrEmpty(in_sii.clientID))
                                {
                                    rsp = in_sii.clientID;
                                }
                                else
                                {
                                    rsp = in_sii.email;
                                }
                            }
                            catch (Exception ex)
                            {
                                rsp = "";
                            }
                            break;
                        }

                    case "getPlan":
                        {
                            if (sii == null) break;
                            // The server is always asked for the current plan. With Argument
                            // "wait" the page waits for handleServerResponse. Otherwise it gets
                            // the plan stored locally right away, which may be older than the
                            // server's answer.
                            server.sendCommand("getPlan", jsonSerializer.Serialize(sii), handleServerResponse, -1);
                            if (Argument == "wait")
                            {
                                rsp = "wait";
                                break;
                            }
                            else
                            {
                                var dbCommands = UsersData.getDBCommands(sii.encemail);
                                var whDic = new Dictionary<string, object>();
                                whDic.Add("label", "plan");
                                var tbl = dbCommands.db.SelectWhere("userPlan", whDic);
                                // The local plan is the "value" column of the userPlan row
                                // labelled "plan". Without that row the reply stays empty.
                                if (tbl != null && tbl.Rows != null && tbl.Rows.Count > 0 && tbl.Columns != null && tbl.Columns.Contains("value") && tbl.Rows[0]["value"] != null)
                                {
                                    string jsonplan = tbl.Rows[0]["value"].ToString();
                                    // The reply is the plan JSON as setPlan_daysleft returns it. A
                                    // "signupdate" field in the plan is also copied into the user
                                    // settings.
                                    rsp = this.setPlan_daysleft(jsonplan);

                                    var dic = new Dictionary<string, string>();
                                    dic = ser.Deserialize<Dictionary<string, string>>(jsonplan);
                                    if (dic.ContainsKey("signupdate"))
                                    {
                                        UpdateUserSetting(dbCommands, "signupdate", dic["signupdate"], false, false);
                                    }

                                }
                            }
                            break;
                        }

                    case "payNow":
                    case "subscDtl":
                        {
                            // The encrypted email is escaped with the program's own escaping
                            // before it goes into the query, and the whole URL is escaped again.
                            // The reply is the URL even if opening it fails, in which case the
                            // failure goes to reportError.
                            string pay_url = ServerConection.getBaseURL() + "store?customer_ref=" + Tools.FFFiles.URLParameterCustomEscape(sii.encemail) + "&inv=" + sii.inv;
                            pay_url = Uri.EscapeUriString(pay_url);
                            Argument = pay_url;
                            rsp = pay_url;
                            string rsptemp = pay_url;
                            try
                            {
                                handleCommand("browseTo", pay_url, out rsptemp);
                            }
                            catch (Exception ex)
                            {
                                reportError("payNow error: " + ex.Message);
                            }
                            break;
                        }

                    case "LearnMore":
                        {
                            string learnmore_url = "https://www.moneyapp.example/intl/en/Default.aspx";
                            learnmore_url = Uri.EscapeUriString(learnmore_url);
                            Argument = learnmore_url;
                            string rsptemp = "";
                            // Opens a fixed page in the browser through browseTo. The reply stays
                            // empty.
                            handleCommand("browseTo", learnmore_url, out rsptemp);
                            break;
                        }

                    case "getLanguages":
                        {
                            UsersData.loadData("lu", out string lastuser);
                            if (lastuser == "")
                            {
                                try
                                {
                                    // With no saved user, the reply lists the two-letter codes of
                                    // the installed keyboard languages, each followed by a comma,
                                    // for example "en,fr,". With a saved user it is that user's
                                    // stored "language" setting.
                                    foreach (InputLanguage lang in InputLanguage.InstalledInputLanguages)
                                    {
                                        rsp += lang.Culture.TwoLetterISOLanguageName + ",";
                                    }
                                }
                                catch (Exception)
                                { }
                            }
                            else if (lastuser != "")
                            {
                                FFUser.signInInfo in_sii = ser.Deserialize<FFUser.signInInfo>(lastuser);
                                DataBaseCommands dbCommands = UsersData.getDBCommands(in_sii.encemail);
                                rsp = GetUserSetting(dbCommands, "language");
                            }
                            break;
                        }

                    case "signIn":
                        {
                            // Keeps the sign-in data in sii_temp. It only becomes sii after a
                            // valid token, so a failed attempt leaves the current user in place.
                            sii_temp = jsonSerializer.Deserialize<FFUser.signInInfo>(Argument);
                            sii_temp.email = sii_temp.email.ToLower();
                            // Without "remember me" and with no password, the request is treated
                            // as a password recovery with the same Argument.
                            if (!sii_temp.rmb && (sii_temp.pass == "" || sii_temp.pass == null))
                            {
                                goto case "recoverSignInPass";
                            }
                            FFUser.Token newtoken = null;
                            try
                            {
                                // The local sign-in is tried first. Any exception counts as no
                                // token, and the server is asked instead.
                                newtoken = FFUser.signIn(sii_temp);
                            }
                            catch { }

                            if (newtoken != null && newtoken.isValid())
                            {
                                sii = sii_temp;
                                // The token carries "syncAllowed" when the user setting syncchk is
                                // "true", compared without regard to case.
                                bool syncchk = GetUserSetting("syncchk").ToLower() == "true";
                                newtoken.sync = syncchk ? "syncAllowed" : "";

                                rsp = jsonSerializer.Serialize(newtoken);
                                this.setTitle();
                                sii_temp.os = Program.getOSInfo();
                                sii_temp.ver = "3.1.2.2 ";
                                sii_temp.mid = getMachineID();
                                // After a local sign-in the server is told about it, with OS,
                                // version and machine ID. No answer is waited for, since the reply
                                // already holds the token JSON.
                                server.sendCommand("signIn", jsonSerializer.Serialize(sii_temp), handleServerResponse, -1);
                                initUser(null, true);
                                var dbCommands = UsersData.getDBCommands(sii_temp.encemail);
                                UpdateUserSetting(dbCommands, "ver", "3.1.2.2 ", false, true);
                            }
                            else if (!server.sendCommand("signIn", jsonSerializer.Serialize(sii_temp), handleServerResponse, resp_num))
                            {
                                break;
                            }
                            else
                            {
                                rsp = "wait";
                            }

                            break;
                        }

                    case "signUp":
                        {
                            rsp = "wait";
                            sii_temp = jsonSerializer.Deserialize<FFUser.signInInfo>(Argument);
                            sii_temp.email = sii_temp.email.ToLower();
                            sii_temp.os = Program.getOSInfo();
                            sii_temp.ver = "3.1.2.2 ";
                            sii_temp.mid = getMachineID();
                            sii_temp.country = country;
                            FFUser.signInInfo old_sii = getLastUserSii();
                            if (old_sii != null)
                            {
                                // fsu is turned off when another user has already signed in on
                                // this machine. The request is sent under the command's own name,
                                // and the reply is "wait".
                                sii_temp.fsu = false;
                            }
                            FFUser.initSII(sii_temp);
                            server.sendCommand(Command, jsonSerializer.Serialize(sii_temp), handleServerResponse, resp_num);

                            break;
                        }

                    case "signOut":
                        {
                            if (sii != null)
                            {
                                // remember-me is cleared and initUser is called with the user
                                // before sii is cleared, so the user's stored sign-in no longer
                                // signs in by itself.
                                sii.rmb = false;
                                initUser(sii, true);
                            }
                            sii = null;
                            this.setTitle();
                            Program.form1.hideContobrowser();
                            break;
                        }

                    case "recoverSignInPass":
                        {
                            rsp = "wait";
                            // The recovery, code check and new-password steps pass Argument
                            // straight to the server and reply "wait", with the answer arriving
                            // through handleServerResponse tagged with resp_num.
                            server.sendCommand("recoverSignInPass", Argument, handleServerResponse, resp_num);
                            break;
                        }

                    case "recoveryCode":
                        {
                            rsp = "wait";
                            server.sendCommand("recoveryCode", Argument, handleServerResponse, resp_num);
                            break;
                        }

                    case "setNewSignInPass":
                        {
                            rsp = "wait";
                            server.sendCommand("setNewSignInPass", Argument, handleServerResponse, resp_num);
                            break;
                        }

                    case "changePassword":
                        {
                            FFUser.signInInfo inn_sii = jsonSerializer.Deserialize<FFUser.signInInfo>(Argument);
                            inn_sii.email = inn_sii.email.ToLower();
                            // The email is lowercased and initSII is called before changePassword,
                            // the same steps signUp takes, so the data has the same form. The
                            // reply stays empty.
                            FFUser.initSII(inn_sii);
                            this.changePassword(inn_sii);
                            break;
                        }

                    case "exit":
                        {
                            // This local sii is the last saved user and hides the sii field inside
                            // this block. When that user is missing or not remembered, the sign-in
                            // page is loaded before the program quits, so it appears on the next
                            // start.
                            FFUser.signInInfo sii = getLastUserSii();
                            if (sii == null || !sii.rmb)
                            {
                                guimanager.loadEmbededPage("default\\signin.htm");
                            }
                            this.setTitle();
                            Program.form1.hideContobrowser();
                            Program.form1.Quit();
                            return;
                        }

                    case "browseTo":
                        {
                            string url_out = Argument;

                            // Text not starting with "http" (which also covers "https") is sent to
                            // Google search, for example "my bank" becomes a search URL with the
                            // escaped words.
                            if (!url_out.StartsWith("http"))
                            {
                                url_out = "http://www.google.com/search?q=" + FFHTML.GoogleURLEscape(url_out);
                            }
                            try
                            {
                                Process.Start(url_out);
                            }
                            catch (Exception)
                            {
                                // If the shell cannot open the URL, the default browser's program
                                // is started with the URL as its argument. The reply is the URL
                                // that was opened.
                                Process.Start(FFHTML.GetDefaultBrowserPath(), url_out);
                            }
                            rsp = url_out;

                            break;
                        }

                    case "Invite":
                        {
                                string[] argParts = Argument.Split(new string[] { "," }, StringSplitOptions.None);
                                // Argument is "prefix,plan", for example "en/,gold" gives base URL
                                // + "en/invite?s=" + encemail + "&t=vi&plan=gold". Without a
                                // comma, argParts[1] throws and the reply is "error".
                                string url = ServerConection.getBaseURL() + argParts[0] + "invite?s=" + sii.encemail + "&t=vi&plan=" + argParts[1];
                                Process.Start(url);
                                rsp = url;
                                break;
                        }


                    case "syncDataGlobal":
                        {
                            // "wait" is set only when the request was sent; the += works like =
                            // here because rsp is still empty.
                            if (!server.sendCommand(Command, Argument, handleServerResponse, resp_num))
                            {
                                break;
                            }
                            rsp += "wait";
                            break;
                        }

                    case "showWebBrowser":
                        {
                            Program.form1.showContobrowser(Argument);
                            break;
                        }

                    case "hideWebBrowser":
                        {
                            Program.form1.hideContobrowser();
                            break;
                        }

                    case "openURL":
                        {
                            // Puts the browser in recording mode and clears the server and
                            // playback sequences before navigating. Unlike impfile, it keeps
                            // sequence and website, so a recording already in progress continues.
                            Program.form1.contoBrowser1.webMacroInteraction.browsingMode = WebMacroInteraction.BrowsingMode.Recording;
                            Program.form1.contoBrowser1.webMacroInteraction.FirstNonSearchEngineURL = "";
                            this.go_sequence = null;
                            this.server_sequence = null;
                            this.websiteNumber = -1;
                            Program.form1.contoBrowser1.GoTo(Argument, "");
                            break;
                        }

                    case "openURL_finished":
                        {
                            // Only hides the browser pane; macro and website state are left as
                            // they are.
                            Program.form1.hideContobrowser();
                            break;
                        }

                    case "Autologin":
                        {
                            // Any playing sequence is stopped and all tabs closed before the
                            // stored website is loaded, so two playbacks never share the browser.
                            if (this.sequence != null)
                            {
                                this.sequence.stopPlaying();
                            }

                            Program.form1.contoBrowser1.CloseAllBrowserTabs();
                            
                            Program.form1.contoBrowser1.webMacroInteraction.browsingMode = WebMacroInteraction.BrowsingMode.Recording;
                            Program.form1.contoBrowser1.webMacroInteraction.FirstNonSearchEngineURL = "";
                            this.go_sequence = null;
                            this.server_sequence = null;
                            WrapperDate.resetOptimizations();

                            var whDic = new Dictionary<string, object>();
                            // Argument is "docid", "docid,autologin" or "docid,<other mode>". Only
                            // the first two replay the stored login.
                            string[] argParts = Argument.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                            whDic.Add("docid", argParts[0]);
                            var dbCommands = UsersData.getDBCommands(sii.encemail);
                            this.websTable = dbCommands.db.SelectWhere("moneywebsites", whDic);
                            if (this.websTable != null && this.websTable.Rows.Count > 0)
                            {
                                this.website_play = new MoneyWebSite(this.websTable.Rows[0], sii);
                                this.website = null;
                                // go_sequence is set here and stays set. setWebSequence reads it
                                // as a sign that an existing website is being edited rather than a
                                // new one recorded.
                                this.go_sequence = this.website_play.sequence;
                                if (go_sequence != null && go_sequence.Lenght > 0)
                                {
                                    if (argParts.Length == 1 || argParts[1] == "autologin")
                                    {
                                        this.websiteNumber = 0;
                                        // Plays a copy of the stored sequence.
                                        // sequence_onLoginCompleted and the progress handlers are
                                        // attached before play starts so no event is missed. The
                                        // reply "just_login" tells the page only a login is
                                        // running.
                                        this.sequence = new WebMacroSequence(this.go_sequence, true);
                                        this.sequence.onPlayCompleted += this.sequence_onLoginCompleted;
                                        this.sequence.onPausePlaying += this.sequence_onProgess;
                                        this.sequence.onProgess += this.sequence_onProgess;
                                        this.account_last = null;
                                        Program.form1.contoBrowser1.webMacroInteraction.stop_playing();
                                        Program.form1.contoBrowser1.reset();
                                        Program.form1.contoBrowser1.webMacroInteraction.play(this.sequence, true);
                                        rsp = "just_login";
                                        break;
                                    }
                                    
                                }

                                // In other modes, or when the stored sequence is empty, the
                                // sequence is copied but not played. The browser opens the site's
                                // URL, or its domain when no URL is stored, and the page receives
                                // "playDone" with "go".
                                this.go_sequence = this.website_play.sequence;
                                this.sequence = new WebMacroSequence(this.go_sequence, true);
                                this.websiteNumber = -1;
                                if (this.website_play.url != "")
                                {
                                    Program.form1.contoBrowser1.GoTo(this.website_play.url, "");
                                }
                                else
                                {
                                    Program.form1.contoBrowser1.GoTo(this.website_play.domain, "");
                                }
                                guimanager.callGUIFunction("playDone", "go");
                            }

                            break;
                        }

                    case "delWebsite":
                        {
                            MoneyWebSite.delete(Argument, sii);
                            break;
                        }

                    case "web_back":
                        {
                            // Back() returns true when the browser actually went back. Only then,
                            // and only while recording, is the step added to the recorded sequence
                            // so playback repeats it.
                            if (Program.form1.contoBrowser1.Back() && Program.form1.contoBrowser1.webMacroInteraction.browsingMode == WebMacroInteraction.BrowsingMode.Recording)
                            {
                                Program.form1.contoBrowser1.webMacroInteraction.sequence.addWebMacroUserAction(new WebMacroAction(null, WebMacroAction.ActionTypes.Back));
                            }
                            this.updateWebTabs(null, null);

                            break;
                        }

                    case "web_fwd":
                        {
                            // Same rule as web_back: a forward step is recorded only when the
                            // browser moved and recording is on.
                            if (Program.form1.contoBrowser1.Fwd() && Program.form1.contoBrowser1.webMacroInteraction.browsingMode == WebMacroInteraction.BrowsingMode.Recording)
                            {
                                Program.form1.contoBrowser1.webMacroInteraction.sequence.addWebMacroUserAction(new WebMacroAction(null, WebMacroAction.ActionTypes.Fwrd));
                            }
                            this.updateWebTabs(null, null);

                            break;
                        }

                    case "web_home":
                        {
                            Program.form1.contoBrowser1.Home();
                            this.updateWebTabs(null, null);

                            break;
                        }

                    case "web_refresh":
                        {
                            Program.form1.contoBrowser1.URLRefresh();
                            this.updateWebTabs(null, null);

                            break;
                        }

                    case "web_close":
                        {
                            // The reply is the number of tabs left: "0" when the last or only tab
                            // was closed.
                            if (Program.form1.contoBrowser1.webMacroInteraction.webtabs.Count <= 1)
                            {
                                Program.form1.contoBrowser1.CloseCurrentBrowserTab();
                                rsp = "0";
                            }
                            else
                            {
                                Program.form1.contoBrowser1.CloseCurrentBrowserTab();
                                int count = Program.form1.contoBrowser1.webMacroInteraction.webtabs.Count;
                                rsp = count.ToString();
                            }
                            // Closing the last tab during playback cancels the sequence, since it
                            // has no page left to act on.
                            if (rsp == "0" && Program.form1.contoBrowser1.webMacroInteraction.browsingMode == WebMacroInteraction.BrowsingMode.Playing && this.sequence != null)
                            {
                                this.sequence.cancelPlaying();
                            }
                            if (rsp != "0")
                            {
                                // -1 is the same value web_tabchange passes for an argument that
                                // is not a number.
                                Program.form1.contoBrowser1.changeTab(-1);
                            }
                            this.updateWebTabs(null, null);
                            break;
                        }

                    case "web_tabchange":
                        {
                            int tabNum = -1;
                            if (int.TryParse(Argument, out tabNum))
                            {
                                Program.form1.contoBrowser1.changeTab(tabNum);
                            }
                            else
                            {
                                Program.form1.contoBrowser1.changeTab(-1);
                            }
                            break;
                        }

                    case "web_close_all":
                        {
                            Program.form1.contoBrowser1.CloseAllBrowserTabs();
                            if (this.sequence != null)
                            {
                                this.sequence.cancelPlaying();
                            }
                            Program.form1.contoBrowser1.webMacroInteraction.stop_playing();
                            // Clears the background flag too, so a new BackgroundAutoDownload is
                            // not blocked by a run that was just stopped.
                            this._autodownloading_inbackground = false;
                            break;
                        }


                    case "web_zoomin":
                        {
                            // web_zoomin passes false and web_zoomout passes true to Zoom.
                            Program.form1.contoBrowser1.Zoom(false);
                            this.updateWebTabs(null, null);
                            break;
                        }

                    case "web_zoomout":
                        {
                            Program.form1.contoBrowser1.Zoom(true);
                            this.updateWebTabs(null, null);
                            break;
                        }

                    case "findFinancialData":
                        {
                            if (Program.form1.contoBrowser1.webMacroInteraction.wrapper != null)
                            {
                                // Old highlights are removed from every table (-1) before a new
                                // search.
                                Program.form1.contoBrowser1.webMacroInteraction.wrapper.clearHighLightFinancialData(-1);
                            }
                            string impAccType = "";
                            bool isfileimp = false;
                            if (Argument != "")
                            {
                                // Argument is optional JSON. imptblbtn and imptblinstr are written
                                // to static WebWrapper fields, so they apply to every wrapper
                                // created afterwards. isfileimp accepts "True" or "true"; any
                                // other value leaves it false.
                                var dic = jsonSerializer.Deserialize<Dictionary<string, string>>(Argument);
                                if (dic.ContainsKey("impAccType"))
                                {
                                    impAccType = dic["impAccType"];
                                }
                                if (dic.ContainsKey("imptblbtn"))
                                {
                                    WebWrapper.impbtntxt = dic["imptblbtn"];
                                }
                                if (dic.ContainsKey("imptblinstr"))
                                {
                                    WebWrapper.imptblinstr = dic["imptblinstr"];
                                }
                                if (dic.ContainsKey("isfileimp"))
                                {
                                    bool.TryParse(dic["isfileimp"], out isfileimp);
                                }
                            }

                            WrapperDate.resetOptimizations();
                            // For a file import, the rows that impfile parsed from the HTML file
                            // are given to the search instead of scanning the page.
                            if (isfileimp && this.importObject != null && this.importObject.rawRows != null && this.importObject.rawRows.Count > 0)
                            {
                                Program.form1.contoBrowser1.webMacroInteraction.findFinancialData(impAccType, this.importObject.rawRows);
                            }
                            else
                            {
                                Program.form1.contoBrowser1.webMacroInteraction.findFinancialData(impAccType, null);
                            }
                            if (Program.form1.contoBrowser1.webMacroInteraction.wrapper != null)
                            {
                                // When the search found no table, an error report with the page
                                // HTML and a screen capture is sent through the reportError case.
                                if (Program.form1.contoBrowser1.webMacroInteraction.wrapper.dataTables.Count == 0)
                                {
                                    var bapub = new Dictionary<string, object>();
                                    bapub["sendHtml"] = "True";
                                    bapub["str"] = "code generated - noDataTableFound at findFinancialData";
                                    string rspstrpub = "";
                                    getInstance().handleCommand("reportError", ser.Serialize(bapub), out rspstrpub);
                                }
                            }
                            break;
                        }

                    case "clearHighLight":
                        {
                            if (Program.form1.contoBrowser1.webMacroInteraction.wrapper == null)
                            {
                                break;
                            }
                            Program.form1.contoBrowser1.webMacroInteraction.wrapper.clearHighLightFinancialData(-1);
                            break;
                        }

                    case "getBillingDates":
                        {
                            WebWrapper wrapper = Program.form1.contoBrowser1.webMacroInteraction.wrapper;
                            if (wrapper == null || wrapper.dataTables.Count == 0)
                            {
                                break;
                            }
                            var ftbwrapper = (WrapperFinancialTable)wrapper.dataTables[0];
                            ftbwrapper.billingDates = new List<WebData>();
                            // Dates are read from the current page's DOM into the first table's
                            // list. The same list object is then given to every table, so a later
                            // change through one table is seen by all. Every entry must be a
                            // WrapperFinancialTable, or the cast throws and the reply is "error".
                            ftbwrapper.getDocumentDates((mshtml.HTMLDocument)Program.form1.contoBrowser1.currentBrowser.Document.DomDocument, ref ftbwrapper.billingDates);
                            rsp = ser.Serialize(ftbwrapper.billingDates);
                            foreach (var dt in wrapper.dataTables)
                            {
                                ((WrapperFinancialTable)dt).billingDates = ftbwrapper.billingDates;
                            }

                            break;
                        }

                    case "getAmountsFromPage":
                        {
                            WebWrapper wrapper = Program.form1.contoBrowser1.webMacroInteraction.wrapper;
                            if (wrapper == null || wrapper.dataTables.Count == 0)
                            {
                                break;
                            }
                            var ftbwrapper = (WrapperFinancialTable)wrapper.dataTables[0];
                            ftbwrapper.billingAmounts = new List<WebData>();
                            // Unlike billing dates, the amounts found on the page are stored only
                            // on the first table. The reply is that list serialized.
                            ftbwrapper.getDocumentAmounts((mshtml.HTMLDocument)Program.form1.contoBrowser1.currentBrowser.Document.DomDocument, ref ftbwrapper.billingAmounts);
                            rsp = ser.Serialize(((WrapperFinancialTable)wrapper.dataTables[0]).billingAmounts);
                            break;
                        }

                    case "addFinancialData":
                        {
                            getInstance().clickLog("addFinancialData 1");
                            this.addFinancialData(Argument, false);
                            break;
                        }

                    case "skipFinancialData":
                        {
                            WebWrapper wrapper = Program.form1.contoBrowser1.webMacroInteraction.wrapper;
                            if (wrapper == null)
                            {
                                break;
                            }
                            int accNum = -1;
                            // Argument is the index of a table. Its highlight is cleared before
                            // the range check, and an index outside dataTables stops there.
                            if (!int.TryParse(Argument, out accNum))
                            {
                                break;
                            }
                            Program.form1.contoBrowser1.webMacroInteraction.wrapper.clearHighLightFinancialData(accNum);
                            if (accNum >= wrapper.dataTables.Count || accNum < 0)
                            {
                                break;
                            }
                            WrapperFinancialTable ibt = (WrapperFinancialTable)wrapper.dataTables[accNum];
                            if (ibt == null)
                            {
                                break;
                            }
                            // The table is emptied in place instead of being removed from
                            // dataTables, so the indexes of the other tables do not shift.
                            if (ibt.rows != null)
                            {
                                ibt.rows.Clear();
                            }
                            if (ibt.columns != null)
                            {
                                ibt.columns.Clear();
                            }
                            ibt.headerRow = null;
                            ibt.accountID = "";
                            break;
                        }

                    case "highLightFinancialData":
                        {
                            if (Program.form1.contoBrowser1.webMacroInteraction.wrapper == null)
                            {
                                break;
                            }
                            // Argument is "index_outerHTML". Because it is split on every '_',
                            // outerHTML keeps only the text up to the next underscore: "2_<td_x>"
                            // gives index 2 and "<td". A non-numeric index throws in
                            // Convert.ToInt16 and the reply is "error".
                            string[] argParts = Argument.Split(new[] { "_" }, StringSplitOptions.None);
                            string outerHTML = "";
                            if (argParts.Length > 1)
                            {
                                outerHTML = argParts[1];
                            }

                            Program.form1.contoBrowser1.webMacroInteraction.wrapper.highLightFinancialData(Convert.ToInt16(argParts[0]), "", outerHTML);

                            break;
                        }

                    case "highLightAmount":
                        {
                            if (Program.form1.contoBrowser1.webMacroInteraction.wrapper == null)
                            {
                                break;
                            }

                            // Same argument format and split rule as highLightFinancialData.
                            string[] argParts = Argument.Split(new[] { "_" }, StringSplitOptions.None);
                            string outerHTML = "";
                            if (argParts.Length > 1)
                            {
                                outerHTML = argParts[1];
                            }

                            Program.form1.contoBrowser1.webMacroInteraction.wrapper.highLightAmount(Convert.ToInt16(argParts[0]), "", outerHTML);
                            break;
                        }

                    case "setWebSequence":
                        {
                            // Argument is "mode,password,frequency"; missing parts stay empty. A
                            // non-empty frequency goes to website, or to website_play when website
                            // is null.
                            string[] argParts = Argument.Split(new[] { "," }, StringSplitOptions.None);
                            string txt_psw = "";
                            string nxtval = "";
                            string pasVal = "";

                            if (argParts.Length >= 2)
                            {
                                txt_psw = argParts[1];
                            }

                            if (argParts.Length >= 3)
                            {
                                nxtval = argParts[2];
                                if (nxtval.Length > 0)
                                {
                                    (this.website ?? this.website_play).freq = nxtval;
                                }
                            }

                            // "rauto" with a server-provided sequence saves the site in automatic
                            // mode. The server sequence, with the credentials copied from the
                            // recorded sequence, becomes the site's sequence, and a copy is kept
                            // as its publicSequence. This branch needs website to be set.
                            if (argParts[0] == "rauto" && this.server_sequence != null)
                            {
                                this.website.publicSequence = new WebMacroSequence(this.server_sequence, false);
                                this.website.srvsetseq = "True";
                                this.website.dwnmode = "auto";
                                this.server_sequence.replaceCredentials(this.sequence);
                                this.website.sequence = this.server_sequence;
                                if (txt_psw.Length > 0)
                                {
                                    this.website.sequence.replacePassword(txt_psw);
                                }
                                this.website.save(sii);
                                rsp = this.website.docid;
                            }
                            else if (go_sequence != null)
                            {
                                this.website = this.website_play;
                                string status = "ok";
                                // A recording with data actions beyond the login turns the site
                                // into a manual site with this new sequence. Its docid is cleared
                                // before save, public data is dropped and account statuses are
                                // updated.
                                if (!this.sequence.just_login && this.sequence.getWrapActions().Count > 0)
                                {
                                    if (this.website.sequence != null)
                                    {
                                        pasVal = this.website.sequence.getLoginUserNamesJSON();
                                    }

                                    this.website.docid = "";
                                    this.website.srvsetseq = "False";
                                    this.website.dwnmode = "manual";
                                    this.website.isPublic = false;
                                    this.website.publicSequence = null;
                                    this.website.sequence = this.sequence;
                                    this.website.subsequences = new List<Talremex.DataExtraction.Web.WebMacroSequence>();
                                    this.website.wm_dwnstatus.setStatus(status);
                                    this.website.updateAccountsStatuses();
                                }
                                else
                                {
                                    // A login-only recording just copies the new credentials into
                                    // the stored sequence and marks the site "pswchnged".
                                    status = "pswchnged";
                                    if (this.website_play.sequence != null)
                                    {
                                        pasVal = this.website_play.sequence.getLoginUserNamesJSON();
                                    }
                                    this.website_play.wm_dwnstatus.setStatus(status);
                                    this.website_play.sequence.replaceCredentials(this.sequence);
                                }
                                if (txt_psw.Length > 0)
                                {
                                    this.website_play.sequence.replacePassword(txt_psw);
                                }

                                this.website.save(sii);
                                rsp = this.website.docid;
                                // pasVal holds the login user names read before the sequence
                                // changed. It is passed with the status so other stored sites can
                                // be updated with the new credentials.
                                this.website.replaceAllWebsitesCredentialsByDomain(sii, status, pasVal);

                            }
                            else
                            {
                                // No server sequence and no opened site means a new manual
                                // recording. The recorded sequence is saved as the site's sequence
                                // with status "ok".
                                this.website.sequence = this.sequence;
                                this.website.srvsetseq = "False";
                                this.website.dwnmode = "manual";
                                if (txt_psw.Length > 0)
                                {
                                    this.website.sequence.replacePassword(txt_psw);
                                }
                                this.website.wm_dwnstatus.setStatus("ok");
                                this.website.updateAccountsStatuses();
                                this.website.save(sii);
                                rsp = this.website.docid;
                                this.website.replaceAllWebsitesCredentialsByDomain(sii, "", pasVal);
                            }
                            // Afterwards site domains are normalised and the recording tab is
                            // closed, in every branch.
                            this.website.normalizeAllWebsitesDomains(sii);
                            Program.form1.contoBrowser1.CloseCurrentBrowserTab();
                            break;
                        }

                    case "setWebsiteCred":
                        {
                            // Argument is JSON with "docid" and "loginuser". The credentials are
                            // written both into the stored sequence and onto the website, marked
                            // "pswchnged", saved, and passed to the other sites with the same
                            // domain.
                            var dic = ser.Deserialize<Dictionary<string, object>>(Argument);
                            MoneyWebSite website = new MoneyWebSite(dic["docid"].ToString(), sii);
                            website.sequence.setLoginCredentialsJSON(dic["loginuser"].ToString());
                            string status = "pswchnged";
                            website.wm_dwnstatus.setStatus(status);
                            website.setCredentialsAndLoginuser(dic["loginuser"].ToString(), sii);
                            website.save(sii);
                            website.replaceAllWebsitesCredentialsByDomain(sii, "pswchnged", "");
                            break;
                        }
                        
                    case "getWebsiteCred":
                        {
                            if (sequence != null)
                            {
                                // Only "rec" does anything. optimize_sequences changes the live
                                // recorded sequence before its credentials are read out as JSON.
                                if (Argument == "rec")
                                {
                                    this.sequence.optimize_sequences();
                                    rsp = this.sequence.getLoginCredentialsJSON(false, true);
                                }
                            }
                            break;
                        }

                    case "removeAccountFromSequence":
                        {
                            // Argument is "docid", "docid,account" or
                            // "docid,account,accountToExclude". With only a docid, the whole
                            // website is deleted.
                            string[] argParts = Argument.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                            var website = new MoneyWebSite(argParts[0], sii);
                            if (argParts.Length == 1)
                            {
                                MoneyWebSite.delete(website.docid, sii);
                            }
                            else if (!website.isPublic && website.removeAccountFromSequence(argParts[1], sii) && !website.isPublic)
                            {
                                if (website.accs == null || website.accs.Trim() == "")
                                {
                                    var dic = new Dictionary<string, object>();
                                    // The values are wrapped in double quotes, as in the other
                                    // string filters passed to SelectWhere in this method.
                                    dic.Add("domain", "\"" + website.domain + "\"");
                                    dic.Add("loginuser", "\"" + website.loginuser + "\"");
                                    var dbCommands = UsersData.getDBCommands(sii.encemail);
                                    var tbl = dbCommands.db.SelectWhere("moneywebsites", dic);
                                    if (tbl != null && tbl.Rows.Count > 1)
                                    {
                                        // We use tbl.length > 1 because we always want to keep at least one user to later login
                                        MoneyWebSite.delete(website.docid, sii);
                                    }
                                }
                            }
                            if (argParts.Length > 2 && argParts[2].Trim().Length > 0)
                            {
                                string acc_to_exclude = argParts[2].Trim();
                                // The check is a substring test on the comma list, so an ID inside
                                // an existing entry is not added, for example "12" when "123" is
                                // already excluded.
                                if (!website.excludeAccs.Contains(acc_to_exclude))
                                {
                                    if (website.excludeAccs.Length > 0)
                                    {
                                        website.excludeAccs += ",";
                                    }
                                    website.excludeAccs += acc_to_exclude;
                                    website.save(sii);
                                }
                            }
                            break;
                        }

                    case "getWebSequence":
                        {
                            if (sequence != null)
                            {
                                // getSaveString(false) is used, and the reply stays empty when
                                // nothing was recorded or loaded.
                                rsp = sequence.getSaveString(false);
                            }
                            break;
                        }

                    case "pauseSequence":
                        {
                            if (this.sequence != null)
                            {
                                this.sequence.pausePlaying(WebMacroSequence.PlayStatus.Paused);
                            }
                            break;
                        }
                    case "continueSequence":
                        {
                            if (this.sequence != null)
                            {
                                this.sequence.continuePlaying();
                            }
                            break;
                        }

                    case "playSequence":
                        {
                            // Argument is a serialized website. A public site is selected by its
                            // docid. Any other site is selected by domain, so every stored site
                            // with that domain is played in turn.
                            var webtab = ser.Deserialize<Dictionary<string, object>>(Argument);
                            var whDic = new Dictionary<string, object>();
                            string defusrna = "";
                            if (webtab.ContainsKey("isPublic") && webtab["isPublic"].ToString() == "True")
                            {
                                whDic["docid"] = webtab["docid"];
                            }
                            else
                            {
                                if (webtab.ContainsKey("loginuser"))
                                {
                                    var tmpcred = ser.Deserialize<List<Dictionary<string, object>>>(webtab["loginuser"].ToString());
                                    defusrna = tmpcred != null && tmpcred.Count > 0 && tmpcred[0].ContainsKey("value") ? tmpcred[0]["value"].ToString() : "";
                                }

                                whDic.Add("domain", "\"" + webtab["domain"] + "\"");
                            }

                            var dbCommands = UsersData.getDBCommands(sii.encemail);
                            this.websTable = dbCommands.db.SelectWhere("moneywebsites", whDic);

                            // Resets the playback loop and calls the completion handler by hand to
                            // start at the first row of websTable. The reply is "running" even
                            // when no row matched.
                            this.websiteNumber = -1;
                            this.sequence = null;
                            this.downloadedNewTransactions = 0;
                            this.website_play = null;
                            sequence_onPlayCompleted(null, null);
                            rsp = "running";

                            break;
                        }

                    case "playAllSequences":
                        {
                            var dbCommands = UsersData.getDBCommands(sii.encemail);
                            var whDic = new Dictionary<string, object>();
                            // The filter dictionary holds only an "order" entry naming domain,
                            // loginuser and docid, which is passed to SelectWhere as the filter.
                            whDic.Add("order", "domain,loginuser,docid");
                            this.websTable = dbCommands.db.SelectWhere("moneywebsites", whDic);
                            // With no stored websites, the reply "empty" tells startAutoDownload
                            // that nothing started.
                            if (this.websTable == null || this.websTable.Rows.Count == 0)
                            {
                                rsp = "empty";
                                break;
                            }
                            else
                            {
                                this.websiteNumber = -1;
                                this.sequence = null;
                                this.downloadedNewTransactions = 0;
                                this.website_play = null;
                                sequence_onPlayCompleted(null, null);
                                rsp = "running";
                            }
                            break;
                        }

                    case "stopPlay":
                        {
                            // Open prompts are closed and every autodownload flag is cleared
                            // before playback stops, so no handler reopens a prompt or restarts
                            // the run.
                            UserPrompt.CloseAllDialogs();
                            this._autodownloading_arg = "";
                            Program.form1.contoBrowser1.webMacroInteraction.stop_playing();
                            this._autodownloading_inbackground = false;
                            Program.autodownloading = false;

                            // The background process is killed on another task so the GUI thread
                            // does not wait. Errors are ignored, since the process may exit
                            // between the check and Kill.
                            var kill_task = Task.Factory.StartNew(() =>
                            {
                                try
                                {
                                    if (Program.cbrowser_process != null && !Program.cbrowser_process.HasExited)
                                    {
                                        try
                                        {
                                            Program.cbrowser_process.Kill();
                                        }
                                        catch { }
                                    }
                                }
                                catch { }
                            });
                            // The scheduler is told the download finished, with an empty result.
                            Talremex.Scheduler.ScheduleManager.download_financial_data_finished("");
                            break;
                        }
                    case "BackgroundAutoDownload":
                        {
                            // Nothing starts without a signed-in user or while a background run is
                            // still alive. The reply is then empty.
                            if (sii == null || (this._autodownloading_inbackground && Program.cbrowser_process != null && !Program.cbrowser_process.HasExited))
                            {
                                return;
                            }

                            ProcessStartInfo info = new ProcessStartInfo();
                            info.FileName = Application.ExecutablePath;
                            // Starts this same program hidden with "autodownload <Argument>". Its
                            // handle is kept in Program.cbrowser_process, which stopPlay kills and
                            // the check above tests.
                            info.Arguments = "autodownload " + Argument;
                            info.WindowStyle = ProcessWindowStyle.Hidden;
                            Program.cbrowser_process = Process.Start(info);
                            // A process that failed to start or has already exited clears the flag
                            // and the handle. Otherwise the page gets "backgroundAutoDwnInit" with
                            // the same argument.
                            if (Program.cbrowser_process == null || Program.cbrowser_process.HasExited)
                            {
                                _autodownloading_inbackground = false;
                                Program.cbrowser_process = null;
                                break;
                            }
                            else
                            {
                                _autodownloading_inbackground = true;
                                guimanager.callGUIFunction("backgroundAutoDwnInit", Argument);
                            }

                            break;
                        }

                    case "deleteWebPasswords":
                        {
                            deleteSequencePasswords();
                            break;
                        }

                    case "maximize":
                        {
                            Program.form1.WindowState = FormWindowState.Maximized;
                            // The window is repainted after maximizing; normalwin only changes the
                            // window state.
                            Program.form1.PaintWindow();
                            break;
                        }

                    case "normalwin":
                        {
                            Program.form1.WindowState = FormWindowState.Normal;
                            break;
                        }

                    case "websites_stats":
                        {
                            // Collects one row per stored website of the last saved user (a local
                            // sii that hides the field), adds five leading columns and a header
                            // row, and sends the table to the server. Login values are masked, and
                            // no answer is waited for.
                            UsersData.loadData("lu", out string lastuser);
                            if (lastuser == "")
                            {
                                break;
                            }
                            var sii = ser.Deserialize<FFUser.signInInfo>(lastuser);
                            if (sii == null)
                            {
                                break;
                            }
                            var dbCommands = UsersData.getDBCommands(sii.encemail);
                            var whDic = new Dictionary<string, object>();
                            string tableName = "moneywebsites";
                            whDic.Clear();
                            DataTable tblmonwebs = dbCommands.db.SelectAll(tableName, ref whDic);
                            if(tblmonwebs == null || tblmonwebs.Rows == null || tblmonwebs.Rows.Count == 0) {
                                break;
                            }

                            List<List<string>> dataToCnt = new List<List<string>>();
                            var columnnames = new List<string>() { "docid", "domain", "domain2", "dwnstatus", "accsStts", "loginuser", "label", "isPublic", "seqid", "freq", "dwnmode", "playLog" };
                            string versionLetter = "R";
                            foreach (DataRow row in tblmonwebs.Rows)
                            {
                                var rowList = new List<string>();
                                string dwnstatusdt = "";
                                string dwnstatus = "";
                                string actypes = "";

                                try
                                {
                                    // dwnstatus is JSON with "status" and "dt". When it cannot be
                                    // read, both stay "".
                                    var statsDict = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(row["dwnstatus"].ToString());
                                    dwnstatus = statsDict["status"];
                                    dwnstatusdt = statsDict["dt"];
                                }
                                catch { }

                                // Sites whose status date sorts before the stored lstStatts value
                                // are skipped. The compare is on strings, so an empty status date
                                // always sorts first and is skipped whenever lstStatts is set.
                                if (tblmonwebs.Columns.Contains("lstStatts") && row["lstStatts"] != null && row["lstStatts"].ToString() != "" && dwnstatusdt.CompareTo(row["lstStatts"].ToString()) < 0)
                                {
                                    continue;
                                }
                                foreach (string columnname in columnnames)
                                {
                                    if (!tblmonwebs.Columns.Contains(columnname) || row[columnname] == null)
                                    {
                                        rowList.Add("");
                                        continue;
                                    }

                                    //Anonymizations
                                    if (columnname == "loginuser")
                                    {
                                        try
                                        {
                                            // Every credential "value" is replaced by "..." in the
                                            // in-memory DataTable row, which this case does not
                                            // write back. The generic add below then picks up the
                                            // masked text.
                                            var credlist = ser.Deserialize<List<Dictionary<string, string>>>(row[columnname].ToString());
                                            foreach (var item in credlist)
                                            {
                                                if (item.ContainsKey("value"))
                                                {
                                                    item["value"] = "...";
                                                }
                                            }

                                            row[columnname] = ser.Serialize(credlist);
                                        }
                                        catch { }

                                    }
                                    // A public site without a seqid gets one from the global
                                    // sequence database: the seqid of the first "seqs" row with
                                    // the same domain, or "" when there is none.
                                    if (columnname == "seqid" && row["isPublic"].ToString() == "True" && (row[columnname] == null || row[columnname].ToString() == "")) {
                                        string seqid = "";

                                        var gldbCommands = UsersData.getGlobalDBCommands("api.gbseq");
                                        var categoryFilter = new Dictionary<string, object>();
                                        categoryFilter.Add("domain", "\"" + row["domain"] + "\"");
                                        var categoriesTbl = gldbCommands.db.SelectWhere("seqs", categoryFilter);
                                        if(categoriesTbl != null && categoriesTbl.Rows.Count > 0) {
                                            foreach (DataRow rw in categoriesTbl.Rows)
                                            {
                                                object seqid_tobj = DataBase.getDataRowValue(rw, "seqid");
                                                seqid = seqid_tobj == null ? "" : seqid_tobj.ToString();
                                                break;
                                            }
                                        }

                                        rowList.Add(seqid);
                                        continue;
                                    }

                                    if (columnname == "playLog")
                                    {
                                        string temlog = "";
                                        try
                                        {
                                            // The play log is looked up with this.sii, the
                                            // signed-in user, not the local sii read from "lu". It
                                            // is compressed before sending, and an empty log is
                                            // sent as "".
                                            var playlog = MoneyWebSite.getPlayLog(row["docid"].ToString(), this.sii);
                                            if(playlog.Trim().Length > 0) {
                                                temlog = CompressString.StringCompressor.CompressString(playlog);
                                            }
                                        }
                                        catch { }
                                        rowList.Add(temlog);
                                        continue;
                                    }

                                    rowList.Add(row[columnname].ToString());

                                    // After the raw column is added, account types are collected,
                                    // preferring acsty over acty.
                                    // [{acsty:"card"},{acsty:"",acty:"bank"}] gives "card,bank".
                                    // An entry with both empty still adds the comma, as in
                                    // "card,,bank". A missing key stops the loop but keeps what
                                    // was built so far.
                                    if (columnname == "accsStts")
                                    {
                                        try
                                        {
                                            var accsSttslist = CBJSONSerializer.instance.Deserialize<List<Dictionary<string, string>>>(row[columnname].ToString());
                                            foreach (Dictionary<string, string> accSttsInfo in accsSttslist)
                                            {
                                                if (actypes.Length > 0)
                                                {
                                                    actypes += ",";
                                                }
                                                if (accSttsInfo["acsty"] != "")
                                                {
                                                    actypes += accSttsInfo["acsty"];
                                                }
                                                else if (accSttsInfo["acty"] != "")
                                                {
                                                    actypes += accSttsInfo["acty"];
                                                }

                                            }
                                        }
                                        catch { }
                                    }
                                }

                                // The five leading values (user, status date, status, account
                                // types, version with the letter "R") match the five names added
                                // to the header below.
                                rowList.Insert(0, sii.email);
                                rowList.Insert(1, dwnstatusdt);
                                rowList.Insert(2, dwnstatus);
                                rowList.Insert(3, actypes);
                                rowList.Insert(4, "3.1.2.2  " + versionLetter);
                                dataToCnt.Add(rowList);
                            }
                            // When every site was skipped, nothing is sent.
                            if (dataToCnt.Count == 0)
                            {
                                break;
                            }


                            columnnames.Insert(0, "user");
                            columnnames.Insert(1, "statusdt");
                            columnnames.Insert(2, "status");
                            columnnames.Insert(3, "acctypes");
                            columnnames.Insert(4, "ver");
                            dataToCnt.Insert(0, columnnames);

                            server.sendCommand("websites_stats", jsonSerializer.Serialize(dataToCnt), handleServerResponse, -1);
                            break;
                        }

                    case "window.location":
                        {
                            guimanager.loadEmbededPage(Argument);
                            break;
                        }

                    case "TagTrans":
                        {
                            var ttag = ser.DeserializeObject(Argument);
                            // A JSON object passes this test, but so does an array. An array fails
                            // the dictionary cast below and the reply is "error".
                            if (ttag.GetType().GetInterface("IEnumerable") == null)
                            {
                                rsp = "error in TagTrans";
                                break;
                            }

                            DataBaseCommands ttagCommands = UsersData.getGlobalDBCommands("ttagsdb");
                            var filter = (Dictionary<string, object>)ttag;
                            // Records a hit for the tag filter in the global "ttags" database.
                            var res = ttagCommands.db.Hit("ttags", filter, null);
                            break;
                        }

                    case "refreshBalances":
                        {
                            Talremex.DataExtraction.Integration.DataIntegrator.refresh_accounts_balance(sii.encemail);
                            break;
                        }

                    case "reportError":
                        {
                            // The options come as JSON flags compared with the text "True".
                            // "sendwebcred" holds a docid whose credentials are added to the
                            // report in AES-encrypted form.
                            var dic = ser.Deserialize<Dictionary<string, object>>(Argument);
                            string url = "";
                            bool sendhtml = dic.ContainsKey("sendHtml") && dic["sendHtml"].ToString() == "True";
                            bool sendprtsc = dic.ContainsKey("sendprtsc") && dic["sendprtsc"].ToString() == "True";
                            bool sendftbset = dic.ContainsKey("senddwnseq") && dic["senddwnseq"].ToString() == "True";
                            string sendcred = dic.ContainsKey("sendwebcred") && dic["sendwebcred"].ToString() != "" ? dic["sendwebcred"].ToString() : "";
                            string seqid = dic.ContainsKey("seqid") ? dic["seqid"].ToString() : "";
                            bool impfile = dic.ContainsKey("importingFile") && dic["importingFile"].ToString() == "True";
                            string customDesc = dic.ContainsKey("usrdesc") ? dic["usrdesc"].ToString() : "";
                            string errPayload = dic.ContainsKey("str") ? dic["str"].ToString() : "";
                            string errType = dic.ContainsKey("type") ? dic["type"].ToString() : "";

                            try
                            {
                                if (sendcred.Length > 0)
                                {
                                    var webobject = new MoneyWebSite(sendcred, sii);
                                    errPayload = errPayload + " cred:" + Crypto.EncryptStringAES(webobject.getJsonCredentials(sii), "CREDENTIAL_REPORT_KEY");
                                }

                                if (sendhtml)
                                {
                                    // For a file import, the report carries the "lif" record,
                                    // which can include the whole imported file as base64.
                                    // Otherwise it carries the current page's HTML. Failures are
                                    // added to the report text instead of stopping it.
                                    if (impfile)
                                    {
                                        string lifdata = "";
                                        UsersData.loadData("lif", out lifdata, sii.encemail);
                                        if (lifdata != "")
                                        {
                                            url += lifdata;
                                        }
                                        else
                                        {
                                            url += "<div>lif not found</div>";
                                        }
                                    }
                                    else
                                    {
                                        url += "<h2> Pages' HTML</h2>";
                                        url += FFHTML.GetHTML((mshtml.HTMLDocument)Program.form1.contoBrowser1.currentBrowser.Document.DomDocument);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                url += "exception: " + ex.Message;
                            }
                            Bitmap bmpScreenCapture = null;
                            if ((sendprtsc || sendhtml) && !impfile)
                            {
                                // VirtualScreen spans all monitors. Its Left and Top can be
                                // negative when a monitor sits left of or above the primary one,
                                // so the copy starts at those offsets. No screenshot is taken for
                                // file imports.
                                var bounds = SystemInformation.VirtualScreen;
                                bmpScreenCapture = new Bitmap(bounds.Width, bounds.Height);
                                using (Graphics g = Graphics.FromImage(bmpScreenCapture))
                                {
                                    g.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bmpScreenCapture.Size);
                                }
                            }
                            // Reply stays empty, and the report goes out through ErrorLogger with
                            // the page text, the screenshot and the payload.
                            ErrorLogger.sendErrorNow("UserErrorReport", customDesc, "", null, bmpScreenCapture, url, errPayload);
                        }
                        break;

                    case "check_server":
                        {
                            // Only the saved user's email, the OS and the version are sent.
                            // Nothing happens when no user is saved.
                            var cs_sii = new FFUser.signInInfo();
                            UsersData.loadData("lu", out string lastuser);
                            if (lastuser == "")
                            {
                                break;
                            }
                            var sii = ser.Deserialize<FFUser.signInInfo>(lastuser);
                            cs_sii.email = sii.email;
                            cs_sii.os = Program.getOSInfo();
                            cs_sii.ver = "3.1.2.2 ";
                            server.sendCommand("check_server", jsonSerializer.Serialize(cs_sii), handleServerResponse, -1);
                            break;
                        }

                    case "send_ustats":
                        {
                            var sendData = new Dictionary<string, object>();
                            UsersData.loadData("lu", out string lastuser);
                            if (!(lastuser != ""))
                            {
                                break;
                            }
                            var sii = ser.Deserialize<FFUser.signInInfo>(lastuser);
                            if (sii.email.Length > 0)
                            {
                                var dbCommands = UsersData.getDBCommands(sii.encemail);
                                var whDic = new Dictionary<string, object>();
                                // A client account sends only its client ID and its encrypted
                                // form. Every other user also sends language, country, antivirus
                                // and row counts of the main tables.
                                if(!string.IsNullOrEmpty(sii.clientID))
                                {
                                    sendData.Add("email", sii.clientID);
                                    sendData.Add("encemail", FFUser.getEncEmail(sii.clientID));
                                }
                                else
                                {
                                    sendData.Add("email", sii.email);
                                    sendData.Add("encemail", sii.encemail);
                                    sendData.Add("language", GetUserSetting(dbCommands, "language"));
                                    if (!String.IsNullOrEmpty(country))
                                    {
                                        sendData.Add("country", country);
                                    }
                                    var avString = Antivirus.GetAntiVirusInfoString("AntiVirusProduct");
                                    if (!string.IsNullOrEmpty(avString))
                                    {
                                        sendData.Add("antivirus", avString);
                                    }

                                    string tablename = "moneywebsites";
                                    // whDic is passed by ref and cleared after each SelectAll, so
                                    // the next table is read with an empty dictionary.
                                    whDic.Clear();
                                    DataTable tblmonwebs = dbCommands.db.SelectAll(tablename, ref whDic);
                                    sendData.Add(tablename, tblmonwebs != null ? tblmonwebs.Rows.Count : 0);
                                    int pubwebs = 0;
                                    if (tblmonwebs != null)
                                    {
                                        foreach (DataRow row in tblmonwebs.Rows)
                                        {
                                            try
                                            {
                                                // Public sites are counted separately; rows without
                                                // a readable "isPublic" value are skipped.
                                                if (row["isPublic"].ToString() == "True")
                                                {
                                                    pubwebs++;
                                                }
                                            }
                                            catch { }

                                        }
                                    }
                                    sendData.Add("psites", pubwebs.ToString());

                                    tablename = "moneylabels";
                                    tblmonwebs = dbCommands.db.SelectAll(tablename, ref whDic);
                                    whDic.Clear();
                                    sendData.Add(tablename, tblmonwebs != null ? tblmonwebs.Rows.Count : 0);

                                    tablename = "moneyaccounts";
                                    tblmonwebs = dbCommands.db.SelectAll(tablename, ref whDic);
                                    whDic.Clear();
                                    sendData.Add(tablename, tblmonwebs != null ? tblmonwebs.Rows.Count : 0);

                                    tablename = "transactions";
                                    tblmonwebs = dbCommands.db.SelectAll(tablename, ref whDic);
                                    whDic.Clear();
                                    sendData.Add(tablename, tblmonwebs != null ? tblmonwebs.Rows.Count : 0);

                                    tablename = "graphs";
                                    tblmonwebs = dbCommands.db.SelectAll(tablename, ref whDic);
                                    whDic.Clear();
                                    sendData.Add(tablename, tblmonwebs != null ? tblmonwebs.Rows.Count : 0);
                                    
                                }
                                try
                                {
                                    sendData.Add("screen", Program.form1.GetScreen().ToString());
                                    string kb = "";
                                    foreach (InputLanguage lang in InputLanguage.InstalledInputLanguages)
                                    {
                                        kb += lang.Culture.TwoLetterISOLanguageName + ",";
                                    }

                                    sendData.Add("keyboards", kb);
                                }
                                catch (Exception)
                                { }
                            }
                            sendData.Add("lastOS", Program.getOSInfo());
                            sendData.Add("lastVer", "3.1.2.2 ");
                            sendData.Add("machineID", getMachineID());
                            var ulog = UsersData.getDebugLoggerFile("ulog");
                            sendData.Add("ulog", ulog);
                            // The user counts as active when the debug log contains a record
                            // starting with {"id":.
                            bool isActive = ulog != null && ulog.Contains("{\"id\":");
                            sendData.Add("active", isActive ? "True" : "False");
                            server.sendCommand("send_ustats", jsonSerializer.Serialize(sendData), handleServerResponse, -1);
                            break;
                        }

                    case "check_forexRates":
                        {
                            UsersData.loadData("lu", out string lastuser);
                            if (!(lastuser != ""))
                            {
                                break;
                            }
                            var sii = ser.Deserialize<FFUser.signInInfo>(lastuser);
                            var dbCommands = UsersData.getDBCommands(sii.encemail);
                            var whDic = new Dictionary<string, object>();
                            var tbl = dbCommands.db.SelectAll("moneyaccounts", ref whDic);
                            if (tbl == null){return;}
                            var forexCodeList = new List<string>();
                            foreach (DataRow row in tbl.Rows)
                            {
                                string forexCode = row["currencyCode"].ToString();
                                // Collects the distinct currency codes of all accounts. Rates are
                                // requested only when there are at least two: USD, USD, EUR gives
                                // two codes and sends the request. A null table ends the command
                                // at once.
                                if (!forexCodeList.Contains(forexCode))
                                {
                                    forexCodeList.Add(forexCode);
                                }
                            }

                            if (forexCodeList.Count <= 1)
                            {
                                break;
                            }

                            server.sendCommand("get_forexRates", "all", handleServerResponse, -1);
                            

                            break;
                        }

                    case "shareweb":
                        if (Argument != "" && Argument != "[]" && Argument != null)
                        {
                            // "current" shares the site being recorded. It is deep-copied through
                            // a serialize and deserialize round trip and the live sequence is
                            // attached, so this.website itself is not changed.
                            if (Argument == "current")
                            {
                                if (this.website != null && this.sequence != null)
                                {
                                    var wbList = new List<Dictionary<string, object>>();
                                    var wb = ser.Deserialize<MoneyWebSite>(ser.Serialize(this.website));
                                    wb.sequence = this.sequence;
                                    wbList.Add(ser.Deserialize<Dictionary<string, object>>(ser.Serialize(wb)));

                                    shareSites(wbList, sii);
                                }
                            }
                            else
                            {
                                var wbList = ser.Deserialize<List<Dictionary<string, object>>>(Argument);
                                shareSites(wbList, sii);
                            }
                        }
                        break;

                    case "saveAutodwn":
                        {
                            // Argument is JSON with credArr, domain, loginNum, and optionally desc
                            // and docid. The loginuser stored in the row has password values
                            // removed, while the full credentials go through
                            // setCredentialsAndLoginuser.
                            var dic = ser.Deserialize<Dictionary<string, object>>(Argument);
                            var cred = ser.Serialize(dic["credArr"]);
                            var jsonlist = new List<Dictionary<string, string>>();
                            foreach (Dictionary<string, string> item in ser.Deserialize<List<Dictionary<string, string>>>(cred))
                            {
                                if (item["type"] == "password")
                                {
                                    item.Remove("value");
                                }
                                jsonlist.Add(item);
                            }

                            bool newweb = false;
                            MoneyWebSite account = null;
                            // An existing docid updates that site and marks it "pswchnged".
                            // Without one a new site is created with status "gettingseq".
                            if (dic.ContainsKey("docid"))
                            {
                                account = new MoneyWebSite(dic["docid"].ToString(), sii);
                                account.wm_dwnstatus.setStatus("pswchnged");
                            }
                            else
                            {
                                newweb = true;
                                account = new MoneyWebSite();
                                account.wm_dwnstatus.setStatus("gettingseq");
                            }
                            account.domain = dic["domain"].ToString();
                            account.domain2 = account.domain;

                            account.loginNum = dic["loginNum"].ToString();
                            if (dic.ContainsKey("desc"))
                            {
                                account.label = dic["desc"].ToString();
                            }
                            account.loginuser = ser.Serialize(jsonlist);
                            account.setCredentialsAndLoginuser(cred, sii);
                            account.dwnmode = "auto";
                            account.isPublic = true;
                            account.save(sii);

                            dic.Remove("credArr");
                            dic["docid"] = account.docid;
                            string temp_scriptSeq = "";
                            string updateString = "";
                            updateString = getPublicSeqs(account.domain, out temp_scriptSeq, account.docid, true);
                            // A new site is given the public sequences found for its domain, then
                            // status "new" and the script's seqid, and is saved again. An existing
                            // site keeps its sequence.
                            if (newweb && updateString.Length > 0)
                            {
                                account.setPublicSequences(updateString, sii);
                                account.wm_dwnstatus.setStatus("new");
                                account.seqid = temp_scriptSeq;
                                account.save(sii);
                            }

                            rsp = "ok";
                            break;
                        }

                    case "printRprt":
                        {
                            var dic = ser.Deserialize<Dictionary<string, object>>(Argument);
                            // Only runs when attachments are included. It prints a PDF of the
                            // report's attachments through the shell's "print" verb.
                            if (!dic.ContainsKey("incAtt") || dic["incAtt"].ToString() != "True")
                            {
                                break;
                            }

                            string tmpFile = "";
                            try
                            {
                                tmpFile = Path.GetTempFileName().Replace(".tmp", ".pdf");
                                PDFTools.ReportAttachments2PDF(dic, tmpFile, sii);
                                ProcessStartInfo info = new ProcessStartInfo
                                {
                                    Verb = "print",
                                    FileName = tmpFile,
                                    CreateNoWindow = false,
                                    WindowStyle = ProcessWindowStyle.Normal
                                };
                                Process p = new Process();
                                p.StartInfo = info;
                                // The printing program reads the file after Start returns, so it is deleted when that program ends.
                                p.EnableRaisingEvents = true;
                                p.Exited += (sender, args) => { try { File.Delete(tmpFile); } catch { } };
                                p.Start();
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    // If anything fails, the temp PDF is deleted at once, since no
                                    // printing program will delete it.
                                    File.Delete(tmpFile);
                                }
                                catch { }
                            }
                            
                            break;
                        }
                        
                    case "exportAllToExcel":
                        {
                            // The export always runs. Explorer opens with the file selected only
                            // when Argument is "selectFile".
                            string path = Talremex.Reports.Reports.exportAllToXLS(sii);
                            if (Argument != "selectFile")
                            {
                                break;
                            }

                            Process.Start("explorer.exe", "/select," + path);
                            break;
                        }

                    case "saveReportAs":
                        try
                        {
                            var dic = ser.Deserialize<Dictionary<string, object>>(Argument);
                            string fileout = "";
                            string filename = "";
                            string attsDir = "";
                            string usrfpath = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");
                            DirectoryInfo di = new FileInfo(usrfpath).Directory;
                            // Attachments are included only when the user folder has exactly one
                            // "tat" folder and the request has "att" and "incAtt" set to "True".
                            DirectoryInfo[] tatdir = di.GetDirectories("tat");
                            bool incAtts = tatdir.Length == 1 && dic.ContainsKey("att") && dic.ContainsKey("incAtt") && dic["incAtt"].ToString() == "True";
                            var saveDialog = new SaveFileDialog();

                            var dialogExt = dic.ContainsKey("ext") && dic["ext"] != null && dic["ext"].ToString() != "" ? dic["ext"].ToString() : "";
                            // The extension comes from the request. If the request has none, the
                            // one saved in "drpte" from the last save is used.
                            string extOrig = dialogExt != "" ? dialogExt : "glt";
                            if(dialogExt == "")
                            {
                                UsersData.loadData("drpte", out extOrig, sii.encemail);
                            }
                            saveDialog.SupportMultiDottedExtensions = true;
                            saveDialog.AddExtension = false;
                            saveDialog.Filter = Import.getExtensionsString(Import.reportExportExtensions);
                            
                            var fileTitle = "Renvavik Report " + DateTime.Now.ToString("yyyy-MM-dd");
                            var fileName = "";
                            int fileNumber = 1;
                            var docsDir = GlobalData.MyDocumentsRenvavik;
                            fileName = fileTitle + "." + extOrig;
                            var currentTitle = fileTitle;
                            // Picks a default name in the documents folder that clashes with
                            // neither a file nor a folder: "Report <date>.ext", then "(1)", "(2)",
                            // up to 30000 tries. Folders count because attachments are saved into
                            // a folder named after the report without its extension.
                            while ((File.Exists(Path.Combine(docsDir, fileName)) || Directory.Exists(Path.Combine(docsDir, currentTitle))) && fileNumber < 30000)
                            {
                                currentTitle = fileTitle + " (" + fileNumber.ToString() + ")";
                                fileName = currentTitle + "." + extOrig;
                                fileNumber++;
                            }


                            saveDialog.FileName = fileName;
                            saveDialog.RestoreDirectory = true;
                            saveDialog.InitialDirectory = docsDir;
                            
                            // FilterIndex is 1-based, so the extension's position in
                            // reportExportExtensions is shifted by one.
                            int ind = Array.IndexOf(Import.reportExportExtensions, "." + extOrig);
                            if (ind > -1)
                            {
                                saveDialog.FilterIndex = ind + 1;
                            }
                            DialogResult res = saveDialog.ShowDialog();
                            var openExplorer = false;
                            if (res == DialogResult.OK)
                            {
                                var fileExt = Path.GetExtension(saveDialog.FileName).ToLower();
                                fileout = saveDialog.FileName;
                                filename = new FileInfo(fileout).Name;
                                // The chosen extension is saved to "drpte" so the next save
                                // suggests it.
                                extOrig = new FileInfo(filename).Extension.Replace(".", "");

                                UsersData.saveData("drpte", extOrig, sii.encemail);
                                getInstance().clickLog("Save report as " + extOrig + " att: " + incAtts.ToString());
                                if (fileExt == ".glt")
                                {
                                    // .glt reports are built from the HTML written to a temp .htm
                                    // file, which is deleted after saveGMReport.
                                    string tmpfilepath = Path.GetTempFileName() + ".htm";
                                    File.WriteAllText(tmpfilepath, dic["html"].ToString(), Encoding.Unicode);
                                    bool r = Talremex.Reports.Reports.saveGMReport(tmpfilepath, fileout, dic, sii);
                                    if (r)
                                    {
                                        openExplorer = true;
                                    }
                                    File.Delete(tmpfilepath);
                                }
                                else
                                {
                                    if (incAtts)
                                    {
                                        try
                                        {
                                            FileInfo reportFile = new FileInfo(fileout);
                                            // The attachments folder is the report path with its
                                            // extension removed. An existing folder gets "(1)",
                                            // "(2)" and so on, up to 100000 tries.
                                            var dirOut = reportFile.FullName.Replace(reportFile.Extension, "");
                                            attsDir = dirOut;
                                            int dirCounter = 0;

                                            while (Directory.Exists(attsDir) && dirCounter < 100000)
                                            {
                                                dirCounter++;
                                                attsDir = dirOut + "(" + dirCounter.ToString() + ")";
                                            }
                                            Directory.CreateDirectory(attsDir);
                                            var attsDocPath = Path.Combine(attsDir, "attachments.pdf");
                                            try
                                            {
                                                // The folder gets attachments.pdf with all
                                                // attachments, plus an "attachments" subfolder
                                                // holding the original files, found by the same ID
                                                // prefix as openAtt. Failures are ignored so the
                                                // report itself is still written.
                                                PDFTools.ReportAttachments2PDF(dic, attsDocPath, sii);
                                            }
                                            catch (Exception ex) { }
                                            var attsFilesDir = Path.Combine(attsDir, "attachments");
                                            Directory.CreateDirectory(attsFilesDir);
                                            var attList = dic["att"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                            foreach (string att in attList)
                                            {
                                                var attsArr = tatdir[0].GetFiles(att + "*");
                                                foreach (var attFile in attsArr)
                                                {
                                                    File.Copy(attFile.FullName, Path.Combine(attsFilesDir, attFile.Name), true);
                                                }
                                            }
                                        }
                                        catch (Exception ex) { }
                                        if (attsDir != "")
                                        {
                                            // The report file goes inside the attachments folder.
                                            fileout = Path.Combine(attsDir, filename);
                                        }
                                    }

                                    // An extension not listed here writes nothing and opens no
                                    // explorer, yet the reply is still "ok".
                                    switch (fileExt)
                                    {
                                        case ".pdf":
                                            PDFTools.HTMLReport2PDF(dic, fileout, sii);
                                            openExplorer = true;
                                            break;
                                        case ".htm":
                                        case ".html":
                                            File.WriteAllText(fileout, dic["html"].ToString(), Encoding.Unicode);
                                            openExplorer = true;
                                            break;
                                        case ".csv":
                                            Talremex.Reports.Reports.saveCSVReport(fileout, dic);
                                            openExplorer = true;
                                            break;
                                        case ".xlsx":
                                            Talremex.Reports.Reports.saveXLSXReport(fileout, dic);
                                            openExplorer = true;
                                            break;
                                    }
                                }
                                
                                // Explorer opens the attachments folder when one was made.
                                // Otherwise it opens the report's folder with the file selected.
                                if (attsDir == "")
                                {
                                    if (openExplorer)
                                    {
                                        Process.Start("explorer.exe", "/select," + fileout);
                                    }
                                }
                                else
                                {
                                    Process.Start("explorer.exe", attsDir);
                                }
                                

                                rsp = "ok";
                            }
                        }
                        catch (Exception ex)
                        {
                            rsp = ex.Message;
                        }
                        break;

                    case "sendRprtEmail":
                        {
                            // Mails a report. It makes the report as PDF, or as .glt when
                            // fileformat is "glt". If the PDF is over 20,000,000 bytes, it sends
                            // the HTML report plus the attachment files instead, split into
                            // several numbered emails. The last email is sent asynchronously, and
                            // SmtpClient_SendCompleted handles its outcome.
                            int emailNumber = 0;
                            int fileNum = 0;
                            int biggerFile = 0;
                            Dictionary<string, string> responseDic = new Dictionary<string, string>();
                            Dictionary<string, object> dicIn = ser.Deserialize<Dictionary<string, object>>(Argument);
                            try
                            {
                                #region config - smtp parameters
                                // Host and port come from the app settings SmtpHost and SmtpPort,
                                // with built-in defaults. The timeout of 300000 ms (five minutes)
                                // applies to the synchronous sends below.
                                System.Net.Mail.SmtpClient smtpClient = new System.Net.Mail.SmtpClient(System.Configuration.ConfigurationManager.AppSettings["SmtpHost"] ?? "smtp.1and1.com", int.Parse(System.Configuration.ConfigurationManager.AppSettings["SmtpPort"] ?? "587"));
                                smtpClient.SendCompleted += this.SmtpClient_SendCompleted;
                                System.Net.NetworkCredential credentials = new System.Net.NetworkCredential("sender@moneyapp.example", "SMTP_PASSWORD");
                                System.Net.Mail.MailMessage emailTalreMex = new System.Net.Mail.MailMessage();
                                long sizeLimit = 20000000;
                                long sizeCui = 0;

                                smtpClient.UseDefaultCredentials = false;
                                smtpClient.Credentials = credentials;
                                smtpClient.Timeout = 300000;

                                string emailFrom = sii.email;
                                string myDisplayName = "Renvavik";
                                string subject = dicIn["emailsubj"].ToString();
                                string body = dicIn["emailcont"].ToString();
                                string to = dicIn["emailto"].ToString();

                                string[] destinations = to.Split(new[] { ',', ' ', ';', '\\', '/', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                                to = "";
                                foreach (string destination in destinations)
                                {
                                    if (!destination.Contains("@"))
                                    {
                                        continue;
                                    }
                                    if (to.Length > 0)
                                    {
                                        to += ",";
                                    }
                                    to += destination;
                                }

                                bool success = false;
                                string tmpFile = System.IO.Path.GetTempFileName() + ".pdf";
                                var isglt = false;
                                #endregion

                                #region Building email contents
                                System.Net.Mime.ContentDisposition disposition = null;
                                System.Net.Mail.Attachment attachment = null;
                                // The PDF is always made, and for "glt" saveGMReport is given that
                                // PDF temp file.
                                Tools.PDF.PDFTools.HTMLReport2PDF(dicIn, tmpFile, sii);
                                if (dicIn["fileformat"].ToString() == "glt")
                                {
                                    string tmpFile2 = Path.GetTempFileName() + ".glt";
                                    isglt = Talremex.Reports.Reports.saveGMReport(tmpFile, tmpFile2, dicIn, sii);
                                    if (isglt)
                                    {
                                        attachment = new System.Net.Mail.Attachment(tmpFile2, "application/octet-stream");
                                        disposition = attachment.ContentDisposition;
                                        disposition.DispositionType = "attachment";
                                        disposition.FileName = "RenvavikReport.glt";
                                        disposition.Size = new FileInfo(tmpFile2).Length;
                                    }
                                    // A .glt that could not be made or is over the limit ends the
                                    // command with "toobig" and sends nothing.
                                    if (!isglt || disposition.Size > sizeLimit)
                                    {
                                        rsp = "toobig";
                                        return;
                                    }
                                }
                                else
                                {
                                    attachment = new System.Net.Mail.Attachment(tmpFile, "application/octet-stream");
                                    disposition = attachment.ContentDisposition;
                                    disposition.DispositionType = "attachment";
                                    disposition.Size = new FileInfo(tmpFile).Length;
                                    disposition.FileName = "RenvavikReport.pdf";
                                }

                                // An attachment within the limit is added and counts toward the
                                // running total sizeCui. A PDF over the limit leaves success
                                // false, so the HTML fallback below is used.
                                if (disposition.Size <= sizeLimit)
                                {
                                    emailTalreMex.Attachments.Add(attachment);
                                    success = true;
                                    sizeCui += disposition.Size;
                                }

                                if (!success)
                                {
                                    // Links of the form href = "attachments/... are cut to the
                                    // bare file name, which matches the names the attachment files
                                    // get below.
                                    string tmpHTML = dicIn["html"].ToString().Replace("href = \"attachments/", "href=\"");
                                    System.IO.MemoryStream stream = new System.IO.MemoryStream();
                                    System.IO.StreamWriter writer = new System.IO.StreamWriter(stream);
                                    writer.Write(tmpHTML);
                                    writer.Flush();
                                    stream.Position = 0;
                                    System.Net.Mail.Attachment attachment2 = new System.Net.Mail.Attachment(stream, "application/octet-stream");
                                    System.Net.Mime.ContentDisposition disposition2 = attachment2.ContentDisposition;
                                    disposition2.FileName = "RenvavikReport.htm";
                                    disposition2.Size = stream.Length;
                                    disposition2.DispositionType = "attachment";

                                    emailTalreMex.Attachments.Add(attachment2);
                                    sizeCui += disposition2.Size;
                                }

                                // Attachment files are added only in the fallback case, and only
                                // when the request includes them.
                                if (!success && dicIn.ContainsKey("att") && dicIn.ContainsKey("incAtt") && dicIn["incAtt"].ToString() == "True")
                                {
                                    try
                                    {
                                        string[] attList = dicIn["att"].ToString().Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries);
                                        string usrfpath = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");
                                        DirectoryInfo di = new FileInfo(usrfpath).Directory;
                                        DirectoryInfo[] tatdir = di.GetDirectories("tat");
                                        if (tatdir.Length == 1)
                                        {
                                            foreach (string att in attList)
                                            {
                                                var attsArr = tatdir[0].GetFiles(att + "*");
                                                foreach (var attFile in attsArr)
                                                {
                                                    fileNum++;
                                                    // A single file over the limit is skipped and
                                                    // counted in biggerFile.
                                                    if (attFile.Length > sizeLimit) { biggerFile += 1; continue; }
                                                    // When the next file would push the total over the
                                                    // limit, the message built so far is sent at once
                                                    // with an empty body and a numbered subject, such as
                                                    // "Report - 1". Later files go into a new message.
                                                    if ((attFile.Length + sizeCui) > sizeLimit)
                                                    {
                                                        emailTalreMex.From = new MailAddress("sender@moneyapp.example", myDisplayName);
                                                        emailTalreMex.ReplyTo = new MailAddress(emailFrom);
                                                        emailTalreMex.Subject = subject + " - " + (emailNumber + 1);
                                                        emailTalreMex.IsBodyHtml = true;
                                                        emailTalreMex.Body = "";
                                                        emailTalreMex.To.Add(to);
                                                        smtpClient.Send(emailTalreMex);
                                                        emailNumber += 1;
                                                        emailTalreMex = new System.Net.Mail.MailMessage();
                                                    }

                                                    System.Net.Mail.Attachment att2 = new System.Net.Mail.Attachment(attFile.FullName, "application/octet-stream");
                                                    System.Net.Mime.ContentDisposition att3 = att2.ContentDisposition;
                                                    att3.CreationDate = attFile.CreationTime;
                                                    att3.ModificationDate = attFile.LastWriteTime;
                                                    att3.ReadDate = attFile.LastAccessTime;
                                                    att3.FileName = attFile.Name;
                                                    att3.Size = attFile.Length;
                                                    att3.DispositionType = "attachment";
                                                    emailTalreMex.Attachments.Add(att2);
                                                    sizeCui += attFile.Length;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex) { }
                                }
                                
                                

                                try
                                {
                                    if (File.Exists(tmpFile))
                                    {
                                        File.Delete(tmpFile);
                                    }
                                }
                                catch { }
                                // The sender is a fixed address with a display name, and Reply-To
                                // is the user's email so answers go to the user.
                                emailTalreMex.From = new MailAddress("sender@moneyapp.example", myDisplayName);
                                emailTalreMex.ReplyTo = new MailAddress(emailFrom);
                                emailTalreMex.Subject = subject;
                                emailTalreMex.IsBodyHtml = true;
                                emailTalreMex.To.Add(to);
                                string gltString = isglt ? "<br/><br/>To open .glt files please <a href=\"https://moneyapp.example/intl/en/download\">use Renvavik Money</a>.<br/><br/>" : "";
                                string emailFromHtml = System.Net.WebUtility.HtmlEncode(emailFrom);
                                // A blank body gets the default text. Otherwise the user's text is
                                // HTML-encoded, so any markup in it shows as plain text. The
                                // sender address is encoded too.
                                if (body.Trim() == "")
                                {
                                    emailTalreMex.Body = "<div>Hi,</div><br/><div>Please find attached a Renvavik report sent to you by " + emailFromHtml + " .</div>" + gltString + "<br/><br/><div>Have a nice day,</div><br/><br/><a href=\"https://moneyapp.example\">moneyapp.example</a>";
                                }
                                else
                                {
                                    emailTalreMex.Body = "<div>" + System.Net.WebUtility.HtmlEncode(body) + "</div><br/><br/><br/><br/><br/>____________________________________<br/><br/><div>This Renvavik report was sent to you by " + emailFromHtml + " .</div>" + gltString;
                                }

                                // SendAsync returns at once, and send errors surface only in
                                // SmtpClient_SendCompleted. emailNumber therefore counts queued
                                // messages, so the "ok" below means the last email was queued.
                                smtpClient.SendAsync(emailTalreMex, null);
                                emailNumber += 1;

                                #endregion
                            }
                            catch (Exception ex)
                            {
                                responseDic["error"] = ex.Message;
                                rsp = ex.Message;
                                return;
                            }
                            if (emailNumber > 0)
                            {
                                rsp = "ok";
                                return;
                            }


                            else
                            {
                                rsp = "Error sending mail. Please report it to Renvavik.";
                                return;
                            }
                        }

                    case "saveActionEdit":
                        {
                            if (sequence == null){ break; }
                            var dicIn = CBJSONSerializer.instance.Deserialize<Dictionary<string, object>>(Argument);
                            // Argument is JSON with the action's "docid" and either "repeat" or
                            // "valueType". A docid not in the sequence leaves action null, and
                            // using it throws, giving "error".
                            var action = sequence.getAction(dicIn["docid"].ToString());
                            if (dicIn.ContainsKey("repeat"))
                            {
                                action.repeat = dicIn["repeat"].ToString();
                                // For a repeat, the reply adds the external account ID of the
                                // first repetition and, in "extAccIDs", that ID joined with the
                                // parallel repeat elements' IDs by " , ", for example "A1 , B1".
                                dicIn["extAccID"] = action.wmHTMLElement.getRepeatExternalAccountID(action.repeat, 0);
                                var actions = WebMacroSequence.findParallelRepeatElements(action.wmHTMLElement);
                                dicIn["extAccIDs"] = dicIn["extAccID"];
                                foreach (var wmHTMLElement in actions)
                                {
                                    dicIn["extAccIDs"] += " , " + wmHTMLElement.getRepeatExternalAccountID(action.repeat, 0);
                                }

                            }
                            else if (dicIn.ContainsKey("valueType") && action.wmHTMLElement != null)
                            {
                                action.wmHTMLElement.valueType = dicIn["valueType"].ToString();
                            }

                            rsp = ser.Serialize(dicIn);
                            break;
                        }

                    case "saveUserSettings":
                        {
                            bool syncchkb = GetUserSetting("syncchk").ToLower() == "true";
                            // The save itself is handled by sharedHandleCommand, which sets the
                            // reply.
                            this.sharedHandleCommand(Command, Argument, out rsp);

                            bool syncchka = GetUserSetting("syncchk").ToLower() == "true";
                            break;
                        }

                    case "destroyallsync":
                        {
                            var dbCommands = UsersData.getDBCommands(sii.encemail);
                            var dbSync = new ClientServerDBSync(dbCommands, false);
                            // Sync data is removed from the cloud named in the user settings, and
                            // the last-sync time stamps for that cloud and sync folder are reset
                            // to empty ones.
                            string cloud = GetUserSetting(dbCommands, "cloud");
                            dbSync.DestroySyncData(cloud, sii);
                            Talremex.Cloud.CloudService.getNewServiceInstance(cloud, GetUserSetting(dbCommands, "syncfolder")).setCloudSyncLastTimeStamp(sii,new CloudService.SyncTimeStamps());
                            break;
                        }

                    case "setSyncMethod":
                        {
                            string method = "";
                            string syncchk = GetUserSetting("syncchk");
                            // The server gets the cloud name when sync is on, or "stopSync" when
                            // it is off.
                            if (syncchk.ToLower() == "true")
                            {
                                method = GetUserSetting("cloud");
                            }
                            else
                            {
                                method = "stopSync";
                            }
                            server.sendCommand("setSyncMethod", method, handleServerResponse, -1);
                            break;
                        }

                    case "SyncUDNow":
                        {
                            DBOptimizer.syncUserData(sii, Argument);
                            break;
                        }

                    case "promptUser":
                        {
                            // Any open prompt is closed first so only one is shown. The reply is
                            // what the user entered.
                            UserPrompt.CloseAllDialogs();
                            rsp = UserPrompt.ShowDialog(Argument, "");
                            break;
                        }

                    case "SMSCodeEntered":
                        {
                            var argDic = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(Argument);
                            // During a background run the code is not applied here. The whole
                            // Argument is stored under "wfui" with no user key instead.
                            if (this._autodownloading_inbackground)
                            {
                                UsersData.saveData("wfui", Argument, "");
                            }
                            else if (this.sequence != null && this.website_play.docid == argDic["webid"])
                            {
                                if (this.sequence.wa_curr.actionType == WebMacroAction.ActionTypes.Input && this.sequence.wa_curr.wmHTMLElement.isOnPlayFieldInput())
                                {
                                    this.sequence.setUserInput(argDic["smscode"]);
                                    if (!string.IsNullOrEmpty(argDic["smscode"]))
                                    {
                                        rsp = "ok";
                                    }
                                }
                            }


                            break;
                        }

                    case "updateSequence":
                        {
                            // Argument is "domain,webid". The public sequences for the domain are
                            // fetched, and the site is marked "gettingseq" with the new seqid.
                            // Without a comma, arg[1] throws and the reply is "error".
                            var arg = Argument.Split(new char[] { ','});
                            var domain = arg[0];
                            var webid = arg[1];
                            string temp_scriptSeq = "";
                            this.getPublicSeqs(domain, out temp_scriptSeq, webid, true);
                            var web =  new MoneyWebSite(webid, sii);
                            web.wm_dwnstatus.setStatus("gettingseq");
                            web.seqid = temp_scriptSeq;
                            web.save(sii);
                            break;
                        }

                    case "getSeq":
                        {
                            var web =  new MoneyWebSite(Argument, sii);
                            // Only sites that are not public return their sequence as
                            // user-sequence JSON; public sites reply with "".
                            if (!web.isPublic && web.sequence != null)
                            {
                                rsp = CBJSONSerializer.instance.Serialize(web.sequence.getUserSequenceJSON());
                            }
                            break;
                        }
                    case "notifyPopup":
                        {
                            // The full Command, including any "***" parts, is passed on, not only
                            // the operation name.
                            NotifyForm.command(Command, Argument);
                            break;
                        }

                    // These commands are accepted and ignored, so they do not reach
                    // sharedHandleCommand.
                    case "tellFriend":
                        break;

                    case "textfocus":
                        break;

                    case "textunfocus":
                        break;

                    default:
                        {
                            // The full Command, not just the operation name, is passed on so the
                            // shared handler sees the same text.
                            sharedHandleCommand(Command, Argument, out rsp);
                        }
                        break;
                }
            }
            catch(OutOfMemoryException) {
                // Out-of-memory is reported to the page through the GUI function "outofmemory"
                // instead of being logged.
                guimanager.callGUIFunction("outofmemory");
                rsp = "error";
            }
            catch (Exception ex)
            {
                // Any other exception is logged with the command and the reply is "error".
                // Exceptions inside the Task.Run and Task.Factory.StartNew bodies above are not
                // caught here.
                Talremex.Scheduler.ErrorLogger.logError("Exception at handleCommand in GUICommandHandler", "Command=" + Command, ex);
                rsp = "error";
            }
        }
    }
}
