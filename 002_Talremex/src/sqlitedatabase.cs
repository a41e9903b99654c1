/*
 * Implements the DataBase operations on one SQLite file and keeps each table as an FTS3 full-text
 * virtual table with its implicit docid. Every query method opens its own connection from
 * dbConnection, which createDataBase rebuilds from the dbfile and pass fields, so those fields
 * must be set before it runs. The constructor then derives the file key with
 * Crypto.getScrambledKey and re-keys the file when needed. get_select turns a condition dictionary
 * into SQL text joined by INTERSECT or UNION. CreateOrUpdateTable adds columns by renaming the
 * table to a temp_copy_ copy and copying the rows back, and compressDatabase and
 * uncompressDatabase move data between FTS3 tables and plain _compressed tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Web.Script.Serialization;

class SQLiteDatabase : DataBase
{
    /// <summary>
    /// Separator inside condition keys: "col:op" names the column and the comparison, for example
    /// "age:&gt;".
    /// </summary>
    private string[] opsep = { ":" };

    public SQLiteDatabase()
    {
        // Leaves dbfile and pass unset, so a later createDataBase or checkConnection builds its
        // connection string from those fields and not from this file name.
        dbConnection = "Data Source=default.s3db";
    }

    public SQLiteDatabase(string inputFile, string password)
    {
        // Both fields must be set first, because createDataBase and checkConnection read them
        // rather than the arguments.
        dbfile = inputFile;
        pass = password;
        createDataBase(dbfile);
        // On success pass holds the derived key, not the password given here.
        changeDataBasePassword(dbfile, pass);
    }

    protected override bool createDataBase(string fullfilename)
    {
        try
        {
            FileInfo fi = new FileInfo(fullfilename);
            if (!fi.Exists)
            {
                SQLiteConnection.CreateFile(fullfilename);
            }

            SQLiteConnectionStringBuilder csb = new SQLiteConnectionStringBuilder();
            csb.DataSource = fullfilename;
            // This first string is overwritten below. The one that is kept targets the dbfile
            // field, so fullfilename only decides which file gets created when it is missing.
            dbConnection = csb.ToString();
            
            csb = new SQLiteConnectionStringBuilder();
            csb.DataSource = dbfile;
            // A null or empty pass leaves Password unset, which gives an unkeyed connection.
            if (pass != null && pass!="")
            {
                csb.Password = pass;
            }

            dbConnection = csb.ToString();
        }
        catch
        {
            return false;
        }
        return true;
    }

    public bool checkConnection(string newpass="")
    {
        SQLiteConnection cnn = null;
        try
        {
            // Rebuilds dbConnection from the current pass, which changeDataBasePassword switches
            // between its attempts.
            createDataBase(dbfile);

            cnn = new SQLiteConnection(dbConnection);
            cnn.Open();

            if (newpass.Length > 0)
            {
                // Re-keys the open file to newpass, so all later connections must use that key.
                cnn.ChangePassword(newpass);
            }

            cnn.Close();
        }
        catch
        {
            cnn.Close();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Tries three ways to reach a file keyed with the derived key and returns false when none of
    /// them opens. Afterwards pass holds the derived key on success and pass_curr on failure.
    /// </summary>
    protected override bool changeDataBasePassword(string inputFile, string _pass, string pass_curr="")
    {
        /* Change File Password */

        string newpass = Crypto.getScrambledKey(_pass, "", 10);

        this.pass = newpass;
        // First attempt: the file is already keyed with the derived key.
        if (checkConnection(""))
        {
            return true;
        }

        this.pass = _pass;
        // Second attempt: open with the raw password, or with no key when it is empty, and re-key
        // the file to the derived key.
        if (checkConnection(newpass))
        {
            /*The file has been encrypted with the password. Connection has now been established with password*/
            this.pass = newpass;
            return true;
        }

        this.pass = pass_curr;
        // Third attempt: open with pass_curr, the key the caller gives as the file's current one,
        // and re-key the file.
        if (checkConnection(newpass))
        {
            /*The file has been encrypted with the password. Connection has now been established with password*/
            this.pass = newpass;
            return true;
        }

        return false;
    }

    public override DataTable GetDataTable(string sql)
    {
        DataTable dt = new DataTable();
        SQLiteConnection cnn = new SQLiteConnection(dbConnection);
        try
        {
            cnn.Open();
            SQLiteCommand mycommand = new SQLiteCommand(cnn);
            mycommand.CommandText = sql;
            SQLiteDataReader reader = mycommand.ExecuteReader();
            dt.Load(reader);
            reader.Close();
            cnn.Close();
        }
        catch (Exception ex)
        {
            cnn.Close();
            // Failures are rethrown as a plain Exception that carries only the message, so callers
            // lose the original exception type and stack.
            throw new Exception(ex.Message);
        }
        return dt;
    }

    public override int ExecuteNonQuery(string sql)
    {
        SQLiteConnection cnn = new SQLiteConnection(dbConnection);
        cnn.Open();
        SQLiteCommand mycommand = new SQLiteCommand(cnn);
        mycommand.CommandText = sql;
        try
        {
            // The value returned is ExecuteNonQuery's count of rows changed.
            int newID = mycommand.ExecuteNonQuery();
            cnn.Close();
            return newID;
        }
        catch (Exception ex)
        {
            cnn.Close();
            throw ex;
        }
    }

    public override string ExecuteScalar(string sql)
    {
        SQLiteConnection cnn = new SQLiteConnection(dbConnection);
        cnn.Open();
        SQLiteCommand mycommand = new SQLiteCommand(cnn);
        mycommand.CommandText = sql;
        try
        {
            object value = mycommand.ExecuteScalar();
            cnn.Close();
            // A NULL result arrives as DBNull, whose ToString is also empty, so both no row and
            // NULL give an empty string.
            if (value != null)
            {
                return value.ToString();
            }
            return "";
        }
        catch (Exception ex)
        {
            cnn.Close();
            throw ex;
        }
    }

    /// <summary>
    /// Builds the query as SQL text. Each condition becomes its own full SELECT; these are joined
    /// by INTERSECT for AND or UNION for OR, and order and limit are appended to the whole. The
    /// default column list names docid because FTS3 does not include it in *.
    /// </summary>
    protected override string get_select(string tableName, Dictionary<string, object> data, string parameters = "docid,*")
    {
        string query = "select " + parameters + " from " + tableName + " ";
        string order = "";
        string final = "";
        string limit = "";
        // A docid key wins over all other keys: the result selects that one row and ignores order,
        // limit and every other condition.
        if(data.ContainsKey("docid"))
        {
            final = "select " + parameters + " from " + tableName + " " + string.Format("WHERE docid = '{0}'", data["docid"].ToString().Replace("'", "''"));
            return final;
        }

        // action set to OR switches the joiner of plain conditions to UNION. A like key, whatever
        // its value, switches text matching from FTS MATCH to LIKE '%value%'.
        bool use_union = (data.ContainsKey("action") && data["action"].ToString() == "OR");
        bool use_like = data.ContainsKey("like");
        string like;
        if(use_like)
            like = "LIKE '%{1}%'";
        else
            like = "MATCH '{1}'";

        foreach (KeyValuePair<string, object> entry in data)
        {
            // Keys for which InjectionInColumnName returns true are dropped without an error.
            if (InjectionInColumnName(entry.Key)) continue;
            string[] op = entry.Key.ToString().Split(opsep, StringSplitOptions.RemoveEmptyEntries);
            string theOp = op.Length > 0 ? op[0] : "";
            string theSymbol = op.Length > 1 ? op[1] : "=";

            string val = get_value(entry);
            switch (theOp)
            {
                // These control keys are read before the loop or not used, so they add nothing to
                // the query here.
                case "like": //use like instead of match
                {
                    break;
                }
                case "action": //use_union
                {
                    break;
                }
                case "max":
                {
                    break;
                }
                case "order":
                {
                    // For example "enc_email,docid" becomes " order by [enc_email],[docid]".
                    string orderTerms = get_order_terms(val);
                    if (orderTerms.Length > 0)
                    {
                        order = " order by " + orderTerms;
                    }
                    break;
                }
                case "limit":
                {
                    // Int16 caps the accepted value at 32767; a larger or non-numeric value is
                    // ignored without an error.
                    Int16 lim;
                    if (Int16.TryParse(val, out lim))
                    {
                        // limit is prepended and offset appended, so {offset:20, limit:10} still
                        // gives " limit 10 offset 20" whatever the key order.
                        limit = " limit " + lim.ToString() + limit;
                    }
                    break;
                }
                case "offset":
                {
                    Int16 offs;
                    if(Int16.TryParse(val, out offs))
                    {
                        limit = limit + " offset " + offs.ToString() ;
                    }
                    break;
                }
                case "ts":
                {
                    // ts is always joined with INTERSECT, even when action is OR, and its >
                    // comparison is made against a quoted literal.
                    if (final.Length > 0)
                    {
                        final = final + " INTERSECT "; 
                    }
                    final = final + query + string.Format("WHERE ts > '{0}'",(val)); 
                    break;
                }
                case "or": case "and":
                {
                    // The value must be a Dictionary<string, object>; any other type makes the
                    // cast throw out of the method.
                    foreach(KeyValuePair<string, object> entry2 in (Dictionary<string, object>)entry.Value)
                    {
                        if (InjectionInColumnName(entry2.Key)) continue;
                        val = get_value(entry2);
                        string[] op2 = entry2.Key.Split(opsep, StringSplitOptions.RemoveEmptyEntries);
                        if (final.Length > 0)
                        {
                            // The joiner also goes between the earlier conditions and the first
                            // inner one, so the group is chained into the same sequence rather
                            // than grouped in parentheses.
                            final = final + (theOp == "and" ? " INTERSECT " : " UNION "); 
                        }
                        // Inner keys with an operator, a docid key or an empty value compare with
                        // the inner symbol or the outer one; all others use MATCH or LIKE.
                        if (entry2.Key == "docid" || val.Length == 0 || op2.Length > 1)
                            final = final + query + string.Format("WHERE {0} {2} '{1}'", op2[0], val, op2.Length > 1 ? op2[1] : theSymbol); 
                        else
                            final = final + query + string.Format("WHERE {0} "+like, op2[0], val);
                    }
                    break;
                }
                default:
                {
                    if (final.Length > 0)
                    {
                        final = final + (!use_union ? " INTERSECT " : " UNION "); 
                    }
                    // Key "age:>" with 5 gives "WHERE age > '5'", key "name" with bob gives "WHERE
                    // name MATCH 'bob'", and key "name" with an empty value gives "WHERE name =
                    // ''".
                    if (theOp == "docid" || val.Length == 0 || op.Length > 1)
                        final = final + query + string.Format("WHERE {0} " + theSymbol + " '{1}'", theOp, val); 
                    else
                        final = final + query + string.Format("WHERE {0} " + like, entry.Key, val);
                    break;
                }
            }
        }
        // With no condition, the plain SELECT over the whole table gets the order and limit.
        if (final.Length == 0)
        {
            final = final + query + order + limit;
        }
        else
        {
            final = final + order + limit;
        }
        return final;
    }

    /// <summary>
    /// Turns a comma list into bracket-quoted order terms. A trailing ASC or DESC in any case is
    /// kept, outer brackets are removed, an inner ] is doubled, and empty items are skipped. "name
    /// desc, age" gives "[name] DESC,[age]"; a list with only empty items gives an empty string and
    /// so no order clause.
    /// </summary>
    private static string get_order_terms(string val)
    {
        List<string> terms = new List<string>();
        foreach (string item in val.Split(','))
        {
            string col = item.Trim();
            string dir = "";
            string upper = col.ToUpperInvariant();
            if (upper.EndsWith(" DESC"))
            {
                dir = " DESC";
                col = col.Substring(0, col.Length - 5).Trim();
            }
            else if (upper.EndsWith(" ASC"))
            {
                dir = " ASC";
                col = col.Substring(0, col.Length - 4).Trim();
            }
            if (col.Length > 1 && col.StartsWith("[") && col.EndsWith("]"))
            {
                col = col.Substring(1, col.Length - 2);
            }
            if (col.Length == 0) continue;
            terms.Add("[" + col.Replace("]", "]]") + "]" + dir);
        }
        return string.Join(",", terms);
    }

    public bool ClearDB()
    {
        try
        {
            // Reads SQLITE_MASTER directly, so unlike getTables it also passes the FTS3 shadow
            // tables and sync to ClearTable; the first failure returns false.
            DataTable dt = GetDataTable("select NAME from SQLITE_MASTER where type='table' order by NAME;");
            foreach (DataRow row in dt.Rows)
            {
                ClearTable(row["NAME"].ToString());
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Creates an FTS3 table whose columns are the schema keys in brackets. The schema values are
    /// ignored because FTS3 columns carry no type, and docid is skipped because FTS3 supplies it.
    /// Returns false on any SQL error.
    /// </summary>
    public override bool CreateTable(string table, Dictionary<string, object> schema)
    {
        try
        {
            string sqlcreate = string.Format("CREATE VIRTUAL TABLE {0} USING fts3", table);
            string declaration = "";

            foreach (KeyValuePair<string, object> entry in schema)
            {
                if (entry.Key.ToLower() == "docid")
                    continue;
                if (declaration.Length > 0)
                {
                    declaration = declaration + ",";
                }
                declaration = declaration + "[" + entry.Key + "]";
            }
            ExecuteNonQuery(sqlcreate + "(" + declaration + ");");
        }
        catch
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Brings a table up to a schema by adding any missing columns; existing columns are never
    /// removed. ts and tss are always added, and the caller's schema dictionary is changed to
    /// include them.
    /// </summary>
    public override bool CreateOrUpdateTable(string table, Dictionary<string, object> schema)
    {
        bool ret;
        SQLiteConnection cnn = null;
        try
        {
            cnn = new SQLiteConnection(dbConnection);
            cnn.Open();
            SQLiteCommand mycommand = new SQLiteCommand(cnn);
            string temptable = "temp_copy_" + table;

            if (!schema.ContainsKey("ts"))
            {
                schema.Add("ts", "");
            }

            if (!schema.ContainsKey("tss"))
            {
                schema.Add("tss", "");
            }

            bool hasTab = hasTable(table);
            if (!hasTab)
            {
                // A temp_copy_ table left by a migration that stopped after its rename is renamed
                // back before anything else happens.
                bool t_exists = hasTable(temptable);
                if (t_exists)
                {
                    try
                    {
                        mycommand.CommandText = "ALTER TABLE " + temptable + " RENAME TO " + table;
                        mycommand.ExecuteNonQuery();
                        hasTab = true;
                    }
                    catch
                    {
                    }
                }
            }

            if(!hasTab)
            {
                ret = CreateTable(table, schema);
                return ret;
            }

            List<string> cols = getColumns(table); 
            string ocoldeclare = "";
            string colcoldeclareExisting = "";
            string ncoldeclare = "";
            Dictionary<string, object> fullNewSchema = new Dictionary<string, object>(cols.Count + schema.Count);
            bool compress = false;
            foreach (string s in cols)
            {
                if (ncoldeclare.Length > 0)
                {
                    ncoldeclare += ",";
                }
                // docid is written without brackets in case table_info lists it; all other names
                // get brackets.
                if(s=="docid")
                    ncoldeclare += s;
                else
                    ncoldeclare += "[" + s + "]";
                fullNewSchema.Add(s, "");
            }

            ocoldeclare = ncoldeclare;

            foreach(KeyValuePair<string, object> entry in schema)
            {
                if (entry.Key.ToLower() == "docid")
                    continue;
                if (!cols.Contains(entry.Key))
                {
                    if (ncoldeclare.Length > 0)
                    {
                        ncoldeclare += ",";
                    }
                    ncoldeclare = ncoldeclare + "[" + entry.Key + "]";
                    fullNewSchema.Add(entry.Key, "");

                    if (colcoldeclareExisting.Length > 0)
                    {
                        colcoldeclareExisting += ",";
                    }
                    colcoldeclareExisting += string.Format(" [{0}] = '' ", entry.Key);
                }
            }
            // No new column means there is nothing to migrate, so the method returns without
            // touching the table.
            if (ncoldeclare == ocoldeclare)
            {
                ret = true;
                return ret;
            }
            
            try
            {
                // Drops a stale copy so the rename below cannot clash with it.
                mycommand.CommandText = "DROP TABLE " + temptable;
                mycommand.ExecuteNonQuery();
            }
            catch
            {
            }
            
            // From here on the original rows exist only in the temp table until the copy below
            // completes.
            mycommand.CommandText = "ALTER TABLE " + table + " RENAME TO " + temptable;
            mycommand.ExecuteNonQuery();

            try
            {
                CreateTable(table, fullNewSchema);
                // Copies docid and the old columns; the new columns start out NULL.
                mycommand.CommandText = "INSERT INTO " + table + " (docid," + ocoldeclare + ") SELECT docid," + ocoldeclare + " FROM " + temptable + " ;";
                mycommand.ExecuteNonQuery();
            }
            catch (Exception)
            {
                // Rolls back by dropping the half-built table and renaming the copy back, then
                // reports false.
                try
                {
                    mycommand.CommandText = "DROP TABLE " + table;
                    mycommand.ExecuteNonQuery();
                }
                catch
                {
                }

                try
                {
                    mycommand.CommandText = "ALTER TABLE " + temptable + " RENAME TO " + table;
                    mycommand.ExecuteNonQuery();
                }
                catch
                {
                }
                ret = false;
                return ret;
            }

            if (colcoldeclareExisting.Length > 0)
            {
                // Sets every new column to an empty string in all rows. A table with [a],[b] and
                // schema {a, c} gains c, ts and tss, giving set [c] = '', [ts] = '', [tss] = ''.
                mycommand.CommandText = "UPDATE " + table + " set "+ colcoldeclareExisting +" ;";
                mycommand.ExecuteNonQuery();
            }

            try
            {
                mycommand.CommandText = "DROP TABLE " + temptable;
                mycommand.ExecuteNonQuery();
            }
            catch
            {
            }
            cnn.Close();
            ret = true;
        }
        catch
        {
            ret = false;
        }
        finally
        {
            // Closing here also covers the early returns above.
            if (cnn != null) cnn.Close();
        }
        return ret;
    }

    /// <summary>
    /// Puts temp copies back in place. With both names given, temptable replaces table only if
    /// temptable exists, and otherwise the method returns false. With either name empty, the
    /// defaults included, every temp_copy_X table is renamed to X, and X is dropped first when it
    /// exists.
    /// </summary>
    public override bool restoreTempTable(string table="", string temptable="temp_copy")
    {
        SQLiteConnection cnn = new SQLiteConnection(dbConnection);
        cnn.Open();
        SQLiteCommand mycommand = new SQLiteCommand(cnn);

        try
        {
            List<string> tables = getTables();
            if (table != "" && temptable != "")
            {
                foreach (string t in tables)
                {
                    if (t == temptable)
                    {
                        try
                        {
                            mycommand.CommandText = "DROP TABLE " + table;
                            mycommand.ExecuteNonQuery();
                        }
                        catch
                        {
                        }

                        mycommand.CommandText = "ALTER TABLE " + temptable + " RENAME TO " + table;
                        mycommand.ExecuteNonQuery();
                        cnn.Close();
                        return true;
                    }
                }
            }
            else
            {
                string startswith = "temp_copy_";
                List<string> actual_tables = new List<string>();
                List<string> _tables = new List<string>();
                foreach (string t in tables)
                {
                    if (t.StartsWith(startswith))
                    {
                        actual_tables.Add(t.Replace(startswith, ""));
                    }
                    else
                    {
                        _tables.Add(t);
                    }
                }

                foreach (string at in actual_tables)
                {
                    List<Dictionary<string, object>> new_data = null;
                    if (_tables.Contains(at))
                    {
                        try
                        {
                            Dictionary<string, object> cond = new Dictionary<string, object>();
                            DataTable dt = SelectAll(at, ref cond);
                            CBJSONSerializer cbjs = CBJSONSerializer.instance;
                            new_data = cbjs.DataTableToList(dt, "");
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            mycommand.CommandText = "DROP TABLE " + at;
                            mycommand.ExecuteNonQuery();
                        }
                        catch (Exception)
                        {
                        }

                    }

                    mycommand.CommandText = "ALTER TABLE " + startswith + at + " RENAME TO " + at;
                    mycommand.ExecuteNonQuery();

                    try
                    {
                        mycommand.CommandText = "DROP TABLE " + startswith + at;
                        mycommand.ExecuteNonQuery();
                    }
                    catch
                    {
                    }
                }
                cnn.Close();
                return true;
            }
        }
        catch (Exception)
        {
            cnn.Close();
            return false;
        }

        return false;
    }

    public override List<string> getTables()
    {
        List<string> tables = new List<string>();
        try
        {
            DataTable dt = GetDataTable("select NAME from SQLITE_MASTER where type='table'");
            foreach (DataRow row in dt.Rows)
            {
                string tableName = row["NAME"].ToString();
                // Names ending in _content, _segments and _segdir are FTS3's internal storage
                // tables for each virtual table, and sync is left out as well.
                if (!tableName.EndsWith("_content") &&
                    !tableName.EndsWith("_segments") &&
                    !tableName.EndsWith("_segdir") &&
                    tableName != "sync"
                    )
                {
                    tables.Add(tableName);
                }
            }
        }
        catch
        {
        }
        // On any error this returns the names gathered so far, which may be none.
        return tables;
    }

    public override bool hasTable(string table)
    {
        try
        {
            DataTable dt = GetDataTable("select NAME from SQLITE_MASTER where type='table' AND name='"+(table ?? "").Replace("'", "''")+"';");
            // True only when exactly one row matches; an error gives false.
            if (dt.Rows.Count == 1)
            {
                return true;
            }
        }
        catch
        {
            return false;
        }
        return false;
    }

    public override List<string> getColumns(string table)
    {
        List<string> columns = new List<string>();
        try
        {
            // The table name is inserted as it is; an unknown table yields no rows and so an empty
            // list.
            DataTable dt = GetDataTable("PRAGMA table_info(" + table + ")");

            foreach (DataRow row in dt.Rows)
            {
                string value = row["name"].ToString();
                columns.Add(value);
            }
        }
        catch
        {
        }
        return columns;
    }

    /// <summary>
    /// Writes a copy of every FTS3 table into plain tables named &lt;table&gt;_compressed in the
    /// file at dstpath, keeping docid as an ordinary integer column. When dstpath is the current
    /// file, the copy is built in a temporary file that then replaces the original. Returns false
    /// on any error.
    /// </summary>
    public override bool compressDatabase(string dstpath)
    {
        try
        {
            string destCopyFile = dstpath;
            if(dbfile == dstpath)
            {
                destCopyFile = Path.GetTempFileName();
            }

            // The destination goes through the same constructor, so it is created and keyed the
            // same way as any new file.
            SQLiteDatabase dstdb = new SQLiteDatabase(destCopyFile, "");

            List<string> tables = getTables();
            foreach (string tab in tables)
            {
                // Tables that are already compressed are not compressed again.
                if (tab.EndsWith("_compressed"))
                {
                    continue;
                }

                string dsttab = tab + "_compressed";
                dstdb.ExecuteNonQuery("DROP TABLE IF EXISTS " + dsttab);

                List<string> cols = getColumns(tab);
                string ocoldeclare = "";
                foreach (string s in cols)
                {
                    if (s.ToLower() == "docid")
                    {
                        continue;
                    }
                    if (ocoldeclare.Length > 0)
                    {
                        ocoldeclare += ",";
                    }
                    ocoldeclare += "[" + s + "]";
                }

                // docid comes first to match SELECT docid,* below, where * lists only the declared
                // FTS3 columns.
                string cdecl = "docid integer," + ocoldeclare;
                string strcreate = string.Format("CREATE TABLE {0} ({1})", dsttab, cdecl);
                dstdb.ExecuteNonQuery(strcreate);

                // ATTACH and INSERT run in one call because each ExecuteNonQuery opens a new
                // connection and an attachment lasts only for that connection. The source is
                // attached with the current key held in pass.
                dstdb.ExecuteNonQuery("ATTACH DATABASE '" + dbfile.Replace("'", "''") + "' AS sourceDB KEY '" + (pass ?? "").Replace("'", "''") + "';" +
                    "INSERT INTO main." + dsttab + " SELECT docid," + "* FROM sourceDB." + tab + ";");
            }
            if(dbfile == dstpath)
            {
                // The original file is deleted before the move; dbfile still names that path,
                // which now holds the compressed copy.
                File.Delete(dbfile);
                File.Move(destCopyFile, dstpath);
            }
        }
        catch (Exception)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reverses compressDatabase inside this file: each &lt;table&gt;_compressed becomes an FTS3
    /// table &lt;table&gt; with the same docid values and columns, and the plain table is then
    /// dropped. CREATE throws if &lt;table&gt; already exists, and with no catch that exception
    /// leaves the method after any earlier tables have already been converted.
    /// </summary>
    public override bool uncompressDatabase()
    {
        List<string> tables = getTables();
        foreach (string tab in tables)
        {
            if (tab.EndsWith("_compressed"))
            {
                string orgtable = tab.Replace("_compressed", "");
                List<string> cols = getColumns(tab);
                string ocoldeclare = "";
                foreach (string s in cols)
                {
                    if (s.ToLower() == "docid")
                    {
                        continue;
                    }
                    if (ocoldeclare.Length > 0)
                    {
                        ocoldeclare += ",";
                    }
                    ocoldeclare += "[" + s + "]";
                }
                string cdecl = ocoldeclare;
                string strcreate = string.Format("CREATE VIRTUAL TABLE {0} USING fts3({1})", orgtable, cdecl);
                ExecuteNonQuery(strcreate);

                ExecuteNonQuery(
                    "INSERT INTO " + orgtable + " (docid," + ocoldeclare + ") SELECT docid," + ocoldeclare + " FROM " + tab + " ;");
                ExecuteNonQuery("DROP TABLE IF EXISTS " + tab);
            }
        }
        return true;
    }

    /// <summary>
    /// Turns a condition value into text for a quoted SQL literal. null and object arrays give an
    /// empty string, decimals have commas turned into periods so "1,5" becomes "1.5", and every
    /// other value has its single quotes doubled, so O'Brien becomes O''Brien.
    /// </summary>
    protected override string get_value(KeyValuePair<string, object> val)
    {
        if (val.Value != null)
        {
            string type = val.Value.GetType().FullName;
            switch (type)
            {
                case "System.Object[]": return "";
                case "System.Decimal":
                    {
                        return val.Value.ToString().Replace(",", ".");
                    }
                default:
                    {
                        string data = val.Value.ToString();
                        data = data.Replace("'", "''");
                        return data;
                    }
            }
        }
        return "";
    }

    protected override string getColumnDeclaration(KeyValuePair<string, object> keyval)
    {
        // Returns only the bracketed name with a trailing space and declares no type, matching
        // FTS3 columns.
        return "[" + keyval.Key + "] ";
    }
}
