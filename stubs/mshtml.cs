// Stand-in for the Internet Explorer interop "Microsoft.mshtml" (Microsoft HTML Object Library) beyond src/mshtml/MSHTML.cs.
// Plain interfaces with only the members the code calls; VARIANT/IDispatch results are dynamic, as with embedded interop types.
// Under Mono the WebBrowser has no engine and Document stays null, so no object ever implements these here.
using System.Collections;

namespace mshtml
{
    public interface IHTMLElement
    {
        string tagName { get; }
        string id { get; set; }
        string className { get; set; }
        string innerText { get; set; }
        string outerText { get; set; }
        string innerHTML { get; set; }
        string outerHTML { get; set; }
        string title { get; set; }
        dynamic document { get; }
        IHTMLElement parentElement { get; }
        dynamic children { get; }
        dynamic all { get; }
        IHTMLStyle style { get; }
        int offsetWidth { get; }
        int offsetHeight { get; }
        int offsetLeft { get; }
        int offsetTop { get; }
        IHTMLElement offsetParent { get; }
        dynamic getAttribute(string strAttributeName, int lFlags = 0);
        void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1);
        bool removeAttribute(string strAttributeName, int lFlags = 1);
        void click();
        void insertAdjacentHTML(string where, string html);
    }

    public interface IHTMLElement2
    {
        IHTMLCurrentStyle currentStyle { get; }
        void focus();
        string getAdjacentText(string where);
        bool attachEvent(string @event, object pdisp);
        void detachEvent(string @event, object pdisp);
    }

    public interface IHTMLElement3
    {
        bool FireEvent(string bstrEventName, object pvarEventObject = null);
    }

    public interface IHTMLCurrentStyle
    {
        string visibility { get; }
        string display { get; }
        dynamic width { get; }
        dynamic height { get; }
        dynamic color { get; }
        dynamic fontSize { get; }
        string position { get; }
    }

    public interface IHTMLElementCollection : IEnumerable
    {
        int length { get; }
        dynamic item(object name = null, object index = null);
    }

    public interface IHTMLDOMChildrenCollection : IEnumerable
    {
        int length { get; }
        dynamic item(int index);
    }

    public interface IHTMLDOMNode
    {
        int nodeType { get; }
        dynamic nodeValue { get; set; }
        dynamic childNodes { get; }
        IHTMLDOMNode parentNode { get; }
        IHTMLDOMNode previousSibling { get; }
        IHTMLDOMNode lastChild { get; }
        bool hasChildNodes();
        IHTMLDOMNode removeChild(IHTMLDOMNode oldChild);
    }

    public interface IHTMLEventObj
    {
    }

    public interface IHTMLDocument2
    {
        string url { get; set; }
        string title { get; set; }
        string readyState { get; }
        IHTMLElementCollection all { get; }
        IHTMLElement body { get; }
        IHTMLWindow2 parentWindow { get; }
        IHTMLElement elementFromPoint(int x, int y);
        bool execCommand(string cmdID, bool showUI = false, object value = null);
    }

    public interface IHTMLDocument3
    {
        IHTMLElement documentElement { get; }
        IHTMLElement getElementById(string v);
        IHTMLElementCollection getElementsByTagName(string v);
    }

    /// <summary>The document coclass interface: every document interface in one.</summary>
    public interface HTMLDocument : IHTMLDocument2, IHTMLDocument3
    {
    }

    public partial interface IHTMLTableRow
    {
        int rowIndex { get; }
    }

    public interface HTMLTable : IHTMLTable, IHTMLElement
    {
    }

    public interface HTMLFrameElement : IHTMLElement
    {
        IHTMLWindow2 contentWindow { get; }
    }
}
