/*
 * Forwards a row update to the attached database, returning false when none is attached; data
 * passes by ref.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

public partial class DataBaseCommands
{
    public bool update(string tablename, ref Dictionary<string, object> data)
    {
        if (this.db == null) return false;
        return db.Update(tablename, ref data, "");
    }
}
