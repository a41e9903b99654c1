/*
 * Wraps one table cell taken from an MSHTML element, a Selenium web element or a plain string, and
 * reduces it to its visible text plus a first text fragment. The DOM constructors gather the text
 * first, since getContentType classifies the cell from firstText and innerText, and only then read
 * spans and call init. init may split a numeric cell whose text runs past firstText into a
 * two-column cell with one sub-cell. The text walkers share the instance fields innerText,
 * firstText and setfirsttext, so firstText is captured once, at the first point any walk yields
 * text.
 */
using System;
using System.Collections.Generic;
using Talremex.DataExtraction.WebDriver;


namespace Talremex.DataExtraction.Wrapper
{
    public partial class WrapperTableCell
    {
        /// <summary>
        /// Classification of a cell's text; the contentType field defaults to Empty, which the
        /// parameterless constructor keeps.
        /// </summary>
        public enum ContentType { Text, Number, Date, Currency, Empty, Mixed }

        /// <summary>
        /// At most one of these element references is set, by the constructor that matches the
        /// source; isHidden picks its check from whichever is non-null, and neither is set for
        /// string or copied cells.
        /// </summary>
        mshtml.IHTMLElement htmlcell = null;
        OpenQA.Selenium.IWebElement htmlcellWeb = null;


        /// <summary>
        /// init reads wnumber.numberType whenever contentType is Number, so classification must
        /// fill wnumber in that case.
        /// </summary>
        public WrapperNumber wnumber = null;
        public WrapperDate wdate = null;
        public WrapperCurrency wcurrency = null;
        /// <summary>
        /// innerText is the whole visible text and firstText the part captured when text first
        /// appeared; comparing the two tells whether the cell holds more than one piece.
        /// </summary>
        public string innerText = "";
        public string firstText = "";
        /// <summary>
        /// Stays true until firstText has been captured; the recursive walkers share it, so only
        /// the first capture counts.
        /// </summary>
        bool setfirsttext = true;
        /// <summary>
        /// Spans default to 1 and are overwritten only by the table-cell constructors; init can
        /// raise colSpan to 2 when it splits the cell.
        /// </summary>
        public int colSpan = 1;
        public int rowSpan = 1;

        public ContentType contentType = ContentType.Empty;
        /// <summary>
        /// Created lazily by addSubCell, so it stays null for a cell that was never split.
        /// </summary>
        List<WrapperTableCell> subCells = null;

        public string text = "";
        public string href = "";


        public WrapperTableCell()
        {

        }

        /// <summary>
        /// Both texts are the same string, so the single-argument classification is enough; init
        /// uses this to classify the remainder it cuts off.
        /// </summary>
        public WrapperTableCell(string str)
        {
            innerText = str;
            firstText = str;
            contentType = getContentType(firstText);
        }

        /// <summary>
        /// Copies text, classification, parsed values and link, but not spans, sub-cells or element
        /// references, so a copy reports spans of 1, no sub-cells and isHidden false.
        /// </summary>
        public WrapperTableCell(WrapperTableCell wcell)
        {
            innerText = wcell.innerText;
            firstText = wcell.firstText;
            contentType = wcell.contentType;
            text = wcell.text;
            wnumber = wcell.wnumber;
            wdate = wcell.wdate;
            wcurrency = wcell.wcurrency;
            href = wcell.href;
        }

        /// <summary>
        /// Text must be gathered before classification because getInnerText2 fills firstText as a
        /// side effect.
        /// </summary>
        public WrapperTableCell(mshtml.IHTMLTableCell cell)
        {
            htmlcell = (mshtml.IHTMLElement)cell;
            innerText = getInnerText2((mshtml.IHTMLElement)cell);
            contentType = getContentType(firstText, innerText);

            // When the two-part check still says Text but the cell held more than its first
            // fragment, the full text is classified on its own.
            if (contentType == ContentType.Text && firstText != innerText)
            {
                contentType = getContentType(innerText);
            }

            colSpan = cell.colSpan;
            rowSpan = cell.rowSpan;

            init();
        }

        /// <summary>
        /// Same order as the MSHTML constructor: the extension method hands back firstText through
        /// its out argument before classification.
        /// </summary>
        public WrapperTableCell(OpenQA.Selenium.IWebElement cell)
        {
            htmlcellWeb = cell;
            innerText = getInnerText(cell);

            contentType = getContentType(firstText, innerText);

            if (contentType == ContentType.Text && firstText != innerText)
            {
                contentType = getContentType(innerText);
            }

            // TryParse writes 0 to its out argument when parsing fails, so a cell without the
            // attribute gets the default of 1 back.
            if (!Int32.TryParse(cell.GetAttribute("colspan"), out colSpan)) colSpan = 1;
            if (!Int32.TryParse(cell.GetAttribute("rowspan"), out rowSpan)) rowSpan = 1;

            init();
        }

        /// <summary>
        /// Runs only from the two table-cell constructors, after spans are read, so a colSpan of 2
        /// set here replaces the value from the markup.
        /// </summary>
        void init()
        {
            if (contentType == ContentType.Number)
            {
                //제목(varchar) 하나의 셀에 숫자와 문자열이 섞여있는 경우 (예:10월전격계약 + 가,나,다,라 업체)
                if (wnumber.numberType == WrapperNumber.NumberType.Amount)
                {
                    //중첩된 셀인 경우 (숫자 + 문자열)
                    if (firstText != innerText)
                    {
                        // Example: firstText "100" and innerText "100200" give the remainder
                        // "200"; if it also classifies as an Amount, the cell becomes two columns,
                        // innerText is cut back to "100" and "200" lives in the sub-cell.
                        // Substring needs firstText to be no longer than innerText.
                        string s2 = innerText.Substring(firstText.Length);
                        WrapperTableCell wc2 = new WrapperTableCell(s2);
                        if (wc2.contentType == ContentType.Number && wc2.wnumber.numberType == WrapperNumber.NumberType.Amount)
                        {//숫자와 문자열을 분리시키고 innerText에는 숫자만 남김
                            colSpan = 2;
                            addSubCell(wc2);
                            innerText = firstText;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the table-cell constructor, this one keeps spans at 1, skips the Text re-check
        /// and never calls init.
        /// </summary>
        public WrapperTableCell(mshtml.IHTMLElement cell)
        {
            htmlcell = cell;
            innerText = getInnerText2(cell);
            contentType = getContentType(firstText, innerText);
        }

        /// <summary>
        /// Capacity 1 matches init, which adds a single sub-cell.
        /// </summary>
        public void addSubCell(WrapperTableCell subcell)
        {
            if (subCells == null)
            {
                subCells = new List<WrapperTableCell>(1);
            }
            subCells.Add(subcell);
        }
        /// <summary>
        /// Returns null, not an empty list, when no sub-cell exists; subCellsCount covers that case
        /// with 0.
        /// </summary>
        public List<WrapperTableCell> getSubCells()
        {
            return subCells;
        }
        public int subCellsCount
        {
            get
            {
                if (subCells == null)
                {
                    return 0;
                }
                return subCells.Count;
            }
        }

        /// <summary>
        /// A cell built from a string or copied has no element and counts as visible.
        /// </summary>
        public bool isHidden
        {
            get
            {
                if (htmlcell == null && htmlcellWeb == null)
                {
                    return false;
                }

                if (htmlcell == null)
                {
                    return htmlcellWeb.isHidden();
                }
                else
                {
                    return Web.FFHTML.isTextHidden(htmlcell);
                }
            }
        }

        /// <summary>
        /// Element-based walk: text right after the start tag, then each visible child through
        /// getInnerText2 followed by the text after it. Once firstText holds something, a block, br
        /// or absolutely positioned child inserts one space and stops further growth of firstText.
        /// </summary>
        string getInnerText(mshtml.IHTMLElement element)
        {
            if (element == null || element.innerText == null || element.tagName.ToLower() == "script" || Talremex.DataExtraction.Web.FFHTML.isTextHidden(element))
            {
                return "";
            }
            string txt = "";
            string text = element.innerText;

            // A cell whose entire text is "Open Drawer" yields nothing.
            if (text == "Open Drawer")
            {
                return "";
            }


            string before = (element as mshtml.IHTMLElement2).getAdjacentText("afterBegin");
            if (before != null && before.Length > 0)
            {
                before = before.Replace("\n", "").Replace("\r", "");
                // Text made only of spaces is skipped, so whitespace between tags does not start
                // firstText.
                if (before.Trim().Length > 0)
                {
                    txt += before;
                    if (setfirsttext)
                    {
                        firstText += before;
                    }
                }
            }

            // getInnerText2 on a child also overwrites the innerText field and may capture
            // firstText itself.
            foreach (mshtml.IHTMLElement child in element.children)
            {
                if (!Web.FFHTML.isTextHidden(child))
                {
                    mshtml.IHTMLElement2 child2 = child as mshtml.IHTMLElement2;
                    if (firstText.Length > 0)
                    {
                        if (child2.currentStyle.display == "block" || child.tagName.ToLower() == "br" || child2.currentStyle.position == "absolute")
                        {
                            if (txt.Length > 0)
                            {
                                txt += " ";
                            }

                            setfirsttext = false;
                        }
                    }
                    string s = getInnerText2(child);
                    txt += s;
                }
                string after = (child as mshtml.IHTMLElement2).getAdjacentText("afterEnd");
                if (after != null)
                {
                    after = after.Replace("\n", "").Replace("\r", "");
                    string after_trim = after.Trim();
                    // Trailing text already at the end of txt is not added a second time.
                    if (after_trim.Length > 0 && !txt.EndsWith(after_trim))
                    {
                        txt += after;
                        if (setfirsttext)
                        {
                            firstText += after;
                        }
                    }
                }
            }

            // Same title rule as get_inner_text, but here the title also replaces firstText.
            if (element.title != null && txt.Length > 0)
            {//title(실제 Board 상에 나타나진 않지만) 제목의 앞 부분과  innerText가 같은 경우가 있음
                if (element.title.StartsWith(txt))
                {
                    txt = element.title;
                    firstText = txt;
                }
            }
            // Fallback when the walk found nothing: if the markup contains "<!" and innerText is
            // not blank, the element's full innerText is used as is, line breaks included.
            if (txt == "" && !Web.FFHTML.isTextHidden(element) && element.innerText != null)
            {
                if (element.innerHTML.Contains("<!"))
                {
                    string str = element.innerText.Trim().Replace("\n", "").Replace("\r", "");
                    if (str != "")
                    {
                        txt = element.innerText;
                        if (setfirsttext)
                        {
                            firstText = txt;
                        }
                        setfirsttext = false;
                    }
                }
            }

            return txt;
        }

        /// <summary>
        /// Only the returned string loses its line breaks; firstText is kept as the extension
        /// method wrote it.
        /// </summary>
        string getInnerText(OpenQA.Selenium.IWebElement el)
        {
            string str = el.GetVisibleInnerTextAndFirstText(out firstText);
            str = str.Replace("\n", "").Replace("\r", "");
            return str;
        }

        /// <summary>
        /// Walks child nodes: childless elements through get_inner_text, non-blank text nodes with
        /// line breaks removed, and elements with children recursively. After each child the first
        /// non-empty txt becomes firstText, so for a walk that starts with setfirsttext true,
        /// firstText is a prefix of the returned text, which init's Substring relies on. Example:
        /// &lt;b&gt;12&lt;/b&gt; units gives firstText "12" and innerText "12 units".
        /// </summary>
        string getInnerText2(mshtml.IHTMLElement element)
        {
            if (element == null || element.innerText == null || element.tagName.ToLower() == "script" || Talremex.DataExtraction.Web.FFHTML.isTextHidden(element))
            {
                return "";
            }
            mshtml.IHTMLDOMNode node = element as mshtml.IHTMLDOMNode;
            string txt = "";
            foreach (mshtml.IHTMLDOMNode child in node.childNodes)
            {
                if ((child.nodeType == 1 && ((mshtml.IHTMLElement)child).children.length == 0 && !Web.FFHTML.isTextHidden((mshtml.IHTMLElement)child)))
                {
                    txt += get_inner_text((mshtml.IHTMLElement)child);
                }
                else if ((child.nodeType == 3 && child.nodeValue != null && !(child.nodeValue is DBNull)))
                {
                    string str = child.nodeValue.ToString();
                    str = str.Replace("\n", "").Replace("\r", "");
                    if (str.Trim().Length > 0)
                    {
                        txt += str;
                    }
                }
                else if (child.nodeType == 1)
                {
                    if (((mshtml.IHTMLElement)child).children.length > 0)
                    {
                        txt += getInnerText2((mshtml.IHTMLElement)child);
                    }
                }
                if (setfirsttext && !string.IsNullOrEmpty(txt))
                {
                    firstText = txt;
                    setfirsttext = false;
                }
            }
            // Each recursive call also writes innerText, so the field holds the outermost result
            // only after the top call returns.
            innerText = txt;

            return innerText;
        }

        /// <summary>
        /// Same node rules as getInnerText2, but it checks FFHTML.isHidden on elements and never
        /// touches innerText, firstText or setfirsttext.
        /// </summary>
        string getInnerText_recurse(mshtml.IHTMLDOMNode node = null)
        {
            if (node == null)
            {
                return "";
            }

            switch (node.nodeType)
            {
                case 1:
                    mshtml.IHTMLElement el = node as mshtml.IHTMLElement;
                    if (Web.FFHTML.isHidden (el))
                    {
                        return "";
                    }

                    if (node.childNodes != null && node.childNodes.length > 0)
                    {
                        string str = "";
                        foreach (mshtml.IHTMLDOMNode child in node.childNodes)
                        {
                            if (child.nodeType == 1 && ((mshtml.IHTMLElement)child).children.length == 0) //HTML 요소이지만 서브 요소가 없는 경우
                            {
                                str += get_inner_text((mshtml.IHTMLElement)child);
                            }
                            else if (child.nodeType == 3 && child.nodeValue != null && !(child.nodeValue is DBNull)) //텍스트인 경우
                            {
                                string childText = child.nodeValue.ToString();
                                childText = childText.Replace("\n", "").Replace("\r", "");
                                if (childText.Trim().Length > 0)
                                {
                                    str += childText;
                                }
                            }
                            else if (child.nodeType == 1) //HTML 요소이고 서브 요소가 있는 경우
                            {
                                if (((mshtml.IHTMLElement)child).children.length > 0)
                                {
                                    str += getInnerText_recurse(child);
                                }
                            }
                        }
                        return str;
                    }
                    // An element without child nodes falls back to its own innerText.
                    return get_inner_text((mshtml.IHTMLElement)node);

                // Text nodes that are blank after removing line breaks count as empty.
                case 3:
                    if (node.nodeValue != null && !(node.nodeValue is DBNull))
                    {
                        string str = node.nodeValue.ToString();
                        str = str.Replace("\n", "").Replace("\r", "");
                        if (str.Trim().Length == 0)
                        {
                            return "";
                        }
                        return str;
                    }
                    return "";

                default:
                    return "";
            }
        }

        /// <summary>
        /// Uses the title instead of innerText when the title starts with it, e.g. innerText "Sales
        /// re" and title "Sales report" give "Sales report"; a blank result becomes empty.
        /// </summary>
        string get_inner_text(mshtml.IHTMLElement element)
        {
            string str = "";
            if (element.innerText != null)
            {
                str = element.innerText;
            }

            if (str.Length > 0 && element.title != null)
            {
                if (element.title.StartsWith(str))
                {
                    str = element.title;
                }
            }
            str = str.Replace("\n", "").Replace("\r", "");
            if (str.Trim().Length == 0)
            {
                return "";
            }
            return str;
        }

        /// <summary>
        /// Appends sub-cells in brackets, comma-separated and recursive, e.g. a split cell "100"
        /// with sub-cell "200" prints "100[200]".
        /// </summary>
        public override string ToString()
        {
            string str = innerText;
            if (subCells != null)
            {
                string sub = "";
                int i = -1;
                foreach (WrapperTableCell wc in subCells)
                {
                    i++;
                    if (i > 0)
                    {
                        sub += ",";
                    }
                    sub += wc.ToString();
                }
                str += "[" + sub + "]";
            }
            return str;
        }

        private static string[] newline_separators = new string[] { "\r", "\n" };
    }
}
