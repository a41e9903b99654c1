/*
 * Wraps one JavaScriptSerializer, its length limit raised to the maximum, for turning objects into
 * JSON and back. It also flattens DataTable and DataRow values into dictionaries keyed by column
 * name, so they serialize as JSON objects. DataTableToJson and DataRowToJson go through
 * DataTableToList and DataRowToDictionary, which take an optional comma-separated column filter.
 * Every member uses the same static serializer, and callers reach it through the static instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.Script.Serialization;

public class CBJSONSerializer
{
	public static CBJSONSerializer instance;
	private static JavaScriptSerializer ser;

	/// <summary>
	/// Runs once, before the type is first used, so both instance and ser exist before any member
	/// is called.
	/// </summary>
	static CBJSONSerializer()
	{
		instance = new CBJSONSerializer();
		ser = new JavaScriptSerializer();
		ser.MaxJsonLength = int.MaxValue;
	}

	public string Serialize(object obj)
	{
		string json;
		// A failure is rethrown once the limit is already int.MaxValue; only a smaller limit leads
		// to one more attempt after raising it.
		while (true)
		{
			try
			{
				json = ser.Serialize(obj);
			}
			catch (Exception)
			{
				if (ser.MaxJsonLength >= int.MaxValue)
				{
					throw;
				}
				// retry once with the largest allowed length
				ser.MaxJsonLength = int.MaxValue;
				continue;
			}
			break;
		}
		return json;
	}

	public T Deserialize<T>(string input)
	{
		return ser.Deserialize<T>(input);
	}

	public object DeserializeObject(string input)
	{
		return ser.DeserializeObject(input);
	}

	public object Deserialize(string input, Type targetType)
	{
		return ser.Deserialize(input, targetType);
	}

	public T ToType<T>(object obj)
	{
		return ser.ConvertToType<T>(obj);
	}

	/// <summary>
	/// Filter example: "Id,,Name,Missing" on a table with columns Id and Name splits into Id, Name
	/// and Missing. The empty entry is dropped and Missing is skipped, so each JSON object has Id
	/// and Name only.
	/// </summary>
	public string DataTableToJson(DataTable table, string includeColumns = "")
	{
		return ser.Serialize(DataTableToList(table, includeColumns));
	}

	public string DataRowToJson(DataRow row, string includeColumns = "")
	{
		return ser.Serialize(DataRowToDictionary(row, includeColumns));
	}

	public Dictionary<string, object> DataRowToDictionary(DataRow row, string includeColumns = "")
	{
		Dictionary<string, object> values = new Dictionary<string, object>();
		// An empty string means all columns in table order. A string of only commas yields no
		// names, so the dictionary comes back empty.
		if (includeColumns == "")
		{
			foreach (DataColumn column in row.Table.Columns)
			{
				values.Add(column.ColumnName, row[column]);
			}
		}
		else
		{
			string[] requested = includeColumns.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			List<string> columns = new List<string>();
			foreach (string name in requested)
			{
				if (row.Table.Columns.Contains(name))
				{
					columns.Add(name);
				}
			}
			// Each requested name must appear once, because a repeated name makes values.Add throw
			// ArgumentException on the duplicate key.
			foreach (string name in columns)
			{
				values.Add(name, row[name]);
			}
		}
		return values;
	}

	/// <summary>
	/// The filtered column list is resolved once, before the row loop, and each row then gets its
	/// own dictionary. An empty table yields an empty list, which serializes as [].
	/// </summary>
	public List<Dictionary<string, object>> DataTableToList(DataTable table, string includeColumns = "")
	{
		List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
		Dictionary<string, object> values;
		if (includeColumns == "")
		{
			foreach (DataRow row in table.Rows)
			{
				values = new Dictionary<string, object>();
				foreach (DataColumn column in table.Columns)
				{
					values.Add(column.ColumnName, row[column]);
				}
				rows.Add(values);
			}
		}
		else
		{
			string[] requested = includeColumns.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			List<string> columns = new List<string>();
			foreach (string name in requested)
			{
				if (table.Columns.Contains(name))
				{
					columns.Add(name);
				}
			}
			foreach (DataRow row in table.Rows)
			{
				values = new Dictionary<string, object>();
				foreach (string name in columns)
				{
					values.Add(name, row[name]);
				}
				rows.Add(values);
			}
		}
		return rows;
	}

	public CBJSONSerializer()
	{
	}
}
