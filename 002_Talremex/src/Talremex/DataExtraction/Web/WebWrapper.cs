/*
 * Keeps the state of a web-page data wrapper: the financial table schemas, the extracted tables,
 * the HTML table elements they came from, and a list of macro actions. Clearing removes the
 * "wrapped" markers it left on those HTML elements and their documents, then empties the lists.
 * Extraction first tries a predefined-table method and falls back to a search method. Fields
 * marked ScriptIgnore are left out when JavaScriptSerializer serializes the wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talremex.DataExtraction.Wrapper;
using mshtml;
using OpenQA.Selenium;
using OpenQA.Selenium.Firefox;
using static Talremex.DataExtraction.Web.WebMacroAction;
using System.Windows.Forms;
using static Talremex.DataExtraction.Wrapper.WrapperTableCell;
using System.Web.Script.Serialization;
using static Talremex.DataExtraction.Wrapper.WrapperTable;

namespace Talremex.DataExtraction.Web
{
    public partial class WebWrapper
    {

        [ScriptIgnore]
        public int downloadedNewTransactions = 0;
        public List<WrapperFinancialTable> wrapperSchemas = new List<WrapperFinancialTable>();
        [ScriptIgnore]
        public List<WrapperTable> dataTables = new List<WrapperTable>();
        [ScriptIgnore]
        public List<object> htmlTables = new List<object>();
        public List<WebMacroAction> subsequence = new List<WebMacroAction>();
        private List<WrapperTableCell> treecells;

        [ScriptIgnore]
        public string imported_accounts_ids = "";

        public WebWrapper()
        {
        }

        public void clearDataTables()
        {
            // This must run before htmlTables is cleared, since it reads that list to find the
            // marked elements.
            clearWrappedAttributeFromHTML();
            dataTables.Clear();
            htmlTables.Clear();
        }

        #region HTML Wrappers Functions
        public void clearWrappedAttributeFromHTML()
        {
            var mainDocs = new List<IHTMLDocument2>();
            foreach (IHTMLElement tab in htmlTables)
            {
                FFHTML.removeAttribute(tab, "wrapped");
                FFHTML.removeAttribute(tab, "wrapped_nf");
                try
                {
                    // Each distinct owning document is collected once; a table whose document
                    // cannot be read or cast is skipped.
                    if (!mainDocs.Contains((IHTMLDocument2)tab.document))
                        mainDocs.Add((IHTMLDocument2)tab.document);
                }
                catch (Exception) { }
            }
            
            foreach (var mainDoc in mainDocs)
            {
                // This second pass removes "wrapped_nf" from every element of each document, not
                // just from the tables themselves.
                foreach (IHTMLElement element in mainDoc.all)
                {
                    FFHTML.removeAttribute(element, "wrapped_nf");
                }
            }
        }

        private const int MAX_DEPTH = -10;
        private const int MAX_DEPTH_LEAFDIF = 4;


        private string highlightedAmountID = "";
        private string highlightedAmountOldCss = "";

        public bool addFinancialData(WebBrowserManager webBrowserManager, mshtml.HTMLDocument document, bool rewrap = false, string acctype = "", bool searchHidden = false, bool _nosplit = false)
        {
            bool wrapSuccess = false;
            try
            {
                // A false result or an exception here both fall through to the search method
                // below.
                wrapSuccess = addFinancialData_PredefinedTable(document, rewrap, acctype, searchHidden);
                if (wrapSuccess == true)
                    return true;
            }
            catch { }

            wrapSuccess = addFinancialData_Search(document, rewrap, acctype, searchHidden, _nosplit);

            return wrapSuccess;
        }
        #endregion

    }
}
