/*
 * Finds transaction tables in a loaded HTML page or in supplied raw rows, turns them into
 * WrapperFinancialTable objects and pairs each with a saved schema from wrapperSchemas.
 * addFinancialData_Search gathers candidate elements, reads each as an HTML table or as nested div
 * rows, and keeps those that pass isFinancialTable. Kept tables, split into sub-tables where
 * present, go into dataTables; their element goes into htmlTables at the same time, so the two
 * lists stay aligned. Search and FromRawRows then call match_schemas_to_dataTables, which scores
 * unmatched tables against the schemas and calls setDefinedDate to spread one known date format to
 * every table. Custom attributes written on page elements ("wrapped", "wrapped_nf",
 * "firstDataRow", "amounts") persist between calls, so elements already handled are passed over
 * next time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using mshtml;
using System.Data.SQLite;
using Microsoft.CSharp;
using Microsoft.CSharp.RuntimeBinder;
using Talremex.DataExtraction.Wrapper;

namespace Talremex.DataExtraction.Web
{
    public partial class WebWrapper
    {
        /// <summary>
        /// Builds one table by walking every element of the page in document order and reading CSS
        /// class names, but only when the page URL contains one specific host string; on any other
        /// page no rows are made and it returns false. Rows, cells and the containing list element
        /// are picked out by exact class-name tests, so any change in the page markup stops rows
        /// from being found. The rewrap and searchHidden parameters are not read here.
        /// </summary>
        private bool addFinancialData_PredefinedTable(HTMLDocument document, bool rewrap = false, string acctype = "", bool searchHidden = false)
        {
            bool found = false;
            string url = document.url;

            WrapperFinancialTable table = new Talremex.DataExtraction.Wrapper.WrapperFinancialTable();
            WrapperTableRow row = null;
            WrapperTableCell cell = null;
            IHTMLElement tableElement = null;
            string dt = "";

            // The schema is built by hand: column 0 is the transaction date, 1 the description and
            // 2 the debit amount, matching the order in which cells are appended below.
            if (url.Contains("bnz.co.nz"))
            {
                WrapperFinancialTable schema = new WrapperFinancialTable();
                // The "ca" account type set here is replaced by the acctype argument once rows are
                // found.
                table.accountType = "ca";
                table.subType = "ch";
                table.schema = schema;
                schema.accountType = "ca";
                schema.subType = "ch";
                schema.sf.transactionDate = 0;
                schema.sf.description = 1;
                schema.sf.debit = 2;
                string directDebit = "";
                string lastClassName = "";

                foreach (IHTMLElement ele in document.all)
                {
                    // Hidden elements are skipped one by one, but their visible descendants are
                    // still visited because document.all is flat.
                    if (FFHTML.isHidden(ele))
                        continue;
                    dynamic cls = ele.getAttribute("className");
                    if (cls != null)
                    {
                        string classname = cls.ToString();
                        // Only the first banner whose text starts with the direct-debit phrase is
                        // kept, because directDebit stops being empty once it is set; the same
                        // text and element become billing date 0 on both schema and table.
                        if ((directDebit.Length == 0) && (classname == "cc-banner-state") && (ele.innerText != null) && ele.innerText.StartsWith("Direct debit for full payment"))
                        {
                            directDebit = ele.innerText;
                            schema.billingDates = new List<WebData>();
                            schema.billingdate_wmHtmlElem = new WebMacroHTMLElement(ele);
                            schema.billingDates.Add(new WebData(directDebit, ele));
                            schema.billingDateNum = "0";

                            table.billingDates = new List<WebData>();
                            table.billingdate_wmHtmlElem = new WebMacroHTMLElement(ele);
                            table.billingDates.Add(new WebData(directDebit, ele));
                            table.billingDateNum = "0";
                        }

                        // A transaction-class element opens a new row only when there is no open
                        // row or the open row already has cells, so an empty row is reused rather
                        // than left blank in the table.
                        if (classname.StartsWith("item-row transaction js-transaction"))
                        {
                            if ((row == null) || (row.cells.Count > 0))
                            {
                                row = new WrapperTableRow();
                                table.rows.Add(row);
                            }
                        }
                        else if ((tableElement == null) && (classname == "transaction-list-wrapper list-wrapper js-scrolling-list js-transaction-list-wrapper"))
                        {
                            tableElement = ele;
                        }
                        else if (row != null)
                        {
                            // Cell tests run only while a row is open; elements between a balance
                            // and the next transaction row are ignored.
                            if (classname == "date")
                            {
                                // The machine-readable data-date attribute is preferred, and the
                                // visible text is used only when that attribute is empty.
                                dt = ele.getAttribute("data-date");
                                if (dt == "")
                                {
                                    dt = ele.innerText;
                                }
                                cell = new WrapperTableCell(dt);
                                row.cells.Add(cell);
                            }
                            else if ((classname.Contains("js-text-description text-description")) || ((lastClassName == "amount-info") && (classname.StartsWith("amount transaction-list-amount"))))
                            {
                                cell = new WrapperTableCell(ele);
                                row.cells.Add(cell);
                            }
                            else if ((classname == "balance negative") || (classname == "balance positive"))
                            {
                                if (acctype != "cc")
                                {
                                    cell = new WrapperTableCell(ele);
                                    row.cells.Add(cell);
                                }
                                row = null;
                            }
                        }

                        lastClassName = classname;
                    }
                }
            }

            // An empty table means either that the host did not match or that no transaction rows
            // were present.
            if (table.rows.Count > 0)
            {
                table.accountType = acctype;
                table.wmHtmlElem = new WebMacroHTMLElement(tableElement);

                // The element is marked "wrapped" before the financial test, so a later search
                // skips it whether or not the test passes.
                FFHTML.setAttribute(tableElement, "wrapped", "true");

                if (table.isFinancialTable(FFHTML.getAttribute(tableElement, "nosplit") == "true", 1))
                {
                    htmlTables.Add(tableElement);
                    dataTables.Add(table);
                    found = true;

                    // Once accepted, the table gets its schema fields filled automatically and the
                    // date format is shared across tables. Its schema takes the account ID of the
                    // first saved schema.
                    table.findSchemaAuto();
                    setDefinedDate();
                    table.schema.accountID = wrapperSchemas[0].accountID;
                }
            }

            return found;
        }

        /// <summary>
        /// Scans the page for tables of transactions, adds each financial one to dataTables and
        /// htmlTables, and returns true if any table or billing amount was added. The rewrap
        /// parameter is not read here.
        /// </summary>
        private bool addFinancialData_Search(HTMLDocument document, bool rewrap = false, string acctype = "", bool searchHidden = false, bool _nosplit = false)
        {
            bool found = false;
            if (document == null)
                return found;

            // Highlighting from earlier searches is cleared first, with -1 passed to
            // clearHighLightFinancialData.
            clearHighLightFinancialData(-1);

            // With no account type given, the first saved schema's type is used. This choice
            // decides the "ca"/"cc" div re-read below and the billing-amount step at the end.
            if ((acctype == "") && (wrapperSchemas.Count > 0))
            {
                acctype = wrapperSchemas[0].accountType;
            }

            List<IHTMLElement> tableElements = new List<IHTMLElement>(100);
            tableElements.Clear();

            if (document.body != null)
            {
                // search tables
                getTableElementsTable(document.body, ref tableElements, searchHidden);
                getTableElementsNonTable(document.body, ref tableElements, searchHidden);
            }

            int index = -1;
            bool amountsMatched = false;
            foreach (IHTMLElement ele in tableElements)
            {
                index++;
                string tagName = ele.tagName.ToLower();

                // Unlike the collector, this test also walks up through ancestors, so an element
                // inside a hidden parent is skipped too.
                if ((!searchHidden) && FFHTML.isHiddenRecurseUp(ele))
                    continue;

                // "wrapped" marks elements already turned into tables and "wrapped_nf" marks
                // elements already found not to be financial; both are set at the end of this
                // loop, so repeat calls only look at new page content.
                if (FFHTML.getAttribute(ele, "wrapped") == "true")
                    continue;

                if (FFHTML.getAttribute(ele, "wrapped_nf") == "true")
                    continue;

                bool isFinancial = false;
                WrapperFinancialTable wrapperTable_FC = null;
                if (tagName == "table")
                {
                    // The nosplit flag comes from a "nosplit" attribute on the element or from the
                    // caller's _nosplit argument. The second argument to isFinancialTable is 2
                    // here, while the predefined-table path uses 1.
                    wrapperTable_FC = new WrapperFinancialTable(getComplexTable((IHTMLTable)ele));
                    bool nosplit = (FFHTML.getAttribute(ele, "nosplit") == "true") || _nosplit;
                    isFinancial = ((wrapperTable_FC != null) && wrapperTable_FC.isFinancialTable(nosplit, 2));
                    if ((isFinancial) && (wrapperTable_FC != null))
                    {
                        // For current or credit-card accounts, a table whose signature has no 'D'
                        // column is read a second time from its div structure. The div reading
                        // replaces the first only if it also passes the financial test; otherwise
                        // the first reading is kept.
                        if (((acctype == "ca") || (acctype == "cc")) && (!wrapperTable_FC.tableSignature.Contains('D')))
                        {
                            WrapperFinancialTable wrapperTable_FC_from_div = new WrapperFinancialTable(getComplexTableFromDivs(ele, true));
                            nosplit = (FFHTML.getAttribute(ele, "nosplit") == "true") || _nosplit;
                            if ((wrapperTable_FC_from_div != null) && (wrapperTable_FC_from_div.isFinancialTable(nosplit, 2)))
                            {
                                wrapperTable_FC = wrapperTable_FC_from_div;
                            }
                        }
                    }
                }
                // A table element that failed, and any non-table candidate, gets one more try read
                // as div rows. A null result drops the element without marking it "wrapped_nf", so
                // it will be tried again on the next call.
                if (!isFinancial)
                {
                    WrapperTable wrapperTable_full = getComplexTableFromDivs(ele);
                    if (wrapperTable_full == null)
                        continue;
                    wrapperTable_FC = new WrapperFinancialTable(wrapperTable_full);
                    bool nosplit = (FFHTML.getAttribute(ele, "nosplit") == "true") || _nosplit;
                    isFinancial = ((wrapperTable_FC != null) && wrapperTable_FC.isFinancialTable(nosplit, 2));
                }

                if (wrapperTable_FC != null)
                {
                    wrapperTable_FC.accountType = acctype;
                }
                if (isFinancial)
                {
                    // A table with no sub-tables is handled as a single sub-table of itself.
                    // Sub-tables with no data rows are skipped.
                    List<WrapperFinancialTable> subTables = wrapperTable_FC.subTables;
                    if (subTables.Count == 0)
                        subTables.Add(wrapperTable_FC);

                    foreach (WrapperFinancialTable subTable_FC in subTables)
                    {
                        if (subTable_FC.dataRowsCount == 0)
                            continue;

                        int rindex = -1;
                        bool firstDataRow = false;

                        // The page row found at firstDataRowIndexInHtml is tagged "firstDataRow".
                        // If that tag was already present, an earlier sub-table or call has
                        // claimed this data, so the new sub-table is given status "skip" but is
                        // still added to dataTables.
                        if (tagName == "table")
                        {
                            foreach (IHTMLTableRow row in ((IHTMLTable)(ele)).rows)
                            {
                                rindex++;
                                if (rindex >= subTable_FC.firstDataRowIndexInHtml)
                                {
                                    if (FFHTML.getAttribute((IHTMLElement)row, "firstDataRow") == "true")
                                        firstDataRow = true;
                                    FFHTML.setAttribute((IHTMLElement)row, "firstDataRow", "true");
                                    break;
                                }
                            }
                        }
                        else
                        {
                            foreach (dynamic row in ele.children)
                            {
                                IHTMLElement rowElement = (IHTMLElement)row;
                                rindex++;
                                if (rindex >= subTable_FC.firstDataRowIndexInHtml)
                                {
                                    if (FFHTML.getAttribute(rowElement, "firstDataRow") == "true")
                                        firstDataRow = true;
                                    FFHTML.setAttribute(rowElement, "firstDataRow", "true");
                                    break;
                                }
                            }
                        }

                        if (firstDataRow)
                            subTable_FC.status = "skip";

                        subTable_FC.accountType = acctype;
                        subTable_FC.findSchemaAuto();

                        // dataTables and htmlTables grow together, one entry per sub-table. An
                        // element split into several sub-tables therefore appears in htmlTables
                        // once for each of them.
                        dataTables.Add(subTable_FC);
                        htmlTables.Add(ele);

                        subTable_FC.wmHtmlElem = new WebMacroHTMLElement(ele);
                        found = true;

                        // For tables with one or two data rows, rows are tagged "amounts": the two
                        // page rows starting at the first data row, plus any later row whose
                        // parsed row is not a DataRow. Example: with the first data row at index
                        // 3, rows 3 and 4 are always tagged. The page row index is also used as
                        // the index into subTable_FC.rows.
                        if (subTable_FC.dataRowsCount < 3)
                        {
                            rindex = -1;
                            if (tagName == "table")
                            {
                                foreach (IHTMLTableRow row in ((IHTMLTable)(ele)).rows)
                                {
                                    rindex++;
                                    if (rindex >= subTable_FC.firstDataRowIndexInHtml)
                                    {
                                        if ((rindex < subTable_FC.firstDataRowIndexInHtml + 2) || ((rindex < subTable_FC.rows.Count) && (subTable_FC.rows[rindex].rowType != WrapperTableRow.RowType.DataRow)))
                                        {
                                            FFHTML.setAttribute((IHTMLElement)row, "amounts", "true");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                foreach (dynamic row in ele.children)
                                {
                                    IHTMLElement row_he = (IHTMLElement)row;
                                    rindex++;
                                    if (rindex >= subTable_FC.firstDataRowIndexInHtml)
                                    {
                                        if ((rindex < subTable_FC.firstDataRowIndexInHtml + 2) || ((rindex < subTable_FC.rows.Count) && (subTable_FC.rows[rindex].rowType != WrapperTableRow.RowType.DataRow)))
                                        {
                                            FFHTML.setAttribute(row_he, "amounts", "true");
                                        }
                                    }
                                }
                            }
                        }
                    }

                    FFHTML.setAttribute(ele, "wrapped", "true");
                    // Only the first financial element passes the document to the matcher, which
                    // lets it build tables for amount-only schemas once per search. Later elements
                    // pass null, so those tables are not built again.
                    found |= match_schemas_to_dataTables(amountsMatched ? null : document);
                    amountsMatched = true;
                }
                else
                {
                    FFHTML.setAttribute(ele, "wrapped_nf", "true");
                }
            }
            // With no saved schemas, and an account that is not a credit card or multi-account,
            // loose amounts from the document are collected as a table of their
            // own.
            if ((wrapperSchemas.Count == 0) && ((acctype != "cc") && (acctype != "multiacc")))
            {
                // find billing amounts only
                WrapperFinancialTable wrapperTable_amounts = new WrapperFinancialTable();
                wrapperTable_amounts.billingAmounts = new List<WebData>();
                wrapperTable_amounts.getDocumentAmounts(document, ref wrapperTable_amounts.billingAmounts);
                if (wrapperTable_amounts.billingAmounts.Count > 0)
                {
                    dataTables.Add(wrapperTable_amounts);
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Builds a table from rows given as maps from a column number string ("0", "1", ...) to
        /// cell text. The table goes through the same financial test and schema matching as page
        /// tables, but no document is passed, so amount-only schemas are not tried.
        /// </summary>
        public bool addFinancialData_FromRawRows(List<Dictionary<string, string>> rawRows, string acctype = "")
        {
            bool found = false;

            if ((acctype == "") && (wrapperSchemas.Count > 0))
            {
                acctype = wrapperSchemas[0].accountType;
            }

            int colN = 0;
            int rowcount = -1;
            foreach (Dictionary<string, string> row in rawRows)
            {
                // rowcount starts at -1 and is compared before it is incremented, so the loop
                // breaks on the 18th row; column numbers are taken from the first 17 rows only.
                // Keys that are not integers are ignored.
                if (rowcount++ > 15)
                    break;
                if (row.Count == 0)
                    continue;
                int i;
                foreach (string key in row.Keys)
                {
                    if ((int.TryParse(key, out i)) && (i > colN))
                        colN = i;
                }
            }

            WrapperFinancialTable wrapperTable = new WrapperFinancialTable();
            foreach (Dictionary<string, string> row in rawRows)
            {
                WrapperTableRow wrapperRow = new WrapperTableRow();
                wrapperTable.rows.Add(wrapperRow);

                // Every row gets colN + 1 cells, with blanks for missing keys. Example: keys "0"
                // and "2" give colN 2 and cells [v0, "", v2]. A key above colN that appears only
                // after row 17 is dropped.
                for (int i = 0; i <= colN; i++)
                {
                    string cs = i.ToString();
                    string cell = (row.ContainsKey(cs)) ? row[cs] : "";
                    wrapperRow.addCell(new WrapperTableCell(cell));
                }
            }
            // nosplit is always true for raw rows.
            if (wrapperTable.isFinancialTable(true, 2))
            {
                List<WrapperFinancialTable> subTables = wrapperTable.subTables;
                if (subTables.Count == 0)
                    subTables.Add(wrapperTable);

                foreach (WrapperFinancialTable subTable in subTables)
                {
                    if (subTable.dataRowsCount == 0)
                        continue;

                    subTable.accountType = acctype;
                    subTable.findSchemaAuto();

                    dataTables.Add(subTable);
                    found = true;
                }
            }

            found |= match_schemas_to_dataTables();

            return found;
        }

        /// <summary>
        /// Gives each unmatched, non-skipped table in dataTables the best-fitting saved schema,
        /// then marks every table still without a schema as "skip". It returns true only when
        /// amount-only tables were added from the document.
        /// </summary>
        bool match_schemas_to_dataTables(HTMLDocument document = null) 
        {
            bool found = false;
            if ((wrapperSchemas != null) && (wrapperSchemas.Count > 0))
            {
                if (document != null)
                {
                    int i = 0;
                    foreach (WrapperFinancialTable schema in wrapperSchemas)
                    {
                        i++;
                        // Schema IDs count down from the list end. With three schemas, the IDs are
                        // "2", "1" and "0" in list order.
                        schema.schemaID = (wrapperSchemas.Count - i).ToString();
                        int scn = (schema.columns == null) ? 0 : schema.columns.Count;

                        // A schema with an empty header string whose balance column index is not
                        // below its column count has no usable table columns. For such a schema, a
                        // single amount is read from the document instead, and a table holding it
                        // is added only when that amount is a number.
                        if (schema.headerRowString == "" && schema.sf.balance >= scn)
                        {
                            WrapperFinancialTable table = new WrapperFinancialTable();
                            table.billingAmounts = new List<WebData>();
                            table.schema = schema;
                            WrapperNumber amount = null;
                            amount = table.getAmount(document);
                            if (amount != null && !amount.isNumber)
                                amount = null;

                            if (amount != null)
                            {
                                dataTables.Add(table);
                                found = true;
                            }
                        }
                    }
                }

                int index = -1;
                int sch_count = 0;
                foreach (WrapperFinancialTable table in dataTables)
                {
                    index++;
                    int sindex = -1;
                    if ((table.schema == null) && (table.status != "skip"))  // schema null => not matched yet
                    {
                        foreach (WrapperTableRow row in table.rows)
                        {
                            bool fullyWrapped = false;
                            // A row whose element is already marked "wrapped" makes the whole
                            // table "skip". Matching below still runs for this table in the same
                            // pass.
                            if ((table.rows.Count > 0) && (FFHTML.getAttribute((IHTMLElement)row.getHtmlElement(), "wrapped") == "true"))
                            {
                                // looks like wrapped
                                fullyWrapped = true;
                                table.status = "skip";
                                break;
                            }
                            if (fullyWrapped)
                            {
                                table.status = "skip";
                            }
                        }

                        WrapperFinancialTable matching = null;
                        int lastScore = 0;
                        foreach (WrapperFinancialTable schema in wrapperSchemas)
                        {
                            sindex++;
                            // A schema is a candidate only if its 'D' sits at the same position in
                            // both signatures (or both lack one), and, if the schema signature has
                            // a 'T', the table signature has one too.
                            if ((((schema.tableSignature.IndexOf('D') == table.tableSignature.IndexOf('D')) &&
                                (   ((schema.tableSignature.IndexOf('T') < 0) || (table.tableSignature.IndexOf('T') >= 0))   )
                                )))
                            {
                                // A direct match is the same schema object, or an equal header
                                // string (or, without a header row, an equal signature) for a
                                // different account ID. A direct match scores twice the signature
                                // length plus one: a 4-character signature gives 9, which a
                                // field-by-field candidate must beat.
                                if (    (schema == table.schema) || 
                                        ((((schema.headerRow != null) && (schema.headerRowString == table.headerRowString)) || ((schema.headerRow == null) && (schema.tableSignature == table.tableSignature))) && (table.accountID != schema.accountID))
                                    )
                                {
                                    sch_count++;
                                    // Among several direct matches the first one is kept, unless a
                                    // later schema sits at the same list position as this table.
                                    if ((matching == null) || (index == sindex))
                                    {
                                        matching = schema;
                                        lastScore = schema.tableSignature.Length * 2 + 1;
                                    }
                                }
                                else
                                {
                                    // Once any direct match has been counted, "ca" schemas are no
                                    // longer scored field by field. sch_count is not reset between
                                    // tables, so this holds for all later tables in the pass.
                                    if ((schema.accountType == "ca") && (sch_count > 0))
                                        continue;
                                    // The schema's field map is round-tripped through JSON into a
                                    // name-to-column dictionary, so each field can be checked
                                    // without naming it.
                                    CBJSONSerializer ser = new CBJSONSerializer();
                                    string json = ser.Serialize(schema.sf);
                                    Dictionary<string, int> newSF = ser.Deserialize<Dictionary<string, int>>(json);
                                    bool isMatch = true;
                                    int score = 0;
                                    int len = schema.getColumnsSignature().Length;
                                    foreach (KeyValuePair<string, int> kvp in newSF)
                                    {
                                        int colIndex = kvp.Value; 
                                        // Fields with a negative column, or one past the end of
                                        // the schema's column signature, are skipped and add
                                        // nothing to the score.
                                        if ((colIndex < 0) || (colIndex >= len))
                                            continue;
                                        // A field first tries to find its column by header name.
                                        // If that fails, it falls back to an equal data-type
                                        // character at the same position, then to the schema
                                        // header cell being absent or blank. Any other field rules
                                        // the schema out.
                                        int new_index = schema.rematchColumnNumberByName(colIndex, table.headerRow);
                                        if (new_index < 0)
                                        {
                                            // attempt column match by datatype match
                                            if ((colIndex < table.tableSignature.Length) && ((table.tableSignature[colIndex] == schema.tableSignature[colIndex])))
                                            {
                                                new_index = colIndex;
                                            }

                                            // attempt column match by header blank
                                            else if (((schema.headerRow != null) && (schema.headerRow.cells.Count <= kvp.Value)) || ((schema.headerRow != null) && (schema.headerRow.cells[kvp.Value].text.Length == 0)))
                                            {
                                                // schema header row blank   
                                                new_index = kvp.Value;
                                            }

                                            else
                                            {
                                                isMatch = false;
                                                break;
                                            }
                                        }
                                        // A field that stays at its original column scores 2 and a
                                        // moved one scores 1. Example: three fields, two unmoved
                                        // and one moved, score 5.
                                        if (new_index == kvp.Value)
                                            score += 2;
                                        else
                                            score++;
                                    }

                                    if (isMatch && (score > lastScore))
                                    {
                                        matching = schema;
                                        lastScore = score;
                                    }
                                }
                            }
                        }
                        // The schema's account ID is copied only to a table without an external
                        // account ID.
                        if ((matching != null) && (table.accExtId == ""))
                        {
                            table.accountID = matching.accountID;
                        }

                        if (matching != null)
                        {
                            // All row elements and the table element are marked "wrapped" so a
                            // later search does not add them again.
                            table.schema = matching;

                            foreach (WrapperTableRow row in table.rows)
                            {
                                FFHTML.setAttribute((IHTMLElement)row.getHtmlElement(), "wrapped", "true");
                            }
                            if ((table.wmHtmlElem != null) && (table.wmHtmlElem.element != null))
                            {
                                FFHTML.setAttribute(table.wmHtmlElem.element, "wrapped", "true");
                            }
                        }
                    }
                }
            }

            foreach (WrapperFinancialTable table in dataTables)
            {
                if (table.schema == null)
                {
                    table.status = "skip";
                }
            }

            setDefinedDate();

            return found;
        }

        /// <summary>
        /// Finds the first table, in dataTables order, that has a defined date format of its own or
        /// on its schema. It then gives that format to every table and schema whose own format is
        /// missing or undefined. If no table has one, nothing changes.
        /// </summary>
        void setDefinedDate()
        {
            WrapperDate wd = null;
            foreach (WrapperFinancialTable wt in dataTables)
            {
                if ((wt.dateFormat != null) && (wt.dateFormat.formatDefined))
                {
                    wd = wt.dateFormat;
                    break;
                }
                else if ((wt.schema != null) && (wt.schema.dateFormat != null) && (wt.schema.dateFormat.formatDefined))
                {
                    wd = wt.schema.dateFormat;
                    break;
                }
            }
            if (wd != null)
            {
                foreach (WrapperFinancialTable wt in dataTables)
                {
                    if ((wt.dateFormat == null) || (!wt.dateFormat.formatDefined))
                    {
                        wt.dateFormat = wd;
                    }
                    if (wt.schema != null)
                    {
                        if ((wt.schema.dateFormat == null) || (!wt.schema.dateFormat.formatDefined))
                        {
                            wt.schema.dateFormat = wd;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects table elements depth first in document order, a parent before the tables nested
        /// inside it. A hidden element ends the walk for its whole subtree unless searchHidden is
        /// set.
        /// </summary>
        void getTableElementsTable(IHTMLElement ele, ref List<mshtml.IHTMLElement> tableElements, bool searchHidden = false)
        {
            if (ele == null)
                return;

            string tagName = ele.tagName.ToLower();

            if ((!searchHidden) && FFHTML.isHidden(ele))   
              return;  

            if (tagName == "table")
            {
                // The walk continues into a table's children, so nested tables are collected as
                // separate entries.
                tableElements.Add(ele);
            }

            foreach (dynamic sub in ele.children)
            {
                IHTMLElement eleSub = (IHTMLElement)sub;
                getTableElementsTable(eleSub, ref tableElements, searchHidden);
            }
        }
    }
}
