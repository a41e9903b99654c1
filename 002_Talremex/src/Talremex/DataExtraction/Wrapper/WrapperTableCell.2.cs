using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using mshtml;
using Talremex.DataExtraction.Web;

namespace Talremex.DataExtraction.Wrapper
{
    //Wrapper for a HTML table cell
    public class WrapperTableCell
    {
        public enum ContentType
        {
            Text,    //ordinary text format (default)
            Number,  //number
            Date,    //date format
            Currency,//currency format
            Empty,   //empty cell
            Mixed    //number & currency (sub cells)
        }

        public string innerText = ""; //text content
        public string firstText = ""; //text before first nested tag
        private bool setfirsttext = true;
        public int colSpan = 1;       //number of cells to span accross
        public int rowSpan = 1;       //number of cells to span down
        public int subCellsCount
        {
            get
            {
                if (subCells == null)
                {
                    return 0;
                }
                else
                {
                    return subCells.Count;
                }
            }
        }

        public ContentType contentType = ContentType.Empty;
        public string text = ""; //text if text format found
        public string href = ""; //link URL associated with text

        public WrapperNumber wnumber;   //if number format found
        public WrapperDate wdate;       //if date format found
        public WrapperCurrency wcurrency;//if currency found

        private List<WrapperTableCell> subCells;

        //create empty cell
        public WrapperTableCell()
        {
        }

        public WrapperTableCell(string str)
        {
            innerText = str;
            firstText = str;
            contentType = getContentType(firstText);
        }

        /// <summary>
        /// Copies the parsed values but not spans, sub cells or the DOM element, so the copy
        /// reports isHidden as false and has no sub cells.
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

        //create from a IHTMLTableCell object (the DOM node object for table cell)
        public WrapperTableCell(IHTMLTableCell cell)
        {
            htmlcell = (IHTMLElement)cell;
            innerText = getInnerText((IHTMLElement)cell);
            // firstText is filled as a side effect of getInnerText, so it must be read after that
            // call.
            contentType = getContentType(firstText, innerText);
            // A cell that reads as text with both strings is tried again on innerText alone, which
            // checks only one string.
            if (contentType == ContentType.Text && firstText != innerText)
            {
                //try again using full innerText
                contentType = getContentType(innerText);
            }
            colSpan = cell.colSpan;
            rowSpan = cell.rowSpan;

            // A split is tried only when the cell reads as a plain number and text follows the
            // first text run; the remainder after firstText becomes the sub cell, e.g. innerText
            // "12 34" with firstText "12 " gives sub cell "34".
            if (contentType == ContentType.Number && wnumber.numberType == WrapperNumber.NumberType.Normal &&
                firstText != innerText)
            {
                //split the trailing number into a separate sub cell
                string subint = innerText.Substring(firstText.Length);
                WrapperTableCell subcell = new WrapperTableCell(subint);
                // The main cell is narrowed to firstText and widened to two columns only if the
                // remainder is itself a plain number; otherwise the cell keeps its full text and
                // original colSpan.
                if (subcell.contentType == ContentType.Number &&
                    subcell.wnumber.numberType == WrapperNumber.NumberType.Normal)
                {
                    colSpan = 2; //span two columns
                    addSubCell(subcell);
                    innerText = firstText;
                }
            }
        }
        
        public WrapperTableCell(IHTMLElement cell)
        {
            htmlcell = cell;
            innerText = getInnerText(cell);
            contentType = getContentType(firstText, innerText);
        }

        private IHTMLElement htmlcell = null;

        //sub cells
        public void addSubCell(WrapperTableCell subcell)
        {
            if (subCells == null)
            { 
                subCells = new List<WrapperTableCell>(1);
            }
            subCells.Add(subcell);
        }
        /// <summary>
        /// Returns null until a sub cell has been added.
        /// </summary>
        public List<WrapperTableCell> getSubCells()
        {
            return subCells;
        }

        public bool isHidden
        {
            get
            {
                if (htmlcell == null)
                    return false;
                else
                    return FFHTML.isTextHidden(htmlcell);
            }
        }

        //get text contents of element
        //NOTE: don't use innerText or outerText because it doesn't include those in absolute positioned elements
        private string getInnerText(IHTMLElement element)
        {
            if (element == null || element.innerText == null || element.tagName.ToLower() == "script" ||
                FFHTML.isTextHidden(element))
            {
                return ""; 
            }
            string str = "";
            string _innerText = element.innerText;
            if (_innerText == "Open Drawer")
            {
                return "";
            }
            
            // Only text before the first child, and text after each child, count toward firstText,
            // and only until a block, br or absolutely positioned child ends the first run.
            string atext = ((IHTMLElement2)element).getAdjacentText("afterBegin");
            if (atext != null && atext.Length > 0)
            {
                atext = atext.Replace("\n", "").Replace("\r", "");
                if (atext.Trim().Length > 0)
                {
                    str += atext;
                    if (setfirsttext)
                    {
                        firstText += atext;
                    }
                }
            }
            foreach (dynamic div in element.children)
            {
                IHTMLElement subel = (IHTMLElement)div;
                if (!FFHTML.isTextHidden(subel)) //don't allow zero width
                {
                    IHTMLElement2 style = (IHTMLElement2)subel;
                    // A separator space is added only once some first text exists, so leading
                    // block children do not start the string with a space.
                    if (firstText.Length > 0)
                    {
                        if (style.currentStyle.display == "block" || subel.tagName.ToLower() == "br" ||
                            (style.currentStyle.position == "absolute"))
                        {
                            if (str.Length > 0)
                            {
                                str += " ";
                            }
                            // setfirsttext is an instance field and stays false for the rest of
                            // this cell, including text from deeper recursion.
                            setfirsttext = false;
                        }
                    }
                    string subval = getInnerText(subel);
                    str += subval;
                }
                //add any text after to end
                string btext = ((IHTMLElement2)subel).getAdjacentText("afterEnd");
                if (btext != null)
                {
                    btext = btext.Replace("\n", "").Replace("\r", "");
                    string _trimbtext = btext.Trim();
                    // Adjacent text already at the end of the collected string is skipped, so the
                    // same run is not appended twice.
                    if (_trimbtext.Length > 0 && !str.EndsWith(_trimbtext))
                    {
                        str += btext;
                        if (setfirsttext)
                        {
                            firstText += btext;
                        }
                    }
                }
            }
            // A title that starts with the collected text replaces both str and firstText, which
            // covers text the page shortened on screen.
            if (element.title != null && str.Length > 0 && element.title.StartsWith(str))
            {
                //use full text title
                str = element.title;
                firstText = str;
            }
            
            // A leaf element whose markup holds a "<!" sequence but whose adjacent text gave
            // nothing falls back to its own innerText.
            if (str == "" && !FFHTML.isTextHidden(element) && element.children.length == 0 &&
                element.innerText != null && element.innerHTML.Contains("<!"))
            {
                string _trimtext = element.innerText.Trim().Replace("\n", "").Replace("\r", "");
                if (_trimtext != "")
                {
                    str = element.innerText;
                    if (setfirsttext)
                    {
                        firstText = str;
                    }
                    setfirsttext = false;
                }
            }
            
            return str;
        }

        /// <summary>
        /// Sets wdate, wnumber, wcurrency or text as side effects; callers read wnumber after a
        /// Number result.
        /// </summary>
        private ContentType getContentType(string _firstText, string _fullText = "")
        {
            if (_firstText == null) return ContentType.Empty;
            _firstText = _firstText.Trim();
            // A lone "-" in the full text counts as an empty cell.
            if (_firstText.Length == 0 || _fullText.Trim() == "-")
            {
                return ContentType.Empty;
            }
            //check for date before number in case of partial match
            WrapperDate tmp = new WrapperDate(_fullText.Length > 0 ? _fullText : _firstText);
            // The full text is tried first, then the first text alone if that fails.
            if (tmp.isDate == false && _fullText.Length > 0)
            {
                tmp = new WrapperDate(_firstText);
            }
            if(tmp.isDate)
            {
                wdate = tmp;
                // A date wins outright only with a known year and an 8-character first text;
                // otherwise a number match takes priority and the date is used only if no number
                // is found.
                if(wdate.isYearUndefined() == false && _firstText.Length == 8)
                {
                   return ContentType.Date;
                }
            }       

            //check for a number
            if (_fullText.Length > 0)
            {
                wnumber = new WrapperNumber(_fullText);
                // The first text is tried for a number only when it differs from the full text.
                if (wnumber.isNumber == false && _fullText != _firstText)
                {
                    wnumber = new WrapperNumber(_firstText);
                }
            }
            else
            {
                wnumber = new WrapperNumber(_firstText);
            }
            if(wnumber.isNumber)
            {
                // A number carrying currency text still reports Number, with wcurrency set
                // alongside.
                if(wnumber.currencyText != "") //has been found
                {
                    wcurrency = new WrapperCurrency(wnumber.currencyText); 
                }

                return ContentType.Number;
            }
            if(tmp.isDate)
            {
                return ContentType.Date;
            }
            //check for currency
            wcurrency = new WrapperCurrency(_firstText);
            if (wcurrency.isCurrency)
            {
                return ContentType.Currency;
            }
         

            // text is set only when nothing else matched.
            text = _firstText;
            return ContentType.Text;
        }

        public override string ToString()
        {
            string str = innerText;
            if (subCells != null)
            {
                string sub = "";
                // Sub cells are joined with commas inside brackets, e.g. "12[34]".
                int cnt = -1;
                foreach (WrapperTableCell subcell in subCells)
                {
                    cnt++;
                    if (cnt > 0) sub += ",";
                    sub += subcell.ToString ();
                }
                str = str + "[" + sub + "]";
            }
            return str;
        }
    }
}
