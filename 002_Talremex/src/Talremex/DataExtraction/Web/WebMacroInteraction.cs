using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using mshtml;

namespace Talremex.DataExtraction.Web
{
    /// <summary>
    /// Connects the browsers of a ContoBrowser to a WebMacroSequence. While Recording, page loads
    /// and the user's clicks, inputs and selections become WebMacroActions of the sequence; while
    /// Playing, page loads are handed to the sequence as reactions and a timer drives the replay.
    /// It also finds the transaction tables of the page shown (findFinancialData).
    /// </summary>
    public class WebMacroInteraction
    {
        public delegate void DataFoundEventHandler(object sender, EventArgs e);
        public enum BrowsingMode { Recording, Playing }

        public event DataFoundEventHandler onWrapCompleted;
        public event EventHandler onWebActionRecorded;
        public event EventHandler onWebActionPlayed;
        public event EventHandler onReady;
        public event EventHandler onBrowserTabsUpdate;

        public BrowsingMode browsingMode = BrowsingMode.Recording;
        public string FirstNonSearchEngineURL = "";
        public WebWrapper wrapper = null;
        public List<WebTab> webtabs = new List<WebTab>();
        public WebMacroSequence sequence = null;

        private static readonly string[] searchEngines = { "google.", "bing.", "yahoo.", "duckduckgo.", "baidu.", "yandex.", "ask.com" };
        private readonly ContoBrowser contoBrowser;
        private readonly FFTimer playTimer;

        public WebMacroInteraction(ContoBrowser _contoBrowser)
        {
            contoBrowser = _contoBrowser;
            playTimer = new FFTimer(playTimer_Tick, 500);
        }

        /// <summary>
        /// Follows the events of a browser of one of the tabs.
        /// </summary>
        public void addBrowser(FFBrowser wb)
        {
            wb.Navigating += browser_Navigating;
            wb.DocumentCompleted += browser_DocumentCompleted;
            wb.NewWindow += browser_NewWindow;
            wb.LocationChanged += (s, e) => tabsUpdated();
        }

        public void tabsUpdated()
        {
            if (onBrowserTabsUpdate != null) onBrowserTabsUpdate(this, EventArgs.Empty);
        }

        /// <summary>
        /// While recording, a newly opened site starts a new sequence.
        /// </summary>
        public void startSequenceIfRecording()
        {
            if (browsingMode == BrowsingMode.Recording)
                sequence = new WebMacroSequence();
        }

        /// <summary>
        /// Replays the sequence in the current browser; justLogin plays only its login part.
        /// </summary>
        public void play(WebMacroSequence seq, bool justLogin)
        {
            stop_playing();
            sequence = seq;
            wrapper = null;
            browsingMode = BrowsingMode.Playing;
            playTimer.Start();
            seq.play(contoBrowser.currentBrowser, justLogin);
        }

        public void stop_playing()
        {
            playTimer.Stop();
            if (browsingMode == BrowsingMode.Playing && sequence != null && !sequence.finished())
                sequence.stopPlaying();
        }

        /// <summary>
        /// Goes on recording into the current sequence (e.g. after its login was played), or into
        /// a new one when there is none.
        /// </summary>
        public void start_recording()
        {
            playTimer.Stop();
            browsingMode = BrowsingMode.Recording;
            if (sequence == null)
                sequence = new WebMacroSequence();
        }

        private void playTimer_Tick(object sender, EventArgs e)
        {
            if (browsingMode != BrowsingMode.Playing || sequence == null || sequence.finished())
            {
                playTimer.Stop();
                return;
            }
            sequence.handle_timer_tick();
        }

        /// <summary>
        /// Finds the transaction tables: of the rows read from an imported file when rawRows is
        /// given, else of the page shown. While recording, the search becomes a Wrap step of the
        /// sequence. onWrapCompleted gets the wrapper.
        /// </summary>
        public void findFinancialData(string accType, List<Dictionary<string, string>> rawRows)
        {
            WebWrapper w = new WebWrapper();
            if (rawRows != null)
            {
                w.addFinancialData_FromRawRows(rawRows, accType);
            }
            else
            {
                HTMLDocument doc = getDocument(contoBrowser.currentBrowser);
                if (doc != null)
                    w.addFinancialData(doc, false, accType);
                if (browsingMode == BrowsingMode.Recording && sequence != null)
                    sequence.addWebMacroUserAction(new WebMacroAction(w, WebMacroAction.ActionTypes.Wrap));
            }
            wrapper = w;
            if (onWrapCompleted != null) onWrapCompleted(w, EventArgs.Empty);
        }

        /// <summary>
        /// The icon of the site shown: the page's link rel="icon", else /favicon.ico of its host.
        /// Null when there is none or it cannot be read.
        /// </summary>
        public Image getPageIconImage()
        {
            try
            {
                FFBrowser wb = contoBrowser.currentBrowser;
                if (wb.Url == null || !wb.Url.Scheme.StartsWith("http"))
                    return null;
                Uri iconUri = new Uri(wb.Url, "/favicon.ico");
                if (wb.Document != null)
                {
                    foreach (HtmlElement link in wb.Document.GetElementsByTagName("link"))
                    {
                        string rel = (link.GetAttribute("rel") ?? "").ToLower();
                        string href = link.GetAttribute("href");
                        if (rel.Contains("icon") && !string.IsNullOrEmpty(href))
                        {
                            iconUri = new Uri(wb.Url, href);
                            break;
                        }
                    }
                }
                using (WebClient client = new WebClient())
                {
                    byte[] data = client.DownloadData(iconUri);
                    MemoryStream ms = new MemoryStream(data);
                    try
                    {
                        return new Bitmap(ms);
                    }
                    catch (ArgumentException)
                    {
                        ms.Position = 0;
                        return new Icon(ms).ToBitmap();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static HTMLDocument getDocument(FFBrowser wb)
        {
            if (wb == null || wb.IsDisposed || wb.Document == null)
                return null;
            return wb.Document.DomDocument as HTMLDocument;
        }

        private static bool isSearchEngine(Uri url)
        {
            string host = url.Host.ToLower();
            foreach (string se in searchEngines)
                if (host.Contains(se)) return true;
            return false;
        }

        private void browser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (browsingMode == BrowsingMode.Playing && sequence != null && e.Url != null && e.Url.Scheme != "about")
                sequence.notifyNavigating();
        }

        /// <summary>
        /// A page asked for a new window: it opens in a new tab instead.
        /// </summary>
        private void browser_NewWindow(object sender, System.ComponentModel.CancelEventArgs e)
        {
            FFBrowser wb = (FFBrowser)sender;
            string url = "";
            if (wb.Document != null && wb.Document.ActiveElement != null)
                url = wb.Document.ActiveElement.GetAttribute("href");
            if (string.IsNullOrEmpty(url)) url = wb.StatusText;
            e.Cancel = true;
            contoBrowser.newTab(url);
        }

        private void browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            FFBrowser wb = (FFBrowser)sender;
            tabsUpdated();
            // frames complete too; the page is complete when its own address completes
            if (wb.Url == null || e.Url != wb.Url || wb != contoBrowser.currentBrowser)
                return;
            HTMLDocument doc = getDocument(wb);
            if (doc == null)
                return;

            foreach (WebTab tab in webtabs)
                if (tab.getWebBrowser() == wb) tab.applyZoom();

            if (browsingMode == BrowsingMode.Playing)
            {
                // the empty page left by reset() is no page of the site
                if (sequence == null || wb.Url.Scheme == "about") return;
                sequence.notifyNavigated();
                sequence.handle_web_reaction(new WebMacroAction(doc, WebMacroAction.ActionTypes.URL));
                WebMacroAction page = getLoginPageAction(wb);
                if (page != null)
                    sequence.handle_web_reaction(page);
                if (onWebActionPlayed != null) onWebActionPlayed(this, EventArgs.Empty);
            }
            else
            {
                if (FirstNonSearchEngineURL == "")
                {
                    if (isSearchEngine(wb.Url)) return;
                    FirstNonSearchEngineURL = wb.Url.AbsoluteUri;
                }
                if (sequence == null)
                    sequence = new WebMacroSequence();
                recordAction(new WebMacroAction(doc, WebMacroAction.ActionTypes.URL));
                WebMacroAction page = getLoginPageAction(wb);
                if (page != null)
                    recordAction(page);
                attachRecorder(wb);
            }
            if (onReady != null) onReady(this, EventArgs.Empty);
        }

        /// <summary>
        /// A page with one visible password field is a login page, with more it is a page to
        /// change the password. Null for other pages.
        /// </summary>
        private static WebMacroAction getLoginPageAction(FFBrowser wb)
        {
            int passwords = 0;
            foreach (HtmlElement input in wb.Document.GetElementsByTagName("input"))
            {
                if ((input.GetAttribute("type") ?? "").ToLower() != "password") continue;
                IHTMLElement ele = input.DomElement as IHTMLElement;
                if (ele != null && FFHTML.isHidden(ele)) continue;
                passwords++;
            }
            if (passwords == 0) return null;
            return new WebMacroAction(wb.Url.AbsoluteUri, passwords == 1 ? WebMacroAction.ActionTypes.LoginPageLoaded : WebMacroAction.ActionTypes.ChangePasswordPage);
        }

        private void recordAction(WebMacroAction wa)
        {
            sequence.addWebMacroUserAction(wa);
            if (onWebActionRecorded != null) onWebActionRecorded(this, EventArgs.Empty);
        }

        /// <summary>
        /// Records the user's clicks on the page and the values typed or chosen in its fields.
        /// </summary>
        private void attachRecorder(FFBrowser wb)
        {
            HtmlDocument hdoc = wb.Document;
            hdoc.Click += (s, ev) =>
            {
                if (browsingMode != BrowsingMode.Recording || sequence == null) return;
                HtmlElement he = hdoc.GetElementFromPoint(ev.ClientMousePosition);
                if (he == null || he.DomElement == null) return;
                string tag = he.TagName.ToLower();
                // fields are recorded by their value when it changes
                if (tag == "select" || tag == "option" || tag == "textarea") return;
                if (tag == "input")
                {
                    string type = (he.GetAttribute("type") ?? "").ToLower();
                    if (type == "" || type == "text" || type == "password" || type == "email" || type == "tel" || type == "number" || type == "date")
                        return;
                }
                recordAction(new WebMacroAction(he.DomElement, WebMacroAction.ActionTypes.Click));
            };
            foreach (string tagName in new[] { "input", "select", "textarea" })
            {
                foreach (HtmlElement field in hdoc.GetElementsByTagName(tagName))
                {
                    HtmlElement f = field;
                    WebMacroAction.ActionTypes type = tagName == "select" ? WebMacroAction.ActionTypes.Select : WebMacroAction.ActionTypes.Input;
                    f.AttachEventHandler("onchange", (s, ev) =>
                    {
                        if (browsingMode != BrowsingMode.Recording || sequence == null || f.DomElement == null) return;
                        recordAction(new WebMacroAction(f.DomElement, type));
                    });
                }
            }
        }
    }
}
