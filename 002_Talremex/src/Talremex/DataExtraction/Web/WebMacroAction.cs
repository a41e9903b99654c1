/*
 * Records one step of a recorded web session on an MSHTML page: a page or frame load, a user
 * click, input, focus or select, a table wrap, and other step kinds. The constructor casts the raw
 * COM object according to the action type and keeps the document, the element or the wrapper.
 * set_element pairs the live element with a WebMacroHTMLElement, which later drives logging,
 * comparison and the display dictionary. Steps can be written to XML with getXElement and restored
 * with setXElement, while ScriptIgnore keeps the live COM references out of JavaScriptSerializer
 * output.
 */
using System;
using System.Collections.Generic;

using mshtml;
using System.Data.SQLite;









using System.Xml.Linq;
using System.Web.Script.Serialization;
using Talremex.MoneyManager;

namespace Talremex.DataExtraction.Web
{
    public class WebMacroAction:MoneyData
    {
       

        //
        // below are WebSequence Actions
        //
        public enum ActionTypes
        {
            /// <summary>
            /// isReaction returns true for URL, FrameLoaded, LoginPageLoaded, Callingback and
            /// ChangePasswordPage, and false for every other member.
            /// </summary>
            URL,
            FrameLoaded,
            LoginPageLoaded,
            Callingback,
            Finish,
            Click,
            Input,
            Focus,
            Select,
            Wrap,
            Back,
            Fwrd,

            ChangePasswordPage
        }
        /// <summary>
        /// Enum.GetName returns null if actionType holds a number that is not a declared member.
        /// </summary>
        public string actionName {get{return Enum.GetName(typeof(ActionTypes), actionType);}}
        
        [ScriptIgnore]
        public IHTMLElement2 html_element;
        
        [ScriptIgnore]
        public IHTMLDocument2 html_document = null;
        
        /// <summary>
        /// Built only by set_element, so it stays null for loads, for steps given a null element,
        /// and for steps read back from XML.
        /// </summary>
        public WebMacroHTMLElement wmHTMLElement = null;
        
        public WebWrapper webWrapper = null;

        public DateTime timestamp = DateTime.Now;
        /// <summary>
        /// Set once when the object is created and reported as "docid" by getSequenceActionUserDic;
        /// setXElement does not change it.
        /// </summary>
        public string docid = DataBase.getTimeStamp();

        public string name = "";
        public string value = "";


        /// <summary>
        /// Defaults to URL, the first member, when the parameterless constructor is used.
        /// </summary>
        public ActionTypes actionType;
        public bool skipOnPlay = false;
        
        

        public string repeat = "";

        public bool nav = false;
        
        /// <summary>
        /// Leaves every field at its initializer, so actionType is URL.
        /// </summary>
        public WebMacroAction() { }
        
        public WebMacroAction(object element, ActionTypes t)
        {
            actionType = t;
            timestamp = DateTime.Now;

            // With a null element, only the type and the timestamp are set.
            if (element == null)
            {
                return;
            }

            switch (actionType)
            {
                case ActionTypes.LoginPageLoaded:
                    value = element.ToString();
                    break;
                case ActionTypes.Callingback:
                    break;
                // URL and FrameLoaded expect an IHTMLDocument2; any other object makes the cast
                // throw InvalidCastException.
                case ActionTypes.URL:
                    value = ((IHTMLDocument2)element).url;
                    html_document = (IHTMLDocument2)element;
                    break;
                case ActionTypes.FrameLoaded:
                    value = ((IHTMLDocument2)element).url;
                    html_document = (IHTMLDocument2)element;
                    break;
                // Climbs from the first table's parent to the nearest ancestor with a non-empty
                // id. If none is found, parent ends as null and set_element ignores it; any COM or
                // dynamic error is swallowed, so the step is kept without an element.
                case ActionTypes.Wrap:
                    webWrapper = (WebWrapper)element;
                    if (webWrapper.htmlTables.Count > 0)
                    {
                        try
                        {
                            IHTMLElement2 e = (IHTMLElement2)webWrapper.htmlTables[0];
                            dynamic parent = ((dynamic)e).parentElement;
                            while (parent != null && (parent.id == null || parent.id == ""))
                                parent = parent.parentElement;
                            set_element(parent);
                        }
                        catch { }
                    }
                    break;
                // These kinds need an object that is both IHTMLElement2 and IHTMLElement, because
                // the owning document is read through the second interface.
                case ActionTypes.Click:
                case ActionTypes.Input:
                case ActionTypes.Focus:
                case ActionTypes.Select:
                    set_element((IHTMLElement2)element);


                    this.html_document = (IHTMLDocument2)((IHTMLElement)element).document;

                    break;
            }
        }

        public bool isReaction()
        {
            switch (this.actionType)
            {
                case ActionTypes.URL:
                case ActionTypes.FrameLoaded:
                case ActionTypes.LoginPageLoaded:
                case ActionTypes.Callingback:
                case ActionTypes.ChangePasswordPage:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A null element is ignored, so an element set earlier is kept rather than cleared.
        /// </summary>
        public void set_element(IHTMLElement2 element)
        {
            if (element == null) { return; }
            html_element = element;

            wmHTMLElement = new WebMacroHTMLElement((IHTMLElement)element);
        }

        void set_name(IHTMLElement2 element)
        {
            if (element == null) { return; }
            name = get_name(element);
        }
        /// <summary>
        /// Input stores the value attribute. A select then overwrites it with selectedIndex as a
        /// string, so for a select list value is an index such as "2" and not the option text.
        /// wmHTMLElement must already be set, because its tagName is read whenever the type is not
        /// Select.
        /// </summary>
        void set_value(IHTMLElement2 element)
        {
            if (element == null) { return; }
            if (this.actionType == ActionTypes.Input)
            {
                this.value = ((IHTMLElement)element).getAttribute("value", 0);
            }
            if (actionType == ActionTypes.Select || wmHTMLElement.tagName.ToLower() =="select")
            {
                IHTMLElement selectElement = ((IHTMLDocument3)((IHTMLElement)element).document).getElementById(((IHTMLElement)element).id);
                value = ((IHTMLElement)element).getAttribute("selectedIndex", 0).ToString();
            }
        }

        /// <summary>
        /// Tries sources in a fixed order: outerHTML, then the value attribute, title, alt, tagName
        /// and the text just before the element. Because any element with markup returns its
        /// outerHTML at once, the later fallbacks only matter when outerHTML is empty.
        /// </summary>
        static string get_name(IHTMLElement2 _element)
        {
            IHTMLElement element = (IHTMLElement)_element;
            string s = "";

            if (element == null)
                return s;

            if (element.outerHTML != null && element.outerHTML != "")
                return element.outerHTML;


            s = (string)element.getAttribute("value", 0);
            if (s != "") return s;

            s = element.title;
            if (s != "") return s;

            s = (string)element.getAttribute("alt", 0);
            if (s != "") return s;

            s = element.tagName;
            if (s != "") return s;

            // Only reached when tagName is empty. It then falls back to the sibling just before
            // the element inside its parent, and finally to the parent itself.
            s = _element.getAdjacentText("beforeBegin");
            if (s != "") return s;

            if (element.parentElement == null) return "";
            IHTMLElement2 elementPrevious = null;

            //EXPLANATION: element B is input filed Password. siblings has A, B. ID and find name of A
            //	<SPAN class="field">Delete?<INPUT class="field" id="idp_delete" type="checkbox" value="Y" name="idp_delete" align="left"></SPAN>
            foreach (IHTMLElement2 e in element.parentElement.all)
            {
                // Casting both sides to object makes this a reference comparison of the COM
                // wrappers, not a comparison of their contents.
                if ((object)e == (object)element) // element is current, elementPrevious is the name field. AccountID vs. Password
                {
                    if (elementPrevious != null)
                    {
                        s = get_name(elementPrevious);
                        if (s != "") return s;
                    }
                    break;
                }
                else
                    elementPrevious = e;
            }

            // ascend to upper level <FORM> <DIV> to know what is this
            return get_name((IHTMLElement2)element.parentElement);
        }


        /// <summary>
        /// Builds the path from the root down, joining tag and id with no separator. For example, a
        /// DIV with id "main" inside BODY inside HTML gives "\HTML\BODY\DIVmain", and recursion
        /// stops at a null parent.
        /// </summary>
        private string getDOMPath(IHTMLElement element)
        {
            if (element == null)
                return "";

            return getDOMPath(element.parentElement) + "\\" + element.tagName + element.id;
        }


        public override string ToString()
        {
            // hh is a 12-hour clock and Millisecond is not padded, so 14:05:07.042 prints as
            // "[02:05:07.42]".
            string result               = "[" + timestamp.ToString("hh:mm:ss") + "." + timestamp.Millisecond.ToString() + "] " + actionType.ToString();
            string resultInterpretation = "NOMATCH";
            if (wmHTMLElement != null)
            {
                result += this.wmHTMLElement.ToString();

                if (this.wmHTMLElement.matching_wmHTMLElement != null)
                    resultInterpretation = "MATCH" + this.wmHTMLElement.matching_wmHTMLElement.matchScore.ToString("0.00") + " [E]=\"" + this.wmHTMLElement.label + "\"--- [M]=\"" + this.wmHTMLElement.matching_wmHTMLElement.label + "\"";
                else
                    resultInterpretation = "NOMATCH  [E]=\"" + this.wmHTMLElement.label;

                result += " " + resultInterpretation;
            }
            switch (actionType)
            {
                case ActionTypes.URL:
                    result += "- " + value;
                    break;
                case ActionTypes.FrameLoaded:
                    result += "- " + value;
                    break;
                // Select and Wrap replace the whole text built so far, dropping the timestamp and
                // the match details.
                case ActionTypes.Select:
                    result = "Select ";
                    if (wmHTMLElement != null)
                        result += "- " + ((this.wmHTMLElement.matching_wmHTMLElement != null) ? "MATCH " : "NOMATCH ") + this.wmHTMLElement.outterHTML;
                    break;


                case ActionTypes.Wrap:
                    try
                    {
                        result = "wrapperSchemas: " + webWrapper.wrapperSchemas.Count.ToString() + "dataTables: " + webWrapper.dataTables.Count.ToString();
                    }
                    catch { }
                    break;
            }
            return result;
        }
        
        /// <summary>
        /// Compares type, name and value, then element identity and element value only when both
        /// steps have a wrapper. If either lacks one, equality rests on the first three checks.
        /// Timestamp and docid are never compared.
        /// </summary>
        public bool isEqualTo(WebMacroAction wa)
        {
         if(wa == null) return false;
         
         if(actionType != wa.actionType) return false;
         
            // expensive fields
            if (name != wa.name) return false;
            if (value != wa.value) return false;
         
            if( wmHTMLElement!=null  && wa.wmHTMLElement!=null)
            {
                if(wmHTMLElement.element != wa.wmHTMLElement.element) return false;
                if(wmHTMLElement.value != wa.wmHTMLElement.value) return false;
            }
            return true;
        }

        public XElement getXElement()
        {
         // The root name is the full type name, so setXElement does not check it and reads only
         // the attributes below.
         XElement xele = new XElement(this.GetType().ToString());
               if (wmHTMLElement != null)
                xele.Add( this.wmHTMLElement.getXElement() )  ;
            xele.Add( new XAttribute("type", FFHTML.XMLEscape(this.actionType.ToString()) ) )  ;
            xele.Add( new XAttribute("name", FFHTML.XMLEscape(this.name) ) )  ;
            xele.Add( new XAttribute("value", FFHTML.XMLEscape(this.value) ) )  ;
            // Ticks are stored so the timestamp round-trips through setXElement exactly.
            xele.Add( new XAttribute("timestamp", FFHTML.XMLEscape(this.timestamp.Ticks.ToString()) ) ) ;
         return xele;
        }

        public WebMacroAction(XElement xele)
        {
            this.setXElement(xele);
        }
        public void setXElement(XElement xele)
        {
            foreach(XElement ele in xele.Elements())
            {
            }
            // Only type, name, value and timestamp are restored, and the element wrapper stays as
            // it was. A missing attribute makes .Value throw NullReferenceException, and an
            // unknown type name makes Enum.Parse throw ArgumentException.
            this.actionType   = (ActionTypes) Enum.Parse( typeof(ActionTypes), FFHTML.XMLUnEscape( xele.Attribute("type").Value ));
            this.name         =                           FFHTML.XMLUnEscape( xele.Attribute("name").Value );
            this.value        =                           FFHTML.XMLUnEscape( xele.Attribute("value").Value );
            this.timestamp    = new DateTime( long.Parse( FFHTML.XMLUnEscape( xele.Attribute("timestamp").Value ) ) );
        }

        public Dictionary<string, string> getSequenceActionUserDic()
        {
            Dictionary<string, string> rstream = new Dictionary<string, string>();
            rstream.Add("docid", this.docid);
            rstream.Add("repeat", this.repeat);
            rstream.Add("actionName", this.actionName);
            // Uses the element's title when it is non-empty, otherwise the element's own ToString;
            // when there is no wrapper, the entry is "".
            rstream.Add("title", ((this.wmHTMLElement == null) ? "" : ((this.wmHTMLElement.title != "") ? this.wmHTMLElement.title : (this.wmHTMLElement.ToString()))));
           
            rstream.Add("inputType", ((this.wmHTMLElement == null) ? "" : this.wmHTMLElement.inputType));
            rstream.Add("valueType", ((this.wmHTMLElement == null) ? "" : this.wmHTMLElement.valueType));
            return rstream;
        }
    }
    


}
