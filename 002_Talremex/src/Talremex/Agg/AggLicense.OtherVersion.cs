/*
 * Keeps per-client monthly usage counters for web accounts, connections and successful
 * connections, and checks them against per-client allowances. Every entry point first calls
 * AggLicenseUsage.load, which reads two stored JSON copies of the record and, on the first load in
 * a new month or year, clears the counters. The caller then changes a counter and calls save,
 * which writes the record back to both copies. reportToServer sends the record to a server, and
 * the record that comes back replaces the local copies.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Microsoft.Win32;
using Talremex.GUI;

namespace Talremex.Agg
{
	public static class AggLicense
	{
		public enum AggLicenseUsageParameters
		{
			webaccounts,
			connections,
			connections_ok
		}
		/// <summary>
		/// The answer depends on only one counter, the one chosen by the stored licenseParameter.
		/// </summary>
		static public bool HasQuota(string clientID)
		{
			AggLicenseUsage lic = AggLicenseUsage.load(clientID);
			// A record that has never been deserialized keeps the enum default, which is
			// webaccounts because it is the first member.
			switch(lic.licenseParameter)
			{
				case AggLicenseUsageParameters.webaccounts:
					// The comparison is "<=", so the quota still holds when the count equals the
					// allowance: with 4 web accounts used and 4 allowed, this returns true.
					if (lic.webaccounts_per_month <= lic.webaccounts_per_month_allowed)
						return true;
				break;
				case AggLicenseUsageParameters.connections:
					if (lic.connections_per_month <= lic.connections_per_month_allowed)
						return true;
				break;
				case AggLicenseUsageParameters.connections_ok:
					if (lic.connections_ok_per_month <= lic.connections_ok_per_month_allowed)
						return true;
				break;
			}
			return false;
		}

		static Dictionary<string, AggLicenseUsage> usageStats = new Dictionary<string, AggLicenseUsage>();
		/// <summary>
		/// Loads the record, raises the counter for paramtype and saves it. A web account counts
		/// only once per key: an empty key changes nothing, but the record is still saved.
		/// </summary>
		static public void updateUsage(string clientID,AggLicenseUsageParameters paramtype,string webaccountkey="")
		{
			DateTime now=DateTime.Now;
			//data is json in database
			AggLicenseUsage curUsage=AggLicenseUsage.load(clientID);
			switch(paramtype)
			{
				case AggLicenseUsageParameters.webaccounts:
					if (!string.IsNullOrEmpty(webaccountkey))
					{
						DataBaseCommands dbc = Talremex.Database.UsersData.getDBCommands(FFUser.getEncEmail(clientID), "", "");
						
						Dictionary<string, object> whereArgsf0 = new Dictionary<string, object>();
                        // The key is stored wrapped in double quotes, and the same dictionary
                        // serves as both the lookup condition and the inserted row, so a later
                        // lookup for the same key finds this row.
                        whereArgsf0.Add("webaccountkey", "\"" + webaccountkey + "\"");
						System.Data.DataTable found = dbc.db.SelectWhere("aggwebaccounts",whereArgsf0);
						// A key that is already in aggwebaccounts was counted earlier this month,
						// so only a key with no row adds to the counter.
						if(found == null || found.Rows.Count == 0)
						{
							curUsage.webaccounts_per_month++;
							
							dbc.db.Insert("aggwebaccounts",ref whereArgsf0);
						}
					}
					break;
				case AggLicenseUsageParameters.connections:
					curUsage.connections_per_month++;
					break;
				case AggLicenseUsageParameters.connections_ok:
					curUsage.connections_ok_per_month++;
					break;
			}
			curUsage.save();
		}



		/// <summary>
		/// Holds one client's usage record. The public fields are what gets serialized to JSON,
		/// both for local storage and for the server report.
		/// </summary>
		public class AggLicenseUsage
		{
			public string clientID = "";
			public string machineID = GUI.GUICommandHandler.getMachineID();
			/// <summary>
			/// These allowances apply to any record created fresh in load. A deserialized record
			/// uses whatever allowances it was stored with.
			/// </summary>
			public long webaccounts_per_month_allowed = 4;
			public long connections_per_month_allowed = 120;
			public long connections_ok_per_month_allowed = 120;
			public DateTime updateTime;
			public long webaccounts_per_month = 0;
			public long connections_per_month = 0;
			public long connections_ok_per_month = 0;
			public AggLicenseUsageParameters licenseParameter;

			public AggLicenseUsage()
			{
			}
			public AggLicenseUsage(string clientID)
			{
				this.clientID = clientID;
			}


			/// <summary>
			/// Zeroing the counters alone would leave old web account keys in aggwebaccounts, so
			/// they would never be counted again. The table is cleared first, and save then stamps
			/// a new updateTime so refresh will not reset again within the same month.
			/// </summary>
			public void reset()
			{
				webaccounts_per_month = 0;
				connections_per_month = 0;
				connections_ok_per_month = 0;
				DataBaseCommands dbc = Talremex.Database.UsersData.getDBCommands(FFUser.getEncEmail(clientID), "", "");
				dbc.db.ClearTable("aggwebaccounts");
				save();
			}

			/// <summary>
			/// Adds only the three counters. The allowances and updateTime of this record stay as
			/// they are.
			/// </summary>
			public void addUsage(AggLicenseUsage usage)
			{
				webaccounts_per_month+=usage.webaccounts_per_month;
				connections_per_month+=usage.connections_per_month;
				connections_ok_per_month+=usage.connections_ok_per_month;
			}
			/// <summary>
			/// Starts a new period when the stored month or year differs from the current one. A
			/// new record has the default updateTime, so it always goes through reset, which also
			/// saves it.
			/// </summary>
			public void refresh()
			{
				DateTime now=DateTime.Now;
				AggLicenseUsage curUsage=this;
				if(((curUsage.updateTime.Month!=now.Month) || (curUsage.updateTime.Year!=now.Year)))
					curUsage.reset();
			}
			/// <summary>
			/// If the two copies are missing, empty or different, a fresh record with default
			/// allowances is used instead.
			/// </summary>
			static public AggLicenseUsage load(string clientID)
			{
				AggLicenseUsage curUsage;
				string usageStatsStr = "";
				string rest_key = "", rest_keyLocal = "";
				Talremex.Database.UsersData.loadData("sdff45", out rest_key, "", "");
				Talremex.Database.UsersData.loadData("ghf456", out rest_keyLocal, clientID, "");
				// The first copy is read with an empty client argument and the second with
				// clientID, and save writes the same JSON to both.
				if (rest_key == rest_keyLocal)
				{
					usageStatsStr = rest_keyLocal;
				}
				if (string.IsNullOrEmpty(usageStatsStr))
				{
					curUsage = new AggLicenseUsage(clientID);
					curUsage.clientID = clientID;
				}
				else
				{
					curUsage = CBJSONSerializer.instance.Deserialize<AggLicenseUsage>(usageStatsStr);
				}
				curUsage.refresh();
				return curUsage;
			}
			/// <summary>
			/// Stamps updateTime in UTC before serializing so that the time in the JSON matches the
			/// time sent to the server. It always returns true.
			/// </summary>
			public bool save(bool report_to_server = false,Func<bool> _onSaveDone = null)
			{
				this.updateTime = DateTime.UtcNow; // need the same time on server - all abouts utc
				string usageStatsStr=CBJSONSerializer.instance.Serialize(this);
				Talremex.Database.UsersData.saveData("sdff45", usageStatsStr,"");
				Talremex.Database.UsersData.saveData("ghf456", usageStatsStr, clientID);

				if (report_to_server)
					reportToServer(_onSaveDone);

				return true;
			}
			Func<bool> onSaveDone=null;
			/// <summary>
			/// The response comes back later through handleServerResponse, so the callback is kept
			/// in a field until then. A null argument leaves any earlier callback in place.
			/// </summary>
			public void reportToServer(Func<bool> _onSaveDone = null)
			{
				if (_onSaveDone != null)
				{
					onSaveDone = _onSaveDone;
				}
				string usagejson=CBJSONSerializer.instance.Serialize(this);
				Talremex.GUI.ServerConection gs=new Talremex.GUI.ServerConection(null);
				gs.sendCommand("AggReportQuota",usagejson, handleServerResponse,-1);
			}
			/// <summary>
			/// The server's JSON replaces the local record. If deserializing or saving throws, the
			/// outer catch swallows the error and the callback is not run.
			/// </summary>
			public void handleServerResponse(string Command, string Argument, string response, int resp_num)
			{
				try
				{
					AggLicenseUsage serverUsage=CBJSONSerializer.instance.Deserialize<AggLicenseUsage>(response);
					// Passing false stops the saved response from being reported to the server
					// again.
					serverUsage.save(false);
					if (onSaveDone != null)
					{
						// A callback that throws is dropped so it will not be called on later
						// responses.
						try {
							onSaveDone();
						}
						catch {
							//onSaveDone = function in different closure
							onSaveDone = null;
						}
					}
				}
				catch { }
			}
			static public string getUsageAndStatsJson(string clientID)
			{
				return CBJSONSerializer.instance.Serialize(getUsageAndStats(clientID));
			}
			/// <summary>
			/// Always returns devID and time, plus the allowance and count pair for the active
			/// licenseParameter only.
			/// </summary>
			static public Dictionary<string, object> getUsageAndStats(string clientID)
			{
				AggLicenseUsage curUsage=load(clientID);
				
				Dictionary<string, object> usinfo=new Dictionary<string, object>();
				usinfo.Add("devID", clientID);
				// The "s" format writes a sortable time such as 2024-03-05T14:07:09.
				usinfo.Add("time",curUsage.updateTime.ToString("s"));
				switch(curUsage.licenseParameter)
				{
					case AggLicenseUsageParameters.webaccounts:
						usinfo.Add("webaccounts_per_month_allowed",curUsage.webaccounts_per_month_allowed);
						usinfo.Add("webaccounts_per_month",curUsage.webaccounts_per_month);
						break;
					case AggLicenseUsageParameters.connections:
						usinfo.Add("connections_per_month_allowed",curUsage.connections_per_month_allowed);
						usinfo.Add("connections_per_month",curUsage.connections_per_month);
						break;
					case AggLicenseUsageParameters.connections_ok:
						usinfo.Add("connections_ok_per_month_allowed",curUsage.connections_ok_per_month_allowed);
						usinfo.Add("connections_ok_per_month",curUsage.connections_ok_per_month);
						break;
				}
				return usinfo;
			}
		}
	}
}
