using BoxUtilities;
using Talremex.DataExtraction.Parser;
using Talremex.DataExtraction.Wrapper;
using HtmlAgilityPack;
using mshtml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Support.UI;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Net;
using System.Windows.Forms;
using Tesseract;
using Cookie = OpenQA.Selenium.Cookie;

namespace Talremex.DataExtraction.Web
{
    public partial class WebWrapper
    {
		#region public method



		private void find_datatables_in_doctree(HTMLDocument document, bool rewrap = false, string acctype = "", bool searchHidden = false, IHTMLDOMNode node = null)
		{
			//load default doc body to node on first try
			if (node == null)
			{
				// First call only: starts from the body and resets the collected cells, so each
				// top-level call begins with a fresh list.
				node = (IHTMLDOMNode) document.body;
				treecells = new List<WrapperTableCell>(2000);
			}


			//check if what we are looking at is a div value and we are not searching for hidden
			if (node.nodeType == 1)
			{

				var e = (IHTMLElement) node;
				// A hidden element drops its whole subtree unless searchHidden is set.
				if (!searchHidden && FFHTML.isHidden(e))
				{
					return; //skip further exploring by DIV tags if it is hidden
				}

				//if we have children, lets iterate them and check if they are at our length
				if (node.childNodes != null && node.childNodes.length > 0)
				{
					var accstring = "";
					var valid = true;
					//do a foreach for maximum flexibility
					foreach (IHTMLDOMNode cl in (IHTMLDOMChildrenCollection) node.childNodes)
					{
						//take the text of text nodes
						if (cl.nodeType == 3 && cl.nodeValue != null && !DBNull.Value.Equals(cl.nodeValue))
						{
							//remove newlines and whitespaces
							accstring += cl.nodeValue.Replace("\r", "").Replace("\n", "").Trim();
						}
						else if (cl.nodeType == 1)
						{
							var el = (IHTMLElement) cl;
							//only allow spans and a tags for now
							if (el.tagName == "SPAN" || el.tagName == "A")
							{
								if (el.innerText != null)
									accstring += el.innerText.Trim();
							}
							else
							{
								// Any other child element makes this node a container, so the text
								// gathered so far is dropped and the children are searched one by
								// one below.
								valid = false;
								break;
							}
						}
					}
					// Reached even when all children were empty text or comments, so an empty cell
					// can be added.
					if (valid)
					{
						//push back data if have reached the end of a div that is unique and visible
						var inserter = new WrapperTableCell(accstring);
						treecells.Add(inserter);
						// Stop here so SPAN and A children are not collected a second time.
						return;
					}
				}
			}
			else if (node.nodeType == 3)
			{
				//if we have content
				if (node.nodeValue != null && !DBNull.Value.Equals(node.nodeValue)) treecells.Add(new WrapperTableCell(node.nodeValue));
			}
			else
			{
				// Comments and other node types add no cell and are not searched.
				return;
			}
			//iterate if we haven't found our div yet
			if (node.childNodes != null && node.childNodes.length > 0)
			{
				//use recursion to iterate through the doc till we have through the whole doc tree
				foreach (IHTMLDOMNode cl in (IHTMLDOMChildrenCollection) node.childNodes)
				{
					// Text children reached here become cells untrimmed, unlike the joined text
					// above.
					find_datatables_in_doctree(document, rewrap, acctype, searchHidden, cl);
				}
			}
		}
		#endregion
	}
}
