/*
 * Builds a record of an error's details and either stores it in the local error database as an
 * unreported row or sends it to the server at once. logError gathers the fields, saveLoggedError
 * inserts them and then calls reportErrors, and reportErrors turns the stored rows, or the
 * immediate dictionary, into a header row followed by value rows. It sends that table through the
 * GUI command handler's server connection. The shared reportingErrors flag stays set after a send
 * until handleServerResponse runs. On an "OK" reply, or on an exception while sending, the whole
 * error database file is deleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using Talremex.Database;

namespace Talremex.Scheduler
{
    public static class ErrorLogger
    {
        static CBJSONSerializer jsonSerializer;
        static DataBaseCommands dbc = null;
        /// <summary>
        /// Set when reportErrors starts. reportErrors clears it itself only when nothing was sent;
        /// after a send, handleServerResponse clears it.
        /// </summary>
        public static bool reportingErrors = false;
        static ErrorLogger()
        {
            jsonSerializer = new CBJSONSerializer();
            dbc = UsersData.getGlobalDBCommands("errorDB");
        }

        /// <summary>
        /// Passes sendnow as true, so the record skips the database and goes straight to
        /// reportErrors.
        /// </summary>
        public static void sendErrorNow(string errorCode, string msg, Exception ex = null,
            object screenshot = null, string attachment = "", string subject = "")
        {
            logError(errorCode, msg, ex , screenshot , attachment, subject, true);
        }

        public static void logError(string errorCode, string msg, Exception ex = null, 
            object screenshot = null, string attachment = "", string subject="", bool sendnow=false)
        {
            GUI.GUICommandHandler mw = GUI.GUICommandHandler.getInstance();
            if (mw != null) mw.clickLog("logError,"+errorCode+","+msg+","+(ex==null ? "" : ex.Message));
            // The database handle is fetched again on each call, so saveLoggedError always inserts
            // through the handle current at log time.
            dbc = UsersData.getGlobalDBCommands("errorDB");
            Dictionary<string, object> dic = new Dictionary<string, object>();
            // Most values are wrapped in literal double quotes. The user, screenshot and
            // attachment values are added without quotes.
            dic.Add("errorCode", "\"" + errorCode + "\"");
            dic.Add("errorMsg", "\"" + msg + "\"");
            dic.Add("subject", "\"" + subject+ "\"");
            dic.Add("version", "\"" + Program.MessageWindow.cbVersion +" "+ Program.MessageWindow.cbBuild + "\"");
            if (GUI.GUICommandHandler.getInstance() != null && GUI.GUICommandHandler.getInstance().sii != null)
            {
                dic.Add("user", GUI.GUICommandHandler.getInstance().sii.email);
            }
            else
            {
                // If no GUI session exists, the user is read from the stored "lu" value as
                // serialized sign-in info. Any exception here is swallowed, so the error is still
                // logged, just without a user.
                try
                {
                    string loggedUser = null;
                    if (UsersData.loadData("lu", out loggedUser) && loggedUser != null && loggedUser != "")
                    {
                        FFUser.signInInfo sii = jsonSerializer.Deserialize<FFUser.signInInfo>(loggedUser);
                        if (sii != null && sii.email != "") dic.Add("user", sii.email);
                    }
                }
                catch { }
            }
            dic.Add("osinfo", "\"" + Program.osinfo + "\"");
            dic.Add("mainProc", "\"" + Program.MessageWindow.isParentProcess.ToString() + "\"");
            dic.Add("machineID", "\"" + GUI.GUICommandHandler.getMachineID() + "\"");
            if (ex != null)
            {
                dic.Add("trace", "\"" + ex.StackTrace + "\"");
                dic.Add("message", "\"" + ex.Message + "\"");
            }
            // The email goes out before the screenshot and attachment are added, so it never
            // contains them.
            if (errorCode == "UserErrorReport")
            {
                Email.sendMailToSupport("UserErrorReport_viaEmail", jsonSerializer.Serialize(dic));
            }
            if (screenshot != null)
            {
                // The screenshot must be an Image, or the cast throws. It is embedded as a base64
                // data-URI HTML img tag.
                string imgStr = Tools.Images.ImageToString.GetStringFromImage((Image)screenshot);
                string imghtml = "<img alt=\"\" src=\"data:image/bmp;base64," + imgStr + "\" />";
                dic.Add("screenshot", imghtml);
            }
            if (attachment != "") dic.Add("attachment", attachment);
            if (!sendnow)
                saveLoggedError(dic);
            else reportErrors(dic);
            string ver = "";
            ver = Program.MessageWindow.cbVersion + " " + Program.MessageWindow.cbBuild;
            if (mw != null) mw.clickLog(errorCode+" "+msg+" "+subject + " ver:"+ ver);
        }

        /// <summary>
        /// Adds a false "reported" flag and inserts the row into the "log" table. The following
        /// reportErrors call then sends every unreported row, this one included. If the dictionary
        /// already has a "reported" key, Add throws.
        /// </summary>
        public static void saveLoggedError(Dictionary<string, object> dic)
        {
            dic.Add("reported", false);
            dbc.insert("log", ref dic);
            reportErrors();
        }
        
        
        /// <summary>
        /// The table sent has column names in its first list and string values in the rows after
        /// it. For example, a dictionary {errorCode:"\"E1\"", errorMsg:"\"m\""} becomes
        /// [["errorCode","errorMsg"],["\"E1\"","\"m\""]].
        /// </summary>
        public static void reportErrors( Dictionary<string, object> dic_sendNow = null)
        {
            reportingErrors = true;
            List<List<string>> errors = new List<List<string>>();
            if (dic_sendNow == null)
            {
                dbc = UsersData.getGlobalDBCommands("errorDB");
                Dictionary<string, object> fltr = new Dictionary<string, object>();
                fltr.Add("reported", false);
                DataTable dt = dbc.db.SelectWhere("log", fltr);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The header comes from the table's columns, so each row list lines up with it
                    // by position.
                    errors.Add(dt.Rows[0].Table.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToList());
                    foreach (DataRow dr in dt.Rows)
                    {
                        List<string> row = new List<string>(dr.ItemArray.Length);
                        for (int i = 0; i < dr.ItemArray.Length; i++)
                        {
                            if (dr[i] != null)
                                row.Add(dr[i].ToString());
                            else
                                row.Add("");
                        }
                        errors.Add(row);
                    }
                }
            }
            else
            {
                List<string> cols = new List<string>();
                List<string> row = new List<string>();
                foreach (KeyValuePair<string, object> kvp in dic_sendNow)
                {
                    cols.Add(kvp.Key);
                    row.Add(kvp.Value == null ? "" : kvp.Value.ToString());
                }
                errors.Add(cols);
                errors.Add(row);
            }
            if (errors.Count > 0)
            {
                try
                {
                    string jsonur =jsonSerializer.Serialize(errors);
                    GUI.GUICommandHandler gch = GUI.GUICommandHandler.getInstance();
                    // With no GUI handler, nothing is sent: the stored rows stay in the database
                    // and the flag is cleared below.
                    if (gch != null)
                    {
                        GUI.ServerConection server = gch.server;
                        server.sendCommand("logError", jsonur, handleServerResponse, -1, "");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    GUI.GUICommandHandler.getInstance().clickLog("exception at reportErrors: "
                        + (ex == null ? "" : ex.Message));
                    DataBaseCommands errdbc = UsersData.getGlobalDBCommands("errorDB");
                    Dictionary<string, object> fltr = new Dictionary<string, object>();
                    File.Delete(errdbc.db.dbfile);
                }
            }
            reportingErrors = false;
        }

        /// <summary>
        /// Stored rows are never marked as reported. Instead, an "OK" reply deletes the whole error
        /// database file. A null response throws inside the try and is ignored, and the flag is
        /// cleared in every case.
        /// </summary>
        public static void handleServerResponse(string Command, string Argument, string response, int resp_num)
        {

            try
            {
                if (response.StartsWith("OK"))
                {
                    DataBaseCommands errdbc = UsersData.getGlobalDBCommands("errorDB");
                    Dictionary<string, object> fltr = new Dictionary<string, object>();
                    File.Delete(errdbc.db.dbfile);
                }
            }
            catch { }
            reportingErrors = false;
        }
    }
}
