using Talremex.GUI;
using Talremex.Reports;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;


public abstract class DataBase
{
    protected string dbConnection = "";
    public string pass = "";
    public string dbfile = "";
    protected StringBuilder cache_builder = new StringBuilder();//cached data
    private Dictionary<string, DBParameter> parameters;
    protected bool cache_writes;
    public bool cacheWrites { get { return this.cache_writes; } set { this.cache_writes = value; } }

    // core methods ---------------
    protected abstract bool createDataBase(string fullfilename);
    protected abstract bool changeDataBasePassword(string inputFile, string pass_new, string pass_curr);
    public abstract DataTable GetDataTable(string sql);
    public abstract int ExecuteNonQuery(string sql);
    public abstract string ExecuteScalar(string sql);
    protected abstract string get_select(string tableName, Dictionary<string, object> data, string parameters = "docid,*");
     
    public abstract bool CreateTable(string table, Dictionary<string, object> schema);
    public abstract bool CreateOrUpdateTable(string table, Dictionary<string, object> schema);
    public abstract bool restoreTempTable(string table, string temptable);
    
    public abstract bool hasTable(string table);
    public abstract List<string> getTables();
    public abstract List<string> getColumns(string table);
    protected abstract string getColumnDeclaration(KeyValuePair<string, object> keyval);
    
    /// <summary>
    /// update into table based on where clause. column names -> values from data
    /// </summary>
    public virtual bool Update(string tableName, ref Dictionary<string, object> data, string where)
    {
        string sqr = "";
        string docid = "";
        string ts = "";
        bool hastss = false;
        foreach (KeyValuePair<string, object> keyVal in data)
        {
            string key = keyVal.Key.ToString();
            string value = get_value(keyVal);
            switch (key)
            {
                case "docid":
                    docid = value;
                    if (docid.Length > 0)
                        where = "docid=" + docidLiteral(docid);
                    continue;
                case "ts":
                    if (value.Length == 0)
                        continue;
                    ts = value;
                    break;
                case "tss":
                    if (value.Length == 0)
                        value = "upd";
                    if (value == "clr")// remove delete flag
                        value = "";
                    hastss = true;
                    break;
            }
            if (key.Contains("]"))
                return false;
            sqr += string.Format(" [{0}] = '{1}',", keyVal.Key, value); 
            try{ updateColumnType(keyVal, tableName); }catch{}
        }
        if (ts.Length == 0) sqr += string.Format(" [ts] = '{0}',", getTimeStamp()); 
        if (!hastss) sqr += string.Format(" [tss] = 'upd',"); 
        sqr = sqr.Substring(0, sqr.Length - 1); // remove last ,
        if (where.Length == 0) return false;
        string qry = string.Format("update {0} set {1} where {2};", tableName, sqr, where);
        try
        {
            int rowsaffected = this.ExecuteNonQuery(qry);
            return rowsaffected != 0;
        }
        catch (Exception ex)
        {
            try
            {
                this.CreateOrUpdateTable(tableName, data);
                int rowsaffected = this.ExecuteNonQuery(qry);
                return rowsaffected != 0;
            }
            catch (Exception ex2)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// update. select - columnname to values
    /// </summary>
    public virtual bool Update(string tableName, ref Dictionary<string, object> data, Dictionary<string, object> select)
    {
        string sqr = "";
        string docid = "";
        string ts = "";
        string where = "";
        bool hastss = false;
        foreach (KeyValuePair<string, object> keyVal in data)
        {
            string key = keyVal.Key.ToString();
            string value = get_value(keyVal);
            switch (key)
            {
                case "docid":
                    docid = value;
                    if (docid.Length > 0)
                        where = "docid=" + docidLiteral(docid);
                    continue;
                case "ts":
                    if (value.Length == 0)
                        continue;
                    ts = value;
                    break;
                case "tss":
                    if (value.Length == 0)
                        value = "upd";
                    if (value == "clr")// remove delete flag
                        value = "";
                    hastss = true;
                    break;
            }
            if (key.Contains("]"))
                return false;
            sqr += string.Format(" [{0}] = '{1}',", keyVal.Key, value);
            try { updateColumnType(keyVal, tableName); }catch { }
        }
        if (ts.Length == 0) sqr += string.Format(" [ts] = '{0}',", getTimeStamp());
        if (!hastss) sqr += string.Format(" [tss] = 'upd',");
        sqr = sqr.Substring(0, sqr.Length - 1); // remove last ,
        
        if (where == "")
        {
            if (select == null || select.Count == 0) return false;
            string selects = this.get_select(tableName, select, "docid");
            where = " docid IN (" + selects + ")";
        }
        if (where.Length == 0) return false;
        string qry = string.Format("update {0} set {1} where {2};", tableName, sqr, where);
        try
        {
            int rowsaffected = this.ExecuteNonQuery(qry);
            return rowsaffected != 0;
        }
        catch (Exception ex)
        {
            try
            {
                this.CreateOrUpdateTable(tableName, data);
                int rowsaffected = this.ExecuteNonQuery(qry);
                return rowsaffected != 0;
            }
            catch (Exception ex2)
            {
                select.Clear();
                return false;
            }
        }
    }

    public virtual DataTable SelectAll(string tableName, ref Dictionary<string, object> data)
    {
        try
        {
            DataTable dtable = GetDataTable(string.Format("select docid,* from {0};", tableName));
            return dtable;
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    public virtual DataTable SelectWhere(string tableName, Dictionary<string, object> data)
    {
        try
        {
            string condition = this.get_select(tableName, data,"docid,*");

            DataTable dtable = GetDataTable(condition);
            return dtable;
        }
        catch (Exception ex)
        {
            try
            {
                if (ex.Message.Contains("no such column"))
                {
                    string[] toks = ex.Message.Split(':');
                    string skipped = toks[toks.Length - 1].Trim();
                    data.Remove(skipped);
                    string condition = this.get_select(tableName, data, "docid,*");
                    DataTable dtable = GetDataTable(condition);
                    return dtable;
                }
            }
            catch { }
            return null;
        }
    }

    //remove data from table based on data parameters. fill data with parameters that were missing
    public virtual bool Delete(string tableName, ref Dictionary<string, object> data, bool movetotrash = true)
    {
        string sqr = "";

        if (data.ContainsKey("docid")) 
        {
            string doc = data["docid"].ToString();
            if(doc.Length > 0)
                sqr = "docid=" + docidLiteral(doc.Replace("'", "''")); 
        }
        if (sqr.Length == 0)
            sqr = "docid IN (" + this.get_select(tableName, data, "docid") + ")";
        
        string deltable = "del_" + tableName;
        if (tableName != deltable && movetotrash)
        {
            //copy deleted entries into trash table
            try
            {
                DataTable dtable = GetDataTable("select *,docid from " + tableName + " WHERE " + sqr);
                foreach (DataRow dr in dtable.Rows)
                {
                    Dictionary<string, object> values = new Dictionary<string, object>(dtable.Columns.Count);
                    foreach (DataColumn dc in dtable.Columns)
                    {
                        values.Add(dc.ColumnName, dr[dc]);
                    }
                    values["ts"] = getTimeStamp();
                    values["tss"] = "del";
                    this.Insert(deltable, ref values);
                }
            }
            catch { }
        }

        try
        {
            string qry = string.Format("delete from {0} where {1};", tableName, sqr);
            int rowsaffected = this.ExecuteNonQuery(qry);
            return rowsaffected > 0;
        }
        catch (Exception ex)
        {
            data.Remove("docid");
            return false;
        }
    }

    /// <summary>
    /// insert multiple items from a list where first element is schema
    /// </summary>
    public virtual int Insert(string tableName, List<List<string>> rows)
    {
        if (rows == null || rows.Count == 0) return 0;
        int count = 0;
        List<string> schema = rows[0];
        Dictionary<string, object> values = new Dictionary<string, object>(schema.Count);
        for (int i = 1; i < rows.Count; i++)
        {
            int j = 0;
            List<string> listvalues = rows[i];
            foreach (string key in schema)
            {
                values[key] = listvalues[j++];
            }
            values["docid"] = "";
            string lastid = this.Insert(tableName, ref values);
            if (lastid != "")
                count++;
        }
        return count;
    }

    /// <summary>
    /// insert multiple items from a data from a list, assumes each row has similar value keys, additional vals ignored
    /// </summary>
    public virtual int Insert(string tableName, List<Dictionary<string, object>> rows)
    {
        int count = 0;
        for (int i = 1; i < rows.Count; i++)
        {
            int j = 0;
            Dictionary<string, object> listvalues = rows[i];
            string lastid = this.Insert(tableName, ref listvalues);
            if (lastid != "")
                count++;
        }
        return count;
    }

    /// <summary>
    /// insert into table. column names from data . returns docid created
    /// </summary>
    public virtual string Insert(string tableName, ref Dictionary<string, object> data)
    {
        string sqr1 = "";
        string sqr2 = "";
        string docid = "";
        string ts = "";
        string nowts = "";
        bool hastss = false;
        string qry;
        foreach (KeyValuePair<string, object> keyVal in data)
        {
            string key = keyVal.Key.ToString();
            string value = get_value(keyVal);
            
            switch (key)
            {
                case "docid":
                    if (value.Length == 0)
                        continue;
                    docid = value;
                    break;
                case "ts":
                    if (value.Length == 0)
                        continue;
                    ts = value;
                    break;
                case "tss":
                    if (value.Length == 0)
                        value = "upd";
                    if (value == "clr")// remove delete flag
                        value = "";
                    hastss = true;
                    break;
            }
            if (key.Contains("]"))
            {
                data.Clear();
                return "";
            }
            sqr1 += string.Format(" [{0}],", keyVal.Key);
            sqr2 += string.Format(" '{0}',", value);
            try { updateColumnType(keyVal, tableName); }catch { }
        }
        if (ts.Length == 0) 
        {
            nowts = DataBase.getTimeStamp();
            sqr1 += "[ts],"; 
            sqr2 += "'" + nowts + "'," ; 
        }
        if (!hastss)
        {
            sqr1 += "[tss],";
            sqr2 += "'ins',";
        }

        if (docid.Length == 0)
        {
            if (nowts.Length == 0) nowts = DataBase.getTimeStamp();
            sqr1 = "docid," + sqr1;
            docid = nowts;
            sqr2 = docid + "," + sqr2;
        }
        else
        {
            sqr1 = "[docid]," + sqr1.Replace(" [docid],", "");
            sqr2 = docidLiteral(docid) + "," + sqr2.Replace(" '" + docid + "',", "");
        }

        sqr1 = sqr1.Substring(0, sqr1.Length - 1); // remove last ,
        sqr2 = sqr2.Substring(0, sqr2.Length - 1);
        
        qry = string.Format("insert into {0} ({1}) values ({2});", tableName, sqr1, sqr2);
        
        try
        {
            ExecuteNonQuery(qry);
        }
        catch (Exception ex)
        {
            try
            {
                CreateOrUpdateTable(tableName, data);
                ExecuteNonQuery(qry);
            }
            catch (Exception ex2)
            {
                GUICommandHandler.getInstance().clickLog("insert error: " + ex2 + ", table: " + tableName);
                data.Clear();
                return "";
            }
        }
        data.Clear();
        data["docid"] = docid.ToString();
        return docid.ToString();
    }

    // try update or insert
    public virtual int UpdateOrInsert(string tableName, ref Dictionary<string, object> data)
    {
        int count = 0;
        bool success = false;
        if (data.ContainsKey("docid"))
        {
            success = this.Update(tableName, ref data, "");
        }
        if (!success)
        {
            string lastid = this.Insert(tableName, ref data);
            if (lastid != "")
                count++;
        }
        return count;
    }

    // try update or insert
    public virtual int UpdateOrInsert(string tableName, List<List<string>> rows)
    {
        if (rows == null) return 0 ;
        int count = 0;
        List<string> schema = rows[0];
        Dictionary<string, object> values = new Dictionary<string, object>(schema.Count);
        for (int i = 1; i < rows.Count; i++)
        {
            int j = 0;
            List<string> listvalues = rows[i];
            foreach (string key in schema)
            {
                values[key] = listvalues[j++];
            }

            bool success = false;
            if (values.ContainsKey("docid"))
            {
                success = this.Update(tableName, ref values, "");
            }
            if (!success)
            {                
                string lastid = this.Insert(tableName, ref values);
                if (lastid != "")
                    count++;
            }
        }
        return count;
    }

    //increments count for each key lookup, then calls update or insert if no rows found
    public virtual int Hit(string tableName, Dictionary<string, object> select, Dictionary<string, object> data = null)
    {
        if (select.ContainsKey("hit"))
            select.Remove("hit");
        if (select.ContainsKey("tss"))
            select.Remove("tss");
        if (select.ContainsKey("ts"))
            select.Remove("ts");
        DataTable dtable = this.SelectWhere(tableName, select);
        int count = 0;
        if (data == null)
            data = select;           
        if(data.ContainsKey("tss"))
            data["tss"] = "hit";
        else
            data.Add("tss", "hit");
        if (data.ContainsKey("hit"))
            data["hit"] = "000001";
        else
            data.Add("hit", "000001");

        if (dtable == null || dtable.Rows.Count == 0) //just insert
        {
            string lastid = this.Insert(tableName, ref data);
            if (lastid != "")
                return 1;
            return 0;
        }
        foreach (DataRow dr in dtable.Rows)
        {
            if (data.ContainsKey("docid"))
                data["docid"] = dr["docid"].ToString();
            else
                data.Add("docid", dr["docid"].ToString());
            count = 1;
            if(dtable.Columns.Contains("hit") && dr["hit"]!=null)
                if (int.TryParse(dr["hit"].ToString(), out count))
                {
                    count++;
                    data["hit"] = count.ToString("000000");
                }
            bool success = this.Update(tableName, ref data, "");
            if (!success)
                return 0;
        }
        return count;
    }
    public virtual bool updateColumnType(KeyValuePair<string, object> val, string table_name)
    {
        return false;
    }
    // generic methods
    /// <summary>
    ///create table using schema as another table
    /// </summary>
    public bool CreateTable(string table, string sourceTable)
    {
        List<string> cols = this.getColumns(sourceTable);
        Dictionary<string, object> schema = new Dictionary<string,object>(20);
        foreach (string col in cols)
        {
            if (col == "docid") continue;
            schema.Add(col, "");
        }

        return this.CreateOrUpdateTable(table, schema);
    }

    public bool ClearTable(string table)
    {
        try
        {
            this.ExecuteNonQuery(string.Format("delete from {0};", table));
            return true;
        }
        catch 
        {
            return false;
        }
    }

    public virtual bool compressDatabase(string dstpath)
    {
        return false;
    }
    public virtual bool uncompressDatabase()
    {
        return false;
    }

    // --------------
    protected virtual string get_value(KeyValuePair<string, object> val)
    {
        if (val.Value != null)
        {
            string valtype = val.Value.GetType().FullName;
            if (valtype == "System.Object[]")
            {
                return "";
            }
            string value = val.Value.ToString();
            value = value.Replace("'", "''");
            return value;
        }
        return "";
    }
    // docid as it goes into a statement; value has its quotes already doubled
    private static string docidLiteral(string value)
    {
        long id;
        if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
            return id.ToString(CultureInfo.InvariantCulture);
        return "'" + value + "'";
    }
    protected virtual bool InjectionInColumnName(string key)
    {
        if (key.Contains(" "))
            return true;
        return false;
    }

    public static long serverClockDiff = 0;
    private static long last_timestamp = 0;
    private static int locks_timestamp = 0;
    private static DateTime base_datetime1970 = new DateTime(1970, 1, 1);
    public static string getTimeStamp()
    {
        int localcount = locks_timestamp++;
        long milliseconds = (long)(DateTime.UtcNow - base_datetime1970).TotalMilliseconds;
        if (milliseconds == last_timestamp)
            milliseconds += localcount;
        locks_timestamp--;
        if (locks_timestamp == 0)
            last_timestamp = milliseconds;
        return (milliseconds + serverClockDiff).ToString();
    }
    
    public static long getTimeLocal()
    {
        return (long)(DateTime.UtcNow - base_datetime1970).TotalMilliseconds;
    }

    public static DateTime DateTimeFromTimeStamp(string timestamp)
    {
        try
        {
            return base_datetime1970.AddMilliseconds(long.Parse(timestamp));
        }
        catch { }
        return base_datetime1970;
    }

    public static object getDataRowValue(DataRow drow, string key)
    {
        try
        {
            return drow[key];
        }
        catch (Exception ex)
        {
            return "";
        }
    }
}

public class DBParameter
{
    public string name="";
    public string ptype="";
    public DBParameter()
    {
    }
    public DBParameter(string _name, string _ptype) {
        name = _name; ptype = _ptype;
    }
}
