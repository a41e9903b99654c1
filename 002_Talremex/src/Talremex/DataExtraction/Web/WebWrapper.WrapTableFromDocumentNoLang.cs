/*
 * Finds financial tables in an MSHTML document, wraps each one as a WrapperFinancialTable and
 * appends it to dataTables, with its source element appended to htmlTables. If schemas are given,
 * the candidates are elements that closely match each schema's stored element, plus the elements
 * FFHTML reports as parallel to that match. If no schema yields a candidate, the whole body is
 * scanned instead. Each visible candidate that has not yet been tagged is parsed as a table or a
 * div grid and checked with isFinancialTable. It is then tagged "wrapped" or "wrapped_nf" in the
 * DOM so later passes skip it, and after every accepted element schemas are matched and a rescan
 * may follow.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

using mshtml;
using Talremex.DataExtraction.Wrapper;


using OpenQA.Selenium;
using OpenQA.Selenium.Support.UI;
using OpenQA.Selenium.Interactions;
using System.Windows.Forms.VisualStyles;
using System.IO.Compression;
using OpenQA.Selenium.Support.Extensions;
using System.Runtime.CompilerServices;

namespace Talremex.DataExtraction.Web
{
    public partial class WebWrapper
    {
        /// <summary>
        ///  - first phase, find table either directly from MSHTML object
        /// </summary>
        /// <returns>tableFound</returns>
        public bool wrapTableFromDocumentNoLang(HTMLDocument document,
            string issuerID,
            int accountId = 0,
            string acctype = "ca",
            WebBrowserManager webBrowserManager = null,
            bool _nosplit = false,
            List<WrapperFinancialTable> schemas = null,
            bool searchHidden = false,
            bool findCandidaesIfNoMatchingSchema = false,
            string targetUrl = ""
            )
        {
            // The local functions capture tableFound and set it to true, so the value returned
            // here is whatever wrapCandidateTables left.
            bool tableFound = false; // default - assume failure
            // attempt to find the table
            List<IHTMLElement> candidateTables = new List<IHTMLElement>();
            // This counter is shared by every wrapCandidateTables call, including nested rescans,
            // so it counts all candidates visited.
            int tableCounter = 0;

            // Credit card accounts always include hidden elements, whatever searchHidden was
            // passed as.
            if (acctype == "cc")
                searchHidden = true;

            List<WebMacroHTMLElement> wmElements =
                new List<WebMacroHTMLElement>(); // use in case we are just matching db tables..

            // A null or empty schema list skips matching and goes straight to the body scan.
            if ((schemas?.Count ?? 0) > 0)
            {
                foreach (WrapperFinancialTable ws in schemas)
                {
                    if (ws.wmHtmlElem != null)
                    {
                        List<HTMLDocument> docs = new List<HTMLDocument> { document };

                        // The best match is searched only within this one document, wrapped as a
                        // single-item list.
                        var el = FFHTML.find_best_matching_element(ws.wmHtmlElem, docs);
                        // The similarity score must be strictly above 0.5, so a score of exactly
                        // 0.5 is rejected.
                        if (el != null && el.CompareTo(ws.wmHtmlElem) > 0.5)
                        {
                            wmElements.Add(el);
                            candidateTables.Add(el.element);
                            candidateTables.AddRange(FFHTML.findParallelElementsMSHTML(el).Select<WebMacroHTMLElement, IHTMLElement>(w => w.element));

                        }
                    }
                }
            }
            // No schema produced a usable element, so every table-like element in the body becomes
            // a candidate.
            if (candidateTables.Count == 0)
            {
                candidateTables = getCandidateTables();
            }

            // When findCandidaesIfNoMatchingSchema is true, a pass that ends with no schema
            // matched may rescan the body once.
            wrapCandidateTables(findCandidaesIfNoMatchingSchema);

            return tableFound;

            List<IHTMLElement> getCandidateTables()
            {
                // The list is refilled in place; the loop over candidateTables walks a copy of
                // it.
                candidateTables.Clear();
                // With no body the list stays empty and nothing is wrapped.
                if (document.body != null)
                {
                    // first add known table
                    getTableElementsTable(document.body, ref candidateTables, searchHidden: searchHidden);
                    // Real table elements are added before non-table containers, so they are tried
                    // first.
                    getTableElementsNonTable(document.body, ref candidateTables, searchHidden: searchHidden);
                }
                // The same list object is returned, so assigning it back to candidateTables only
                // refreshes its contents.
                return candidateTables;
            }

            void wrapCandidateTables(bool findCandidates)
            {
                // The loop walks a snapshot because a nested rescan refills candidateTables during
                // this loop, and changing a List while enumerating it directly would throw
                // InvalidOperationException.
                foreach (IHTMLElement element in candidateTables.ToList())
                {
                    int index = tableCounter++;

                    string tagName = element.tagName.ToLower();
                    string out1 = element.outerHTML;
                    // isHiddenRecurseUp also checks ancestors; when searchHidden is set, the check
                    // is skipped entirely.
                    if (searchHidden || !FFHTML.isHiddenRecurseUp(element))
                    {

                        // make sure it is not an obvious rejected table
                        if (FFHTML.getAttribute(element, "wrapped") != "true" &&
                            FFHTML.getAttribute(element, "wrapped_nf") != "true")
                        {
                            bool found = false;
                            WrapperFinancialTable ft = null;

                            string id = element.id;
                            // Real tables go through getComplexTable first; other elements, and
                            // tables that fail the check, fall through to the div parser below.
                            if (tagName == "table")
                            {
                                // then wrap it
                                ft = new WrapperFinancialTable(getComplexTable((IHTMLTable)element) as WrapperTable);

                                // nosplit is forced by the element's own attribute, by a multiacc
                                // account, or by the caller's _nosplit flag.
                                bool nosplit = (FFHTML.getAttribute(element, "nosplit") == "true" || acctype == "multiacc") | _nosplit;

                                // A table qualifies only if isFinancialTable accepts it with at
                                // least two amounts.
                                found = ft != null && ft.isFinancialTable(nosplit, minAmounts: 2);

                                if (found)
                                {
                                    if (acctype == "ca" || acctype == "cc")
                                    {
                                        // For ca and cc accounts, a table whose signature lacks
                                        // "D" is reparsed as divs with the flag true, and that
                                        // result replaces ft only if it also qualifies.
                                        if (!ft.tableSignature.Contains("D"))
                                        {
                                            // this may be 2 tables (merge?)
                                            WrapperFinancialTable ft2 = new WrapperFinancialTable(
                                                this.getComplexTableFromDivs(element as IHTMLElement, true) as WrapperTable);

                                            if (ft2 != null && ft2.isFinancialTable(nosplit, minAmounts: 2))
                                            {
                                                ft = ft2;
                                            }
                                        }
                                    }
                                }
                            }

                            if (!found)
                            {
                                // A null grid skips the element without tagging it wrapped_nf, so
                                // a later rescan will try it again.
                                WrapperTable tw = getComplexTableFromDivs(element);
                                if (tw == null)
                                    continue;
                                ft = new WrapperFinancialTable(tw);
                                // Unlike the table branch, a multiacc account does not force
                                // nosplit here.
                                bool nosplit = (FFHTML.getAttribute(element, "nosplit") == "true") | _nosplit;

                                found = ft != null && ft.isFinancialTable(nosplit, minAmounts: 2);
                                // The div grid has no header, so the preceding sibling elements
                                // are tried as a header.
                                if (found && ft.headerRow == null)
                                {
                                    // lets see if found a header just before the table

                                    IHTMLElement currElement = element;
                                    // z is decremented before the z >= 0 test, so the values run
                                    // 4, 3, 2, 1, 0, -1 and at most six preceding elements are
                                    // examined.
                                    int z = 5;
                                    do
                                    {
                                        z--;
                                        IHTMLElement previous = FFHTML.getPreviousElement(currElement);
                                        if (previous == null)
                                        {
                                            break;
                                        }
                                        List<IHTMLElement> tlist = new List<IHTMLElement>();
                                        tlist.Add(previous);

                                        // The single previous element is parsed as a one-element
                                        // row set to see whether it forms a row.
                                        var tw1 = getComplexTableFromDivs(possibleRows: tlist);
                                        if (tw1 != null && tw1.rows != null && tw1.rows.Count > 0)
                                        {
                                            var fr = tw1.rows[0];
                                            // A header row with more cells than the table has
                                            // columns is rejected, and the search moves one
                                            // element further back.
                                            if (fr.couldBeHeader() && ft.columnsCount >= fr.cells.Count)
                                            {
                                                // The element is reparsed with the previous element
                                                // supplied as extra rows, and the result is checked
                                                // with nosplit true.
                                                WrapperFinancialTable wt = new WrapperFinancialTable(
                                                    this.getComplexTableFromDivs(element as IHTMLElement, possibleRows: tlist) as WrapperTable);
                                                bool found2 = wt.isFinancialTable(true, 2);
                                                // The first plausible header ends the search either
                                                // way: the new table is kept only if it still
                                                // qualifies.
                                                if (!found2)
                                                {
                                                    break;
                                                }
                                                ft = wt;
                                                break;
                                            }
                                        }

                                        currElement = previous;
                                    } while (z >= 0);
                                }
                            }

                            if (ft != null)
                                ft.accountType = acctype;

                            if (found)
                            {
                                // Each subtable is registered on its own; if there are none, ft is
                                // added to its own subTables list and registered as the single
                                // table.
                                List<WrapperFinancialTable> t6 = ft.subTables;

                                if(t6.Count == 0)
                                {
                                    t6.Add(ft);
                                }
                                foreach (WrapperFinancialTable t in t6)
                                {
                                    // Subtables without data rows are neither registered nor used
                                    // to tag rows.
                                    if (t.dataRowsCount > 0)
                                    {

                                        // The code finds the first HTML row at or after
                                        // firstDataRowIndexInHtml and tags it firstDataRow. If an
                                        // earlier table already tagged that row, h1 becomes true.
                                        int i1 = -1;
                                        bool h1 = false;
                                        // Rows come from the table's rows collection for table
                                        // elements, and from direct children otherwise.
                                        if (tagName == "table")
                                        {
                                            foreach (IHTMLTableRow r1 in ((IHTMLTable)element).rows)
                                            {

                                                i1++;
                                                if (i1 >= t.firstDataRowIndexInHtml)
                                                {
                                                    if (FFHTML.getAttribute(r1, "firstDataRow") == "true")
                                                    {
                                                        h1 = true;
                                                    }
                                                    FFHTML.setAttribute(r1, "firstDataRow", "true");
                                                    break;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            foreach (IHTMLElement r1 in element.children)
                                            {
                                                i1++;
                                                if (i1 >= t.firstDataRowIndexInHtml)
                                                {
                                                    if (FFHTML.getAttribute(r1, "firstDataRow") == "true")
                                                    {
                                                        h1 = true;
                                                    }
                                                    FFHTML.setAttribute(r1, "firstDataRow", "true");
                                                    break;
                                                }
                                            }
                                        }
                                        // A table whose first data row was already claimed by
                                        // another registered table is marked skip, but it is still
                                        // registered below.
                                        if (h1)
                                        {
                                            t.status = "skip";// this is a non main table..
                                        }

                                        t.accountType = acctype;
                                        t.findSchemaAuto();
                                        // dataTables and htmlTables stay parallel: the same
                                        // element is appended once for each subtable registered
                                        // from it.
                                        dataTables.Add(t);
                                        htmlTables.Add(element);
                                        t.wmHtmlElem = new WebMacroHTMLElement(element);

                                        tableFound = true;

                                        //  need this for update code only
                                        if (t.dataRowsCount < 3)
                                        {
                                            // For short tables, the first two rows from the first
                                            // data row are tagged "amounts", along with later rows
                                            // whose parsed row is not a DataRow. For example, with
                                            // firstDataRowIndexInHtml 3, HTML rows 3 and 4 are
                                            // tagged. The HTML index i is also used to index
                                            // t.rows, bounded by t.rows.Count.
                                            int i = -1;
                                            if (tagName == "table")
                                            {
                                                foreach (IHTMLTableRow row in ((IHTMLTable)element).rows)
                                                {
                                                    i++;
                                                    if (i >= t.firstDataRowIndexInHtml)
                                                    {
                                                        if (i < t.firstDataRowIndexInHtml + 2 ||
                                                            (i < t.rows.Count && t.rows[i].rowType != WrapperTableRow.RowType.DataRow))
                                                        {
                                                            FFHTML.setAttribute(row, "amounts", "true");
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                foreach (IHTMLElement row in element.children)
                                                {
                                                    i++;
                                                    if (i >= t.firstDataRowIndexInHtml)
                                                    {
                                                        if (i < t.firstDataRowIndexInHtml + 2 ||
                                                            (i < t.rows.Count && t.rows[i].rowType != WrapperTableRow.RowType.DataRow))
                                                        {
                                                            FFHTML.setAttribute(row, "amounts", "true");
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                    }
                                }
                                // The tag makes every later pass, including nested rescans, skip
                                // this element.
                                FFHTML.setAttribute(element, "wrapped", "true");

                                // The result is ORed in so that a false here cannot clear an
                                // earlier success.
                                tableFound |= CreateVirtualAmountOnlyTablesIfNeeded(document, webBrowserManager);

                                // Schemas are matched after every accepted element, not once at
                                // the end.
                                int matched = match_schemas_to_dataTables(webBrowserManager: webBrowserManager);
                                // The rescan passes false, so a nested pass never starts another
                                // rescan. The outer loop then resumes its snapshot, and elements
                                // the rescan tagged are skipped.
                                if (matched == 0 & findCandidates)
                                {
                                    candidateTables = getCandidateTables();
                                    wrapCandidateTables(false);
                                }
                            }
                            else
                            {
                                // A rejected element is tagged wrapped_nf so it is not parsed
                                // again.
                                FFHTML.setAttribute(element, "wrapped_nf", "true");
                            }
                        }
                    }
                }

                // This fallback runs at the end of every wrapCandidateTables call, including
                // nested rescans, but only when no schemas were given and the account is not cc or
                // multiacc.
                if ((schemas?.Count ?? 0) == 0 && acctype != "cc" && acctype != "multiacc")
                {
                    WrapperFinancialTable dt = new WrapperFinancialTable();
                    dt.billingAmounts = new List<WebData>();

                    // Amounts are read from the main form's current browser document, not from the
                    // document parameter.
                    dt.getDocumentAmounts((HTMLDocument)Program.form1.contoBrowser1.currentBrowser.Document.DomDocument, ref dt.billingAmounts);
                    // The amounts-only table is added, and success reported, only when at least
                    // one amount was found.
                    if (dt.billingAmounts.Count > 0)
                    {
                        this.dataTables.Add(dt);
                        tableFound = true;
                    }
                }
            }
        }
    }
}
