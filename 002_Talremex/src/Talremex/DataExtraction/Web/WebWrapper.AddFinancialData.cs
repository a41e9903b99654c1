/*
 * Extracts financial data from an HTML document, trying the predefined-table routine first and
 * falling back to the search routine when that returns false or throws.
 */
using Talremex.DataExtraction.Wrapper;
using Talremex.Test;
using mshtml;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talremex.DataExtraction.Web
{
    public partial class WebWrapper
    {

        #region tree part

        //search for elements which contain the patterns. 
        public bool addFinancialData(mshtml.HTMLDocument document, bool rewrap = false, string acctype = "", bool searchHidden=false, bool _nosplit = false)
        {
            bool result = false;
            // Exceptions here are swallowed so the search fallback still runs.
            try
            {
                result = this.addFinancialData_PredefinedTable(document, rewrap, acctype, searchHidden);
                if (result)
                    return true;
            }
            catch { }

            // Only this path receives _nosplit.
            result = this.addFinancialData_Search(document, rewrap, acctype, searchHidden, _nosplit);

            return result;        
        }
        #endregion
    }
}
