/*
 * Wraps one MSHTML element as a recorded macro target and replays values into it. On construction,
 * init() snapshots the element's tag, type, texts, opening tag, id, name, label, title and value,
 * and builds three ancestor paths by walking up the DOM. CompareTo scores a recorded snapshot
 * against a live candidate by adding weighted agreements on those fields, and it stores the sum in
 * matchScore. setValue writes a recorded value back into a live element, turning the relative-date
 * valueType strings that getValue produced into concrete dates. The value field is serialized only
 * through crpValue, whose password includes the static crpkey shared by all instances.
 */
using mshtml;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.InteropServices;
using Talremex.DataExtraction.Wrapper;

namespace Talremex.DataExtraction.Web
{
    public class WebMacroHTMLElement
    {
        /// <summary>
        /// Live COM element. It is excluded from script serialization, so a deserialized instance
        /// has it null, and init() and getValue() then return early with the stored fields.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public mshtml.IHTMLElement element;
        public String tagName = "";
        public String inputType = "";
        /// <summary>
        /// Hint describing how value was recorded. It is "text" for a select read by option text,
        /// or "month:N", "date:D" or "monthLiteral:…" for dates stored relative to the recording
        /// moment. isSeparatedDigitsPass and isOnPlayFieldInput search it for markers.
        /// </summary>
        public String valueType = "";
        [System.Web.Script.Serialization.ScriptIgnore]
        public String value = "";
        /// <summary>
        /// Only the opening tag, cut at the first '&gt;' by init, so child markup does not affect
        /// the outterHTML similarity in CompareTo.
        /// </summary>
        public String outterHTML = "";
        public String outterText = "";
        public string innerHTML = "";
        public String innerText = "";
        public String id = "";
        public String name = "";
        public String label = "";
        public String title = "";
        public String inptitle = "";
        /// <summary>
        /// Tag and sibling index per level, root first with a trailing separator, e.g.
        /// "BODY[1]\DIV[1]\INPUT[2]\", built by setXPath.
        /// </summary>
        public String XPath = "";
        /// <summary>
        /// Element ids per level in the same order as XPath, with an empty segment for each level
        /// that has no id.
        /// </summary>
        public String IDPath = "";
        /// <summary>
        /// Tag plus "#id" and dot-joined class names per level, e.g. "INPUT#user.btn.primary\", so
        /// it stays stable when sibling positions shift.
        /// </summary>
        public String YPath = "";

        /// <summary>
        /// Digit-masked copies set at the end of init: every run of digits becomes one '*', e.g.
        /// "Acct 12345" gives "Acct *".
        /// </summary>
        private String __label = "";
        private String __innerText = "";
        private String __value = "";
        [System.Web.Script.Serialization.ScriptIgnore]
        public static String crpkey = "";

        public WebMacroHTMLElement matching_wmHTMLElement;
        /// <summary>
        /// Result of the most recent CompareTo call on this instance.
        /// </summary>
        public float matchScore;

        public MatchMethods match_method = MatchMethods.Default; //The method that associated the matching element to this element. legend: Default - default or unknown method used. ExactText - using identical name, id or innerhtml/label ...
        public enum MatchMethods { Default, ExactText };

        [DllImport("User32.dll", EntryPoint = "SendMessage")]
        public static extern IntPtr SendMessage(IntPtr hWnd, IntPtr Msg, IntPtr wParam, string lParam);

        [DllImport("user32.dll", EntryPoint = "VkKeyScan")]
        protected static extern byte VkKeyScan(char ch);

        [DllImport("User32.Dll", EntryPoint = "PostMessageA")]
        protected static extern bool PostMessage(IntPtr hWnd, uint msg, int wParam, int lParam);

        /// <summary>
        /// Serialized form of value. The getter encrypts and the setter decrypts with the prefix
        /// plus crpkey. Null and empty strings pass through unchanged in both directions.
        /// </summary>
        public String crpValue
        {
            get
            {
                // Inside the getter, value is the field. In the setter below, value is the
                // incoming encrypted text, which is why the field is written as this.value there.
                if (value == "" || value == null)
                    return value;
                return Crypto.EncryptStringAES(value, "<KEY_PREFIX>" + crpkey);
            }
            set
            {
                if (value == "" || value == null)
                {
                    this.value = value;
                    return;
                }
                // If decryption with the current key throws, it retries with an empty password. If
                // that also throws, the exception is swallowed and this.value keeps whatever it
                // held before.
                try
                {
                    this.value = Crypto.DecryptStringAES(value, "<KEY_PREFIX>" + crpkey);
                }
                catch (Exception e)
                {
                    try
                    {
                        this.value = Crypto.DecryptStringAES(value, "");
                    }
                    catch (Exception e1)
                    {

                    }
                }

            }
        }

        /// <summary>
        /// Characters stripped before deciding whether a label counts as blank in CompareTo.
        /// </summary>
        private static char[] labeltrimchars = new char[] { '\n', '\t', ' ' };

        /// <summary>
        /// A call with no arguments binds here rather than to the optional-parameter constructor,
        /// so no snapshot is taken and every field keeps its default.
        /// </summary>
        public WebMacroHTMLElement()
        {
        }

        public WebMacroHTMLElement(IHTMLElement _element=null)
        {
            this.element = _element;
            init();
        }

        

        /// <summary>
        /// Order matters. tagName and inputType come first because getValue, getLabel and
        /// getInputTitle branch on them. The texts come before getLabel because get_label falls
        /// back to them. getValue runs before getLabel because get_label can return the value for
        /// input buttons. Calling init twice would prepend the paths again, since setXPath builds
        /// onto the existing XPath.
        /// </summary>
        public void init()
        {
            if (element == null)
                return;
            tagName = element.tagName.ToLower();
            inputType = FFHTML.getAttribute(element, "type");
            innerText = element.innerText; 
            outterText = element.outerText;
            innerHTML = element.innerHTML;
            if (element.outerHTML != null)
            {
                // Keeps the text before the first '>', e.g. <input id="a" type="text"><b>x</b>
                // gives <input id="a" type="text".
                String[] ar = element.outerHTML.Split(new string[] { ">" }, StringSplitOptions.RemoveEmptyEntries);
                if (ar.Length > 0)
                    outterHTML = ar[0];
                // Removes the literal gbinput="at" attribute text, so its presence or absence does
                // not change the outterHTML similarity score.
                outterHTML = outterHTML.Replace("gbinput=\"at\"","");
            }
            
            id = element.id;
            name = FFHTML.getAttribute(element, "name");
            setXPath(element);
            getValue();
            getLabel();
            title = getInputTitle();



            // Masks each run of digits with '*'. Each mask is computed only when its source string
            // is non-null.
            if (innerText != null)
                __innerText = System.Text.RegularExpressions.Regex.Replace(innerText, "[0-9]{1,}", "*");
            if (label != null)
                __label = System.Text.RegularExpressions.Regex.Replace(label, "[0-9]{1,}", "*");
            if (value != null)
                __value = System.Text.RegularExpressions.Regex.Replace(value, "[0-9]{1,}", "*");
        }

        public int GetDistanceTo(WebMacroHTMLElement wm_ele)
        {
            if (FFHTML.areStringsEqual(XPath, wm_ele.XPath))
                return 0;
            if (FFHTML.areStringsEqual(YPath, wm_ele.YPath))
                return 0;
            String[] ar1 = XPath.Split(new char[] { '[', ']' });
            String[] ar2 = wm_ele.XPath.Split(new char[] { '[', ']' });
            int minlen = ar1.Length;
            if (ar2.Length < minlen)
                minlen = ar2.Length;
            for (int i = 1; i < minlen; i += 2)
            {
                int pos1;
                int.TryParse(ar1[i], out pos1);
                int pos2;
                int.TryParse(ar2[i], out pos2);
            }

            return 0;
        }

        /// <summary>
        /// Strips digits and '-' so that paths differing only in indices compare equal, e.g.
        /// "DIV[12]\INPUT[-1]" gives "DIV[]\INPUT[]". CompareTo repeats the same filter inline.
        /// </summary>
        protected string cleanDigits(string s)
        {
            return new string(s.Where(d => (d < '0' || d > '9') && d != '-').ToArray());//removing digits so the following comparison is semi identical
        }

        /// <summary>
        /// Adds weights for each agreeing field. id and name give 0.9 each, label, innerText, value
        /// and title give 0.41 each, an exact XPath gives 1.2, YPath gives 0.81, inputType gives
        /// 0.41, and the outterHTML similarity is scaled by 0.81. Two early exits return 0 for
        /// pairs judged incompatible. The sum is stored in matchScore and returned, and a null
        /// candidate scores 0.
        /// </summary>
        public float CompareTo(WebMacroHTMLElement wm_ele)
        {
            if (wm_ele == null)
                return 0;
            float total = 0;
            // For text and password inputs, when the labels differ and exactly one of them is
            // blank after trimming, the pair is rejected with 0.
            if (isTextInput() || isPasswordInput())
            {
                if (label != wm_ele.label)
                {
                    bool label_empty = label == null || label.Trim(labeltrimchars).Length == 0;
                    bool wm_ele_label_empty = wm_ele.label == null || wm_ele.label.Trim(labeltrimchars).Length == 0;
                    if (label_empty != wm_ele_label_empty)
                        return total; //if they are not compatible return 0
                }
            }
            // When both labels and ids differ and either id is null or empty, it returns 0. For
            // example, recorded label "User" with id "" against candidate label "Name" with id "x"
            // scores 0.
            if (label != wm_ele.label) if (id != wm_ele.id)
                    if (id == null || wm_ele.id == null || id == "" || wm_ele.id == "")
                        return total;//We don't want to graduate the elements in that case.
            if (FFHTML.areStringsEqual(id, wm_ele.id))
                total += 0.9f;
            if (FFHTML.areStringsEqual(name, wm_ele.name))
                total += 0.9f;

            //because innerText can be longer than actually viewed in the html (till load of page, cut by css style, etc)
            if (valueType == "" && label != null && label.Any(char.IsDigit))
            {
                if (label != null && wm_ele.label != null)//compare the closest string to zero
                    total += FFHTML.CompareSentences(label, wm_ele.label) * 0.41f;//division between three strings
                if (innerText != null && wm_ele.innerText != null)//compare the closest string to zero
                    total += FFHTML.CompareSentences(innerText, wm_ele.innerText) * 0.41f;//division between three strings
                if (value != null && wm_ele.value != null)//compare the closest string to zero
                    total += FFHTML.CompareSentences(value, wm_ele.value) * 0.41f;//division between three strings
            }
            else
            {
                if (FFHTML.areStringsEqual(label, wm_ele.label))
                    total += 0.41f;
                if (FFHTML.areStringsEqual(innerText, wm_ele.innerText))
                    total += 0.41f;
                if (FFHTML.areStringsEqual(value, wm_ele.value))
                    total += 0.41f;
            }
            if (FFHTML.areStringsEqual(title, wm_ele.title))
                total += 0.41f;

            // An identical XPath gives the highest single weight. Otherwise partial credit comes
            // from matching path segments counted from the element end.
            if (FFHTML.areStringsEqual(XPath, wm_ele.XPath))
                total += 1.2f;
            else
            {
                //get how many consecutive path matches
                float accepted_precisionForwardness = 0;
                // When the helper reports at least 4, the reported fraction is weighted by 1.2 if
                // it exceeds 0.75, and by 0.41 otherwise. For example, 0.8 adds 0.96 and 0.5 adds
                // 0.205. Shorter matches fall back to comparing the paths with all indices
                // removed.
                int whitespace_distance = FFHTML.ComparePathsFromRightToLeft(XPath, wm_ele.XPath, out accepted_precisionForwardness);
                if (whitespace_distance >= 4)
                {
                    total += accepted_precisionForwardness * (accepted_precisionForwardness > 0.75f ? 1.2f : 0.41f);
                }
                else
                {
                    String xp = new string(XPath.Where(d => (d < '0' || d > '9') && d != '-').ToArray());//removing digits
                    String wm_eleXPath = new string(wm_ele.XPath.Where(d => (d < '0' || d > '9') && d != '-').ToArray());//removing digits
                    if (FFHTML.areStringsEqual(xp, wm_eleXPath))
                        total += 0.41f;
                }
            }
            if (FFHTML.areStringsEqual(YPath, wm_ele.YPath))
                total += 0.81f;
            

            if (FFHTML.areStringsEqual(inputType, wm_ele.inputType))
                total += 0.41f;
            // Removes "<tag" in lower and upper case from both opening tags so the similarity is
            // measured on the attributes, e.g. <input id="a" becomes  id="a".
            if (outterHTML != null && wm_ele.outterHTML != null)//compare the closest string to zero
                total += FFHTML.CompareSentences(outterHTML.Replace("<" + tagName, "").Replace("<" + tagName.ToUpper(), "")
                    , wm_ele.outterHTML.Replace("<" + tagName, "").Replace("<" + tagName.ToUpper(), "")) * 0.81f;//division between three strings
            
            matchScore = total;
            return total;
        }
        /// <summary>
        /// Strict, case-sensitive identity on five fields. Unlike CompareTo, it gives no partial
        /// credit.
        /// </summary>
        public bool isEqual(WebMacroHTMLElement wm_ele)
        {
            return wm_ele != null && tagName == wm_ele.tagName && inputType == wm_ele.inputType && id == wm_ele.id && name == wm_ele.name && XPath == wm_ele.XPath;
        }

        public String getLabel()
        {
            if (label != "")
                return label;//dont work like a trigger on that function but on the var label instead, elsewhere it would happen that the getlabel returns value received from calculation.
            // Bounds how far get_label may climb through previous elements and parents.
            int levels = 5;
            String lbl = get_label((IHTMLElement2)element, levels);
            // Appends the trimmed result to label. The guard above ensures label is empty at this
            // point.
            if (lbl != null && lbl != "")
                label += lbl.Trim();
            return label;
        }
        /// <summary>
        /// Tries sources in a fixed order and returns the first non-empty one. The order is the
        /// document title for html, body, frame and iframe tags, then outerText, innerText, the
        /// title attribute, the value of input buttons, id, name, text just before the element, the
        /// label of the preceding element, and finally the label of the parent. The tag, text, id,
        /// name and value checks read this instance's fields. The title, adjacent text and the
        /// sibling and parent walk use the element passed in.
        /// </summary>
        private string get_label(IHTMLElement2 _element, int levels)
        {
            
            try {
                IHTMLElement element = (IHTMLElement) _element;
                if (element == null)
                {
                    return "";
                }
                String label = "";
                if (tagName == "html" || tagName == "body" || tagName == "iframe" || tagName == "frame")
                {
                    return ((HTMLDocument)element.document).title;
                }
                label = outterText;
                if (label != "" && label != null)
                    return label;
                label = innerText;
                if (label != "" && label != null)
                    return label;
                label = element.title;
                if (label != "" && label != null)
                    return label;
                if (tagName == "input" && inputType == "button")
                {
                    if (value != "" && value != null)
                        return value;
                }
                if (id != null && id != "")
                    return id;
                if (name != null && name != "")
                    return name;
                // beforeBegin returns the text immediately before the element's start tag, such as
                // a caption written directly in front of an input.
                label = _element.getAdjacentText("beforeBegin");
                if (label != "" && label != null)
                    return label;
                if (element.parentElement == null)
                    return "";
                // Each step to a preceding element or parent uses one level, so at most five steps
                // follow the first call.
                if (levels <= 0)
                    return "";
                IHTMLElement2 prev_el = null;
                // The parent's all collection lists every descendant in document order. The item
                // before this element can therefore be a nested child of an earlier sibling rather
                // than the sibling itself.
                foreach(var e in element.parentElement.all)
                {
                    var _el = (IHTMLElement2)e;
                    if (_el == element)
                    {
                        // The element is the first descendant of its parent, so no preceding
                        // element exists and the search moves to the parent.
                        if (prev_el == null)
                            break;
                        label = get_label(prev_el, levels - 1);
                        if (label != "")
                            return label;
                        break;
                    }
                    prev_el = _el;
                }
                return get_label((IHTMLElement2)element.parentElement, levels - 1);
            } catch (Exception exc)
            {
                return "";
            }
        }
       

        private String getTitle()
        {
            if (title != "")
                return title;
            IHTMLElement2 el = (IHTMLElement2)element;
            String res = "";
            try
            {
                if (isTextInput() || isPasswordInput() || tagName == "select")
                {
                    if (outterHTML != null)
                    {
                        try
                        {
                            int p = outterHTML.ToLower().IndexOf("placeholder");
                            if (p >= 0)
                            {
                                String[] ar = outterHTML.Substring(p + 11).Replace("=", "").Trim().Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                                if (ar.Length > 0)
                                    res = ar[0].Trim();
                                if (res != "" && res != null)
                                    return res;
                            }
                        }
                        catch { }
                        
                    }

                    IHTMLDOMNode prevnode = (IHTMLDOMNode)element;
                    int maxrounds = 100;
                    while (maxrounds-- > 0)
                    {
                        IHTMLDOMNode cur = prevnode.previousSibling;
                        if (cur == null)
                        {
                            cur = prevnode.parentNode.previousSibling;
                            if (cur == null)
                                return res;//cant find a prev node
                        }
                        prevnode = cur;
                        res = "";
                        if (cur.nodeType == 3) //text node
                            res = cur.nodeValue;
                        else if (cur.nodeType == 1)
                            res = ((IHTMLElement)cur).innerText;
                        else
                            continue; // ignore the result

                        if (res != null)
                        {
                            res = res.Trim().Replace("/n", "").Replace("/t", "");
                            if (res.Length > 2)
                                return res;
                        }
                    }
                }
            }
            catch (Exception e)
            {
            }
            return res;
        }
        /// <summary>
        /// Applies only to text inputs, password inputs and selects, and returns "" for others. It
        /// walks backwards from the element for up to 100 nodes, climbing to the previous siblings
        /// of ancestors when a level runs out. It returns the first visible text longer than 2
        /// characters, and otherwise falls back to the placeholder and then the aria-label in the
        /// opening tag.
        /// </summary>
        private String getInputTitle()
        {
            if (!isTextInput() && !isPasswordInput() && tagName != "select")
                return "";
            try
            {
                IHTMLElement2 el = (IHTMLElement2)element;
                String res = "";
                try
                {
                    IHTMLDOMNode prevnode = (IHTMLDOMNode)element;
                    int maxrounds = 100;
                    while (maxrounds-- > 0)
                    {
                        IHTMLDOMNode cur = prevnode.previousSibling;

                        // Skips a previous sibling when it is an element that is hidden by both
                        // visibility checks, so invisible helper text does not become the title.
                        if (cur != null && cur.nodeType == 1 && FFHTML.isTextHidden((IHTMLElement)cur) && FFHTML.isHiddenRecurseUp((IHTMLElement)cur))
                        {
                            prevnode = cur;
                            continue;
                        }
                        if (cur == null)
                        { //look for deeper siblings of closer parent
                            IHTMLDOMNode pr_cur = prevnode.parentNode;
                            // Climbs ancestors until one has a previous sibling that is a visible
                            // element or a text node. Other node types, such as comments or hidden
                            // elements, cause a further step to the left.
                            do
                            {
                                if (pr_cur.previousSibling != null)
                                {
                                    pr_cur = pr_cur.previousSibling;
                                    if (pr_cur == null || pr_cur.nodeType == 1 && !FFHTML.isTextHidden((IHTMLElement)pr_cur))
                                        break;
                                    if (pr_cur.nodeType != 3)//not text node
                                        continue;
                                    break;
                                }
                                pr_cur = pr_cur.parentNode;
                            } while (pr_cur != null);
                            if (pr_cur == null)
                                break;
                            cur = pr_cur;
                            // Descends to the deepest last child of the chosen node, which is the
                            // text nearest to the input in document order. If the chosen node is
                            // itself an input or select, the descent is abandoned.
                            while (cur != null && cur.hasChildNodes())
                            {
                                if (pr_cur.nodeType == 1)
                                {
                                    String tg = ((IHTMLElement)pr_cur).tagName.ToLower();
                                    if (tg == "input" || tg == "select")
                                    {
                                        cur = null;
                                        break;
                                    }
                                }
                                cur = cur.lastChild;
                            }
                            if (cur == null && res.Length > 0)
                                return res;
                        }
                        prevnode = cur;
                        res = "";
                        // Text nodes give their nodeValue, and elements give their innerText
                        // unless they are inputs or selects. Other node types are skipped but
                        // still use up one of the 100 rounds.
                        if (cur.nodeType == 3) //text node
                            res = cur.nodeValue;
                        else if (cur.nodeType == 1)
                        {
                            IHTMLElement ihtml = (IHTMLElement)cur;
                            if (ihtml.tagName.ToLower() != "input" && ihtml.tagName.ToLower() != "select" && ihtml.innerText != null)
                                res = ((IHTMLElement)cur).innerText;
                        }
                        else
                            continue; // ignore the result

                        if (res != null)
                        {
                            // Newlines, tabs and carriage returns become spaces before trimming. A
                            // result must exceed 2 characters, so fragments such as ":" or "*" are
                            // passed over.
                            res = res.Replace("\n", " ").Replace("\t", " ").Replace("\n", string.Empty).Replace("\r", " ").Trim();
                            if (res.Length > 2)
                                return res;
                        }
                    }
                    if (outterHTML != null)
                    {
                        try{
                            // For <input placeholder="Email address" type="text", the text after
                            // the keyword loses its '=' signs, is trimmed and split on quotes with
                            // empty pieces removed. The first piece, "Email address", is returned.
                            int p = outterHTML.ToLower().IndexOf("placeholder");
                            if (p >= 0)
                            {
                                String[] ar = outterHTML.Substring(p + 11).Replace("=", "").Trim().Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                                if (ar.Length > 0)
                                    res = ar[0].Trim();
                                if (res != "" && res != null)
                                    return res;
                            }
                        }
                        catch { }
                        try
                        {
                            // Offset 11 is the length of "aria-label" plus one character. The
                            // value is returned here only when it is shorter than 15 characters.
                            int p = outterHTML.ToLower().IndexOf("aria-label");
                            if (p >= 0)
                            {
                                String[] ar = outterHTML.Substring(p + 11).Replace("=", "").Trim().Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);
                                if (ar.Length > 0)
                                    res = ar[0].Trim();
                                if (res != "" && res != null && res.Length<15)
                                    return res;
                            }
                        }
                        catch { }
                        
                    }
                }
                catch (Exception e)
                {
                }
                return res;
            }
            catch (Exception exc)
            {
                return "";
            }
        }

        /// <summary>
        /// Stores _value in value and computes a concrete date string when _valueType carries a
        /// relative date. It then writes to the live element according to its tag. It returns false
        /// when the write cannot be verified or when anything throws, and true otherwise.
        /// </summary>
        public bool setValue(String _value, String _valueType = "", FFBrowser webbrowser = null)
        {
            try
            {
                this.value = _value;
                string n_value = null;
                string n_value_cmd = "";
                if (element != null)
                {
                    if (_valueType != "" && _valueType != null)
                    {
                        DateTime nowt = DateTime.Now;
                        // For "month:-2", the result is the first day of the current month moved
                        // back two months. For "date:3.5:dd.MM.yyyy", it is the current time plus
                        // 3.5 days, with the third part kept as a format. A prefix without a colon
                        // throws here and setValue returns false. Other prefixes, such as
                        // "monthLiteral", leave n_value null.
                        String[] valT = _valueType.Split(new char[] { ':' });
                        switch (valT[0])
                        {
                            case "month":
                                nowt = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                                int months = 0;
                                if (int.TryParse(valT[1], out months))
                                    nowt = nowt.AddMonths(months);
                                n_value = WrapperDate.toStringSortableDate(nowt);
                                break;
                            case "date":
                                double days = 0;
                                if (Wrapper.WrapperNumber.TryParseDoubleInvariant(valT[1], out days))
                                    nowt = nowt.AddDays(days);
                                n_value = WrapperDate.toStringSortableDate(nowt);
                                if (valT.Length >= 3)
                                    n_value_cmd = valT[2];
                                break;
                        }

                    }
                    switch (tagName)
                    {
                        case "input":
                            ((IHTMLElement2)element).focus();
                            // For a relative date, the current value attribute, or the recorded
                            // value if that is blank, is parsed to learn the page's date format.
                            // The new date is written in that format. If no format can be
                            // determined and none was supplied, the break leaves the switch and
                            // the input untouched.
                            if (n_value != null)
                            {
                                String new_vl = element.getAttribute("value");
                                if (new_vl == null || new_vl.Trim().Length==0)
                                    new_vl = value;
                                if (new_vl!=null && new_vl.Trim().Length > 0)
                                {
                                    Wrapper.WrapperDate wdt = new Wrapper.WrapperDate(new_vl);
                                    if (wdt.isDate)
                                    {
                                        if (!wdt.formatDefined && n_value_cmd != "")
                                            wdt.format = n_value_cmd;
                                        if (!wdt.formatDefined && n_value_cmd == "")
                                            break;
                                        String strdt = wdt.getFormatedDate(Wrapper.WrapperDate.fromStringSortableDate(n_value));
                                        element.setAttribute("value", strdt);
                                        break;
                                    }
                                }

                            }
                            // This runs before any setInputText script is invoked on the page.
                            FFHTML.LoadJQuery(element.document);
                            // The value before writing. The checks below compare against it to
                            // tell whether the script write took effect.
                            String realvalue = FFHTML.getAttribute(element, "value"); ;
                            // Separated-digit passwords place each character of value in its own
                            // input, either located by derived ids or by document order starting
                            // at this element.
                            if (_valueType.Contains("sepdigitspass"))
                            {
                                if (!String.IsNullOrEmpty(id))//multiple inputs by id configuration, assuming that the id is the positions pass elements
                                {
                                    bool ret = true;//assuming setting all inputs of the sepdigitpass succesfully
                                    int suminputs = 0;//counting
                                    bool wasidStringPosition = false; //one could set the input by position text, e.g. 'first_digit_input' (currently constant 'first' and the '_digit_input' is variable?)
                                    bool WasFirstLetterIdCapitalized = false; //a specail case, currently only checking that when the id was by text, one could determine whether it was capitalized such as 'First_'...
                                    // If the id contains an ordinal word from numericPositions_en,
                                    // that word is replaced by XXX regardless of case, and the
                                    // capitalization of its first letter is remembered. The loop
                                    // goes on testing later words against the already-rewritten
                                    // pattern.
                                    string idPattern = id;
                                    foreach (var npos in numericPositions_en)
                                        if (idPattern.ToLower().Contains(npos))
                                        {
                                            wasidStringPosition = true;
                                            WasFirstLetterIdCapitalized = idPattern[idPattern.ToLower().IndexOf(npos)] != npos[0];
                                            idPattern = System.Text.RegularExpressions.Regex.Replace(idPattern, npos, "XXX", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                        }
                                    // Positions are 1-based. Without an ordinal word, any literal
                                    // XXX in the id becomes the index. With one, XXX becomes the
                                    // matching word, e.g. id "pin_first" and value "1234" target
                                    // pin_first, pin_second, pin_third and pin_fourth.
                                    for (int i = 1; i <= value.Length; i++)
                                    {
                                        string _id = "";
                                        if (!wasidStringPosition )
                                            _id = idPattern.Replace("XXX", "" + i.ToString()); //assuming the id has position string in it as a replaceable constant 'XXX'
                                        else
                                            if (!WasFirstLetterIdCapitalized)
                                                _id = idPattern.Replace("XXX", numericPositions_en[i % numericPositions_en.Length]); 
                                            else
                                                _id = idPattern.Replace("XXX", FFHTML.FirstCharToUpper(numericPositions_en[i % numericPositions_en.Length]));
                                        char ch = value[i - 1];
                                        string el_state = ch.ToString();

                                        // JavaScriptStringEncode escapes quotes and backslashes so
                                        // the id and character fit inside the single-quoted script
                                        // literals.
                                        FFHTML.InvokeScript(element.document, "setInputText('" + System.Web.HttpUtility.JavaScriptStringEncode(_id) + "','" + System.Web.HttpUtility.JavaScriptStringEncode(el_state) + "');");
                                        IHTMLElement el = ((HTMLDocument)element.document).getElementById(_id);
                                        if (el != null)
                                        {
                                            suminputs++;
                                            var realinpvalue = FFHTML.getAttribute(el, "value");
                                            // && binds tighter than ||. The write is treated as
                                            // failed if a non-empty character left the input
                                            // empty, or if the input still equals the original
                                            // value of this element while the character differs
                                            // from it. In that case the attribute is set directly
                                            // and checked again.
                                            if (el_state != "" && realinpvalue == "" || el_state != realvalue && realvalue == realinpvalue)
                                            {
                                                ret = false;
                                                FFHTML.setAttribute(el, "value", el_state);
                                                String prr = FFHTML.getAttribute(el, "value");
                                                if (!((el_state != "" && prr == "") || (el_state != realvalue && realvalue == realinpvalue && realvalue != "")))
                                                {
                                                    ret = true;
                                                }
                                            }
                                        }
                                    }
                                    // Returns false when none of the derived ids matched an
                                    // element on the page.
                                    return ret && suminputs > 0;
                                }
                                // Positional variant: collects this input and the following text
                                // or password inputs in document order, stopping once there are as
                                // many as characters in value.
                                HTMLDocument doctest = (HTMLDocument)element.document; ;
                                List<IHTMLElement> sameEles = new List<IHTMLElement>(6);
                                foreach (var ele in doctest.getElementsByTagName("input"))
                                {
                                    var trys = (IHTMLElement)ele;
                                    // Once this element is found, every later input is examined.
                                    // Non-text inputs are skipped without ending the run.
                                    if (trys == this.element || sameEles.Count != 0)
                                    {
                                        if (sameEles.Count >= value.Length)
                                            break;
                                        String ttype = FFHTML.getAttribute(trys, "type");
                                        if (isTextInput(ttype) || isPasswordInput(ttype))
                                            sameEles.Add(trys);
                                    }
                                }
                                String cmd = "";
                                int nextSleepTime = 50;
                                for (int i = 0; i < sameEles.Count; i++)
                                {
                                    if (i >= value.Length)
                                        break;
                                    char ch = value[i];
                                    String el_state = ch.ToString();
                                    IHTMLElement sameele = sameEles[i];
                                    if (sameele.style.cssText == null)
                                        sameele.style.cssText = "";
                                    // Marks each target input with an orange border. This replaces
                                    // any existing inline style on the element.
                                    sameele.style.cssText = "border: 3px solid Orange !important;";

                                    sameele.click();
                                    ((IHTMLElement2)sameele).focus();
                                    FFHTML.setAttribute(sameele, "value", el_state);

                                    String idxx = FFHTML.getAttribute(sameele, "id");
                                    // Inputs without an id get a generated "ts_<index>_<ticks>" id
                                    // so setInputText can address them. The generated id is left
                                    // on the element.
                                    if (String.IsNullOrEmpty(idxx))
                                    {
                                        sameele.id = "ts_" + i + "_" + DateTime.Now.Ticks.ToString();
                                    }

                                    String cmdele = "setInputText('" + System.Web.HttpUtility.JavaScriptStringEncode(sameele.id) + "', '" + System.Web.HttpUtility.JavaScriptStringEncode(el_state) + "');";
                                    // The first character is set immediately and each later one
                                    // after index × 50 ms, e.g. four digits at 0, 50, 100 and 150
                                    // ms. All of them go to the page in one InvokeScript call.
                                    if (i == 0) //focus
                                        cmd += cmdele;
                                    else
                                        cmd += "setTimeout(function () { " + cmdele + "}," + (i*nextSleepTime) + ");";
                                }
                                if (!string.IsNullOrEmpty(cmd))
                                    FFHTML.InvokeScript(element.document, cmd);
                                break;
                            }

                            String n_val = value;
                            String nID = "ts" + DateTime.Now.Ticks.ToString();
                            String prClass = FFHTML.getAttribute(element, "className");
                            String prID = FFHTML.getAttribute(element, "id");
                            String prMax = FFHTML.getAttribute(element, "maxlength");
                            int imax = 0;
                            // Truncates to maxlength so the verification below compares what the
                            // input can actually hold, e.g. maxlength 4 turns "123456" into
                            // "1234".
                            if (!string.IsNullOrWhiteSpace(prMax) && int.TryParse(prMax, out imax) && imax > 0 && n_val.Length > imax)
                            {
                                n_val = n_val.Substring(0, imax);
                            }
                            // A unique temporary class and id let the script locate the element by
                            // id. Both are restored right after, and the id attribute is removed
                            // when the element had none.
                            element.className = prClass + " " + nID;
                            element.id = nID;
                            FFHTML.InvokeScript(element.document, "setInputText('" + nID + "','" + System.Web.HttpUtility.JavaScriptStringEncode(n_val) + "');");
                            element.className = prClass;
                            if (!String.IsNullOrEmpty(prID))
                                element.id = prID;
                            else
                                FFHTML.removeAttribute(element, "id");
                            String curcurval = FFHTML.getAttribute(element, "value");
                            // Same verification as the separated-digit path. A direct attribute
                            // write is attempted once, and false is returned only if it still
                            // fails.
                            if (n_val != "" && curcurval == "" || n_val != realvalue && realvalue == curcurval)
                            {
                                FFHTML.setAttribute(element, "value", n_val);
                                String curval = FFHTML.getAttribute(element, "value");
                                if (n_val != "" && curval == "" || n_val != realvalue && realvalue == curcurval && realvalue != "")
                                {
                                    return false;
                                }
                            }
                            break;
                        case "select":
                            IHTMLElement selIhtml = ((IHTMLDocument3)element.document).getElementById(element.id);
                            IHTMLSelectElement sele = (IHTMLSelectElement)element;
                            
                            // Uses the recorded valueType field, not the _valueType argument. When
                            // getValue read the option text, the first option with identical text
                            // is selected.
                            if (valueType == "text")
                            {
                                int c = 0;
                                foreach (IHTMLOptionElement iop in sele.options)
                                {
                                    if (iop.text == value)
                                    {
                                        sele.selectedIndex = c;
                                        return true;
                                    }
                                    c++;
                                }
                            }
                                // A value that parses as an integer, including option text with no
                                // match above, is used as a 0-based index, e.g. "2" selects the
                                // third option.
                                int selIndex = 0;
                                if (int.TryParse(value, out selIndex))
                                {
                                    sele.selectedIndex = selIndex;
                                    break;
                                }
                            // For a relative date, the first option whose text parses to the same
                            // sortable date string is selected.
                            if (n_value != null)
                            {
                                foreach (IHTMLOptionElement iop in sele.options)
                                {
                                    Wrapper.WrapperDate wdt = new Wrapper.WrapperDate(iop.text);
                                    if (wdt.isDate)
                                    {
                                        if (WrapperDate.toStringSortableDate(wdt.date) == n_value)
                                        {
                                            iop.selected = true;
                                            return true;
                                        }
                                    }
                                }
                            }

                            sele.value = value;
                            break;
                        
                        // Textareas take the value attribute directly, without the script or
                        // verification used for inputs.
                        case "textarea":
                            element.setAttribute("value", value);
                            break;
                    }
                }
            }
            catch (Exception ecp)
            {
                return false;
            }
            return true;


        }
        private static bool SimulateTypingText2(IHTMLElement element, string value)
        {
            
            String realvalue = FFHTML.getAttribute(element, "value"); 
            String n_val = value;
            String nID = "ts"+DateTime.Now.Ticks.ToString();
            String prClass = FFHTML.getAttribute(element, "className");
            String prID = FFHTML.getAttribute(element, "id");
            String prMax = FFHTML.getAttribute(element, "maxlength");
            int imax = 0;
            if (!string.IsNullOrWhiteSpace(prMax) && int.TryParse(prMax, out imax) && imax > 0 && n_val.Length  > imax)
            {
                n_val = n_val.Substring(0, imax);
            }
            element.className = prClass + " " + nID;
            element.id = nID;
            FFHTML.InvokeScript(element.document, "setInputText('" + nID + "','" + System.Web.HttpUtility.JavaScriptStringEncode(n_val) + "');");
            element.className = prClass;
            element.id = prID;
            String curcurval = FFHTML.getAttribute(element, "value");
            if (n_val != "" && curcurval == "" || n_val != realvalue && realvalue == curcurval)
            {
                FFHTML.setAttribute(element, "value", n_val);
                String curval = FFHTML.getAttribute(element, "value");
                if (n_val != "" && curval == "" || n_val != realvalue && realvalue == curcurval && realvalue != "")
                {
                    return false;
                }
            }
            
            return true;
        }

        private void SimluateTypingText1(IHTMLElement elem, string value)
        {

            ((IHTMLElement2)elem).focus();
            string valueToType = value;

            for (int i = 0; i < valueToType.Length; i++)
            {
                System.Windows.Forms.SendKeys.SendWait(valueToType[i] + "");
                {
                    var r = new Random();
                    System.Threading.Thread.Sleep(r.Next(30, 200));
                }
            }
        }

        private void SimluateTypingText(IHTMLElement elem, string value, FFBrowser webbrowser)
        {
            WindowsAPI.SwitchInputWindow();

            ((IHTMLElement2)elem).focus();

            string valueToType = value;

            for (int i = 0; i < valueToType.Length; i++)
            {
                char c = valueToType[i];

                // this delay allows the other process (the recieving
                // process) to get an interrup
                var r = new Random();
                System.Threading.Thread.Sleep(r.Next(30, 70));
            }
            WindowsAPI.SwitchBackInputWindow();
        }
        /// <summary>
        /// Returns a cached non-empty value unchanged. Otherwise it reads the value for the
        /// element's tag and normalizes null to "". For non-password elements, it then classifies
        /// date-like values into valueType so that setValue can later rebuild them relative to the
        /// replay time.
        /// </summary>
        public String getValue()
        {
            if (value != "")
                return value;
           
            if (element != null)
            {
                switch (tagName)
                {
                    case "input":
                        value = (String)element.getAttribute("value", 0);
                        break;
                    // For a select, value is first the selected index and is then replaced by that
                    // option's text with valueType "text". If reading the option fails, value
                    // keeps the index as a string.
                    case "select":
                        try
                        {
                            int selValue = Convert.ToInt16(element.getAttribute("selectedIndex", 0).ToString());
                            value = selValue.ToString();
                            IHTMLSelectElement sel = (IHTMLSelectElement)element;
                            
                            IHTMLOptionElement ihtml = (IHTMLOptionElement)sel.options[selValue];
                            value = (string)ihtml.text;
                            valueType = "text";
                        }
                        catch (Exception e) { }
                        break;
                    case "textarea":
                        value = (String)element.getAttribute("value", 0);
                        break;
                    default:
                        // Other tags record their innerText, or "" when it is only whitespace.
                        value = innerText != null && innerText.Trim() != "" ? innerText : "";
                        break;
                }
                if (value == null)
                    value = "";
                if (!isPasswordInput())
                {
                    Wrapper.WrapperDate wdt = new Wrapper.WrapperDate(value);
                    if (wdt.isDate)
                    {
                        // A date without a day is stored as a month offset, e.g. the month two
                        // after the current one gives "month:2". Otherwise it is stored as a
                        // fractional day offset from now in invariant format. This can overwrite
                        // the "text" valueType set for a select whose option text is a date.
                        if (wdt.isDayUndefined())
                        {
                            int months = (wdt.date.Year - DateTime.Now.Year) * 12 + (wdt.date.Month - DateTime.Now.Month); //only month was defined 
                            valueType = "month:" + months;
                        }
                        else
                        {
                            TimeSpan dif = wdt.date - DateTime.Now;
                            valueType = "date:" + dif.TotalDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                    else
                    {
                        List<System.Globalization.CultureInfo> basecultures = new List<System.Globalization.CultureInfo>();
                        int monthlit = WrapperDate.getMonthByName(value,out basecultures);
                        // A month name that is not a full date is stored as its offset from the
                        // current month plus the cultures whose names matched, e.g. month 3 read
                        // in month 5 with English names gives "monthLiteral:-2;cultures:en,".
                        if (monthlit>=0)
                        {
                            String cultures = "";
                            foreach (System.Globalization.CultureInfo cl in basecultures)
                                cultures += cl.TwoLetterISOLanguageName + ",";
                                
                            var months = monthlit - DateTime.Now.Month;
                            valueType = "monthLiteral:" + months + ";cultures:"+cultures; 
                        }
                    }
                }
            }
            return value;
        }
        /// <summary>
        /// Recurses up through parentElement and prepends one segment per level to XPath, IDPath
        /// and YPath. The index is the element's 0-based position among its parent's element
        /// children. The root, which has no parent, adds no segment. An INPUT that is child 2 of a
        /// DIV, which is child 1 of BODY, gives "BODY[1]\DIV[1]\INPUT[2]\".
        /// </summary>
        private void setXPath(IHTMLElement element)
        {
            if (element == null)
                return;
            int count = 0;
            if (element.parentElement != null)
            {
                foreach (IHTMLElement brElement in element.parentElement.children)
                {
                    if (brElement == element)
                        break;
                    count++;
                }
                String id = "";
                if (element.id != null)
                    id = element.id;

                String cl = "";
                // Spaces between class names become dots, so "btn primary" contributes
                // ".btn.primary" to YPath.
                if (element.className != null)
                    cl = element.className.Replace(" ", ".");
                XPath = element.tagName.ToUpper() + "[" + count + "]\\" + XPath;
                IDPath = id + "\\" + IDPath;
                YPath = element.tagName.ToUpper() + (id != "" ? "#" + id : "") + (cl != "" ? "." + cl : "") + "\\" + YPath;
                setXPath(element.parentElement);
            }
        }

        /// <summary>
        /// Builds an XML element named after the full type name, with XML-escaped attributes. It
        /// carries the plain value, unlike script serialization, which carries only crpValue. title
        /// and IDPath are not included.
        /// </summary>
        public System.Xml.Linq.XElement getXElement()
        {
            System.Xml.Linq.XElement element = new System.Xml.Linq.XElement(GetType().ToString());
            element.Add(new System.Xml.Linq.XAttribute("tagName", FFHTML.XMLEscape(tagName)));
            element.Add(new System.Xml.Linq.XAttribute("type", FFHTML.XMLEscape(inputType)));
            element.Add(new System.Xml.Linq.XAttribute("value", FFHTML.XMLEscape(value)));
            element.Add(new System.Xml.Linq.XAttribute("outterHTML", FFHTML.XMLEscape(outterHTML)));
            element.Add(new System.Xml.Linq.XAttribute("outterText", FFHTML.XMLEscape(outterText)));
            element.Add(new System.Xml.Linq.XAttribute("innerHTML", FFHTML.XMLEscape(innerHTML)));
            element.Add(new System.Xml.Linq.XAttribute("innerText", FFHTML.XMLEscape(innerText)));
            element.Add(new System.Xml.Linq.XAttribute("id", FFHTML.XMLEscape(id)));
            element.Add(new System.Xml.Linq.XAttribute("name", FFHTML.XMLEscape(name)));
            element.Add(new System.Xml.Linq.XAttribute("label", FFHTML.XMLEscape(label)));
            element.Add(new System.Xml.Linq.XAttribute("XPath", FFHTML.XMLEscape(XPath)));
            element.Add(new System.Xml.Linq.XAttribute("YPath", FFHTML.XMLEscape(YPath)));
            return element;
        }

        /// <summary>
        /// Only input and textarea tags qualify, and the type is then judged by the static
        /// overload.
        /// </summary>
        public bool isTextInput() {
            if (tagName != "input" && tagName != "textarea")
                return false;
            return isTextInput(inputType);
        }

        /// <summary>
        /// Listed non-text types and the empty string return false. Every other type, including
        /// unknown ones such as number or search and a null type, falls to default and returns
        /// true.
        /// </summary>
        public static bool isTextInput(String inputType) {
            switch (inputType)
            {
                case "text":
                case "email":
                case "tel":
                    return true;
                case "":
                case "password":
                case "button":
                case "checkbox":
                case "file":
                case "hidden":
                case "image":
                case "radio":
                case "reset":
                case "submit":
                    return false;
                default:
                    return true;
            }
        }

        public bool isPasswordInput()
        {
            return isPasswordInput(inputType);
        }

        public static bool isPasswordInput(String inputType)
        {
            return "password" == inputType;
        }

        /// <summary>
        /// True when the recorded valueType contains "smscode" or the input type is exactly
        /// "smscode".
        /// </summary>
        public bool isOnPlayFieldInput()
        {
            if (valueType.Contains("smscode"))
                return true;
            if ("smscode"== inputType)
                return true;
            return false;
        }

        public bool isSeparatedDigitsPass()
        {
            if (valueType.Contains("sepdigitspass"))
                return true;
            return false;
        }

        /// <summary>
        /// Lists and debug views show the element by its label.
        /// </summary>
        public override string ToString()
        {
            return label;
        }

        /// <summary>
        /// Only the repeatStart and accountId commands produce a result. For a select, ids come
        /// from the option text or from the option at the stored index, and a missing position or
        /// failed lookup yields "". For other tags, ids come from outterText, with pos checked
        /// against the count.
        /// </summary>
        public string getRepeatExternalAccountID(string repeatCmd, int pos = 0)
        {
            if (repeatCmd == "repeatStart" || repeatCmd == "accountId")
            {
                if (this.tagName == "select")
                {
                    try
                    {
                        if (valueType == "text")
                        {
                            var ss = get_possible_accontIds(value);
                            return ss[pos];
                        }
                    }catch { }

                    try
                    {
                        int selValue = -1;
                        if (int.TryParse(value, out selValue))
                        {
                            IHTMLSelectElement sel = (IHTMLSelectElement)element;

                            IHTMLOptionElement ihtml = (IHTMLOptionElement)sel.options[selValue];
                            var ss = get_possible_accontIds(ihtml.text);
                            return ss[pos];
                        }

                    }
                    catch{
                    }
                    return "";
                }
                if (outterText!=null)
                {
                    var res = get_possible_accontIds(outterText);
                    if (pos < res.Count)
                        return res[pos];
                }
            }
            return "";
        }
        /// <summary>
        /// Collects runs of digits, '-', '/' and '\' that are at least 4 characters long. For
        /// example, "Acct 12-345678 / 12" gives ["12-345678"], because "/" and "12" are too short.
        /// Null input, or text containing the fixed Hebrew phrase, yields an empty list.
        /// </summary>
        public static List<string> get_possible_accontIds(string str)
        {
            List<string> sl = new List<string>();
            if (str == null || str.Contains("לא פעיל"))
                return sl;
            String res = "";
            bool endsWiteDigit = false;
            foreach (char c in str)
            {
                bool add = c >= '0' && c <= '9' || c == '-' || c == '/' ||c=='\\';
                endsWiteDigit = add;
                if (add)
                    res += c;
                else
                {
                    if (res.Length >= 4)
                        sl.Add(res);
                    res = "";
                }
            }
            if (res.Length >= 4)
                sl.Add(res);
            return sl;
        }

        /// <summary>
        /// The word at each index is the ordinal for that index, so setValue can map a 1-based
        /// digit position directly to the word used in input ids.
        /// </summary>
        public static string[] numericPositions_en = new string[] { "zero", "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth", "ninth", "tenth"};
    }
}
