/*
 * Helper routines for automating an MSHTML (Internet Explorer) page. They gather a document
 * together with the documents of its frames and iframes, read and write element attributes, and
 * judge visibility from computed style. They also compute element positions and find the live
 * element that best matches a recorded WebMacroHTMLElement. GetDocumentsList walks frames through
 * get_frame_document and feeds both GetHTML and find_best_matching_element, while string helpers
 * escape text, compare token sequences, resolve relative URLs and read the default browser path
 * from the Windows registry. All members are static, and the only shared state is two static
 * arrays of separator and trim characters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;
using System.Security;
using System.Windows.Forms;
using mshtml;
using SHDocVw;
using System.Linq;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace Talremex.DataExtraction.Web
{
    public class FFHTML
    {
        /// <summary>
        /// Holds a list of name/value pairs built from the text of a single tag.
        /// </summary>
        private class FFHtmlTag
        {
            public List<FFHtmlAttribute> AttributesList = new List<FFHtmlAttribute>();
            public FFHtmlTag(String tagstr)
            {
                // Splitting on "<", ">" and spaces with empty entries removed turns "<input
                // type=text>" into "input" and "type=text", so the first token is the tag name.
                String[] sa = tagstr.Split(new string[] { "<", ">", " " }, StringSplitOptions.RemoveEmptyEntries);
                int i = 0;
                foreach (String s in sa)
                {
                    if (i != 0)
                    {
                        FFHtmlAttribute fa = null;
                        String[] saa = s.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                        if (saa.Length != 0)
                        {
                            fa.name = saa[0];
                            fa = new FFHtmlAttribute();
                        }
                        if (saa.Length > 1)
                        {
                            fa.value = saa[1];
                        }
                        if (saa != null)
                        {
                            AttributesList.Add(fa);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A name/value pair whose fields start as empty strings rather than null.
        /// </summary>
        private class FFHtmlAttribute
        {
            public String name = "";
            public String value = "";

            public FFHtmlAttribute()
            {
            }

            public FFHtmlAttribute(String _name, String _value)
            {
                this.name = _name;
                this.value = _value;
            }
        }


        /// <summary>
        /// Returns "" for a null document; otherwise concatenates outerHTML from the root and from
        /// the documents collected by GetDocumentsList.
        /// </summary>
        public static string GetHTML(HTMLDocument doc)
        {
            if (doc == null)
                return "";

            string str = "";
            try
            {
                str = doc.documentElement.outerHTML;

                List<HTMLDocument> documentsList = GetDocumentsList(doc);

                foreach (HTMLDocument d in documentsList)
                {
                    // Each frame gets its own try, so one frame that throws on access is skipped
                    // and the rest are still appended; the outer catch keeps whatever text was
                    // gathered before a failure.
                    try
                    {
                        if (d == null || d.documentElement == null || d.documentElement.outerHTML == null)
                            continue;
                        str += d.documentElement.outerHTML;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return str;
        }

        /// <summary>
        /// Depth-first pre-order walk: the root comes first, then each frame subtree, then each
        /// iframe subtree. The same list is passed down the recursion and also serves as the
        /// visited set.
        /// </summary>
        public static List<HTMLDocument> GetDocumentsList(HTMLDocument doc, List<HTMLDocument> documentsList = null)
        {
            // Created only on the outermost call; recursive calls receive and fill the caller's
            // list.
            if (documentsList == null)
                documentsList = new List<HTMLDocument>(5);

            // get_frame_document returns null for a frame it cannot read, and this check is what
            // lets the recursion skip such frames.
            if (doc == null) return documentsList;

            // Stops a document already in the list from being added or descended into again, which
            // ends the walk when frames lead back to a document already seen.
            if (documentsList.Contains(doc)) return documentsList;

            documentsList.Add(doc);

            foreach (IHTMLElement ele in doc.getElementsByTagName("frame"))
            {
                HTMLDocument childDoc = (HTMLDocument)get_frame_document(ele);
                GetDocumentsList(childDoc, documentsList);
            }

            foreach (IHTMLElement ele in doc.getElementsByTagName("iframe"))
            {
                HTMLDocument childDoc = (HTMLDocument)get_frame_document(ele);
                GetDocumentsList(childDoc, documentsList);
            }

            return documentsList;
        }

        /// <summary>
        /// Null or empty input yields a single space, not "", so callers always get non-empty text.
        /// SecurityElement.Escape turns &lt;, &gt;, &amp;, " and ' into XML entities.
        /// </summary>
        public static string XMLEscape(string str)
        {
            if (str == null)
                return " ";
            if (str.Length == 0)
                return " ";

            return SecurityElement.Escape(str);
        }

        /// <summary>
        /// Shares XMLEscape's null and empty rule of returning a single space, then delegates to
        /// the FFFiles helper.
        /// </summary>
        public static string XMLUnEscape(string str)
        {
            if (str == null)
                return " ";
            if (str.Length == 0)
                return " ";

            return Talremex.Tools.FFFiles.XMLUnEscape(str);
        }

        /// <summary>
        /// Builds a query string in which words separated by any run of spaces are joined with "+",
        /// ASCII letters and digits pass through, the listed punctuation gets fixed percent codes,
        /// and any other character is written as its UTF-8 bytes. For example "a  b$" becomes
        /// "a+b%24" and "é" becomes "%C3%A9". A null argument throws at Trim.
        /// </summary>
        public static string GoogleURLEscape(string str)
        {
            str = str.Trim();

            string[] strs = str.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);

            str = "";

            foreach (string s in strs)
            {
                if (str.Length > 0)
                    str += "+";

                string tmp = s;

                for (int i = 0; i < tmp.Length; i++)
                {
                    char c = tmp[i];

                    // ASCII letters and digits return here, before the switch is reached.
                    if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9'))
                    {
                        str += c;
                        continue;
                    }

                    switch (c)
                    {
                        case '$':
                            str += "%24";
                            break;
                        case '-':
                            str += @"%2D";
                            break;
                        case '_':
                            str += @"%5F";
                            break;
                        case '.':
                            str += @"%2E";
                            break;
                        case '+':
                            str += @"%2B";
                            break;
                        case '!':
                            str += @"%21";
                            break;
                        case '*':
                            str += @"%2A";
                            break;
                        case '"':
                            str += @"%22";
                            break;
                        case '\'':
                            str += @"%27";
                            break;
                        case '(':
                            str += @"%28";
                            break;
                        case ')':
                            str += @"%29";
                            break;
                        case ';':
                            str += @"%3B";
                            break;
                        case '/':
                            str += @"%2F";
                            break;
                        case '?':
                            str += @"%3F";
                            break;
                        case ':':
                            str += @"%3A";
                            break;
                        case '@':
                            str += @"%40";
                            break;
                        case '=':
                            str += @"%3D";
                            break;
                        case '&':
                            str += @"%26";
                            break;
                        case '|':
                            str += @"%7C";
                            break;

                        case '#':
                        case '%':
                        case ',':
                        case '0':
                        case '1':
                        case '2':
                        case '3':
                        case '4':
                        case '5':
                        case '6':
                        case '7':
                        case '8':
                        case '9':
                        case '<':
                        case '>':
                        // Characters not matched above are encoded to UTF-8, and each byte is
                        // written as "%" plus its hexadecimal value.
                        default:
                            UTF8Encoding bbb = new UTF8Encoding(true, false);
                            byte[] bytes = bbb.GetBytes(c.ToString());

                            foreach (byte b in bytes)
                                str += @"%" + string.Format("{0:X}", Convert.ToInt32(b));

                            break;
                    }
                }
            }

            return str;
        }

        /// <summary>
        /// Compares trimmed strings ordinally. Null or blank input returns false, even when both
        /// sides are blank.
        /// </summary>
        public static bool areStringsEqual(string s1, string s2)
        {
            if (s1 == null || s2 == null) return false;

            s1 = s1.Trim();
            s2 = s2.Trim();

            if (s1 == "" || s2 == "") return false;

            if (s1 == s2) return true;

            return false;
        }

        /// <summary>
        /// Requires the same trimmed length, a digit (any digit) where the other has a digit and the
        /// same character at every other position; blank or null input is never equal.
        /// </summary>
        public static bool areStringsEqualIgnoreNumbers(string s1, string s2)
        {
            if (s1 == null || s2 == null) return false;

            s1 = s1.Trim();
            s2 = s2.Trim();

            if (s1 == "" || s2 == "" || s1.Length != s2.Length) return false;

            int i = 0;

            // Example: "item12" and "item07" are equal, and "a1" and "ab" are not, because the
            // digit and the letter disagree at index 1.
            foreach (char c1 in s1)
            {
                char c2 = s2[i++];

                bool isNumber1 = c1 >= '0' && c1 <= '9';
                bool isNumber2 = c2 >= '0' && c2 <= '9';

                if (isNumber1 != isNumber2)
                    return false;

                if (!isNumber1 && c1 != c2)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Token separators shared by CompareSentences and ComparePathsFromRightToLeft.
        /// </summary>
        static string[] sentencesCompareSeparators = new string[] { " ", "=", "\"", "'", ";", ":", ",", ".", "\\" };
        /// <summary>
        /// Whitespace that getNonHiddenInnerText strips from both ends of each text node.
        /// </summary>
        static char[] trimChars_getNonHiddenInnerText = new char[] { '\n', ' ', '\t' };


        /// <summary>
        /// Scores two strings from 0 to 1 by token order. Each token of the longer list is searched
        /// for in the shorter list from a forward-moving cursor. A token not found counts as a
        /// diff, and tokens of the shorter list skipped over or left unused count as removes.
        /// Example: "a b c" against "a c" gives one diff and zero removes, so the score is 1 - 1/5
        /// = 0.8. Null, empty or separator-only input scores 0.
        /// </summary>
        public static float CompareSentences(string s1, string s2)
        {
            if (s1 == null || s2 == null ||
                s1.Length == 0 || s2.Length == 0)
                return 0;

            string[] strs1 = s1.Split(sentencesCompareSeparators, StringSplitOptions.RemoveEmptyEntries);

            if (strs1.Length == 0) return 0;

            string[] strs2 = s2.Split(sentencesCompareSeparators, StringSplitOptions.RemoveEmptyEntries);

            if (strs2.Length == 0) return 0;

            // With equal token counts, strs2 becomes the longer list.
            string[] bigString = strs1.Length > strs2.Length ? strs1 : strs2;
            string[] smallString = strs1.Length > strs2.Length ? strs2 : strs1;

            int lastSmallSearchIndex = 0;

            int diffs = 0;

            int removes = 0;

            for (int i = 0; i < bigString.Length; i++)
            {
                int j = lastSmallSearchIndex;

                bool found = false;

                for (; j < smallString.Length; j++)
                {
                    if (smallString[j] == bigString[i])
                    {
                        found = true;
                        break;
                    }
                }

                // A match skips the shorter-list tokens between the cursor and the hit, counts
                // them as removes, and moves the cursor past the hit so later tokens only match
                // further right.
                if (found)
                {
                    removes += (j - lastSmallSearchIndex);
                    lastSmallSearchIndex = j + 1;
                }
                else
                {
                    diffs++;
                }

                // Once every token of the shorter list is consumed the loop stops, so trailing
                // tokens of the longer list add nothing. "a b c" against "a" therefore scores 1.0.
                if (lastSmallSearchIndex >= smallString.Length)
                {
                    break;
                }
            }

            removes += smallString.Length - lastSmallSearchIndex;

            // diffs is at most the longer count and removes at most the shorter count, which keeps
            // the result between 0 and 1.
            float result = 1 - (diffs + removes) / (float)(bigString.Length + smallString.Length);

            return result;
        }

        /// <summary>
        /// Counts how many tokens match when the two lists are aligned at their last token and
        /// walked leftward, stopping at the first mismatch. percent is that count divided by the
        /// longer token count. Example: "x\a\b" against "root\a\b" matches "b" and "a", so it
        /// returns 2 with percent 2/3. Invalid input leaves percent at 0.
        /// </summary>
        public static int ComparePathsFromRightToLeft(string s1, string s2, out float percent)
        {
            percent = 0f;

            if (s1 == null || s2 == null ||
                s1.Length == 0 || s2.Length == 0)
                return 0;

            string[] strs1 = s1.Split(sentencesCompareSeparators, StringSplitOptions.RemoveEmptyEntries);

            if (strs1.Length == 0) return 0;

            string[] strs2 = s2.Split(sentencesCompareSeparators, StringSplitOptions.RemoveEmptyEntries);

            if (strs2.Length == 0) return 0;

            string[] bigStrings = strs1.Length > strs2.Length ? strs1 : strs2;
            string[] smallStrings = strs1.Length > strs2.Length ? strs2 : strs1;

            // j walks the shorter list in step with i, so the j >= 0 check ends the matching once
            // the shorter list runs out.
            int j = smallStrings.Length - 1;

            int matchingStringsCounter = 0;

            for (int i = bigStrings.Length - 1; i >= 0; i--)
            {
                if (j >= 0 && bigStrings[i] == smallStrings[j])
                {
                    matchingStringsCounter++;

                    j--;
                }
                else
                    break;
            }

            percent = (float)matchingStringsCounter / (float)bigStrings.Length;

            return matchingStringsCounter;
        }

        /// <summary>
        /// Casts to HTMLFrameElement outside any try, so a non-frame argument throws here. It tries
        /// contentWindow.document directly first and falls back to
        /// CrossFrameIE.GetDocumentFromWindow when that throws or gives null. Returns null if both
        /// attempts fail.
        /// </summary>
        public static dynamic get_frame_document(dynamic frame)
        {
            HTMLFrameElement he = (HTMLFrameElement)frame;
            dynamic doc = null;

            try
            {
                doc = he.contentWindow.document;
            }
            catch (Exception ex)
            {
            }

            if (doc != null)
                return doc;

            try
            {
                return CrossFrameIE.GetDocumentFromWindow(he.contentWindow);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs the script through the document's parentWindow.execScript as JavaScript. Any
        /// exception returns null, which callers cannot tell apart from a script that yields null.
        /// </summary>
        public static dynamic InvokeScript(IHTMLDocument2 doc, string script)
        {
            try
            {
                IHTMLWindow2 window = doc.parentWindow;
                dynamic retVal = window.execScript(script, "javascript");
                return retVal;
            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// Prefixes the embedded jQuery text with a typeof check and appends the embedded wrapper
        /// script. Any failure is swallowed by InvokeScript and nothing is returned.
        /// </summary>
        public static void LoadJQuery(IHTMLDocument2 doc)
        {
            InvokeScript(doc, "if(typeof jQuery !== 'function') " + FileEmbedder.lib_jquery_1_7_2_min_js.contentString + FileEmbedder.lib_wrapper_jstools_js.contentString);
        }


        /// <summary>
        /// Purely textual test: after lowercasing, any occurrence of "display:none" or "display:
        /// none" in the element's outerHTML counts as hidden. Hiding applied through stylesheets or
        /// computed style does not affect the result.
        /// </summary>
        public static bool isFrameVisible(dynamic frame)
        {
            HTMLFrameElement he = (HTMLFrameElement)frame;

            if (he.outerHTML.ToLower().Contains("display:none"))
                return false;

            if (he.outerHTML.ToLower().Contains("display: none"))
                return false;

            return true;
        }


        /// <summary>
        /// Returns "" when the call throws or the attribute is null; any other value comes back
        /// through ToString, so non-string attribute values arrive as text.
        /// </summary>
        public static String getAttribute(IHTMLElement element, String attributeName)
        {
            dynamic retVal = "";
            try
            {
                retVal = element.getAttribute(attributeName, 0);
            }
            catch (Exception)
            {
            }
            if (retVal == null)
                return "";
            return retVal.ToString();
        }


        /// <summary>
        /// Returns false rather than throwing when MSHTML rejects the call.
        /// </summary>
        public static bool setAttribute(IHTMLElement element, String attributeName, String value)
        {
            try
            {
                element.setAttribute(attributeName, value, 1);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Sets the attribute on the element and then on every descendant in pre-order. The lambda
        /// is declared null first so that it can call itself. The first exception stops the walk,
        /// leaving the elements already visited changed, and the method returns false.
        /// </summary>
        public static bool setAttributeRecursive(IHTMLElement element, String attributeName, String value)
        {
            Action<IHTMLElement> recurse = null;
            recurse = ele =>
            {
                ele.setAttribute(attributeName, value, 1);
                if (ele.children != null)
                    foreach (IHTMLElement l in ele.children)
                        recurse(l);
            };
            try
            {
                recurse(element);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Returns false rather than throwing when MSHTML rejects the call.
        /// </summary>
        public static bool removeAttribute(IHTMLElement element, String attributeName)
        {
            try
            {
                element.removeAttribute(attributeName, 1);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Only input elements qualify. Password, email, tel and text are listed as true, and the
        /// other listed types and a missing type are false. Any type not listed, such as "number"
        /// or "search", also returns true. The match is case-sensitive, so "TEXT" reaches the final
        /// return true as well.
        /// </summary>
        public static bool isInputText(IHTMLElement element)
        {
            if (element.tagName.ToLower() != "input")
                return false;
            switch (getAttribute(element, "type"))
            {
                case "":
                    return false;
                case "button":
                    return false;
                case "checkbox":
                    return false;
                case "file":
                    return false;
                case "hidden":
                    return false;
                case "image":
                    return false;
                case "password":
                    return true;
                case "radio":
                    return false;
                case "reset":
                    return false;
                case "email":
                    return true;
                case "submit":
                    return false;
                case "tel":
                    return true;
                case "text":
                    return true;
                case "select-one":
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Resolves src against the parent document's URI. An absolute src is returned unchanged.
        /// Otherwise the result is built from the parent's scheme and authority by one of three
        /// rules: a leading "..", a leading "/", or a path relative to the parent's directory. The
        /// parent's query and fragment never carry over, and any exception yields "".
        /// </summary>
        public static string getAbsoluteURL(string src, string parentFileUri)
        {
            Uri normalUri;
            Uri parentFileUriO;
            try
            {
                if (Uri.TryCreate(src, UriKind.Absolute, out normalUri))
                {
                    return src;
                }
                else
                {
                    // A parent string that is not a valid absolute URI makes this constructor
                    // throw, which the outer catch turns into "".
                    parentFileUriO = new Uri(parentFileUri);

                    if (!Uri.TryCreate(parentFileUri, UriKind.Absolute, out parentFileUriO))
                    {
                        return "";
                    }

                    string urlAbsolutePath = parentFileUriO.Scheme + "://" + parentFileUriO.Authority;
                    string tmpPath = "";
                    if (src.StartsWith(@".."))
                    {
                        string[] srcs = src.Split(new char[] { '/' });
                        int diffs = 0;

                        foreach (string s in srcs)
                        {
                            if (s == "..")
                                diffs++;
                            else if (tmpPath.Length == 0)
                                tmpPath = s;
                            else
                                tmpPath = tmpPath + "/" + s;
                        }

                        // Uri.Segments keeps trailing slashes, for example "/", "a/", "b/",
                        // "page.html"; a last segment without one is a file name, not a directory,
                        // and is one more segment to drop.
                        if (!parentFileUriO.Segments[parentFileUriO.Segments.Length - 1].EndsWith("/"))
                            diffs++;

                        // More ".." steps than the parent path has segments cannot be resolved, so
                        // "" is returned.
                        if (diffs >= parentFileUriO.Segments.Length)
                            return "";


                        for (int i = 0; i < parentFileUriO.Segments.Length - diffs; i++)
                            urlAbsolutePath += parentFileUriO.Segments[i];

                        if (urlAbsolutePath.EndsWith("/"))
                            urlAbsolutePath += tmpPath;
                        else
                            urlAbsolutePath += "/" + tmpPath;
                    }
                    else if (src.StartsWith(@"/"))
                    {
                        urlAbsolutePath += src;
                    }
                    else
                    {
                        urlAbsolutePath += parentFileUriO.AbsolutePath.Substring(0, parentFileUriO.AbsolutePath.LastIndexOf('/') + 1) + src;
                    }

                    return urlAbsolutePath;
                }
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns a fixed XHTML 1.0 Transitional page with an empty title and a white body.
        /// </summary>
        public static string getBlankHTML()
        {
            return "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\"><html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title></title></head><body style=\"background-color:White;\"></body></html>";
        }

        /// <summary>
        /// Checks only this element's computed style; isHiddenRecurseUp covers ancestors. Null
        /// input or missing style counts as visible. A style width or height of 0px or 1px counts
        /// as hidden only when the rendered offset size is also at most 1, so a box styled 1px that
        /// renders wider stays visible.
        /// </summary>
        public static bool isHidden(IHTMLElement element)
        {
            if (element == null)
                return false;


            IHTMLElement2 current = (IHTMLElement2)element;
            IHTMLCurrentStyle currentStyle = current.currentStyle;

            if (currentStyle == null)
                return false;           

            if (currentStyle.visibility == "hidden")
                return true;
            if (currentStyle.display == "none")
                return true;

            var width = currentStyle.width;
            if ((width == "0px" || width == "1px") &&
                (element.offsetWidth <= 1))
            {
                return true;
            }

            var height = currentStyle.height;
            if ((height == "0px" || height == "1px") &&
                (element.offsetHeight <= 1))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stricter than isHidden. A computed width or height of 0px or 1px counts as hidden
        /// regardless of rendered size. For elements with no child elements, transparent text
        /// colour or a zero font size also counts.
        /// </summary>
        public static bool isTextHidden(IHTMLElement element)
        {
            if (element == null)
                return false;


            IHTMLElement2 current = (IHTMLElement2)element;
            IHTMLCurrentStyle currentStyle = current.currentStyle;

            if (currentStyle == null)
                return false;

            if (currentStyle.visibility == "hidden")
                return true;
            if (currentStyle.display == "none")
                return true;

            var width = currentStyle.width;
            if (width == "0px" ||
                ((width == "1px")))
            {
                return true;
            }

            var height = currentStyle.height;
            if (height == "0px" ||
                ((height == "1px")))
            {
                return true;
            }

            // Colour and font size are only checked on elements with no child elements, where the
            // element's own style governs its text.
            if (element.children.length == 0)
            {
                var color = currentStyle.color;
                if (color == "transparent")
                {
                    return true;
                }

                var fontSize = currentStyle.fontSize;
                var isFontSizeSmall = fontSize == "0" || fontSize == "0px";
                if (isFontSizeSmall)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks parentElement up to the root, calling isHidden at each level, so the element is
        /// hidden if it or any ancestor is hidden by isHidden's rules.
        /// </summary>
        public static bool isHiddenRecurseUp(IHTMLElement element)
        {
            if (isHidden(element))
                return true;

            if (element.parentElement == null)
                return false;

            if(isHiddenRecurseUp(element.parentElement))
                return true;

            return false;
        }

        /// <summary>
        /// Starts from half the element's size and adds offsetLeft/offsetTop along the offsetParent
        /// chain. Example: a 100x40 element at offset (10,20) inside a parent at (0,0) yields
        /// (60,40). Coordinates are relative to that element's own document. Null input leaves x
        /// and y as the caller passed them.
        /// </summary>
        public static void getElementPositionCenter(IHTMLElement ele, ref int x, ref int y)
        {
            if (ele == null) return;

            x = ele.offsetWidth / 2;
            y = ele.offsetHeight / 2;

            do
            {
                x += ele.offsetLeft;
                y += ele.offsetTop;
                ele = ele.offsetParent;
            }
            while (ele != null);
        }

        /// <summary>
        /// Resets x and y to 0 and sums offsets up the offsetParent chain. If a step throws, the
        /// partial sums gathered so far are kept.
        /// </summary>
        public static void getElementPosition(IHTMLElement ele, ref int x, ref int y)
        {
            if (ele == null) return;

            x = 0;
            y = 0;

            try
            {
                do
                {
                    x += ele.offsetLeft;
                    y += ele.offsetTop;
                    ele = ele.offsetParent;
                }
                while (ele != null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// First tries getElementById in every document when the recorded element has an id. The
        /// best CompareTo score above 0.2 is returned at once only if its outterHTML matches
        /// exactly. Otherwise that score carries into a scan of every element with the same tag
        /// name, which must beat it. Ties keep the first element found, and null means nothing
        /// scored above 0.2.
        /// </summary>
        public static WebMacroHTMLElement find_best_matching_element(WebMacroHTMLElement wm_html_ele, List<HTMLDocument> documentsList)
        {
            if (wm_html_ele == null)
                return null;

            float max_match_factor = 0.0f;
            WebMacroHTMLElement max_match_wm_ele = null;

            if (wm_html_ele.id != null && wm_html_ele.id != "")
            {
                foreach (HTMLDocument doc in documentsList)
                {
                    IHTMLElement html_ele = doc.getElementById(wm_html_ele.id);
                    if (html_ele != null)
                    {
                        WebMacroHTMLElement temp_ele = new WebMacroHTMLElement(html_ele);
                        float match_factor = temp_ele.CompareTo(wm_html_ele);
                        if (match_factor > max_match_factor && match_factor > 0.2f)
                        {
                            max_match_factor = match_factor;
                            max_match_wm_ele = temp_ele;
                        }
                    }
                }

                if (max_match_wm_ele != null && max_match_wm_ele.outterHTML == wm_html_ele.outterHTML)
                    return max_match_wm_ele;
            }


            foreach (HTMLDocument doc in documentsList)
            {
                if (doc != null)
                {
                    try
                    {
                        // A document that throws during the tag scan is skipped, and the best
                        // match found so far is kept.
                        foreach (IHTMLElement ele in doc.getElementsByTagName(wm_html_ele.tagName))
                        {
                            WebMacroHTMLElement temp_ele = new WebMacroHTMLElement(ele);
                            float match_factor = temp_ele.CompareTo(wm_html_ele);
                            if (match_factor > max_match_factor && match_factor > 0.2f)
                            {
                                max_match_factor = match_factor;
                                max_match_wm_ele = temp_ele;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
            return max_match_wm_ele;
        }

        /// <summary>
        /// Concatenates trimmed text nodes in document order, without separators, so adjacent nodes
        /// "Hello" and "world" give "Helloworld". An element that isHidden judges hidden removes
        /// its whole subtree. Node types other than element and text contribute nothing.
        /// </summary>
        public static string getNonHiddenInnerText(IHTMLDOMNode node)
        {
            string result = "";

            if (node.nodeType == 1) // node type == 1 is element
            {
                if (isHidden((IHTMLElement)node))
                    return "";

                foreach (IHTMLDOMNode child in (IHTMLDOMChildrenCollection)node.childNodes)
                    result += getNonHiddenInnerText(child);
            }
            else if (node.nodeType == 3) // node type == 3 is text
            {
                // nodeValue can arrive from COM as DBNull instead of null, so both are rejected
                // before the cast.
                if (node.nodeValue != null &&
                    System.DBNull.Value.Equals(node.nodeValue) == false)
                {
                    string text = (string)node.nodeValue;

                    result += text.Trim(trimChars_getNonHiddenInnerText);
                }
            }

            return result;
        }

        /// <summary>
        /// Looks up the ProgId under the current user's UserChoice key and reads that ProgId's
        /// shell\open\command default value from HKEY_CLASSES_ROOT. Without a UserChoice key it
        /// reads HTTP\shell\open\command or the http association key. Any exception, including a
        /// missing key dereferenced as null, falls back to GetIEBrowserPath.
        /// </summary>
        public static string GetDefaultBrowserPath()
        {
            string urlAssociation = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http";
            string browserPathKey = @"$BROWSER$\shell\open\command";

            RegistryKey userChoiceKey = null;
            String browserPath = "";

            try
            {
                //Read default browser path from userChoiceLKey
                userChoiceKey = Registry.CurrentUser.OpenSubKey(urlAssociation + @"\UserChoice", false);

                //If user choice was not found, try machine default
                if (userChoiceKey == null)
                {
                    //Read default browser path from Win XP registry key
                    var browserKey = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command", false);

                    //If browser path wasn’t found, try Win Vista (and newer) registry key
                    if (browserKey == null)
                    {
                        browserKey = Registry.CurrentUser.OpenSubKey(urlAssociation, false);
                    }
                    // browserKey can still be null here, and the resulting exception sends control
                    // to the GetIEBrowserPath fallback.
                    var path = CleanifyBrowserPath(browserKey.GetValue(null) as string);
                    browserKey.Close();
                    return path;
                }
                else
                {
                    // If user choice was found, get browser path
                    string progId = (userChoiceKey.GetValue("ProgId").ToString());
                    userChoiceKey.Close();

                    // Go to browser path
                    string concreteBrowserKey = browserPathKey.Replace("$BROWSER$", progId);

                    // A ProgId without this command key leaves kp null; the exception is caught
                    // and the IE path is returned instead.
                    var kp = Registry.ClassesRoot.OpenSubKey(concreteBrowserKey, false);
                    browserPath = CleanifyBrowserPath(kp.GetValue(null) as string);
                    kp.Close();

                    return browserPath;
                }
            }
            catch (Exception)
            {
            }

            return GetIEBrowserPath();
        }

        /// <summary>
        /// Reads the default value of the IEXPLORE.EXE App Paths key; a missing key or value yields
        /// "".
        /// </summary>
        public static string GetIEBrowserPath()
        {
            try
            {
                RegistryKey appPathKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\IEXPLORE.EXE", false);

                var path = CleanifyBrowserPath(appPathKey.GetValue(null) as string);
                appPathKey.Close();

                return path;
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Splits a command line on double quotes. With several parts the first is taken, so
        /// "\"C:\b\b.exe\" \"%1\"" gives C:\b\b.exe. With one part, surrounding semicolons and
        /// quotes are trimmed, so an unquoted path keeps any arguments after it. Null input throws,
        /// which both callers catch.
        /// </summary>
        private static string CleanifyBrowserPath(string p)
        {
            string[] strs = p.Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);

            if (strs.Length > 1)
            {
                var cleanPath = strs[0].TrimEnd(new char[] { ';' });
                return cleanPath;
            }
            else if (strs.Length == 1)
            {
                return p.Trim(new char[] { ';', '\"' });
            }
            else
            {
                return p;
            }
        }

        /// <summary>
        /// Null or empty input throws; otherwise the first character is uppercased with
        /// current-culture rules and the rest is left unchanged, so "hello" becomes "Hello".
        /// </summary>
        public static string FirstCharToUpper(string input)
        {
            if (input == null) throw new ArgumentNullException("input");
            if (input == "") throw new ArgumentException("input cannot be empty", "input");
            return input.First().ToString().ToUpper() + input.Substring(1);
        }
    }
}
