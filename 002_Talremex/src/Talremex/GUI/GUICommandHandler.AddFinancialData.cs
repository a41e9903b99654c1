/*
 * Imports financial tables that the user picked in the embedded browser into money accounts, and
 * reports each outcome to the GUI. The argument carries one string per table, naming a table index
 * in the current web wrapper, an account ID and, optionally, a JSON schema with the user's choices
 * for billing date and balance column. The schema is resolved against the live table and
 * registered with the wrapper. Then the table's transactions are either read from the browser DOM
 * on the UI thread and imported into the matching account, or, for a multi-account page, handed to
 * the multi-file importer. Afterwards the schema is marked done, its page text is cleared, it is
 * saved, and the GUI is notified through addFinancialDataDone.
 */
namespace Talremex.GUI
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Windows.Forms;
    using System.Web;
    using System.Web.Script.Serialization;
    using System.Runtime.InteropServices;
    using System.Diagnostics;
    using System.Security.Cryptography;
    using System.Web.UI;
    using System.Linq;

    using Talremex.MoneyManager;
    using Talremex.Database;
    using Talremex.Scheduler;
    using Talremex.DataExtraction;
    using Talremex.DataExtraction.Web;
    using Talremex.DataExtraction.Wrapper;

    using Google.Apis.Auth.OAuth2;
    using Google.Apis.Services;
    using Google.Apis.Util.Store;


    using System.CodeDom.Compiler;

    using PdfSharp.Drawing.Layout;
    using PdfSharp.Pdf;
    using PdfSharp.Drawing;

    public partial class GUICommandHandler
    {
        /// <summary>
        /// Returns the result of the last table handled: a new-transaction count, import info JSON,
        /// "No data found", "invalid", "error", or empty if nothing set it.
        /// </summary>
        private string addFinancialData(string Argument, bool isthread)
        {
            // Shared across loop iterations and written inside the UI-thread delegate, so a later
            // table can inherit an earlier table's value.
            string _rsp = "";
            int count = 0;
            try
            {
                // Argument is a JSON array of strings; a malformed array throws and ends in the
                // outer catch, which reports "error".
                List<string> tableArgs = CBJSONSerializer.instance.Deserialize<List<string>>(Argument);
                GUIManager.ProgressReport parentProgress = new GUIManager.ProgressReport();
                // Each table gets an equal share of one overall progress bar; with 4 tables, each
                // getNextPart covers a quarter.
                parentProgress.splitProgressToParts(tableArgs.Count);
                foreach (string tableArg in tableArgs)
                {//foreach tableArg
                    getInstance().clickLog("addFinancialData 2");
                    GUIManager.ProgressReport progress = parentProgress.getNextPart();
                    // Expected layout is "index*@!*accountID*@!*schemaJSON"; with fewer than two
                    // parts, strs[1] below throws into the outer catch.
                    string[] strs = tableArg.Split(new string[] { "*@!*" }, StringSplitOptions.None);
                    WebWrapper wrapper = Talremex.Program.form1.contoBrowser1.webMacroInteraction.wrapper;
                    bool onlineaccount = (account_last == null);
                    Program.form1.contoBrowser1.webMacroInteraction.wrapper.clearHighLightFinancialData();
                    if (wrapper != null)
                    {
                        int i;
                        // A non-numeric index skips the table silently, with no GUI notification
                        // for it.
                        if (int.TryParse(strs[0], out i))
                        {
                            if (i >= 0 && i < wrapper.dataTables.Count)
                            {
                                WrapperFinancialTable wft = (WrapperFinancialTable)(wrapper.dataTables[i]);
                                if (wft != null)
                                {
                                    WrapperFinancialTable schema = null;
                                    // The third part is optional; without it a blank schema is
                                    // created below.
                                    if (strs.Length >= 3)
                                    {
                                        try
                                        {//Backend wrapperSchema update
                                            // A bad schema JSON is logged by the catch below and
                                            // the import continues, with schema left null or
                                            // partly filled.
                                            schema = jsonSerializer.Deserialize<WrapperFinancialTable>(strs[2]);
                                            // For credit-card schemas the front end sends only the
                                            // position of the chosen billing date, so the live
                                            // object is looked up in the table's billingDates
                                            // list.
                                            if (schema != null && schema.accountType == "cc")
                                            {//Update the date elemnt from front-end
                                                int num;
                                                if (wft.billingDates != null &&
                                                    int.TryParse(schema.billingDateNum, out num) &&
                                                    num >= 0 && num < wft.billingDates.Count)
                                                {
                                                    // The stored object may be an already wrapped
                                                    // element, a table row, or a raw mshtml element,
                                                    // which is wrapped here so the schema holds a
                                                    // WebMacroHTMLElement.
                                                    if (wft.billingDates[num].obj.GetType()
                                                        == new WebMacroHTMLElement().GetType())
                                                    {
                                                        schema.billingdate_wmHtmlElem = (WebMacroHTMLElement)wft.billingDates[num].obj;
                                                    }
                                                    else if (wft.billingDates[num].obj.GetType()
                                                        == new WrapperTableRow().GetType())
                                                    {
                                                        schema.billingdate_row = (WrapperTableRow)wft.billingDates[num].obj;
                                                    }
                                                    else
                                                    {
                                                        schema.billingdate_wmHtmlElem = new WebMacroHTMLElement((mshtml.IHTMLElement)wft.billingDates[num].obj);
                                                    }
                                                }
                                            }
                                            // Balance positions count past the table's own
                                            // columns. For example, with 5 columns a balance of 7
                                            // selects billing amount 7 - 5 = 2.
                                            int colsnum = wft.columns == null ? 0 : wft.columns.Count;
                                            if (schema != null && schema.sf != null && schema.sf.balance >= colsnum)
                                            {
                                                // Billing amounts are always taken from the first
                                                // data table of the wrapper, whatever index i is.
                                                if (((WrapperFinancialTable)wrapper.dataTables[0]).billingAmounts != null)
                                                {
                                                    schema.billingAmounts = ((WrapperFinancialTable)wrapper.dataTables[0]).billingAmounts;
                                                }
                                                // If the first table had no billingAmounts and the
                                                // schema has none either, the Count access throws
                                                // and the catch keeps the schema as it stands.
                                                int balanceNum = schema.sf.balance - colsnum;
                                                if (balanceNum >= 0 && balanceNum < schema.billingAmounts.Count)
                                                {
                                                    // A row-type amount is stored as a row; any other
                                                    // object is treated as an mshtml element and
                                                    // wrapped.
                                                    if (schema.billingAmounts[balanceNum].obj.GetType() == new WrapperTableRow().GetType())
                                                    {
                                                        schema.billingAmount_row = (WrapperTableRow)schema.billingAmounts[balanceNum].obj;
                                                    }
                                                    else
                                                    {
                                                        if (schema.billingAmounts[balanceNum].obj.GetType() == new WrapperTableRow().GetType())
                                                        {
                                                            schema.billingAmount_row = (WrapperTableRow)schema.billingAmounts[balanceNum].obj;
                                                        }
                                                        else
                                                        {
                                                            schema.billingAmount_wmHtmlElem = new WebMacroHTMLElement((mshtml.IHTMLElement)schema.billingAmounts[balanceNum].obj);
                                                        }
                                                        // For inv and lo types the header row and columns
                                                        // are dropped; this only happens when the balance
                                                        // object is not a table row.
                                                        if (schema.accountType == "inv" || schema.accountType == "lo")
                                                        {//No cols header in invocing
                                                            schema.headerRow = null;
                                                            schema.columns = null;
                                                        }
                                                    }

                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            ErrorLogger.logError("addFinancialData", "Add schema data provided by the user. Exception", e);
                                        }
                                    }//if schema info from the user and the user is sure about the type
                                    // Every handled table ends up with a schema, even when the
                                    // user sent none or it failed to parse.
                                    if (schema == null) schema = new WrapperFinancialTable();
                                    schema.accountID = strs[1];
                                    wft.accountID = strs[1];
                                    // Registers the schema with the wrapper and links it both
                                    // ways, so later code that starts from the table reaches the
                                    // same schema and page element.
                                    Talremex.Program.form1.contoBrowser1.webMacroInteraction.wrapper.wrapperSchemas.Add(schema);
                                    wft.schema = schema;
                                    schema.wmHtmlElem = wft.wmHtmlElem;

                                    int nt = 0;
                                    // The accounts list is indexed in step with the wrapper
                                    // tables; if it is missing or too short, no import runs and no
                                    // schema is saved for this table.
                                    if (accounts != null && accounts.Count > i)
                                    {//it is undefined because accountInformation is read at the last loadingFinished of web page.
                                        // Replaced for each table, so after the loop it holds only
                                        // the last table's import.
                                        importObject = new ImportObject();
                                        //Write to back-end
                                        if (schema.accountType != "multiacc")
                                        {
                                            getInstance().clickLog("addFinancialData 3");
                                            MoneyAccount account = accounts[i];
                                            // Remembered in account_last for later calls.
                                            account_last = account;
                                            try
                                            {
                                                // Invoke runs the delegate on the form's thread and
                                                // blocks until it returns, so the browser DOM is
                                                // read where it is owned and the transactions exist
                                                // before the checks below.
                                                Program.form1.Invoke(
                                                    (MethodInvoker)delegate
                                                    {
                                                        //No waiting the loading of the DomDocument==null
                                                        //Because we are in the C# thread only due to the Invoke call
                                                        try
                                                        {
                                                            account.transactions = wft.getTransactions(
                                                                                (mshtml.HTMLDocument)
                                                                                Talremex.Program.form1.contoBrowser1
                                                                                .currentBrowser.Document?.DomDocument,
                                                                                false, null, null
                                                                                );
                                                        }
                                                        catch (Exception er11)
                                                        {
                                                            // A failure inside the delegate only marks the
                                                            // result; the empty-transaction check below then
                                                            // reports "invalid".
                                                            _rsp = "error";
                                                            clickLog("error1 at table.getTransactions in addFinancialData:" +
                                                                             er11.Message);
                                                        }
                                                    }
                                                );
                                            }
                                            catch (Exception err)
                                            {
                                                _rsp = "error";
                                                clickLog("error11 at table.getTransactions in addFinancialData:" +
                                                                 err.Message);
                                                // Returns early without calling
                                                // addFinancialDataDone, so any remaining tables are
                                                // not processed.
                                                return _rsp;
                                            }

                                            // An empty or missing result stops the whole loop
                                            // after telling the GUI "invalid"; tables after this
                                            // one are not imported.
                                            if (account.transactions == null ||
                                                account.transactions.objlist.Count == 0)
                                            {
                                                _rsp = "invalid";
                                                clickLog("error111 at table.getTransactions in addFinancialData");
                                                guimanager.callGUIFunction("addFinancialDataDone", _rsp);
                                                return _rsp;
                                            }
                                            getInstance().clickLog("addFinancialData 4" +
                                                                   " - tras#=" + account.transactions.objlist.Count);
                                            // Copies the table's detected type, subtype, schema
                                            // and date format onto the account so the import
                                            // interprets rows the same way the table did.
                                            account.schema = wft.schema;
                                            account.accountType = wft.accountType;
                                            account.subType = wft.subType;
                                            if (wft.dateFormat != null)
                                            {
                                                account.dateFormat = wft.dateFormat.format;
                                                account.dateFormatDefined = wft.dateFormat.formatDefined;
                                            }
                                            // The account ID from the argument becomes the
                                            // account's docid.
                                            account.docid = strs[1];
                                            // True when another table in the wrapper carries the
                                            // same account ID; this flag is passed to DoImport.
                                            bool repetitiveAccount =
                                                (wrapper.getSameAccountIDTableNumber(wft) > 0);
                                            importObject.Accounts.Add(account);
                                            // DoImport returns the number of new transactions,
                                            // which is reported back as the result.
                                            nt = importObject.DoImport(sii.encemail, repetitiveAccount, progress);
                                            getInstance().clickLog("addFinancialData 5" +
                                                                   " - newtras#=" + nt);

                                            // Only bank-style accounts add to the wrapper's
                                            // running new-transaction total; inv, lo and pr
                                            // imports are counted here but not totalled.
                                            if (account.accountType != "inv" && account.accountType != "lo" && account.accountType != "pr")
                                            {
                                                wrapper.downloadedNewTransactions += nt;
                                            }
                                            _rsp = nt.ToString();
                                        }
                                        else //multiacc giant page
                                        {
                                            getInstance().clickLog("addFinancialData 6");
                                            // A single table holding several accounts is wrapped
                                            // as a sub-table of a fresh container, with the
                                            // table's rows moved onto the schema, so the
                                            // multi-file importer can split it.
                                            WrapperFinancialTable mult_accounts = new WrapperFinancialTable();
                                            mult_accounts.accountType = wft.accountType;
                                            schema.rows = wft.rows;
                                            mult_accounts.subTables.Add(schema);
                                            // importObject is replaced by the one produced here;
                                            // nt stays 0, so the schema below records zero new
                                            // transactions for this path.
                                            Import.getImportObjectFromOtherPFSFiles(mult_accounts, out importObject, progress);
                                            if (importObject.isValid())
                                            {
                                                _rsp = importObject.getImpotInfoJSON();
                                                // An empty info string is turned into a readable
                                                // message for the GUI.
                                                if (_rsp == "")
                                                {
                                                    _rsp = "No data found";
                                                    getInstance().clickLog("addFinancialData 7:" + _rsp);
                                                }
                                            }
                                            //Finish the progress gui end the progress thread. Done in the above gui => set the value to finish even if not done
                                            // fails at the detailed progress.Even if was the last one finish.
                                            progress.setFinished();

                                        }
                                        // Marks the schema as imported and records the count
                                        // before it is persisted.
                                        wft.schema.status = "ok";
                                        wft.schema.newtrans = nt.ToString();
                                        // Clears the captured page text from the linked element
                                        // before saving.
                                        if (wft.schema.wmHtmlElem != null)
                                        {
                                            wft.schema.wmHtmlElem.innerHTML = "";
                                            wft.schema.wmHtmlElem.innerText = "";
                                            wft.schema.wmHtmlElem.outterText = "";
                                            wft.schema.wmHtmlElem.label = "";
                                        }
                                        // Saving happens only when the accounts list covered this
                                        // table index.
                                        saveImportSchema(wft);
                                    }
                                }
                            }
                            // Sent once per table with a numeric index, even when the index was
                            // out of range or no import ran, in which case it repeats the result
                            // left from a previous table, or empty.
                            guimanager.callGUIFunction("addFinancialDataDone", _rsp);
                            count++;
                        }//if int.TryParse(strs[0], out i)
                    }//if wrapper!=null
                }//foreach tableArg
            }
            catch (Exception e)
            {
                // Any unexpected failure, including malformed input, ends the loop and the GUI
                // receives "error".
                ErrorLogger.logError("error1 at table.getTransactions in addFinancialData", "", e);
                guimanager.callGUIFunction("addFinancialDataDone", "error");
            }
            // When a later table fails, the error is sent to the GUI, but the returned value is
            // still the result of the last table that set one.
            return _rsp;
        }

    }
}
