/*
 * Turns page markup into WrapperTable rows for data extraction. The recursive walker gathers
 * visible div and ul containers that may act as tables built without table tags. The table builder
 * reads a real table in passes. It widens each row so a colspan cell fills every column it spans,
 * then merges rows grouped by rowspan cells. When a spanning row exists, the rows above it are
 * laid out again on that row's columns, joining header text with sub-header text. Last, every row
 * shorter than the widest row is padded with empty cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using mshtml;
using Talremex.DataExtraction.Wrapper;

namespace Talremex.DataExtraction.Web
{
    public partial class WebWrapper
    {

        /// <summary>
        /// Recursively collects div and ul elements into tableElements in document order, parent
        /// before child. Hidden elements are skipped together with their whole subtree unless
        /// searchHidden is true.
        /// </summary>
        private void getTableElementsNonTable(IHTMLElement ele, ref List<IHTMLElement> tableElements, bool searchHidden = false)
        {
            if (ele == null)
            {
                return;
            }
            var tagName = ele.tagName.ToLower();
            if (!searchHidden && FFHTML.isHidden(ele))
            {
                return;
            }
            if ((tagName == "div" || tagName == "ul"))
            {

                // A container with no child elements is neither collected nor walked further.
                if (ele.children.length == 0)
                {
                    return;
                }
                // A class name containing "row" or "cell" ends the walk at this element, so
                // neither it nor anything inside it is collected.
                if (ele.className != null && ele.className.Contains("row"))
                {
                    return;
                }
                if (ele.className != null && ele.className.Contains("cell"))
                {
                    return;
                }
                tableElements.Add(ele);
            }
            // The walk descends through every tag, including containers already collected, so
            // nested containers are all gathered.
            foreach (var child in ele.children)
            {

                var element = (IHTMLElement)child;
                getTableElementsNonTable(element, ref tableElements, searchHidden);
            }
        }

        private WrapperTable getComplexTable(IHTMLTable htmltable)
        {

            var table = new WrapperTable();
            String id = ((IHTMLElement)htmltable).id;
            // A table without rows gives an empty WrapperTable.
            if (htmltable == null || htmltable.rows.length == 0)
            {
                return table;
            }
            WrapperTableRow rowspanObject = null;
            int maxtemp = 0;
            // This counts hidden rows as well, so htmlnum keeps each row's position in the page
            // table, not in the filtered list.
            int htmlRowNum = -1;
            var htmlTableRows = new List<WrapperTableRow>(htmltable.rows.length);
            var htmltablerows = new List<WrapperTableRow>(htmltable.rows.length);

            foreach (IHTMLTableRow webrow in htmltable.rows)
            {
                htmlRowNum++;
                var rowElement = ((IHTMLElement)webrow);
                if (FFHTML.isHidden(rowElement))
                {
                    continue;
                }
                var row = new WrapperTableRow();
                row.setHtmlElement(rowElement);
                foreach (IHTMLTableCell cell in webrow.cells)
                {
                    var wrapperCell = new WrapperTableCell(cell);
                    row.addCell(wrapperCell);
                    var subCells = wrapperCell.getSubCells();
                    // A cell with colSpan 3 and one sub-cell gives the columns cell, subCells[0],
                    // cell, so every row is as wide as the columns it covers.
                    for (var n = 1; n < wrapperCell.colSpan; n++)
                    {
                        if (wrapperCell.subCellsCount > 0 && n <= wrapperCell.subCellsCount)
                        {
                            row.addCell(subCells[n - 1]);
                            continue;
                        }
                        row.addCell(wrapperCell);
                    }
                }

                row.htmlnum = htmlRowNum;
                htmlTableRows.Add(row);
            }


            // Second pass: a row flagged with rowspan_max above 1 has the rows under its spans
            // merged in, and the index jumps past those rows, so they are not added on their own.
            htmlRowNum = 0;
            while (htmlRowNum < htmlTableRows.Count)
            {
                var row = htmlTableRows[htmlRowNum];
                if (row.rowspan_max > 1)
                {
                    // Only cells whose content is a Number count toward the span height, and the
                    // count starts at 1, so a row without such cells advances by one row.
                    var max = 1;
                    foreach (var tableCell in row.cells)
                    {
                        if (tableCell.contentType != WrapperTableCell.ContentType.Number)
                            continue;
                        max = max < tableCell.rowSpan ? tableCell.rowSpan : max;
                    }
                    // Only the first row with a real span becomes the reference layout, and its
                    // rowspan_max is replaced by the computed height.
                    if (rowspanObject == null && max > 1)
                    {
                        rowspanObject = row;
                        rowspanObject.rowspan_max = max;
                    }
                    mergeSpannedRows(htmlTableRows, htmlRowNum, max);
                    htmlRowNum += max;
                }
                else
                {
                    htmlRowNum++;
                }
                // Rows left with no cells after merging are dropped.
                if (row.cells.Count > 0)
                {
                    htmltablerows.Add(row);
                }
            }

            if (rowspanObject != null)
            {
                // Third pass: rows before the reference row that span at least as far are rebuilt
                // on its column layout. The reference row itself, and all rows after it, take the
                // else branch.
                var htmlRow = -1;
                var afterSpan = false;
                foreach (var row in htmltablerows)
                {
                    htmlRow++;
                    // A negative rowspan_max marks a row to leave out of the result.
                    if (row.rowspan_max < 0)
                        continue;
                    if (row == rowspanObject)
                    {
                        afterSpan = true;
                    }
                    if (!afterSpan && row.rowspan_max >= rowspanObject.rowspan_max)
                    {
                        mergeSpannedRows(htmltablerows, htmlRow, rowspanObject.rowspan_max);
                        var tablerow = new WrapperTableRow();
                        var j = -1;
                        var tempIndex = 1;
                        WrapperTableCell prevCell = null;
                        for (j = 0; j < rowspanObject.cells.Count; j++)
                        {
                            var tableSpanCell = rowspanObject.cells[j];
                            // A row shorter than the reference layout is padded with "-" cells so
                            // row.cells[j] exists.
                            if (row.cells.Count <= j)
                            {
                                row.addCell(new WrapperTableCell("-"));
                            }
                            // A reference column that repeats the previous column's cell was
                            // already handled there.
                            if (j > 0 && tableSpanCell == rowspanObject.cells[j - 1])
                            {
                                continue;
                            }
                            var cell = row.cells[j];
                            int cellSpanDiff = tableSpanCell.subCellsCount - cell.subCellsCount;
                            // When both cells have the same number of sub-cells, the cell and its
                            // sub-cells are copied once.
                            if (cellSpanDiff == 0 && cell != prevCell)
                            {
                                tablerow.addCell(row.cells[j]);
                                if (cell.subCellsCount > 0)
                                {
                                    foreach (var wrapperTableCell in cell.getSubCells())
                                    {
                                        tablerow.addCell(wrapperTableCell);
                                    }
                                }
                                prevCell = cell;
                                continue;
                            }
                            else if (cellSpanDiff > 0 && cell != prevCell)
                            {
                                // If the reference cell has 2 more sub-cells than this one, this
                                // cell is written 3 times to keep columns aligned.
                                for (var i = 0; i <= cellSpanDiff; i++)
                                {
                                    tablerow.addCell(cell);
                                }
                                prevCell = cell;
                                continue;
                            }
                            // tempIndex counts how many times in a row the same cell has appeared.
                            // With cell "Q1" holding sub-cells "A" and "B", three repeats give "Q1
                            // A", "Q1 B", then a copy of "Q1".
                            tempIndex = (prevCell == null || cell != prevCell) ? 1 : tempIndex + 1;
                            WrapperTableCell combinedCell = null;
                            if (tempIndex <= cell.subCellsCount)
                            {
                                combinedCell = new WrapperTableCell(cell.firstText + " " + cell.getSubCells()[tempIndex - 1].firstText);
                            }
                            else
                            {
                                combinedCell = new WrapperTableCell(cell);
                            }
                            tablerow.addCell(combinedCell);
                            prevCell = cell;
                        }

                        table.rows.Add(tablerow);
                        if (maxtemp < tablerow.cells.Count)
                        {
                            maxtemp = tablerow.cells.Count;
                        }
                    }
                    else
                    {
                        // Other rows keep their own layout. Repeated colspan copies are dropped
                        // and each cell's sub-cells are written after it once.
                        var fillRow = new WrapperTableRow();
                        WrapperTableCell prevCell = null;
                        fillRow.htmlnum = row.htmlnum;
                        fillRow.setHtmlElement(row.getHtmlElement());
                        foreach (var cell in row.cells)
                        {
                            // A cell is skipped if it repeats the previous cell or is one of that
                            // cell's sub-cells, since those were already added.
                            if (cell == prevCell || (prevCell != null && prevCell.subCellsCount > 0 && prevCell.getSubCells().Contains(cell)))
                            {
                                continue;
                            }
                            fillRow.addCell(cell);
                            prevCell = cell;
                            if (cell.subCellsCount > 0)
                            {
                                foreach (var wrapperTableCell in cell.getSubCells())
                                {
                                    fillRow.addCell(wrapperTableCell);
                                }
                            }
                        }
                        table.rows.Add(fillRow);
                        if (maxtemp < fillRow.cells.Count)
                        {
                            maxtemp = fillRow.cells.Count;
                        }
                    }
                }
            }
            else
            {
                table.rows = htmltablerows;
            }
            // The widest row sets the width, whichever branch built the rows.
            foreach (WrapperTableRow row in table.rows)
            {
                maxtemp = row.cells.Count > maxtemp ? row.cells.Count : maxtemp;
            }

            foreach (var row in table.rows)
            {
                if (row.cells.Count < maxtemp)
                {
                    // With widths 5 and 3, the second row gets 2 empty cells, and its
                    // colspan_total is lowered by 2.
                    var desiredCellNum = maxtemp - row.cells.Count;
                    for (var i = 0; i < desiredCellNum; i++)
                    {
                        row.addCell(new WrapperTableCell());
                    }
                    row.colspan_total -= desiredCellNum;
                }
            }
            return table;
        }
    }
}
