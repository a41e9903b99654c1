/*
 * Reads all userSettings rows, deserializes each through the shared serializer and groups them
 * into lists keyed by label. Delete removes one setting, matched by docid, with the trailing flag
 * set.
 */
using Talremex.Agg.models;
using System.Collections.Generic;
using System.Data;

namespace Talremex.MoneyManager
{
    class UserSetting: MoneyData
    {
        public string docid { get; set; }
        public string label { get; set; }
        public string value { get; set; }
        public static Dictionary<string, List<UserSetting>> LoadByLabels(DataBaseCommands dbc)
        {
            Dictionary<string, object> cond = new Dictionary<string, object>();

            Dictionary<string, List<UserSetting>> usdic = new Dictionary<string, List<UserSetting>>();

            DataTable result = dbc.db.SelectAll("userSettings", ref cond);

            // A null or empty table returns an empty dictionary rather than null.
            if (result != null && result.Rows.Count > 0) 
            {
                CBJSONSerializer.instance.DataTableToList(result, "").ForEach(item => {

                    var userSetting = CBJSONSerializer.instance.ToType<UserSetting>(item);

                    // A label's list is created the first time it appears, so two rows labelled X
                    // give one key holding two settings.
                    if (!usdic.ContainsKey(userSetting.label))
                    {
                        usdic[userSetting.label] = new List<UserSetting>();
                    }

                    usdic[userSetting.label].Add(userSetting);

                });
            }

            return usdic;
        }

        /// <summary>
        /// Moves this setting's row to the trash table (del_userSettings).
        /// </summary>
        public bool Delete(DataBaseCommands dbc)
        {
            Dictionary<string, object> where = new Dictionary<string, object>();
            where["docid"] = docid;
            return dbc.delete("userSettings", ref where, true);
        }
    }
}
