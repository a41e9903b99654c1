/*
 * Adds text found outside HTML tables to a row being built, either directly as a cell or as a
 * sub-cell of a pending parent cell pcell. The amount-or-date helper adds text only when it parses
 * as a date or number, and returns whether it did. The text helper adds whatever it gets. After
 * adding a sub-cell, both call the pcell helper, which appends the parent to the row when it has
 * sub-cells and is not already the row's last cell.
 */
using System.Web;

using Talremex.DataExtraction.Wrapper;

namespace Talremex.DataExtraction.Web
{
    public partial class WebWrapper
    {
        private bool find_datarowcells_inNonTables_add_amount_or_date(string text, ref WrapperTableRow row, int depth, ref WrapperTableCell pcell, string innerText = "")
        {
            WrapperTableCell cell = new WrapperTableCell(text);
            if ((cell.wdate != null && cell.wdate.isDate) || (cell.wnumber != null && cell.wnumber.isNumber))
            {
                WrapperDate wd = cell.wdate;
                // When the parsed date has no year, innerText is parsed instead, and a date from
                // it that has a year replaces the cell's date and text.
                if (wd != null && wd.isDate && wd.isYearUndefined() && !string.IsNullOrEmpty(innerText))
                {
                    // try to match a new date with same component
                    WrapperDate newDate = WrapperDate.extractDate(innerText);
                    if (newDate != null && newDate.isDate && !newDate.isYearUndefined())
                    {
                        cell.wdate = newDate;
                        cell.text = newDate.jsonDate;
                    }
                }

                if (pcell == null)
                {
                    row.addCell(cell);
                }
                else
                {
                    pcell.addSubCell(cell);
                    find_datarowcells_inNonTables_add_pcell_torow_if_needed(ref row, ref pcell);
                }

                return true;
            }
            return false;
        }

        private void find_datarowcells_inNonTables_add_text(string text, ref WrapperTableRow row, int depth, ref WrapperTableCell pcell)
        {
            WrapperTableCell cell = new WrapperTableCell(text);
            if (pcell == null)
            {
                row.addCell(cell);
            }
            else
            {
                pcell.addSubCell(cell);
                find_datarowcells_inNonTables_add_pcell_torow_if_needed(ref row, ref pcell);
            }

        }

        private bool find_datarowcells_inNonTables_add_pcell_torow_if_needed(ref WrapperTableRow row, ref WrapperTableCell pcell)
        {
            if (pcell != null)
            {
                // Reference comparison against the last cell only stops the parent from being
                // appended again on each sub-cell added in a row.
                if (row.cells.Count == 0 || row.cells[row.cells.Count-1] != pcell)
                {
                    // A parent with no sub-cells is not added to the row.
                    if (pcell.getSubCells() != null && pcell.getSubCells().Count > 0)
                    {
                        row.addCell(pcell);

                        return true;
                    }
                }
            }
            return false;
        }
    }
}
