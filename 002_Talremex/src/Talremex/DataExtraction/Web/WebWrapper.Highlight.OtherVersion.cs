/*
 * Highlights one billing amount at a time in a page rendered through mshtml, and removes per-table
 * download buttons from that page. The highlighted element's id and its previous inline style are
 * kept in the shared fields highlightedAmountID and highlightedAmountOldCss, so each new highlight
 * first restores the old one. Calling highLightAmount with no arguments only restores.
 * clearHighLightFinancialData relies on this by clearing the highlight before it removes buttons.
 * Data tables are matched to the HTML tables in htmlTables in order, counting only data tables
 * that have rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Talremex.DataExtraction.Wrapper;
using System.Data.SQLite;

using mshtml;

using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Web;
using Talremex.Common;

namespace Talremex.DataExtraction.Web
{
	public partial class WebWrapper
	{

		static char[] trimChars = {'\n', ' ', '\t'};

		/// <summary>
		/// Background colours for highlights, five in all; each pairs with the foreground colour at
		/// the same index in highLightColorsFore.
		/// </summary>
		public static string[] highLightColors = { "rgb(217,91,67)", "rgb(236,208,120)", "rgb(192,41,66)", "rgb(84,36,55)", "rgb(83,119,122)" };
		public static string[] highLightColorsFore = { "rgb(255, 255, 255)", "rgb(0, 0, 0)", "rgb(255, 255, 255)", "rgb(255, 255, 255)", "rgb(255, 255, 255)" };

		/// <summary>
		/// A complete style attribute that opens with style=" and ends with a closing quote and a
		/// space, so it can be inserted directly into an HTML tag's attribute list.
		/// </summary>
		private static string download_button_style = "style=\"-moz-box-shadow:inset 0px 1px 0px 0px #a4e271;"+
"-webkit-box-shadow:inset 0px 1px 0px 0px #a4e271;"+
"box-shadow:inset 0px 1px 0px 0px #a4e271;"+
"background-color:#6eac2c;"+
"-moz-border-radius:6px;"+
"-webkit-border-radius:6px;"+
"border-radius:6px;"+
"border:1px solid #74b807;"+
"display:inline-block;"+
"cursor:pointer;"+
"color:#ffffff;"+
"font-family:Arial;"+
"font-size:15px;"+
"font-weight:bold;"+
"padding:6px 24px;"+
"text-decoration:none;"+
"text-shadow:0px 1px 0px #528009;\" ";

		public static string impbtntxt = "Import Table";
		
		public static string imptblinstr = "Define import settings in the side panel.";


        /// <summary>
        /// Restores whatever amount is currently highlighted. Then, if AmountNum indexes an entry
        /// of the first financial table's billingAmounts, it paints that entry's element yellow on
        /// black and records the element's id and former inline style for the next call.
        /// </summary>
        public void highLightAmount(int AmountNum = -1, string color="", string import_status="")
        {
            if (dataTables.Count == 0)
                return;
            WrapperFinancialTable wft = (WrapperFinancialTable) dataTables[0];
            // Restores the old style of the first element found under the stored id in any table's
            // document, then stops.
            foreach (IHTMLElement htmltable in htmlTables)
            {
                try
                {
                    if (htmltable == null || htmltable.document == null)
                        continue;
                    object highlightElem = htmltable.document.getElementById(highlightedAmountID);
                    if (highlightElem != null)
                    {
						((IHTMLElement)highlightElem).style.cssText = highlightedAmountOldCss;
                        break;
                    }
                }
                catch (Exception) { }
            }
            // When the first table has no billing amounts, it borrows the list from the first
            // table that has a non-empty one; if none has one, nothing can be highlighted.
            if (wft.billingAmounts == null)
            {
                foreach (Talremex.DataExtraction.Wrapper.WrapperFinancialTable dt in dataTables)
                {
                    if (dt.billingAmounts != null && dt.billingAmounts.Count > 0)
                    {
                        wft.billingAmounts = dt.billingAmounts;
                        break;
                    }
                }
                if (wft.billingAmounts == null)
                {
                    return;
                }
            }
            //remove highlight class of previous highlighted element            
            if (highlightedAmountID != "" && wft.billingAmounts != null && wft.billingAmounts.Count > 0)
            {
                try
                {
                    // Looks the previous element up again through the document of the first
                    // amount. It drops the id only when this code generated it, so ids the page
                    // already had are kept.
                    IHTMLElement la = (IHTMLElement)wft.billingAmounts[0].obj;
                    IHTMLElement hel = (IHTMLElement)la.document.getElementById(highlightedAmountID);
                    if (hel != null)
                    {
                        hel.style.cssText = highlightedAmountOldCss;
                        if (hel.id != null && hel.id.StartsWith("hlam"))
                        {
                            hel.id = null;
                        }
                    }
                }
                catch (Exception e) { }
            }

            IHTMLElement ihe = null;            
            //Highlight the new amount
            //highlight starts from here
            if (AmountNum < 0 || AmountNum >= wft.billingAmounts.Count)
                return;
            ihe = (IHTMLElement)wft.billingAmounts[AmountNum].obj;
            if (ihe == null)
                return;
            // An existing id is reused; otherwise a unique id of hlam plus the current tick count
            // is set, so the element can be found later by getElementById.
            if (ihe.id != null && ihe.id != "")
            {
                highlightedAmountID = ihe.id;
            }
            else
            {
                ihe.id = "hlam" + DateTime.Now.Ticks.ToString();
                highlightedAmountID = ihe.id;
            }

            // The old inline style must be saved before it is overwritten, because restoring it is
            // how the highlight is removed.
            highlightedAmountOldCss = ihe.style.cssText;
            ihe.style.cssText = "background-color: Yellow !important; color: Black !important;";
        }


        /// <summary>
        /// After clearing any amount highlight, removes the download button of one table, or of
        /// every table when tableNum is -1. An index past the last table does nothing more, and any
        /// exception is swallowed.
        /// </summary>
        public void clearHighLightFinancialData(int tableNum = -1)
        {
            try
            {
                highLightAmount();
                int start = 0;
                int end = dataTables.Count;
                if (tableNum >= dataTables.Count)
                    return;
                if (tableNum > -1)
                {
                    start = tableNum;
                    end = tableNum + 1;
                }
                // tn counts every data table while el counts only those with rows, because
                // htmlTables holds one element per non-empty data table. For data tables [empty,
                // rows, rows], table 1 maps to htmlTables[0] and table 2 to htmlTables[1].
                int el = -1;
                int tn = -1;
                foreach (Talremex.DataExtraction.Wrapper.WrapperTable wt in dataTables)
                {
                    tn++;
                    if (wt.rows == null || wt.rows.Count == 0)
                        continue;
                    el++;
                    if (el >= htmlTables.Count)
                        break;
                    if (tn < start || tn >= end)
                        continue;

                    IHTMLElement he = (IHTMLElement)htmlTables[el];
                    // Button ids use the data-table index tn, not the HTML-table index el.
                    string DownloadButtonID = "gbcmd_dwntblrow_" + tn.ToString();
                    IHTMLElement downButton = ((IHTMLDocument3)he.document).getElementById(DownloadButtonID);
                    if (downButton != null)
                    {
                        ((IHTMLDOMNode)downButton).parentNode.removeChild(((IHTMLDOMNode)downButton));
                    }
                }
            }
            catch (Exception e)
            {
            }

        }
        /// <summary>
        /// Returns wt's zero-based position among tables with the same accountID, counting matches
        /// up to and including wt. For account IDs [5, 7, 5], the third table gives 1. If wt is
        /// never reached, the result is the number of matches minus one, so -1 when none match.
        /// </summary>
        public int getSameAccountIDTableNumber(Talremex.DataExtraction.Wrapper.WrapperTable wt)
        {
            int retval = -1;
            foreach (WrapperTable wti in dataTables)
            {
                if (wt.accountID == wti.accountID)
                    retval++;
                if (wt == wti)
                    return retval;
                
            }
            return retval;
        }
        
        public void test()
        {
        
        
        }

        public static List<WebWrapperTest> testList = new List<WebWrapperTest>();

        /// <summary>
        /// Holds a URL and a table count given at construction; no member shown reads them back.
        /// </summary>
        public class WebWrapperTest
        {
            private string url="";
            private int numtables;

            public WebWrapperTest(string _url, int _numtables)
            {
                url = _url;
                numtables = _numtables;

            }


        }
	}
}
