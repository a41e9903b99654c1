/*
 * Data classes for extracted tables, shaped for JSON output through JavaScriptSerializer, which
 * leaves out any field marked ScriptIgnore. WrapperTable keeps rows of cells and gets its column
 * count from the first data row or from the widest row. From that count it builds one column
 * object per index. It can mirror right-to-left tables, drop leading empty columns and pick up to
 * twenty data rows as a sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Talremex.DataExtraction.Symbols;

namespace Talremex.DataExtraction.Wrapper
{
    // define class to support json serialization
    public class WebData
    {
        /// <summary>
        /// Left out of JSON output, so only the label is written for a WebData.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnoreAttribute]
        public object  obj;
        public string label = "";

        public WebData()
        {
        }

        public WebData(string lbl, object ob)
        {
            this.label = lbl;
            this.obj = ob;
        }
    }

    public class TableExtraInfo
    {
        public TableExtraInfoPosition location;
        public object value;
    }
     
    // define class to support json serialization
    public class WrapperTable
    {
        public List<WrapperTableRow> rows;
        /// <summary>
        /// Being private, this list is not written by the serializer and is reached only through
        /// the two accessors below.
        /// </summary>
        List<WrapperTableRow> complex_rows = null;
        public List<WrapperTableColumn> columns;
        
        public WrapperTableRow headerRow;


        public int rowsNumber;
        public List<WrapperTableRow> sampleRows;
        [System.Web.Script.Serialization.ScriptIgnoreAttribute]
        public int dataRowsCount;


     
        public string accountID = "";
        public string title = "";
        public TableType tableType = TableType.NotDefined;
        public string accIndex = "";
        public string accExtId = "";
        /// <summary>
        /// -1 means no data row is known, which changes how columnsCount and setSampleRows behave.
        /// </summary>
        public int firstDataRowIndex = -1;
         [System.Web.Script.Serialization.ScriptIgnoreAttribute]
        public int firstDataRowIndexInHtml = -1;

        public WrapperTable()
        {
     
            this.rows = new List<WrapperTableRow>();
        }

        public void setComplexRows(List<WrapperTableRow> _complex_rows)
        {
            this.complex_rows = _complex_rows;
        }

        public List<WrapperTableRow> getComplexRows(List<WrapperTableRow> _complex_rows)
        {
            return this.complex_rows;
        }

        public string headerRowString
        {
            get
            {
                // Removes carriage returns, tabs and spaces but keeps line feeds, and gives an
                // empty string when there is no header row.
                if (this.headerRow == null)
                    return "";
                else
                    return this.headerRow.ToString().Replace("\r", "").Replace("\t", "").Replace(" ", "");
            }
        }

         [System.Web.Script.Serialization.ScriptIgnoreAttribute]
        public int columnsCount
        {
            get
            {
                int maxCellsCount = 0;
                if (this.rows != null)
                {
                    // With a valid first data row, that row alone sets the count. For rows of 3, 5
                    // and 4 cells, an index of 0 gives 3, while -1 gives the maximum, 5.
                    if (this.firstDataRowIndex >= 0 && this.rows.Count > this.firstDataRowIndex)
                        return this.rows[this.firstDataRowIndex].cells.Count;
                    else if (this.rows.Count > 0)
                    {
                        foreach (WrapperTableRow row in this.rows)
                            maxCellsCount = row.cells.Count > maxCellsCount ? row.cells.Count : maxCellsCount;
                    }
                }
                return maxCellsCount;
            }
        }

        public List<WrapperTableColumn> getColumns()
        {
            List<WrapperTableColumn> columns = new List<WrapperTableColumn>(this.columnsCount);
            // columnsCount is recomputed on each pass, and each column gets the table and its own
            // index.
            for (int i = 0; i < this.columnsCount; i++)
            {
                WrapperTableColumn column = new WrapperTableColumn(this, i);
                columns.Add(column);
            }
            return columns;
        }        
        
        public string getColumnsSignature()
        {
            if(this.columns == null)
                return "";
            
            string signature = "";
            // Joins the column signatures in list order. The result is empty when no columns are
            // assigned.
            for (int i = 0; i < this.columns.Count; i++)
                signature += columns[i].getColumnSignature();
            return signature;
        }

        public enum TableType { FinancialTable, NotDefined };

        public void reverse_rtl()
        {
            foreach (WrapperTableRow row in this.rows)
            {
                // Reverses each row's cells in place.
                row.cells.Reverse();
            }
            if (this.columns != null)
            {
                this.columns.Reverse();
                // Renumbers the columns to their new positions, so with three columns the old
                // column 2 becomes column 0.
                for (int i = 0; i < columns.Count; i++)
                {
                    this.columns[i]._columnNumber = i;
                }
            }
        }

        public override string ToString()
        {
            return this.getColumnsSignature();
        }

        public void setSampleRows()
        {
            int sampleMaxSize = 20;
            this.sampleRows = new List<WrapperTableRow>(sampleMaxSize);
            // The bound counts from row 0, not from firstDataRowIndex. With 100 rows and a first
            // data row of 5, only rows 5 to 19 are examined, and only DataRow rows are kept.
            int sampleCount = this.rows.Count > sampleMaxSize ? sampleMaxSize : this.rows.Count;
            if (this.firstDataRowIndex < 0)
                return;
            try
            {
                for (int i = this.firstDataRowIndex; i < sampleCount; i++)
                {
                    if (this.rows[i].rowType == WrapperTableRow.RowType.DataRow)
                        this.sampleRows.Add(this.rows[i]);
                }
            }
            catch { }
            this.rowsNumber = this.rows.Count;
        }

        public int TrimColumns()
        {
            int trimCount = 0;
            // Counts the leading columns whose content is Empty and stops at the first one that is
            // not.
            foreach (WrapperTableColumn column in this.columns)
            {
                if (column.columnContentType != WrapperTableCell.ContentType.Empty)
                    break;
                trimCount++;
            }

            if (trimCount > 0)
            {
                foreach (WrapperTableRow row in this.rows)
                {
                    // Drops that many leading cells from each row. For columns Empty, Empty, Text,
                    // a five-cell row keeps cells 2 to 4.
                    row.cells = row.cells.GetRange(trimCount, row.cells.Count - trimCount);
                }
            }
            return trimCount;
        }
    }

}
