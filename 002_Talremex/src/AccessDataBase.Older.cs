/*
 * Wraps a Jet (Access .mdb) file behind the DataBase base class. It opens the file, or creates it
 * from an embedded template when it is missing, and brings its password to a key derived from the
 * caller's password. Query methods share the single connection cnn, opening and closing it around
 * each command. get_select turns a dictionary of conditions into SELECT text. CreateOrUpdateTable
 * grows tables, and when adding a column fails it rebuilds the table through a temp_copy_ table
 * that restoreTempTable can later rename back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

using System.Linq;
using System.IO;
using System.Globalization;

internal class AccessDataBase : DataBase, IDisposable
{
    /// <summary>
    /// Shared by every method, which each open and close it around their own work; checkConnection
    /// replaces this object, so after the file constructor it is whatever the last successful or
    /// failed check assigned.
    /// </summary>
    OleDbConnection cnn;
    /// <summary>
    /// Prefix for dbConnection, replaced by any non-empty constructor argument. The probe in
    /// checkConnection builds its own string with the literal Jet 4.0 provider, so this prefix
    /// shapes only dbConnection.
    /// </summary>
    string connectionStringBase = "Provider=Microsoft.Jet.OLEDB.4.0; ";

    /// <summary>
    /// Points the connection at a relative file name default.mdb without opening it; nothing is
    /// created or checked here.
    /// </summary>
    public AccessDataBase(string connStringBase = "")
    {
        if (connStringBase != "") connectionStringBase = connStringBase;
        dbConnection = connectionStringBase + "Data source=default.mdb";
        cnn = new OleDbConnection(dbConnection);
    }
    /// <summary>
    /// dbfile and pass must be set first, because createDataBase and checkConnection read those
    /// fields rather than their arguments. A missing file is created from the template; an existing
    /// one only has its password reconciled. Both results are ignored here.
    /// </summary>
    public AccessDataBase(string inputFile, string password = "", string connStringBase = "")
    {
        if (connStringBase != "") connectionStringBase = connStringBase;

        dbfile = inputFile;
        pass = password;
        FileInfo fi = new FileInfo(inputFile);

        if (!fi.Exists)
        {
            createDataBase(inputFile);
        } // end of file create
        else
        {
            changeDataBasePassword(dbfile, pass);
        }

    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    /// <summary>
    /// Disposes only the connection currently held in cnn.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (cnn != null) cnn.Dispose();
    }
    /// <summary>
    /// Writes the template database into the target's directory under the target's file name. It
    /// then moves the password from blank to the derived key. Any exception yields false instead of
    /// propagating.
    /// </summary>
    protected override bool createDataBase(string fullfilename)
    {
        try
        {
            FileInfo fi = new FileInfo(fullfilename);

            Talremex.FileEmbedder.lib_blank_psw_mdb.DecodeFile(fi.DirectoryName, fi.Name);

            // pass is cleared so that changeDataBasePassword receives "" as pass_curr, which is
            // the third password it tries against the freshly written template.
            string passinit = pass;
            pass = "";
            changeDataBasePassword(fullfilename, passinit, pass);
            // By now pass holds what changeDataBasePassword left: the derived key on success, or
            // the empty pass_curr on failure.
            string passpart = "";
            if (pass.Length > 0) passpart = "Jet OLEDB:Database Password=" + pass + ";";
            dbConnection = string.Format(connectionStringBase + "Data source={0};{1}", dbfile, passpart);

        }
        catch
        {
            return false;
        }
        return true;

    }
    /// <summary>
    /// Verifies that dbfile opens with the current pass, in exclusive mode. When newpass is given,
    /// it also runs ALTER DATABASE PASSWORD through ExecuteNonQuery, which reuses this exclusive
    /// cnn. On success dbConnection and cnn are rebuilt with the final password.
    /// </summary>
    protected bool checkConnection(string newpass = "")
    {
        try
        {
            string passpart = "";
            if (pass != null && pass.Length > 0)
                passpart = "Jet OLEDB:Database Password=" + pass + ";";
            cnn = new System.Data.OleDb.OleDbConnection("Provider=Microsoft.Jet.OLEDB.4.0; Data source="
                + dbfile + ";Mode=Share Exclusive;" + passpart);
            cnn.Open();
            cnn.Close();

            if (newpass.Length > 0)
            {
                string oldpasspart = "";
                string newpasspart = "";
                if (newpass == null || newpass == "") newpasspart = "NULL";
                else
                {
                    newpasspart = "[" + newpass + "]";
                }
                // An empty password is written as NULL and others are bracketed. For example, pass
                // "" and newpass "k" give "ALTER DATABASE PASSWORD [k] NULL".
                if (pass == null || pass == "") oldpasspart = "NULL";
                else
                {
                    oldpasspart = "[" + pass + "]";
                }
                ExecuteNonQuery("ALTER DATABASE PASSWORD " + newpasspart + " " + oldpasspart);
                cnn.Close();
                pass = newpass;
            }


        }
        catch (Exception ex1)
        {
            // On failure pass, dbConnection and the returned flag tell the caller nothing changed,
            // but cnn still refers to the exclusive connection created above.
            cnn.Close();
            return false;
        }
        // The rebuilt string has no Mode setting, so later queries use the provider's default
        // sharing rather than the exclusive probe mode.
        string passpartm = "";
        if (pass.Length > 0) passpartm = "Jet OLEDB:Database Password=" + pass + ";";
        dbConnection = string.Format(connectionStringBase + "Data source={0};{1}", dbfile, passpartm);

        cnn = new OleDbConnection(dbConnection);

        return true;

    }
    /// <summary>
    /// Tries three ways to reach the derived key K. First it opens with K directly. Next it opens
    /// with the plain _pass and changes the password to K. Last it opens with pass_curr and changes
    /// it to K. The first attempt that succeeds leaves pass = K and returns true. If all three
    /// fail, pass ends as pass_curr.
    /// </summary>
    protected override bool changeDataBasePassword(string inputFile, string _pass, string pass_curr = "")
    {
        string pass_crypt = Crypto.getScrambledKey(_pass, "");
        // The key from Crypto.getScrambledKey is cut to its first 20 characters, so a 32-character
        // result keeps characters 0 to 19.
        if (pass_crypt.Length > 20) pass_crypt = pass_crypt.Substring(0, 20);

        pass = pass_crypt;

        if (checkConnection()) return true;

        pass = _pass;

        if (checkConnection(pass_crypt))
        {
            pass = pass_crypt;
            return true;
        }

        pass = pass_curr;

        if (checkConnection(pass_crypt))
        {
            pass = pass_crypt;
            return true;
        }

        return false;
    }
    /// <summary>
    /// Loads every row into memory. On failure it closes the connection and throws a new Exception
    /// carrying only the original message, so the original exception type is not kept.
    /// </summary>
    public override DataTable GetDataTable(string sql) // lazem ye data table bar gardone
    {
        DataTable dt = new DataTable();
        try
        {
            cnn.Open();
            OleDbCommand cmd = new OleDbCommand(sql, cnn);
            OleDbDataReader reader = cmd.ExecuteReader();
            dt.Load(reader);
            reader.Close();
            cnn.Close();
            return dt;
        }
        catch (Exception ex)
        {
            cnn.Close();
            throw new Exception(ex.Message);
        }

    }
    /// <summary>
    /// Open sits outside the try, so an open failure propagates without a Close. Command failures
    /// close and rethrow the original exception. The result is the provider's affected-row count.
    /// </summary>
    public override int ExecuteNonQuery(string sql) // execute and get effected rows
    {

        int result = 0;
        cnn.Open();

        try
        {

            OleDbCommand cmd = new OleDbCommand(sql, cnn);

            result = cmd.ExecuteNonQuery();
        }
        catch
        {

            cnn.Close();
            throw;
        }

        cnn.Close();
        return result;
    }
    /// <summary>
    /// Returns the first column of the first row as text. It returns "" when there is no row, and a
    /// DBNull value also prints as "".
    /// </summary>
    public override string ExecuteScalar(string sql) // get one column value
    {
        try
        {
            cnn.Open();
            OleDbCommand cmd = new OleDbCommand(sql, cnn);

            object reader = cmd.ExecuteScalar();
            cnn.Close();
            if (reader != null) return reader.ToString();

        }
        catch
        {

            cnn.Close();
            throw;
        }
        return "";
    }


    /// <summary>
    /// Keys have the form "column" or "column:op", and op defaults to "=". For example,
    /// {"name:&lt;&gt;": "x"} adds [name]&lt;&gt;'x'. A docid key short-circuits everything else:
    /// {"docid": "'5'"} gives "select docid,* from T WHERE [docid] = 5", ignoring the other keys.
    /// </summary>
    protected override string get_select(string tableName, Dictionary<string, object> data, string parameters = "docid,*")
    {

        string order = "";
        string where = "";
        string top = "";
        if (data.ContainsKey("docid"))
        {

            decimal docid = Convert.ToDecimal(data["docid"].ToString().Trim('\'').Trim(), CultureInfo.InvariantCulture);
            return "select " + parameters + " from " + tableName + string.Format(CultureInfo.InvariantCulture, " WHERE [docid] = {0}", docid);
        }
        // With action = "OR", top-level conditions are joined with OR instead of AND. tss groups
        // are still joined with AND.
        bool actionor = data.ContainsKey("action") && data["action"].ToString() == "OR";
        foreach (KeyValuePair<string, object> val in data)
        {

            // operations
            string[] keyspl = val.Key.ToString().Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
            string key = keyspl.Length > 0 ? keyspl[0] : "";
            string ope = keyspl.Length > 1 ? keyspl[1] : "=";
            string sval = get_value(val);
            // Brackets the first word of each comma item, so "ts DESC,name" becomes " order by
            // [ts] DESC,[name]". A later order or ts key overwrites an earlier one.
            if (key == "order")
            {
                string[] vals = sval.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                string sords = "";
                foreach (string v in vals)
                {

                    if (sords != "") sords += ",";
                    string[] vs = v.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                    int i = 0;
                    foreach (string v2 in vs)
                    {
                        if (i++ == 0) sords += "[" + v2 + "]";
                        else sords += " " + v2;
                    }

                }
                order = " order by " + sords;
                continue;
            }
            else if (key == "limit")
            {
                // A non-integer limit throws here instead of being skipped.
                long topCount = long.Parse(sval.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
                top = " TOP " + topCount.ToString(CultureInfo.InvariantCulture);
                continue;
            }
            else if (key == "ts")
            {
                // Forces descending ts order and compares ts as quoted text.
                order = " order by ts DESC";
                if (where.Length > 0)
                    where += " AND ";
                where += string.Format("[ts] > '{0}'", sval);
                continue;
            }
            else if (key == "tss")
            {
                // A value of "a OR b" becomes (tss='a' OR tss='b'), and an empty value adds
                // nothing.
                if (sval.Length > 0)
                {
                    if (where.Length > 0)
                        where += " AND (";
                    else
                        where += " (";
                    string[] tsss = sval.Split(new string[] { " OR " }, StringSplitOptions.None);
                    for (int i = 0; i < tsss.Length; i++)
                    {
                        if (i > 0) where += " OR ";
                        where += "tss='" + tsss[i] + "'";
                    }
                    where += ")";
                }

                continue;
            }
            else if (key == "or" || key == "and")
            {
                // The value must be a Dictionary<string,object>, or the cast throws. The op from a
                // key like "or:<>" applies to every member. Members are joined with AND for "and"
                // and with OR for "or".
                string group = "";
                foreach (KeyValuePair<string, object> row in (Dictionary<string, object>)val.Value)
                {
                    sval = get_value(row);
                    if (group.Length > 0)
                    {
                        group += key == "and" ? " AND " : " OR ";
                    }
                    group += string.Format("[{0}]" + ope + "'{1}'", row.Key, sval);
                }
                if (group.Length > 0)
                {
                    if (where.Length > 0)
                        where += actionor ? " OR " : " AND ";
                    where += "(" + group + ")";
                }
                continue;
            }
            else if (key == "action" || key == "offset")
            {
                continue;
            }
            else
            {
                // The separator is added before max, table-name and plain conditions alike.
                if (where.Length > 0)
                {
                    if (!actionor)
                        where += " AND ";
                    else
                        where += " OR ";
                }
                // Selects rows whose named column equals that column's maximum across the whole
                // table.
                if (key == "max")
                {
                    where += " [" + sval + "]=(SELECT MAX([" + sval + "]) FROM " + tableName + ")";
                    continue;
                }
            }

            // A key equal to the table name takes "a:1 OR b:2" and produces ( [a] = '1' OR [b] =
            // '2'). An item without a colon throws IndexOutOfRangeException.
            if (key == tableName)
            {
                where += " (";
                string[] tval = sval.Split(new string[] { " OR " }, StringSplitOptions.None);
                for (int i = 0; i < tval.Length; i++)
                {
                    if (i > 0) where += " OR ";
                    string[] prts = tval[i].Split(':');
                    where += " [" + prts[0] + "] " + ope + " '" + prts[1].Trim() + "'";
                }
                where += ")";
                continue;
            }


            where += string.Format("[{0}]" + ope + "'{1}'", key, sval);

        }
        if (where.Length > 0)
            where = " WHERE( " + where + " )";

        // When there is no limit, top is empty and the text reads "select  docid,*" with two
        // spaces, which the provider accepts.
        string query = "select " + top + " " + parameters + " from " + tableName + where + order;
        return query;
    }
    /// <summary>
    /// Creates one index named idx_&lt;key&gt; per key except docid and ts. The first failing
    /// statement throws and stops the loop.
    /// </summary>
    private void createIndex(string table, Dictionary<string, object> keys)
    {
        string query = "";
        foreach (KeyValuePair<string, object> keyval in keys)
        {
            if (keyval.Key == "docid" || keyval.Key == "ts") continue;
            string indxName = "idx_" + keyval.Key;
            query = "CREATE INDEX " + indxName + " ON " + table + " (" + keyval.Key + ")";
            ExecuteNonQuery(query);
        }
    }
    /// <summary>
    /// docid is always declared first as NUMERIC PRIMARY KEY, whatever the schema holds for it. The
    /// ts index needs a ts column: without one the index statement fails and the method returns
    /// false, although the table already exists.
    /// </summary>
    public override bool CreateTable(string table, Dictionary<string, object> schema)
    {
        try
        {
            string query = string.Format("CREATE TABLE {0} ", table);
            string props = "";

            foreach (KeyValuePair<string, object> keyval in schema)
            {
                if (keyval.Key == "docid") continue;
                if (props.Length > 0)
                {
                    props += ", " + getColumnDeclaration(keyval);
                }
                else
                    props += getColumnDeclaration(keyval);
            }

            if (props.Length > 0)
                props = "docid NUMERIC PRIMARY KEY, " + props;
            else
                props = "docid NUMERIC PRIMARY KEY";

            ExecuteNonQuery(query + " ( " + props + " )");
            string queryts = string.Format("CREATE INDEX tsidx{0} ON {1} (ts DESC)", table, table);
            ExecuteNonQuery(queryts);

        }
        catch
        {
            return false;
        }
        return true;
    }
    /// <summary>
    /// The sample value decides the width. A null value or up to 255 characters gives TEXT(255),
    /// while a 300-character sample gives plain TEXT.
    /// </summary>
    protected override string getColumnDeclaration(KeyValuePair<string, object> keyval)
    {
        if (keyval.Value == null || (keyval.Value != null && keyval.Value.ToString().Length <= 255))
        {
            return "[" + keyval.Key + "] TEXT(255)";
        }
        else
            return "[" + keyval.Key + "] TEXT";

    }
    /// <summary>
    /// Adds ts and tss to the caller's schema dictionary itself, so the caller sees those entries
    /// afterwards.
    /// </summary>
    public override bool CreateOrUpdateTable(string table, Dictionary<string, object> schema)
    {
        bool flag;
        try
        {
            if (!schema.ContainsKey("ts"))
                schema.Add("ts", "");
            if (!schema.ContainsKey("tss"))
                schema.Add("tss", "");
            if (!hasTable(table))
            {

                flag = CreateTable(table, schema);
            }
            else
            {

                // Columns are matched case-insensitively. tCols collects the kept columns for the
                // copy, and newVals sets each added column to '' in a later UPDATE.
                List<string> cols = getColumns(table);
                String newVals = "";
                String tCols = "";
                bool dropRequired = false;

                foreach (KeyValuePair<string, object> keyval in schema)
                {
                    if (keyval.Key.ToLower() == "docid")
                        continue;

                    if (cols.Contains(keyval.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        if (tCols.Length > 0) tCols += ",";
                        tCols += keyval.Key;
                        continue;
                    }

                    if (newVals.Length > 0) newVals += ",";
                    newVals += string.Format(" [{0}] = '' ", keyval.Key);

                    try
                    {
                        ExecuteNonQuery("ALTER TABLE " + table + " ADD COLUMN " + getColumnDeclaration(keyval));
                    }
                    catch
                    {
                        // A column that cannot be added does not fail the call; it triggers the
                        // full rebuild below.
                        dropRequired = true;
                    }

                }
                // should recreate non existing columns Access not support alter column
                if (dropRequired == true)
                {
                    // The order matters. A stale copy is dropped, then the table is renamed away
                    // so CreateTable can reuse its name, then docid and the kept columns are
                    // copied back, new columns are set to '', and the copy is dropped. If this
                    // stops midway, a temp_copy_ table remains for restoreTempTable. The result of
                    // CreateTable is not checked.
                    cnn.Open();
                    OleDbCommand cmd = new OleDbCommand("", cnn);
                    string newtable = "temp_copy_" + table;
                    try
                    {
                        cmd.CommandText = "DROP TABLE " + newtable;
                        cmd.ExecuteNonQuery();
                    }
                    catch { }

                    cmd.CommandText = "ALTER TABLE " + table + " RENAME TO " + newtable;
                    cmd.ExecuteNonQuery();
                    cnn.Close();
                    CreateTable(table, schema);
                    cnn.Open();
                    cmd.CommandText = "INSERT INTO " + table + " (docid," + tCols + ") SELECT docid," + tCols + " FROM " + newtable + " ;";
                    cmd.ExecuteNonQuery();
                    if (newVals.Length > 0)
                    {
                        cmd.CommandText = "UPDATE " + table + " set " + newVals + " ;";
                        cmd.ExecuteNonQuery();
                    }
                    try
                    {
                        cmd.CommandText = "DROP TABLE " + newtable;
                        cmd.ExecuteNonQuery();
                    }
                    catch { }
                    cnn.Close();
                }
                flag = true;
            }


        }
        catch
        {
            cnn.Close();
            flag = false;
        }

        return flag;
    }
    /// <summary>
    /// With both names given, an existing temptable replaces table (after dropping table) and true
    /// is returned whether or not temptable was found.
    /// </summary>
    public override bool restoreTempTable(string table = "", string temptable = "temp_copy")
    {
        try
        {
            List<string> tables = getTables();
            cnn.Open();
            OleDbCommand cmd = new OleDbCommand("", cnn);
            if (table != "" && temptable != "")
            {
                foreach (string tb in tables)
                {
                    if (tb == temptable)
                    {
                        try
                        {
                            cmd.CommandText = "DROP TABLE " + table;
                            cmd.ExecuteNonQuery();
                        }
                        catch { }
                        cmd.CommandText = "ALTER TABLE " + temptable + " RENAME TO " + table;
                        cmd.ExecuteNonQuery();
                        cnn.Close();
                        return true;
                    }
                }
                // table not exist
                return true;
            }

            // With no table name, each temp_copy_X whose X no longer exists is renamed back to X,
            // so temp_copy_users becomes users. Copies whose original still exists are left in
            // place.
            string prefix = "temp_copy_";
            List<string> restoretables = new List<string>();
            List<string> nonrestoretables = new List<string>();
            foreach (string tb in tables)
            {
                if (tb.StartsWith(prefix))
                    restoretables.Add(tb.Replace(prefix, ""));
                else
                    nonrestoretables.Add(tb);
            }
            foreach (string rtab in restoretables)
            {
                if (!nonrestoretables.Contains(rtab))
                {
                    cmd.CommandText = "ALTER TABLE " + prefix + rtab + " RENAME TO " + rtab;
                    cmd.ExecuteNonQuery();
                }
            }


            cnn.Close();

        }
        catch (Exception ex)
        {
            cnn.Close();
            return false;
        }
        return true;
    }
    /// <summary>
    /// Column 2 of the OLE DB Tables schema is TABLE_NAME. The table named sync is left out, and
    /// errors are swallowed, so failure yields an empty or partial list.
    /// </summary>
    public override List<String> getTables()
    {
        List<String> tables = new List<string>();
        try
        {
            cnn.Open();
            DataTable dtTablesList = cnn.GetSchema("Tables");
            cnn.Close();
            for (int i = 0; i < dtTablesList.Rows.Count; i++)
            {
                string tableName = dtTablesList.Rows[i][2].ToString();
                if (tableName != "sync") tables.Add(tableName);

            }

        }
        catch
        {

        }
        cnn.Close();
        return tables;
    }
    /// <summary>
    /// The name match is exact and case-sensitive, unlike the case-insensitive column match in
    /// CreateOrUpdateTable. Errors read as "no table".
    /// </summary>
    public override bool hasTable(string table)
    {
        try
        {
            cnn.Open();
            DataTable dtTablesList = cnn.GetSchema("Tables");
            cnn.Close();
            if (dtTablesList == null) return false;
            for (int i = 0; i < dtTablesList.Rows.Count; i++)
            {
                if (dtTablesList.Rows[i][2].ToString() == table) return true;
            }
        }
        catch
        {
            cnn.Close();
            return false;
        }
        cnn.Close();
        return false;
    }
    /// <summary>
    /// Reads the column names from the reader's schema table, whose first column is ColumnName. On
    /// error the list comes back empty, so CreateOrUpdateTable would treat every schema column as
    /// new.
    /// </summary>
    public override List<string> getColumns(string table_name)
    {
        List<string> cols = new List<string>();
        try
        {
            OleDbCommand cmd = new OleDbCommand();
            cnn.Open();
            cmd.Connection = cnn;
            cmd.CommandText = "SELECT * FROM " + table_name;
            OleDbDataReader reader = cmd.ExecuteReader(CommandBehavior.KeyInfo);
            DataTable schema = reader.GetSchemaTable();

            foreach (DataRow row in schema.Rows)
            {
                cols.Add(row[0].ToString());
            }
            reader.Close();
            cnn.Close();

        }
        catch
        {
            cnn.Close();
        }
        return cols;
    }
    /// <summary>
    /// Null values and object arrays become "". Other values use ToString with single quotes
    /// doubled, so O'Neil becomes O''Neil.
    /// </summary>
    protected override string get_value(KeyValuePair<string, object> val)
    {
        if (val.Value != null)
        {
            string valType = val.Value.GetType().FullName;
            if (valType == "System.Object[]")
                return "";
            string fval = val.Value.ToString();

            fval = escape_sql(fval);
            return fval;
        }
        return "";

    }
    protected string escape_sql(string v)
    {
        if (v == null || v == "") return v;
        return v.Replace("'", "''");
    }
    /// <summary>
    /// Changes the column to unbounded TEXT only when the sample exceeds 255 characters, and
    /// returns false otherwise without touching the table. Failures from ExecuteNonQuery propagate.
    /// </summary>
    public override bool updateColumnType(KeyValuePair<string, object> val, string table_name)
    {
        if (val.Value != null && val.Value.ToString().Length > 255)
        {
            string q1 = "ALTER TABLE " + table_name + " ALTER COLUMN " + getColumnDeclaration(val);
            ExecuteNonQuery(q1);
            return true;
        }
        return false;
    }

}
