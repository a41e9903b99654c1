    /*
     * Builds SQL text for a record store where every table row is keyed by a docid and carries two
     * system columns: ts, a millisecond timestamp, and tss, a state marker such as ins, upd, del
     * or hit. Concrete subclasses supply execution, schema and select generation through the
     * abstract members. The insert and update paths share one rule set for docid, ts and tss. When
     * a statement fails, they call CreateOrUpdateTable and run the same statement once more.
     * Values go through get_value, which doubles single quotes, and column names go through
     * quoteName. All timestamps come from one lock-guarded generator, so ids and ts values keep
     * increasing within the process.
     */
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

	public abstract partial class DataBase {
		protected string dbConnection = "";
		public string pass = "";
		public string dbfile = "";
		/// <summary>
		/// DBParameter entries looked up by a string key.
		/// </summary>
		Dictionary<string, DBParameter> parameters;

		//-----------------------------------------------------------------------------------------------

		public static long serverClockDiff = 0;
		private static long last_timestamp = 0;
		/// <summary>
		/// Counts every call to getTimeStamp, not only collisions, and is reset to 0 once it passes
		/// 1000 on a collision.
		/// </summary>
		private static int locks_timestamp = 0;
		/// <summary>
		/// DateTime subtraction ignores Kind, so taking this from UtcNow gives milliseconds since
		/// the Unix epoch.
		/// </summary>
		private static DateTime base_datetime1970_utc = new DateTime(1970,1,1);
		private static readonly object timestamp_lock = new object();

		/// <summary>
		/// Returns a string of milliseconds that keeps increasing across threads, so it can serve
		/// as a new docid. If the clock has not moved past the last value, the call counter is
		/// added instead. Example: last 1000, clock 1000, counter now 5 gives 1005, and that
		/// becomes the new last value.
		/// </summary>
		public static string getTimeStamp() {
			lock (timestamp_lock) {
				long ts = (long)(DateTime.UtcNow - base_datetime1970_utc).TotalMilliseconds;
				locks_timestamp++;
				if (ts <= last_timestamp) {
					ts = last_timestamp + locks_timestamp;
					if (locks_timestamp > 1000) locks_timestamp = 0;
				}
				last_timestamp = ts;
				return (ts + serverClockDiff).ToString();
			}
		}
		/// <summary>
		/// Converts a date with the same epoch arithmetic, but without the uniqueness bump or
		/// serverClockDiff.
		/// </summary>
		public static string getTimeStampFromDate(DateTime fromDate) {
			//-- return DB styled timestamp from any date
			long ts = (long)(fromDate - base_datetime1970_utc).TotalMilliseconds;
			return ts.ToString();
		}
		public static long getTimeLocal() {
			return (long)(DateTime.UtcNow - base_datetime1970_utc).TotalMilliseconds;
		}
		/// <summary>
		/// An unparsable string gives the epoch itself rather than throwing.
		/// </summary>
		public static DateTime DateTimeFromTimeStamp(string timestamp) {
			try {
				return base_datetime1970_utc.AddMilliseconds(long.Parse(timestamp));
			}catch {
			}
			return base_datetime1970_utc;
		}
		/// <summary>
		/// The cast to int keeps the low 32 bits, so a large timestamp can come out negative.
		/// Example: 1000 gives "3E8".
		/// </summary>
		public static string TimeStampToHexa(string timestamp) {
			long ts = long.Parse(timestamp);
			int d = (int)ts;
			return d.ToString("X");
		}
		/// <summary>
		/// Parses the hex value and adds the current local milliseconds. Example: "3E8" gives 1000
		/// plus the time of the call.
		/// </summary>
		public static string HexaToTimeStamp(string hexa) {
			long ts = long.Parse(hexa, NumberStyles.HexNumber);
			long tslocal =getTimeLocal();
			return (ts + tslocal).ToString();
		}

        //-----------------------------------------------------------------------------------------------

        protected abstract bool createDataBase(string fullfilename);
        protected abstract bool changeDataBasePassword(string inputFile, string pass_new, string pass_curr);

        // General queries execute
        public abstract DataTable GetDataTable(string sql);
        public abstract int ExecuteNonQuery(string sql);
		public abstract int ExecuteNonQueries(List<string> sqls);

		public abstract string ExecuteScalar(string sql);
		
		//-----------------------------------------------------------------------------------------------

		protected abstract string get_select(string tableName, Dictionary<string, object> data, string parameters = "docid,*");

		public virtual void BeginTransaction() {
		}
		public virtual void EndTransaction() {
		}

		/// <summary>
		/// Builds "set" pairs from data. A non-empty docid replaces the caller's where with a docid
		/// match and is left out of the set list. ts is written only when supplied, otherwise a
		/// fresh timestamp is added. An empty tss becomes "upd" and "clr" becomes an empty string,
		/// and tss='upd' is added when tss is absent. Returns true if any row changed.
		/// </summary>
		public virtual bool Update(string tableName, ref Dictionary<string, object> data, string where) {
			StringBuilder upds = new StringBuilder();
			string docid = "";
			string ts = "";
			bool is_modified = false;

			foreach(KeyValuePair<string, object> val in data) {
				string key = val.Key.ToString();
				string value = get_value(val);
				switch (key) {
					case "docid":
						docid = value;
						if (docid.Length > 0)
							where = "docid=" + docIdLiteral(docid);
						continue;
					case "ts":
						//timestamp
						if (value.Length == 0) continue;
						ts = value;
						break;
					case "tss":
						//system column && is modified
						if (value.Length == 0) {
							value = "upd";
						}else {
							if (value == "clr") value = "";
						}
						is_modified = true;
						break;
					default:
						break;
				}

				upds.Append(string.Format("{0} {1} = '{2}'",
					upds.Length > 0 ? "," : "", quoteName(val.Key), value));
				// Column-type hooks are best effort; a failure here must not stop the update.
				try {
					updateColumnType(val, tableName);
				}catch { }
            }

			if (ts.Length == 0)
				upds.Append(string.Format("{0} [ts] = '{1}'", upds.Length > 0 ? "," : "", getTimeStamp()));
			if (!is_modified)
				upds.Append(string.Format("{0} [tss] = 'upd'", upds.Length > 0 ? "," : ""));

			// With neither a docid nor a caller-supplied condition, nothing is updated.
			if (where.Length == 0)
				return false;

			var query = string.Format("update {0} set {1} where {2};", tableName, upds, where);
			try {
				int affects = ExecuteNonQuery(query);
				return affects != 0;
			} catch (Exception) {
				try {
					CreateOrUpdateTable(tableName, data);
					int affects = ExecuteNonQuery(query);
					return affects != 0;
				}
				catch (Exception) {
					return false;
				}
			}
		}
		/// <summary>
		/// Same rules as the string-where overload, but the target rows come from a docid or else
		/// from a subquery built out of select. The set list always ends with a comma, because tss
		/// is appended in every case, so the final trim is safe.
		/// </summary>
		public virtual bool Update(string tableName, ref Dictionary<string, object> data, Dictionary<string, object> select) {
			string upds = "";
			string docid = "";
			string where = "";
			string ts = "";
			bool is_modified = false;

			foreach(KeyValuePair<string, object> val in data) {
				string key = val.Key.ToString();
				string value = get_value(val);
				switch (key) {
					case "docid":
						docid = value;
						if (docid.Length > 0)
							where = "docid=" + docIdLiteral(docid);
						continue;
					case "ts":
						//timestamp
						if (value.Length == 0) continue;
						ts = value;
						break;
					case "tss":
						//system column && is modified
						if (value.Length == 0) {
							value = "upd";
						} else {
							if (value == "clr") value="";
						}
						is_modified = true;
						break;
					default:
						break;
				}

				upds += string.Format(" {0} = '{1}',",
					quoteName(val.Key), value);
				try {
					updateColumnType(val, tableName);
				} catch { }
            }

			bool add_modified = ts.Length==0;
			if (!is_modified) {
				upds += string.Format(" [tss] = 'upd',");
			}else if (data.Count==1) {
				//if contain modified field only 
				//it maybe system stamping request 
				//or updating is done at somewhere else
				//so don't modify system columns
				add_modified = false;
			}
			if (add_modified)
				upds += string.Format(" [ts] = '{0}',", getTimeStamp());

			upds = upds.Substring(0, upds.Length-1);

            if (where == "") {
				if (select == null || select.Count == 0)
					return false;
				// Matching is done through a docid subquery, so any number of rows can be updated.
				string sels = get_select(tableName, select, "docid");
				where = " docid IN (" + sels + ")";
			}

			if (where.Length == 0)
				return false;

			var query = string.Format("update {0} set {1} where {2};", tableName, upds, where);
			try {
				int affects = ExecuteNonQuery(query);
				return affects != 0;
			}
			catch (Exception) {
				try {
					CreateOrUpdateTable(tableName,data);
					int affects = ExecuteNonQuery(query);
					return affects != 0;
				}
				catch (Exception) {
					// On final failure the caller's select dictionary is emptied.
					select?.Clear();
					return false;
				}
			}
		}

		public virtual DataTable SelectAll(string tableName) {
			Dictionary<string, object> empty = new Dictionary<string, object>();
			return SelectAll(tableName, ref empty);
		}
		/// <summary>
		/// Returns every row with docid first, or null if the query throws.
		/// </summary>
		public virtual DataTable SelectAll(string tableName, ref Dictionary<string, object> data) {
			try {
				return GetDataTable(string.Format("select docid,* from {0};", tableName));
			}
			catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// Returns null on failure. A "no such column" error is retried once after removing, from
		/// the caller's data, the key named by the text after the message's last colon.
		/// </summary>
		public virtual DataTable SelectWhere(string tableName, Dictionary<string, object> data) {
			try {
				string query = get_select(tableName, data);
				return GetDataTable(query);
			}catch(Exception e) {
				try {
					//i.e. : "SQL logic error or missing database no such column: SLD 349"
					//detect and remove bad column, and execute again
					if (e.Message.Contains("no such column")) {
						var strs = e.Message.Split(new[] { ':' });
						string lastStr = strs[strs.Length-1].Trim();
						data.Remove(lastStr);

						string query = get_select(tableName, data);
						return GetDataTable(query);
					}
				}catch { }
				return null;
			}
		}

		/// <summary>
		/// Targets the row by docid when present, otherwise every row that data selects. Unless the
		/// table is already a del_ table or movetotrash is false, matching rows are first copied
		/// into del_ plus the table name, keeping their docid, with a fresh ts and tss set to
		/// "del". Errors while copying are ignored and the delete still runs.
		/// </summary>
		public virtual bool Delete(string tableName, ref Dictionary<string,object> data, bool movetotrash=true) {
			string where = "";
			if (data.ContainsKey("docid")) {
				string docid = data["docid"].ToString();
				if (docid.Length > 0)
					where = "docid=" + docIdLiteral(get_value(docid));
			}

			if (where.Length == 0) {
				where = "docid IN (" + get_select(tableName, data, "docid") + ")";
			}

			//-- move deleted records to del_TableName
			var tbldel = "del_" + tableName;
			if (tableName!=tbldel && movetotrash) {
				try {
					DataTable table = GetDataTable("select *,docid from " + tableName + " WHERE " + where);
					foreach (DataRow drow in table.Rows) {
						var dict = new Dictionary<string, object>(table.Columns.Count);
						foreach (DataColumn c in table.Columns) {
							dict.Add(c.ColumnName, drow[c]);
						}
						// Copied DBNull values become empty strings through get_value when
						// inserted.
						dict["ts"] = DataBase.getTimeStamp();
						dict["tss"] = "del";
						Insert(tbldel, ref dict);
					}
				}catch {
                }
			}
			try {
				string sql = string.Format("delete from {0} where {1};", tableName, where);
				int affects = ExecuteNonQuery(sql);
				return affects>0;
			}catch(Exception) {
				// On failure docid is dropped from the caller's data.
				data.Remove("docid");
				return false;
			}
		}

		/// <summary>
		/// The first row holds the column names and each later row holds values in the same order.
		/// A value row shorter than the header throws.
		/// </summary>
		public virtual int Insert(string tableName, List<List<string>> rows) {
			if (rows == null || rows.Count==0)
				return 0;

			int ret = 0;
			var cols = rows[0];
			var rowdata = new List<Dictionary<string, object>>();

			for (int i=1; i<rows.Count;i++) {
				int j = 0;
				var vals = rows[i];
				var row = new Dictionary<string, object>(cols.Count);
				foreach (var f in cols) {
					row[f] = vals[j++];
				}
				// An empty docid makes getInsertQuery generate a new timestamp id instead of
				// reusing a supplied one.
				row["docid"] = "";	//force new record
				rowdata.Add(row);
			}
			
			ret = Insert(tableName, rowdata);
			return ret;
		}
		/// <summary>
		/// Returns how many rows inserted; each row dictionary is replaced by its new docid.
		/// </summary>
		public virtual int Insert(string tableName, List<Dictionary<string, object>> rows, bool insertToCompressedTable = false) {
			int ret = 0;
			for (int i=0; i<rows.Count; i++) {
				var dict = rows[i];
				if (Insert(tableName, ref dict) != "")
					ret++;
			}
			return ret;
		}
		/// <summary>
		/// Adds empty ts and tss keys to each caller dictionary, then groups insert commands by
		/// table and by the quoted column list taken from the dictionary's own keys.
		/// CreateOrUpdateTable runs once for each new group, and each group is sent as one
		/// ExecuteNonQueries batch. Empty ts and tss are stored as empty strings here; no timestamp
		/// is generated.
		/// </summary>
		public virtual void InsertBulk(Dictionary<(string tableName, string colNames), Dictionary<string, object>> items) {
			var schemas = new Dictionary<(string tableName, string colNames), List<string>>();

			items.ToList().ForEach(item => {
				var tableName = item.Key.tableName;
				var dict = item.Value;
				if (! dict.ContainsKey("ts")) dict.Add("ts", "");
				if (! dict.ContainsKey("tss")) dict.Add("tss", "");
				var colNames = string.Join(",", dict.Keys.Select(k=>quoteName(k)).ToList());

				if (!schemas.ContainsKey((tableName, colNames))) {
					schemas[(tableName, colNames)] = new List<string>();
					CreateOrUpdateTable(tableName, dict);
				}
				
				string values =
					string.Join(",", dict.Select(v =>"'"+ get_value(v) + "'").ToList()) ?? "";

				string cmd = string.Format("insert into {0} ({1}) values ({2});", quoteName(tableName), colNames, values);
				schemas[(tableName, colNames)].Add(cmd);
			});

			schemas.ToList().ForEach(schema => {
				ExecuteNonQueries(schema.Value);
			});
			
		}
		/// <summary>
		/// Null or empty input is returned unchanged.
		/// </summary>
		public static string Truncate(string value, int maxLength) {
			if (string.IsNullOrEmpty(value)) return value;
			return value.Substring(0, Math.Min(value.Length, maxLength));
		}

		public virtual Task<string> InsertAsync(string tableName, ref Dictionary<string, object> data, bool insertToCompressedTable = false) {
			// A ref parameter cannot be captured by a lambda. The copy still refers to the same
			// dictionary, so changes made by Insert reach the caller once the task finishes.
			var data1 = data;
			return Task.Run(() =>
				Insert(tableName, ref data1, insertToCompressedTable)
			);
		}
		/// <summary>
		/// On success data is cleared and holds only the new docid, which is also returned. An
		/// empty string means failure. A zero row count returns at once with data untouched, while
		/// a thrown error leads to table creation and a retry. After the retry the row count is not
		/// checked, and data is cleared if the retry throws as well.
		/// </summary>
		public virtual string Insert(string tableName, ref Dictionary<string, object> data, bool insertToCompressedTable = false ) {
			if (insertToCompressedTable)
				tableName = tableName + "_compressed";

			string id;
			string query = getInsertQuery(tableName, data, out id);

			try {
				int affects = ExecuteNonQuery(query);
				if (affects == 0)
					return "";
			}catch(Exception) {
				if (insertToCompressedTable) {
					try {
						// For a _compressed table, the first repair copies the columns of the base
						// table; only if that fails is the table built from data.
						createEmptyCompressedTable(tableName);
						this.ExecuteNonQuery(query);
					}catch(Exception) {
						try {
							CreateOrUpdateTable(tableName, data);
							this.ExecuteNonQuery(query);
						}catch(Exception e3) {
							Talremex.GUI.GUICommandHandler.getInstance().
						clickLog("insert compressed error: " + e3 + ", table: " + tableName);
							data.Clear();
							return "";
						}
					}
				}
				else {
					try {
						CreateOrUpdateTable(tableName, data);
						this.ExecuteNonQuery(query);
					}catch (Exception e3) {
						//internal notify
						Talremex.GUI.GUICommandHandler.getInstance()?.
					clickLog("insert error: " + e3 + ", table: " + tableName);
						data.Clear();
						return "";
					}
				}
			}
			data.Clear();
			data["docid"] = id;
			return id;
		}

		/// <summary>
		/// A supplied docid is quoted like any other value. Without one, the id is the same
		/// timestamp used for ts. Example with no docid and no ts, only key a=x, and timestamp T:
		/// columns "docid, [a],[ts],[tss]" and values "T, 'x','T','ins'". At least one column is
		/// always added, so trimming the trailing comma is safe.
		/// </summary>
		private string getInsertQuery(string tableName, Dictionary<string, object> data, out string id) {
			string cols = "";
			string vals = "";
			id = "";
			string ts = "";
			bool is_modified = false;
			string systs = "";

			foreach(var val in data) {
				string key = val.Key.ToString();
				string value = get_value(val);
				switch (key) {
					case "docid":
						if (value.Length == 0)
							continue;
						id = value;
						break;
					case "ts":
						//timestamp
						if (value.Length == 0) continue;
						ts = value;
						break;
					case "tss":
						//system column && is modified
						if (value.Length == 0) {
							value = "upd";
						} else {
							if (value == "clr") value = "";
						}
						is_modified = true;
						break;
					default:
						break;
				}

				cols += string.Format(" {0},", quoteName(key));
				vals += string.Format(" '{0}',", value);
				try {
					updateColumnType(val, tableName);
				}catch { }
			}

			if (ts.Length == 0) {
				systs = getTimeStamp();
				cols +="[ts],";
				vals=vals + "'" + systs + "',";
			}

			if (! is_modified) {
				cols +="[tss],";
				vals +="'ins',";
			}

			if (id.Length == 0) {
				if (systs.Length == 0) systs = getTimeStamp();
				cols = "docid,"+cols;
				id = systs;
				vals = id +","+ vals;
			}

			cols = cols.Substring(0, cols.Length-1);
			vals = vals.Substring(0, vals.Length-1);

			return string.Format("insert into {0} ({1}) values ({2});", tableName, cols, vals);
		}

		// Insert may change data before it fails; a failed try gives data back as it was, for the next try.
		private string InsertKeepingDataOnFailure(string tableName, ref Dictionary<string, object> data) {
			// The backup is a shallow copy of keys and values. On failure it puts back every
			// original key, because Insert clears data after a failed retry.
			var backup = new Dictionary<string, object>(data);
			string inserted = Insert(tableName, ref data);
			if (inserted == "") foreach (var kv in backup) data[kv.Key] = kv.Value;
			return inserted;
		}

		/// <summary>
		/// Outcome reported by the selector-based UpdateOrInsert.
		/// </summary>
		public enum DBActionResult { None, Inserted, Updated }

		/// <summary>
		/// Updates by docid and otherwise inserts. Returns 1 only when an insert happened, so a
		/// successful update gives 0.
		/// </summary>
		public virtual int UpdateOrInsert(string tableName, ref Dictionary<string, object> data) {
			int ret = 0;
			bool updated = false;
			if (data.ContainsKey("docid")) {
				updated = Update(tableName, ref data, "");
			}
			if (! updated && Insert(tableName, ref data) != "") {
				ret++;
			}
			return ret;
		}
		/// <summary>
		/// With a selector, docid is taken out so Update matches through sel rather than the id. It
		/// is then written back, and an empty string is written if it was absent. An empty or null
		/// docid makes Insert generate a new id.
		/// </summary>
		public virtual DBActionResult UpdateOrInsert(string tableName, ref Dictionary<string, object> data, Dictionary<string, object> sel=null) {
			string wasDocId = "";

			if (sel!=null && data.ContainsKey("docid")) {
				wasDocId = data["docid"]?.ToString();
				data.Remove("docid");
			}

			bool updated = Update(tableName, ref data, sel);
			if (sel != null)
				data["docid"] = wasDocId;

			if (updated)
				return DBActionResult.Updated;
			else if (! string.IsNullOrEmpty(Insert(tableName, ref data)))
				return DBActionResult.Inserted;
			return DBActionResult.None;
		}

		/// <summary>
		/// Up to five rounds of update, then insert, with 500 ms sleeps, so about 2.5 s before
		/// giving up with an empty dictionary. After an insert the returned data holds only the
		/// docid; after an update it is returned as passed.
		/// </summary>
		public virtual Task<Dictionary<string, object>> UpdateOrInsertAsync(string tableName, Dictionary<string, object> data, string where = "") {
			return Task.Run(() => {
				int counter = 0;
				while (true) {
					if (data.ContainsKey("docid") || ! string.IsNullOrEmpty(where)) {
						bool updated = Update(tableName, ref data, where);
						if (updated) return data;
					}

					if (InsertKeepingDataOnFailure(tableName, ref data) != "") return data;

					Thread.Sleep(500);
					counter++;
					if (counter >= 5) break;
				}
				return new Dictionary<string, object>();
			});
		}

		/// <summary>
		/// Looks up sel first and, on a match, returns true with the first row's docid. Otherwise
		/// it inserts and returns false with data reduced to the new docid. It tries five times
		/// with 500 ms pauses, then returns false and an empty dictionary.
		/// </summary>
		public virtual (bool, Dictionary<string, object>) InsertIfNotExists(string tableName, Dictionary<string, object> data, Dictionary<string, object> sel) {
			int counter = 0;
			while (true) {
				bool updated = false;
				if (sel != null && sel.Count > 0)
				{
					System.Data.DataTable row = SelectWhere(tableName, sel);
					if (row != null && row.Rows.Count > 0)
					{
                        bool exists = true;
                        return (exists, new Dictionary<string, object>() { { "docid", row.Rows[0]["docid"] } });
					}
				}

				if (!updated && InsertKeepingDataOnFailure(tableName, ref data) != "") return (false, data);

				Thread.Sleep(500);
				counter++;
				if (counter >= 5) break;
			}
			return (false, new Dictionary<string, object>() { });
		}

		/// <summary>
		/// Same loop as InsertIfNotExists, run on a thread-pool task.
		/// </summary>
		public virtual Task<(bool, Dictionary<string, object>)> InsertIfNotExistsAsync(string tableName, Dictionary<string, object> data , Dictionary<string, object> sel ) {
			return Task.Run(() => {
				int counter = 0;
				while(true) {
					bool updated = false;
					if (sel != null && sel.Count > 0)
					{
                        System.Data.DataTable row = SelectWhere(tableName, sel);
                        if (row != null && row.Rows.Count > 0)
                        {
                            bool exists = true;
                            return (exists, new Dictionary<string, object>() { { "docid", row.Rows[0]["docid"] } });
                        }
                    }
					
					if (!updated && InsertKeepingDataOnFailure(tableName, ref data) != "") return (false, data);

					Thread.Sleep(500);
					counter++;
					if (counter >= 5) break;
				}
				return (false, new Dictionary<string, object>() { });
			});
		}
		
		
		/// <summary>
		/// The first row holds the headers. One dictionary is reused and cleared for each row,
		/// since Insert reduces it to a docid. Only inserts are counted.
		/// </summary>
		public virtual int UpdateOrInsert(string tableName, List<List<string>> rows) {
			if (rows == null) return 0;
			int ret = 0;
			var cols = rows[0];
			var data = new Dictionary<string, object>(cols.Count);
			for (int i=1; i<rows.Count;i++) {
				int j = 0;
				var vals = rows[i];
				data.Clear();
				foreach (var f in cols) {
					data[f] = vals[j++];
				}

				bool updated = false;
				if (data.ContainsKey("docid")) {
					updated = Update(tableName, ref data, "");
				}
				if (! updated && Insert(tableName, ref data) != "") {
					ret++;
				}
			}
			return ret;
		}
		/// <summary>
		/// Removes hit, ts and tss from the selector so they do not filter the match. When data is
		/// null, the selector object itself is written to. No match inserts a row with hit "000001"
		/// and returns 1. Each match is updated with its stored hit plus one, formatted to six
		/// digits: "000041" becomes "000042". The last row's count is returned, or 0 as soon as any
		/// update fails.
		/// </summary>
		public virtual int Hit(string tableName, Dictionary<string, object> select, Dictionary<string, object> data = null) {
			if (select.ContainsKey("hit")) select.Remove("hit");
			if (select.ContainsKey("tss")) select.Remove("tss");
			if (select.ContainsKey("ts")) select.Remove("ts");

			var ret = SelectWhere(tableName, select);
			int n = 0;
			if (data == null) data = select;
			if (data.ContainsKey("tss"))
				data["tss"] = "hit";
			else
				data.Add("tss", "hit");

			if (data.ContainsKey("hit"))
				data["hit"] = "000001";
			else
				data.Add("hit", "000001");
			//--------------------------------------
			if (ret == null || ret.Rows.Count== 0) {
				if (Insert(tableName, ref data) != "") return 1;
				return 0;
			}
			foreach (DataRow r in ret.Rows) {
				if (data.ContainsKey("docid"))
					data["docid"] = r["docid"].ToString();
				else
					data.Add("docid", r["docid"].ToString());

				n = 1;
				// A DBNull or non-numeric hit fails TryParse, which sets n to 0 and keeps the
				// previous hit value in data.
				if (ret.Columns.Contains("hit") && r["hit"] != null && int.TryParse(r["hit"].ToString(), out n)) {
					n++;
					data["hit"] = n.ToString("000000");
				}
				if (! Update(tableName, ref data, "")) {
					return 0;
				}
			}
			return n;
		}

		/// <summary>
		/// Called for every column on insert and update. The base version does nothing; exceptions
		/// from overrides are swallowed by the callers.
		/// </summary>
		public virtual bool updateColumnType(KeyValuePair<string,object> val, string table_name) {
			return false;
		}

		public abstract bool CreateTable(string table, Dictionary<string, object> schema);
		public abstract bool CreateOrUpdateTable(string table, Dictionary<string, object> schema);
		public abstract bool restoreTempTable(string table, string temptable);
		/// <summary>
		/// Copies the source table's column names, except docid, as an untyped schema with empty
		/// values.
		/// </summary>
		public bool CreateTable(string table, string sourceTable) {
			var tbls = getColumns(sourceTable);
			var schema = new Dictionary<string, object>(20);
			foreach (var t in tbls) {
				if (t != "docid")
					schema.Add(t, "");
			}
			return CreateOrUpdateTable(table, schema);
		}
		/// <summary>
		/// Removes every row but keeps the table; any error gives false.
		/// </summary>
		public bool ClearTable(string table) {
			try {
				ExecuteNonQuery(string.Format("delete from {0};", table));
				return true;
			}catch {
				return false;
			}
		}
		public virtual bool compressDatabase(string dstpath) {
			return false;
		}
		public virtual bool uncompressDatabase() {
			return false;
		}
		/// <summary>
		/// Accepts either the base name or the _compressed name. Example: "orders_compressed" gives
		/// base "orders". Returns at once if the compressed table exists; otherwise it copies the
		/// base columns without types, after a leading "docid integer" column.
		/// </summary>
		public virtual void createEmptyCompressedTable(string tbl) {
			string tbl0 = tbl;
			if (tbl.EndsWith("_compressed"))
				tbl = tbl.Replace("_compressed", "");
			else
				tbl0 = tbl + "_compressed";
			
			var tbls = getTables();
			if (tbls.Contains(tbl0)) {
				return;
			}
			
			var cols = getColumns(tbl);
			string collist = "";

			foreach (var col in cols) {
				//handled by assigned column "docid integer"
				if (col.ToLower() == "docid")
					continue;
				if (collist.Length>0)collist+=",";
				collist += quoteName(col);
			}

			string coldec = "docid integer," + collist;
			var query = string.Format("CREATE TABLE {0} ({1})", tbl0, coldec);
			ExecuteNonQuery(query);
		}

		public abstract bool hasTable(string table);
		public abstract List<string> getTables();
		public abstract List<string> getColumns(string table);
		protected abstract string getColumnDeclaration(
												KeyValuePair<string, object> keyval);

		protected virtual string get_value(KeyValuePair<string, object> val) {
			return get_value(val.Value);
		}
		/// <summary>
		/// Values with TypeCode.Object are JSON-serialized and other values use ToString, so DBNull
		/// becomes an empty string. Single quotes are doubled for SQL literals: O'Neil becomes
		/// O''Neil.
		/// </summary>
		protected virtual string get_value(object val) {
			var value = "";
			if (val != null) {
				if (Convert.GetTypeCode(val) == TypeCode.Object) {
					value = CBJSONSerializer.instance.Serialize(val);
				} else {
					string typename = val.GetType().FullName;
					if (typename == "System.Object[]") return "";
					value = val.ToString();
				}
			}
			value = value.Replace("'", "''");
			return value;
		}
		/// <summary>
		/// Treats any space in the key as a bad column name.
		/// </summary>
		protected virtual bool InjectionInColumnName(string key) {
			if (key.Contains(" ")) return true;
			return false;
		}

		/// <summary>
		/// Wraps the name in brackets and doubles any closing bracket. Example: a]b becomes [a]]b].
		/// </summary>
		private static string quoteName(string name) {
			return "[" + name.Replace("]", "]]") + "]";
		}

		/// <summary>
		/// Integer ids are written bare in canonical form, so "007" becomes 7; anything else is
		/// quoted.
		/// </summary>
		private static string docIdLiteral(string escapedDocId) {
			long n;
			if (long.TryParse(escapedDocId, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
				return n.ToString(CultureInfo.InvariantCulture);
			return "'" + escapedDocId + "'";
		}

		/// <summary>
		/// Gives an empty string when the column is absent or access throws.
		/// </summary>
		public static object getDataRowValue(DataRow drow, string key) {
			try {
				if (drow.Table.Columns.Contains(key)) {
					return drow[key];
				}
			}
			catch (Exception) {
			}
			return "";
		}


		/// <summary>
		/// Inserts N rows of four text fields and prints the time taken by each insert and the
		/// total.
		/// </summary>
		private static void performanceTest(DataBase db, int N, string msg = "", bool compresssed = false) {
			Console.WriteLine("---- Sqlite performance test start ----");
			var start = DateTime.Now;
			for (int i = 0; i < N; i++) {

				var dict = new Dictionary<string, object>() {
				{ "filed0", "item "+i },
				{ "filed1", "Tom" },
				{ "filed2", "and" },
				{ "filed3", "Jerry" }
				};
				var start2 = DateTime.Now;
				var s = db.Insert("test_tbl", ref dict, compresssed);
				Console.WriteLine("insert " + (s.Length > 0 ? "ok " : "failed") + " - " + (DateTime.Now - start2).TotalSeconds.ToString("0.000"));
			}
			Console.WriteLine(string.Format("{0} inserted. {1}", N, (DateTime.Now - start).TotalSeconds.ToString("0.000")));
		}

		private static Random rand = new Random();
	}


	/// <summary>
	/// A name paired with a type string, stored in the parameters dictionary.
	/// </summary>
	public class DBParameter
	{
		public string name = "";
		public string ptype = "";
		public DBParameter() { }
		public DBParameter(string _name, string _ptype)
		{
			name = _name;
			ptype = _ptype;
		}
	}
