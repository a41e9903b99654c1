/*
 * Walks an mshtml DOM subtree and turns its visible text into cells of a WrapperTableRow. Each
 * element is first offered to find_datarowcells_inNonTables_add_amount_or_date. Failing that, an
 * element is added whole through find_datarowcells_inNonTables_add_text if it has a non-blank
 * direct text child or no child elements. Other elements are descended into only under the depth
 * rules. The ref parameters row, pcell and depth_first_Leaf are shared by every recursive call, so
 * state set in one branch carries into the next, and meeting a table with more than one row
 * throws, ending the walk.
 */
using System;
using System.Windows.Forms;
using Talremex.DataExtraction.Wrapper;
using mshtml;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;



namespace Talremex.DataExtraction.Web
{
	public partial class WebWrapper
	{
        /// <summary>
        /// depth_first_Leaf stays 0 until the first leaf is reached and is then fixed; e.g. a first
        /// leaf at depth 5 sets it to 5 and later leaves leave it unchanged.
        /// </summary>
        private void find_datarowcells_inNonTables(mshtml.IHTMLDOMNode node, 
                                                   ref WrapperTableRow row, 
                                                   int depth,
                                                   ref WrapperTableCell pcell,
                                                   ref int depth_first_Leaf)
        {
            switch (node.nodeType)
            {
                case 1: //tag
                    mshtml.IHTMLElement element = (mshtml.IHTMLElement) node;
                    // A hidden element is skipped together with its whole subtree.
                    if (FFHTML.isHidden(element)) return;

                    string s_tagname = element.tagName.ToLower();

                    if (s_tagname == "table")
                    {
                        // The caller has to catch the "tableFound" exception; a one-row table is
                        // walked like any other element.
                        if (((mshtml.HTMLTable) element).rows.length > 1)
                        { //form elements like invisible check fields are usually placed in 1-cell tables
                            throw new Exception("tableFound");
                        }
                    }

                    if (s_tagname == "placeholder-directive") { // is always hidden:)
                        return;
                    }

                    string innerText = "";

                    if (element.innerText != null)//we collect only text in the form elements
                    {
                        // Only non-hidden text of the whole subtree is kept here, and it becomes
                        // the cell text when this element is treated as a leaf.
                        innerText += FFHTML.getNonHiddenInnerText(node);
                    }

                    // The helper gets both the filtered text and the raw innerText; a true result
                    // means it took the element, so its children are not visited.
                    if(find_datarowcells_inNonTables_add_amount_or_date(innerText, ref row, depth, ref pcell, element.innerText)) {
                       
                        if(depth_first_Leaf == 0)
                            depth_first_Leaf = depth; 

                        return;
                    }

                    if (element.children != null && element.children.length > 0)
                    {
                        
                       if (node.childNodes != null && node.childNodes.length > 0)
                       { 
                            int n_tag = 0, n_text = 0;
                            // Only direct children are counted, not deeper descendants.
                            foreach (mshtml.IHTMLDOMNode subnode in (mshtml.IHTMLDOMChildrenCollection) node.childNodes)
                            {
                                switch (subnode.nodeType)
                                {
                                    case 1: //tag
                                            if (!FFHTML.isHidden((IHTMLElement) subnode)) n_tag++;
                                        break;
                                    case 3: //text
                                            if (subnode.nodeValue != null && !DBNull.Value.Equals(subnode.nodeValue))
                                            {
                                                string s_value = subnode.nodeValue;
                                                s_value = s_value.Trim(trimChars);
                                                if (s_value.Length > 0) n_text++;
                                            }
                                        break;
                                    default:

                                       break;
                                }
                            }

                            // Any non-blank direct text child makes the element a leaf, so mixed
                            // content such as a bold label followed by a number is added as one
                            // text instead of being split.
                            if (n_tag >= 0 && n_text  > 0 ) 
                            {
                                find_datarowcells_inNonTables_add_text (innerText, ref row, depth, ref pcell);
                                
                                if(depth_first_Leaf == 0)
                                    depth_first_Leaf = depth; 

                                return;
                            }
                       }

                       // Descent happens only when depth is at least MAX_DEPTH or differs from
                       // depth_first_Leaf by at least MAX_DEPTH_LEAFDIF; while depth_first_Leaf is
                       // still 0 that difference is depth itself. Otherwise the element's content
                       // is dropped.
                       if (node.childNodes != null && node.childNodes.length > 0 && (depth >= MAX_DEPTH || Math.Abs (depth - depth_first_Leaf ) >= MAX_DEPTH_LEAFDIF))
                       {
                            if (pcell == null)
                                pcell = new WrapperTableCell();

                            // If the row was empty on entry, then once it holds exactly one cell
                            // after some child, every later child starts with a fresh pcell.
                            int nstart = row.cells.Count;
                            bool new_cell_proposed = false;
                            foreach (mshtml.IHTMLDOMNode n in (mshtml.IHTMLDOMChildrenCollection) node.childNodes)
                            {
                                // Children are visited with depth reduced by one, sharing the same
                                // row, pcell and leaf depth.
                                find_datarowcells_inNonTables(n, ref row, depth - 1, ref pcell,ref depth_first_Leaf);

                                if (nstart == 0)
                                {
                                    if (row.cells.Count == 1)
                                        new_cell_proposed = true;
                                }

                                if (new_cell_proposed) pcell = new WrapperTableCell();

                            }
                       }

                       return;
                    }

                    // An element with no child elements is added as a single text leaf.
                    find_datarowcells_inNonTables_add_text(innerText, ref row, depth, ref pcell);
                    
                    if(depth_first_Leaf == 0)
                        depth_first_Leaf = depth; 

                    return;

                case 3: //#text
                   
                    // nodeValue can come back as DBNull, so it is checked as well as null.
                    if (node.nodeValue != null && !DBNull.Value.Equals(node.nodeValue))//we collect only text in the form elements
                    {
                        string s_value = node.nodeValue;
                        s_value = s_value.Trim(trimChars);
                        if (s_value.Length > 0) {
                            find_datarowcells_inNonTables_add_text (s_value, ref row, depth, ref pcell);
                            
                            if(depth_first_Leaf == 0)
                                depth_first_Leaf = depth; 

                            return;
                        }
                    }
                    // Node types other than 1 and 3 fall out of the switch and add nothing.
                    break; // case 3 (#text)

            } //switch (node.nodeType)

        }
	}
}
