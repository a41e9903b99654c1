/*
 * Resolves a web domain to a stored macro sequence by looking up the first matching row in the
 * global "seqs" table and loading that sequence's cached file, if one exists. The loaded text is
 * returned to the caller. The known sequence and document IDs are then sent to the server in a
 * "getPublicSeqs" request. The server's reply goes to the supplied handler, not to the return
 * value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Talremex.Database;
using Talremex.GUI;

namespace Talremex.DataExtraction.Web
{
    public class WebMacroSequenceManager
    {
		
        public async System.Threading.Tasks.Task GetSequenceByProviderID(string providerId, bool forceCheckForUpdates = false)
        {
        }

        public async System.Threading.Tasks.Task GetSequenceByProviderDomain(string domain, bool forceCheckForUpdates = false)
        {
        }

        public static string GetSequence(string domain, out string seqid, string webdocid, bool saveandrun, bool isrobot, responseHandler handleServerResponse)
        {
            seqid = "";
            // An empty or null domain returns "" with seqid "" and sends no server request.
            if (domain == "" || domain == null)
            {
                return "";
            }
            string seqidpublic = "";
            string docidpublic = "";
            string retstr = "";

            var db = UsersData.getGlobalDBCommands("api.gbseq");
            Dictionary<string, object> parameters1 = new Dictionary<string, object>();
            // The domain is wrapped in double quotes for this table lookup, but it is sent
            // unquoted to the server below.
            parameters1.Add("domain", "\"" + domain + "\"");
            DataTable res = db.db.SelectWhere("seqs", parameters1);
            if (res != null && res.Rows.Count > 0)
            {
                foreach (DataRow x in res.Rows)
                {
                    object o = DataBase.getDataRowValue(x, "seqid");
                    seqidpublic = o == null ? "" : o.ToString();
                    docidpublic = DataBase.getDataRowValue(x, "docid").ToString();
                    // Only the first matching row is used; any later rows are ignored.
                    break;
                }
            }
            if (seqidpublic.Length > 0)
            {
                try
                {
                    // For example, "1.2, a" becomes "1_2_a", which is then used to build the cache
                    // name "sq.sqs1_2_a".
                    var sid = seqidpublic.Replace(".", "_").Replace(",", "_").Replace(" ", "");
                    if (System.IO.File.Exists(UsersData.getObjectFilePath("sq.sqs" + sid, "")))
                    {
                        UsersData.loadData("sq.sqs" + sid, out retstr, "", "");
                    }
                    else
                        seqidpublic = "";
                }
                catch
                {
                    seqidpublic = "";
                }
            }
            seqid = seqidpublic;
            Dictionary<string, object> parameters = new Dictionary<string, object>();
            parameters["domain"] = domain;
            parameters["docid"] = webdocid;
            parameters["seqid"] = seqidpublic;
            parameters["seqtbldocid"] = docidpublic;
            // Booleans are sent as the strings "1" or "0".
            parameters["saveandrun"] = saveandrun ? "1" : "0";
            if (isrobot)
            {
                // The "target" key is added only for robot requests.
                parameters["target"] = "robot";
            }
            ServerConection srvcon = new ServerConection(null);
            string str = CBJSONSerializer.instance.Serialize(parameters);
            srvcon.sendCommand("getPublicSeqs", str, handleServerResponse, -1, "");
            return retstr;
        }
    }
}
