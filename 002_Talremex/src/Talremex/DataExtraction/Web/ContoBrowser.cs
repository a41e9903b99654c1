using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Talremex.DataExtraction.Web
{
    /// <summary>
    /// The browser pane of the main window where bank sites are opened, recorded and replayed.
    /// It holds one FFBrowser per tab (WebTab, listed in webMacroInteraction.webtabs) and shows the
    /// current one; the tab strip itself is drawn by the HTML GUI from updateWebTabs.
    /// </summary>
    public class ContoBrowser : UserControl
    {
        public WebMacroInteraction webMacroInteraction;
        public FFBrowser webBrowser1;
        private WebTab currentTab = null;
        private string homeUrl = "";

        public ContoBrowser()
        {
            webBrowser1 = createBrowser();
            webMacroInteraction = new WebMacroInteraction(this);
            addTab(webBrowser1);
        }

        /// <summary>
        /// The browser of the tab now shown.
        /// </summary>
        public FFBrowser currentBrowser
        {
            get
            {
                if (currentTab != null && currentTab.getWebBrowser() != null)
                    return currentTab.getWebBrowser();
                return webBrowser1;
            }
        }

        private FFBrowser createBrowser()
        {
            FFBrowser wb = new FFBrowser();
            wb.Dock = DockStyle.Fill;
            wb.ScriptErrorsSuppressed = true;
            Controls.Add(wb);
            return wb;
        }

        /// <summary>
        /// Adds a tab for the browser, makes it the current one and tells the GUI.
        /// </summary>
        public WebTab addTab(FFBrowser wb)
        {
            WebTab tab = new WebTab(wb);
            webMacroInteraction.webtabs.Add(tab);
            webMacroInteraction.addBrowser(wb);
            showTab(tab);
            return tab;
        }

        /// <summary>
        /// Opens a new tab (a page asked for a new window) at the given address.
        /// </summary>
        public WebTab newTab(string url)
        {
            WebTab tab = addTab(createBrowser());
            if (!string.IsNullOrEmpty(url))
                tab.getWebBrowser().Navigate(url);
            return tab;
        }

        private void showTab(WebTab tab)
        {
            currentTab = tab;
            foreach (WebTab t in webMacroInteraction.webtabs)
            {
                t.show = t == tab;
                FFBrowser wb = t.getWebBrowser();
                if (wb != null && !wb.IsDisposed)
                    wb.Visible = t.show;
            }
            webMacroInteraction.tabsUpdated();
        }

        /// <summary>
        /// Shows a page: an HTML text (starting with '&lt;') is written into the current browser and
        /// srcPath, the file it came from, is shown as its address; anything else is an address
        /// to open. While recording, a new address starts a new recorded sequence.
        /// </summary>
        public void GoTo(string urlOrHtml, string srcPath)
        {
            if (urlOrHtml == null) urlOrHtml = "";
            webMacroInteraction.startSequenceIfRecording();
            if (urlOrHtml.TrimStart().StartsWith("<"))
            {
                currentTab.setAddressLabel(srcPath);
                currentBrowser.DocumentText = urlOrHtml;
            }
            else
            {
                string url = urlOrHtml.Trim();
                if (url.IndexOf("://", StringComparison.Ordinal) < 0 && !url.StartsWith("about:"))
                    url = "http://" + url;
                currentTab.setAddressLabel(srcPath);
                homeUrl = url;
                currentBrowser.Navigate(url);
            }
            webMacroInteraction.tabsUpdated();
        }

        /// <summary>
        /// Back to one empty tab before a replay: extra tabs are closed and the wrapper result of
        /// the previous page is dropped.
        /// </summary>
        public void reset()
        {
            CloseAllBrowserTabs();
            webMacroInteraction.wrapper = null;
        }

        /// <summary>
        /// Shows the tab with the given id; -1 (or an id no longer open) shows the current tab, or
        /// the last one when the current tab was closed.
        /// </summary>
        public void changeTab(int tabid)
        {
            List<WebTab> tabs = webMacroInteraction.webtabs;
            if (tabs.Count == 0) return;
            WebTab tab = tabid == -1 ? currentTab : tabs.Find(t => t.id == tabid);
            if (tab == null || !tabs.Contains(tab))
                tab = tabs[tabs.Count - 1];
            showTab(tab);
        }

        /// <summary>
        /// Closes the current tab. The last tab is not removed but emptied.
        /// </summary>
        public void CloseCurrentBrowserTab()
        {
            List<WebTab> tabs = webMacroInteraction.webtabs;
            if (currentTab == null) return;
            if (tabs.Count <= 1)
            {
                clearTab(currentTab);
                webMacroInteraction.tabsUpdated();
                return;
            }
            closeTab(currentTab);
            currentTab = null;
            changeTab(-1);
        }

        /// <summary>
        /// Closes every tab but the first one, which is emptied.
        /// </summary>
        public void CloseAllBrowserTabs()
        {
            List<WebTab> tabs = webMacroInteraction.webtabs;
            for (int i = tabs.Count - 1; i >= 1; i--)
                closeTab(tabs[i]);
            if (tabs.Count > 0)
            {
                clearTab(tabs[0]);
                showTab(tabs[0]);
            }
        }

        private void closeTab(WebTab tab)
        {
            webMacroInteraction.webtabs.Remove(tab);
            FFBrowser wb = tab.getWebBrowser();
            if (wb != null && wb != webBrowser1 && !wb.IsDisposed)
            {
                Controls.Remove(wb);
                wb.Dispose();
            }
        }

        private void clearTab(WebTab tab)
        {
            tab.setAddressLabel("");
            tab.zoom = 100;
            FFBrowser wb = tab.getWebBrowser();
            if (wb != null && !wb.IsDisposed)
                wb.Navigate("about:blank");
        }

        /// <summary>
        /// Zooms the current tab in or out by 10%.
        /// </summary>
        public void Zoom(bool zoomOut)
        {
            if (currentTab == null) return;
            currentTab.zoom += zoomOut ? -10 : 10;
            if (currentTab.zoom < 10) currentTab.zoom = 10;
            currentTab.applyZoom();
        }

        public void URLRefresh()
        {
            currentBrowser.Refresh();
        }

        /// <summary>
        /// Goes back to the site's first page: the first address outside the search engines, or
        /// else the address last opened.
        /// </summary>
        public void Home()
        {
            string url = !string.IsNullOrEmpty(webMacroInteraction.FirstNonSearchEngineURL) ? webMacroInteraction.FirstNonSearchEngineURL : homeUrl;
            if (url != "")
                currentBrowser.Navigate(url);
        }

        public bool Back()
        {
            if (!currentBrowser.CanGoBack) return false;
            return currentBrowser.GoBack();
        }

        public bool Fwd()
        {
            if (!currentBrowser.CanGoForward) return false;
            return currentBrowser.GoForward();
        }
    }
}
