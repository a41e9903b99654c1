// Stand-in for Internet Explorer's document and element objects (the mshtml coclasses behind the interfaces), over a page parsed with HtmlAgilityPack.
// Only what table finding (WebWrapper, WrapperFinancialTable) and element matching (WebMacroHTMLElement, FFHTML) read and mark:
// the tree, texts, attributes, inline styles and table structure. No layout, script or events: sizes and offsets are 0.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace mshtml
{
    /// <summary>A parsed page, with one node object per HtmlAgilityPack node so that identity compares work.</summary>
    public class AgilityDocument : HTMLDocument
    {
        public readonly HtmlDocument html = new HtmlDocument();
        readonly Dictionary<HtmlNode, AgilityNode> nodes = new Dictionary<HtmlNode, AgilityNode>();

        public AgilityDocument(string page, string address = "about:blank")
        {
            html.LoadHtml(page);
            url = address;
        }

        public AgilityNode wrap(HtmlNode n)
        {
            if (n == null || n.NodeType == HtmlNodeType.Document) return null;
            AgilityNode w;
            if (!nodes.TryGetValue(n, out w))
                nodes[n] = w = new AgilityNode(this, n);
            return w;
        }

        public AgilityCollection elements(IEnumerable<HtmlNode> list)
        {
            return new AgilityCollection(list.Where(n => n.NodeType == HtmlNodeType.Element).Select(wrap).Cast<object>().ToList());
        }

        public string url { get; set; }
        public string title
        {
            get { var t = html.DocumentNode.SelectSingleNode("//title"); return t == null ? "" : HtmlEntity.DeEntitize(t.InnerText).Trim(); }
            set { }
        }
        public string readyState { get { return "complete"; } }
        public IHTMLElementCollection all { get { return elements(html.DocumentNode.Descendants()); } }
        public IHTMLElement body { get { return wrap(html.DocumentNode.SelectSingleNode("//body")); } }
        public IHTMLElement documentElement { get { return wrap(html.DocumentNode.SelectSingleNode("//html") ?? html.DocumentNode.FirstChild); } }
        public IHTMLWindow2 parentWindow { get { return null; } }
        public IHTMLElement elementFromPoint(int x, int y) { return null; }
        public bool execCommand(string cmdID, bool showUI = false, object value = null) { return false; }
        public IHTMLElement getElementById(string v)
        {
            return wrap(html.DocumentNode.Descendants().FirstOrDefault(n => n.NodeType == HtmlNodeType.Element && n.GetAttributeValue("id", null) == v));
        }
        public IHTMLElementCollection getElementsByTagName(string v)
        {
            v = v.ToLower();
            return elements(html.DocumentNode.Descendants().Where(n => v == "*" || n.Name == v));
        }
    }

    /// <summary>A list of nodes: children, all, childNodes, rows, cells, options.</summary>
    public class AgilityCollection : IHTMLElementCollection, IHTMLDOMChildrenCollection
    {
        readonly List<object> list;
        public AgilityCollection(List<object> _list) { list = _list; }
        public int length { get { return list.Count; } }
        public dynamic this[int index] { get { return item(index); } }
        public dynamic item(int index) { return index >= 0 && index < list.Count ? list[index] : null; }
        public dynamic item(object name = null, object index = null)
        {
            if (name is int) return item((int)name);
            return list.Cast<AgilityNode>().FirstOrDefault(n => n.id == (string)name || n.getAttribute("name") == (string)name);
        }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }
    }

    /// <summary>An element or text node, answering to the element, node, table, row, cell, select and option interfaces.</summary>
    public class AgilityNode : HTMLTable, IHTMLElement2, IHTMLElement3, IHTMLDOMNode, IHTMLTableRow, IHTMLTableCell, IHTMLSelectElement, IHTMLOptionElement, IHTMLCurrentStyle, IHTMLStyle
    {
        readonly AgilityDocument doc;
        public readonly HtmlNode node;
        static readonly string[] blocks = { "div", "p", "tr", "li", "ul", "ol", "table", "h1", "h2", "h3", "h4", "h5", "h6", "form", "section", "article", "header", "footer", "nav" };
        static readonly string[] notShown = { "head", "script", "style", "title", "meta", "link", "noscript" };

        public AgilityNode(AgilityDocument _doc, HtmlNode _node) { doc = _doc; node = _node; }

        IEnumerable<HtmlNode> elementChildren { get { return node.ChildNodes.Where(n => n.NodeType == HtmlNodeType.Element); } }

        // IHTMLElement
        public string tagName { get { return node.Name.ToUpper(); } }
        public string id { get { return node.GetAttributeValue("id", null); } set { node.SetAttributeValue("id", value); } }
        public string className { get { return node.GetAttributeValue("class", null); } set { node.SetAttributeValue("class", value); } }
        public string innerText { get { return nodeType == 1 ? shownText(node).Trim() : null; } set { node.InnerHtml = HtmlDocument.HtmlEncode(value); } }
        public string outerText { get { return innerText; } set { innerText = value; } }
        public string innerHTML { get { return node.InnerHtml; } set { node.InnerHtml = value; } }
        public string outerHTML { get { return node.OuterHtml; } set { var n = HtmlNode.CreateNode(value); node.ParentNode.ReplaceChild(n, node); } }
        public string title { get { return node.GetAttributeValue("title", ""); } set { node.SetAttributeValue("title", value); } }
        public dynamic document { get { return doc; } }
        public IHTMLElement parentElement { get { return doc.wrap(node.ParentNode); } }
        public dynamic children { get { return doc.elements(node.ChildNodes); } }
        public dynamic all { get { return doc.elements(node.Descendants()); } }
        public IHTMLStyle style { get { return this; } }
        public int offsetWidth { get { return 0; } }
        public int offsetHeight { get { return 0; } }
        public int offsetLeft { get { return 0; } }
        public int offsetTop { get { return 0; } }
        public IHTMLElement offsetParent { get { return null; } }

        public dynamic getAttribute(string strAttributeName, int lFlags = 0)
        {
            string name = strAttributeName.ToLower();
            if (name == "classname") name = "class";
            if (name == "selectedindex") return selectedIndex;
            if (name == "value" && node.Name == "textarea") return HtmlEntity.DeEntitize(node.InnerText);
            if (name == "value" && node.Name == "select") return value;
            var a = node.Attributes[name];
            if (a == null) return name == "value" && node.Name == "input" ? "" : null;
            return HtmlEntity.DeEntitize(a.Value);
        }
        public void setAttribute(string strAttributeName, object AttributeValue, int lFlags = 1) { node.SetAttributeValue(strAttributeName.ToLower() == "classname" ? "class" : strAttributeName, Convert.ToString(AttributeValue)); }
        public bool removeAttribute(string strAttributeName, int lFlags = 1)
        {
            if (node.Attributes[strAttributeName] == null) return false;
            node.Attributes.Remove(strAttributeName);
            return true;
        }
        public void click() { }
        public void insertAdjacentHTML(string where, string html)
        {
            var made = HtmlNode.CreateNode("<div>" + html + "</div>").ChildNodes.ToList();
            switch (where.ToLower())
            {
                case "beforebegin": foreach (var n in made) node.ParentNode.InsertBefore(n, node); break;
                case "afterbegin": foreach (var n in Enumerable.Reverse(made)) node.PrependChild(n); break;
                case "beforeend": foreach (var n in made) node.AppendChild(n); break;
                case "afterend": foreach (var n in Enumerable.Reverse(made)) node.ParentNode.InsertAfter(n, node); break;
            }
        }

        /// <summary>Visible text as innerText gives it: script and style left out, block elements and br end a line, cells split by a tab.</summary>
        static string shownText(HtmlNode n)
        {
            if (n.NodeType == HtmlNodeType.Text) return HtmlEntity.DeEntitize(n.InnerText).Replace('\u00a0', ' ');
            if (n.NodeType != HtmlNodeType.Element || notShown.Contains(n.Name)) return "";
            if (n.Name == "br") return "\r\n";
            string s = string.Concat(n.ChildNodes.Select(shownText));
            if (blocks.Contains(n.Name)) return s + "\r\n";
            if (n.Name == "td" || n.Name == "th") return s + "\t";
            return s;
        }

        // IHTMLElement2, IHTMLElement3
        public IHTMLCurrentStyle currentStyle { get { return this; } }
        public void focus() { }
        public string getAdjacentText(string where)
        {
            HtmlNode n = null;
            switch (where.ToLower())
            {
                case "beforebegin": n = node.PreviousSibling; break;
                case "afterbegin": n = node.FirstChild; break;
                case "beforeend": n = node.LastChild; break;
                case "afterend": n = node.NextSibling; break;
            }
            return n != null && n.NodeType == HtmlNodeType.Text ? HtmlEntity.DeEntitize(n.InnerText) : "";
        }
        public bool attachEvent(string @event, object pdisp) { return false; }
        public void detachEvent(string @event, object pdisp) { }
        public bool FireEvent(string bstrEventName, object pvarEventObject = null) { return false; }

        // IHTMLCurrentStyle and IHTMLStyle: the element's own style attribute, plus what the default style sheet hides.
        string styleValue(string name)
        {
            foreach (string decl in node.GetAttributeValue("style", "").Split(';'))
            {
                int c = decl.IndexOf(':');
                if (c > 0 && decl.Substring(0, c).Trim().ToLower() == name)
                    return decl.Substring(c + 1).Trim().ToLower();
            }
            return null;
        }
        public string visibility
        {
            get
            {
                for (var n = node; n != null && n.NodeType == HtmlNodeType.Element; n = n.ParentNode)
                {
                    string v = doc.wrap(n).styleValue("visibility");
                    if (v != null && v != "inherit") return v;
                }
                return "inherit";
            }
        }
        public string display
        {
            get
            {
                if (notShown.Contains(node.Name) || node.Attributes["hidden"] != null || (node.Name == "input" && node.GetAttributeValue("type", "").ToLower() == "hidden")) return "none";
                return styleValue("display") ?? (blocks.Contains(node.Name) ? "block" : "inline");
            }
            set { setStyle("display", value); }
        }
        public string cssText { get { return node.GetAttributeValue("style", ""); } set { node.SetAttributeValue("style", value); } }
        void setStyle(string name, string v)
        {
            var decls = node.GetAttributeValue("style", "").Split(';').Where(d => d.Trim() != "" && d.Split(':')[0].Trim().ToLower() != name).ToList();
            decls.Add(name + ": " + v);
            node.SetAttributeValue("style", string.Join("; ", decls));
        }
        dynamic IHTMLCurrentStyle.width { get { return styleValue("width") ?? "auto"; } }
        dynamic IHTMLCurrentStyle.height { get { return styleValue("height") ?? "auto"; } }
        public dynamic color { get { return styleValue("color") ?? "rgb(0, 0, 0)"; } }
        public dynamic fontSize { get { return styleValue("font-size") ?? "16px"; } }
        public string position { get { return styleValue("position") ?? "static"; } }
        void IHTMLStyle._VtblGap1_124() { }
        void IHTMLStyle._VtblGap2_25() { }

        // IHTMLDOMNode
        public int nodeType { get { return node.NodeType == HtmlNodeType.Element ? 1 : node.NodeType == HtmlNodeType.Text ? 3 : 8; } }
        public dynamic nodeValue
        {
            get { return node.NodeType == HtmlNodeType.Text ? HtmlEntity.DeEntitize(node.InnerText) : null; }
            set { if (node.NodeType == HtmlNodeType.Text) ((HtmlTextNode)node).Text = HtmlDocument.HtmlEncode((string)value); }
        }
        public dynamic childNodes { get { return new AgilityCollection(node.ChildNodes.Select(doc.wrap).Cast<object>().ToList()); } }
        public IHTMLDOMNode parentNode { get { return doc.wrap(node.ParentNode); } }
        public IHTMLDOMNode previousSibling { get { return doc.wrap(node.PreviousSibling); } }
        public IHTMLDOMNode lastChild { get { return doc.wrap(node.LastChild); } }
        public bool hasChildNodes() { return node.HasChildNodes; }
        public IHTMLDOMNode removeChild(IHTMLDOMNode oldChild)
        {
            node.RemoveChild(((AgilityNode)oldChild).node);
            return oldChild;
        }

        // IHTMLTable: the rows of this table (in its thead, tbody and tfoot), not those of tables inside it.
        List<HtmlNode> rowNodes
        {
            get { return elementChildren.SelectMany(n => n.Name == "tr" ? new[] { n } : n.ChildNodes.Where(r => r.Name == "tr")).ToList(); }
        }
        public IHTMLElementCollection rows { get { return doc.elements(rowNodes); } }
        public dynamic insertRow(int index = -1)
        {
            var all = rowNodes;
            var tr = HtmlNode.CreateNode("<tr></tr>");
            if (index < 0 || index >= all.Count)
            {
                var last = all.Count > 0 ? all[all.Count - 1].ParentNode : node;
                last.AppendChild(tr);
            }
            else
                all[index].ParentNode.InsertBefore(tr, all[index]);
            return doc.wrap(tr);
        }
        void IHTMLTable._VtblGap1_25() { }
        void IHTMLTable._VtblGap2_18() { }

        // IHTMLTableRow
        public int rowIndex
        {
            get
            {
                for (var t = node.ParentNode; t != null; t = t.ParentNode)
                    if (t.Name == "table") return doc.wrap(t).rowNodes.IndexOf(node);
                return -1;
            }
        }
        public IHTMLElementCollection cells { get { return doc.elements(elementChildren.Where(n => n.Name == "td" || n.Name == "th")); } }
        public dynamic insertCell(int index = -1)
        {
            var cl = elementChildren.Where(n => n.Name == "td" || n.Name == "th").ToList();
            var td = HtmlNode.CreateNode("<td></td>");
            if (index < 0 || index >= cl.Count) node.AppendChild(td);
            else node.InsertBefore(td, cl[index]);
            return doc.wrap(td);
        }
        void IHTMLTableRow._VtblGap1_14() { }

        // IHTMLTableCell
        public int rowSpan { get { return Math.Max(1, node.GetAttributeValue("rowspan", 1)); } set { node.SetAttributeValue("rowspan", value.ToString()); } }
        public int colSpan { get { return Math.Max(1, node.GetAttributeValue("colspan", 1)); } set { node.SetAttributeValue("colspan", value.ToString()); } }
        object IHTMLTableCell.height { get { return node.GetAttributeValue("height", ""); } set { node.SetAttributeValue("height", Convert.ToString(value)); } }
        void IHTMLTableCell._VtblGap1_18() { }

        // IHTMLSelectElement, IHTMLOptionElement
        List<HtmlNode> optionNodes { get { return node.Descendants("option").ToList(); } }
        public dynamic options { get { return doc.elements(optionNodes); } }
        public int selectedIndex
        {
            get { var o = optionNodes; int i = o.FindIndex(n => n.Attributes["selected"] != null); return i < 0 && o.Count > 0 ? 0 : i; }
            set { var o = optionNodes; for (int i = 0; i < o.Count; i++) if (i == value) o[i].SetAttributeValue("selected", "selected"); else o[i].Attributes.Remove("selected"); }
        }
        public string value
        {
            get
            {
                if (node.Name == "option") return node.GetAttributeValue("value", null) ?? text;
                int i = selectedIndex;
                return i < 0 ? "" : doc.wrap(optionNodes[i]).value;
            }
            set { selectedIndex = optionNodes.FindIndex(n => doc.wrap(n).value == value); }
        }
        object IHTMLSelectElement.item(object name, object index) { return options.item(name, index); }
        public IEnumerator GetEnumerator() { return ((IEnumerable)options).GetEnumerator(); }
        void IHTMLSelectElement._VtblGap1_6() { }
        void IHTMLSelectElement._VtblGap2_2() { }
        void IHTMLSelectElement._VtblGap3_1() { }
        void IHTMLSelectElement._VtblGap4_8() { }
        public bool selected
        {
            get { var s = node.Ancestors("select").FirstOrDefault(); return s != null && doc.wrap(s).selectedIndex == optionIndex; }
            set { if (value) node.SetAttributeValue("selected", "selected"); else node.Attributes.Remove("selected"); }
        }
        int optionIndex { get { var s = node.Ancestors("select").FirstOrDefault(); return s == null ? -1 : doc.wrap(s).optionNodes.IndexOf(node); } }
        public string text { get { return innerText; } set { innerText = value; } }
        void IHTMLOptionElement._VtblGap1_6() { }
    }
}
