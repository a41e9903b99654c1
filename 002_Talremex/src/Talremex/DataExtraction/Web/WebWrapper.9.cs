using Talremex.Config;
using Talremex.Confutil;
using Talremex.Constants;
using Talremex.DataExtraction.Patterns;
using Talremex.DataExtraction.Wrapper;
using Talremex.Interfaces;
using Talremex.Models;
using Talremex.Security;
using Talremex.System;
using Talremex.test;
using Talremex.Test;
using Talremex.Utilities;
using mshtml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talremex.DataExtraction.Web
{
    public partial class WebWrapper
    {
        /// <summary>
        /// Unlike the fields marked ScriptIgnore, this list is included when the object is
        /// serialized.
        /// </summary>
        public List<Talremex.DataExtraction.Wrapper.WrapperFinancialTable> wrapperSchemas = new List<WrapperFinancialTable>();
        [System.Web.Script.Serialization.ScriptIgnore]
        public int downloadedNewTransactions;
        [System.Web.Script.Serialization.ScriptIgnore]
        public List<WrapperTable> dataTables = new List<WrapperTable>();
        [System.Web.Script.Serialization.ScriptIgnore]
        public List<object> htmlTables = new List<object>();
        public List<WebMacroAction> subsequence = new List<WebMacroAction>();
        private List<WrapperTableCell> treecells;
        [System.Web.Script.Serialization.ScriptIgnore]
        public string imported_accounts_ids = "";
        private string highlightedAmountID = "";
        private string highlightedAmountOldCss = "";

        #region tree part
        private const int MAX_DEPTH = -10, MAX_DEPTH_LEAFDIF = 4;

        //search for elements which contain the patterns. 
        public bool addFinancialData(mshtml.HTMLDocument document, bool rewrap = false, string acctype = "", bool searchHidden=false, bool _nosplit = false)
        {
            bool result = false;
            try
            {
                // Known table layouts are tried first; only a true result skips the general
                // search.
                result = this.addFinancialData_PredefinedTable(document, rewrap, acctype, searchHidden);
                if (result)
                    return true;
            }
            catch { }

            // Reached when the predefined attempt returns false or throws; its exceptions are
            // swallowed so the general search always gets a chance.
            result = this.addFinancialData_Search(document, rewrap, acctype, searchHidden, _nosplit);

            return result;        
        }
        public void clearDataTables()
        {
            // Markers are removed before the lists are emptied, since htmlTables is the only
            // record of which elements carry them.
            clearWrappedAttributeFromHTML();
            dataTables.Clear();
            htmlTables.Clear();
        }
        public void clearWrappedAttributeFromHTML()
        {
            //remove wrapped attribute
            List<mshtml.IHTMLDocument2> doclist = new List<mshtml.IHTMLDocument2>();
            foreach (mshtml.IHTMLElement htmlTable in this.htmlTables)
            {
                FFHTML.removeAttribute(htmlTable, "wrapped");
                FFHTML.removeAttribute(htmlTable, "wrapped_nf");

                try
                {
                    // Each document is collected once, so the full element sweep below runs a
                    // single time per document even when several tables share it.
                    if (!doclist.Contains((mshtml.IHTMLDocument2)htmlTable.document))
                        doclist.Add((mshtml.IHTMLDocument2)htmlTable.document);
                }
                catch { }
            }
            // "wrapped_nf" can also sit on elements other than the recorded tables, so every
            // element of each owning document is cleared too.
            foreach (IHTMLDocument2 doc in doclist)
            {
                foreach (mshtml.IHTMLElement el in doc.all)
                {
                    FFHTML.removeAttribute(el, "wrapped_nf");
                }
            }
        }
        #endregion
    }
}
