/*
 * Walks an MSHTML document from its body and flattens visible text into a flat list of
 * WrapperTableCell objects held in the shared treecells field. Each call handles one node and
 * recurses into children. An element whose children are only text, SPAN or A becomes a single
 * cell, and its subtree is not visited. Other elements are descended into, and each bare text node
 * found becomes its own cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using mshtml;
using SHDocVw;
using Image = System.Drawing.Image;
using Microsoft.Win32;
using Pechkin;
using Talremex.DataExtraction.Wrapper;

namespace Talremex.DataExtraction.Web
{
    public partial class WebWrapper
    {
        private void find_datatables_in_doctree(HTMLDocument document, bool rewrap = false, string acctype = "", bool searchHidden = false, IHTMLDOMNode node = null)
        {
            // Callers leave node null, so treecells is replaced once per walk; recursive calls
            // pass a child and keep adding to the same list.
            if (node == null)
            {
                node = (IHTMLDOMNode)document.body;
                // The 2000 is only the initial capacity, and the list grows past it.
                treecells = new List<WrapperTableCell>(2000);
            }

            switch (node.nodeType)
            {
                //NODE TYPE ELEMENT
                case 1:
                    IHTMLElement element = (IHTMLElement)node;
                    // Returning here prunes the hidden element's whole subtree unless searchHidden
                    // is set.
                    if (!searchHidden && FFHTML.isHidden(element))
                        return;
                    if (node.childNodes != null && node.childNodes.length > 0)
                    {
                        string sp = "";
                        // Stays true while every element child is SPAN or A; comments and other
                        // non-element children do not clear it.
                        bool isValid = true;
                        foreach (IHTMLDOMNode childNode in (IHTMLDOMChildrenCollection)node.childNodes)
                        {
                            if (childNode.nodeType == 3 && childNode.nodeValue != null && !DBNull.Value.Equals(childNode.nodeValue))
                            {
                                // Parts are joined with no separator: text " Total\r\n" followed
                                // by <span>12</span> yields "Total12".
                                sp += (((string)childNode.nodeValue).Replace("\r", "").Replace("\n", "").Trim());
                            }
                            else if (childNode.nodeType == 1)
                            {
                                IHTMLElement childNodeElement = (IHTMLElement)childNode;
                                if (childNodeElement.tagName == "SPAN" || childNodeElement.tagName == "A")
                                {
                                    if (childNodeElement.innerText != null)
                                        sp += childNodeElement.innerText.Trim();
                                }
                                else
                                {
                                    // Any other child element, such as a DIV, cancels flattening,
                                    // so the walk descends into this element instead.
                                    isValid = false;
                                    break;
                                }
                            }
                        }
                        if (isValid)
                        {
                            WrapperTableCell treecell = new WrapperTableCell(sp);
                            treecells.Add(treecell);
                            // Returning skips the recursion below, so the SPAN and A texts are not
                            // added a second time as separate cells.
                            return;
                        }
                    }
                    // An element with no children adds no cell, and the recursion below then has
                    // nothing to visit.
                    break;

                //NODE TYPE TEXT
                case 3:
                    if (node.nodeValue != null && !DBNull.Value.Equals(node.nodeValue))
                    {
                        // Reached only for text under a non-flattened parent; unlike flattened
                        // text, the value is stored untrimmed.
                        WrapperTableCell textcell = new WrapperTableCell(node.nodeValue);
                        treecells.Add(textcell);
                    }
                    break;

                default:
                    // Comment nodes and every type other than element or text end this branch
                    // without adding a cell.
                    return;
            }

            //NODE RECURSIVE
            if (node.childNodes != null && node.childNodes.length > 0)
            {
                foreach (IHTMLDOMNode childNode in (IHTMLDOMChildrenCollection)node.childNodes)
                {
                    find_datatables_in_doctree(document, rewrap, acctype, searchHidden, childNode);
                }
            }
        }
    }
}
