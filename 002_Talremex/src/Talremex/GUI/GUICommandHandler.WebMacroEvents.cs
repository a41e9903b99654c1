/*
 * Handles events from the embedded web-macro browser and keeps per-user sequence data in step with
 * them. When a wrapper finishes extracting financial tables, it builds one MoneyAccount per table:
 * in recording mode it matches each table to a stored wrapper schema and sends the accounts to the
 * GUI as JSON, and in playing mode it integrates transactions into the user database and reports
 * per-account status on website_play. Page-load and action events become MoneyWebSite descriptions
 * or recorded actions for the GUI. The rest covers user setup, re-keying stored sequences when the
 * password changes, storing and loading import schemas, fetching public sequences, the window
 * title and sharing sites with the server. The static crpkey fields and the handler fields sii,
 * website, website_play, sequence, server_sequence, webpage_last, account_last, accounts and
 * websTable are shared across these members, and initUser has to set sii and the keys before any
 * stored sequence is read.
 */
#region

using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using mshtml;
using Talremex.Database;
using Talremex.DataExtraction.Integration;
using Talremex.DataExtraction.Web;
using Talremex.MoneyManager;
using Talremex.Scheduler;
using Microsoft.Win32;
using System.Management;
using Talremex.DataExtraction.Wrapper;
using System.Linq.Expressions;
using CompressString;
using System.Net.Http;
using System.Web.UI;
using System.Web;
using System.Web.Script.Serialization;
#endregion

namespace Talremex.GUI
{
    public partial class GUICommandHandler
    {
        /// <summary>
        /// Runs when a WebWrapper (the sender) has finished scanning the page. The work depends on
        /// browsingMode: Recording prepares accounts for the GUI, and Playing stores transactions.
        /// Each table is processed in its own try block, and this outer try catches anything
        /// outside those blocks.
        /// </summary>
        private void WebMacroInteraction_onWrapCompleted(object sender, EventArgs e)
        {
            // With no signed-in user there is no database to use, so the handler returns without
            // telling the GUI anything.
            if (sii == null)
                return;

            // Progress marker (10, 11, 12, 15, 16, 20, 23, 25, 30). Both error logs include it, so
            // a logged exception shows which stage failed.
            int wraper_step = 0;
            try
            {
                DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);

                var wrapper = (WebWrapper)sender;
                // Stores the wrapper on the browser's interaction object, so later code reads the
                // same tables this handler processed.
                Program.form1.contoBrowser1.webMacroInteraction.wrapper = wrapper;

                // The else-if below belongs to the next if, so when no table is found both this
                // notification and the playing-mode fallback run.
                if (wrapper.dataTables.Count == 0)
                {
                    GUICommandHandler.getInstance().clickLog("noDataTableFound" + (website_play != null ? " at " + website_play.domain : ""));
                    guimanager.callGUIFunction("noDataTableFound");
                }
                if (wrapper.dataTables.Count > 0)
                {
                    // First pass: fills in accIndex for tables that have none. The counter rises
                    // when a table's stored schema accountID differs from the previous table's
                    // accountID. For example, tables whose IDs run A, A, B get "0", "0", "1".
                    // Tables that already have an accIndex, or that have no stored schema, never
                    // raise the counter.
                    int tableIndex = -1;
                    int off = 0;
                    foreach (WrapperFinancialTable schema in wrapper.dataTables)
                    {
                        tableIndex++;
                        if (schema.accIndex != "")
                            continue;

                        if (tableIndex > 0 && schema.schema != null && 
                            wrapper.dataTables[tableIndex-1].accountID != schema.schema.accountID)
                            off++;
                        schema.accIndex = off.ToString();
                    }

                    List<WebData> accDates = new List<WebData>();

                    // The accounts field is rebuilt on each call, sized to the table count.
                    // Recording serializes it for the GUI, and Playing empties it at the end.
                    accounts = new List<MoneyAccount>(wrapper.dataTables.Count);

                    // Second pass: one MoneyAccount per table. Only the "maxacc_reached" exception
                    // stops the loop. Any other exception is logged and the next table is
                    // processed.
                    int tableCount = -1;
                    foreach (WrapperFinancialTable schema in wrapper.dataTables)
                    {
                        try
                        {

                            var account = new MoneyAccount();
                            tableCount++;

                            // The label falls back to "" and is replaced by the website's pretty
                            // name when a website is known.
                            if (account.label == null)
                                account.label = "";

                            if (website != null)
                            {
                                account.label = website.getPretyName();
                            }
                            
                            // The starting values come from the extracted table, and its accountID
                            // becomes docid. In playing mode the stored schema overrides these
                            // values below.
                            account.accountType = schema.accountType;
                            account.subType = schema.subType;
                            account.currencyCode = schema.currencyCode;
                            account.docid = schema.accountID;
                            if (website != null)
                                account.domain = website.domain;

                            if (schema.dateFormat != null)
                            {
                                account.dateFormat = schema.dateFormat.format;
                                account.dateFormatDefined = schema.dateFormat.formatDefined;
                            }
                            wraper_step = 10;

                            // Recording: look for a previously saved schema matching this table so
                            // the GUI can show it prefilled.
                            if (Program.form1.contoBrowser1.webMacroInteraction.browsingMode == WebMacroInteraction.BrowsingMode.Recording)
                            {
                                account.schema = schema;

                                if (schema.rows != null && schema.rows.Count > 0)
                                {
                                    List<WrapperFinancialTable> wrapperSchemas = 
                                        new List<WrapperFinancialTable>();

                                    bool columnAccIDdone = true;

                                    // Candidate sequences are collected in this order: the current
                                    // website's, website_play's, server_sequence, the handler's
                                    // own sequence, then every stored moneywebsites row for the
                                    // same domain. Order matters because the first match is used
                                    // below.
                                    List<WebMacroSequence> sequences = new List<WebMacroSequence>(3);
                                    if (website != null && website.sequence != null)
                                        sequences.Add(website.sequence);
                                    if (website_play != null && website_play.sequence != null)
                                    {
                                        sequences.Add(website_play.sequence);
                                    }
                                    if (server_sequence != null)
                                    {
                                        sequences.Add(server_sequence);
                                    }
                                    if (sequence != null)
                                        sequences.Add(sequence);
                                    

                                    wraper_step = 11;

                                    var whereStr = new Dictionary<string, object>();
                                    if (website != null)
                                    {
                                        // As in the other SelectWhere calls in this file, the
                                        // value is passed already wrapped in double quotes.
                                        whereStr.Add("domain", "\"" + website.domain + "\"");

                                        // Overwrites the shared websTable field.
                                        // changeSeqPasswords and deleteSequencePasswords also
                                        // overwrite it.
                                        websTable = dbc.db.SelectWhere("moneywebsites", whereStr);
                                        if (websTable != null && websTable.Rows.Count > 0)
                                        {
                                            foreach (DataRow r in websTable.Rows)
                                            {
                                                // Each stored site row is built with sii so its
                                                // sequence can be read. These sequences go after the
                                                // in-memory ones.
                                                var ws = new MoneyWebSite(r, sii);
                                                sequences.Add(ws.sequence);
                                            }
                                        }

                                        wraper_step = 12;



                                        // This search sits inside the website check, so without a
                                        // current website only the loadImportSchema fallback can
                                        // supply a schema.
                                        foreach (var seq in sequences)
                                        {
                                            var actions = seq.getWrapActions();
                                            foreach (var action in actions)
                                            {
                                                if (action.webWrapper != null)
                                                {
                                                    int table_i = -1;
                                                    foreach (var this_schema in action.webWrapper.wrapperSchemas)
                                                    {
                                                        table_i++;

                                                        // A stored wrapper schema matches when its header
                                                        // row text equals this table's and it has a
                                                        // non-empty accountID. Every match from every wrap
                                                        // action of every sequence is collected.
                                                        if (this_schema.headerRowString == schema.headerRowString &&
                                                            (this_schema.accountID != "" && this_schema.accountID != null))
                                                        {
                                                            wrapperSchemas.Add(this_schema);
                                                        
                                                            if (table_i >= 1 && table_i < wrapperSchemas.Count)
                                                            {
                                                                if (columnAccIDdone && wrapperSchemas.Count > 1 &&
                                                                    wrapperSchemas[table_i].accountID != wrapperSchemas[table_i - 1].accountID)
                                                                {
                                                                    columnAccIDdone = false;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    wraper_step = 15;

                                    // The first collected match wins. Otherwise a schema saved by
                                    // saveImportSchema is looked up by header and by
                                    // webpage_last's domain ("" means any domain). It is accepted
                                    // only when its accountType equals the table's, so a saved
                                    // "ca" schema is ignored for a table typed "cc".
                                    if (wrapperSchemas.Count > 0)
                                        account.loadedSchema = wrapperSchemas[0];
                                    else
                                    {
                                        string domain = "";
                                        if (webpage_last != null)
                                            domain = webpage_last.domain;
                                        
                                        var ldSchema = loadImportSchema(schema.headerRowString, domain);
                                        if(ldSchema != null && ldSchema.accountType == account.accountType)
                                            account.loadedSchema = ldSchema;
                                    }

                                }

                                wraper_step = 16;

                                // After these two assignments, account.loadedSchema and
                                // schema.schema refer to the same object whenever either one was
                                // set.
                                if (account.loadedSchema != null)
                                    schema.schema = account.loadedSchema;

                                if (schema.schema != null)
                                {
                                    account.loadedSchema = schema.schema;
                                }

                                // Credit-card tables ("cc" on the table or its schema) get billing
                                // dates. With a loaded schema it first tries getBillingDate on the
                                // live document. If that returns null, it takes dates from the
                                // table, and if there are none it scans the whole document. The
                                // list is reset first so getDocumentDates has a list to fill by
                                // ref.
                                if (schema.accountType == "cc" || (schema.schema != null && schema.schema.accountType == "cc"))
                                {
                                    schema.billingDates = new List<WebData>();
                                    
                                    WrapperDate fdate = null;
                                    if(account.loadedSchema != null)
                                        fdate = schema.getBillingDate((HTMLDocument)Program.form1.contoBrowser1.currentBrowser.Document.DomDocument);
                                    if (fdate == null)
                                    {
                                        schema.billingDates = schema.getTableBillingDates();
                                        if (schema.billingDates == null || schema.billingDates.Count == 0)
                                        {
                                            schema.getDocumentDates((HTMLDocument)Program.form1.contoBrowser1.currentBrowser.Document.DomDocument, ref schema.billingDates);
                                        }
                                    }
                                }
                            }


                            wraper_step = 20;

                            // Playing: a table with no stored schema, or with type "nd", is
                            // skipped and never reaches accounts.
                            if (Program.form1.contoBrowser1.webMacroInteraction.browsingMode == WebMacroInteraction.BrowsingMode.Playing)
                            {
                                if (schema.schema == null || schema.schema.accountType == "nd")
                                {
                                    continue;
                                }

                                // Values from the stored schema replace the extracted ones. The
                                // extracted currency still wins below when it is non-empty and
                                // differs.
                                account.schema = schema.schema;
                                account.accountType = schema.schema.accountType;
                                account.subType = schema.schema.subType;
                                account.currencyCode = schema.schema.currencyCode;
                                account.accIndex = schema.accIndex;

                                account.externalID = schema.accExtId;

                                // Transactions are read from the browser's current DOM, so the
                                // page the wrapper scanned must still be loaded.
                                account.transactions = schema.getTransactions((HTMLDocument)Program.form1.contoBrowser1.currentBrowser.Document.DomDocument, true);

                                if (schema.currencyCode != "" && schema.currencyCode != schema.schema.currencyCode)
                                {
                                    account.currencyCode = schema.currencyCode;
                                }

                                // Same-as-last rule: account_last carries over from the previous
                                // table, and across calls until recording resets it. If its docid
                                // equals this schema's accountID and either account holds exactly
                                // one transaction described "balance", its docid is reused and no
                                // account is verified or created. Any exception here leaves the
                                // flag false.
                                bool sameAsLastid = false;
                                try
                                {
                                    if (account_last != null && account.schema != null &&
                                        account.transactions != null && account_last.docid == account.schema.accountID)
                                    {
                                        if ((account.transactions.objlist.Count == 1 &&
                                            account.transactions.objlist[0].description == "balance") || (account_last.transactions.objlist.Count == 1 &&
                                            account_last.transactions.objlist[0].description == "balance"))
                                        {
                                            account.docid = account_last.docid;
                                            sameAsLastid = true;
                                        }
                                    }
                                }
                                catch (Exception e1)
                                {
                                }


                                if (!sameAsLastid)
                                {
                                        // Otherwise DataIntegrator returns the docid of an
                                        // existing or new account. The last argument is the
                                        // opposite of website_play.isPublic.
                                        account.docid = DataIntegrator.VerifyOrCreateAccount(account, website_play, sii.encemail, !website_play.isPublic);
                                }
                                account_last = account;

                                // Builds a comma-separated list on the wrapper: "" becomes "a1",
                                // then "a1,a2".
                                if (wrapper.imported_accounts_ids.Length > 0)
                                    wrapper.imported_accounts_ids += ",";
                                wrapper.imported_accounts_ids += account.docid;
                                wraper_step = 23;


                                // No docid means nothing was stored. The schema is marked "failed"
                                // unless it already reads "ok" or "notfound", so an earlier
                                // success for the same schema is kept. It is reported under the
                                // stored schema's accountID, because no docid exists.
                                if (account.docid == null || account.docid == "")
                                {
                                    if (account.schema.status != "ok" &&
                                            account.schema.status != "notfound") 
                                    {
                                        account.schema.status = "failed";
                                        website_play.addAccountsStatus(schema.schema.accountID, "failed", "0",account.accountType,account.subType);
                                    }
                                    //Not stored!!
                                    continue;
                                }
                                // When the database docid differs from the table's accountID, the
                                // handler's sequence has its wrapper references renamed and is
                                // flagged as changed, so the new ID is kept with the sequence.
                                if (account.docid != schema.accountID)
                                {
                                    sequence.replaceWrapperAccountIDs(schema.accountID, account.docid);
                                    schema.schema.accountID = account.docid;
                                    sequence.sequenceChanged = true;
                                }
                                schema.accountID = account.docid;
                                wraper_step = 25;
                                if (schema.accountID != "" && schema.accountID != null)
                                {
                                    // With no transactions the account is reported "notfound",
                                    // unless an earlier table already set its schema to "ok", and
                                    // it is not added to accounts.
                                    if (account.transactions == null)
                                    {
                                        if (account.schema.status != "ok")
                                        {
                                            account.schema.status = "notfound";
                                            website_play.addAccountsStatus(account.docid, "notfound", "0",
                                                account.accountType, account.subType);
                                        }
                                        continue;
                                    }

                                        clickLog("integrating data in " + website_play.domain);
                                        // Tells integrateData whether the wrapper holds another
                                        // table with the same account ID.
                                        var sameAccIdDifferentTable = false;
                                        if (wrapper.getSameAccountIDTableNumber(schema) > 0)
                                            sameAccIdDifferentTable = true;

                                        int new_trans = DataIntegrator.integrateData(account, sii.encemail, sameAccIdDifferentTable);
                                        
                                        // Types other than inv, lo and pr, and "ca" only when its
                                        // schema has rows, also add to the schema's newtrans text.
                                        // For example, "3" plus 2 new gives "5", and unparsable
                                        // text plus 2 gives "2". Both branches add to
                                        // downloadedNewTransactions and report "ok".
                                        if (account.accountType != "inv" && account.accountType != "lo" && account.accountType != "pr" && 
                                            (account.accountType != "ca" || (account.schema.rows != null && account.schema.rows.Count > 0))
                                            )
                                        {
                                            wrapper.downloadedNewTransactions += new_trans;
                                            account.schema.status = "ok";
                                            int nnew = 0;
                                            if (int.TryParse(account.schema.newtrans, out nnew))
                                                nnew = new_trans + nnew;
                                            else
                                                nnew = new_trans;
                                            account.schema.newtrans = nnew.ToString();
                                            website_play.addAccountsStatus(account.docid, "ok", new_trans.ToString(),
                                                account.accountType, account.subType);
                                        }
                                        else
                                        {
                                            wrapper.downloadedNewTransactions += new_trans;
                                            account.schema.status = "ok";
                                            website_play.addAccountsStatus(account.docid, "ok", new_trans.ToString(),
                                                account.accountType, account.subType);
                                        }
                                }
                            }

                            // Every account is added in recording mode. In playing mode, only
                            // accounts that passed every continue above are added.
                            accounts.Add(account);
                        }
                        catch(Exception ex)
                        {
                            // Reaching the account limit notifies the GUI, sets the download
                            // status and stops processing the remaining tables. This path uses
                            // website_play, which is set in playing mode.
                            if (ex.Message == "maxacc_reached")
                            {
                                guimanager.callGUIFunction("maxacc_reached");
                                website_play.wm_dwnstatus.setStatus("maxacc_reached");
                                break;
                            }
                            ErrorLogger.logError("error", "tblEx Exception at WebMacroInteraction_onWrapCompleted step: " + wraper_step+ " playing: "+(Program.form1.contoBrowser1.webMacroInteraction.browsingMode == WebMacroInteraction.BrowsingMode.Playing), ex, null);
                        }
                    }

                    // Sent after the loop in both modes.
                    guimanager.callGUIFunction("refresh_accounts");

                    wraper_step = 30;

                    // Recording: account_last is cleared so the same-as-last rule never links to
                    // accounts from a recording. Rows are detached from every schema before
                    // serializing and reattached by position afterwards, so the JSON for
                    // dataTablesFound carries no row data. This relies on each account having a
                    // schema, which is set in recording mode.
                    if (Program.form1.contoBrowser1.webMacroInteraction.browsingMode == WebMacroInteraction.BrowsingMode.Recording)
                    {
                        this.account_last = null;

                        List<List<Talremex.DataExtraction.Wrapper.WrapperTableRow>> rows = new List<List<WrapperTableRow>>();

                        foreach (MoneyAccount account in accounts)
                        {
                            rows.Add(account.schema.rows);
                            account.schema.rows = null;
                        }

                        string accounts_str = this.jsonSerializer.Serialize(this.accounts);
                        int a = -1;
                        foreach (MoneyAccount account in accounts)
                        {
                            a++;
                            account.schema.rows = rows[a];
                        }

                        guimanager.callGUIFunction("dataTablesFound", accounts_str);

                        wrapper.highLightFinancialData(-1);
                    }
                    else
                    {
                        // Playing: accounts go to website_play only during robot auto-download.
                        // The field list is emptied either way.
                        if (website_play != null && robot_autodownloading == true)
                        {
                            foreach (MoneyAccount account in accounts)
                            {
                                website_play.accounts.Add(account);
                            }
                        }
                        
                        accounts.Clear();
                    }
                }
                else if (Program.form1.contoBrowser1.webMacroInteraction.browsingMode == WebMacroInteraction.BrowsingMode.Playing
                    && wrapper != null && wrapper.wrapperSchemas.Count > 0 && website_play != null && website_play.sequence.accExtId.Length > 2)
                {
                    // Fallback when no table was found in playing mode but the wrapper has schemas
                    // and the sequence's accExtId is longer than two characters. The account is
                    // still verified or created from the first schema and reported "notfound" with
                    // zero transactions.
                    var account = new MoneyAccount();
                    account.externalID = website_play.sequence.accExtId;
                    account.domain = website_play.domain;
                    var schema = wrapper.wrapperSchemas[0];
                    account.schema = schema;
                    account.accountType = schema.accountType;
                    account.subType = schema.subType;
                    account.currencyCode = schema.currencyCode;

                    account.docid = DataIntegrator.VerifyOrCreateAccount(account, website_play, sii.encemail, !website_play.isPublic);

                    account.schema.status = "notfound";
                    website_play.addAccountsStatus(account.docid, "notfound", "0", 
                        account.accountType, account.subType);
                }
            }
            catch (System.Exception excp)
            {
                // Any failure outside the per-table blocks is reported to the GUI as no table
                // found (empty argument) and logged with the step, domain and mode.
                string domain = website != null ? website.domain : "";
                GUICommandHandler.getInstance().clickLog("noDataTableFound:Error");
                guimanager.callGUIFunction("noDataTableFound", "");
                ErrorLogger.logError("error", "Exception at WebMacroInteraction_onWrapCompleted step: " + wraper_step + "for " + domain + " playing: " + (Program.form1.contoBrowser1.webMacroInteraction.browsingMode == WebMacroInteraction.BrowsingMode.Playing), excp, null);
            }
        }

        /// <summary>
        /// Reacts to the sequence's most recent action. The sender must be a WebMacroInteraction,
        /// and nothing happens without a sequence or a last action.
        /// </summary>
        private void WebMacroInteraction_onWebAction(object sender, EventArgs e)
        {
            WebMacroInteraction webMacroInteraction = (WebMacroInteraction)sender;
            WebMacroSequence sequence = webMacroInteraction.sequence;
            if (sequence == null || sequence.last_action == null)
                return;
            if (sequence.last_action.actionType == WebMacroAction.ActionTypes.URL)
            {
                // URL loads need a captured document. The label is the title trimmed of whitespace
                // and then of '-' at both ends. For example, " - Bank - " becomes "- Bank -", then
                // "- Bank ", then " Bank ", so spaces next to the dashes remain.
                if (sequence.last_action.html_document == null)
                    return;
                var newwebsite = new MoneyWebSite();
                if(sequence.last_action.html_document.title != null)
                    newwebsite.label = sequence.last_action.html_document.title.Trim().TrimEnd(new char[]
                    {
                        '-'
                    }).TrimStart(new char[]
                    {
                            '-'
                    });
                newwebsite.url = sequence.last_action.html_document.url;
                Uri uri = new Uri(sequence.last_action.html_document.url);
                // Only the URL's host is kept as the domain, which is what later lookups match on.
                newwebsite.domain = uri.Host;
                newwebsite.loginuser = sequence.getLoginCredentialsJSON(false, true);
                
                // The icon is reused from the previous page when the domain is the same and that
                // page has one. Otherwise the page icon is read, and favicon_found records whether
                // it produced a non-empty value.
                if (webpage_last != null && webpage_last.domain == newwebsite.domain && webpage_last.icon != null && webpage_last.icon.Length > 0)
                {
                    newwebsite.icon = webpage_last.icon;
                }
                else
                {
                    favicon_found = false;
                    newwebsite.setIcon(webMacroInteraction.getPageIconImage());
                    if (newwebsite.icon != "" && newwebsite.icon != null)
                    {
                        favicon_found = true;
                    }
                }
                
                // A new website starts when the interaction's sequence is not the one this handler
                // holds, or when playing without a website. The handler adopts the sequence, drops
                // server_sequence, resets favicon_found and sends webSiteFound. Otherwise only
                // webPageLoaded is sent, and website keeps its earlier values except domain2 and
                // loginuser.
                if (sequence != this.sequence || (webMacroInteraction.browsingMode == WebMacroInteraction.BrowsingMode.Playing && website == null))
                {
                    favicon_found = false;
                    this.sequence = sequence;
                    this.server_sequence = null;
                    website = newwebsite;
                    
                    
                    string jsonString = this.jsonSerializer.Serialize(this.website);
                    guimanager.callGUIFunction("webSiteFound", jsonString);
                }
                else
                {
                    string jsonString = this.jsonSerializer.Serialize(newwebsite);
                    guimanager.callGUIFunction("webPageLoaded", jsonString);
                }
                // Always updated. saveImportSchema, loadImportSchema lookups and the icon reuse
                // above read its domain.
                webpage_last = newwebsite;

                // domain2 records the latest page's host, which can differ from website.domain
                // after navigating to another host.
                if(website != null && newwebsite != null)
                    website.domain2 = newwebsite.domain;

                if(newwebsite.loginuser != "")
                    website.loginuser = newwebsite.loginuser;
                    
            }
            else if (sequence.last_action.actionType == WebMacroAction.ActionTypes.ChangePasswordPage)
            {
                // Change-password and login pages send the same GUI call with the action value and
                // differ only in the log text. Frame loads are ignored, and any other action type
                // is sent to the action recorder as JSON.
                guimanager.callGUIFunction("webLogInPage", sequence.last_action.value);
                GUICommandHandler.getInstance().clickLog("ChangePasswordPage");
            }
            else if (sequence.last_action.actionType == WebMacroAction.ActionTypes.LoginPageLoaded)
            {
                guimanager.callGUIFunction("webLogInPage", sequence.last_action.value);
                GUICommandHandler.getInstance().clickLog("LoginPageLoaded");
            }
            else if (sequence.last_action.actionType == WebMacroAction.ActionTypes.FrameLoaded)
            {

            }
            else
            {
                var dic = sequence.last_action.getSequenceActionUserDic();
                string json = CBJSONSerializer.instance.Serialize(dic);
                guimanager.callGUIFunction("webactionRecorder", json);
                GUICommandHandler.getInstance().clickLog("WebAction: "+json);
            }
        }
        
        void webMacroInteraction_onReady(object sender, EventArgs e)
        {
            guimanager.callGUIFunction("webinteractionReady");
        }

        void updateWebTabs(object sender, EventArgs e)
        {
            // Sends the current list of browser tabs, serialized, to the GUI.
            guimanager.callGUIFunction("updateWebTabs", ser.Serialize(Program.form1.contoBrowser1.webMacroInteraction.webtabs));
        }

        /// <summary>
        /// Returns the locally cached public sequence text for a domain and sets seqid from the
        /// first matching row of the global "seqs" table. An empty or null domain returns "" at
        /// once, with no server request.
        /// </summary>
        private string getPublicSeqs(string domain, out string seqid, string webdocid = "", bool saveandrun = true)
        {
            seqid = "";
            if (domain == "" || domain == null)
                return "";
            string newseqid = "";
            string tabledocid = "";
            string res = "";
            var db = UsersData.getGlobalDBCommands("api.gbseq");
            var whereStr = new Dictionary<string, object>();
            whereStr.Add("domain", "\"" + domain + "\"");
            DataTable seqsTable = db.db.SelectWhere("seqs", whereStr);
            
            if (seqsTable != null && seqsTable.Rows.Count > 0)
            {
                foreach (DataRow tbl in seqsTable.Rows)
                {
                    object seqidObj = DataBase.getDataRowValue(tbl, "seqid");
                    newseqid = seqidObj == null ? "" : seqidObj.ToString();
                    tabledocid = DataBase.getDataRowValue(tbl, "docid").ToString();
                    break;
                }
                if (newseqid.Length > 0)
                {
                    try
                    {
                        // The cache file name is "sq.sqs" plus the seqid with '.' and ',' turned
                        // into '_' and spaces removed. For example, "1.2, 3" becomes "1_2_3". A
                        // missing file or any error clears the seqid, so the server is asked
                        // without one.
                        string path = newseqid.Replace(".", "_").Replace(",", "_").Replace(" ", "");
                        if (!System.IO.File.Exists(UsersData.getObjectFilePath("sq.sqs" + path)))
                        {
                            newseqid = "";
                        }
                        else
                            UsersData.loadData("sq.sqs" + path, out res);
                    }
                    catch
                    {
                        newseqid = "";
                    }
                }
                seqid = newseqid;
            }
            // The server is asked unless robot auto-download already has cached text. Outside
            // auto-download, the cached text is returned and a request is still sent, and its
            // reply arrives later through handleServerResponse.
            if (!robot_autodownloading || res.Length == 0)
            {
                var data = new Dictionary<string, object>();
                data["domain"] = domain;
                data["docid"] = webdocid;
                data["seqid"] = newseqid;
                data["seqtbldocid"] = tabledocid;
                data["saveandrun"] = saveandrun ? "1" : "0";
                server.sendCommand("getPublicSeqs", ser.Serialize(data), handleServerResponse);
            }

            return res;
        }

        /// <summary>
        /// Re-keys the stored sequences first, because changeSeqPasswords loads the old sign-in
        /// info from storage and would find the new one if save_sii ran first.
        /// </summary>
        public void changePassword(FFUser.signInInfo sii_new)
        {
            
            if (sii_new == null || sii_new.email == null || sii_new.email == "")
                return;

            changeSeqPasswords(sii_new);

            FFUser.save_sii(sii_new);

        }
        /// <summary>
        /// Returns early without stored old info or when the encrypted password is unchanged. For
        /// each moneywebsites row, the static keys are set to the old values to read the site and
        /// to the new values to save it. A site whose save throws keeps its old encryption. The
        /// keys are left on the new values, and because they are static, every sequence read
        /// elsewhere uses them too.
        /// </summary>
        public void changeSeqPasswords(FFUser.signInInfo sii_new, FFUser.signInInfo sii_old = null)
        {
            {
                if (sii_new == null || sii_new.email == null || sii_new.email == "")
                    return;
                if (sii_old == null)
                    sii_old = FFUser.load_sii(sii_new.email);

                if (sii_old == null || sii_old.encpass == sii_new.encpass)
                    return;

                Dictionary<string, object> order = null;
                DataBaseCommands dbc = UsersData.getDBCommands(sii_old.encemail);
                websTable = dbc.db.SelectAll("moneywebsites", ref order);
                if (websTable != null)
                {
                    for (int i = 0; i < websTable.Rows.Count; i++)
                    {
                        WebMacroSequence.crpkey = sii_old.encemail;
                        WebMacroHTMLElement.crpkey = sii_old.encpass;
                        var web = new MoneyWebSite(websTable.Rows[i], sii_old);
                        try
                        {
                            WebMacroSequence.crpkey = sii_new.encemail;
                            WebMacroHTMLElement.crpkey = sii_new.encpass;
                            web.save(sii_new);
                        }
                        catch
                        {
                        }

                    }
                }
                WebMacroSequence.crpkey = sii_new.encemail;
                WebMacroHTMLElement.crpkey = sii_new.encpass;
            }
        }

        /// <summary>
        /// Clears the passwords in every stored site's sequence and saves each site with the
        /// current sii. There is no try, so one exception stops the remaining sites.
        /// </summary>
        private void deleteSequencePasswords()
        {
            Dictionary<string, object> order = null;
            DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
            websTable = dbc.db.SelectAll("moneywebsites", ref order);
            if (websTable == null)
                return;
            for (int i = 0; i < websTable.Rows.Count; i++)
            {
                var web = new MoneyWebSite(websTable.Rows[i], sii);
                web.sequence.deletePasswords();
                web.save(sii);
            }
        }

        /// <summary>
        /// Builds the main window title from the userPlan row labelled "plan", whose value is a
        /// JSON object.
        /// </summary>
        public void setTitle()
        {
            string uname = "";
            string plan = "";
            string v = " 3.1.2.2 ";
            string trialexp = "standard";
            if (sii != null)
            {
                uname = " - " + sii.email;
                try
                {
                    // Plan text: a name starting with "free" or equal to "plus" picks its own
                    // text, and anything else keeps "Standard". An exception before the assignment
                    // leaves plan as "".
                    string plan_name = "Standard";
                    var where = new Dictionary<string, object>();
                    where.Add("label", "plan");
                    DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
                    DataTable ptable = dbc.db.SelectWhere("userPlan", where);
                    if (ptable != null && ptable.Rows.Count > 0)
                    {
                        if (ptable.Rows[0]["value"] != null && ptable.Rows[0]["value"] != "")
                        {
                            Dictionary<string, string> planj = jsonSerializer.Deserialize<Dictionary<string, string>>(ptable.Rows[0]["value"].ToString());
                            if (planj != null && planj.ContainsKey("name"))
                            {
                                if (planj["name"].StartsWith("free"))
                                    plan_name = " Plus Free";
                                else if (planj["name"] == "plus")
                                    plan_name = " Plus";
                            }
                            // Any trialexp_type other than "standard" selects the second format,
                            // which omits the plan text.
                            if (planj != null && planj.ContainsKey("trialexp_type"))
                            {
                                if (planj["trialexp_type"] == "standard")
                                    trialexp = "standard";
                                else
                                    trialexp = "nofeature";
                            }
                        }

                    }
                    plan = plan_name;
                }
                catch (Exception e1)
                {

                }
            }

            var st = "";
            if(trialexp == "standard")
                st = String.Format("Renvavik Money {0}{1}", plan, v);
            else
                st = String.Format("Renvavik Money {1}", plan, v);
            // The email is appended only when someone is signed in.
            st += uname;
            
            Program.form1.Text = st;
        }

        /// <summary>
        /// Optionally replaces sii, then returns if there is still none. The static keys are set
        /// before anything reads sequences. Currency data, optimisation, saving under "lu" (when
        /// saveLastUser is true) and the repair from the temp table then run in that order.
        /// </summary>
        public void initUser(FFUser.signInInfo _sii = null, bool saveLastUser = true)
        {
            if (_sii != null)
                sii = _sii;
            if (sii == null)
                return;
            WebMacroHTMLElement.crpkey = sii.encpass;
            WebMacroSequence.crpkey = sii.encemail;
            DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
            CurrencyHandler.init(dbc);
            DBOptimizer.optimizeUserData(sii);

            if (saveLastUser)
                UsersData.saveData("lu", ser.Serialize(sii));

            DBOptimizer.repairDBFromTempTable(sii);
        }

        /// <summary>
        /// Inserts or updates a wrapperschemes row keyed by header row text and by webpage_last's
        /// domain, or "file" when there is no domain. Errors are only logged.
        /// </summary>
        private void saveImportSchema(WrapperFinancialTable schema)
        {
            try
            {
                DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
                var whereStr = new Dictionary<string, object>();
                whereStr.Add("headerRowString", "\"" + schema.headerRowString + "\"");
                if (webpage_last != null && webpage_last.domain != "")
                {
                    whereStr.Add("domain", "\"" + webpage_last.domain + "\"");
                }
                else
                    whereStr.Add("domain", "\"file\"");

                DataTable schemestbl = dbc.db.SelectWhere("wrapperschemes", whereStr);

                // Rows are detached so the stored JSON holds only the table description, then
                // restored on the caller's object.
                var rows = schema.rows;
                schema.rows = null;
                string schstr = jsonSerializer.Serialize(schema);
                schema.rows = rows;
                // A new row starts at hits "0". For an existing row, hits rises only when the
                // stored schema text equals the new text and a hits column exists. For example,
                // "4" with identical text becomes "5", and different text resets it to "0".
                if (schemestbl == null || schemestbl.Rows.Count == 0)
                {
                    whereStr.Add("schema", schstr);
                    whereStr.Add("hits", "0");
                    dbc.insert("wrapperschemes", ref whereStr);
                }
                else
                {
                    whereStr.Add("schema", schstr);
                    string docid = schemestbl.Rows[0]["docid"].ToString();
                    whereStr.Add("docid", docid);

                    int hits = 0;
                    if (schemestbl.Columns.Contains("hits") && schemestbl.Rows[0]["schema"].ToString() == schstr)
                    {
                        int.TryParse(schemestbl.Rows[0]["hits"].ToString(), out hits);
                        hits++;
                    }

                    whereStr.Add("hits", hits.ToString());
                    dbc.update("wrapperschemes", ref whereStr);
                }
            }
            catch (System.Exception excp)
            {
                ErrorLogger.logError("saveImportSchema", "saveImportSchema error", excp, null);
            }
            

        }
        /// <summary>
        /// Returns the schema saved for a header row, optionally limited to one domain, or null
        /// when nothing is found or on error.
        /// </summary>
        private WrapperFinancialTable loadImportSchema(string headerRowString, string domain = "")
        {
            try
            {
                DataBaseCommands dbc = UsersData.getDBCommands(sii.encemail);
                var whereStr = new Dictionary<string, object>();
                whereStr.Add("headerRowString", "\"" + headerRowString + "\"");
                if (domain != "")
                {
                    whereStr.Add("domain", "\"" + domain + "\"");
                }

                DataTable schemestbl = dbc.db.SelectWhere("wrapperschemes", whereStr);

                if (schemestbl == null || schemestbl.Rows.Count == 0)
                    return null;
                // Scans from the last row backwards, so the last matching row whose schema is not
                // null wins.
                for (int i = schemestbl.Rows.Count - 1; i >= 0; i--)
                {
                    if (schemestbl.Rows[i]["schema"] != null)
                    {
                        var filt = jsonSerializer.Deserialize<WrapperFinancialTable>(schemestbl.Rows[i]["schema"].ToString());
                        return filt;
                    }
                }
                return null;
            }
            catch (System.Exception excp)
            {
                ErrorLogger.logError("loadImportSchema", "loadImportSchema error", excp, null);
                return null;
            }
            

        }
        public bool sendMail(FFMailMessage mail)
        {
            // Returns whatever sendCommand reports. The reply goes to handleServerResponse with
            // resp_num.
            return server.sendCommand("sendMail", ser.Serialize(mail), handleServerResponse, resp_num);
        }


        public static void UpdateUserLanguage(DataBaseCommands dbc)
        {
            // Stores the two-letter ISO code of the current culture, for example "en" under en-US.
            var lan=System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            GUICommandHandler.UpdateUserSetting(dbc, "language", lan, false, false);
        }

        public static string getMachineID()
        {
            // Reads the "fr" entry. When it is JSON with a "ts" key, that value is returned.
            // Otherwise the loaded text itself is returned, which is "" when nothing was stored.
            string res = "";
            UsersData.loadData("fr", out res);

            if (res != "")
            {
                var obj = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(res);
                if (obj.ContainsKey("ts"))
                    res = obj["ts"];
            }
            
            return res;
        }
        /// <summary>
        /// Asks the country service (setting CountryServiceUrl, by default the public ip-api.com) for
        /// the country. The static countryCode field is set in lower case as a side effect. Any
        /// failure returns "" and leaves countryCode unchanged.
        /// </summary>
        public static string GetCountry()
        {
            string country = "";
            try
            {
                WebClient client = new WebClient();
                string url = System.Configuration.ConfigurationManager.AppSettings["CountryServiceUrl"] ?? "http://ip-api.com/json";
                string t = client.DownloadString(url);
                // country is assigned before countryCode, so a reply that has "country" but lacks
                // "countryCode" still returns the name and leaves countryCode unchanged.
                var json2 = ser.Deserialize<Dictionary<string,object>>(t);
                country = json2["country"].ToString();
                countryCode = json2["countryCode"].ToString().ToLower();

            }
            catch (Exception e)
            {
            }

            return country;
        }

        /// <summary>
        /// Sends the given sites to the server with "shareweb". Each dictionary is changed in
        /// place, and allsites holds the same objects. Exceptions anywhere are swallowed, and then
        /// nothing is sent.
        /// </summary>
        public void shareSites(List<Dictionary<string, object>> sharedsites, FFUser.signInInfo _sii)
        {
            try
            {
                var allsites = new List<Dictionary<string, object>>();
                foreach (var sharedsite in sharedsites)
                {
                    allsites.Add(sharedsite);

                    bool isPublic = true;
                    // bool.TryParse sets its output to false on failure, so an unreadable isPublic
                    // counts as private. A missing key throws and ends the whole call.
                    bool.TryParse(sharedsite["isPublic"].ToString(), out isPublic);
                    if (!isPublic)
                    {
                        // Private sites that the server has not already set get their sequence
                        // text attached. With an empty docid it comes from the dictionary's own
                        // "sequence". Otherwise it is read from the "sequences" table by docid,
                        // and the site is skipped there if no row matches.
                        if (!sharedsite.ContainsKey("srvsetseq") || Convert.ToString(sharedsite["srvsetseq"]) != "True")
                        {
                            DataBaseCommands dbc = UsersData.getDBCommands(_sii.encemail);
                            var whereStr = new Dictionary<string, object>();
                            WebMacroSequence seq = null;
                            if (Convert.ToString(sharedsite["docid"]) == "" || sharedsite["docid"] == null)
                            {
                                try
                                {
                                    if (sharedsite.ContainsKey("sequence") && sharedsite["sequence"] != null)
                                    {
                                        seq = new WebMacroSequence(Convert.ToString(sharedsite["sequence"]), true);
                                    }
                                }
                                catch
                                {
                                }
                            }

                            if (seq == null)
                            {
                                whereStr.Add("docid", sharedsite["docid"]);
                                DataTable sqtable = dbc.db.SelectWhere("sequences", whereStr);
                                if (sqtable == null || sqtable.Rows.Count == 0)
                                    continue;
                                seq = new WebMacroSequence(Convert.ToString(DataBase.getDataRowValue(sqtable.Rows[0], "sequence")), true);
                            }

                            if (!sharedsite.ContainsKey("sequence"))
                                sharedsite.Add("sequence", "");

                            // A copy of the sequence is serialized, so the loaded sequence object
                            // itself is not changed.
                            sharedsite["sequence"] = seq.getCopy().getSaveString(true, true);
                        }
                    }


                    if (sharedsite.ContainsKey("loginuser") && sharedsite["loginuser"] != null)
                    {
                        // The login field list is parsed, each value blanked, and the list is
                        // written back as JSON.
                        var usrs = ser.Deserialize<List<Dictionary<string,object>>>(sharedsite["loginuser"].ToString());
                        foreach(var usr in usrs)
                        {
                            if(usr.ContainsKey("value"))
                                usr["value"] = "";//do not share username and password
                        }
                        sharedsite["loginuser"] = ser.Serialize(usrs);
                    }

                    sharedsite["user"] = _sii.email;
                    sharedsite["icon"] = "";

                    // A play log is compressed before sending. A missing or null log becomes "".
                    if (sharedsite.ContainsKey("playLog") && sharedsite["playLog"] != null)
                    {
                        sharedsite["playLog"] = CompressString.StringCompressor.CompressString(sharedsite["playLog"].ToString());
                    }
                    else
                    {
                        sharedsite["playLog"] = "";
                    }

                    // Download status and its date come from the site's dwnstatus JSON. Any
                    // failure leaves both as "".
                    string status = "";
                    string statusdt = "";
                    try
                    {
                        var dwnstatus = CBJSONSerializer.instance.Deserialize<Dictionary<string, string>>(sharedsite["dwnstatus"].ToString());
                        status = dwnstatus["status"];
                        statusdt = dwnstatus["dt"];
                    }
                    catch (Exception e1)
                    {
                    }
                    sharedsite["user"] = _sii.email;
                    sharedsite["statusdt"] = statusdt;
                    sharedsite["status"] = status;
                    sharedsite["acctypes"] = "";
                    sharedsite["ver"] = "3.1.2.2 ";
                }
                // Sends only when at least one site was given, with -1 passed as the response
                // number.
                if (allsites.Count > 0)
                {
                    string sharedsitesstr2 = ser.Serialize(allsites);
                    server.sendCommand("shareweb", sharedsitesstr2, handleServerResponse, -1);
                }
            }
            catch(Exception e1) {
            }
        }
    }
}
