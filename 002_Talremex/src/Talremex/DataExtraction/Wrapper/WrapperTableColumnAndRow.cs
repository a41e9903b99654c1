/*
 * WrapperTableColumn and WrapperTableRow describe one parsed table held by a WrapperTable. A
 * column keeps a back-reference to that table and reads table.rows to work out its statistics.
 * countContentTypes makes one pass over the rows. It decides which rows are totals by comparing
 * cell values with running sums, then tallies the content types of data-row cells into the
 * column's counters. correctAmountSigns reads those counters, so it must run after
 * countContentTypes. A cell object repeated at adjacent positions is counted only once. Row types
 * changed while scanning one column stay changed for the next column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Talremex.DataExtraction.Wrapper
{
    /// <summary>
    /// Counters are filled by countContentTypes; fields marked ScriptIgnore are left out when
    /// JavaScriptSerializer serializes the column.
    /// </summary>
    public class WrapperTableColumn
    {
        public int _columnNumber;

        public bool dateOrNumber;
        public WrapperTableCell.ContentType columnContentType = WrapperTableCell.ContentType.Empty;
        public WrapperNumber.NumberType numberType = WrapperNumber.NumberType.Undefined;
        [ScriptIgnore]
        public WrapperDate firstDefinedDate;
        public WrapperCurrency columnCurrency;
        public bool dummy_column;
        [ScriptIgnore]
        public int empties_total;

        [ScriptIgnore]
        public int dates = 0;
        [ScriptIgnore]
        public int texts = 0;
        [ScriptIgnore]
        public int empties = 0;
        [ScriptIgnore]
        public int numbers = 0;
        [ScriptIgnore]
        public int numbersAndDates = 0;
        [ScriptIgnore]
        public int currencies = 0;
        [ScriptIgnore]
        public int floats = 0;
        [ScriptIgnore]
        public int amounts = 0;
        [ScriptIgnore]
        public int integers = 0;
        [ScriptIgnore]
        public int undefined = 0;
        [ScriptIgnore]
        public int positives = 0;
        [ScriptIgnore]
        public int positiveSigns = 0;
        [ScriptIgnore]
        public int negatives = 0;
        [ScriptIgnore]
        public double total = 0;
        /// <summary>
        /// Stays NaN until a confirmed subtotal that follows a data row is added, then holds the
        /// sum of such subtotals.
        /// </summary>
        [ScriptIgnore]
        public double totalrow_total = Double.NaN;
        [ScriptIgnore]
        public double average = 0;

        /// <summary>
        /// Set only by the two-argument constructor; isHidden returns false while it is null.
        /// </summary>
        [ScriptIgnore]
        private WrapperTable table;

        public WrapperTableColumn()
        {
        }

        public WrapperTableColumn(WrapperTable wrapperTable, int columnNumber)
        {
            _columnNumber = columnNumber;
            table = wrapperTable;
        }

        /// <summary>
        /// The column is hidden if it is a dummy or if its cell in the first data row is hidden; it
        /// is false when there are no rows or firstDataRowIndex is out of range.
        /// </summary>
        public bool isHidden
        {
            get 
            {
                if (table == null || table.rows == null || table.rows.Count == 0)
                    return false;

                if (dummy_column)
                    return true;

                if (table.firstDataRowIndex >= 0 && table.firstDataRowIndex < table.rows.Count)
                {
                    WrapperTableRow wtr = table.rows[table.firstDataRowIndex];
                    if (wtr.cells[_columnNumber].isHidden)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Counts across rows of every type, skipping rows too short to reach this column and cells
        /// that are the same object as their left neighbour.
        /// </summary>
        public int countContentOfType(WrapperTableCell.ContentType contentType)
        {
            int count = 0;
            foreach (WrapperTableRow row in table.rows)
            {
                if (_columnNumber >= row.cells.Count)
                    continue;
                if (_columnNumber > 0 && row.cells[_columnNumber] == row.cells[_columnNumber - 1])
                    continue;
                if (row.cells[_columnNumber].contentType == contentType)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Builds a row's type and the column's counters in one pass, so the total logic sees sums
        /// only of data rows above the current row.
        /// </summary>
        public void countContentTypes()
        {
            int rowIndex = -1;
            WrapperTableRow prevrow = null;
            WrapperTableRow nextrow = null;
            // accum sums data-row numbers since the last total, and accum2 sums numbers of
            // unmatched non-data rows; both reset when a total is confirmed.
            double accum = 0;
            double accum2 = 0;
            // Non-data rows whose value did not match a total; if a later row matches accum +
            // accum2, they are turned back into data rows.
            List<WrapperTableRow> totalsCandidates = new List<WrapperTableRow>();
            // Data rows seen since the last total; the first total rule needs at least one.
            int numstotal = 0;
            bool totalRowsExist = false;

            foreach (WrapperTableRow row in table.rows)
            {
                rowIndex++;

                // The cell is read before the column-bounds check below, so it is null for a row
                // that holds fewer than _columnNumber + 1 cells.
                WrapperTableCell cell = _columnNumber < row.cells.Count ? row.cells[_columnNumber] : null;
                // Once this column has confirmed a total, a later row still marked TotalRow is
                // reset to DataRow so that it is judged again; a repeated merged cell is left
                // alone.
                if (cell != null && totalRowsExist && row.rowType == WrapperTableRow.RowType.TotalRow && (_columnNumber == 0 || cell != row.cells[_columnNumber - 1]))
                {
                    row.rowType = WrapperTableRow.RowType.DataRow;
                }

                nextrow = (rowIndex + 1 < table.rows.Count ? table.rows[rowIndex + 1] : null);

                // A row too short for this column counts as empty and is skipped entirely, so it
                // never becomes prevrow.
                if (_columnNumber >= row.cells.Count)
                {
                    empties_total++;
                    continue;
                }
                if (row.cells[_columnNumber].contentType == WrapperTableCell.ContentType.Empty)
                {
                    empties_total++;
                }
                if (row.rowType == WrapperTableRow.RowType.DataRow)
                    numstotal++;

                bool rowTypeFound = false;
                #region Определение строк ИТОГО

                // The cast throws InvalidCastException if the table is not a
                // WrapperFinancialTable; total detection is skipped when accountType is "ca".
                if (((WrapperFinancialTable)table).accountType != "ca")
                {

                    // Only non-data rows, or data rows that end a block (last row, followed by an
                    // Undefined row, or formatted unlike the row above), are tested as totals.
                    if (row.rowType != WrapperTableRow.RowType.DataRow || (row.rowType == WrapperTableRow.RowType.DataRow && (nextrow == null || nextrow.rowType == WrapperTableRow.RowType.Undefined || !row.sameFormatAsLast)))
                    {
                        if (cell.contentType == WrapperTableCell.ContentType.Number)
                        {
                            // A row can be a total if the cell is an Amount, or if a sum is
                            // pending and the row has no formatted amount cells.
                            if (cell.wnumber.numberType == WrapperNumber.NumberType.Amount
                                || (accum != 0 && !row.hasAmounts())
                                )
                            {
                                double accdiff = Math.Abs(accum - cell.wnumber.number);
                                // For example, data rows 10.25 and 20.50 give accum 30.75, and a
                                // differently formatted later row with 31.00 has accdiff 0.25 <
                                // 0.49, so it qualifies. Rows already typed TotalRow always
                                // contain "total", because ToString starts with the row type name.
                                // A row also needs no numbers left of this column; at column 0,
                                // countContentOfType(…, 0) counts the whole row.
                                if ((accdiff <= 0.001 ||
                                    (rowIndex > table.firstDataRowIndex && row.sameFormatAsLast == false && accdiff < 0.49) ||
                                                    (row.sameFormatAsLast == false && row.ToString().ToLower().Contains("total"))
                                    )
                                    && (row.countContentOfType(WrapperTableCell.ContentType.Number, _columnNumber) == 0 || row.rowType == WrapperTableRow.RowType.TotalRow))
                                {
                                    #region Определение строки тотала
                                    // Becomes a total only when its format differs from the row
                                    // above and data rows precede it; otherwise only
                                    // totalrow_total is updated.
                                    if (row.sameFormatAsLast == false && numstotal > 0)
                                    {
                                        row.rowType = WrapperTableRow.RowType.TotalRow;
                                        rowTypeFound = true;
                                        accum = 0;
                                        accum2 = 0;
                                        numstotal = 0;
                                        totalRowsExist = true;
                                    }

                                    // Subtotals sitting right after data rows build the grand
                                    // total that is checked on the last row.
                                    if (prevrow != null && prevrow.rowType == WrapperTableRow.RowType.DataRow)
                                    {
                                        if (double.IsNaN(totalrow_total)) totalrow_total = 0;

                                        totalrow_total += cell.wnumber.number;
                                    }
                                    #endregion
                                }
                                else
                                {
                                    // Tests again, counting the values of earlier unmatched
                                    // candidate rows.
                                    if (Math.Abs(accum + accum2 - cell.wnumber.number) <= 0.001)
                                    {
                                        if (
                                            (rowIndex > table.firstDataRowIndex
                                            && row.sameFormatAsLast == false)
                                            && 
                                            (row.countContentOfType(WrapperTableCell.ContentType.Number, _columnNumber) == 0 || row.rowType == WrapperTableRow.RowType.TotalRow)
                                            )
                                        {
                                            row.rowType = WrapperTableRow.RowType.TotalRow;
                                            rowTypeFound = true;
                                            accum = 0;
                                            accum2 = 0;
                                            numstotal = 0;
                                            totalRowsExist = true;
                                            foreach (WrapperTableRow totc in totalsCandidates)
                                            {
                                                totc.rowType = WrapperTableRow.RowType.DataRow;
                                            }
                                            // Candidates were non-data rows when seen, so they
                                            // missed the tally below; they are added to amounts
                                            // here.
                                            amounts += totalsCandidates.Count;
                                            totalsCandidates.Clear();
                                        }
                                    }
                                    else
                                    {
                                        // An unmatched non-data row is kept as a candidate that a
                                        // later total may include.
                                        if (row.rowType != WrapperTableRow.RowType.DataRow)
                                        {
                                            accum2 += cell.wnumber.number;
                                            totalsCandidates.Add(row);
                                        }
                                    }
                                }

                                // For example, subtotals 30 and 70 make totalrow_total 100, so a
                                // last row of 100 after a total row becomes the grand total. While
                                // the value is NaN the comparison is false.
                                if (nextrow == null && Math.Abs(totalrow_total - cell.wnumber.number) <= 0.001)
                                {
                                    if (prevrow != null && prevrow.rowType == WrapperTableRow.RowType.TotalRow)
                                    {
                                        rowTypeFound = true;
                                        row.rowType = WrapperTableRow.RowType.TotalRow;
                                    }
                                }


                                // A row that arrived as TotalRow but was not confirmed by this
                                // column becomes a data row.
                                if (rowTypeFound == false)
                                {
                                    if (row.rowType == WrapperTableRow.RowType.TotalRow && cell.contentType == WrapperTableCell.ContentType.Number)
                                    {
                                        row.rowType = WrapperTableRow.RowType.DataRow;
                                    }
                                }
                            }
                        }
                    }

                }

                #endregion

                // Totals, headers and other non-data rows are left out of the content counts.
                if (row.rowType != WrapperTableRow.RowType.DataRow)
                {
                    prevrow = row;
                    continue;
                }

                #region Подсчет количества типов контента в столбцах

                if (!(_columnNumber > 0 && cell == row.cells[_columnNumber - 1]))
                {

                    switch (cell.contentType)
                    {
                        case WrapperTableCell.ContentType.Date:
                            // Keeps the first date whose format is defined; later dates only raise
                            // the count.
                            if (firstDefinedDate == null && cell.wdate.formatDefined == true)
                                firstDefinedDate = cell.wdate;
                            dates++;
                            break;

                        case WrapperTableCell.ContentType.Empty:
                            empties++;
                            break;

                        case WrapperTableCell.ContentType.Number:
                            #region Number
                            numbers++;
                            switch (cell.wnumber.numberType)
                            {
                                case WrapperNumber.NumberType.Amount:
                                    amounts++;
                                    break;
                                case WrapperNumber.NumberType.Float:
                                    floats++;
                                    break;
                                case WrapperNumber.NumberType.Integer:
                                    integers++;
                                    break;
                                case WrapperNumber.NumberType.Undefined:
                                    undefined++;
                                    break;
                            }
                            total += cell.wnumber.number;
                            // accum feeds total detection on the rows that follow.
                            accum += cell.wnumber.number;
                            if (cell.wnumber.number < 0)
                                negatives++;
                            if (cell.wnumber.number > 0)
                                positives++;

                            // Explicit plus signs are counted for correctAmountSigns.
                            if (cell.text.StartsWith("+"))
                                positiveSigns++;

                            // The first number carrying a currency sets the column currency,
                            // whereas a Currency cell below overwrites it each time, so the last
                            // one wins.
                            if (cell.wcurrency != null && cell.wcurrency.isCurrency == true && columnCurrency == null)
                            {
                                columnCurrency = cell.wcurrency;
                            }

                            if (cell.wdate != null && row.cells[_columnNumber].wdate.isDate)
                                numbersAndDates++;
                            #endregion
                            break;

                        case WrapperTableCell.ContentType.Currency:
                            columnCurrency = row.cells[_columnNumber].wcurrency;
                            currencies++;
                            break;

                        case WrapperTableCell.ContentType.Text:
                            texts++;
                            break;

                    }

                    // prevrow moves only for counted data rows and non-data rows, not for repeated
                    // merged cells or short rows.
                    prevrow = row;

                } // if (!(_columnNumber > 0 && cell == row.cells[_columnNumber - 1]))

                #endregion

            } // foreach (WrapperTableRow row in table.rows)

            // average stays 0 when the column has no numbers.
            if (numbers > 0)
            {
                average = total / numbers;
            }
        }

        /// <summary>
        /// When a column has no negatives and only some positive numbers carry "+", unsigned
        /// amounts are taken as negative. For example, +100, 50 and +20 give positives 3 and
        /// positiveSigns 2, so 50 becomes -50. Rows of every type are changed, though the counters
        /// come only from data rows.
        /// </summary>
        public void correctAmountSigns()
        {
            if (positiveSigns > 0 && positives > 0 && negatives == 0 && positiveSigns != positives)
            {
                int rowIndex = -1;
                foreach (WrapperTableRow row in table.rows)
                {
                    rowIndex++;
                    if (_columnNumber >= row.cells.Count)
                        continue;
                    WrapperTableCell cell = row.cells[_columnNumber];
                    if (cell.contentType == WrapperTableCell.ContentType.Number && cell.wnumber.numberType == WrapperNumber.NumberType.Amount)
                    {
                        if (!cell.text.StartsWith("+"))
                        {
                            // Using -Abs keeps the value negative if the method runs twice.
                            cell.wnumber.number = -Math.Abs(cell.wnumber.number);
                        }
                    }
                }
            }
        }

        public override string ToString()
        {
            return "Column " + _columnNumber + ", type: " + columnContentType;
        }

        /// <summary>
        /// Returns one letter: the first letter of the number type for Number columns, otherwise of
        /// the content type, e.g. "A" for Amount or "D" for Date; dummy columns give "".
        /// </summary>
        public string getColumnSignature()
        {
            string contentsignature = "";
            if (columnContentType == WrapperTableCell.ContentType.Number)
            {
                contentsignature = numberType.ToString();
            }
            else
            {
                contentsignature = columnContentType.ToString();
            }

            if (dummy_column)
                return "";

            return contentsignature[0].ToString();
        }
    }

    /// <summary>
    /// Holds a table row's cells in order, along with the colspan and rowspan values collected as
    /// cells are added.
    /// </summary>
    public class WrapperTableRow
    {
        // константы
        public enum RowType
        {
            HeaderRow = 0,
            DataRow = 1,
            TotalRow = 2,
            SeparatorRow = 3,
            Undefined = 4,
            GroupByDateHeader = 5
        }
        // rowspan/colspan
        public int rowspan_max = 1;
        public int colspan_total = 0;
        public List<WrapperTableCell> cells;

        public int htmlnum = 0;
        public WrapperTableRow()
        {
            cells = new List<WrapperTableCell>();
        }

        // строка таблицы. данная переменная хранит тип введенной строки
        public WrapperTableRow.RowType rowType = WrapperTableRow.RowType.Undefined;

        private object htmlElement;

        public void setHtmlElement(object ele)
        {
            htmlElement = ele;
        }

        public object getHtmlElement()
        {
            return htmlElement;
        }

        /// <summary>
        /// Set outside these classes and read by total detection, where a change of format marks a
        /// possible total row.
        /// </summary>
        public bool sameFormatAsLast
        {
            get;
            set;
        }

        public bool totalrow
        {
            get;
            set;
        }

        // Добавление ячейки в список. Плюсуем под итоговых ячеек для последующего подсчета количества итоговых ячеек в элементе TD
        public void addCell(WrapperTableCell cell)
        {
            // Tracks the largest rowSpan and the sum of colSpan values of the added cells.
            if (this.rowspan_max < cell.rowSpan)
                this.rowspan_max = cell.rowSpan;
            colspan_total += cell.colSpan;
            cells.Add(cell);
        }

        public bool hasContentOfType(WrapperTableCell.ContentType contentType)
        {
            foreach (WrapperTableCell cell in cells)
            {
                if (cell.contentType == contentType)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// A row can be a header if it has no numbers or dates and at least three distinct
        /// non-empty cells; a cell spanning three columns counts once.
        /// </summary>
        public bool couldBeHeader()
        {
            int nonEmpties = 0;

            for (int num = 0; num < cells.Count; num++)
            {
                WrapperTableCell cell = cells[num];
                if (cell.contentType == WrapperTableCell.ContentType.Number ||
                    cell.contentType == WrapperTableCell.ContentType.Date)
                    return false;

                if (cell.contentType != WrapperTableCell.ContentType.Empty)
                {
                    nonEmpties++;
                    // Jumps over the positions a spanning cell also occupies, so the loop's own
                    // increment lands on the next distinct cell.
                    if (cell.colSpan > 1)
                        num = num + cell.colSpan - 1;
                }
            }

            if (nonEmpties >= 3)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts only the first until cells, e.g. until 3 checks cells 0 to 2; until 0 means the
        /// whole row.
        /// </summary>
        public int countContentOfType(WrapperTableCell.ContentType contentType, int until = 0)
        {
            int count = 0;

            if (until == 0)
                until = cells.Count;
            int num = 0;
            foreach (WrapperTableCell cell in cells)
            {
                if (cell.contentType == contentType)
                    count++;
                num++;
                if (num >= until)
                    break;
            }

            return count;
        }

        /// <summary>
        /// Only Number cells with a defined format and Amount type count.
        /// </summary>
        public bool hasAmounts()
        {
            foreach (WrapperTableCell cell in cells)
            {
                if (cell.contentType == WrapperTableCell.ContentType.Number)
                {
                    if (cell.wnumber != null && cell.wnumber.formatDefined == true && cell.wnumber.numberType == WrapperNumber.NumberType.Amount)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Every cell is preceded by " | ", so the output reads "DataRow |  | a | b".
        /// </summary>
        public override String ToString()
        {
            string result = "";

            result = rowType.ToString() + " | ";

            foreach (WrapperTableCell cell in cells)
            {
                if (result.Length > 0)
                {
                    result += " | ";
                }
                result += cell.ToString();
            }

            return result;
        }

        public string getFirstTexts()
        {
            string ret = "";
            foreach (WrapperTableCell cell in cells)
            {
                ret += " | ";
                ret += cell.firstText;
            }

            return ret;
        }

        /// <summary>
        /// Returns the index of the first cell whose text contains (or equals) str; with no match
        /// it returns the last index, and -1 only for a row without cells.
        /// </summary>
        public int getColumnIndex(string str, bool contains = true)
        {
            int index = -1;
            if (contains)
            {
                foreach (WrapperTableCell wtc in cells)
                {
                    index++;
                    if (wtc.text.Contains(str))
                        return index;
                }
            }
            else
            {
                foreach (WrapperTableCell wtc in cells)
                {
                    index++;
                    if (wtc.text == str)
                        return index;
                }
            }

            return index;
        }


        /// <summary>
        /// A row with no cells counts as empty.
        /// </summary>
        public bool isEmpty
        {
            get
            {
                foreach (WrapperTableCell cell in cells)
                {
                    if (cell.contentType != WrapperTableCell.ContentType.Empty)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Uses the same colspan skip as couldBeHeader, so a merged cell counts once.
        /// </summary>
        public int uniqueNonEmptyCellsNumber()
        {
            int count = 0;

            // Если очередная ячейка был объединенной - прибавляем ее количество, -1 в для, т.к. и так счетчик прибавляется
            for (int num = 0; num < cells.Count; num++)
            {
                WrapperTableCell cell = cells[num];
                if (cell.contentType != WrapperTableCell.ContentType.Empty)
                {
                    count++;
                    if (cell.colSpan > 1)
                        num = num + cell.colSpan - 1;
                }
            }

            return count;
        }
    }
}
