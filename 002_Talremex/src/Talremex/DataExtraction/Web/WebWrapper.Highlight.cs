/*
 * Paints extracted tables back onto the live MSHTML page and adds an import control above each
 * one. highLightFinancialData walks dataTables in step with htmlTables, recolours the HTML rows
 * behind each data row with changeColorAndBackground, and inserts or reuses a button row whose id
 * carries the table's position. clearHighLightFinancialData later finds and removes those rows by
 * the same id. highLightAmount moves a yellow highlight between billing amounts, keeping the
 * element id and its previous CSS in instance fields so the next call can restore it.
 * mergeSpannedRows folds the rows covered by a rowspan into sub-cells of the first row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talremex.DataExtraction.Wrapper;
using mshtml;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Talremex.DataExtraction.Web
{
    public partial class WebWrapper
    {
        /// <summary>
        /// Each cell of the row at index whose rowSpan is smaller than rowspan takes, in order, the
        /// next cell of each following row as a sub-cell. Example: rowspan 3, index 2, row 2 cells
        /// with rowSpan 3,1,1: rows 3 and 4 each give their cells 0 and 1 to row 2's cells 1 and 2.
        /// </summary>
        private void mergeSpannedRows(List<WrapperTableRow> rows, int index, int rowspan = 0)
        {
            if (rows.Count <= index)  return;
            // A rowspan of 0 or 1 covers only the row itself, so there is nothing to merge.
            if (rowspan <= 1) return;

            WrapperTableRow dest = rows[index];
            int i = index;
            int last = i + rowspan - 1;
            i++;
            for (; i <= last; i++)
            {
                // The span may claim more rows than the list holds; stop at its end.
                if (i >= rows.Count) break;
                WrapperTableRow src = rows[i];

                int numcells = dest.cells.Count;
                int k;
                int j;
                k = -1;
                j = -1;
                for (k = 0; k < numcells; k++)
                {
                    WrapperTableCell celld = dest.cells[k];
                    // Cells spanning the full height already cover the later rows, so they take no
                    // sub-cell and do not advance j, the index into the source row's cells.
                    if (celld.rowSpan < rowspan)
                    {
                        j++;
                        // A shorter source row leaves the remaining dest cells without a sub-cell
                        // from that row.
                        if (j >= src.cells.Count) continue;
                        List<WrapperTableCell> subcelld2 = celld.getSubCells();
                        // Avoids adding a cell again when it is already the last sub-cell.
                        if (subcelld2 == null || subcelld2.Count == 0 || subcelld2[subcelld2.Count - 1] != src.cells[j])
                        {
                            celld.addSubCell(src.cells[j]);
                        }
                    }
                }
                // Marks the source row as absorbed: highLightFinancialData paints rows htmlnum up
                // to htmlnum + rowspan_max, so -1 gives this row an empty range.
                src.rowspan_max = -1;
            }
        }

        /// <summary>
        /// Builds a debug string with each table's own text wrapped in braces inside "WebWrap
        /// {...}".
        /// </summary>
        public override string ToString()
        {
            string res = "WebWrap {";
            foreach (WrapperTable table in dataTables)
            {
                res += "{" + table.ToString() + "}";
            }
            res += "}";
            return res;
        }

        /// <summary>
        /// Indexed by position modulo its length; highLightColorsFore holds the text colour for the
        /// background at the same index, so both arrays must keep the same length and order.
        /// </summary>
        public static string[] highLightColors = new string[] { "rgb(217,91,67)", "rgb(236,208,120)", "rgb(192,41,66)", "rgb(84,36,55)", "rgb(83,119,122)" };
        public static string[] highLightColorsFore = new string[] { "rgb(255, 255, 255)", "rgb(0, 0, 0)", "rgb(255, 255, 255)", "rgb(255, 255, 255)", "rgb(255, 255, 255)" };
        private static char[] trimChars = new char[] { '\n', ' ', '\t' };

        /// <summary>
        /// Colours the HTML rows of each data table and places a button row above its first data
        /// row. tableNum limits the work to one table, counted among non-empty tables; color
        /// overrides the palette ("clr" gives Grey); import_status "ok" or "x" shows a mark instead
        /// of the button.
        /// </summary>
        public void highLightFinancialData(int tableNum = -1, String color = "", string import_status = "")
        {


            int start = 0, end = dataTables.Count;
            // A tableNum past the list matches nothing, so return before touching the page.
            if (tableNum >= dataTables.Count) return;
            if (tableNum > -1) { start = tableNum; end = tableNum + 1; }

            int numtablesinrow = 0;
            int j = -1;
            int k = -1;
            foreach (WrapperTable table in dataTables)
            {
                // k counts every data table and names the button row ids; j counts only tables
                // with rows and indexes htmlTables, so both lists must pair up in this order.
                k++;
                if (table.rows == null || table.rows.Count == 0) continue;
                j++;
                if (j >= htmlTables.Count) return;;

                IHTMLElement htable = (IHTMLElement)htmlTables[j];
                // Consecutive data tables can map to the same HTML element. Each earlier one may
                // have had a button row inserted into it, pushing later rows down, so their count
                // is added to row indices below.
                if (j > 0 && htable == (IHTMLElement)htmlTables[j - 1])
                {
                    numtablesinrow++;
                }
                else
                {
                    numtablesinrow = 0;
                }

                // The range check comes after counting so numtablesinrow stays right for tables
                // that are skipped.
                if (j < start || j >= end) continue;
                bool IsTable = htable.tagName.ToLower() == "table";
                // Example: with no color and j = 6, index 6 % 5 = 1 gives background
                // rgb(236,208,120) with black text; any explicit color other than "clr" also gets
                // black text.
                String bgclr = ((color == "") ? highLightColors[j % highLightColors.Length] : (color == "clr") ? "Grey" : color);
                String bgclrf = ((color == "")? highLightColorsFore[j % highLightColorsFore.Length] : (color == "clr") ? " " : "rgb(0, 0, 0)");

                {
                    
                    WrapperTableRow colindexrow = null;
                    int maxcols = 1;
                    foreach (WrapperTableRow row in table.rows)
                    {
                        if (row.rowType != WrapperTableRow.RowType.DataRow)
                            continue;

                        // This data row occupies rowspan_max page rows starting at htmlnum.
                        int ec = row.rowspan_max + row.htmlnum;
                        for (int i = row.htmlnum; i < ec; i++)
                        {
                            int di = i + numtablesinrow;
                            IHTMLElement elr = null;
                            // Real tables are addressed through their rows collection; other
                            // containers treat each child element as a row and its children as
                            // cells.
                            if (IsTable)
                                elr = (IHTMLElement)((IHTMLTable)htable).rows.item(di, di);
                            else
                                elr = htable.children[di];
                            if (elr == null) continue;

                            string oldcss = elr.style.cssText;
                            if (oldcss == null) oldcss = "";
                            String csstext = changeColorAndBackground(oldcss, bgclr, bgclrf);
                            elr.style.cssText = csstext;
                            int maxw = 0;
                            IHTMLElementCollection cells = elr.children;
                            if (IsTable)
                                cells = ((IHTMLTableRow)elr).cells;
                            foreach (IHTMLElement el in cells)
                            {
                                el.style.cssText = changeColorAndBackground(el.style.cssText, bgclr, bgclrf);
                                if (IsTable)
                                    maxw += ((IHTMLTableCell)el).colSpan;
                            }
                            // Summed colSpan is the row's width in columns; the widest row later
                            // sets the colSpan of the button cell.
                            if (maxw > maxcols) maxcols = maxw;
                        }
                        // The first data row decides where the button row goes.
                        if (colindexrow == null)
                            colindexrow = row;
                    }
                    // With no data row there is no place for a button; this return leaves the
                    // method, not only this table.
                    if (colindexrow == null)
                        return;

                    // The id ties the button row to k, so a repeat call reuses it and
                    // clearHighLightFinancialData can remove it.
                    string rowid = "gbcmd_dwntblrow_" + k;
                    bool rowexist = false;
                    IHTMLElement btnrow = null;
                    try
                    {
                        if (colindexrow != null)
                        {
                            btnrow = ((IHTMLDocument3)htable.document).getElementById(rowid);
                        }
                        // A failed or mismatched lookup counts as no row, so a new one is
                        // inserted.
                        if (btnrow != null && btnrow.id == rowid)
                        {
                            rowexist = true;
                        }
                        else
                        {
                            btnrow = null;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (!rowexist)
                    {
                        // Inserted before the first data row, shifted by numtablesinrow like the
                        // painted rows.
                        int insertindex = colindexrow.htmlnum + numtablesinrow;
                        try
                        {
                            if (IsTable)
                            {
                                // insertCell(-1) appends the single cell that holds the button.
                                btnrow = ((IHTMLTable)htable).insertRow(insertindex);
                                ((IHTMLTableRow)btnrow).insertCell(-1);
                            }
                            else
                            {
                                ((IHTMLElement)htable.children[insertindex]).insertAdjacentHTML("beforeBegin", "<div id=\"" + rowid + "\"><div></div></div>");
                                // The div was inserted as markup, so it is fetched back by its id.
                                btnrow = ((HTMLDocument)htable.document).getElementById(rowid);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw ex.InnerException;
                        }
                    }
                    if (!rowexist)
                    {
                        // The table path creates the row without an id, so it is set here for
                        // later lookups.
                        btnrow.id = rowid;
                    }
                    IHTMLElement elc = null;
                    if (IsTable)
                    {
                        // Both layouts keep the content in the first cell or first child div.
                        elc = ((IHTMLTableRow)btnrow).cells.item(0, 0);
                    }
                    else
                    {
                        elc = btnrow.children[0];
                    }
                    // Sizing and styling happen only on creation; a reused row keeps its look and
                    // only its content is replaced below.
                    if (!rowexist)
                    {
                        if (IsTable)
                        {
                            ((IHTMLTableCell)elc).colSpan = maxcols;
                            ((IHTMLTableCell)elc).height = 40;
                        }
                        elc.style.cssText = "height: 40px !important; direction: ltr !important;text-align:left !important;font-size:1.3em;background-color: " + bgclr + " !important; color: " + bgclrf + " !important;padding: 2px;";
                    }
                    string impbtncode = "";
                    string msgcode = "";
                    if (import_status == "ok")
                        msgcode = "<span style=\"font-size:30px;color:#306108;\">" + '\u2714' + "</span>";
                    else if (import_status == "x")
                        msgcode = "<span style=\"font-size:30px;color:Red;\">X</span>";
                    else
                    {
                        // If the label contains "...", the one-based count j + 1 goes before it,
                        // so "Import..." becomes "Import 3..." when j is 2; the anchor id carries
                        // k, as the row id does.
                        impbtncode = "<a id=\"gbcmd_dwntblbtn_" + k + "\" " + download_button_style + ">" + impbtntxt.Replace("...", " " + (j + 1) + "...") + "</a>";
                    }
                    string divcode = "<div>" + impbtncode + msgcode + "</div>";
                    elc.innerHTML = divcode;
                }

            }
        }
       
        /// <summary>
        /// Rewrites inline CSS so background-color and color take c and cf with !important while
        /// keeping other declarations, all lower-cased, values included. Example: "WIDTH:10px;
        /// Color:red" becomes "width:10px;color: cf !important;background-color: c !important;".
        /// Blank input yields just the two new declarations.
        /// </summary>
        public String changeColorAndBackground(string css, String c, String cf)
        {
            String res = "";
            if (css == null || css.Trim() == "")
            {
                res += "background-color: " + c + " !important;";
                res += "color: " + cf + " !important;";
                return res;
            }
            string[] vals = css.ToLower().Split(new string[] { ";" }, System.StringSplitOptions.RemoveEmptyEntries);
            bool bg = false;
            bool fg = false;
            foreach (String av in vals)
            {
                string v = av.Trim();
                // Matching is by prefix after trimming; a "background" shorthand does not match
                // and is kept unchanged.
                if (v.StartsWith("background-color")) { res += "background-color: " + c + " !important;"; bg = true; }
                else if (v.StartsWith("color")) { res += "color: " + cf + " !important;"; fg = true; }
                else res += v+";";
            }
            if (!bg) res+="background-color: " + c + " !important;";
            if (!fg) res += "color: " + cf + " !important;";
            return res;
        }

        private static string download_button_style = "style=\"-moz-box-shadow:inset 0px 1px 0px 0px #a4e271;-webkit-box-shadow:inset 0px 1px 0px 0px #a4e271;box-shadow:inset 0px 1px 0px 0px #a4e271;background-color:#6eac2c;-moz-border-radius:6px;-webkit-border-radius:6px;border-radius:6px;border:1px solid #74b807;display:inline-block;cursor:pointer;color:#ffffff;font-family:Arial;font-size:15px;font-weight:bold;padding:6px 24px;text-decoration:none;text-shadow:0px 1px 0px #528009;\" ";
        public static string impbtntxt = "Import Table";
        public static string imptblinstr = "Define import settings in the side panel.";

        /// <summary>
        /// First restores the element recorded in highlightedAmountID to its saved CSS; then, if
        /// AmountNum indexes billingAmounts, marks that element yellow and records its id and old
        /// CSS. The default -1 only clears.
        /// </summary>
        public void highLightAmount(int AmountNum = -1, String color = "", string import_status = "")
        {
            if (dataTables.Count == 0) return;
            // Amounts are read from the first data table, which must be a WrapperFinancialTable.
            WrapperFinancialTable wft = (WrapperFinancialTable)dataTables[0];
            IHTMLElement o;

            // Searches each page table's document for the highlighted id and restores the first
            // match; lookup errors are ignored.
            foreach (IHTMLElement i in htmlTables)
            {
                try
                {
                    if (i == null || i.document == null) continue;
                    IHTMLElement o2 = i.document.getElementById(highlightedAmountID);
                    if (o2 != null)
                    {
                        o2.style.cssText = highlightedAmountOldCss;
                        break;
                    }
                }
                catch { }
            }


            // When the first table has no amounts it takes the list of the first table that has
            // some, so later calls find them directly.
            if (wft.billingAmounts == null)
            {
                foreach (WrapperFinancialTable wft2 in dataTables)
                {
                    if (wft2.billingAmounts != null && wft2.billingAmounts.Count > 0)
                    {
                        wft.billingAmounts = wft2.billingAmounts;
                        break;
                    }
                }

                if (wft.billingAmounts == null) return;
            }
            // Restores again through the first amount's document and removes ids this method
            // generated (prefix "hlam").
            if (highlightedAmountID != "" && wft.billingAmounts != null && wft.billingAmounts.Count > 0)
            {
                try
                {
                    IHTMLElement o2 = ((IHTMLElement)wft.billingAmounts[0].obj).document.getElementById(highlightedAmountID);
                    if (o2 != null)
                    {
                        o2.style.cssText = highlightedAmountOldCss;
                        if (o2.id != null && o2.id.StartsWith("hlam"))
                            o2.id = null;
                    }
                }
                catch (Exception)
                {
                }
            }
            o = null;

            // An empty list or a negative AmountNum ends here with nothing highlighted.
            if (AmountNum < 0 || AmountNum >= wft.billingAmounts.Count) return;
            o = (IHTMLElement)wft.billingAmounts[AmountNum].obj;
            if (o == null) return;
            if (o.id != null && o.id != "")
            {
                highlightedAmountID = o.id;
            }
            else
            {
                // An element without an id gets one from the current tick count so the next call
                // can find it again.
                o.id = "hlam" + DateTime.Now.Ticks.ToString();
                highlightedAmountID = o.id;
            }
            // Saved before overwriting so the restore steps above can put it back.
            highlightedAmountOldCss = o.style.cssText;
            o.style.cssText = "background-color: Yellow !important; color: Black !important;";

        }

        /// <summary>
        /// Clears the amount highlight, then removes the button row of one table (tableNum) or of
        /// all by its gbcmd_dwntblrow_ id. Row and cell colours stay as painted, and any exception
        /// ends the work silently.
        /// </summary>
        public void clearHighLightFinancialData(int tableNum = -1)
        {
            try
            {
                highLightAmount();
                int start = 0, end = dataTables.Count;
                if (tableNum >= dataTables.Count) return;
                if (tableNum > -1) { start = tableNum; end = tableNum + 1; }


                int j = -1;
                int k = -1;
                foreach (WrapperTable table in dataTables)
                {
                    k++;
                    if (table.rows == null || table.rows.Count == 0) continue;
                    j++;
                    if (j >= htmlTables.Count) break;
                    // Here the range is checked against k, the index over all data tables, while j
                    // still pairs non-empty tables with htmlTables.
                    if (k < start || k >= end) continue;

                    IHTMLElement i = (IHTMLElement)htmlTables[j];

                    IHTMLElement el = null;
                    el = ((IHTMLDocument3)i.document).getElementById("gbcmd_dwntblrow_" + k);
                    if (el != null)
                    {
                        ((IHTMLDOMNode)el).parentNode.removeChild((IHTMLDOMNode)el);
                    }
                }


            }
            catch (Exception) 
            { }
        }

        /// <summary>
        /// Returns the zero-based position of wt among tables sharing its accountID. Example:
        /// accounts 1, 2, 1 give 1 for the third table. If wt is not in dataTables the result is
        /// the match count minus one.
        /// </summary>
        public int getSameAccountIDTableNumber(WrapperTable wt)
        {
            int count = -1;
            foreach (WrapperTable wtb in dataTables)
            {
                if (wt.accountID == wtb.accountID) count++;
                if (wt == wtb) return count;
            }
            return count;
        }

        /// <summary>
        /// Pairs a page url with a table count; testList holds such entries.
        /// </summary>
        public class WebWrapperTest
        {
            String url = "";
            int numtables;
            public WebWrapperTest(String _url, int _numtables)
            {
                url = _url;
                numtables = _numtables;
            }
        }

        public static List<WebWrapperTest> testList = new List<WebWrapperTest>();
        public void test()
        {
        }
    }
}
