using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

public class DataBaseCommands
{
    public DataBase db;
    public string dbName = "";
    public DataBaseCommands(string path, string password = "", string dbtype = "", bool noext = false)
    {
        FileInfo sqfi = new FileInfo(path);
        dbName = sqfi.Name;
        switch (dbtype)
        {
            case "access":
                {
                    db = new AccessDataBase(path + (noext ? "" : ".cba"), password);
                    break;
                }
            case "sqlite":
                {
                    db = new SQLiteDatabase(path + (noext ? "" : ".cb"), password);
                    break;
                }
            default:
                {
                    db = new SQLiteDatabase(path + (noext ? "" : ".cb"), password);
                    break;
                }
        }
    }

    public bool changePassword(string new_pass, string old_pass)
    {
        return false;
    }
    public bool CreateTable(string table, Dictionary<string, object> schema)
    {
        return this.db.CreateOrUpdateTable(table, schema);
    }

    public string insert(string tablename, ref Dictionary<string, object> obj)
    {
        if (this.db == null) return "";
        return db.Insert(tablename, ref obj);
    }
    public bool update(string tablename, ref Dictionary<string, object> data)
    {
        if (this.db == null) return false;
        return db.Update(tablename, ref data, "");
    }
    public bool update(string tablename, ref Dictionary<string, object> data, Dictionary<string, object> select)
    {
        if (this.db == null) return false;
        return db.Update(tablename, ref data, select);
    }
    public bool delete(string tablename, ref Dictionary<string, object> obj, bool movetotrash = true)
    {
        if (this.db == null) return false;
        return db.Delete(tablename, ref obj, movetotrash);
    }

    enum FilterType { none, monthlyLastDay, yearlyLastDay };
    
    public bool select(string tablename, ref Dictionary<string, object> obj)
    {
        if (this.db == null)
            return false;
        DataTable dt=null;
        if (!obj.ContainsKey("selquery"))
        {
            dt = db.SelectWhere(tablename, obj);
        }
        else
        {
            switch (obj["selquery"].ToString())
            {
                case "all":
                    dt = db.SelectAll(tablename, ref obj);
                    break;
                case "where":
                    if (!obj.ContainsKey("selparam"))
                        return false;
                    dt = db.SelectWhere(tablename, (Dictionary<string, object>)obj["selparam"]);
                    break;
            }
        }
        if (dt == null)
            return false;
        if (dt.Rows.Count == 0)
            return false;

        FilterType filterType = FilterType.none;
        string colfilter = "";
        int colposition = 0;
        if (obj.ContainsKey("filter"))
        {
            string[] filters = obj["filter"].ToString().Split('=');
            if (filters.Length == 2)
            {
                colfilter = filters[1].Trim();
                FilterType ft;
                if (dt.Columns.Contains(colfilter) && Enum.TryParse(filters[0],out ft))
                {
                    filterType = ft;
                    if (filterType == FilterType.monthlyLastDay)
                        colposition = 7; // assume yyyy-mm-dd
                    else if (filterType == FilterType.yearlyLastDay)
                        colposition = 4;
                }
            }
        }
        
        List<object[]> arrays = new List<object[]>(dt.Rows.Count);
        switch(filterType)
        {
            case FilterType.none:
                foreach (DataRow dr in dt.Rows)
                {
                    arrays.Add(dr.ItemArray);
                }
                break;
            case FilterType.monthlyLastDay:
            case FilterType.yearlyLastDay:
                {
                    string prevval = "";
                    DataRow prevrow = dt.Rows.Count>0 ? dt.Rows[0] : null, lastadded=null;
                    foreach (DataRow dr in dt.Rows)
                    {
                        string curval = dr[colfilter].ToString().Substring(0, colposition);
                        if (curval != prevval)
                        {
                            arrays.Add(prevrow.ItemArray);
                            lastadded = prevrow;
                        }
                        prevrow = dr;
                        prevval = curval;
                    }
                    if (lastadded != null && lastadded != prevrow)
                    {
                        arrays.Add(prevrow.ItemArray);
                    }
                }
                break;
        }

        obj.Add("results", arrays);
        List<string> schema = new List<string>(dt.Columns.Count);
        foreach (DataColumn dc in dt.Columns)
        {
            schema.Add(dc.ColumnName);
        }
        obj.Add("schema", schema);
        return true;
    }

    public static object getDataTableObject(DataTable dt, Dictionary<string, object> obj = null)
    {
        if (obj == null)
            obj = new Dictionary<string, object>(2);
        List<object[]> arrays = new List<object[]>(dt.Rows.Count);
        foreach (DataRow dr in dt.Rows)
        {
            arrays.Add(dr.ItemArray);
        }
        obj.Add("results", arrays);
        List<string> schema = new List<string>(dt.Columns.Count);
        foreach (DataColumn dc in dt.Columns)
        {
            schema.Add(dc.ColumnName);
        }
        obj.Add("schema", schema);
        return obj;
    }
    public string getDataTableHTML(string tableName,string skipcols, string sortby = "")
    {
        Dictionary<string, object> data = new Dictionary<string, object>();
        if (sortby != "")
            data.Add("order", sortby);
        DataTable dt = this.db.SelectWhere(tableName, data);
        if (dt == null || dt.Rows.Count == 0) return "No results";

        string html = "<table class='datatbl'>";
        html += "<tr class='hdr'>";
        for (int i = 0, len = dt.Columns.Count; i < len; i++)
        {
            if(skipcols.Contains(dt.Columns[i].ColumnName+",")==false)
                html += "<td>" + dt.Columns[i].ColumnName + "</td>";
        }
        html += "</tr>";

        foreach (DataRow dr in dt.Rows)
        {
            html += "<tr>";
            for (int i = 0, len = dr.ItemArray.Length; i < len; i++)
            {
                string col = dt.Columns[i].ColumnName;
                if (skipcols.Contains(col + ",") == false)
                {
                    string val = "";
                    if (dr.ItemArray[i] != null)
                        val = dr.ItemArray[i].ToString();
                    html += "<td>" + val + "</td>";
                }
            }
            html += "</tr>";
        }
        html += "</table>";
        return html;
    }
    public string getFullDatabaseJSON(string dontgetTbls="")
    {
        StringWriter sw = new StringWriter();
        sw.Write("{");
        int tablecount = 0;
        foreach (string tbl in db.getTables())
        {
            if(dontgetTbls.Contains(tbl))
                continue;
            if (tablecount > 0)
                sw.Write(",");
            sw.Write("\"" + tbl + "\":" + getTableJSON(tbl));
            tablecount++;
        }
        sw.Write("}");
        return sw.ToString();
    }
    public string getTableJSON(string table)
    {
        Dictionary<string, object> obj = new Dictionary<string, object>();
        DataTable dt = db.SelectAll(table, ref obj);
        
        return Talremex.Mellatra.Service.CBJSONSerializer.instance.DataTableToJson(dt, "");
    }
}
