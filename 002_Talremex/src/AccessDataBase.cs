/*
 * Wraps a Jet/Access .mdb file behind the DataBase base class: the constructors pick or create the
 * file and settle its password, then the query, schema and table-maintenance methods all run SQL
 * through one shared OleDbConnection. Every public method opens that connection, runs its commands
 * and closes it again before returning, so calls must not overlap and the connection string must
 * be settled first. The password stored in the file is derived from the caller's password with
 * Crypto.getScrambledKey and cut to 20 characters. get_select turns a key/value dictionary into a
 * SELECT statement. CreateOrUpdateTable can rebuild a table through a temp_copy_ copy, which
 * restoreTempTable can later rename back.
 */
using System.Data;
using System.Data.OleDb;
using Talremex;
using static Talremex.FileEmbedder;
using System.IO;
using System;
using Talremex.Database;
using System.Collections.Generic;
using System.Globalization;

/// BASE DE ARQUIVOS .MDB
public class AccessDataBase : DataBase, IDisposable
{
    /// <summary>
    /// Shared by every method; each one opens and closes it around its own work, so a method that
    /// is already holding it open cannot call ExecuteNonQuery or another opener without closing it
    /// first.
    /// </summary>
    private OleDbConnection cnn;
    /// <summary>
    /// Provider prefix; "Data source=..." and the password option are appended directly after it,
    /// so a replacement passed to a constructor must end with a separator.
    /// </summary>
    private string connectionStringBase = "Provider=Microsoft.Jet.OLEDB.4.0; ";
    public AccessDataBase(string connStringBase = "")
    {
        // An empty argument keeps the Jet 4.0 prefix; any other value replaces it.
        if (connStringBase != "")
            this.connectionStringBase = connStringBase;

        // This constructor sets no dbfile or pass, so only the connection built here works;
        // checkConnection and password changes need the file constructor.
        this.dbConnection = this.connectionStringBase + "Data source=default.mdb";
        this.cnn = new OleDbConnection(this.dbConnection);
    }


    /// <summary>
    /// Creates the database when the file is missing; otherwise tries to bring the existing file's
    /// password into line with the scrambled form of password.
    /// </summary>
    public AccessDataBase(string inputFile, string password = "", string connStringBase = "")
    {
        if (connStringBase != "")
            this.connectionStringBase = connStringBase;

        this.dbfile = inputFile;
        this.pass = password;

        var finfo = new System.IO.FileInfo(inputFile);
        if (!finfo.Exists)
        {
            createDataBase(inputFile);
        }
        else
        {
            // pass_curr takes its default "", so the third attempt in changeDataBasePassword tries
            // to open with no password at all.
            changeDataBasePassword(dbfile, pass);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }


    /// <summary>
    /// Disposes the shared connection whether or not disposing is true; no other resources are
    /// held.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (this.cnn != null)
        {
            this.cnn.Dispose();
        }
    }

    /// <summary>
    /// Returns false on any exception instead of throwing, so a caller only sees the boolean.
    /// </summary>
    protected override bool createDataBase(string fullfilename)
    {
        try
        {
            var finfo = new System.IO.FileInfo(fullfilename);
            // Called with the target directory and file name before the password is set, so the
            // file must exist once it returns.
            lib_blank_psw_mdb.DecodeFile(finfo.DirectoryName, finfo.Name);

            // pass is blanked and the caller's password is handed over as _pass, so
            // changeDataBasePassword can open the file either with the scrambled key or with the
            // plain password and then set the scrambled one.
            var temppasss = pass;
            pass = "";
            changeDataBasePassword(fullfilename, temppasss, pass);
            var options = "";
            // By now changeDataBasePassword has left pass holding the scrambled key on success, so
            // the password option is usually present.
            if (pass.Length > 0)
                options = "Jet OLEDB:Database Password=" + pass + ";";

            dbConnection = string.Format(connectionStringBase + "Data source={0};{1}", dbfile, options);
            return true;
        }
        catch
        {
            return false;
        }
    }
    /// TESTES DE CONEXāO COM O ARQUIVO MDB

    protected bool checkConnection(string newpass = "")
    {
        // With newpass empty this only proves the file opens with the current pass; with newpass
        // set it also changes the stored password from pass to newpass and makes newpass current.
        try
        {
            var options = "";
            if (pass != null && pass.Length > 0)
                options = "Jet OLEDB:Database Password=" + pass + ";";
            // Uses the Jet 4.0 provider written into this string rather than connectionStringBase;
            // Share Exclusive is chosen when changing the password because Jet only changes it on
            // an exclusively opened file.
            cnn = new OleDbConnection(string.Format("Provider=Microsoft.Jet.OLEDB.4.0; Data source={0};Mode={2};{1}", this.dbfile, options, newpass.Length > 0 ? "Share Exclusive" : "Share Deny None"));
            cnn.Open();
            cnn.Close();
            // The ALTER runs through ExecuteNonQuery on the exclusive connection created above,
            // which is why that connection was closed just before.
            if (newpass.Length > 0)
            {
                var npass = "";
                var opass = "";
                // Jet syntax takes NULL for an empty password and a bracketed value otherwise, for
                // example newpass "k1" and empty pass give ALTER DATABASE PASSWORD [k1] NULL.
                if (newpass == null || newpass == "")
                    npass = "NULL";
                else
                    npass = "[" + newpass + "]";
                if (pass == null || pass == "")
                    opass = "NULL";
                else
                    opass = "[" + pass + "]";


                ExecuteNonQuery("ALTER DATABASE PASSWORD " + npass + " " + opass);
                cnn.Close();
                pass = newpass;

            }
        }
        catch (Exception)
        {
            // Any open or ALTER failure returns false and leaves pass unchanged, which lets
            // changeDataBasePassword try the next candidate password.
            cnn.Close();
            return false;
        }
        var passstr = "";
        if (pass.Length > 0)
            passstr = "Jet OLEDB:Database Password=" + pass + ";";

        // On success the shared connection is rebuilt with connectionStringBase and the
        // now-current password, so later calls use the normal shared mode.
        dbConnection = string.Format(connectionStringBase + "Data source={0};{1}", dbfile, passstr);
        cnn = new OleDbConnection(dbConnection);

        return true;
    }


    protected override bool changeDataBasePassword(string inputFile, string _pass, string pass_curr = "")
    {
        // Tries three ways to end with the file opening under the scrambled key: it already uses
        // that key; it opens with the plain _pass and is changed to the key; or it opens with
        // pass_curr and is changed to the key. If all fail, false is returned and pass is left as
        // pass_curr.
        var finalpass = Crypto.getScrambledKey(_pass, "", 10);
        if (finalpass.Length > 20)
            finalpass = finalpass.Substring(0, 20);
        // Access keeps passwords to 20 characters, so a longer scrambled key is cut to its first
        // 20.
        this.pass = finalpass;
        //Access limits passwords to 20 characters. max length
        //will just use the first 20 chars.
        if (checkConnection())
            return true;

        pass = _pass;
        if (checkConnection(finalpass))
        {
            pass = finalpass;
            return true;
        }

        pass = pass_curr;
        if (checkConnection(finalpass))
        {
            pass = finalpass;
            return true;
        }
        return false;
    }


    /// DATATABLE

    public override DataTable GetDataTable(string sql)
    {

        // Loads the whole result set into memory before closing; errors are rethrown as a plain
        // Exception carrying only the original message.
        var dt = new DataTable();
        try
        {
            cnn.Open();
            OleDbCommand command = new OleDbCommand(sql, cnn);
            OleDbDataReader reader = command.ExecuteReader();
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


    /// EXECUTAR COMANDO QUE NĆO RETORNA DADOS

    public override int ExecuteNonQuery(string sql)
    {
        int rowsUpdated = 0;
        // Open sits outside the try, so a failure to open propagates without the Close call.
        cnn.Open();
        try
        {

            OleDbCommand command = new OleDbCommand(sql, cnn);
            rowsUpdated = command.ExecuteNonQuery();
        }
        catch
        {
            cnn.Close();
            throw;
        }
        cnn.Close();

        return rowsUpdated;
    }

    /// EXECUTAR VARIOS COMANDOS QUE NĆO RETORNA DADOS
    public override int ExecuteNonQueries(List<string> sqls)
    {
        // All statements run on one open connection in list order with no transaction; the first
        // failure stops the loop, earlier statements stay applied, and the counts of successful
        // ones are summed.
        var rowsUpdated = 0;
        cnn.Open();
        try
        {
            sqls.ForEach(sql =>
            {
                OleDbCommand command = new OleDbCommand(sql, cnn);
                rowsUpdated += command.ExecuteNonQuery();
            });
        }
        catch (Exception)
        {
            cnn.Close();
            throw;
        }
        cnn.Close();

        return rowsUpdated;
    }

    /// EXECUTAR COMANDO QUE RETORNA UM VALOR INICIAL ESCALAR

    public override string ExecuteScalar(string sql)
    {
        try
        {
            cnn.Open();
            OleDbCommand command = new OleDbCommand(sql, cnn);
            // A null result, meaning no rows, comes back as ""; a database NULL also converts to
            // "" through ToString.
            var result = command.ExecuteScalar();
            cnn.Close();
            if (result != null)
                return result.ToString();
        }
        catch
        {
            cnn.Close();
            throw;
        }
        return "";

    }



    /// GERADOR DE COMANDOS DE SELECT COM BASE NA CHAVE DE BUSCA
    protected override string get_select(string tableName, Dictionary<string, object> data, string parameters = "docid,*")
    {
        var order = "";
        var where = "";
        var limit = "";
        // A docid key overrides every other key: its value has surrounding quotes and spaces
        // stripped and is parsed as an invariant decimal, so "'12.5'" gives select docid,* from T
        // WHERE [docid] = 12.5.
        if (data.ContainsKey("docid"))
        {
            decimal docid = Convert.ToDecimal(data["docid"].ToString().Trim('\'').Trim(), CultureInfo.InvariantCulture);
            return "select " + parameters + " from " + tableName + string.Format(CultureInfo.InvariantCulture, " WHERE [docid] = {0}", docid);
        }
        else
        {
            // Top-level conditions are joined with OR only when an "action" key holds exactly
            // "OR"; otherwise with AND.
            var isOR = data.ContainsKey("action") && data["action"].ToString() == "OR";
            foreach (var o in data)
            {
                // A key may carry an operator after a colon: "age:>" gives column age and operator
                // >; without one the operator is "=", which is turned into a LIKE containment test
                // below.
                var ss = o.Key.ToString().Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                var okey = ss.Length > 0 ? ss[0] : "";
                var oper = ss.Length > 1 ? ss[1] : "=";
                var val = get_value(o);
                switch (okey)
                {
                    case "order":
                        // Each comma-separated part has its first word bracketed as the column, so
                        // "name desc,[ts]" becomes order by [name] desc,[ts]; whichever of order
                        // or ts is processed last sets the ordering.
                        var pars = val.Split(new string[] { ",", "[", "]" }, StringSplitOptions.RemoveEmptyEntries);
                        var ps = "";
                        foreach (var fc in pars)
                        {
                            if (ps != "")
                                ps += ",";
                            var t = fc.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
                            var index = 0;
                            foreach (var orderParam in t)
                            {
                                if (index++ == 0)
                                    ps += "[" + orderParam + "]";
                                else
                                    ps += " " + orderParam;
                            }
                        }
                        order = " order by " + ps;
                        break;
                    case "limit":
                        // Jet uses TOP rather than LIMIT; the value is placed right after select.
                        limit = " TOP " + val;
                        break;
                    case "ts":
                        // A ts key both filters for rows newer than the value and forces
                        // newest-first ordering.
                        order = " order by ts DESC";
                        if (where.Length > 0)
                            where += " AND ";
                        where += string.Format("[ts] > '{0}'", val);
                        break;
                    case "tss":
                        if (val.Length > 0)
                        {
                            if (where.Length > 0)
                                where += " AND (";
                            else
                                where += " (";
                            // "a OR b" becomes (tss='a' OR tss='b'); an empty value adds nothing.
                            var vals = val.Split(new string[] { " OR " }, StringSplitOptions.None);
                            for (var inde = 0; inde < vals.Length; inde++)
                            {
                                if (inde > 0)
                                    where += " OR ";
                                where += "tss='" + vals[inde] + "'";
                            }
                            where += ")";
                        };
                        break;
                    case "or":
                    case "and":
                        var swhere = "";
                        // The value of an or/and key must be a nested Dictionary<string, object>,
                        // otherwise the cast throws; nested keys inherit the outer operator unless
                        // they carry their own after a colon.
                        foreach (var _o in (Dictionary<string, object>)o.Value)
                        {
                            var _ss = _o.Key.ToString().Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                            var _oper = _ss.Length > 1 ? _ss[1] : oper;
                            val = get_value(_o);
                            if (swhere.Length > 0)
                                swhere += (okey == "and" ? " AND " : " OR ");
                            if (_oper == "=")
                                swhere += "[" + _ss[0] + "] LIKE '%" + val.Trim('"', '*') + "%'";
                            else
                                swhere += string.Format("[{0}]" + _oper + "'{1}'", _ss[0], val);
                        }
                        if (swhere.Length > 0)
                        {
                            // An "or" group is appended to the existing conditions, while an "and"
                            // group is put in front of them with AND, for example (a) AND
                            // (previous conditions).
                            if (okey == "or")
                                where = where + (where.Length > 0 ? (isOR ? " OR" : " AND") : "") + " (" + swhere + ")";
                            else
                                where = (where.Length > 0) ? " (" + swhere + ") AND (" + where + ")" : " (" + swhere + ")";
                        }
                        break;
                    case "action":
                    case "offset":
                        break;
                    default:
                        // The joiner is added before the value is examined, so every default key
                        // contributes one condition.
                        if (where.Length > 0)
                            where += (isOR ? " OR " : " AND ");

                        // "max" picks rows whose column named by the value equals that column's
                        // maximum in the same table.
                        if (okey == "max")
                            where = where + " [" + val + "]=(SELECT MAX([" + val + "]) FROM " + tableName + ")";
                        else
                        {
                            // A value such as "Ann OR Bob" on key name becomes ( [name] LIKE
                            // '%Ann%' OR [name] LIKE '%Bob%'), with quotes and asterisks trimmed
                            // from each term.
                            var vals = val.Split(new string[] { " OR " }, StringSplitOptions.None);
                            var isdatatable = okey == tableName;
                            if (vals.Length > 0)
                            {
                                where += " (";
                                for (var inde = 0; inde < vals.Length; inde++)
                                {
                                    var key = okey;
                                    var v = vals[inde].Trim();
                                    // When the key is the table name itself, each term is read as
                                    // "column:value", so one key can search several columns.
                                    if (isdatatable)
                                    {
                                        var bs = v.Split(new string[] { ":" }, StringSplitOptions.None);
                                        if (bs.Length == 2)
                                        {
                                            key = bs[0].Trim();
                                            v = bs[1].Trim();
                                        }
                                    }
                                    if (inde > 0)
                                        where += " OR ";

                                    if (oper == "=")
                                        where = where + " [" + key + "] LIKE '%" + v.Trim('"', '*') + "%'";
                                    else
                                        where = where + " [" + key + "] " + oper + " '" + v + "'";
                                }
                                where += ")";
                            }
                            else
                            {
                                if (oper == "=")
                                    where = where + "[" + okey + "] LIKE '%" + val.Trim('"', '*') + "%'";
                                else
                                    where += string.Format("[{0}]" + oper + "'{1}'", okey, val);
                            }
                        }
                        break;
                }
            }

            // Everything built is wrapped once, giving for example select TOP 5 docid,* from T
            // WHERE( ... ) order by [name].
            if (where.Length > 0)
                where = " WHERE( " + where + " )";
        }
        //cria query
        var query = "select " + limit + " " + parameters + " from " + tableName + where + order;

        return query;
    }


    private void createIndex(string table, Dictionary<string, object> keys)
    {
        // Adds one index named idx_ plus the key for every key except docid and ts, which already
        // have the primary key and the tsidx index.
        foreach (var o in keys)
        {
            if (o.Key != "docid" && o.Key != "ts")
            {
                var name = "idx_" + o.Key;
                var sql = "CREATE INDEX " + name + " ON " + table + " (" + o.Key + ")";
                ExecuteNonQuery(sql);
            }
        }
    }
    public override bool CreateTable(string table, Dictionary<string, object> schema)
    {
        try
        {
            // docid is always the first column and the NUMERIC primary key, whatever type the
            // schema gives it; every other entry becomes a TEXT column.
            var createCmd = string.Format("CREATE TABLE {0} ", table);
            var d = "";
            foreach (var o in schema)
            {
                if (o.Key != "docid")
                {
                    if (d.Length > 0)
                        d += ", " + getColumnDeclaration(o);
                    else
                        d += getColumnDeclaration(o);
                }
            }

            if (d.Length > 0)
                d = "docid NUMERIC PRIMARY KEY, " + d;
            else
                d = "docid NUMERIC PRIMARY KEY";

            ExecuteNonQuery(createCmd + " ( " + d + " )");

            //cria index
            var index = string.Format("CREATE INDEX tsidx{0} ON {1} (ts DESC)", table, table);
            // The index needs a ts column; CreateOrUpdateTable adds ts to the schema first, and if
            // this statement fails the method returns false even though the table was created.
            ExecuteNonQuery(index);

        }
        catch
        {
            return false;
        }
        return true;
    }



    /// PEGA STRING QUE DECLARA COLUNA DE TABELA

    protected override string getColumnDeclaration(KeyValuePair<string, object> keyval)
    {
        // Every column is declared as TEXT regardless of the value's type.
        return "[" + keyval.Key + "] TEXT";
    }


    /// ATUALIZAR TABELA

    public override bool CreateOrUpdateTable(string table, Dictionary<string, object> schema)
    {
        try
        {
            // Adds ts and tss to the caller's own dictionary, so the schema passed in is changed.
            if (!schema.ContainsKey("ts"))
                schema.Add("ts", "");
            if (!schema.ContainsKey("tss"))
                schema.Add("tss", "");

            if (!hasTable(table))
            {
                return CreateTable(table, schema);
            }
            // Column names are matched case-insensitively; existing ones are listed in fields so
            // their data can be copied if the table must be rebuilt.
            var columns = getColumns(table);

            var sqlrecovery = "";
            var fields = "";
            var createColumn = false;

            //verifica se precisa criar novos itens

            foreach (var o in schema)
            {
                if (o.Key.ToLower() == "docid")
                {
                    continue;
                }
                if (columns.Exists(c => string.Equals(c, o.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    if (fields.Length > 0)
                        fields += ",";
                    fields += o.Key;
                }
                else
                {
                    // Each missing column gets an update setting it to '' and is added with ALTER
                    // TABLE; a failed ADD COLUMN marks the table for rebuilding.
                    if (sqlrecovery.Length > 0)
                        sqlrecovery += ",";
                    sqlrecovery += string.Format(" [{0}] = '' ", o.Key);
                    try
                    {
                        ExecuteNonQuery("ALTER TABLE " + table + " ADD COLUMN " + getColumnDeclaration(o));
                    }
                    catch
                    {
                        createColumn = true;
                    }
                }
            }

            //condigencias do access nāo permitem remover uma coluna de um table
            //recria a tabela, restaura registros e depois remove a tabela
            if (createColumn)
            {
                // Rebuild path: the old table is renamed to temp_copy_ plus the table name, the
                // table is created again from the full schema, shared columns are copied back, new
                // columns are filled with '', then the copy is dropped.
                cnn.Open();
                var command = new OleDbCommand("", cnn);
                var temptable = "temp_copy_" + table;

                //remove a tabela secundaria
                try
                {
                    // Clears a copy left by an earlier interrupted rebuild so the rename below
                    // does not collide with it.
                    command.CommandText = "DROP TABLE " + temptable;
                    command.ExecuteNonQuery();
                }
                catch
                {
                }

                //vai renomear a original para fazer backup
                command.CommandText = "ALTER TABLE " + table + " RENAME TO " + temptable;
                command.ExecuteNonQuery();

                // Closed because CreateTable runs its statements through ExecuteNonQuery, which
                // opens the shared connection itself.
                cnn.Close();
                CreateTable(table, schema);
                cnn.Open();
                // Copies docid and the columns that existed before, for example INSERT INTO T
                // (docid,name,ts) SELECT docid,name,ts FROM temp_copy_T.
                command.CommandText = "INSERT INTO " + table + " (docid," + fields + ") SELECT docid," + fields + " FROM " + temptable + " ;";
                command.ExecuteNonQuery();

                //restora dados
                //atualiza colunas que nao existiam
                if (sqlrecovery.Length > 0)
                {
                    command.CommandText = "UPDATE " + table + " set " + sqlrecovery + " ;";
                    command.ExecuteNonQuery();
                }

                // A failure anywhere before this point goes to the outer catch and returns false,
                // possibly leaving temp_copy_ in the file for restoreTempTable to recover.
                try
                {
                    command.CommandText = "DROP TABLE " + temptable;
                    command.ExecuteNonQuery();
                }
                catch
                {
                }
                cnn.Close();
            }
            return true;
        }
        catch
        {
            cnn.Close();
            return false;
        }
    }




    /// RECURSO DE SEGURANĆA PARA RESTAURAR DADOS DE UMA ATUALIZAēĆO

    public override bool restoreTempTable(string table = "", string temptable = "temp_copy")
    {
        try
        {
            // Read before opening the connection because getTables opens and closes the shared
            // connection itself.
            var tables = getTables();
            cnn.Open();
            OleDbCommand command = new OleDbCommand("", cnn);

            //chamada com tabela temporaria passada como parametro
            if (table != "" && temptable != "")
            {
                // With both names given, the named backup replaces the table only if the backup
                // exists: the table is dropped if present and the backup renamed to its name.
                foreach (var table2 in tables)
                {
                    if (table2 == temptable)
                    {
                        try
                        {
                            command.CommandText = "DROP TABLE " + table;
                            command.ExecuteNonQuery();
                        }
                        catch
                        {
                            //apenas tenta deletar tabela que ao renomea-la, năo exista
                        }
                        command.CommandText = "ALTER TABLE " + temptable + " RENAME TO " + table;
                        command.ExecuteNonQuery();
                        cnn.Close();
                        return true;
                    }
                }
                return true;
            }


            //procura tabelas copy para restaurar
            //verifica se tabela original existe. Se nao existir vai renomear a tabela temp
            var tempprefix = "temp_copy_";
            // Without a table name every temp_copy_ table is considered, for example
            // temp_copy_people is renamed back to people only when no people table exists.
            List<string> resttables = new List<string>();
            List<string> originaltables = new List<string>();
            foreach (var table2 in tables)
            {
                if (table2.StartsWith(tempprefix))
                {
                    resttables.Add(table2.Replace(tempprefix, ""));
                }
                else
                {
                    originaltables.Add(table2);
                }
            }
            foreach (var table2 in resttables)
            {
                if (!originaltables.Contains(table2))
                {
                    command.CommandText = "ALTER TABLE " + tempprefix + table2 + " RENAME TO " + table2;
                    command.ExecuteNonQuery();
                }
            }
            cnn.Close();
            return true;
        }
        catch (Exception)
        {
            cnn.Close();
            return false;
        }
    }


    /// PEGAR TODAS AS TABELAS

    public override List<string> getTables()
    {
        List<string> tables = new List<string>();
        try
        {
            cnn.Open();
            // Column 2 of the OLE DB Tables schema is TABLE_NAME; the sync table and Access system
            // tables whose names start with MSys are left out.
            DataTable tbls = cnn.GetSchema("Tables");
            for (int i = 0; i < tbls.Rows.Count; i++)
            {
                var table = tbls.Rows[i][2].ToString();
                if (table != "sync" && !table.StartsWith("MSys"))
                    tables.Add(table);
            }
        }
        catch
        {
        }
        finally
        {
            // Any error is swallowed, so a failure yields a partial or empty list instead of an
            // exception.
            try
            {
                cnn.Close();
            }
            catch
            {
            }

        }
        return tables;
    }


    /// VERIFICA SE A TABLE ESPECIFICADA EXISTE

    public override bool hasTable(string table)
    {
        try
        {
            cnn.Open();
            DataTable tbls = cnn.GetSchema("Tables");
            cnn.Close();
            if (tbls == null)
                return false;
            for (int i = 0; i < tbls.Rows.Count; i++)
            {
                // Exact, case-sensitive match against every table name, system tables included;
                // any error returns false.
                if (tbls.Rows[i][2].ToString() == table)
                {
                    return true;
                };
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


    /// PEGA TODAS AS COLUNAS DA TABELA

    public override List<string> getColumns(string table_name)
    {
        List<string> columns = new List<string>();
        try
        {
            OleDbCommand command = new OleDbCommand();
            cnn.Open();
            command.Connection = cnn;
            command.CommandText = "SELECT * FROM " + table_name;
            // Runs SELECT * only to read the result schema; the first column of each schema row is
            // the column name, and any error yields an empty list.
            var reader = command.ExecuteReader(CommandBehavior.KeyInfo);
            var schemaTable = reader.GetSchemaTable();
            foreach (DataRow row in schemaTable.Rows)
            {
                columns.Add(row[0].ToString());
            }
            reader.Close();
            cnn.Close();
        }
        catch
        {
            cnn.Close();
        }
        return columns;
    }

    protected string escape_sql(string v)
    {
        // Doubles single quotes so a value such as O'Brien becomes O''Brien inside a quoted SQL
        // literal; null and "" are returned as they are.
        if (v == null || v == "")
            return v;
        return v.Replace("'", "''");
    }

    /// ATUALIZA CAMPO QUE TENHA TEXTO GRANDE (MAIS QUE 255)
    public override bool updateColumnType(KeyValuePair<string, object> val, string table_name)
    {
        // Acts only when the value's text form exceeds 255 characters, re-declaring the column
        // with getColumnDeclaration and returning true; otherwise nothing runs and false is
        // returned.
        if (val.Value != null && val.Value.ToString().Length > 255)
        {
            var sqlquery = "ALTER TABLE " + table_name + " ALTER COLUMN " + getColumnDeclaration(val);
            ExecuteNonQuery(sqlquery);
            return true;
        }
        return false;
    }

    public static string PerformanceTests()
    {
        // Uses a temp folder under UsersData.GlobalDataDir and creates it when missing.
        var fi = new FileInfo(System.IO.Path.Combine(UsersData.GlobalDataDir, "temp", "testbdb.cba"));
        if (!fi.Directory.Exists)
            fi.Directory.Create();
        var N = 10; //quantidade de inseres
        // Deleting an existing file makes the constructor go through createDataBase, so each run
        // starts from a new database.
        if (fi.Exists)
            fi.Delete();
        AccessDataBase db = new AccessDataBase(fi.FullName, "foo123");
        return performanceTest(db, N, "with password");
    }

    private static string performanceTest(AccessDataBase db, int N, string msg = "", bool compresssed = false)
    {
        System.Console.WriteLine("---- Sqlite performance test start ----");
        var start_total = DateTime.Now;
        //insere na tabela N pessoas com o item 'filedX'
        for (var i = 0; i < N; i++)
        {
            var row = new Dictionary<string, object>()
            {
                {"filed0",string.Format("item {0}",i)},
                {"filed1","Tom"},
                {"filed2","and"},
                {"filed3","Jerry"},
            };
            //mede tempo para insert cada item
            var startx = DateTime.Now;
            // Each row is serialized with CBJSONSerializer and saved under keys test.item0,
            // test.item1 and so on, timed one by one with DateTime.Now.
            var ok = UsersData.saveData(string.Format("test.item{0}", i), CBJSONSerializer.instance.Serialize(row));
            System.Console.WriteLine("insert " + (ok ? "ok " : "failed") + " - " + (DateTime.Now - startx).TotalSeconds.ToString("0.000"));

        }
        // The summary gives the count and total seconds with three decimals, for example "10
        // inserted. 0.123", and is both printed and returned.
        var message = string.Format("{0} inserted. {1}", N, (DateTime.Now - start_total).TotalSeconds.ToString("0.000"));
        System.Console.WriteLine(message);
        return message;
    }
}
