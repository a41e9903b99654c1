/*
 * Wraps a DataBase backend picked by a type string and builds results from it: DataBaseCommands
 * forwards create, insert, update, delete and select calls, reshapes select results into "results"
 * and "schema" lists, and renders tables as HTML or JSON. SQLiteDatabase is the SQLite backend. It
 * keeps the file path, password and a connection string in shared fields, and most operations open
 * a fresh connection from that string. Its get_select turns a criteria dictionary into SELECT
 * statements joined by INTERSECT or UNION. Schema changes rebuild a table through a "temp_copy_"
 * rename. Compression moves rows between fts3 virtual tables and plain "_compressed" tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;

//DataBase commands wrapper. Picks the DataBase implementation (sqlite or access) by type.
public partial class DataBaseCommands
{
    public static Func<string, string, DataBase> GetDBInstance;
    /// <summary>
    /// Starts as the bare file name but is replaced in the constructor by db.dbfile, the path the
    /// backend actually opened, so getLastChangeTimeStamp reads the real file.
    /// </summary>
    public string dbName = "";
    public DataBase db = null;
    /// <summary>
    /// The path normally comes without an extension, which is appended unless noext is set.
    /// "access" selects AccessDataBase with ".cba". Every other value, including "" and unknown
    /// strings, selects SQLiteDatabase with ".cb". For example, path "data/users" with dbtype ""
    /// opens "data/users.cb".
    /// </summary>
    public DataBaseCommands(string path, string password = "", string dbtype = "", bool noext = false)
    {
        var fi = new FileInfo(path);
        dbName = fi.Name;
        switch (dbtype)
        {
            default: db = new SQLiteDatabase(path + (noext ? "" : ".cb"), password); break;
            case "access": db = new AccessDataBase(path + (noext ? "" : ".cba"), password); break;
            case "sqlite": db = new SQLiteDatabase(path + (noext ? "" : ".cb"), password); break;
        }
        dbName = db.dbfile;
    }

    /// <summary>
    /// Uses the file's UTC last-write time, formatted by DataBase.getTimeStampFromDate. Any
    /// exception, such as a bad path, yields "" instead of throwing.
    /// </summary>
    public string getLastChangeTimeStamp()
    {
        try
        {
            return DataBase.getTimeStampFromDate(new FileInfo(dbName).LastWriteTimeUtc);
        }
        catch { }
        return "";
    }

    public bool changePassword(string new_pass,string old_pass) { return false; }
    /// <summary>
    /// Goes through CreateOrUpdateTable, so an existing table gets missing columns added instead of
    /// failing.
    /// </summary>
    public bool CreateTable(string table, Dictionary<string, object> schema)
    {
        return db.CreateOrUpdateTable(table, schema);
    }

    /// <summary>
    /// The dictionary is passed by ref so the backend can write into it. The returned string comes
    /// straight from db.Insert, or is "" when no backend exists.
    /// </summary>
    public string insert(string tablename,ref Dictionary<string, object> obj)
    {
        if (db == null) return "";
        
        return db.Insert(tablename, ref obj);
    }
    public bool update(string tablename, ref Dictionary<string, object> data, Dictionary<string, object> select)
    {
        if (db == null) return false;
        return db.Update(tablename, ref data,select);
    }
    public bool delete(string tablename, ref Dictionary<string, object> obj,bool movetotrash=true)
    {
        if (db == null) return false;
        return db.Delete(tablename,ref obj, movetotrash);
    }

    /// <summary>
    /// obj is both input and output. Without "selquery", the whole dictionary is the criteria.
    /// "selquery"="all" reads the full table, and "selquery"="where" takes criteria from the nested
    /// "selparam" dictionary. Any other selquery value, or a result with zero rows, returns false
    /// and adds nothing. On success "results" and "schema" are added with Dictionary.Add, so
    /// reusing a dictionary that already holds them throws.
    /// </summary>
    public bool select(string tablename, ref Dictionary<string, object> obj)
    {
        if (db == null) return false;

        DataTable res = null;
        //SELECT * FROM tablename WHERE key = value
        if (!obj.ContainsKey("selquery"))
        {
            res = db.SelectWhere(tablename, obj);
        }
        else switch (obj["selquery"].ToString())
        {
            case "all":
                res = db.SelectAll(tablename, ref obj);
                break;
            case "where":
                if (!obj.ContainsKey("selparam")) return false;
                res = db.SelectWhere(tablename, (Dictionary<string, object>)obj["selparam"]);
                break;
        }
       
        if (res == null) return false;
        if (res.Rows.Count == 0) return false;

        // Defaults: no filtering and no date prefix. They change only when the "filter" string
        // names a known FilterType and an existing result column.
        FilterType curFilter = FilterType.none;
        string curfield = "";
        int ncharsTocheck = 0;
        if (obj.ContainsKey("filter"))
        {
                //filter = "monthlyLastDay=date"  we are parsing ==> ['monthlyLastDay','date']
                string[] parts = obj["filter"].ToString().Split('=');
            //The filter command should have a name followed by a field to filter by
            if (parts.Length == 2)
            {
                //the second part specifies the field to filter by
                curfield = parts[1].Trim();     //date
                // The filter is ignored if the named field is not a result column, so an unknown
                // field silently returns every row.
                if (res.Columns.Contains(curfield))
                {
                    FilterType tmpt;
                    //FilterType names are expected to be paired with some filter criterium presently: monthlyLastDay,yearlyLastDay
                    if (Enum.TryParse(parts[0], out tmpt))
                    {
                        curFilter = tmpt;

                        if (curFilter == FilterType.monthlyLastDay) ncharsTocheck = 7;
                        else if (curFilter == FilterType.yearlyLastDay) ncharsTocheck = 4;
                    }
                }
            }
        }

        var list = new List<object[]>(res.Rows.Count);
        switch (curFilter)
        {
            case FilterType.monthlyLastDay:
            case FilterType.yearlyLastDay:
                string lastdt = "";
                // Keeps the last row of each month or year. Rows must already be ordered by the
                // field, because a group ends whenever the prefix changes. Example: for dates
                // 2017-08-01, 2017-08-31 and 2017-09-15, reaching 09-15 changes the prefix, so
                // 08-31 is added. After the loop, 09-15 is appended.
                DataRow lastrow = (res.Rows.Count>0) ? res.Rows[0] : null;
                DataRow addedrow = null;
                foreach (DataRow row in res.Rows)
                {
                    // A field value shorter than ncharsTocheck makes Substring throw, and the
                    // exception leaves select.
                    var testdate = row[curfield].ToString().Substring(0, ncharsTocheck);
                    if (testdate != lastdt && lastdt != "")
                    {
                        list.Add(lastrow.ItemArray);
                        addedrow = lastrow;
                    }
                    lastrow = row;
                    lastdt = testdate;
                }
                //For the montly last date, the last register is the max of d register. Here the max date is d=2017-09-30
                //So when going thru months, the last register of month x is not going to be added in the condition (x!=lastdt)
                // as a month following is already there. Here is when we add the last row of all, cause we know its the max date
                // and will be used always with the last day of the month (or last day of last previous month.)
                if (lastrow != null && addedrow != lastrow)
                {
                    list.Add(lastrow.ItemArray);
                }
                break;
            // Without a filter, every row's values are copied in table order.
            case FilterType.none:
                foreach (DataRow row in res.Rows)
                {
                    list.Add(row.ItemArray);
                }
                break;
        }

        obj.Add("results",list);

        // The schema list holds the column names in the same order as each row's ItemArray, so
        // position i in a result row matches schema[i].
        var schema = new List<string>(res.Columns.Count);
        foreach (DataColumn col in res.Columns)
        {
            schema.Add(col.ColumnName);
        }
        obj.Add("schema", schema);
        return true;
    }

    /// <summary>
    /// Builds the same "schema"/"results" shape as select, but drops excluded columns. rcol maps
    /// each kept column ordinal to its name, in column order, and each row is rebuilt from those
    /// ordinals. Example: columns docid,name,ts with excludeColumns ["ts"] give schema [docid,name]
    /// and rows [docid,name]. Values go in with Add, so a passed-in obj must not already hold
    /// "schema" or "results".
    /// </summary>
    public static object getDataTableObject(DataTable dt,Dictionary<string,object> obj=null, List<string> excludeColumns=null)
    {
        if (obj == null) obj = new Dictionary<string, object>(2);

        var schema = new List<string>(dt.Columns.Count);
        var rcol = new Dictionary<int, string>();
        var i = 0;
        foreach (DataColumn col in dt.Columns)
        {
            if (excludeColumns == null || !excludeColumns.Contains(col.ColumnName))
            {
                schema.Add(col.ColumnName);
                rcol[col.Ordinal] = col.ColumnName;
            }
        }
        obj.Add("schema",schema);

        var list = new List<object[]>(dt.Rows.Count);
        foreach (DataRow row in dt.Rows)
        {
            var array = new List<object>();
            new List<int>(rcol.Keys).ForEach(n =>
            {
                array.Add(row.ItemArray[n]);
            });
            list.Add(array.ToArray());
        }
        obj.Add("results", list);
        return obj;
    }

    /// <summary>
    /// skipcols is matched by substring against "name,", so every entry needs a trailing comma.
    /// "docid,ts," hides docid and ts. The substring match also hides a column "id", because
    /// "docid," contains "id,". A non-empty sortby becomes the "order" criterion, which get_select
    /// turns into an ORDER BY clause.
    /// </summary>
    public string getDataTableHTML(string tableName,string skipcols, string sortby="")
    {
        //get all results
        Dictionary<string, object> par = new Dictionary<string, object>();
        if (sortby != "") par.Add("order", sortby);

        var dt = db.SelectWhere(tableName, par);

        if (dt == null || dt.Rows.Count == 0)
        {
            // An empty or null result yields this literal text instead of a table.
            return "No results";
        }

        var html = "<table class='datatbl'>";
        
            //build the colums header
             html += "<tr class='hdr'>";
            for (int c = 0; c < dt.Columns.Count; c++)
            {
                if (!skipcols.Contains(dt.Columns[c].ColumnName + ","))
                {
                    html += "<td>" + dt.Columns[c].ColumnName + "</td>";
                }
            }
            html += "</tr>";

            //fill the table with data
            foreach (System.Data.DataRow row in dt.Rows)
            {
                html += "<tr>";
                for (int c = 0; c < row.ItemArray.Length; c++)
                {
                    //excepts flds from the display
                    var colname = dt.Columns[c].ColumnName;
                    if (!skipcols.Contains(colname + ","))
                    {
                        var item = "";
                        if (row.ItemArray[c] != null)
                        {
                            // Cell values are HTML-encoded. DBNull is not null, so a NULL cell
                            // renders as an empty cell through ToString.
                            item = System.Net.WebUtility.HtmlEncode(row.ItemArray[c].ToString());
                        }
                        html += "<td>" + item + "</td>";
                    }
                }
                html += "</tr>";
            }
        
        html += "</table>";
        return html;
    }

    /// <summary>
    /// Produces a JSON object keyed by table name, with each value built by getTableJSON.
    /// dontgetTbls is tested with a substring Contains, so "items" also excludes a table named
    /// "item". The counter i places commas only between the tables actually written.
    /// </summary>
    public string getFullDatabaseJSON(string dontgetTbls="")
    {
        System.IO.StringWriter sw = new System.IO.StringWriter();
        sw.Write("{");

        int i = 0;
        foreach (var tbl in db.getTables())
        {
            if (dontgetTbls.Contains(tbl)) continue;
            if (i > 0) sw.Write(",");
            sw.Write("\"" + tbl + "\":" + getTableJSON(tbl));
            i++;
        }
        sw.Write("}");
        return sw.ToString();
    }

    public string getTableJSON(string table)
    {
        //get all results
        var par = new Dictionary<string, object>();
        // An empty criteria dictionary makes SelectAll read the whole table.
        var dt = db.SelectAll(table, ref par);
        return CBJSONSerializer.instance.DataTableToJson(dt,"");
    }

    /// <summary>
    /// The member names are exactly the strings accepted before "=" in a select "filter" value.
    /// </summary>
    private enum FilterType
    {
        none,
        monthlyLastDay,
        yearlyLastDay
    }
}

/// <summary>
///  SQLiteDatabase is a class that wraps up system.data.sqlite ado.net data provider
///  to access to sqlite db file.
/// </summary>
public class SQLiteDatabase : DataBase //Talremex's DataBase
{
    /// <summary>
    /// Shared connection field that most operations reassign to a new connection. GetCommand binds
    /// new commands to whatever this holds at that moment.
    /// </summary>
    System.Data.SQLite.SQLiteConnection cnn = null;
    /// <summary>
    /// Separator for criteria keys of the form "column:operator", such as "age:&gt;".
    /// </summary>
    private string[] opsep = new string[] { ":" };

    /// <summary>
    /// Builds a connection to "default.s3db" without calling createDataBase or setting a password.
    /// </summary>
    public SQLiteDatabase()
    {
        dbConnection = "Data Source=default.s3db";
        cnn = new System.Data.SQLite.SQLiteConnection(dbConnection);
    }

    /// <summary>
    /// dbfile and pass are set first because createDataBase and changeDataBasePassword read those
    /// fields, not only their arguments.
    /// </summary>
    public SQLiteDatabase(string inputFile, string password)
    {
        dbfile = inputFile;
        pass = password;

        createDataBase(dbfile);
        changeDataBasePassword(dbfile, pass);
    }

    /// <summary>
    /// Creates an empty file when none exists, then builds the final connection string. That string
    /// uses the dbfile field, not fullfilename, plus pass when it is non-empty. The first
    /// connection built here is replaced before use. getNewConnection builds every later connection
    /// from the resulting dbConnection. Any exception returns false.
    /// </summary>
    protected override bool createDataBase(string fullfilename)
    {
        try
        {
            var fi = new System.IO.FileInfo(fullfilename);
            if (!fi.Exists)
            {
                //FileName wont be used for creation if file exist
                System.Data.SQLite.SQLiteConnection.CreateFile(fullfilename);
            }

            //open read only connection
            var connBuilder = new System.Data.SQLite.SQLiteConnectionStringBuilder();
            connBuilder.DataSource = fullfilename;
            dbConnection = connBuilder.ToString();
            cnn = new System.Data.SQLite.SQLiteConnection(dbConnection);

            //read or create file using password
            connBuilder = new System.Data.SQLite.SQLiteConnectionStringBuilder();
            connBuilder.DataSource = dbfile;
            if (pass != null && pass != "") connBuilder.Password = pass;

            dbConnection = connBuilder.ToString();
            cnn = new System.Data.SQLite.SQLiteConnection(dbConnection);
        }
        catch (Exception) { return false; }
        return true;
    }

    /// <summary>
    /// Returns an unopened connection. It reflects the pass only as of the last createDataBase
    /// call, because dbConnection embeds it.
    /// </summary>
    System.Data.SQLite.SQLiteConnection getNewConnection()
    {
        return new System.Data.SQLite.SQLiteConnection(dbConnection);
    }

    /// <summary>
    /// Rebuilds the connection string from the current pass and opens it to prove the key works.
    /// When newpass is given, ChangePassword re-keys the file to newpass while it is open. Returns
    /// false if opening or re-keying throws.
    /// </summary>
    public bool checkConnection(string newpass="")
    {
        cnn = null;
        try
        {
            createDataBase(dbfile);  //crate readonly connection
            cnn = getNewConnection();   //create connection with password
            cnn.Open();
            if (newpass.Length > 0)
            {
                cnn.ChangePassword(newpass);
            }
            cnn.Close();
        }
        catch (Exception) { cnn.Close(); return false; }
        return true;
    }

    /// <summary>
    /// Accepts a file in any of three states, tried in order. (1) The file is already keyed with
    /// Crypto.getScrambledKey(_pass). (2) The file is keyed with _pass itself and gets re-keyed to
    /// the scrambled key. (3) The file is keyed with pass_curr and gets re-keyed the same way.
    /// After any success pass holds the scrambled key. After total failure pass is left as
    /// pass_curr.
    /// </summary>
    protected override bool changeDataBasePassword(string inputFile, string _pass, string pass_curr="")
    {
        string tmppass = Crypto.getScrambledKey(_pass);

        pass = tmppass;
        if (checkConnection(""))
        {
            //ok using the new encrytion algo
            return true;
        }
        else
        {
            pass = _pass;
            if (checkConnection(tmppass))
            {
                //ok using the new encrytion algo
                pass = tmppass;
                return true;
            }
            else
            {
                pass = pass_curr;
                if (checkConnection(tmppass))
                {
                    pass = tmppass;
                    return true;
                }
                else return false;
            }
        }
    }

    /// <summary>
    /// Opens a fresh connection, loads the reader into a DataTable and closes it. Errors are
    /// rethrown as a plain Exception that carries only the message.
    /// </summary>
    public override System.Data.DataTable GetDataTable(string sql)
    {
        System.Data.DataTable dt = new System.Data.DataTable();
        try
        {
            cnn = getNewConnection();
            cnn.Open();
            System.Data.SQLite.SQLiteCommand cmd = GetCommand(sql);
            System.Data.SQLite.SQLiteDataReader reader = cmd.ExecuteReader();
            dt.Load(reader);
            reader.Close();
            cnn.Close();
        }
        catch (Exception e)
        {
            cnn.Close();
            throw new Exception(e.Message);
        }
        return dt;
    }

    /// <summary>
    /// Without a transaction, the command binds to the current cnn, so callers must assign or open
    /// cnn first.
    /// </summary>
    private System.Data.SQLite.SQLiteCommand GetCommand(string sql = "",System.Data.SQLite.SQLiteTransaction tr=null)
    {
        if (tr == null) return new System.Data.SQLite.SQLiteCommand(sql, cnn);
        else return new System.Data.SQLite.SQLiteCommand(sql, tr.Connection, tr);
    }

    /// <summary>
    /// Runs one statement on a new connection and returns the affected-row count. The connection is
    /// closed on both success and error.
    /// </summary>
    public override int ExecuteNonQuery(string sql)
    {
        cnn = getNewConnection();
        cnn.Open();
        System.Data.SQLite.SQLiteCommand mycommand = GetCommand(sql);
        try
        {
            int rowsUpdated = mycommand.ExecuteNonQuery();
            cnn.Close();

            return rowsUpdated;
        }
        catch (Exception ex) { cnn.Close(); throw ex; }
    }

    /// <summary>
    /// Runs all statements on the existing cnn, one after another, and sums their row counts. The
    /// first failure stops the rest and rethrows. Statements that already ran stay applied, since
    /// no transaction wraps them.
    /// </summary>
    public override int ExecuteNonQueries(List<string> sqls)
    {
        int rowsUpdated = 0;
        cnn.Open();

        try
        {
            sqls.ForEach(sql =>
            {
                System.Data.SQLite.SQLiteCommand mycommand = GetCommand(sql);
                rowsUpdated += mycommand.ExecuteNonQuery();

            });
        }
        catch { throw; }
        finally
        {
            cnn.Close();
        }
        return rowsUpdated;
    }

    /// <summary>
    /// Returns the first column of the first row as text. No rows (null) gives "", and DBNull also
    /// converts to "".
    /// </summary>
    public override string ExecuteScalar(string sql)
    {
        cnn = getNewConnection();
        cnn.Open();
        System.Data.SQLite.SQLiteCommand mycommand = GetCommand(sql);
        try
        {
            object value = mycommand.ExecuteScalar();
            cnn.Close();
            if (value != null)
            {
                return value.ToString();
            }
            return "";
        }
        catch (Exception ex) { cnn.Close();throw ex; }
    }

    /// <summary>
    /// The "docid" key wins over all other keys. "3 OR 7" becomes one SELECT per id joined by
    /// UNION, and order and limit are ignored in that case. Otherwise each column key adds its own
    /// SELECT, joined by INTERSECT, or by UNION when action is "OR". Example: {name:"tom",
    /// "age:&gt;":"3"} gives "... WHERE name MATCH 'tom' INTERSECT ... WHERE age &gt; '3'".
    /// </summary>
    protected override string get_select(string tableName, Dictionary<string, object> data, string parameters = "docid,*")
    {
        string cmd = "select " + parameters + " from " + tableName+" ";
        string order = "";
        string command_criterium = "";
        string lim = "";

        if (data.ContainsKey("docid"))
        {
            string[] docids = data["docid"].ToString().Split(new string[] { " OR " }, StringSplitOptions.None);
            StringBuilder sb = new StringBuilder();
            foreach (string id in docids)
            {
                if (sb.Length > 0) sb.Append(" UNION ");
                    sb.Append(cmd + string.Format("WHERE docid = '{0}'", id.Replace("'", "''")));
            }

            return sb.ToString();
        }

        bool isOR = data.ContainsKey("action") && data["action"].ToString() == "OR";
        bool hasLike = data.ContainsKey("like");
        // Plain text matches use fts MATCH unless a "like" key is present, which switches to LIKE
        // '%value%'. {1} is filled with the value later.
        string like = hasLike ? "LIKE '%{1}%'" : "MATCH '{1}'";

        foreach (var part in data)
        {
            // Keys that InjectionInColumnName flags are skipped entirely, with no criterion added.
            if (InjectionInColumnName(part.Key))
                continue;
            string[] ParamOperation = part.Key.ToString().Split(opsep, StringSplitOptions.RemoveEmptyEntries);
            string Param = (ParamOperation.Length > 0) ? ParamOperation[0] : "";
            string paramOp = (ParamOperation.Length > 1) ? ParamOperation[1] : "=";
            string value = get_value(part);
            switch (Param)
            {
                // The control keys like, action and max add no criterion.
                case "like": break;
                case "action": break;
                case "max": break;
                case "order":
                    order = " order by " + getOrderTerms(value); break;
                // limit is prepended and offset appended, so the text reads "limit N offset M" in
                // either dictionary order. Values that do not parse as short are ignored.
                case "limit":
                    short len;
                    if (!short.TryParse(value, out len)) break;
                    lim = " limit " + len.ToString() + lim;
                    break;
                case "offset":
                    short len2;
                    if (!short.TryParse(value, out len2)) break;
                    lim = lim + " offset " + len2.ToString();
                    break;
                //ts>dd/MM/yyyy
                case "ts":
                    if (command_criterium.Length > 0) command_criterium += " INTERSECT ";
                    command_criterium += cmd+string.Format("WHERE ts > '{0}'", value);
                    break;
                // The nested group's own name chooses its joiner: INTERSECT for "and", UNION for
                // "or". A nested key's operator defaults to the outer key's. Unlike the default
                // case, an explicit ":=" still uses MATCH or LIKE here, because only an operator
                // other than "=" forces a direct comparison.
                case "or": case "and":
                    //data[and][name:='hello']  //data[or][desc:~'workout']
                    foreach (var p in (Dictionary<string, object>)part.Value)
                    {
                        if (InjectionInColumnName(p.Key)) continue;
                        string[] parOp = p.Key.ToString().Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                        string Op = (parOp.Length > 1) ? parOp[1] : paramOp;
                        value = get_value(p);

                        if (command_criterium.Length > 0) command_criterium += Param == "and" ? " INTERSECT " : " UNION ";
                        if (p.Key == "docid" || value.Length == 0 || Op != "=")
                            command_criterium += cmd + string.Format("WHERE {0} " + Op + " '{1}'", parOp[0], value);
                        else
                            command_criterium += cmd + string.Format("WHERE {0} " + like, parOp[0], value);
                    }
                    break;
                default:
                    if (command_criterium.Length > 0)
                    {
                        if (!isOR)
                            command_criterium += " INTERSECT ";
                        else
                            command_criterium += " UNION ";
                    }

                    // An explicit operator, an empty value or the docid column forces "column op
                    // 'value'". "name:=" therefore gives the exact comparison name = 'tom' instead
                    // of MATCH.
                    if (Param == "docid" || value.Length == 0 || ParamOperation.Length > 1)
                        command_criterium += cmd + string.Format("WHERE {0} " + paramOp + " '{1}'", Param, value);
                    else
                        command_criterium += cmd + string.Format("WHERE {0} " + like, Param, value);
                    break;
            }
        }

        // With no criteria, the query is the plain select. Otherwise order and limit are appended
        // after the last compound part, so they apply to the whole combined result.
        if (command_criterium.Length == 0)
        {
            command_criterium += cmd + order + lim;
        }
        else
        {
            command_criterium += order + lim;
        }

        return command_criterium;
    }
    /// <summary>
    /// Lists every table in sqlite_master, fts shadow tables included, and calls ClearTable on
    /// each. Any exception stops partway and returns false.
    /// </summary>
    public bool ClearDB()
    {
        try
        {
            DataTable tables = GetDataTable("select NAME from SQLITE_MASTER where type='table' order by NAME;");
            foreach (DataRow table in tables.Rows)
            {
                ClearTable(table["NAME"].ToString());
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Only the schema keys are used. A docid key is skipped, and other names go unescaped inside
    /// brackets. Ordinary names become fts3 virtual tables, which supply docid implicitly. Names
    /// ending in "_compressed" become plain tables with an untyped docid as the first column.
    /// Example: "notes" with {name,ts} gives "CREATE VIRTUAL TABLE notes USING fts3([name],[ts]);".
    /// </summary>
    public override bool CreateTable(string table, Dictionary<string, object> schema)
    {
        try
        {
            string cols = "";
            foreach(var kvp in schema)
            {
                if (kvp.Key.ToLower() == "docid") continue;
                if (cols.Length > 0) cols += ",";
                cols += "[" + kvp.Key + "]";
            }

            var uncompressedtbl = !table.EndsWith("_compressed");
            string cmd;
            if (uncompressedtbl)
            {
                cmd = string.Format("CREATE VIRTUAL TABLE {0} USING fts3", table);
            }
            else
            {
                cmd = string.Format("CREATE TABLE {0} ", table);
                cols = "docid" + ((cols.Length > 0) ? "," + cols : "");

            }
            ExecuteNonQuery(cmd + "(" + cols + ");");
        }
        catch (Exception) { return false; }
        return true;
    }

    /// <summary>
    /// Adds ts and tss to the caller's schema dictionary. An interrupted rebuild (copy present,
    /// original missing) is undone by renaming the copy back. Missing tables are created. An
    /// existing table with missing columns is rebuilt: rename it to temp_copy_, create it with old
    /// plus new columns, copy rows with their docids, blank the new columns, then drop the copy.
    /// Columns absent from the schema are never removed.
    /// </summary>
    public override bool CreateOrUpdateTable(string table, Dictionary<string, object> schema)
    {
        System.Data.SQLite.SQLiteConnection ownCnn = null;
        try
        {
            cnn = ownCnn = getNewConnection();
            cnn.Open();
            // mycommand stays bound to ownCnn. hasTable, getColumns and CreateTable each reassign
            // the cnn field to their own connections, and the finally block closes ownCnn.
            var mycommand = GetCommand();
            var table_copy_name = "temp_copy_" + table;

            if (!schema.ContainsKey("ts")) schema.Add("ts", "");
            if (!schema.ContainsKey("tss")) schema.Add("tss", "");

            //does the table already exists?
            var hastable = this.hasTable(table);
            //reset of copying, rename to copy to origname
            if (!hastable && this.hasTable(table_copy_name))
            {
                try
                {
                    var query = "ALTER TABLE " + table_copy_name + " RENAME TO " + table;
                    mycommand.CommandText = query;
                    var result = mycommand.ExecuteNonQuery();
                    hastable = true;
                }
                catch { }
            }

            if (!hastable)
            {
                return this.CreateTable(table, schema);
            }

            //the table exists, may need updating schema
            //--- we get the compare current with reeq schema ------
            var dbcolumns = getColumns(table);
            string flds="";string vls="";
            var curvalues = new Dictionary<string, object>(dbcolumns.Count + schema.Count);

            //existent schema
            foreach (string colname in dbcolumns)
            {
                if (flds.Length > 0) flds += ",";
                if (colname=="docid")
                    flds += colname;
                else
                    flds += "[" + colname + "]";

                // Only the keys matter. The dictionary becomes the column list passed to
                // CreateTable for the rebuilt table.
                curvalues.Add(colname, "");
            }
            var oldfields = flds;

            //check missing schema in the db
            foreach (var kvp in schema)
            {
                if (kvp.Key.ToLower() == "docid") continue;
                if (!dbcolumns.Contains(kvp.Key))
                {
                    //wee need to add this columns to the tbl
                    //let first adjust the query for recomputing the table
                    if (flds.Length > 0) flds += ",";
                    flds += "[" + kvp.Key + "]";

                    //and we need to use this val when updating the table
                    curvalues.Add(kvp.Key, "");
                    if (vls.Length > 0) vls += ",";
                    vls += string.Format(" [{0}] = '' ", kvp.Key);
                }
            }
            // Unchanged flds means every schema column already exists, so no rebuild is done.
            if (flds == oldfields) return true; //no changes needed

            // Removes a leftover copy so the rename below does not collide with it.
            try { var query = "DROP TABLE " + table_copy_name; mycommand.CommandText = query; var result = mycommand.ExecuteNonQuery(); } catch { }

            // Rename the table to a backup table
            var query1 = "ALTER TABLE " + table + " RENAME TO " + table_copy_name;
            mycommand.CommandText = query1;
            var result1 = mycommand.ExecuteNonQuery();

            //now we can recompute the tbl setting new schema
            try
            {
                CreateTable(table, curvalues);

                //and move old data to the new created table new structure
                var query = "INSERT INTO " + table + " (docid," + oldfields + ") SELECT docid," + oldfields + " FROM " + table_copy_name + " ;";
                mycommand.CommandText = query;
                var result = mycommand.ExecuteNonQuery();

            }
            catch (Exception)
            {
                //we cannot copie the data, reset everything as it was before all this.
                try { var query = "DROP TABLE " + table; mycommand.CommandText = query; var result = mycommand.ExecuteNonQuery(); } catch { }
                try
                {
                    var query = "ALTER TABLE " + table_copy_name + " RENAME TO " + table;
                    mycommand.CommandText = query; var result = mycommand.ExecuteNonQuery();
                }
                catch { }
                return false;
            }

            //update the new missing columns settings, so any new fld wont be updated with the default NULL value
            if (vls.Length > 0)
            {
                // Example: when tss was missing, vls is " [tss] = '' ", so existing rows get ''
                // instead of NULL.
                var query = "UPDATE " + table + " set " + vls + " ;";
                mycommand.CommandText = query;
                var result = mycommand.ExecuteNonQuery();
            }

            //we delete the copied table, as we already have the compy with the right structure
            try
            {
                var query = "DROP TABLE " + table_copy_name;
                mycommand.CommandText = query;
                var result = mycommand.ExecuteNonQuery();
            }
            catch { }


            cnn.Close();
            return true;
        }
        catch { return false; }
        finally { if (ownCnn != null) ownCnn.Close(); }
    }

    /// <summary>
    /// With both names non-empty, the live table is dropped and temptable is renamed over it, or
    /// false is returned when temptable is absent. Otherwise every "temp_copy_X" table is restored
    /// as X, dropping any live X first. ownCnn keeps the connection mycommand uses, because
    /// getTables and SelectAll reassign cnn.
    /// </summary>
    public override bool restoreTempTable(string table = "", string temptable = "temp_copy")
    {
        cnn = getNewConnection();
        cnn.Open();
        var mycommand = GetCommand();
        var ownCnn = cnn;

        try
        {
            var tables = this.getTables();
            if (table != "" && temptable != "")
            {
                foreach (var tbl in tables)
                {
                    if (tbl == temptable)
                    {
                        try
                        {
                            //old tbl is dropped
                            string query = "DROP TABLE " + table;
                            mycommand.CommandText = query; var result = mycommand.ExecuteNonQuery();
                        }
                        catch { }
                        var query1 = "ALTER TABLE " + temptable + " RENAME TO " + table;
                        mycommand.CommandText = query1; var result1 = mycommand.ExecuteNonQuery();
                        cnn.Close();
                        return true;
                    }
                }
                return false;
            }

            //look for all temp tables
            string prefix = "temp_copy_";
            var copytables = new List<string>();
            var tables2 = new List<string>();
            foreach (var t in tables)
            {
                if (t.StartsWith(prefix))
                    copytables.Add(t.Replace(prefix, ""));
                else
                    tables2.Add(t);
            }

            foreach (var tbl in copytables)
            {
                List<Dictionary<string, object>> data = null;
                if (tables2.Contains(tbl))
                {
                    try
                    {
                        var par = new Dictionary<string, object>();
                        var dt = this.SelectAll(tbl, ref par);
                        data = CBJSONSerializer.instance.DataTableToList(dt,"");
                    }
                    catch (Exception) { }
                    //delete the current table, so wee can rename the copied table and name it ok.
                    try
                    {
                        string query = "DROP TABLE " + tbl;
                        mycommand.CommandText = query; var result = mycommand.ExecuteNonQuery();
                    }
                    catch (Exception) { }
                }

                //now rename the original to normal
                var query1 = "ALTER TABLE " + prefix + tbl + " RENAME TO " + tbl;
                mycommand.CommandText = query1; int result1 = mycommand.ExecuteNonQuery();

                //clean up any temp tables that are not any more usable
                try
                {
                    //old tbl is dropped
                    string query = "DROP TABLE " + prefix + tbl;
                    mycommand.CommandText = query; var result = mycommand.ExecuteNonQuery();
                }
                catch { }
            }

            cnn.Close();
            return true;
        }
        catch(Exception)
        {  cnn.Close();;return false; }
        finally { ownCnn.Close(); }
    }

    /// <summary>
    /// Hides fts3 shadow tables (suffixes _content, _segments, _segdir) and the "sync" table. A
    /// user table with one of those suffixes is hidden too. Errors leave the list partial or empty.
    /// </summary>
    public override List<string> getTables()
    {
        var tbls = new List<string>();
        try
        {
            var dt = this.GetDataTable("select NAME from SQLITE_MASTER where type='table'");
            foreach (DataRow row in dt.Rows)
            {
                var t=row["NAME"].ToString();
                //auto generated and internal tables are discarted 
                if (t.EndsWith("_content") || t.EndsWith("_segments") || t.EndsWith("_segdir") || t == "sync")
                    continue;
                tbls.Add(t);
            }

        }
        catch(Exception) { }
        return tbls;
    }

    /// <summary>
    /// Built on getTables, so "sync" and shadow-table names report false even when they exist.
    /// </summary>
    public override bool hasTable(string table)
    {
        try
        {
            var dt = this.getTables();
            return dt.Contains(table);
        }
        catch(Exception) { return false; }
    }

    public override List<string> getColumns(string table)
    {
        var flds = new List<string>();
        try
        {
            var dt = this.GetDataTable("PRAGMA table_info("+table +")");
            foreach (DataRow row in dt.Rows)
                flds.Add(row["name"].ToString());
        }
        catch (Exception) { }
        return flds;
    }

    /// <summary>
    /// compressDatabase will create a new temp file and compress it; or will compress current file (dbfile)
    /// to a temp file and then rename it to the current db file name.
    /// </summary>
    public override bool compressDatabase(string dstpath)
    {
        try
        { 
            string tmpfile = dstpath;
            if (dbfile == dstpath) //if same name ( update situation, save first to a new tep file and then renam file.
                tmpfile =System.IO.Path.GetTempFileName();

            //creation of new db and copy of all data
            var compressed_db = new SQLiteDatabase(tmpfile, "");
            var tbls = this.getTables();
            foreach (var t in tbls)
            {
                //we dont want to compress the already compressed data.
                if (t.EndsWith("_compressed"))continue;

                var comptabl = t + "_compressed";

                compressed_db.ExecuteNonQuery("DROP TABLE IF EXISTS " + comptabl);

                //create a new table into db6 type SQLite with the data from within the table
                var columns = this.getColumns(t);
                var schem="";
                foreach(var s in columns)
                {
                    if (s.ToLower() == "docid") continue;
                    if (schem.Length > 0) schem += ",";
                    schem += "[" + s + "]";
                }

                // The column order (docid, then getColumns order) matches "SELECT docid,*",
                // because * on an fts3 table excludes docid.
                string fulschema = "docid integer," + schem;

                var tblcreate = string.Format("CREATE TABLE {0} ({1})", comptabl, fulschema);
                compressed_db.ExecuteNonQuery(tblcreate);

                //dont  forget to set the right pass for the src db.
                string insert = "ATTACH DATABASE '" + dbfile.Replace("'","''") + "' AS sourceDB KEY '" + (pass ?? "").Replace("'", "''") + "';" +
                    "INSERT INTO main." + comptabl + " SELECT docid,* FROM sourceDB." + t + ";";

                compressed_db.ExecuteNonQuery(insert);
            }

            //rename the temp file to the storage final name.
            if (dbfile == dstpath)
            {
                System.IO.File.Delete(dbfile);
                System.IO.File.Move(tmpfile, dstpath);
            }
        }
        catch(Exception) { return false; }
        return true;
    }

    /// <summary>
    /// Turns each "&lt;name&gt;_compressed" table back into an fts3 table "&lt;name&gt;", creating
    /// it when absent. Rows whose docid already exists are skipped, and the compressed table is
    /// then dropped. The method returns true, but ExecuteNonQuery failures propagate as exceptions.
    /// Replace removes every "_compressed" occurrence, so "notes_compressed" becomes "notes".
    /// </summary>
    public override bool uncompressDatabase()
    {
        var tbls = this.getTables();
        foreach (var t in tbls)
        {
            //only the compressed tables are restored
            if (t.EndsWith("_compressed"))
            {
                string realname = t.Replace("_compressed", "");

                var columns = this.getColumns(t);
                var schem = "";
                foreach (var s in columns)
                {
                    if (s.ToLower() == "docid") continue;
                    if (schem.Length > 0) schem += ",";
                    schem += "[" + s + "]";
                }

                if (!tbls.Contains(realname))
                {
                    //this table is not present, create this table with the compressed schema
                    try
                    {
                        string query = string.Format("CREATE VIRTUAL TABLE {0} USING fts3({1})", realname, schem);
                        ExecuteNonQuery(query);
                    }
                    catch { }
                }

                //insert the compressed data.
                ExecuteNonQuery("INSERT INTO " + realname + " (docid," + schem + ") SELECT docid," + schem + ""
                    + " FROM " + t + " WHERE NOT EXISTS(SELECT 1 FROM " + realname + " WHERE " + realname + ".docid = " + t + ".docid)");

                ExecuteNonQuery("DROP TABLE IF EXISTS " + t);
            }
        }
        return true;
    }

    /// <summary>
    /// Null and object arrays become "". Decimals swap commas for dots, so "3,5" becomes "3.5".
    /// Other values are trimmed, values that are only quote pairs or blank become "", and single
    /// quotes are doubled for SQL literals. An empty result makes get_select use a direct
    /// comparison instead of MATCH.
    /// </summary>
    protected override string get_value(KeyValuePair<string, object> val)
    {
        if (null != val.Value)
        {
            string type = val.Value.GetType().FullName;
            switch (type)
            {
                case "System.Object[]": return "";
                case "System.Decimal": return val.Value.ToString().Replace(",", ".");
            }

            var v = (null == val.Value)?null :val.Value.ToString().Trim();
            switch (v)
            {
                case "''": return "";
                case "\"\"": return "";
                case "": return "";
                case " ": return "";
            }

            v = v.Replace("'", "''");
            return v;
        }

        return "";
    }

    /// <summary>
    /// Splits on commas and keeps a trailing asc/desc with its leading space. Existing brackets are
    /// stripped, then the name is re-bracketed with "]" doubled. Example: "name desc, [ts]" gives
    /// "[name] desc,[ts]".
    /// </summary>
    private static string getOrderTerms(string value)
    {
        var terms = new List<string>();
        foreach (var term in value.Split(','))
        {
            var t = term.Trim();
            var dir = "";
            var low = t.ToLower();
            if (low.EndsWith(" asc") || low.EndsWith(" desc"))
            {
                dir = t.Substring(t.LastIndexOf(' '));
                t = t.Substring(0, t.LastIndexOf(' ')).Trim();
            }
            if (t.Length > 1 && t.StartsWith("[") && t.EndsWith("]")) t = t.Substring(1, t.Length - 2);
            terms.Add("[" + t.Replace("]", "]]") + "]" + dir);
        }
        return string.Join(",", terms);
    }

    /// <summary>
    /// Declares the column by its bracketed name only, with no type.
    /// </summary>
    protected override string getColumnDeclaration(KeyValuePair<string, object> keyval)
    {
        return "[" + keyval.Key + "] ";
    }

    #region test unity

    /// <summary>
    /// Deletes and recreates a password-protected test database under GlobalDataDir/temp before
    /// running 10 timed inserts.
    /// </summary>
    public static void PerformanceTests()
    {
        var fi = new FileInfo(Path.Combine(Talremex.Database.UsersData.GlobalDataDir, "temp", "sqlitest.db"));
        if (!fi.Directory.Exists) fi.Directory.Create();

        int N = 10;

        if (fi.Exists) fi.Delete();
        var db2 = new SQLiteDatabase(fi.FullName, "foo123");
        performanceTest(db2, N, "with password", false);
    }

    static void performanceTest(SQLiteDatabase db, int N, string msg = "", bool compresssed = false)
    {
        Console.WriteLine("---- Sqlite performance test start ----");
        DateTime tt = DateTime.Now;

        for (int i = 0; i < N; i++)
        {
            Dictionary<string, object> item = new Dictionary<string, object>()
            {
                {"filed0", string.Format("item {0}",i)},
                {"filed1", "Tom"},
                {"filed2", "and"},
                {"filed3", "Jerry"},
            };
            var t0 = DateTime.Now;
            // Each item is serialized to JSON and saved through UsersData.saveData under
            // "test.itemN". The elapsed seconds for that call are printed.
            var res = Talremex.Database.UsersData.saveData(string.Format("test.item{0}",i), CBJSONSerializer.instance.Serialize(item));
            Console.WriteLine("insert " + (res ? "ok " : "failed")+ " - "+(DateTime.Now-t0).TotalSeconds.ToString("0.000"));
        }
        Console.WriteLine (string.Format("{0} inserted. {1}", N, (DateTime.Now - tt).TotalSeconds.ToString("0.000")));
    }
    #endregion
}
