/*
 * Records errors and forwards them to the server. logError builds a dictionary for each error: a
 * quoted code and message, subject, version, user, OS and machine details, and optional trace,
 * screenshot and attachment. Normally the dictionary is stored in a log table in the global
 * "errorDB" database, after which all unreported rows are reported; with sendnow, only that entry
 * is reported, directly. reportErrors turns the data into a list of string lists with a header
 * row, serializes it and sends it as a logError server command. handleServerResponse deletes the
 * database file on an OK reply, and it also clears reportingErrors after a successful send.
 */
using Talremex.Database;
using Talremex.GUI;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using static Talremex.Tools.Images;

namespace Talremex.Scheduler
{
    public static class ErrorLogger
    {
        private static CBJSONSerializer jsonSerializer = new CBJSONSerializer();
        /// <summary>
        /// Commands for the global errorDB. The field is reassigned from UsersData before each use
        /// in logError and reportErrors.
        /// </summary>
        private static DataBaseCommands dbc = null;
        public static bool reportingErrors;

        static ErrorLogger()
        {
            ErrorLogger.reportingErrors = false;
            dbc = UsersData.getGlobalDBCommands("errorDB");
        }

        /// <summary>
        /// The same as logError with sendnow set, so the entry skips the local table and is
        /// reported at once. Here ex comes before src in the argument list, unlike in logError.
        /// </summary>
        public static void sendErrorNow(string errorCode, string msg, string src, System.Exception ex = null, object screenshot = null, string attachment = "", string subject = "")
        {
            ErrorLogger.logError(errorCode, msg, ex, src, screenshot, attachment, subject, true);
        }

        public static void logError(string errorCode, string msg, Exception ex = null, string src = "", object screenshot = null, string attachment = "", string subject = "", bool sendnow = false)
        {
            try
            {
                GUICommandHandler cmdHandler = GUICommandHandler.getInstance();
                // The exception's message and stack trace are appended to msg, so they appear in
                // errorMsg and again, separately, in trace and message below.
                msg = msg + " " + (ex == null ? "" : ex.Message + ". " + ex.StackTrace);
                if (cmdHandler != null)
                    cmdHandler.clickLog("logError," + errorCode + "," + msg);
                if (cmdHandler != null && cmdHandler.robot_autodownloading)
                    Talremex.Agg.Robot.Log(ex);
                ErrorLogger.dbc = UsersData.getGlobalDBCommands("errorDB");
                var d = new Dictionary<string, object>();
                // Most string values are wrapped in double quotes before storage. user,
                // screenshot, attachment and src are stored unquoted.
                d.Add("errorCode", "\"" + errorCode + "\"");
                d.Add("errorMsg", "\"" + msg + "\"");
                d.Add("subject", "\"" + subject + "\"");
                d.Add("version", "\"" + Program.version + "\"");
                FFUser.signInInfo signInInfo = null;
                // The user comes from the live handler's sii when one exists, otherwise from the
                // saved "lu" sign-in record. If neither gives an email, no user key is added.
                if (cmdHandler != null && cmdHandler.sii != null)
                {
                    d.Add("user", GUICommandHandler.getInstance().sii.email);
                }
                else
                {
                    try
                    {
                        string ssii;
                        if (UsersData.loadData("lu", out ssii) && ssii != null && ssii != "")
                        {
                            signInInfo = ErrorLogger.jsonSerializer.Deserialize<FFUser.signInInfo>(ssii);
                            if (signInInfo != null && signInInfo.email != "")
                            {
                                d.Add("user", signInInfo.email);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                d.Add("osinfo", "\"" + Program.osinfo + "\"");
                d.Add("mainProc", "\"" + Program.MessageWindow.isParentProcess.ToString() + "\"");
                d.Add("machineID", "\"" + GUICommandHandler.getMachineID() + "\"");
                if (ex != null)
                {
                    d.Add("trace", "\"" + ex.StackTrace + "\"");
                    d.Add("message", "\"" + ex.Message + "\"");
                }
                // User reports and code "101" are also emailed to support using the dictionary as
                // it stands here, so screenshot, attachment and src are not included.
                if (errorCode == "UserErrorReport" || errorCode == "101")
                {
                    Email.sendMailToSupport("UserErrorReport_viaEmail", ErrorLogger.jsonSerializer.Serialize(d));
                }
                if (screenshot != null)
                {
                    string stringFromImage = ImageToString.GetStringFromImage((Image)screenshot);
                    // The screenshot is embedded as an HTML img tag with a base64 bmp data URI.
                    string val = "<img alt=\"\" src=\"data:image/bmp;base64," + stringFromImage + "\" />";
                    d.Add("screenshot", val);
                }
                if (attachment != "")
                {
                    d.Add("attachment", attachment);
                }
                d.Add("src", src);
                if (!sendnow)
                {
                    ErrorLogger.saveLoggedError(d);
                }
                else
                {
                    ErrorLogger.reportErrors(d);
                }
                string verssion = "";


                // Only the part of the version before the first comma goes into the local log
                // line.
                verssion = Program.version.Split(',')[0];

                if (cmdHandler != null)
                    cmdHandler.clickLog(errorCode + " " + msg + " " + subject + " ver:" + verssion);
            }
            catch (Exception ex2)
            {
                try
                {
                    GUICommandHandler.getInstance().clickLog(errorCode + " " + msg + " " + subject + " ver:" + Program.version);
                    GUICommandHandler.getInstance().clickLog(("error logger error: " + ex2.Message + " ver:" + Program.version));
                }
                catch
                {
                }
            }
        }

        public static void saveLoggedError(Dictionary<string, object> dic)
        {
            // The row is stored with reported=false, which is the value reportErrors selects on.
            // The call that follows then tries to send every such row.
            dic.Add("reported", false);
            ErrorLogger.dbc.insert("log", ref dic);
            ErrorLogger.reportErrors(null);
        }

        public static void reportErrors(Dictionary<string, object> dic_sendNow = null)
        {
            ErrorLogger.reportingErrors = true;
            List<List<string>> list = new List<List<string>>();
            if (dic_sendNow == null)
            {
                ErrorLogger.dbc = UsersData.getGlobalDBCommands("errorDB");
                Dictionary<string, object> l = new Dictionary<string, object>();
                l.Add("reported", false);
                DataTable dataTable = ErrorLogger.dbc.db.SelectWhere("log", l);
                if (dataTable != null && dataTable.Rows.Count > 0)
                {
                    // The first inner list holds the column names, and each following list holds
                    // one row's values as strings. A DBNull value becomes an empty string through
                    // ToString.
                    list.Add(dataTable.Rows[0].Table.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToList<string>());
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        List<string> stringList = new List<string>(dataRow.ItemArray.Length);
                        for (int i = 0; i < dataRow.ItemArray.Length; ++i)
                        {
                            if (dataRow[i] != null)
                            {
                                stringList.Add(dataRow[i].ToString());
                            }
                            else
                            {
                                stringList.Add("");
                            }
                        }
                        list.Add(stringList);
                    }
                }
            }
            else
            {
                // For send-now the same shape is built from the dictionary: its keys form the
                // header and its values a single row.
                List<string> stringList1 = new List<string>();
                List<string> stringList2 = new List<string>();
                foreach (KeyValuePair<string, object> keyValuePair in dic_sendNow)
                {
                    stringList1.Add(keyValuePair.Key);
                    stringList2.Add(keyValuePair.Value == null ? "" : keyValuePair.Value.ToString());
                }
                list.Add(stringList1);
                list.Add(stringList2);
            }
            if (list.Count <= 0)
            {
                ErrorLogger.reportingErrors = false;
                return;
            }
            try
            {
                string str = jsonSerializer.Serialize(list);
                GUICommandHandler guiCommandHandler = GUICommandHandler.getInstance();
                if (guiCommandHandler != null)
                {
                    // After a successful send, reportingErrors stays true until
                    // handleServerResponse clears it.
                    guiCommandHandler.server.sendCommand("logError", str, handleServerResponse, -1, "");
                    return;
                }
            }
            catch (Exception ex)
            {
                // If serializing or sending throws, the error database file is deleted, which
                // discards all stored rows.
                GUICommandHandler.getInstance().clickLog(("exception at reportErrors: " + (ex == null ? "" : ex.Message)));
                DataBaseCommands globalDbCommands = UsersData.getGlobalDBCommands("errorDB");
                Dictionary<string, object> values = new Dictionary<string, object>();
                File.Delete(globalDbCommands.db.dbfile);
            }
            ErrorLogger.reportingErrors = false;
        }

        /// <summary>
        /// A response starting with OK deletes the whole errorDB file. Any other response leaves
        /// the rows in place for the next report. The flag is cleared in every case.
        /// </summary>
        public static void handleServerResponse(string Command, string Argument, string response, int resp_num)
        {
            try
            {
                if (response.StartsWith("OK"))
                {
                    DataBaseCommands globalDbCommands = UsersData.getGlobalDBCommands("errorDB");
                    Dictionary<string, object> values = new Dictionary<string, object>();
                    File.Delete(globalDbCommands.db.dbfile);
                }
            }
            catch
            {
            }
            ErrorLogger.reportingErrors = false;
        }
    }
}
