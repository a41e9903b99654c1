/*
 * Flattens an MSHTML table into a WrapperTable grid whose rows are filled up to a column count
 * fixed by the first row, so that cells spanning rows or columns occupy every slot they cover. The
 * first row sets that count by summing colSpan values. Each later row is built against the row
 * before it, reusing cell objects that still have a row span pending and repeating a cell for its
 * column span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using mshtml;
using Talremex.DataExtraction.Wrapper;
using System.Web.Compilation;
using System.Security.Cryptography;
using System.Web.Script;
using System.Web.Script.Serialization;
using System.Web;
using Talremex.DataExtraction.Web;

namespace Talremex.DataExtraction.Web
{
    public partial class WebWrapper
    {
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
                        // Example: first-row cells with colSpan 2 and 1 give 3, so every later row
                        // is filled up to three slots.
                        reportedcolamount += hc.colSpan;
                        WrapperTableCell wc = new WrapperTableCell(hc);
                        // The stored first-row cell has its colSpan set to 0 and its rowSpan
                        // lowered by one, and that rowSpan is what the next row's rowSpan > 1 test
                        // reads.
                        wc.colSpan = 0; wc.rowSpan--;
                        for (int cspan = 0; cspan < hc.colSpan; cspan++)
                        {
                            if (cspan == 0)
                            {
                                pr.cells.Add(wc);
                            }
                            else
                            {
                                // Slots covered by a first-row colspan get empty cells, which
                                // keeps column indexes aligned with later rows.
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
                    for (int j = 0; j < reportedcolamount; j++)
                    {
                        // The Count guard covers a previous row that ended early. A cell still
                        // above 1 is added as the same object, so its rowSpan counts down across
                        // rows: 3 is reused in the next two rows (3 to 2 to 1), and the row after
                        // that reads a new HTML cell.
                        if (j < pr.cells.Count && pr.cells[j].rowSpan > 1)
                        {
                            ndtr.cells.Add(pr.cells[j]);
                            pr.cells[j].rowSpan--;
                            previouscell = pr.cells[j];
                            cspan = previouscell.colSpan;
                        }
                        else if (cspan > 1)
                        {
                            ndtr.cells.Add(new WrapperTableCell(previouscell));
                            cspan--;

                        }
                        else
                        {
                            if (ic >= row.cells.length)
                            {
                                // Once the HTML row runs out of cells, this row is left shorter
                                // than the column count.
                                break;
                            }
                            WrapperTableCell wc = new WrapperTableCell(row.cells.item(ic++));
                            cspan = wc.colSpan;
                            previouscell = wc;
                            ndtr.cells.Add(wc);
                        }
                    }
                    ndt.rows.Add(ndtr);
                    // The finished row becomes the reference for the next row's span checks.
                    pr = ndtr;
                    ndtr = null;
                }
                i++;
            }
            return ndt;
        }

    }
}
