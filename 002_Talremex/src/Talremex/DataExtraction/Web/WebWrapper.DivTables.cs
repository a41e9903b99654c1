/*
 * Builds a WrapperTable from a real HTML table or a div-based layout, in two matching variants:
 * one over the mshtml DOM and one over Selenium WebDriver elements. Each variant gathers candidate
 * row elements and has find_datarowcells_inNonTables (or its WebDriver counterpart) fill a row of
 * possibly nested cells from each one. It then flattens every row's cell tree into columns keyed
 * by zero-padded path strings such as "02-01", and can add date columns with a "D" suffix. From
 * the sorted keys it rebuilds flat rows with one cell per key, keeps the tree-shaped rows through
 * setComplexRows, and pads every row to the same cell count. unifySubCellsTreesInNonTable
 * separately collapses one cell tree into a single cell and can fill a parallel row of date cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using mshtml;
using System.Web;
using System.Web.Script.Serialization;
using OpenQA.Selenium;
using Talremex.DataExtraction.Wrapper;
using Talremex.DataExtraction.WebDriver;

namespace Talremex.DataExtraction.Web
{
	/// <summary>
	/// klasse die die 'zwischenschicht' zwischen dem tatsächlichen Browser und dem Destillierungsmodul beinhaltet
	/// </summary>
	public partial class WebWrapper 
	{

		/// <summary>
		/// erstellt tabelle aus html
		/// </summary>
		/// <param name="htmltablediv">ein html-tabellenelement</param>
		/// <param name="finddateColumn">gibt an, ob nach datumsangaben gesucht werden soll</param>
		/// <param name="possibleRows">optional: vorgefilterte kandidaten für zeilen - im Grunde bei div-tabellen nötig</param>
		/// <returns></returns>
		private WrapperTable getComplexTableFromDivs(IHTMLElement htmltablediv = null, bool finddateColumn = false, List<IHTMLElement> possibleRows = null) 
        {
            // An empty table is returned when there is no input or too few children, while null is
            // returned when a candidate row turns out to be a multi-row table or when building a
            // row throws.
            WrapperTable table = new WrapperTable();

            // Collects the elements that will each become one table row, in document order.
            List<IHTMLElement> _possibleRows = new List<IHTMLElement>();
            // sammelt haufen kinder (maxdepth) zusammen, die evtl div-rows sein könnten
            void addPossibleRows(IHTMLElement ele, int depth)
            {
                // A hidden element or one marked wrapped="true" is dropped together with its whole
                // subtree.
                if (FFHTML.isHidden(ele)) return;
                if (FFHTML.getAttribute(ele, "wrapped") == "true") return;

                // This is a substring test on the class attribute, and a matching element is taken
                // as a row without searching inside it for further rows.
                if (ele.className != null && ele.className.Contains("row"))
                {
                    _possibleRows.Add(ele);
                    return;
                }
                
                // The root is depth 0, so elements down to depth 4 are still tested for a row
                // class, but the children of a depth-4 element are never visited.
                if (depth > 3) return;
                
                foreach (IHTMLElement ele_child in ele.children)
                    addPossibleRows(ele_child, depth + 1);
            }

            // With neither a container nor caller-supplied rows there is nothing to read, so an
            // empty table is returned.
            if (htmltablediv == null && possibleRows == null)
                return table;

            if (htmltablediv != null)
            {
                string tag = htmltablediv.tagName.ToLower();
                // For a real table, the first tbody child becomes the container so that its tr
                // children become the candidate rows; with no tbody, the table's direct children
                // are used.
                if (tag == "table")
                {
                    if (htmltablediv.children.length == 0)
                        return table;

                    foreach (IHTMLElement ele_child in htmltablediv.children)
                    {
                        if (ele_child.tagName.ToLower() == "tbody")
                        {
                            htmltablediv = ele_child;
                            break;
                        }
                    }
                }
                else if (htmltablediv.children.length < 2)
                    return table;
            }

            int maxcells = 0;
            int rownum = -1;
            if (htmltablediv != null)
            {
                // Only containers whose class contains "table-wrapper" are searched recursively
                // for row-classed descendants.
                if (htmltablediv.className != null && htmltablediv.className.Contains("table-wrapper"))
                    addPossibleRows(htmltablediv, 0);

                // Falls back to the direct children, skipping those marked wrapped="true", when
                // the recursive search found nothing or was not run.
                if (_possibleRows.Count == 0)
                {
                    foreach (IHTMLElement ele_child in htmltablediv.children)
                    {
                        if (FFHTML.getAttribute(ele_child, "wrapped") != "true")
                            _possibleRows.Add(ele_child);
                    }
                }
            }

            // Caller-supplied candidates come before the collected ones, so they become the first
            // rows.
            if (possibleRows != null)
                _possibleRows = Enumerable.Concat(possibleRows, _possibleRows).ToList();

            // Passed by ref through every row, so a value set while building one row carries over
            // to the rows after it.
            int firstLeafDepth = 0;
            foreach (IHTMLElement ele in _possibleRows)
            {
                try
                {
                    rownum++; // muss al vorher implementiert sein, weil es ein try gibt

                    // Skipped hidden elements add no row, so table.rows positions can differ from
                    // positions in the candidate list.
                    if (FFHTML.isHidden(ele)) continue;

                    // A candidate that is itself a table with more than one row throws, and the
                    // catch below turns this into a null result for the whole method.
                    if (ele.tagName.ToLower() == "table")
                        if (((HTMLTable)ele).rows.length > 1)
                            throw new Exception("tableFound");

                    WrapperTableRow row = new WrapperTableRow();
                    WrapperTableCell headerCell = null;
                    find_datarowcells_inNonTables((IHTMLDOMNode)ele, ref row, 0, ref headerCell, ref firstLeafDepth);

                    table.rows.Add(row);
                    row.setHtmlElement(ele);
                }
                catch (Exception)
                {
                    // Any failure while building a single row discards the whole table instead of
                    // returning a partial one.
                    return null;
                }
            }

            var columnsDic = new Dictionary<string, List<WrapperTableCell>>(20); // 20 bezieht sich drauf wie viele Spalten ohne Nested Trees Sinn machen



            // A new column gets one empty placeholder per row, so every column has exactly
            // table.rows.Count entries and can be indexed by row number.
            void checkOrCreateColumn(string _index)
            {
                if (!columnsDic.ContainsKey(_index))
                {
                    columnsDic[_index] = new List<WrapperTableCell>(table.rows.Count);
                    for (var i = 0; i < table.rows.Count; i++)
                        columnsDic[_index].Add(new WrapperTableCell());
                }
            }
            // Places a cell at its path key in its row's slot and then recurses into its subcells;
            // an empty cell opens no column, but its subcells are still placed.
            void addCellToColumnsDictionary(WrapperTableCell _cell, string _index, int _rowNum)
            {
                if (_cell.contentType != WrapperTableCell.ContentType.Empty)
                {
                    checkOrCreateColumn(_index);
                    columnsDic[_index][_rowNum] = _cell;

                    // Only text cells with content are checked, and a recognised date is stored as
                    // a separate cell under the key plus "D", for example "01D" beside "01".
                    if (finddateColumn && _cell.contentType == WrapperTableCell.ContentType.Text && _cell.text.Length > 0)
                    {
                        WrapperDate date = WrapperDate.extractDate(_cell.text);
                        if (date != null && date.isDate)
                        {
                            // suche Datumswerte ...
                            var c = new WrapperTableCell(date.jsonDate);
                            // ... die werden in die Spalte D (hinzuddiert)
                            var d = _index + "D";

                            checkOrCreateColumn(d);
                            columnsDic[d][_rowNum] = c;
                        }
                    }
                }


                // Subcells are numbered from 00 and joined to the parent key with "-", so the
                // second subcell of top-level cell "02" goes to "02-01".
                if (_cell.subCellsCount > 0)
                {
                    int i = -1;
                    foreach (WrapperTableCell cell in _cell.getSubCells())
                    {
                        i++;
                        // Two-digit padding keeps text order the same as numeric order for indices
                        // below 100, for example "02" before "10".
                        var _ind = _index + (_index.Length > 0 ? "-" : "") + i.ToString("00");
                        addCellToColumnsDictionary(cell, _ind, _rowNum);
                    }
                }
            }
            // x is the row's position in table.rows, which is the slot index used in every column
            // list.
            int x = -1;
            // erstelle dictionary aus spalten (bei tabellenzellen entspricht dies den indices. ist die zeile ein Baum, so erstreckt er sich in die X-Richtung
            // Beispiel: Cell 2-0-1 kommt aus der Spalte columnsDic[2][*][0][1]
            foreach (WrapperTableRow row in table.rows)
            {
                x++;
                int y = -1;
                foreach (WrapperTableCell cell in row.cells)
                {
                    y++;
                    // Top-level cells are keyed by position alone, "00", "01" and so on.
                    var _ind = y.ToString("00");
                    addCellToColumnsDictionary(cell, _ind, x);
                }
            }

            


            // schreibe die aus dic erstellte columnsDic zurück in neue Tabellenzeilen
            List<WrapperTableRow> newrows = new List<WrapperTableRow>();

            rownum = -1;
            // Builds one flat row per tree row, taking that row's slot from every column.
            for (int indexer=0;indexer<table.rows.Count;indexer++)
            {
                WrapperTableRow row = new WrapperTableRow();
                // htmlnum holds the position in table.rows, not in the candidate list.
                row.htmlnum = indexer;
                newrows.Add(row);
                row.setHtmlElement(table.rows[indexer].getHtmlElement());
                // The keys are sorted the same way for every row, so the n-th cell means the same
                // path in each row, and a parent key such as "01" comes before its subcolumns such
                // as "01-00".
                var colkeys = columnsDic.Keys.ToList();
                colkeys.Sort();
                foreach (var _key in colkeys)
                {
                    var col = columnsDic[_key];
                    // The cell is the same object that sits in the tree row, or a placeholder when
                    // that row has nothing at this path.
                    var cell = col[indexer];
                    row.addCell(cell);
                }
                
            }
            // The tree rows are handed over before table.rows is replaced, so they stay reachable
            // next to the flat rows.
            table.setComplexRows(table.rows); // rows sind noch in alter zuvor erstellter ordnung. Nun die alten Rows in eine eigene komplexe Tabelle speichern
            table.rows = newrows; // die neuen Rows ersetzen die alten Rows


            // jede Zeile muss die selbe größe haben, ansonsten im destillierer an einem späteren Stadium crashen
            // sollte zuvor alles auf einheitliche zellenstruktur gesetzt worden sein, nachdem die tabelle (und ihre erweiterten DatumsSpalten) erstellt worden sind

            foreach (WrapperTableRow row in table.rows)
                maxcells = row.cells.Count > maxcells ? row.cells.Count : maxcells;

            // Short rows are filled with empty cells, and colspan_total is reduced by the number
            // added: a row with 3 of 5 cells gets 2 empty cells and colspan_total drops by 2.
            foreach (WrapperTableRow row in table.rows)
            {
                if (row.cells.Count < maxcells)
                {
                    int missingCells = maxcells - row.cells.Count;
                    for (int i = 0; i < missingCells; i++)
                    {
                        row.addCell(new WrapperTableCell());
                    }
                    row.colspan_total -= missingCells;
                }
            }

            return table;
        }

        /// <summary>
        /// Runs the same steps as the mshtml variant, but over Selenium elements, with GetChildren
        /// and GetClasses in place of DOM properties and find_datarowcells_inNonTables_WebDrive
        /// building each row.
        /// </summary>
        private WrapperTable getComplexTableFromDivs_WebDriver(IWebElement htmltablediv, bool finddateColumn = false, List<IWebElement> possibleRows = null)
        {
            WrapperTable table = new WrapperTable();

            List<IWebElement> _possibleRows = new List<IWebElement>();
            // sammelt haufen kinder (maxdepth) zusammen, die evtl div-rows sein könnten
            void addPossibleRows(IWebElement ele, int depth)
            {
                if (ele.isHidden()) return;
                if (ele.GetAttribute("wrapped") == "true") return;

                if (ele.GetClasses().Contains("row"))
                {
                    _possibleRows.Add(ele);
                    return;
                }

                if (depth > 3) return;

                foreach (IWebElement ele_child in ele.GetChildren())
                    addPossibleRows(ele_child, depth + 1);
            }

            if (htmltablediv == null && possibleRows == null)
                return table;

            if (htmltablediv != null)
            {
                // The children are read once here and reused for both the tbody search and the
                // two-child minimum.
                var children = htmltablediv.GetChildren();
                string tag = htmltablediv.TagName.ToLower();
                if (tag == "table")
                {
                    if (children.Count == 0)
                        return table;

                    foreach (IWebElement ele_child in children)
                    {
                        if (ele_child.TagName.ToLower() == "tbody")
                        {
                            htmltablediv = ele_child;
                            break;
                        }
                    }
                }
                else if (children.Count < 2)
                    return table;
            }

            int maxcells = 0;
            int rownum = -1;
            if (htmltablediv != null)
            {
                // Only containers carrying the "table-wrapper" class are searched recursively for
                // row-classed descendants.
                if (htmltablediv.GetClasses().Contains("table-wrapper"))
                    addPossibleRows(htmltablediv, 0);

                if (_possibleRows.Count == 0)
                {
                    foreach (IWebElement ele_child in htmltablediv.GetChildren())
                    {
                        if (ele_child.GetAttribute("wrapped") != "true")
                            _possibleRows.Add(ele_child);
                    }
                }
            }

            if (possibleRows != null)
                _possibleRows = Enumerable.Concat(possibleRows, _possibleRows).ToList();

            // Shared by ref across all rows, just as in the mshtml variant.
            int firstLeafDepth = 0;

            foreach (IWebElement ele in _possibleRows)
            {
                try
                {
                    rownum++; // muss al vorher implementiert sein, weil es ein try gibt

                    if (ele.isHidden()) continue;

                    // Counts every tr element found under the candidate, and more than one makes
                    // the whole method return null through the catch below.
                    if (ele.TagName.ToLower() == "table")
                        if (ele.FindElements(By.TagName("tr")).Count > 1)
                            throw new Exception("tableFound");

                    WrapperTableRow row = new WrapperTableRow();
                    WrapperTableCell headerCell = null;
                    find_datarowcells_inNonTables_WebDrive(ele, ref row, 0, ref headerCell, ref firstLeafDepth);

                    table.rows.Add(row);
                    row.setHtmlElement(ele);
                }
                catch (Exception)
                {
                    // A failure while building any row discards the whole table.
                    return null;
                }
            }

            var columnsDic = new Dictionary<string, List<WrapperTableCell>>(20); // 20 bezieht sich drauf wie viele Spalten ohne Nested Trees Sinn machen



            void checkOrCreateColumn(string _index)
            {
                if (!columnsDic.ContainsKey(_index))
                {
                    // Each column is pre-filled with one empty cell per row so that row indices
                    // stay valid.
                    columnsDic[_index] = new List<WrapperTableCell>(table.rows.Count);
                    for (var i = 0; i < table.rows.Count; i++)
                        columnsDic[_index].Add(new WrapperTableCell());
                }
            }
            void addCellToColumnsDictionary(WrapperTableCell _cell, string _index, int _rowNum)
            {
                if (_cell.contentType != WrapperTableCell.ContentType.Empty)
                {
                    checkOrCreateColumn(_index);
                    columnsDic[_index][_rowNum] = _cell;

                    if (finddateColumn && _cell.contentType == WrapperTableCell.ContentType.Text && _cell.text.Length > 0)
                    {
                        WrapperDate date = WrapperDate.extractDate(_cell.text);
                        if (date != null && date.isDate)
                        {
                            // suche Datumswerte ...
                            var c = new WrapperTableCell(date.jsonDate);
                            // ... die werden in die Spalte D (hinzuddiert)
                            var d = _index + "D";

                            checkOrCreateColumn(d);
                            columnsDic[d][_rowNum] = c;
                        }
                    }
                }


                // Subcells are keyed as "parent-NN" and placed recursively, in the same way as the
                // mshtml variant.
                if (_cell.subCellsCount > 0)
                {
                    int i = -1;
                    foreach (WrapperTableCell cell in _cell.getSubCells())
                    {
                        i++;
                        var _ind = _index + (_index.Length > 0 ? "-" : "") + i.ToString("00");
                        addCellToColumnsDictionary(cell, _ind, _rowNum);
                    }
                }
            }
            int x = -1;
            // erstelle dictionary aus spalten (bei tabellenzellen entspricht dies den indices. ist die zeile ein Baum, so erstreckt er sich in die X-Richtung
            // Beispiel: Cell 2-0-1 kommt aus der Spalte columnsDic[2][*][0][1]
            foreach (WrapperTableRow row in table.rows)
            {
                x++;
                int y = -1;
                foreach (WrapperTableCell cell in row.cells)
                {
                    y++;
                    var _ind = y.ToString("00");
                    addCellToColumnsDictionary(cell, _ind, x);
                }
            }




            // schreibe die aus dic erstellte columnsDic zurück in neue Tabellenzeilen
            List<WrapperTableRow> newrows = new List<WrapperTableRow>();

            rownum = -1;
            for (int indexer = 0; indexer < table.rows.Count; indexer++)
            {
                WrapperTableRow row = new WrapperTableRow();
                row.htmlnum = indexer;
                newrows.Add(row);
                row.setHtmlElement(table.rows[indexer].getHtmlElement());
                // The sorted key order is the same for every row, so columns line up across rows.
                var colkeys = columnsDic.Keys.ToList();
                colkeys.Sort();
                foreach (var _key in colkeys)
                {
                    var col = columnsDic[_key];
                    var cell = col[indexer];
                    row.addCell(cell);
                }

            }
            // The tree rows are kept before the flat rows replace them.
            table.setComplexRows(table.rows); // rows sind noch in alter zuvor erstellter ordnung. Nun die alten Rows in eine eigene komplexe Tabelle speichern
            table.rows = newrows; // die neuen Rows ersetzen die alten Rows


            // jede Zeile muss die selbe größe haben, ansonsten im destillierer an einem späteren Stadium crashen
            // sollte zuvor alles auf einheitliche zellenstruktur gesetzt worden sein, nachdem die tabelle (und ihre erweiterten DatumsSpalten) erstellt worden sind

            foreach (WrapperTableRow row in table.rows)
                maxcells = row.cells.Count > maxcells ? row.cells.Count : maxcells;

            // Pads short rows with empty cells and lowers colspan_total by the number of cells
            // added.
            foreach (WrapperTableRow row in table.rows)
            {
                if (row.cells.Count < maxcells)
                {
                    int missingCells = maxcells - row.cells.Count;
                    for (int i = 0; i < missingCells; i++)
                    {
                        row.addCell(new WrapperTableCell());
                    }
                    row.colspan_total -= missingCells;
                }
            }

            return table;
        }


        /// <summary>
        /// Appends one cell to row for the given cell tree: a leaf is added unchanged, a chain of
        /// single children is followed down to its end, and several children are merged into one
        /// text cell. When extrarow is given, it gets one date-or-empty cell per leaf or per merged
        /// child, so it can grow faster than row.
        /// </summary>
        private void unifySubCellsTreesInNonTable(WrapperTableRow row, WrapperTableCell cell, WrapperTableRow extrarow = null)
        {
            var lst = cell.getSubCells();
            // A null or empty subcell list marks a leaf, which is added as it is.
            if (lst == null || lst.Count == 0) 
            {
                row.addCell(cell);
                if (extrarow != null)
                {
                    WrapperDate d = null;
                    // Dates are looked for only in non-empty text, and extrarow gets exactly one
                    // cell either way, holding the date or left empty.
                    if (cell.text.Length > 0)
                        d = WrapperDate.extractDate(cell.text);
                    WrapperTableCell c = new WrapperTableCell();
                    if (d != null && d.isDate)
                    {
                        c = new WrapperTableCell(d.jsonDate);
                    }
                    extrarow.addCell(c);
                }
                return;
            }
            // A single child adds no information, so the method recurses into it and the wrapper
            // level is dropped.
            if (lst.Count == 1)
            {
                this.unifySubCellsTreesInNonTable(row, lst[0], extrarow);
                return;
            }
            // Joins only the non-empty texts of the direct children with single spaces, so
            // children "a", "" and "b" give "a b", and grandchildren are not read.
            string res = "";
            foreach (WrapperTableCell cel in lst)
            {
                if (cel.text.Length > 0)
                {
                    if (res.Length > 0) res += " ";
                    res += cel.text;
                }
                // Adds one date cell for every child, including children with empty text, so three
                // children add three cells to extrarow but only one cell to row.
                if (extrarow != null)
                {
                    WrapperDate d = null;
                    if(cel.text.Length > 0)
                        d = WrapperDate.extractDate(cel.text);
                    WrapperTableCell c = new WrapperTableCell();
                    if (d != null && d.isDate)
                    {
                        c = new WrapperTableCell(d.jsonDate);
                    }
                    extrarow.addCell(c);
                }
            }
            WrapperTableCell wrapped_cell = new WrapperTableCell(res);
            row.addCell(wrapped_cell);
        }
	}
}
