/*
 * Holds the rows and columns of an extracted table, plus account, title and type metadata for it.
 * The column count comes from the first data row when one is known, otherwise from the widest row.
 * Column views are built per index, and their signatures are joined to form the table's signature,
 * which ToString also returns. reverse_rtl flips the cell and column order in place. setSampleRows
 * keeps the data rows found among the first 20 rows and records the total row count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talremex.DataExtraction.Wrapper;
using System.Web.Script.Serialization;

namespace Talremex.DataExtraction.Wrapper
{
    public class WrapperTable
    {
        public List<WrapperTableRow> rows;
        private List<WrapperTableRow> complex_rows;
        public List<WrapperTableColumn> columns;
        public enum TableType { FinancialTable, NotDefined}
        public WrapperTableRow headerRow;

        public string accountID = "";
        public string title = "";

        public int rowsNumber;
        public TableType tableType = TableType.NotDefined;

        public List<WrapperTableRow> sampleRows;

        public string accIndex = "";
        public string accExtId = "";

        /// <summary>
        /// A value of -1 means no data row was located, and both columnsCount and setSampleRows
        /// branch on it.
        /// </summary>
        public int firstDataRowIndex = -1;
        /// <summary>
        /// Fields marked ScriptIgnore are left out by JavaScriptSerializer.
        /// </summary>
        [ScriptIgnore]
        public int firstDataRowIndexInHtml = -1;
        
        [ScriptIgnore]
        public int dataRowsCount;

        public WrapperTable()
        {
            rows = new List<WrapperTableRow>();
        }
        public void setComplexRows(List<WrapperTableRow> _complex_rows) {
            complex_rows = _complex_rows;
        }
        public List<WrapperTableRow> getComplexRows(List<WrapperTableRow> _complex_rows)
        {
            return complex_rows;
        }
        public string headerRowString{
            get {
                if (headerRow == null) return "";
                // Returns an empty string when there is no header row, otherwise the header text
                // with carriage returns, tabs and spaces removed.
                return headerRow.ToString().Replace("\r", "").Replace("\t","").Replace(" ","");
            }
        }
        [ScriptIgnore]
        public int columnsCount
        {
            get {
                int columns = 0;
                // With a data row known, its cell count wins even if other rows are wider; with no
                // rows the result is 0.
                if (firstDataRowIndex >= 0)
                {
                    return rows[firstDataRowIndex].cells.Count;
                }
                if (rows.Count > 0)
                {
                    foreach (WrapperTableRow row in rows)
                    {
                        columns = (row.cells.Count > columns) ? row.cells.Count : columns;
                    }
                }
                return columns;
            }
        }

        public List<WrapperTableColumn> getColumns() {
             List<WrapperTableColumn> lst = new List<WrapperTableColumn>(columnsCount);
             // columnsCount is recomputed on every loop check, and each column is built from this
             // table and its index.
             for (int i = 0; i < columnsCount; i++)
             {
                 lst.Add(new WrapperTableColumn(this,i));
             }
            return lst;
        }

        public string getColumnsSignature()
        {
            if (columns == null) return "";
            string sgn = "";
            for (int i = 0; i < columns.Count; i++)
            {
               // Signatures are joined in column order with no separator, so a null column list
               // yields an empty string.
               sgn += columns[i].getColumnSignature();
            }
            return sgn;
        }
        public void reverse_rtl() {
            foreach (WrapperTableRow row in rows)
            {
                // This reverses the cell order inside each row in place.
                row.cells.Reverse();
            }
            if (columns != null) {
                columns.Reverse();
                //update columns numbers
                for (int i = 0; i < columns.Count; i++)
                {
                    // After the reversal, column numbers are reset to match their new positions.
                    columns[i]._columnNumber = i;
                }
            }
        }
        
        public override string ToString()
        {
            return getColumnsSignature();
        }

        public void setSampleRows()
        {
            int rowsMaxSample = 20;

            sampleRows = new List<WrapperTableRow>(rowsMaxSample);
            int rowsToAdd = (rows.Count > rowsMaxSample) ? rowsMaxSample : rows.Count;
            // With no data row known, sampleRows stays empty and rowsNumber is left as it was.
            if (firstDataRowIndex < 0) return;
            try
            {
                // Indices run from firstDataRowIndex up to min(rows.Count, 20). For example, with
                // 50 rows and a first data row of 3, rows 3 to 19 are checked and only DataRow
                // ones are kept.
                for (int i = firstDataRowIndex; i < rowsToAdd; i++)
                {
                    if (rows[i].rowType == WrapperTableRow.RowType.DataRow)
                    {
                        sampleRows.Add(rows[i]);
                    }
                }
            }
            catch { }
            // This runs even if sampling threw an exception, because the catch block swallows it.
            rowsNumber = rows.Count;
        }
    }
}
