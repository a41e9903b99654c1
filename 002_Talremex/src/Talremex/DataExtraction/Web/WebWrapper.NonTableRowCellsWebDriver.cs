/*
 * Walks a Selenium element subtree recursively and collects its visible text into cells of a row,
 * for content that is not laid out as a data table. Before each element is examined its text nodes
 * are turned into elements, and they are restored in the finally block whatever the outcome. Text
 * that the amount-or-date helper accepts, or plain leaf text, becomes a cell. depth_first_Leaf
 * records the depth of the first leaf found and is shared through every recursive call by ref.
 */
using HtmlAgilityPack;
using Talremex.DataExtraction.WebDriver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Talremex.DataExtraction.Wrapper;
using Microsoft.Toolkit.Uwp.Notifications;
using OpenQA.Selenium;

namespace Talremex.DataExtraction.Web
{
    public partial class WebWrapper
    {
        /// <summary>
        /// depth is reduced by one per level, and a depth_first_Leaf of 0 means no leaf has been
        /// recorded yet.
        /// </summary>
        private void find_datarowcells_inNonTables_WebDrive(IWebElement ele, ref WrapperTableRow row, int depth, ref WrapperTableCell pcell, ref int depth_first_Leaf)
        {
            ele.ElementifyTextNodes();
            try
            {
                if (!ele.IsElementifiedTextNode())
                {
                    if (ele.isHidden())
                        return;
                    string s = ele.TagName.ToLower();
                    if (s == "table")
                    {
                        ReadOnlyCollection<IWebElement> rows = ele.FindElements(By.TagName("tr"));
                        // An element holding more than two rows, or exactly two rows whose first
                        // row has more than one td or th, counts as a real table. Two rows with
                        // three cells in the first row throws here.
                        if (rows.Count > 2 || (rows.Count > 1 && rows.Count <= 2 && rows[0].FindElements(By.CssSelector("td,th")).Count>1))
                            throw new Exception("tableFound");
                    }
                    if (s == "placeholder-directive")
                        return;
                    string text = ele.GetVisibleInnerText();
                    // When the helper returns true, the element's text has been taken as an amount
                    // or date, so its children are not visited.
                    if (find_datarowcells_inNonTables_add_amount_or_date(text, ref row, depth, ref pcell, text))
                    {
                        if (depth_first_Leaf == 0)
                            depth_first_Leaf = depth;
                        return;
                    }

                    IReadOnlyCollection<IWebElement> eles = ele.GetChildren(); 
                    if (eles.Count > 0)
                    {
                        int visibleEleCount = 0, visibleValidTextNodeCount = 0;
                        foreach (IWebElement cele in eles)
                        {
                            if (!cele.IsElementifiedTextNode())
                            {
                                if (!cele.isHidden())
                                    visibleEleCount++;
                            }
                            else
                            {
                                string t = cele.GetText();
                                t = t.Trim(trimChars);
                                if (t.Length > 0)
                                    visibleValidTextNodeCount++;
                            }
                        }
                        // This branch is taken whenever at least one child text node has non-blank
                        // text after trimming. The whole inner text of the element then becomes
                        // one cell.
                        if (visibleEleCount >= 0 && visibleValidTextNodeCount > 0)
                        {
                            find_datarowcells_inNonTables_add_text(text, ref row, depth, ref pcell);
                            if (depth_first_Leaf == 0)
                                depth_first_Leaf = depth;
                            return;
                        }
                        else if (eles.Count > 0 && !(depth < MAX_DEPTH && Math.Abs(depth - depth_first_Leaf) < MAX_DEPTH_LEAFDIF))
                        {
                            //   We're important - but lets not get too deep, as it may "lock" and take all the hardware memory
                        
                            if (pcell == null)
                                pcell = new WrapperTableCell();

                            int oldRowCount = row.cells.Count;
                            bool valueAdded = false;

                            foreach (IWebElement cele in eles)
                            {
                                if (!cele.IsElementifiedTextNode())
                                { find_datarowcells_inNonTables_WebDrive(cele, ref row, depth - 1, ref pcell, ref depth_first_Leaf);
                                    // Once the first child fills an empty row with exactly one
                                    // cell, valueAdded stays true, so every later child starts
                                    // with a fresh pcell.
                                    if (oldRowCount == 0 && row.cells.Count==1)
                                        valueAdded = true;    
                                    if (valueAdded)
                                        pcell = new WrapperTableCell();
                                }
                            }

                        }
                    }
                    else
                    {   find_datarowcells_inNonTables_add_text(text, ref row, depth, ref pcell);
                        if (depth_first_Leaf == 0)
                            depth_first_Leaf = depth;
                        return;
                    }
                }
                else
                {
                    string text = ele.GetText();
                    // Text nodes whose text is empty after trimming add nothing and leave
                    // depth_first_Leaf unchanged.
                    text = text.Trim(trimChars);
                    if (text.Length > 0)
                    {
                        find_datarowcells_inNonTables_add_text(text, ref row, depth, ref pcell);
                        if (depth_first_Leaf == 0)
                            depth_first_Leaf = depth;
                      }
                }
            }
            catch { return; }
            finally { ele.UnelementifyTextNodes(); }
        }
    }
}
