/*
 * Reports, once per stored record, that an import file produced no data, and recovers the last
 * signed-in user. reportImpFile reads the user's "lif" record. If that record has no "sent" key,
 * it issues "reportError" through the shared handler and saves the record back with "sent" added,
 * so later calls do nothing. getLastUserSii deserializes the "lu" record into sign-in details.
 */
using Talremex.Database;
using static FFUser;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Talremex.GUI
{
    public partial class GUICommandHandler
    {
        public void reportImpFile(signInInfo sii)
        {
            try
            {
                String res = "";
                UsersData.loadData("lif", out res, sii.encemail, "");
                // An empty result means no "lif" record exists for this user, so nothing is
                // reported.
                if (res != "")
                {
                    var dat = CBJSONSerializer.instance.Deserialize<Dictionary<String, String>>(res);
                    if (!dat.ContainsKey("sent"))
                    {

                        Dictionary<String, Object> noBankCodeError = new Dictionary<String, Object>();
                        noBankCodeError["importingFile"] = "True";
                        noBankCodeError["sendHtml"] = "True";
                        noBankCodeError["str"] = "code generated - no Data Found at import file";
                        String resp = "";
                        getInstance().handleCommand("reportError", CBJSONSerializer.instance.Serialize(noBankCodeError), out resp);
                        // The marker is saved only after the report command returns; if anything
                        // above throws, the catch ends the method unsaved and a later call tries
                        // again.
                        dat.Add("sent", "True");
                        UsersData.saveData("lif", CBJSONSerializer.instance.Serialize(dat), sii.encemail);

                    }
                }
            }
            catch (Exception ee)
            {
            }
        }


        private static CBJSONSerializer ser = new CBJSONSerializer();
        private static GUICommandHandler instance = null;
        public static String country = "";
        public static String countryCode = "";

        /**
         * Gives back the last signed-in user
         */
        public static FFUser.signInInfo getLastUserSii()
        {
            String sr;
            UsersData.loadData("lu", out sr, "", "");
            // A missing record yields null, so callers must check before use.
            if (sr == "") return null;
            return ser.Deserialize<FFUser.signInInfo>(sr);
        }
    }
}
