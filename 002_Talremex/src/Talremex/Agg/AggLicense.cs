/*
 * Keeps a per-client record of monthly usage counters and their limits, and decides whether a
 * client is still within quota. Every entry point goes through AggLicenseUsage.load, which reads
 * the stored JSON, starts a fresh record when it cannot use what is stored, and resets the
 * counters once a new month has begun. Changes are written back with save, which stores the same
 * JSON under two keys and can also send it to the server; the server's reply is then saved in
 * turn. Web-account usage is counted once per key through the per-user aggwebaccounts table, which
 * reset empties.
 */
using Talremex.Database;
using Talremex.GUI;

using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Talremex.Agg
{
    public static class AggLicense
    {

        private static Dictionary<string, AggLicenseUsage> usageStats = new Dictionary<string, AggLicenseUsage>();


        /// <summary>
        /// Selects which counter-and-limit pair HasQuota checks and getUsageAndStats reports.
        /// </summary>
        public enum AggLicenseUsageParameters
        {
            webaccounts,connections,connections_ok
        }
        /// <summary>
        /// Loads the current record, which may first reset it for a new month, and compares only
        /// the counter that licenseParameter selects against its limit. The limit is inclusive:
        /// with 4 web accounts allowed and 4 counted the result is still true, and at 5 it is
        /// false. A parameter value outside the three cases returns false.
        /// </summary>
        public static bool HasQuota(string clientID)
        {
            AggLicenseUsage usage = AggLicenseUsage.load(clientID);

            switch (usage.licenseParameter)
            {
                case AggLicenseUsageParameters.webaccounts:
                    if (usage.webaccounts_per_month <= usage.webaccounts_per_month_allowed)
                    {
                        return true;
                    }
                    break;
                case AggLicenseUsageParameters.connections:
                    if (usage.connections_per_month <= usage.connections_per_month_allowed)
                    {
                        return true;
                    }
                    break;
                case AggLicenseUsageParameters.connections_ok:
                    if (usage.connections_ok_per_month <= usage.connections_ok_per_month_allowed)
                    {
                        return true;
                    }
                    break;
            }

            return false;
        }


        /// <summary>
        /// Loads the record, increments one counter and saves, so each call writes the record even
        /// when nothing was counted. For web accounts the key is counted only if it is not yet in
        /// the aggwebaccounts table, and it is inserted there in the same step. An empty key counts
        /// nothing.
        /// </summary>
        public static void updateUsage(string clientID, AggLicenseUsageParameters paramtype, string webaccountkey = "")
        {
            DateTime now = DateTime.Now;
            AggLicenseUsage usage = AggLicenseUsage.load(clientID);

            switch (paramtype)
            {
                case AggLicenseUsageParameters.webaccounts:
                    if (!string.IsNullOrEmpty(webaccountkey))
                    {
                        //count webaccountkey only once
                        var dbcommands = UsersData.getDBCommands(FFUser.getEncEmail(clientID));
                        // The key is wrapped in double quotes with inner quotes doubled, so a"b
                        // becomes "a""b". The insert below builds the same form, so lookups match
                        // stored rows.
                        var wheredict = new Dictionary<string, object> { { "webaccountkey", "\"" + webaccountkey.Replace("\"", "\"\"") + "\"" } };
                        var result = dbcommands.db.SelectWhere("aggwebaccounts", wheredict);
                        if (result == null || result.Rows.Count == 0)
                        {
                            usage.webaccounts_per_month++;

                            var insertdict = new Dictionary<string, object> { { "webaccountkey", "\"" + webaccountkey.Replace("\"", "\"\"") + "\"" } };
                            dbcommands.db.Insert("aggwebaccounts", ref insertdict);
                        }
                    }
                    break;
                case AggLicenseUsageParameters.connections:
                    usage.connections_per_month++;
                    break;
                case AggLicenseUsageParameters.connections_ok:
                    usage.connections_ok_per_month++;
                    break;
            }


            usage.save();
        }


        /// <summary>
        /// Serializable usage record holding the limits, the month's counters, the parameter that
        /// decides which pair counts, and the time of the last save, which refresh uses to detect a
        /// new month.
        /// </summary>
        public class AggLicenseUsage
        {
            public string clientID = "";
            /// <summary>
            /// Filled in whenever an instance is constructed, including the fresh record that load
            /// creates.
            /// </summary>
            public string machineID = GUICommandHandler.getMachineID();

            public DateTime updateTime;

            /// <summary>
            /// These are the limits for a record created from scratch; a deserialized record
            /// carries whatever limits were stored or sent back by the server.
            /// </summary>
            public long webaccounts_per_month_allowed = 4;

            public long connections_per_month_allowed = 120;
            public long connections_ok_per_month_allowed = 120;
            //this depends on how much the client has agreed to pay


            public long webaccounts_per_month = 0;

            public long connections_per_month = 0;
            public long connections_ok_per_month = 0;


            /// <summary>
            /// Left unset, this holds the enum's first value, webaccounts, so a fresh record is
            /// judged and reported on web accounts.
            /// </summary>
            public AggLicense.AggLicenseUsageParameters licenseParameter;

            /// <summary>
            /// Set by reportToServer and run after the server's reply has been saved. A null
            /// argument there leaves an earlier callback in place.
            /// </summary>
            private Func<bool> onSaveDone = null;


            public AggLicenseUsage()
            {

            }

            public AggLicenseUsage(string clientID)
            { this.clientID = clientID; }


            /// <summary>
            /// Zeroes the counters and empties the web-account table so every key counts again. It
            /// then saves, which stamps updateTime with the current time, so refresh does not reset
            /// again within the same month.
            /// </summary>
            public void reset()
            {

                webaccounts_per_month = 0;
                connections_per_month = 0;
                connections_ok_per_month = 0;

                //clear all web account keys
                var dbcommands = UsersData.getDBCommands(FFUser.getEncEmail(clientID));
                dbcommands.db.ClearTable("aggwebaccounts");

                save();
            }

            /// <summary>
            /// Adds another record's counters to this one. Limits, parameter and time are left
            /// unchanged, and nothing is saved.
            /// </summary>
            public void addUsage(AggLicenseUsage usage)
            {

                webaccounts_per_month += usage.webaccounts_per_month;
                connections_per_month += usage.connections_per_month;
                connections_ok_per_month += usage.connections_ok_per_month;
            }


            /// <summary>
            /// Resets when the last save fell in a different calendar month or year. A save in
            /// March checked in April triggers a reset, and so does a save in December checked in
            /// January of the next year; each reset also saves. A fresh record has the default
            /// DateTime, year 1, so it is always reset on its first load.
            /// </summary>
            public void refresh()
            {
                DateTime now = DateTime.Now;


                AggLicenseUsage usage = this;
                if (usage.updateTime.Month != now.Month || usage.updateTime.Year != now.Year)
                {
                    usage.reset();
                }
            }




            /// <summary>
            /// Reads the JSON saved under the shared key and under this client's key, and uses it
            /// only when the two are equal. When they differ, or are empty, a new record for
            /// clientID is built instead. Either way refresh runs before returning, so callers
            /// never receive counts from a past month.
            /// </summary>
            public static AggLicenseUsage load(string clientID)
            {
                AggLicenseUsage toret;
                string usageJson = "";
                string lastjsonSaved = "";
                string lastjsonSavedDevice = "";

                UsersData.loadData("sdff45", out lastjsonSaved);
                UsersData.loadData("ghf456", out lastjsonSavedDevice, clientID);


                if (!(lastjsonSaved != lastjsonSavedDevice))
                {
                    usageJson = lastjsonSavedDevice;
                }


                if (string.IsNullOrEmpty(usageJson))
                {
                    toret = new AggLicenseUsage(clientID);

                    toret.clientID = clientID;
                }
                else
                {
                    toret = CBJSONSerializer.instance.Deserialize<AggLicenseUsage>(usageJson);
                }

                toret.refresh();
                return toret;
            }

            /// <summary>
            /// Stamps updateTime in UTC, then writes the same JSON under both keys that load
            /// compares, which keeps them equal after each save. The server report is optional. The
            /// return value is true whatever the two writes return.
            /// </summary>
            public bool save(bool report_to_server = false, Func<bool> _onSaveDone = null)
            {
                AggLicenseUsage usage = this;
                usage.updateTime = DateTime.UtcNow;


                string usageJson = CBJSONSerializer.instance.Serialize(this);

                UsersData.saveData("sdff45", usageJson);//save to handle change of active devices
                UsersData.saveData("ghf456", usageJson, clientID);


                if (report_to_server)
                    reportToServer(_onSaveDone);

                return true;

            }

            /// <summary>
            /// Sends the current record as JSON with the command AggReportQuota. The reply reaches
            /// handleServerResponse on this same instance, which is why the callback is kept in a
            /// field.
            /// </summary>
            public void reportToServer(Func<bool> _onSaveDone = null)
            {
                if (_onSaveDone != null)
                    onSaveDone = _onSaveDone;
                string usageJson = CBJSONSerializer.instance.Serialize(this);

                ServerConection sc = new ServerConection(null);

                sc.sendCommand("AggReportQuota", usageJson, handleServerResponse);
            }


            /// <summary>
            /// Treats the server's reply as a complete usage record and saves it over the local
            /// one, so the server's limits and counts replace what was stored. A callback that
            /// throws is dropped so it is not run again. A reply that cannot be parsed or saved is
            /// ignored, and in that case the callback is not run.
            /// </summary>
            public void handleServerResponse(string Command, string Argument, string response, int resp_num)
            {
                try
                {
                    AggLicenseUsage agLicenseResponse = CBJSONSerializer.instance.Deserialize<AggLicenseUsage>(response);



                    agLicenseResponse.save();

                    if (onSaveDone != null)
                    {
                        try
                        {
                            onSaveDone();
                        }
                        catch
                        {
                            onSaveDone = null;
                        }
                    }

                }
                catch
                {

                }
            }

            public static string getUsageAndStatsJson(string clientID)
            {
                return CBJSONSerializer.instance.Serialize(getUsageAndStats(clientID));
            }

            /// <summary>
            /// Builds a report with the client id, the last save time in the sortable "s" format
            /// (year-month-day, then "T", then hour:minute:second), and the allowed and used counts
            /// of the active parameter only.
            /// </summary>
            public static Dictionary<string, object> getUsageAndStats(string clientID)
            {
                AggLicenseUsage usage = AggLicenseUsage.load(clientID);

                Dictionary<string, object> d = new Dictionary<string, object>();
                d.Add("devID", clientID);
                d.Add("time", usage.updateTime.ToString("s"));


                switch (usage.licenseParameter)
                {
                    case AggLicenseUsageParameters.webaccounts:
                        d.Add("webaccounts_per_month_allowed", usage.webaccounts_per_month_allowed);
                        d.Add("webaccounts_per_month", usage.webaccounts_per_month);
                        break;
                    case AggLicenseUsageParameters.connections:
                        d.Add("connections_per_month_allowed", usage.connections_per_month_allowed);
                        d.Add("connections_per_month", usage.connections_per_month);
                        break;
                    case AggLicenseUsageParameters.connections_ok:
                        d.Add("connections_ok_per_month_allowed", usage.connections_ok_per_month_allowed);
                        d.Add("connections_ok_per_month", usage.connections_ok_per_month);
                        break;
                }

                return d;

            }
        }
    }
}
