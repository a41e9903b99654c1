/*
 * Collects local rows changed since a stored timestamp into a nested dictionary payload, sends it
 * to a cloud service or a server connection, and applies the rows that come back to the local
 * database. AddSyncTable reads each table's pending updates, hits and deletions, the deletions
 * coming from a matching del_ table. It marks those rows as sent and files them in db_syncobj,
 * which getDBSyncObject and getDBSyncObjectUD wrap under the database name for serialization.
 * DoSyncDeltaUD runs this on a background task and hands the reply to SyncDeltaUDResponseHandler,
 * which splits it into JSON batches for SyncSetResponse; that method flattens the rows, sorts them
 * by timestamp and applies each one through ApplySingleSyncRowItem. The static IsSyncing and
 * applyingSyncResponse flags span instances and gate overlapping runs, and each table's row in the
 * sync table keeps its keys, direction, conflict policy and last timestamp between runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web;
using System.Threading.Tasks;
using System.Data;
using System.IO;
using System.Web.Script.Serialization;

using Talremex.Cloud;


using Talremex.GUI;
using System.Dynamic;

public class ClientServerDBSync
{
    /// <summary>
    /// Shared across all instances. DoSyncDeltaUD returns at once while it is true unless the
    /// command is "resync"; the delta response handler or a failed send clears it.
    /// </summary>
    public static bool IsSyncing = false;

    /// <summary>
    /// True while SyncDeltaUDResponseHandler is applying a reply; it is cleared together with
    /// IsSyncing at the end of that handler or after a failed send.
    /// </summary>
    public static bool applyingSyncResponse = false;

    /// <summary>
    /// The policy only matters when an update hits an existing row. NewestWins and OldestWins
    /// compare the stored and incoming ts strings; ClientWins and ServerWins add no check, so the
    /// incoming row is written.
    /// </summary>
    public enum ConflicPolicy { ClientWins, ServerWins, NewestWins, OldestWins };
    /// <summary>
    /// Decides in AddSyncTable whether a table's changes are collected: UserData and Both always,
    /// ClientToServer only on a client, ServerToClient only on a server.
    /// </summary>
    public enum SyncDirection { ClientToServer, ServerToClient, Both, UserData };
    public enum SyncStatus { Ready, Busy, Syncing };

    /// <summary>
    /// Set back to Ready at the end of a SyncSetResponse that ran without an exception.
    /// </summary>
    public SyncStatus _syncStatus = SyncStatus.Ready;
    public bool isServer = false;
    /// <summary>
    /// Set once AddSyncTable finds any rows to send; DoSync sends nothing while it is false.
    /// </summary>
    bool connectionRequiered = false;

    DataBaseCommands _dbc;
    public static DateTime syncingStartTime;

    /// <summary>
    /// Loaded from the cloud's stored sync stamps at the start of a delta sync. AddSyncTable uses
    /// it as the ts filter when no explicit timestamp is given.
    /// </summary>
    public string LastLocalTimeStamp = "";
    /// <summary>
    /// Also loaded at the start of a delta sync, and sent as the first field of the delta message.
    /// </summary>
    public string LastServerTimeStamp = "";

    /// <summary>
    /// Captured on each run before any table is read. Together with TempServerTimeStamp, taken from
    /// the reply's first field, it is saved as the new pair of stamps, but only when the reply's
    /// stamp parses as a number.
    /// </summary>
    public string TempLocalTimeStamp = "";
    public string TempServerTimeStamp = "";
    /// <summary>
    /// Timestamp at which the current delta sync started; it is stored in the synccld_info setting
    /// after a reply is applied.
    /// </summary>
    public static string syncingStartTimeStamp = "";

    string user = "";

    /// <summary>
    /// The instance acts as a client unless is_server is set. That choice decides whether schema
    /// rows are stored, which directions are collected and whether collected rows are re-marked as
    /// sent.
    /// </summary>
    public ClientServerDBSync(DataBaseCommands dbc, bool is_server = false)
    {
        this.isServer = is_server;
        this._dbc = dbc;
    }

    /// <summary>
    /// Maps a table name to its collected operations ("upd", "hit", "del" and the serialized "sync"
    /// schema). Entries stay between AddSyncTable calls, so several calls build one payload.
    /// </summary>
    Dictionary<string, object> db_syncobj = new Dictionary<string, object>(100);

    /// <summary>
    /// Wraps the collected operations under the database name, giving the shape SyncSetResponse
    /// reads back: database, then table, then change type.
    /// </summary>
    public object getDBSyncObject()
    {
        Dictionary<string, object> db = new Dictionary<string, object>(1);
        db.Add(this._dbc.dbName, db_syncobj);
        return db;
    }

    /// <summary>
    /// Same as getDBSyncObject, but leaves the database entry out when nothing was collected, so
    /// DoSyncDeltaUD can test Count and send only the server timestamp.
    /// </summary>
    public object getDBSyncObjectUD()
    {
        Dictionary<string, object> db = new Dictionary<string, object>(1);
        if (db_syncobj.Count > 0)
        {
            db.Add(this._dbc.dbName, db_syncobj);
        }
        return db;
    }


    /// <summary>
    /// Describes how one table syncs. It is stored as a row of the sync table and travels with each
    /// payload as JSON under the "sync" key.
    /// </summary>
    public class syncTableSchema
    {
        public string tbl;
        /// <summary>
        /// Comma-separated key column names. The first one is the column that a list of values
        /// filters on in AddSyncTable.
        /// </summary>
        public string keys;
        /// <summary>
        /// Timestamp string of the table's last sync; it is "0" for a newly registered table.
        /// </summary>
        public string lsts;
        public SyncDirection dir;
        public ConflicPolicy cres;

        public syncTableSchema() { }

        /// <summary>
        /// Enum.Parse accepts either the enum name or its number as text, so dir and cres read back
        /// whichever form the stored value takes.
        /// </summary>
        public syncTableSchema(DataRow dr)
        {
            tbl = dr["tbl"].ToString();
            keys = dr["keys"].ToString();
            lsts = dr["lsts"].ToString();
            dir = (SyncDirection)Enum.Parse(typeof(SyncDirection), dr["dir"].ToString());
            cres = (ConflicPolicy)Enum.Parse(typeof(ConflicPolicy), dr["cres"].ToString());
        }

        public syncTableSchema(object obj)
        {
        }

    }

    /// <summary>
    /// Registers a table in the sync table or refreshes its row, and returns the schema. A missing
    /// row is inserted with lsts "0" and read back. An existing row is rewritten with the given
    /// keys, direction and policy, and its lsts changes only when _timestamp is non-empty. The
    /// returned schema is built before that update, so for an existing table it carries the stored
    /// values, not the arguments.
    /// </summary>
    public syncTableSchema UpdateAndGetSyncSchema(String _table, String _keyfields = "docid", String _timestamp = "", SyncDirection _direction = SyncDirection.Both, ConflicPolicy _conflictPolicy = ConflicPolicy.NewestWins)
    {
        syncTableSchema sts = null;

        Dictionary<string, object> whereClaisulesQuery = new Dictionary<string, object>(7);
        whereClaisulesQuery.Add("tbl", _table);
        Dictionary<string, object> columnValuePairs = new Dictionary<string, object>(6);
        columnValuePairs.Add("tbl", _table);
        columnValuePairs.Add("keys", _keyfields);
        columnValuePairs.Add("dir", _direction);
        columnValuePairs.Add("cres", _conflictPolicy);
        // The lookup is by table name alone, and only the first matching row is used.
        DataTable dt = _dbc.db.SelectWhere("sync", whereClaisulesQuery);
        if (dt == null || dt.Rows.Count == 0)
        {
            // New tables start from "0", so their first sync has no earlier mark.
            columnValuePairs["lsts"] = "0";
            _dbc.insert("sync", ref columnValuePairs);
            whereClaisulesQuery.Clear();
            whereClaisulesQuery.Add("tbl", _table);
            // The insert is read back so that the schema comes from the stored row; an empty read
            // means the insert did not take.
            dt = _dbc.db.SelectWhere("sync", whereClaisulesQuery);
            if (dt == null || dt.Rows.Count == 0)
            {
                throw new Exception("Error creating sync table.");
            }
            sts = new syncTableSchema(dt.Rows[0]);
        }
        else
        {
            sts = new syncTableSchema(dt.Rows[0]);
            if (_timestamp != "")
            {
                columnValuePairs["lsts"] = _timestamp;
            }
            _dbc.update("sync", ref columnValuePairs, whereClaisulesQuery);
        }

        return sts;
    }


    /// <summary>
    /// Collects one table's pending changes into db_syncobj and returns the whole accumulated map.
    /// On a server the schema is built in memory and stamped with the current time. On a client it
    /// comes from the sync table, and lsts is then replaced by the effective timestamp whenever
    /// LastLocalTimeStamp is set. Updates, hits and deletions are each read with the timestamp
    /// filter, plus a filter on the first key column when firstKeyFieldsValues is given. On a
    /// client the rows read are then re-marked, and the table is added only if at least one of the
    /// three reads found rows.
    /// </summary>
    public object AddSyncTable(String _table, String _keyfields = "docid", String timestamp = "", SyncDirection _direction = SyncDirection.Both, ConflicPolicy _conflictPolicy = ConflicPolicy.NewestWins, List<string> firstKeyFieldsValues = null)
    {
        Dictionary<string, object> whereClaisulesQuery;

        syncTableSchema sts = null;

        Dictionary<string, object> syncOps = new Dictionary<string, object>(4);

        // The effective timestamp is the argument, or LastLocalTimeStamp when the argument is
        // empty. DoSyncDeltaUD passes "" for userSettings, so that table also uses the stored
        // local stamp.
        string newts = timestamp;
        if (newts == "")
        {
            newts = this.LastLocalTimeStamp;
        }


        if (isServer)
        {
            sts = new syncTableSchema();
            sts.tbl = _table;
            sts.keys = _keyfields;
            sts.dir = _direction;
            sts.cres = _conflictPolicy;
            sts.lsts = DataBase.getTimeStamp();
        }
        else
        {
            sts = UpdateAndGetSyncSchema(_table, _keyfields, timestamp, _direction, _conflictPolicy);

            // The in-memory copy takes newts so the payload carries the timestamp this run
            // filtered on; the stored row keeps what UpdateAndGetSyncSchema wrote.
            if (this.LastLocalTimeStamp.Length > 0)
            {
                sts.lsts = newts;
            }

        }

        // When this test fails, syncOps stays empty and the table is left out of the payload.
        if (_direction == SyncDirection.UserData || _direction == SyncDirection.Both || (!isServer && _direction == SyncDirection.ClientToServer) || (isServer && _direction == SyncDirection.ServerToClient))
        {
            Dictionary<string, object> columnValueUpdatePairs = new Dictionary<string, object>(1);
            string where_clause = "";

            // For keys "docid,label" this is "docid"; for the userSettings call it is "label".
            string keyProp = _keyfields.Split(new char[] { ',' }).First().Trim();

            if (firstKeyFieldsValues != null)
            {
                // The values are joined into one string, e.g. "pallete OR language", in the same "
                // OR " form as the tss filter "ins OR upd". The string is passed to SelectWhere as
                // the value for keyProp.
                foreach (string val in firstKeyFieldsValues)
                {
                    if (where_clause.Length > 0)
                    {
                        where_clause += " OR ";
                    }
                    where_clause += val;
                }
            }

            whereClaisulesQuery = new Dictionary<string, object>(1);
            // With no stored stamp, or with "0", the tss filter is left out, so the rows read are
            // not limited to those whose tss state is ins or upd.
            if (newts != null && newts != "" && newts != "0")
            {
                whereClaisulesQuery.Add("tss", "ins OR upd");
            }
            if (newts.Length > 0)
            {
                whereClaisulesQuery.Add("ts", newts);
            }

            if (where_clause.Length > 0)
            {
                whereClaisulesQuery.Add(keyProp, where_clause);
            }

            DataTable dtUpd = _dbc.db.SelectWhere(_table, whereClaisulesQuery);
            if (dtUpd != null && dtUpd.Rows.Count > 0)
            {
                syncOps.Add("upd", DataBaseCommands.getDataTableObject(dtUpd));
                connectionRequiered = true;
                // Only a client re-marks rows, using the same filter it read with. unmarkSentItems
                // later sets rows matched by tss "sent" to "clr".
                if (!isServer)
                {
                    Dictionary<string, object> toUpdate = new Dictionary<string, object>(1);
                    toUpdate.Add("tss", "upd sent");
                    _dbc.update(_table, ref toUpdate, whereClaisulesQuery);
                }
            }


            // Hits are read separately by tss "hit" with the same ts and key filters; on a client
            // they are re-marked "hit sent".
            whereClaisulesQuery = new Dictionary<string, object>(1);
            whereClaisulesQuery.Add("tss", "hit");
            if (newts.Length > 0)
            {
                whereClaisulesQuery.Add("ts", newts);
            }
            if (where_clause.Length > 0)
            {
                whereClaisulesQuery.Add(keyProp, where_clause);
            }
            DataTable dtHit = _dbc.db.SelectWhere(_table, whereClaisulesQuery);
            if (dtHit != null && dtHit.Rows.Count > 0)
            {
                syncOps.Add("hit", DataBaseCommands.getDataTableObject(dtHit));
                connectionRequiered = true;
                if (!isServer)
                {
                    Dictionary<string, object> toUpdate = new Dictionary<string, object>(1);
                    toUpdate.Add("tss", "hit sent");
                    _dbc.update(_table, ref toUpdate, whereClaisulesQuery);
                }
            }

            whereClaisulesQuery = new Dictionary<string, object>(1);
            if (newts.Length > 0)
            {
                whereClaisulesQuery.Add("ts", newts);
            }
            if (where_clause.Length > 0)
            {
                whereClaisulesQuery.Add(keyProp, where_clause);
            }

            // Deletions come from the companion del_ table and are read by ts and key only. On a
            // client they are marked "del sent"; unmarkSentItems later deletes del_ rows matched
            // by tss "sent".
            DataTable dtDel = _dbc.db.SelectWhere("del_" + _table, whereClaisulesQuery);
            if (dtDel != null && dtDel.Rows.Count > 0)
            {
                syncOps.Add("del", DataBaseCommands.getDataTableObject(dtDel));
                connectionRequiered = true;
                if (!isServer)
                {
                    Dictionary<string, object> toUpdate = new Dictionary<string, object>(1);
                    toUpdate.Add("tss", "del sent");
                    _dbc.update("del_" + _table, ref toUpdate, whereClaisulesQuery);
                }
            }
        }

        var ser = new CBJSONSerializer();

        // The serialized schema is attached only when there is something to send. The apply steps
        // skip any table without "sync", so every table that is sent arrives with its keys and
        // policy.
        if (syncOps.Count > 0)
        {
            syncOps.Add("sync", ser.Serialize(sts));
            db_syncobj[_table] = syncOps;
            connectionRequiered = true;
        }
        return db_syncobj;
    }

    /// <summary>
    /// Runs AddSyncTable for every table with one key list, direction, policy and timestamp. The
    /// results build up in db_syncobj, and the return value is always true.
    /// </summary>
    public bool AddSyncAll(String _keyfields, SyncDirection _direction = SyncDirection.Both, ConflicPolicy _conflictPolicy = ConflicPolicy.NewestWins, string _timestamp = "")
    {
        List<string> tables = _dbc.db.getTables();

        foreach (string _table in tables)
        {
            this.AddSyncTable(_table, _keyfields, _timestamp, _direction, _conflictPolicy);
        }
        return true;
    }

    /// <summary>
    /// One incoming row flattened out of a reply. res holds its values in column-schema order, ts
    /// holds its ts value as text for ordering, tbl holds the table and ct the change type (upd,
    /// del or hit).
    /// </summary>
    public class SyncRowItem
    {
        public List<object> res;
        public string ts = "";
        public string tbl = "";
        public string ct = "";
    }

    /// <summary>
    /// Writes one incoming row to the local table. The existing row is found by docid; when that
    /// does not give exactly one row, it is found by the remaining key columns, or for transactions
    /// by ammount, description, transactionDate, dorder and sdo, each wrapped in double quotes. An
    /// upd inserts when nothing matched; otherwise it updates the match under the conflict policy
    /// and keeps some local columns. del and hit act only on a single match. The method always
    /// returns true, so errors surface only as exceptions.
    /// </summary>
    public bool ApplySingleSyncRowItem(SyncRowItem syncrowitem, List<string> colschema, syncTableSchema ss)
    {
        string _table = syncrowitem.tbl;
        string changeType = syncrowitem.ct;

        Dictionary<string, object> whereClaisulesQuery = new Dictionary<string, object>(1);
        Dictionary<string, object> keyclausule = new Dictionary<string, object>(40);
        // docid is left out because it is matched separately through whereClaisulesQuery. The
        // other key columns start empty and are filled from the row.
        foreach (string kfield in (String.IsNullOrEmpty(ss.keys) ? new string[] { } : ss.keys.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)))
        {
            if (kfield != "docid")
            {
                keyclausule[kfield] = "";
            }
        }
        Dictionary<string, object> allFieldsColumnValueUpdatePairs = new Dictionary<string, object>(40);

        int i = -1;

        // colschema must list at least as many columns as the row has values; SyncSetResponse
        // picks it by table name plus value count.
        foreach (object val in syncrowitem.res)
        {
            i++;

            string p = colschema[i];
            if (p == "docid")
            {
                whereClaisulesQuery[p] = val;
            }
            else
            {
                allFieldsColumnValueUpdatePairs[p] = val;
                if (keyclausule.ContainsKey(p))
                {
                    keyclausule[p] = val;
                }
            }
        }


        DataTable target = null;
        if (whereClaisulesQuery.Count > 0)
        {
            target = _dbc.db.SelectWhere(_table, whereClaisulesQuery);
        }

        // A docid lookup that gives zero or several rows falls back to content matching. target is
        // cleared first, so a multi-row result is never used.
        if (target == null || target.Rows.Count != 1)
        {
            target = null;
            if (_table == "transactions")
            {
                keyclausule.Clear();
                keyclausule.Add("ammount", "\"" + allFieldsColumnValueUpdatePairs["ammount"] + "\"");
                // Double quotes inside the description become * before the value is wrapped in
                // quotes, so say "hi" is matched as "say *hi*".
                keyclausule.Add("description", "\"" + allFieldsColumnValueUpdatePairs["description"].ToString().Replace("\"", "*") + "\"");
                keyclausule.Add("transactionDate", "\"" + allFieldsColumnValueUpdatePairs["transactionDate"] + "\"");
                keyclausule.Add("dorder", "\"" + allFieldsColumnValueUpdatePairs["dorder"] + "\"");
                keyclausule.Add("sdo", "\"" + allFieldsColumnValueUpdatePairs["sdo"] + "\"");

                target = _dbc.db.SelectWhere(_table, keyclausule);
            }
            else if (keyclausule.Count > 0)
            {
                target = _dbc.db.SelectWhere(_table, keyclausule);
            }
        }

        Dictionary<string, object> keyFieldsValuesPairs = new Dictionary<string, object>(1);
        // Only a single match counts. keyFieldsValuesPairs then holds just that row's docid, which
        // drives the update, delete and hit below.
        if (target != null && target.Rows.Count == 1)
        {
            keyFieldsValuesPairs["docid"] = target.Rows[0]["docid"].ToString();
        }

        switch (changeType)
        {
            case "upd":
                // Incoming rows are stored with tss "clr", so the ins/upd and hit filters in
                // AddSyncTable do not pick them up again as local changes.
                allFieldsColumnValueUpdatePairs["tss"] = "clr";
                if (keyFieldsValuesPairs.Count == 0)
                {
                    // The row must carry a docid column here, since the new row takes the docid
                    // that the lookup used.
                    allFieldsColumnValueUpdatePairs["docid"] = whereClaisulesQuery["docid"];
                    _dbc.insert(_table, ref allFieldsColumnValueUpdatePairs);
                }
                else if (keyFieldsValuesPairs.Count == 1)
                {
                    if (target.Columns.Contains("ts") && allFieldsColumnValueUpdatePairs.ContainsKey("ts"))
                    {
                        if (ss.cres == ConflicPolicy.NewestWins || ss.cres == ConflicPolicy.OldestWins)
                        {
                            // Timestamps compare as strings, so the order matches numeric order
                            // only for digit strings of equal length. With NewestWins, a stored
                            // "17" against an incoming "15" gives a positive result and the
                            // incoming row is dropped; equal stamps are dropped under both
                            // policies.
                            int tscompare = target.Rows[0]["ts"].ToString().CompareTo(allFieldsColumnValueUpdatePairs["ts"].ToString());
                            if ((ss.cres == ConflicPolicy.NewestWins && tscompare > 0) || (ss.cres == ConflicPolicy.OldestWins && tscompare < 0) || tscompare == 0)
                            {
                                return true;
                            }
                        }

                    }

                    string tokencheck = "";
                    if (_table == "transactions")
                    {
                        tokencheck = "accountID";
                        // For transactions the local accountID always wins. An incoming categories
                        // value that differs from the local one is kept only when its text, with
                        // trailing commas removed, is the docid of an existing moneylabels row;
                        // otherwise the local categories stay.
                        allFieldsColumnValueUpdatePairs[tokencheck] = target.Rows[0][tokencheck];
                        tokencheck = "categories";
                        if (allFieldsColumnValueUpdatePairs[tokencheck] != target.Rows[0][tokencheck])
                        {
                            Dictionary<string, object> wcq = new Dictionary<string, object>();
                            wcq["docid"] = allFieldsColumnValueUpdatePairs[tokencheck].ToString().TrimEnd(',');
                            DataTable dt = _dbc.db.SelectWhere("moneylabels", wcq);
                            if (dt == null || dt.Rows.Count == 0)
                            {
                                allFieldsColumnValueUpdatePairs[tokencheck] = target.Rows[0][tokencheck];
                            }
                        }
                    }
                    else if (_table == "graphs")
                    {
                        string per_id = "parentID";
                        // For graphs the local parentID is kept.
                        allFieldsColumnValueUpdatePairs[per_id] = target.Rows[0][per_id];
                    }

                    // docid is dropped from the values so the update does not rewrite the key it
                    // matches on.
                    allFieldsColumnValueUpdatePairs.Remove("docid");
                    _dbc.update(_table, ref allFieldsColumnValueUpdatePairs, keyFieldsValuesPairs);
                }
                break;
            case "del":
                // Deletion needs exactly one match; an incoming delete with no single local match
                // is ignored.
                if (keyFieldsValuesPairs.Count == 1)
                {
                    _dbc.db.Delete(_table, ref keyFieldsValuesPairs, false);
                }
                break;
            case "hit":
                if (keyFieldsValuesPairs.Count == 1)
                {
                    // Hit receives the key-column values taken from the row as well as the matched
                    // docid.
                    _dbc.db.Hit(_table, keyclausule, keyFieldsValuesPairs);
                }
                break;
            default:
                break;
        }

        return true;
    }

    /// <summary>
    /// Applies one table's payload object directly, without the timestamp ordering of
    /// SyncSetResponse. It returns false when the object has no "sync" schema, and true otherwise.
    /// Row handling follows ApplySingleSyncRowItem, except that graphs keep the local accountID and
    /// equal timestamps do not skip the update. On a client the table's sync row is then rewritten,
    /// with lsts set to timestamp when one is given.
    /// </summary>
    public bool ApplySyncTableObject(string table, object obj, string timestamp = "")
    {
        Dictionary<string, object> dicotab = (Dictionary<string, object>)obj;
        if (!dicotab.ContainsKey("sync"))
        {
            return false;
        }

        var ser = new CBJSONSerializer();
        syncTableSchema ss = ser.Deserialize<syncTableSchema>(dicotab["sync"].ToString());

        string[] keyFields = String.IsNullOrEmpty(ss.keys) ? new string[] { } : ss.keys.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

        Dictionary<string, object> keyclausule = new Dictionary<string, object>(1);
        Dictionary<string, object> whereClaisulesQuery = new Dictionary<string, object>(1);
        foreach (var kfield in keyFields)
        {
            keyclausule[kfield] = "";
        }
        // When docid is a key, it is matched on its own first, as in ApplySingleSyncRowItem, and
        // not as part of the fallback.
        if (keyclausule.ContainsKey("docid"))
        {
            whereClaisulesQuery.Add("docid", "");
            keyclausule.Remove("docid");
        }

        // Iterating the dictionary yields its entries; each is cast to a key-value pair whose key
        // is the change type.
        foreach (object Type_ in (System.Collections.IEnumerable)obj)
        {
            KeyValuePair<string, object> kvptype = (KeyValuePair<string, object>)Type_;
            string tagType = kvptype.Key;
            if (tagType == "sync")
            {
                continue;
            }

            Dictionary<string, object> tagDic_ = (Dictionary<string, object>)kvptype.Value;



            // Each change type carries its own column list under "schema" and its row value lists
            // under "results".
            List<string> colschema = new List<string>(((IEnumerable)tagDic_["schema"]).Cast<string>());
            object rowResults = tagDic_["results"];

            IEnumerable l2 = rowResults as IEnumerable;
            if (l2 != null)
            {
                foreach (object row_ in l2)
                {
                    Dictionary<string, object> allFieldsColumnValueUpdatePairs = new Dictionary<string, object>(10);
                    int i = -1;
                    IEnumerable l3 = row_ as IEnumerable;
                    if (l3 != null)
                    {
                        foreach (object val in l3)
                        {
                            i++;

                            string p = colschema[i];
                            if (p == "docid")
                            {
                                whereClaisulesQuery["docid"] = val;
                            }
                            else
                            {
                                allFieldsColumnValueUpdatePairs[p] = val;
                                if (keyclausule.ContainsKey(p))
                                {
                                    keyclausule[p] = val;
                                }
                            }
                        }
                    }


                    DataTable target = null;
                    if (whereClaisulesQuery.Count > 0)
                    {
                        target = _dbc.db.SelectWhere(table, whereClaisulesQuery);
                    }

                    if (target == null || target.Rows.Count != 1)
                    {
                        target = null;
                        if (table == "transactions")
                        {
                            keyclausule.Clear();
                            keyclausule.Add("ammount", "\"" + allFieldsColumnValueUpdatePairs["ammount"] + "\"");
                            keyclausule.Add("description", "\"" + allFieldsColumnValueUpdatePairs["description"].ToString().Replace("\"", "*") + "\"");
                            keyclausule.Add("transactionDate", "\"" + allFieldsColumnValueUpdatePairs["transactionDate"] + "\"");
                            keyclausule.Add("dorder", "\"" + allFieldsColumnValueUpdatePairs["dorder"] + "\"");
                            keyclausule.Add("sdo", "\"" + allFieldsColumnValueUpdatePairs["sdo"] + "\"");

                            target = _dbc.db.SelectWhere(table, keyclausule);
                        }
                        else if (keyclausule.Count > 0)
                        {
                            target = _dbc.db.SelectWhere(table, keyclausule);
                        }
                    }

                    Dictionary<string, object> pks = new Dictionary<string, object>(1);
                    if (target != null && target.Rows.Count == 1)
                    {
                        pks["docid"] = target.Rows[0]["docid"].ToString();
                    }

                    switch (tagType)
                    {
                        case "upd":
                            allFieldsColumnValueUpdatePairs["tss"] = "clr";
                            if (pks.Count == 0)
                            {
                                allFieldsColumnValueUpdatePairs["docid"] = whereClaisulesQuery["docid"];
                                _dbc.insert(table, ref allFieldsColumnValueUpdatePairs);
                            }
                            else if (pks.Count == 1)
                            {
                                if (target.Columns.Contains("ts") && allFieldsColumnValueUpdatePairs.ContainsKey("ts"))
                                {
                                    if(ss.cres == ConflicPolicy.NewestWins || ss.cres == ConflicPolicy.OldestWins)
                                    {
                                        int tscompare = target.Rows[0]["ts"].ToString().CompareTo(allFieldsColumnValueUpdatePairs["ts"].ToString());
                                        // Unlike ApplySingleSyncRowItem, equal timestamps fall
                                        // through here and the update still runs; continue moves
                                        // on to the next row.
                                        if((ss.cres == ConflicPolicy.NewestWins && tscompare > 0) || (ss.cres == ConflicPolicy.OldestWins && tscompare < 0))
                                        {
                                            continue;
                                        }
                                    }
                                    
                                }

                                string tokencheck = "";
                                if (table == "transactions")
                                {
                                    tokencheck = "accountID";
                                    allFieldsColumnValueUpdatePairs[tokencheck] = target.Rows[0][tokencheck];
                                    tokencheck = "categories";
                                    if (allFieldsColumnValueUpdatePairs[tokencheck] != target.Rows[0][tokencheck])
                                    {
                                        Dictionary<string, object> wcq = new Dictionary<string, object>();
                                        wcq["docid"] = allFieldsColumnValueUpdatePairs[tokencheck].ToString().TrimEnd(',');
                                        DataTable dt = _dbc.db.SelectWhere("moneylabels", wcq);
                                        if (dt == null || dt.Rows.Count == 0)
                                        {
                                            allFieldsColumnValueUpdatePairs[tokencheck] = target.Rows[0][tokencheck];
                                        }
                                    }
                                }
                                else if (table == "graphs")
                                {
                                    string per_id = "accountID";
                                    allFieldsColumnValueUpdatePairs[per_id] = target.Rows[0][per_id];
                                }

                                allFieldsColumnValueUpdatePairs.Remove("docid");
                                _dbc.update(table, ref allFieldsColumnValueUpdatePairs, pks);
                            }
                            break;
                        case "del":
                            if (pks.Count == 1)
                            {
                                _dbc.db.Delete(table, ref pks, false);
                            }
                            break;
                        case "hit":
                            if (pks.Count == 1)
                            {
                                _dbc.db.Hit(table, keyclausule, pks);
                            }
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        // Only a client stores the schema; a server keeps no sync rows here.
        if (!isServer)
        {
            if (timestamp.Length > 0)
            {
                ss.lsts = timestamp;
            }
            this.UpdateAndGetSyncSchema(ss.tbl, ss.keys, ss.lsts, ss.dir, ss.cres);
        }

        return true;
    }

    /// <summary>
    /// Starts a cloud delta sync on a background task. The task loads the stored stamps, collects
    /// userSettings and the four user tables, sends "server stamp**,**JSON" and lets
    /// SyncDeltaUDResponseHandler apply the reply. If a run is already in progress the method
    /// returns at once, unless synccmd is "resync"; that command also clears the cloud's stamps and
    /// size and sends as a first-time sync. Any synccmd other than "" or "sync" is sent on its own
    /// in place of the table data.
    /// </summary>
    public void DoSyncDeltaUD(Talremex.Cloud.CloudService.CloudType _cloudType, FFUser.signInInfo _sii, string synccmd = "")
    {
        if (ClientServerDBSync.IsSyncing && synccmd != "resync")
        {
            return;
        }

        ClientServerDBSync.syncingStartTime = DateTime.Now;
        cloudService = CloudService.getNewServiceInstance(_cloudType, GUICommandHandler.GetUserSetting(_dbc, "syncfolder"));
        // A cloud type with no service (GoogleDriveV2) has nothing to sync with; the task would
        // otherwise stop after setting IsSyncing and no sync would run again.
        if (cloudService == null)
            return;
        // The response handler reads the fields set here; sii and cloudType let a "resync" reply
        // restart the run.
        syncingStartTimeStamp = DataBase.getTimeStamp();
        user = _sii.encemail;
        sii = _sii;
        cloudType = _cloudType;

        Task.Run(() =>
        {

        // Checked again inside the task, since another run may have set the flag after the first
        // check.
        if (ClientServerDBSync.IsSyncing && synccmd != "resync")
        {
            return;
        }

        GUICommandHandler.getInstance().guimanager.callGUIFunction("syncingStarted");
            ClientServerDBSync.IsSyncing = true;

            bool isFirstTimeSync = false;
            if (synccmd == "resync")
            {
                cloudService.sizeInCloud = 0;
                cloudService.resetCloudSyncLastTimeStamp(sii);
                synccmd = "";
                isFirstTimeSync = true;
            }

            Talremex.Cloud.CloudService.SyncTimeStamps st = cloudService.getCloudSyncLastTimeStamp(sii);
            LastLocalTimeStamp = st.localTs;
            LastServerTimeStamp = st.cloudTs;

            // Taken before any table is read. It is saved as the new local stamp once the reply is
            // accepted, so the next run filters from this moment.
            TempLocalTimeStamp = DataBase.getTimeStamp();

            // A custom command skips table collection. If sending fails, the flags are cleared
            // here; otherwise the response handler clears them.
            if (synccmd != "" && synccmd != "sync")
            {
                if (!cloudService.ClientSyncDeltaUD(_sii, synccmd, new responseHandler(this.SyncDeltaUDResponseHandler)))
                {
                    ClientServerDBSync.IsSyncing = false;
                    ClientServerDBSync.applyingSyncResponse = false;
                }
                return;
            }


            // userSettings is keyed by label and limited to the listed labels. Its empty timestamp
            // makes AddSyncTable fall back to LastLocalTimeStamp.
            this.AddSyncTable("userSettings", "label", "", SyncDirection.Both, ConflicPolicy.NewestWins, new List<string>()
                {    "pallete",
                    "language",
                    "dateFormat",
                    "mainCurrCode",
                    "numFormatCode",
                    "decimalSep",
                    "groupSep",
                    "decimals",
                    "groupLen",
                    "group2Len",
                    "fyStartMonth",
                    "goalammt",
                    "goalstartdt",
                    "goalperiod",
                    "goalmethod",
                    "minincome",
                    "dueday",
                    "chngpercentage",
                    "signupdate",
                    "newsreadVer"
                });
            // The four user tables are collected as UserData with NewestWins. moneylabels also has
            // label as a key, so an incoming label whose docid is not found locally is matched by
            // its label.
            this.AddSyncTable("moneyaccounts", "docid", LastLocalTimeStamp, SyncDirection.UserData, ConflicPolicy.NewestWins);
            this.AddSyncTable("moneylabels", "docid,label", LastLocalTimeStamp, SyncDirection.UserData, ConflicPolicy.NewestWins);
            this.AddSyncTable("transactions", "docid", LastLocalTimeStamp, SyncDirection.UserData, ConflicPolicy.NewestWins);
            this.AddSyncTable("graphs", "docid", LastLocalTimeStamp, SyncDirection.UserData, ConflicPolicy.NewestWins);


            
            // Message layout: the server stamp, then the separator and the JSON payload only when
            // rows were collected, e.g. "<stamp>**,**{...}".
            string lineBreak = "**,**";
            StringBuilder msg = new StringBuilder();
            msg.Append(LastServerTimeStamp);
            Dictionary<string, object> dbobj = (Dictionary<string, object>)this.getDBSyncObjectUD();
            if (dbobj.Count > 0)
            {
                msg.Append(lineBreak);
                msg.Append(CBJSONSerializer.instance.Serialize(dbobj));
            }

            bool isSent = cloudService.ClientSyncDeltaUD(_sii, msg.ToString(), new responseHandler(this.SyncDeltaUDResponseHandler), isFirstTimeSync);
            // A send that fails to start clears both flags, so the next call is not blocked.
            if(!isSent)
            {
                ClientServerDBSync.IsSyncing = false;
                ClientServerDBSync.applyingSyncResponse = false;
            }

        });

    }

    /// <summary>
    /// Sends the accumulated payload to a server connection as the "ClientSync" command, but only
    /// once AddSyncTable has found rows; the reply goes to SyncServerResponseHandler.
    /// </summary>
    public void DoSync(Talremex.GUI.ServerConection serverConnection)
    {
        if (connectionRequiered == false)
        {
            return;
        }
        var ser = new CBJSONSerializer();
        serverConnection.sendCommand("ClientSync", ser.Serialize(this.getDBSyncObject()), new responseHandler(this.SyncServerResponseHandler));
    }
    FFUser.signInInfo sii;
    CloudService.CloudType cloudType;
    CloudService cloudService;

    /// <summary>
    /// Handles each reply from the cloud: a destroyallsync result, the status words "resync",
    /// "syncStopped" and "locked", or otherwise a data reply made of fields split on "**,**". In a
    /// data reply the first field is the new server stamp. JSON fields from the third on are
    /// applied last to first through SyncSetResponse; sent items are then unmarked, the stamps are
    /// saved when the server stamp is numeric, and synccld_info is refreshed. The GUI then gets
    /// "refresh", "error" or an empty result, and both flags are cleared, except on the resync
    /// path.
    /// </summary>
    public void SyncDeltaUDResponseHandler(string Command, string Argument, string response, int resp_num)
    {
        applyingSyncResponse = true;

        try
        {
            bool updSuccess = false;
            bool updError = false;
            // A timeout, an error or an empty reply all count as errors.
            if (response != "timeout" && response != "error" && response != "")
            {
                if (Command == "destroyallsync")
                {
                    if (response == "ok")
                    {
                        CloudService.resetAllClouds_SyncLastTimeStamp(sii);
                    }
                    GUICommandHandler.getInstance().guimanager.callGUIFunction("destroyallsyncDone", response);
                }
                else if (response == "resync")
                {
                    // This path returns before the flags below are cleared. "resync" passes the
                    // IsSyncing checks, so the restarted run goes ahead and its own send or
                    // handler clears them.
                    LastLocalTimeStamp = "0";
                    this.DoSyncDeltaUD(cloudType, sii, "resync");
                    return;
                }
                else if (response == "syncStopped")
                {
                    // The cloud reports that sync is stopped, so the local syncchk setting is
                    // turned off.
                    GUICommandHandler.UpdateUserSetting(this._dbc, "syncchk", "False", false, false);
                }
                else if (response == "locked")
                {
                }
                else
                {
                    try
                    {

                        string lineBreak = "**,**";

                        System.IO.StringReader reader = new System.IO.StringReader(response);
                        // Empty fields are removed by the split, so "a**,****,**b" gives two
                        // fields.
                        string[] elems = response.Split(new string[] { lineBreak }, StringSplitOptions.RemoveEmptyEntries);
                        string line = "";

                        if (elems.Length != 0)
                        {
                            TempServerTimeStamp = elems[0];
                            int k = 0;
                            // Fields are taken from the last one down to index 2. Each field that
                            // starts with '{' counts as a batch, and k numbers the batches for
                            // progress.
                            for (int j = elems.Length - 1; j > 1; j--)
                            {
                                line = elems[j];
                                if (line.Length == 0)
                                {
                                    continue;
                                }
                                else if (line[0] == '{')
                                {
                                    k++;
                                    // Passing false makes SyncSetResponse rethrow, so a failed
                                    // batch lands in the catch below and reports an error. It also
                                    // leaves unmarking to the single call after the loop.
                                    this.SyncSetResponse(line, false, k, (elems.Length - 1) / 2);
                                    updSuccess = true;
                                }
                            }

                            unmarkSentItems();
                        }

                        long l;
                        // Stamps are saved only when the reply's first field is a whole number;
                        // otherwise the next run starts from the same stamps.
                        if (Int64.TryParse(TempServerTimeStamp, out l))
                        {
                            CloudService.SyncTimeStamps ts = cloudService.getCloudSyncLastTimeStamp(sii);
                            ts.localTs = TempLocalTimeStamp;
                            ts.cloudTs = TempServerTimeStamp;
                            cloudService.setCloudSyncLastTimeStamp(sii, ts);
                        }

                        // Records the cloud name, account, size and this run's start stamp as JSON
                        // in synccld_info.
                        Dictionary<string, object> lastTipsync = new Dictionary<string, object>();
                        lastTipsync["cloudTypeName"] = cloudService.cloudTypeName;
                        lastTipsync["accountName"] = cloudService.accountName;
                        lastTipsync["sizeInCloud"] = cloudService.sizeInCloud;
                        lastTipsync["lastSyncTimeStamp"] = syncingStartTimeStamp;
				        GUICommandHandler.UpdateUserSetting(_dbc, "synccld_info", CBJSONSerializer.instance.Serialize(lastTipsync), false, true);

                    }
                    catch (Exception)
                    {
                        updError = true;
                    }

                }

            }
            else
            {
                updError = true;
            }

            // Applied batches win over the error flag: a reply that applied one batch and then
            // failed on the next still reports "refresh".
            GUICommandHandler.getInstance().guimanager.callGUIFunction("syncUDdone", updSuccess ? "refresh" : updError ? "error" : "");
        }catch(Exception)
        {

        }

        
        // Reached after every reply except resync, including replies whose handling threw, because
        // the outer catch swallows the exception.
        ClientServerDBSync.IsSyncing = false;
        ClientServerDBSync.applyingSyncResponse = false;
    }

    /// <summary>
    /// Applies a server reply on a separate task. SyncSetResponse is called with unmarking on, so
    /// it swallows its own errors.
    /// </summary>
    public void SyncServerResponseHandler(string Command, string Argument, string response, int resp_num)
    {
        Task task = Task.Factory.StartNew(() =>
        {
            this.SyncSetResponse(response, true);

            return;
        });
    }

    /// <summary>
    /// Deserializes a reply shaped as database, table, change type, then {schema, results}. It
    /// flattens all rows into one list sorted by their ts text and applies them oldest first, so a
    /// later change to the same row lands last. Tables without a "sync" schema are skipped, and a
    /// row is dropped when its schema has no ts column. The first row that throws stops the batch.
    /// With unmark_sent_tems true, errors are swallowed and sent items are unmarked afterwards;
    /// with false, errors are rethrown and unmarking is left to the caller.
    /// </summary>
    public void SyncSetResponse(string response, bool unmark_sent_tems = true, int batchNum = 1, int batchTotal = 1)
    {
        object list = null;
        try
        {
            var ser = new CBJSONSerializer();
            list = ser.DeserializeObject(response);

            if (list.GetType().GetInterface("IEnumerable") == null)
            {
                return;
            }



            List<SyncRowItem> syncitems = new List<SyncRowItem>(1000);

            Dictionary<string, syncTableSchema> syncSchemaMap = new Dictionary<string, syncTableSchema>(5);
            Dictionary<string, List<string>> tableSchemaMap = new Dictionary<string, List<string>>(5);


            foreach (object Db_ in (System.Collections.IEnumerable)list)
            {
                KeyValuePair<string, object> kvpdb = (KeyValuePair<string, object>)Db_;

                foreach (object table_ in (System.Collections.IEnumerable)kvpdb.Value)
                {
                    KeyValuePair<string, object> kvptable = (KeyValuePair<string, object>)table_;
                    string _table = kvptable.Key;

                    Dictionary<string, object> tag_ = (Dictionary<string, object>)kvptable.Value;
                    if (!tag_.ContainsKey("sync"))
                    {
                        continue;
                    }

                    syncTableSchema ss = ser.Deserialize<syncTableSchema>(tag_["sync"].ToString());
                    syncSchemaMap[_table] = ss;

                    foreach (object Type_ in (System.Collections.IEnumerable)kvptable.Value)
                    {
                        KeyValuePair<string, object> kvptype = (KeyValuePair<string, object>)Type_;
                        string tagType = kvptype.Key;
                        if (tagType == "sync")
                        {
                            continue;
                        }

                        Dictionary<string, object> tagDic_ = (Dictionary<string, object>)kvptype.Value;
                        List<string> colschema = new List<string>(((IEnumerable)tagDic_["schema"]).Cast<string>());
                        // Schemas are keyed by table name plus column count, e.g.
                        // "transactions12", so the apply step finds one from the row's value
                        // count. Two change types of one table with the same count share an entry.
                        tableSchemaMap[_table + colschema.Count] = colschema;
                        object rowResults = tagDic_["results"];

                        IEnumerable l2 = rowResults as IEnumerable;
                        if (l2 != null)
                        {
                            foreach (object row_ in l2)
                            {
                                try
                                {
                                    SyncRowItem sri = new SyncRowItem();

                                    IEnumerable l3 = row_ as IEnumerable;
                                    if (l3 != null)
                                    {
                                        List<object> objlist = l3.Cast<object>().ToList<object>();
                                        int i = colschema.IndexOf("ts");
                                        // A schema without ts gives index -1, which throws here;
                                        // the empty catch then drops the row.
                                        sri.ts = objlist[i].ToString();
                                        sri.tbl = _table;
                                        sri.ct = tagType;
                                        sri.res = objlist;
                                        syncitems.Add(sri);
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
            // OrderBy is stable, so rows with equal ts keep the order in which they were read.
            syncitems = syncitems.OrderBy(o => o.ts).ToList<SyncRowItem>();

            // cacheWrites is switched on only for the apply loop.
            _dbc.db.cacheWrites = true;
            int nitems = -1;

            foreach (SyncRowItem sri in syncitems)
            {
                nitems++;

                try
                {
                    ApplySingleSyncRowItem(sri, tableSchemaMap[sri.tbl + sri.res.Count], syncSchemaMap[sri.tbl]);
                }
                catch (Exception)
                {
                    // Stops at the first failing row. Rows already applied stay written, and the
                    // rest of the batch is not applied.
                    break;
                }

                // nitems starts at -1, so progress is reported on the first row and then on every
                // 100th, as "batch,total,index,count", e.g. "1,1,200,450".
                if (nitems % 100 == 0)
                {
                    GUICommandHandler.getInstance().guimanager.callGUIFunction("cldsyncprog", batchNum + "," + batchTotal + "," + nitems + "," + syncitems.Count);
                }

            }
            _dbc.db.cacheWrites = false;

            if (unmark_sent_tems)
            {
                unmarkSentItems();
            }

        }
        catch (Exception)
        {
            // When called from the delta handler, the exception propagates so that handler reports
            // an error; otherwise it is swallowed.
            if (!unmark_sent_tems)
            {
                throw;
            }
            return;
        }

        if (list == null)
        {
            return;
        }


        _syncStatus = SyncStatus.Ready;
    }

    /// <summary>
    /// For every table, rows matched by tss "sent" are set to "clr", and rows of the table's del_
    /// companion matched by "sent" are deleted. The dictionary named whereClaisulesQuery is passed
    /// as the values and toUpdate as the filter, following update's (table, values, where) order
    /// used elsewhere.
    /// </summary>
    public void unmarkSentItems()
    {
        List<string> tables = _dbc.db.getTables();

        foreach (string _table in tables)
        {
            Dictionary<string, object> toUpdate = new Dictionary<string, object>(1);
            toUpdate.Add("tss", "sent");
            Dictionary<string, object> whereClaisulesQuery = new Dictionary<string, object>(1);
            whereClaisulesQuery.Add("tss", "clr");
            _dbc.update(_table, ref whereClaisulesQuery, toUpdate);
            _dbc.delete("del_" + _table, ref toUpdate, false);
        }

    }

    /// <summary>
    /// Asks the named cloud service to delete all its sync data. Its reply goes to
    /// SyncDeltaUDResponseHandler, whose destroyallsync branch resets every cloud's stamps on "ok"
    /// and tells the GUI.
    /// </summary>
    public void DestroySyncData(string cloudType, FFUser.signInInfo _sii)
    {
        this.sii = _sii;
        CloudService c = Talremex.Cloud.CloudService.getNewServiceInstance(cloudType, GUICommandHandler.GetUserSetting(_dbc, "syncfolder"));
        c.DestroyAllSyncData(this.sii, new responseHandler(this.SyncDeltaUDResponseHandler));

    }

    /// <summary>
    /// Sends "stopSync" to the cloud: it leaves the stop marker there, and the reply "syncStopped" turns the local syncchk off.
    /// </summary>
    public void StopSync(string cloudType, FFUser.signInInfo _sii)
    {
        this.sii = _sii;
        CloudService c = Talremex.Cloud.CloudService.getNewServiceInstance(cloudType, GUICommandHandler.GetUserSetting(_dbc, "syncfolder"));
        // The handler ends by clearing IsSyncing and applyingSyncResponse for any reply other than
        // resync.
        c.ClientSyncDeltaUD(this.sii, "stopSync", new responseHandler(this.SyncDeltaUDResponseHandler));
    }

    /// <summary>
    /// Sends "allowSync" to the cloud, which removes its stop marker so later delta syncs run again.
    /// </summary>
    public void AllowSync(string cloudType, FFUser.signInInfo _sii)
    {
        this.sii = _sii;
        CloudService c = Talremex.Cloud.CloudService.getNewServiceInstance(cloudType, GUICommandHandler.GetUserSetting(_dbc, "syncfolder"));
        c.ClientSyncDeltaUD(this.sii, "allowSync", new responseHandler(this.SyncDeltaUDResponseHandler));
    }
}
