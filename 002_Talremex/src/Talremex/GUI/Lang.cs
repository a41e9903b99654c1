/*
 * Holds English labels for account type codes and looks up localized strings in embedded language
 * files. getJSLngResource reads the last user from the "lu" record and that user's "language"
 * setting, then parses the first embedded file named like "<name>.lng.<language>" as JSON and
 * follows a dotted key to a string.
 */
using Talremex.Database;
using Talremex.GUI;
using static FFUser;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Talremex.GUI
{
    public class Lang
    {
        public static Dictionary<String, String> lng;
        static Lang()
        {
                lng = new Dictionary<string, string>(100);
                lng.Add("ca", "Cash");
                lng.Add("cc", "Credit Card");
                lng.Add("inv", "Investment");
                lng.Add("lo", "Loan");
                lng.Add("pr", "Property");
                lng.Add("Close", "Close");

        }

        /// <summary>
        /// Returns "" when no user is stored, no file matches, or the path never reaches a string.
        /// </summary>
        public static String getJSLngResource(String filenameWithoutExtension, String key)
        {
            String res = "";
            UsersData.loadData("lu", out res, "", "");
            if (res != "")
            {
                signInInfo sii= CBJSONSerializer.instance.Deserialize<signInInfo>(res);
                DataBaseCommands dbcom = Talremex.Database.UsersData.getDBCommands(sii.encemail, "", "");
                String lang = GUICommandHandler.GetUserSetting(dbcom, "language");
                

                foreach (EmbeddedFile ef in FileEmbedder.embedded_files){
                    if (ef.fileName.Contains(filenameWithoutExtension+".lng." + lang))
                    {
                        Dictionary<String, Object> langResource = CBJSONSerializer.instance.Deserialize<Dictionary<String, Object>>(ef.contentString);
                        String[] parsedKeys = key.Split('.');
                        Object found = null;
                        // For key "menu.open" on {"menu":{"open":"Open"}}, found becomes the menu
                        // dictionary, then "Open". A segment missing from the current level leaves
                        // found unchanged, so the next segment is looked up at that same level.
                        foreach (String k in parsedKeys)
                        {
                            if (found == null && langResource.ContainsKey(k))
                            {
                                found = langResource[k];
                            }
                            else if (found != null && found is Dictionary<String, Object>)
                            {
                                Dictionary<String, Object> dict = found as Dictionary<String, Object>;
                                if (dict.ContainsKey(k))
                                {
                                    found = dict[k];
                                }
                            }

                            // A string ends the walk at once even if segments remain, so "title.x"
                            // gives the value of "title" when that is a string.
                            if (found is string)
                                return found.ToString();
                        }
                        // Only the first matching file is tried; if it yields no string the result
                        // is "".
                        break;
                    }
                }
            }
            return "";
        }
    }
}
