using System;
using System.Collections.Generic;
using System.Linq;
using mshtml;
using Talremex.DataExtraction.SpecialFormat;
using Talremex.DataExtraction.Wrapper;
using System.Web.Compilation;
using System.Security.Cryptography;
using System.Web.Script;
using System.Web.Script.Serialization;
using System.Web;
using Talremex.DataExtraction.Web;

namespace Talremex.DataExtraction.Web
{
    public class WebWrapper
    {
        [ScriptIgnore]
        public List<WrapperTable> dataTables;
        [ScriptIgnore]
        public List<Object> htmlTables; // in the journal format (adjusted for rowspan)
        /// <summary>
        /// Cells without sub-cells are added as they are; a single sub-cell is followed down;
        /// several sub-cells are joined with single spaces into one new cell, skipping empty texts.
        /// </summary>
        private void unifySubCellsTreesInNonTable(WrapperTableRow row, WrapperTableCell cell, WrapperTableRow extrarow = null)
        {
            List<WrapperTableCell> cs = cell.getSubCells();
            if (cs == null || cs.Count == 0)
            {
                row.addCell(cell);
                if (extrarow != null)
                {
                    WrapperDate wd = null;
                    if (cell.text.Length > 0)
                    {
                        wd = WrapperDate.extractDate(cell.text);
                    }
                    WrapperTableCell wcd = new WrapperTableCell();
                    if (wd != null && wd.isDate)
                    {
                        wcd = new WrapperTableCell(wd.jsonDate);
                    }
                    extrarow.addCell(wcd);
                }
                return;
            }
            else if (cs.Count == 1)
            {
                unifySubCellsTreesInNonTable(row, cs[0], extrarow);
                return;
            }
            //cs.Count > 1
            string combinedText = "";
            foreach (WrapperTableCell sc in cs)
            {
                if (sc.text.Length > 0)
                {
                    if (combinedText.Length > 0)
                    {
                        combinedText = combinedText + " ";
                    }
                    combinedText = combinedText + sc.text;
                }
                // extrarow receives one entry per leaf sub-cell, either its date in JSON form or
                // an empty cell, so it can hold more cells than row gets from the same call.
                if (extrarow != null)
                {
                    WrapperDate wd = null;
                    if (sc.text.Length > 0)
                    {
                        wd = WrapperDate.extractDate(sc.text);
                    }
                    WrapperTableCell wcd = new WrapperTableCell();
                    if (wd != null && wd.isDate)
                    {
                        wcd = new WrapperTableCell(wd.jsonDate);
                    }
                    extrarow.addCell(wcd);

                }
            }
            WrapperTableCell flattenedCell = new WrapperTableCell(combinedText);
            row.addCell(flattenedCell);
        }
        /// <summary>
        /// if there are spanned rows needs to go through and "unify" the sub-cells tree nodes in to unveil the duplicates
        /// we are trying to cover for the baad formatted header with the outerpost data row
        /// desc  | val    
        /// dateval  | debit  | credit??? date apears again - so we know what goes where 
        /// </summary>
        private void mergeSpannedRows(List<WrapperTableRow> rows, int index, int rowspan = 0)
        {
            if (rows.Count <= index)
            {
                return;
            }
            if (rowspan <= 1)
            {
                return;
            }
            WrapperTableRow parrentrow = rows[index];
            int i = index;
            int endrow = i + rowspan - 1;
            i++;
            for (; i <= endrow; i++)
            {
                if (i >= rows.Count)
                {
                    break;
                }
                WrapperTableRow datarow = rows[i];
                int id = -1;
                int ip = -1;
                int pAmnt = parrentrow.cells.Count;
                List<WrapperTableCell> tags = new List<WrapperTableCell>();
                for (id = 0; id < pAmnt; id++)
                {
                    WrapperTableCell tag = parrentrow.cells[id];
                    // Cells spanning the whole group already appear in every data row, so they
                    // take no sub-cells and do not advance ip, the position in the data row.
                    if (tag.rowSpan >= rowspan)
                    {
                        continue;
                    }
                    ip++;
                    if (ip >= datarow.cells.Count)
                    {
                        continue;
                    }
                    List<WrapperTableCell> subCells = tag.getSubCells();
                    // Shared rowspan cells reach the data row as the same object, so a sub-cell
                    // identical to the last one added is skipped rather than added twice.
                    if (subCells != null && subCells.Count > 0 && ReferenceEquals(subCells[subCells.Count - 1], datarow.cells[ip]))
                    {
                        continue;
                    }
                    else
                    {
                        tag.addSubCell(datarow.cells[ip]);
                        continue;
                    }
                }
                // Folded rows are marked with rowspan_max -1 once their cells hang under the
                // parent row.
                datarow.rowspan_max = -1;
            }
        }

        private WrapperTable getTable(IHTMLTable htmltable)
        {
            WrapperTable ndt = new WrapperTable();
            WrapperTableRow pr = null;//previous row
            int reportedcolamount = 0; // calculated from colspan
            int i = 0; // rows counter
            foreach (IHTMLTableRow row in htmltable.rows)
            {
                if (i == 0)
                {
                    pr = new WrapperTableRow();
                    foreach (IHTMLTableCell hc in row.cells)
                    {
                        reportedcolamount += hc.colSpan;
                        WrapperTableCell wc = new WrapperTableCell(hc);
                        // The first row's cell is stored with colSpan 0 so later rows never copy
                        // it across columns, and its rowSpan is pre-decremented because the first
                        // row already consumes one of the spanned rows.
                        wc.colSpan = 0; wc.rowSpan--;
                        for (int cspan = 0; cspan < hc.colSpan; cspan++)
                        {
                            if (cspan == 0)
                            {
                                pr.cells.Add(wc);
                            }
                            else
                            {
                                pr.cells.Add(new WrapperTableCell());
                            }

                        }
                    }
                    ndt.rows.Add(pr);
                }
                else
                {
                    WrapperTableRow ndtr = new WrapperTableRow();
                    int rowindex = row.rowIndex;
                    int ic = 0;
                    int cspan = 0;
                    WrapperTableCell previouscell = null;
                    // Only the first row is walked by its HTML cells; later rows are driven by
                    // reportedcolamount, so a first row narrower than the body truncates every
                    // later row to that width.
                    for (int j = 0; j < reportedcolamount; j++)
                    {
                        // A cell from the previous row whose rowSpan is still above 1 is carried
                        // down into this column by reference, so every row it spans shares one
                        // cell object and its decremented counter.
                        if (j < pr.cells.Count && pr.cells[j].rowSpan > 1)
                        {
                            ndtr.cells.Add(pr.cells[j]);
                            pr.cells[j].rowSpan--;
                            previouscell = pr.cells[j];
                            cspan = previouscell.colSpan;
                        }
                        else if (cspan > 1)
                        {
                            // Remaining columns of a colspan get a new cell built from the
                            // previous cell, so each column of the span holds its own entry rather
                            // than the shared reference used for rowspans.
                            ndtr.cells.Add(new WrapperTableCell(previouscell));
                            cspan--;

                        }
                        else
                        {
                            // Running out of HTML cells ends the row early, so a short row yields
                            // fewer cells than reportedcolamount.
                            if (ic >= row.cells.length)
                            {
                                break;
                            }
                            WrapperTableCell wc = new WrapperTableCell(row.cells.item(ic++));
                            cspan = wc.colSpan;
                            previouscell = wc;
                            ndtr.cells.Add(wc);
                        }
                    }
                    ndt.rows.Add(ndtr);
                    pr = ndtr;
                    ndtr = null;
                }
                i++;
            }
            return ndt;
        }
        public override string ToString()
        {
            string res = "WebWrap {";
            foreach (WrapperTable dt in dataTables)
            {
                res += "{" + dt.ToString() + "}";
            }
            res += "}";
            return res;
        }
        /* Loading highlighting */
        public static string[] highLightColors = { "#ffa19c", "#c49f09", "#01d1ae", "#13BBAF", "#00493D", "#ff004f", "#FF0000", "#007EA7" };
        public static string[] highLightColorsFore = { "#FF0000", "#751404", "#005C16", "#ffffff", "#FFFFFF", "#FFFFFF", "#FFFFFF", "#ffffff" };
        public static string impbtntxt = "תנועות בטבלה ...";
        private static string download_button_style = @"href=""javascript:void(0);"" style=" + "\"" + @"margin:0px !important;padding:1px !important; color: #ffffff;text-align: center;font-size: 12px;cursor:pointer;background-color: #65ae00;display:block; font-family: sans-serif; font-size: 12px;font-weight: bold;font-style: normal;line-height: 1.42857143;padding:5px;line-height: 18px;border: none;text-decoration:none; " + "\"" + @"";
        public void highLightFinancialData(
            int tableNum = -1,
            string color = "",
            string import_status = ""
        )
        {
            bool showLink = (tableNum == -1);

            int start = 0;
            int end = dataTables.Count;
            // A tableNum beyond the list returns with nothing changed; the default -1 colours
            // every table.
            if (tableNum >= dataTables.Count)
            {
                return;
            }
            if (tableNum > -1)
            {
                start = tableNum;
                end = tableNum + 1;
            }
            int dupcount = 0;
            int dti = -1;
            int fullDataTablesCount = -1;
            foreach (WrapperTable wtable in dataTables)
            {
                fullDataTablesCount++;
                if (wtable.rows == null || wtable.rows.Count == 0)
                {
                    continue;
                }

                // dti counts only non-empty data tables and indexes htmlTables, while
                // fullDataTablesCount counts every table and keys the title bar ids, so the two
                // differ once an empty table is skipped.
                dti++;
                if (dti >= htmlTables.Count)
                {
                    return;
                }
                IHTMLElement displayTable = (IHTMLElement)(htmlTables[dti]);

                // The same HTML element listed twice in a row raises dupcount, which shifts row
                // indexes by one for each repeat.
                if (dti > 0 && displayTable == htmlTables[dti - 1])
                {
                    dupcount++;
                }
                else
                {
                    dupcount = 0;
                }
                if (dti >= start && dti < end) // this is a table to be colored
                {
                    bool isTable = (displayTable.tagName.ToLower() == "table");
                    // An empty color picks from the palette by table position, wrapping after
                    // eight; "clr" gives a grey background with a blank foreground; any other
                    // value is used as the background with black text.
                    string theColor = color == "" ? highLightColors[dti % highLightColors.Length] : (color == "clr" ? "Grey" : color);
                    string theForeColor = color == "" ? highLightColorsFore[dti % highLightColorsFore.Length] : (color == "clr" ? " " : "rgb(0, 0, 0)");
                    WrapperTableRow bestRow = null;
                    int xcell = 1;
                    foreach (WrapperTableRow r in wtable.rows)
                    {
                        if (r.rowType == WrapperTableRow.RowType.DataRow)
                        {
                            // Covers the rowspan_max HTML rows starting at htmlnum, so a row with
                            // rowspan_max -1 or 0 colours nothing.
                            for (int i = r.rowspan_max + r.htmlnum, j = r.htmlnum; j < i; j++)
                            {
                                int indx = j + dupcount; // for duplicated html tables the j does not match for some reason
                                IHTMLElement ithRow = null;
                                if (isTable)
                                {
                                    ithRow = (IHTMLElement)((IHTMLTable)displayTable).rows.item(indx, indx);
                                }
                                else
                                {
                                    ithRow = displayTable.children[indx];
                                }
                                if (ithRow != null)
                                {
                                    string css = ithRow.style.cssText;
                                    if (css == null)
                                    {
                                        css = "";
                                    }
                                    string refactored = changeColorAndBackground(css, theColor, theForeColor);
                                    ithRow.style.cssText = refactored;
                                    int rsc = 0;
                                    IHTMLElementCollection columnsTree = ithRow.children;
                                    if (isTable)
                                    {
                                        columnsTree = ((IHTMLTableRow)ithRow).cells;
                                    }
                                    foreach (IHTMLElement columnrow in columnsTree)
                                    {
                                        columnrow.style.cssText = changeColorAndBackground(columnrow.style.cssText, theColor, theForeColor);
                                        if (isTable)
                                        {
                                            rsc += ((IHTMLTableCell)columnrow).colSpan;
                                        }
                                    }
                                    // xcell keeps the widest colspan sum seen, so the title cell
                                    // can span the whole table; it stays 1 for non-table elements.
                                    if (rsc > xcell)
                                    {
                                        xcell = rsc;
                                    }
                                }
                            }
                            // bestRow is the first data row, and the title bar is inserted just
                            // above its HTML row.
                            if (bestRow == null)
                            {
                                bestRow = r;
                            }
                        }
                    }
                    // A table with no data rows stops the whole loop, so tables after it are not
                    // highlighted.
                    if (bestRow == null)
                    {
                        return;
                    }
                    string rowidTitleTable = "gbcmd_dwntblrow_" + fullDataTablesCount;
                    bool datatitletableexists = false;
                    IHTMLElement titletable = null;
                    try
                    {
                        if (bestRow != null)
                        {
                            // An existing element with this id means the bar was built on an
                            // earlier pass; it is reused, so repeated calls only change its
                            // content.
                            titletable = ((IHTMLDocument3)displayTable.document).getElementById(rowidTitleTable);
                        }
                        if (titletable != null && titletable.id == rowidTitleTable)
                        {
                            datatitletableexists = true;
                        }
                        else
                        {
                            titletable = null;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (!datatitletableexists)
                    {
                        int rowidx = bestRow.htmlnum + dupcount;
                        try
                        {
                            if (isTable)
                            {
                                titletable = ((IHTMLTable)displayTable).insertRow(rowidx + 0);

                                ((IHTMLTableRow)titletable).insertCell(-1);
                            }
                            else
                            {
                                ((IHTMLElement)displayTable.children[titletable]).insertAdjacentHTML("beforeBegin", "<div id=\"" + rowidTitleTable + "\"><div></div></div>");
                                titletable = ((HTMLDocument)displayTable.document).getElementById(rowidTitleTable);
                            }
                        }
                        catch (Exception e)
                        {
                            throw e.InnerException;
                        }
                    }
                    if (!datatitletableexists)
                    {
                        titletable.id = rowidTitleTable;
                    }
                    IHTMLElement firstcell = null;
                    if (isTable)
                    {
                        firstcell = ((IHTMLTableRow)titletable).cells.item(0, 0);
                    }
                    else
                    {
                        firstcell = titletable.children[0];
                    }
                    if (!datatitletableexists)
                    {
                        if (isTable)
                        {
                            ((IHTMLTableCell)firstcell).colSpan = xcell;
                            ((IHTMLTableCell)firstcell).height = 40;
                        }
                        firstcell.style.cssText = @"height: 40px !important; direction: ltr !important;text-align:left !important;font-size:1.3em;background-color: " + theColor + " !important; color: " + theForeColor + " !important;padding: 2px;";
                    }
                    string tbldwnbtn = "";
                    string imp_status = "";
                    // import_status "ok" or "x" replaces the button with a status mark; any other
                    // value shows the button.
                    if (import_status == "ok")
                    {
                        imp_status = "<span style=\"font-size:30px;color:#306108;\">✔</span>";
                    }
                    else if (import_status == "x")
                    {
                        imp_status = "<span style=\"font-size:30px;color:Red;\">X</span>";
                    }
                    else
                    {
                        // The import button shows the one-based table position in place of the
                        // "..." in impbtntxt.
                        tbldwnbtn = "<a id=\"gbcmd_dwntblbtn_" + fullDataTablesCount + "\" " + download_button_style + ">" + impbtntxt.Replace("...", " " + (dti + 1).ToString() + "...") + "</a>";
                    }
                    string divcorpotitle = @"<div>" + tbldwnbtn + imp_status + @"</div>";

                    firstcell.innerHTML = divcorpotitle;
                    continue;
                }
            }
            return;
        }
        /// <summary>
        /// Builds a style string from css, lower-cased and split on semicolons, where any
        /// declaration starting with "background-color" or "color" is replaced with the given
        /// colour marked !important; a missing one is appended. Empty or null css yields only these
        /// two declarations.
        /// </summary>
        public string changeColorAndBackground(string css, string c, string cf)
        {
            string res = "";
            if (css == null || css.Trim() == "")
            {
                res = res + "background-color: " + c + " !important;";
                res = res + "color: " + cf + " !important;";
                return res;
            }
            string[] all_css = css.ToLower().Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            bool back = false;
            bool fore = false;
            foreach (string attr in all_css)
            {
                string attr_trimmed = attr.Trim();
                if (attr_trimmed.StartsWith("background-color"))
                {
                    res = res + "background-color: " + c + " !important;";
                    back = true;
                    continue;
                }
                // Tested after background-color, because a background-color declaration also
                // contains "color" and must not be caught here.
                if (attr_trimmed.StartsWith("color"))
                {
                    res = res + "color: " + cf + " !important;";
                    fore = true;
                    continue;
                }
                res = res + attr_trimmed + ";";
                continue;
            }
            if (!back)
            {
                res = res + "background-color: " + c + " !important;";
            }
            if (!fore)
            {
                res = res + "color: " + cf + " !important;";
            }
            return res;

        }

    }
}
