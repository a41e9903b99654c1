using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using mshtml;
using Talremex.DataExtraction.Web;
using Talremex.GUI;
using Talremex.MoneyManager;

namespace Talremex.DataExtraction.Wrapper
{
    /// <summary>
    /// A table read from a page or a file that may list an account's transactions. isFinancialTable
    /// types its rows (data, header, total, date group) and columns, findSchemaAuto guesses which
    /// column holds what (sf), and getTransactions turns the data rows into transactions. The same
    /// class also serves as the saved layout ("schema") of a table: the user's choices of columns,
    /// account type, billing date and page amount, matched to tables on later visits.
    /// </summary>
    public class WrapperFinancialTable : WrapperTable
    {
        /// <summary>
        /// Column index of each field, -1 when the table has no such column. A balance index at or
        /// past the column count points into billingAmounts (an amount picked on the page).
        /// </summary>
        public class WrapperSchemaFields
        {
            public int account = -1;
            public int transactionDate = -1;
            public int billingDate = -1;
            public int description = -1;
            public int debit = -1;
            public int credit = -1;
            public int balance = -1;
            public int comments = -1;
            public int category = -1;
            public int subcat = -1;
        }

        public string accountType = "";
        public string subType = "";
        public string currencyCode = "";
        /// <summary>
        /// "tra" makes an investment, loan or property account hold transactions instead of
        /// values.
        /// </summary>
        public string dataformat = "";
        public WrapperDate dateFormat;
        public WrapperSchemaFields sf = new WrapperSchemaFields();
        /// <summary>
        /// The layout matched to this table; null until one is chosen or matched.
        /// </summary>
        public WrapperFinancialTable schema;
        public string schemaID = "";
        /// <summary>
        /// One letter per column, as WrapperTableColumn.getColumnSignature gives it ('D' date,
        /// 'T' text, 'A' amount, 'I' integer, ...).
        /// </summary>
        public string tableSignature = "";
        public string status = "";
        public string newtrans = "";
        public WebMacroHTMLElement wmHtmlElem;
        public List<WebData> billingDates;
        public List<WebData> billingAmounts;
        public string billingDateNum = "";
        public WebMacroHTMLElement billingdate_wmHtmlElem;
        public WrapperTableRow billingdate_row;
        public WebMacroHTMLElement billingAmount_wmHtmlElem;
        public WrapperTableRow billingAmount_row;
        /// <summary>
        /// The separate tables found inside this one (one per header row that follows data rows).
        /// Empty when the table is a single table.
        /// </summary>
        [ScriptIgnore]
        public List<WrapperFinancialTable> subTables = new List<WrapperFinancialTable>();

        private static readonly string[] debitHeaderWords = { "debit", "withdraw", "charge", "paid", "expense", "חובה", "חיוב", "משיכ", "cargo", "débito", "soll" };
        private static readonly string[] creditHeaderWords = { "credit", "deposit", "received", "income", "זכות", "הפקד", "abono", "crédito", "haben" };

        public WrapperFinancialTable()
        {
        }

        public WrapperFinancialTable(WrapperTable table)
        {
            if (table == null)
                return;
            rows = table.rows;
            setComplexRows(table.getComplexRows(null));
            columns = table.columns;
            headerRow = table.headerRow;
            accountID = table.accountID;
            title = table.title;
            rowsNumber = table.rowsNumber;
            tableType = table.tableType;
            sampleRows = table.sampleRows;
            accIndex = table.accIndex;
            accExtId = table.accExtId;
            firstDataRowIndex = table.firstDataRowIndex;
            firstDataRowIndexInHtml = table.firstDataRowIndexInHtml;
            dataRowsCount = table.dataRowsCount;
        }

        /// <summary>
        /// Types the rows and columns and tells whether the table holds at least minAmounts data
        /// rows. A data row has an amount, and also a date when at least minAmounts amount rows of
        /// the table have one. Unless nosplit is set, a header row that follows data rows starts a
        /// new table; when two or more of them qualify they are put in subTables.
        /// </summary>
        public bool isFinancialTable(bool nosplit, int minAmounts)
        {
            subTables.Clear();
            if (rows == null || rows.Count == 0)
                return false;

            int width = 0;
            foreach (WrapperTableRow row in rows)
                width = Math.Max(width, row.cells.Count);
            if (width == 0)
                return false;
            // Column statistics read every row at every column index, so short rows are padded
            // with empty cells.
            foreach (WrapperTableRow row in rows)
            {
                while (row.cells.Count < width)
                    row.cells.Add(new WrapperTableCell());
            }

            int amountRows = 0;
            int datedAmountRows = 0;
            foreach (WrapperTableRow row in rows)
            {
                if (row.hasAmounts())
                {
                    amountRows++;
                    if (row.hasContentOfType(WrapperTableCell.ContentType.Date))
                        datedAmountRows++;
                }
            }
            if (amountRows == 0 || amountRows < minAmounts)
                return false;
            bool dated = datedAmountRows >= Math.Max(1, minAmounts);

            firstDataRowIndex = -1;
            string lastFormat = null;
            foreach (WrapperTableRow row in rows)
            {
                string format = getRowFormat(row);
                row.sameFormatAsLast = format == lastFormat;
                lastFormat = format;

                if (row.isEmpty)
                    row.rowType = WrapperTableRow.RowType.SeparatorRow;
                else if (row.hasAmounts() && (!dated || row.hasContentOfType(WrapperTableCell.ContentType.Date)))
                    row.rowType = WrapperTableRow.RowType.DataRow;
                else if (row.uniqueNonEmptyCellsNumber() == 1 && row.hasContentOfType(WrapperTableCell.ContentType.Date))
                    row.rowType = WrapperTableRow.RowType.GroupByDateHeader;
                else if (row.couldBeHeader())
                    row.rowType = WrapperTableRow.RowType.HeaderRow;
                else
                    row.rowType = WrapperTableRow.RowType.Undefined;
            }

            // Counting may turn data rows into total rows (running sums), so the data rows are
            // counted again afterwards.
            columns = getColumns();
            foreach (WrapperTableColumn column in columns)
            {
                column.countContentTypes();
                setColumnType(column);
                column.correctAmountSigns();
            }

            firstDataRowIndex = rows.FindIndex(r => r.rowType == WrapperTableRow.RowType.DataRow);
            dataRowsCount = rows.Count(r => r.rowType == WrapperTableRow.RowType.DataRow);
            if (firstDataRowIndex < 0)
                return false;

            headerRow = null;
            for (int i = firstDataRowIndex - 1; i >= 0; i--)
            {
                if (rows[i].rowType == WrapperTableRow.RowType.HeaderRow)
                {
                    headerRow = rows[i];
                    break;
                }
            }
            firstDataRowIndexInHtml = hasHtmlRowNumbers() ? rows[firstDataRowIndex].htmlnum : firstDataRowIndex;
            tableSignature = getColumnsSignature();
            if (dateFormat == null || !dateFormat.formatDefined)
            {
                foreach (WrapperTableColumn column in columns)
                {
                    if (column.firstDefinedDate != null)
                    {
                        dateFormat = column.firstDefinedDate;
                        break;
                    }
                }
            }
            setSampleRows();

            if (!nosplit)
                split(minAmounts);

            return dataRowsCount >= minAmounts;
        }

        /// <summary>
        /// Guesses the schema fields from the column types: the first date column is the
        /// transaction date and a second one the billing date; the text column with the longest
        /// texts is the description and the next one the comments; among amount columns, one whose
        /// changes follow the other amounts is the balance, and the others are debit and credit
        /// (by their header words, else in that order; a single one is debit). Also fills an empty
        /// subType from the account type and an empty currencyCode from a column currency.
        /// </summary>
        public void findSchemaAuto()
        {
            sf = new WrapperSchemaFields();
            if (subType == "")
                subType = defaultSubType(accountType);
            if (columns == null || rows == null)
                return;

            List<int> dateColumns = new List<int>();
            List<int> textColumns = new List<int>();
            List<int> amountColumns = new List<int>();
            for (int i = 0; i < columns.Count; i++)
            {
                WrapperTableColumn column = columns[i];
                switch (column.columnContentType)
                {
                    case WrapperTableCell.ContentType.Date:
                        dateColumns.Add(i);
                        break;
                    case WrapperTableCell.ContentType.Text:
                        textColumns.Add(i);
                        break;
                    case WrapperTableCell.ContentType.Number:
                        if (column.numberType == WrapperNumber.NumberType.Amount || column.numberType == WrapperNumber.NumberType.Float)
                            amountColumns.Add(i);
                        break;
                }
                if (currencyCode == "" && column.columnCurrency != null && column.columnCurrency.isCurrency)
                    currencyCode = column.columnCurrency.currencyCode;
            }

            if (dateColumns.Count > 0)
                sf.transactionDate = dateColumns[0];
            if (dateColumns.Count > 1)
                sf.billingDate = dateColumns[1];

            List<int> byLength = textColumns.OrderByDescending(c => averageTextLength(c)).ToList();
            if (byLength.Count > 0)
                sf.description = byLength[0];
            if (byLength.Count > 1)
                sf.comments = byLength[1];

            int balanceColumn = findBalanceColumn(amountColumns);
            List<int> amounts = amountColumns.Where(c => c != balanceColumn).ToList();
            sf.balance = balanceColumn;
            if (amounts.Count == 1)
            {
                sf.debit = amounts[0];
            }
            else if (amounts.Count > 1)
            {
                sf.debit = amounts[0];
                sf.credit = amounts[1];
                if (headerHas(amounts[0], creditHeaderWords) || headerHas(amounts[1], debitHeaderWords))
                {
                    sf.debit = amounts[1];
                    sf.credit = amounts[0];
                }
            }
        }

        /// <summary>
        /// The data rows as transactions, read with the matched layout (schema) or, without one,
        /// with this table's own fields. rematchColumns looks each field's column up again by the
        /// layout's header names, for tables whose columns moved since the layout was saved.
        /// Dates that did not settle their day/month order are read with the table's date format.
        /// A card's transactions without a billing date column take billingDate, or the date the
        /// layout points to in doc. An amount picked on the page (layout balance past the columns,
        /// or billingAmount) becomes the balance of the newest transaction, or a lone "balance"
        /// transaction when the table has no rows.
        /// </summary>
        public MoneyCollection<MoneyTransaction> getTransactions(HTMLDocument doc, bool rematchColumns, WrapperDate billingDate = null, WrapperNumber billingAmount = null, GUIManager.ProgressReport progress = null)
        {
            MoneyCollection<MoneyTransaction> transactions = new MoneyCollection<MoneyTransaction>();
            WrapperFinancialTable layout = schema ?? this;
            WrapperSchemaFields fields = layout.sf ?? new WrapperSchemaFields();
            string type = layout.accountType != "" ? layout.accountType : accountType;
            string currency = currencyCode != "" ? currencyCode : layout.currencyCode;
            int layoutColumns = layout.columns == null ? 0 : layout.columns.Count;

            WrapperDate format = null;
            if (dateFormat != null && dateFormat.formatDefined)
                format = dateFormat;
            else if (layout.dateFormat != null && layout.dateFormat.formatDefined)
                format = layout.dateFormat;

            Func<int, int> column = index =>
            {
                if (index < 0 || !rematchColumns || layout == this)
                    return index;
                int moved = layout.rematchColumnNumberByName(index, headerRow);
                return moved >= 0 ? moved : index;
            };
            int dateColumn = column(fields.transactionDate);
            int billingColumn = column(fields.billingDate);
            int descriptionColumn = column(fields.description);
            int commentsColumn = column(fields.comments);
            int categoryColumn = column(fields.category);
            int subcatColumn = column(fields.subcat);
            int debitColumn = column(fields.debit);
            int creditColumn = column(fields.credit);
            int balanceColumn = fields.balance >= 0 && (fields.balance < layoutColumns || layoutColumns == 0) ? column(fields.balance) : -1;

            if (billingDate == null && type == "cc" && billingColumn < 0)
                billingDate = getBillingDate(doc);
            WrapperNumber pageAmount = billingAmount;
            if (pageAmount == null && layoutColumns > 0 && fields.balance >= layoutColumns)
                pageAmount = getAmount(doc);
            if (pageAmount == null && rows != null && rows.Count == 0 && (layout.billingAmount_row != null || layout.billingAmount_wmHtmlElem != null))
                pageAmount = getAmount(doc);

            string groupDate = "";
            string lastDorder = "";
            int sdo = Import.max_html_rows;
            int rowNum = -1;
            int rowCount = rows == null ? 0 : rows.Count;
            foreach (WrapperTableRow row in rows ?? new List<WrapperTableRow>())
            {
                rowNum++;
                if (progress != null)
                    progress.setProgress(rowNum, rowCount);
                if (row.rowType == WrapperTableRow.RowType.GroupByDateHeader)
                {
                    foreach (WrapperTableCell cell in row.cells)
                    {
                        string d = cellDate(cell, format);
                        if (d != "")
                        {
                            groupDate = d;
                            break;
                        }
                    }
                    continue;
                }
                if (row.rowType != WrapperTableRow.RowType.DataRow && !(row.rowType == WrapperTableRow.RowType.Undefined && row.hasAmounts()))
                    continue;

                double amount;
                if (!getRowAmount(row, debitColumn, creditColumn, type, out amount))
                    continue;

                string date = dateColumn >= 0 && dateColumn < row.cells.Count ? cellDate(row.cells[dateColumn], format) : "";
                if (date == "")
                    date = groupDate;
                if (date == "" && dateColumn < 0)
                    date = WrapperDate.toStringSortableDate(DateTime.Today);
                if (date == "")
                    continue;

                MoneyTransaction trans = new MoneyTransaction();
                trans.transactionDate = date;
                trans.dorder = date;
                string booking = billingColumn >= 0 && billingColumn < row.cells.Count ? cellDate(row.cells[billingColumn], format) : "";
                if (booking == "" && billingDate != null && billingDate.isDate)
                    booking = WrapperDate.toStringSortableDate(billingDate.date);
                trans.bookingDate = booking != "" ? booking : date;
                trans.description = cellText(row, descriptionColumn);
                trans.comments = cellText(row, commentsColumn);
                trans.categories = cellText(row, categoryColumn);
                string subcat = cellText(row, subcatColumn);
                if (subcat != "")
                    trans.categories += (trans.categories != "" ? ":" : "") + subcat;
                trans.ammount = amount;
                trans.accas = amount < 0 ? "e" : "i";
                WrapperNumber balance = cellNumber(row, balanceColumn);
                if (balance != null)
                    trans.balance = balance.number;
                trans.currencyCode = currency;
                if (trans.dorder != lastDorder)
                    sdo = Import.max_html_rows;
                trans.sdo = sdo.ToString();
                sdo++;
                lastDorder = trans.dorder;
                transactions.Add(trans);
            }

            if (pageAmount != null && pageAmount.isNumber)
            {
                if (transactions.objlist.Count == 0)
                {
                    string today = WrapperDate.toStringSortableDate(DateTime.Today);
                    MoneyTransaction trans = new MoneyTransaction();
                    trans.description = "balance";
                    trans.transactionDate = today;
                    trans.bookingDate = today;
                    trans.dorder = today;
                    trans.sdo = Import.max_html_rows.ToString();
                    trans.balance = pageAmount.number;
                    trans.currencyCode = currency;
                    transactions.Add(trans);
                }
                else
                {
                    MoneyTransaction newest = transactions.objlist.OrderBy(t => t.dorder, StringComparer.Ordinal).Last();
                    if (double.IsNaN(newest.balance))
                        newest.balance = pageAmount.number;
                }
            }
            return transactions;
        }

        /// <summary>
        /// The amount the layout points to: the first amount of the table row that matches its
        /// saved row, or the number in the page element that best matches its saved element.
        /// Null when neither is found.
        /// </summary>
        public WrapperNumber getAmount(HTMLDocument doc)
        {
            WrapperFinancialTable layout = schema ?? this;
            if (layout.billingAmount_row != null)
            {
                WrapperTableRow row = findMatchingRow(layout.billingAmount_row);
                if (row != null)
                {
                    WrapperNumber number = null;
                    foreach (WrapperTableCell cell in row.cells)
                    {
                        if (cell.contentType != WrapperTableCell.ContentType.Number || cell.wnumber == null || !cell.wnumber.isNumber)
                            continue;
                        if (cell.wnumber.numberType == WrapperNumber.NumberType.Amount)
                            return cell.wnumber;
                        if (number == null)
                            number = cell.wnumber;
                    }
                    if (number != null)
                        return number;
                }
            }
            IHTMLElement element = findPageElement(layout.billingAmount_wmHtmlElem, doc);
            if (element != null)
                return new WrapperNumber(element.innerText ?? "");
            return null;
        }

        /// <summary>
        /// The billing date the layout points to: the first date of the table row that matches
        /// its saved row, or a date in the page element that best matches its saved element. Null
        /// when neither gives a date.
        /// </summary>
        public WrapperDate getBillingDate(HTMLDocument doc)
        {
            WrapperFinancialTable layout = schema ?? this;
            if (layout.billingdate_row != null)
            {
                WrapperTableRow row = findMatchingRow(layout.billingdate_row);
                if (row != null)
                {
                    foreach (WrapperTableCell cell in row.cells)
                    {
                        if (cell.contentType == WrapperTableCell.ContentType.Date && cell.wdate != null && cell.wdate.isDate)
                            return cell.wdate;
                    }
                }
            }
            IHTMLElement element = findPageElement(layout.billingdate_wmHtmlElem, doc);
            if (element != null)
            {
                WrapperDate date = WrapperDate.extractDate(element.innerText ?? "");
                if (date != null && date.isDate)
                    return date;
            }
            return null;
        }

        /// <summary>
        /// Dates found in the table's rows other than data rows (statement lines such as a
        /// billing date), one per row, each labelled with its text and holding its row.
        /// </summary>
        public List<WebData> getTableBillingDates()
        {
            List<WebData> dates = new List<WebData>();
            if (rows == null)
                return dates;
            foreach (WrapperTableRow row in rows)
            {
                if (row.rowType == WrapperTableRow.RowType.DataRow)
                    continue;
                foreach (WrapperTableCell cell in row.cells)
                {
                    if (cell.contentType == WrapperTableCell.ContentType.Date && cell.wdate != null && cell.wdate.isDate)
                    {
                        dates.Add(new WebData(cell.innerText.Trim(), row));
                        break;
                    }
                }
            }
            return dates;
        }

        /// <summary>
        /// Adds every visible leaf element of the page (and its frames) whose short text holds a
        /// date, labelled with that text and holding the element.
        /// </summary>
        public void getDocumentDates(HTMLDocument doc, ref List<WebData> dates)
        {
            if (dates == null)
                dates = new List<WebData>();
            foreach (IHTMLElement element in getLeafTextElements(doc))
            {
                string text = element.innerText.Trim();
                WrapperDate date = WrapperDate.extractDate(text);
                if (date != null && date.isDate)
                    dates.Add(new WebData(text, element));
            }
        }

        /// <summary>
        /// Adds every visible leaf element of the page (and its frames) whose short text is an
        /// amount, labelled with that text and holding the element.
        /// </summary>
        public void getDocumentAmounts(HTMLDocument doc, ref List<WebData> amounts)
        {
            if (amounts == null)
                amounts = new List<WebData>();
            foreach (IHTMLElement element in getLeafTextElements(doc))
            {
                string text = element.innerText.Trim();
                WrapperNumber number = new WrapperNumber(text);
                if (number.isNumber && number.formatDefined && number.numberType == WrapperNumber.NumberType.Amount)
                    amounts.Add(new WebData(text, element));
            }
        }

        /// <summary>
        /// Where the column this layout has at colIndex sits in another table, found by the
        /// header text (case ignored); the same index wins when it also matches. -1 when this
        /// layout or the other table has no header row, or the header text is blank or not found.
        /// </summary>
        public int rematchColumnNumberByName(int colIndex, WrapperTableRow otherHeaderRow)
        {
            if (headerRow == null || otherHeaderRow == null || colIndex < 0 || colIndex >= headerRow.cells.Count)
                return -1;
            string name = (headerRow.cells[colIndex].innerText ?? "").Trim();
            if (name == "")
                return -1;
            if (colIndex < otherHeaderRow.cells.Count && string.Equals((otherHeaderRow.cells[colIndex].innerText ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))
                return colIndex;
            for (int i = 0; i < otherHeaderRow.cells.Count; i++)
            {
                if (string.Equals((otherHeaderRow.cells[i].innerText ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private void setColumnType(WrapperTableColumn column)
        {
            if (column.dates > 0 && column.dates >= column.numbers && column.dates >= column.texts)
            {
                column.columnContentType = WrapperTableCell.ContentType.Date;
            }
            else if (column.numbers > 0 && column.numbers >= column.texts)
            {
                column.columnContentType = WrapperTableCell.ContentType.Number;
                if (column.amounts > 0)
                    column.numberType = WrapperNumber.NumberType.Amount;
                else if (column.floats > 0 && column.floats >= column.integers)
                    column.numberType = WrapperNumber.NumberType.Float;
                else if (column.integers > 0)
                    column.numberType = WrapperNumber.NumberType.Integer;
                else
                    column.numberType = WrapperNumber.NumberType.Undefined;
            }
            else if (column.texts > 0)
            {
                column.columnContentType = WrapperTableCell.ContentType.Text;
            }
            else if (column.currencies > 0)
            {
                column.columnContentType = WrapperTableCell.ContentType.Currency;
            }
            else
            {
                column.columnContentType = WrapperTableCell.ContentType.Empty;
            }
        }

        /// <summary>
        /// The row's layout for total-row detection: 'D' date, 'T' text, 'C' currency, and '_' for
        /// numbers and empty cells, so rows that differ only in which amount column is filled have
        /// the same format.
        /// </summary>
        private static string getRowFormat(WrapperTableRow row)
        {
            char[] format = new char[row.cells.Count];
            for (int i = 0; i < row.cells.Count; i++)
            {
                switch (row.cells[i].contentType)
                {
                    case WrapperTableCell.ContentType.Date: format[i] = 'D'; break;
                    case WrapperTableCell.ContentType.Text: format[i] = 'T'; break;
                    case WrapperTableCell.ContentType.Currency: format[i] = 'C'; break;
                    default: format[i] = '_'; break;
                }
            }
            return new string(format);
        }

        private bool hasHtmlRowNumbers()
        {
            foreach (WrapperTableRow row in rows)
            {
                if (row.htmlnum != 0)
                    return true;
            }
            return false;
        }

        private void split(int minAmounts)
        {
            List<int> starts = new List<int> { 0 };
            bool dataSeen = false;
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].rowType == WrapperTableRow.RowType.DataRow)
                {
                    dataSeen = true;
                }
                else if (rows[i].rowType == WrapperTableRow.RowType.HeaderRow && dataSeen)
                {
                    starts.Add(i);
                    dataSeen = false;
                }
            }
            if (starts.Count < 2)
                return;

            bool htmlNumbers = hasHtmlRowNumbers();
            List<WrapperFinancialTable> parts = new List<WrapperFinancialTable>();
            for (int b = 0; b < starts.Count; b++)
            {
                int from = starts[b];
                int to = b + 1 < starts.Count ? starts[b + 1] : rows.Count;
                WrapperFinancialTable part = new WrapperFinancialTable();
                part.rows = rows.GetRange(from, to - from);
                part.accountType = accountType;
                part.accountID = accountID;
                part.accExtId = accExtId;
                part.accIndex = accIndex;
                part.title = title;
                if (part.isFinancialTable(true, minAmounts))
                {
                    if (!htmlNumbers)
                        part.firstDataRowIndexInHtml = from + part.firstDataRowIndex;
                    parts.Add(part);
                }
            }
            if (parts.Count >= 2)
                subTables.AddRange(parts);
        }

        private static string defaultSubType(string type)
        {
            switch (type)
            {
                case "ca": return "ch";
                case "cc": return "occ";
                case "inv": return "inv";
                case "lo": return "lo";
                case "pr": return "hs";
            }
            return "";
        }

        private double averageTextLength(int columnIndex)
        {
            int count = 0;
            int length = 0;
            foreach (WrapperTableRow row in rows)
            {
                if (row.rowType != WrapperTableRow.RowType.DataRow || columnIndex >= row.cells.Count)
                    continue;
                count++;
                length += (row.cells[columnIndex].innerText ?? "").Trim().Length;
            }
            return count == 0 ? 0 : (double)length / count;
        }

        private bool headerHas(int columnIndex, string[] words)
        {
            if (headerRow == null || columnIndex >= headerRow.cells.Count)
                return false;
            string text = (headerRow.cells[columnIndex].innerText ?? "").ToLowerInvariant();
            return words.Any(w => text.Contains(w));
        }

        /// <summary>
        /// An amount column is the running balance when, between most neighbouring data rows, it
        /// changes by the amount (other amount columns) of one of the two rows; this holds whether
        /// the rows run oldest or newest first. -1 when no column qualifies.
        /// </summary>
        private int findBalanceColumn(List<int> amountColumns)
        {
            if (amountColumns.Count < 2)
                return -1;
            int best = -1;
            int bestMatches = 0;
            List<WrapperTableRow> dataRows = rows.Where(r => r.rowType == WrapperTableRow.RowType.DataRow).ToList();
            foreach (int candidate in amountColumns)
            {
                int pairs = 0;
                int matches = 0;
                for (int i = 1; i < dataRows.Count; i++)
                {
                    WrapperNumber previous = cellNumber(dataRows[i - 1], candidate);
                    WrapperNumber current = cellNumber(dataRows[i], candidate);
                    if (previous == null || current == null)
                        continue;
                    pairs++;
                    double change = Math.Abs(current.number - previous.number);
                    if (Math.Abs(change - rowAmount(dataRows[i], amountColumns, candidate)) < 0.005 ||
                        Math.Abs(change - rowAmount(dataRows[i - 1], amountColumns, candidate)) < 0.005)
                        matches++;
                }
                if (pairs > 0 && matches * 10 >= pairs * 6 && matches > bestMatches)
                {
                    best = candidate;
                    bestMatches = matches;
                }
            }
            return best;
        }

        private static double rowAmount(WrapperTableRow row, List<int> amountColumns, int except)
        {
            foreach (int c in amountColumns)
            {
                if (c == except)
                    continue;
                WrapperNumber number = cellNumber(row, c);
                if (number != null && number.number != 0)
                    return Math.Abs(number.number);
            }
            return double.NaN;
        }

        /// <summary>
        /// Debit and credit columns give credit minus debit (both taken as sizes). A lone debit
        /// column keeps its sign, except on a card, where charges are listed as positive numbers
        /// and become expenses. False when the row has no number in those columns.
        /// </summary>
        private static bool getRowAmount(WrapperTableRow row, int debitColumn, int creditColumn, string type, out double amount)
        {
            amount = 0;
            WrapperNumber debit = cellNumber(row, debitColumn);
            WrapperNumber credit = creditColumn != debitColumn ? cellNumber(row, creditColumn) : null;
            if (debitColumn >= 0 && creditColumn >= 0 && creditColumn != debitColumn)
            {
                if (debit == null && credit == null)
                    return false;
                amount = (credit != null ? Math.Abs(credit.number) : 0) - (debit != null ? Math.Abs(debit.number) : 0);
                return true;
            }
            if (debit != null)
            {
                amount = type == "cc" ? -debit.number : debit.number;
                return true;
            }
            if (credit != null)
            {
                amount = credit.number;
                return true;
            }
            return false;
        }

        private static WrapperNumber cellNumber(WrapperTableRow row, int columnIndex)
        {
            if (columnIndex < 0 || columnIndex >= row.cells.Count)
                return null;
            WrapperTableCell cell = row.cells[columnIndex];
            if (cell.contentType != WrapperTableCell.ContentType.Number || cell.wnumber == null || !cell.wnumber.isNumber)
                return null;
            return cell.wnumber;
        }

        private static string cellText(WrapperTableRow row, int columnIndex)
        {
            if (columnIndex < 0 || columnIndex >= row.cells.Count)
                return "";
            return (row.cells[columnIndex].innerText ?? "").Trim();
        }

        /// <summary>
        /// The cell's date as "yyyy-MM-dd", or "". A date whose day/month order is not settled is
        /// read with format; a date without a year takes the current one, or the year before
        /// when that would put it more than a month ahead.
        /// </summary>
        private static string cellDate(WrapperTableCell cell, WrapperDate format)
        {
            WrapperDate date = cell.wdate;
            if (date == null || !date.isDate)
                date = WrapperDate.extractDate(cell.innerText ?? "");
            if (date == null || !date.isDate)
                return "";
            if (!date.formatDefined && format != null && format.formatDefined)
            {
                date.format = format.format;
                if (!date.isDate)
                    return "";
            }
            if (date.isYearUndefined())
            {
                date.setYear(DateTime.Today.Year);
                if (date.date > DateTime.Today.AddMonths(1))
                    date.setYear(DateTime.Today.Year - 1);
            }
            return WrapperDate.toStringSortableDate(date.date);
        }

        /// <summary>
        /// This table's row that shows the same texts (dates and numbers aside) as a saved row;
        /// the saved row itself when it belongs to this table.
        /// </summary>
        private WrapperTableRow findMatchingRow(WrapperTableRow saved)
        {
            if (rows == null)
                return null;
            if (rows.Contains(saved))
                return saved;
            string key = rowTextKey(saved);
            if (key == "")
                return null;
            foreach (WrapperTableRow row in rows)
            {
                if (rowTextKey(row) == key)
                    return row;
            }
            return null;
        }

        private static string rowTextKey(WrapperTableRow row)
        {
            string key = "";
            foreach (WrapperTableCell cell in row.cells)
            {
                if (cell.contentType == WrapperTableCell.ContentType.Text)
                    key += (cell.innerText ?? "").Trim() + "|";
            }
            return key;
        }

        private static IHTMLElement findPageElement(WebMacroHTMLElement saved, HTMLDocument doc)
        {
            if (saved == null || doc == null)
                return null;
            WebMacroHTMLElement found = FFHTML.find_best_matching_element(saved, FFHTML.GetDocumentsList(doc));
            return found == null ? null : found.element;
        }

        /// <summary>
        /// Visible elements without child elements whose text is short enough to be a single value
        /// (up to 50 characters), from the page and its frames. A frame that cannot be read is
        /// skipped.
        /// </summary>
        private static List<IHTMLElement> getLeafTextElements(HTMLDocument doc)
        {
            List<IHTMLElement> elements = new List<IHTMLElement>();
            if (doc == null)
                return elements;
            foreach (HTMLDocument document in FFHTML.GetDocumentsList(doc))
            {
                try
                {
                    foreach (IHTMLElement element in document.all)
                    {
                        if (element.children.length > 0)
                            continue;
                        string text = element.innerText;
                        if (text == null || text.Trim().Length == 0 || text.Trim().Length > 50)
                            continue;
                        if (FFHTML.isHidden(element))
                            continue;
                        elements.Add(element);
                    }
                }
                catch (Exception)
                {
                    continue;
                }
            }
            return elements;
        }
    }
}
