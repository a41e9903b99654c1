/*
 * Hosts the program's HTML interface in an FFBrowser, answering local navigations with pages from
 * FileEmbedder and exposing a GUICommandHandler to page scripts. Each page's query string is
 * injected into its script text before the page is written with DocumentText. Pages send commands
 * either through the scripting object or by clicking button1, whose handler reads two hidden
 * inputs. The program calls page functions through callGUIFunction, which runs on the main form's
 * thread. ProgressReport splits a task into a tree of parts and reports the root's combined
 * percentage to the page.
 */
using Talremex.DataExtraction.Web;
using mshtml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Talremex.GUI
{
    public class GUIManager
    {
        public FFBrowser browser;

        /// <summary>
        /// Static, so each new GUIManager replaces the handler seen by every instance.
        /// </summary>
        public static GUICommandHandler guiCommandHandler;

        public string queryStr = "";
        /// <summary>
        /// True once the onclick proxy is attached to button1 on the current page;
        /// browser_Navigating clears it so the next page gets its own handler.
        /// </summary>
        private bool dispatcheventset = false;
        /// <summary>
        /// Set when Backspace is pressed while history exists; the next navigation is then
        /// cancelled.
        /// </summary>
        private bool back = false;

        /// <summary>
        /// loadEmbededPage only assigns this on a match, so it keeps the last matched file between
        /// calls.
        /// </summary>
        public EmbeddedFile loadedFile = null;
        public bool querySet = false;

        /// <summary>
        /// The handler is created before the events are wired and before ObjectForScripting is set,
        /// and the first page loads last, so page scripts always find the handler.
        /// </summary>
        public GUIManager(FFBrowser _browser, string inithtmlfile, bool startup, string cmd = "", string arg = "")
        {
            guiCommandHandler = new GUICommandHandler(this);
            browser = _browser;
            browser.Navigating += new WebBrowserNavigatingEventHandler(browser_Navigating);
            browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(browser_DocumentCompleted);
            browser.PreviewKeyDown += new PreviewKeyDownEventHandler(browser_PreviewKeyDown);
            browser.LocationChanged += new EventHandler(browser_LocationChanged);

            browser.ObjectForScripting = guiCommandHandler;
            loadGUI(inithtmlfile, cmd, arg);

        }

        /// <summary>
        /// With no file given, chooses between the sign-in page and the account page from the last
        /// saved sign-in info; cmd and arg travel as an escaped JSON object in the query.
        /// </summary>
        public void loadGUI(string inithtmlfile = "", string cmd = "", string arg = "")
        {

            if (inithtmlfile == "")
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                string json = "";
                if (cmd != "")
                {
                    dict.Add("cmd", cmd);
                    dict.Add("arg", arg);
                }
                FFUser.signInInfo sii = GUICommandHandler.getLastUserSii();
                // The sign-in page is shown when there is no saved info, "remember" is off, the
                // email is empty, or the email is the literal "remember".
                if (sii == null || sii.rmb == false || sii.email == "" || sii.email == "remember")
                {
                    // A query is added only when cmd was given; otherwise plain signin.htm loads.
                    if (dict.Count > 0)
                    {
                        json = "?" + Uri.EscapeUriString(CBJSONSerializer.instance.Serialize(dict));
                    }
                    loadEmbededPage("default\\signin.htm" + json);
                }
                else
                {
                    // Signs in with the saved info before showing conto.htm, whose query always
                    // carries the email, plus cmd and arg when given.
                    guiCommandHandler.sii = sii;
                    string res = "";
                    guiCommandHandler.handleCommand("signIn", CBJSONSerializer.instance.Serialize(sii), out res);
                    dict.Add("email", sii.email);
                    loadEmbededPage("default\\conto.htm?" + Uri.EscapeUriString(CBJSONSerializer.instance.Serialize(dict)));
                }
            }
            else
            {
                loadEmbededPage(inithtmlfile);
            }
            guiCommandHandler.setTitle();
        }
        void browser_LocationChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Click handler for button1: reads the values of cmd_hidden and arg_hidden, passes them to
        /// handleCommands, discards the result and returns true.
        /// </summary>
        private dynamic dispatch(object sender, EventArgs e)
        {
            IHTMLDocument2 doc = (IHTMLDocument2)browser.Document.DomDocument;
            string cmd = (string)FFHTML.getAttribute(doc.all.item("cmd_hidden", Type.Missing), "value");
            string arg = (string)FFHTML.getAttribute(doc.all.item("arg_hidden", Type.Missing), "value");

            string res = "";
            guiCommandHandler.handleCommands(cmd, arg, out res);
            return true;
        }
        void browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            FileInfo f = new FileInfo(e.Url.AbsolutePath);
            // A completed blank.htm is overwritten with the embedded sign-in page.
            if (f.Name == "blank.htm")
            {
                browser.Document.Write(FileEmbedder.default_signin_htm.contentString);
            }
            if (browser.Document.All["button1"] != null && !dispatcheventset)
            {
                IHTMLElement2 ihtmlnpt = (IHTMLElement2)browser.Document.All["button1"].DomElement;
                HtmlEventProxy.Create("onclick", ihtmlnpt, dispatch);
                dispatcheventset = true; // Only need to do once
            }
            // Selecting everything, applying font size 3 and unselecting gives the whole document
            // one font size.
            HTMLDocument document = (HTMLDocument)browser.Document.DomDocument;
            if (document != null)
            {
                document.execCommand("SelectAll", false, null);
                document.execCommand("FontSize", false, 3);
                document.execCommand("Unselect", false, null);
            }
        }

        void browser_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Only Backspace with history available arms the cancel; any other key clears it.
            if (e.KeyCode == Keys.Back && browser.CanGoBack)
                back = true;
            else
                back = false;
        }

        public bool loadEmbededPage(string relativePathAndQuery)
        {
            // Parse query string
            string mode = "windows";
            string preReplacedFileString = "";
            string encodedfilepath = "";
            // Splits at "?"; a query is kept only when there are exactly two pieces.
            // "default/conto.htm?x" gives path "default\conto.htm" and query "x", with "../"
            // stripped and slashes turned into backslashes.
            string[] temp = relativePathAndQuery.Split(new string[] { "?" }, StringSplitOptions.RemoveEmptyEntries);
            string filepath = temp[0];
            filepath = filepath.Replace("../", "").Replace("/", "\\");
            string allQuerystr = "";
            if (temp.Length == 2)
            { 
                allQuerystr = temp[1];
            }
            // Escaped so the query can sit inside a single-quoted JavaScript literal.
            string queryLiteral = escapeJsString(allQuerystr);

            foreach (EmbeddedFile efile in FileEmbedder.embedded_files)
            {
                if (efile.fileName == filepath)
                {
                    // A page set through DocumentText has no real location, so the line that reads
                    // window.location.search is rewritten to pass the query and mode "windows"
                    // directly.
                    preReplacedFileString = efile.contentString.Replace("var queryObj = setQuery(window.location.search.substring(1));", "var queryObj =  setQuery('" + queryLiteral + "','" + mode + "');");

                    loadedFile = efile;
                    break;
                }
            }

            if (loadedFile == null)
            {
                return false;
            }
            // Second lookup resolves the path against the matched file's parent directory. If the
            // last page was "default\signin.htm" and a link asks for "conto.htm", the first loop
            // finds nothing, but "default\conto.htm" matches here.
            string dir = loadedFile.getParentDirectory();

            // No parent directory means nothing is written.
            if (dir == "")
                return false;

            filepath = Path.Combine(dir, filepath).Replace("../", "").Replace("/", "\\");
            
            foreach (EmbeddedFile efile in FileEmbedder.embedded_files)
            {
                
                if (efile.fileName == filepath)
                {
                    preReplacedFileString = efile.contentString.Replace("var queryObj = setQuery(window.location.search.substring(1));", "var queryObj =  setQuery('" + queryLiteral + "','" + mode + "');"); loadedFile = efile;
                    break;
                }
            }

            // When neither loop matched, the string is still empty and a blank document is
            // written.
            browser.DocumentText = preReplacedFileString;

            return false;
        }

        private static string escapeJsString(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\\' || c == '\'' || c == '"' || c == '<' || c == '>' || c == '&' || c < 0x20 || c == '\u2028' || c == '\u2029')
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        private void browser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // Remote pages load normally with no scripting object.
            if (e.Url != null && e.Url.AbsoluteUri.StartsWith("http"))
            {
                // Remote pages get no scripting object; only embedded pages may reach the handler.
                browser.ObjectForScripting = null;
                return;
            }
            browser.ObjectForScripting = guiCommandHandler;

            // A Backspace-triggered back navigation is cancelled and the flag is consumed.
            if (back)
            {
                e.Cancel = true;
                back = false;
                return;
            }
            back = false;

            dispatcheventset = false;

            // Setting DocumentText navigates to about:blank, whose PathAndQuery is "blank", so
            // that navigation passes through without reloading.
            if (e.Url.PathAndQuery == null || e.Url.PathAndQuery == "" || e.Url.PathAndQuery == "blank")
                return;

            loadEmbededPage(e.Url.PathAndQuery);
  
        }

        /// <summary>
        /// Calls the page's set_response with one string on the caller's thread; it does nothing
        /// when the browser is disposed or has no document.
        /// </summary>
        public void setResponse(string response)
        {
            if (browser.IsDisposed) return;
            if (browser.Document == null)
                return;
            object[] param = new object[1];
            param[0] = response;
            browser.Document.InvokeScript("set_response", param);
        }


        /// <summary>
        /// Progress tree. Leaves hold tick/outof, and a parent reports the unweighted average of
        /// its parts.
        /// </summary>
        public class ProgressReport
        {
            private int _tick = -1;
            private int _outof = -1;

            public List<ProgressReport> Parts = new List<ProgressReport>();
            private int parts_count = 0;
            double percent_ = 0;
            int current_part_num = -1;
            private ProgressReport parent;

            /// <summary>
            /// Parts are appended, so a second call adds to the existing ones; the cursor is reset
            /// to before the first part.
            /// </summary>
            public void splitProgressToParts(int partsCount = 0)
            {
                this.parts_count = partsCount;
                for (int i = 0; i < partsCount; i++)
                {
                    ProgressReport part = new ProgressReport();
                    part.parent = this;
                    this.Parts.Add(part);
                }
                this.current_part_num = -1;
            }

            /// <summary>
            /// Advances the cursor. With two parts, successive calls return part 0, part 1, this
            /// node, then part 0 again.
            /// </summary>
            public ProgressReport getNextPart()
            {
                if (Parts.Count == 0)
                {
                    return this;
                }
                else
                {
                    this.current_part_num++;
                    if (this.current_part_num < 0 || this.current_part_num > Parts.Count)
                        this.current_part_num = 0;
                    if (this.current_part_num < Parts.Count) return Parts[this.current_part_num];
                    return this;
                }
            }

            /// <summary>
            /// Before any getNextPart, the cursor at -1 is reset to 0, so the first part is
            /// returned.
            /// </summary>
            public ProgressReport getCurrentPart()
            {
                if (Parts.Count == 0)
                {
                    return this;
                }
                else
                {
                    if (this.current_part_num < 0 || this.current_part_num > Parts.Count)
                        this.current_part_num = 0;
                    if (this.current_part_num < Parts.Count) return Parts[this.current_part_num];
                    return this;
                }
            }

            /// <summary>
            /// A tick of -1 increments the count (from -1, so the first call gives 0), and an outof
            /// of -1 keeps the previous total; a total of 0 or less counts as 1. With outof 4 and
            /// tick 1, percent_ is 0.25.
            /// </summary>
            public void setProgress(int tick = -1, int outof = -1)
            {
                if (tick == -1) _tick++;
                else _tick = tick;
                if (outof != -1) this._outof = outof;

                int outof_ = _outof > 0 ? _outof : 1;
                this.percent_ = (double)_tick / (double)outof_;

                ProgressReport root = this;
                while (root.parent != null)
                {
                    root = root.parent;
                } 
                // Always reports the root's value. With one part finished and one at 0.25, the
                // root has 0.625, sent as "62" after truncation.
                int percentage = (int)(root.getPercent() * 100);
                string tickinpercent = percentage.ToString();
                GUICommandHandler.getInstance().guimanager.callGUIFunction("impfileProgress", tickinpercent);
            }
            public void setFinished() { this.setProgress(1, 1); }

            /// <summary>
            /// Recursive: a node with parts averages their percentages, and a leaf returns its last
            /// ratio.
            /// </summary>
            public double getPercent()
            {
                if (this.Parts.Count > 0)
                {
                    double tick = 0;
                    foreach (ProgressReport rep in Parts)
                    {
                        tick += rep.getPercent();
                    }

                    return tick / this.Parts.Count;
                }
                else
                {
                    return this.percent_;
                }
            }
        }

        /// <summary>
        /// Runs on the main form's thread through Invoke. The void delegate drops the script's
        /// result, so this returns null, as it also does when any exception is swallowed.
        /// </summary>
        public object callGUIFunction(string functionName)
        {
            try
            {
                return Program.form1.Invoke(new MethodInvoker(delegate
                {
                    _callGUIFunction(functionName);
                }));
            }
            catch
            {

            }
            return null;
        }

        private object _callGUIFunction(string functionName)
        {
            // A disposed browser or missing document skips the call.
            if (browser.IsDisposed) return null;
            if (browser.Document == null)
                return null;

            return browser.Document.InvokeScript(functionName);
        }

        /// <summary>
        /// Same marshalling as the overload above, passing one string argument.
        /// </summary>
        public object callGUIFunction(string functionName, string Arg)
        {
            try
            {
                return Program.form1.Invoke(new MethodInvoker(delegate
                {
                    _callGUIFunction(functionName, Arg);
                }));
            }
            catch (Exception)
            {

            }
            return null;
        }
        private object _callGUIFunction(string functionName, string Arg)
        {
            if (browser.IsDisposed) return null;
            if (browser.Document == null)
                return null;
            object[] param = new object[1];
            param[0] = Arg;
            return browser.Document.InvokeScript(functionName, param);
        }

        /// <summary>
        /// Sends the call to other processes twice, first as an FFCommand and then as "name***arg",
        /// then runs it locally; always returns true.
        /// </summary>
        public object callGUIFunctionOnMainProcess(string functionName, string Arg)
        {
            FFCommand cmd = new FFCommand(functionName, Arg);
            Program.MessageWindow.sendMessageToGBProcesses(cmd);
            Program.MessageWindow.sendMessageToGBProcesses(functionName + "***" + Arg);

            callGUIFunction(functionName, Arg);
            return true;
        }
    }
}
