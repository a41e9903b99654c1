/*
 * Tracks one browser tab: a sequential id, a visibility flag, a zoom percentage and an optional
 * label that takes the place of the browser's address. The url and back properties read the
 * wrapped FFBrowser only when it is set and neither disposed nor disposing. applyZoom scales the
 * zoom percentage by the page window's width relative to 1280 and writes it into the body's inline
 * style, replacing any existing zoom declaration.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Talremex.DataExtraction.Web
{

    public class WebTab
    {
        /// <summary>
        /// Shared by all tabs; each construction takes the current value and increments it, so ids
        /// start at 0 and rise by one per tab.
        /// </summary>
        private static int tabsnum = 0;
        public int id;
        public bool show;
        /// <summary>
        /// A percentage; 100 leaves the page unscaled before the width ratio is applied.
        /// </summary>
        public int zoom = 100;
        string _addressLabel = "";
        private FFBrowser webbrowser;

        public WebTab(FFBrowser wb, bool Show = true, string addressLabel = "")
        {
            this.webbrowser = wb;
            this.id = tabsnum++;
            this.show = Show;
            this._addressLabel = addressLabel;
        }

        public void setAddressLabel(string lbl)
        {
            this._addressLabel = lbl;
        }


        public string url
        {
            get
            {
                // A non-empty label wins over the browser's real address.
                if (_addressLabel != "")
                {
                    return _addressLabel;
                }
                if (webbrowser != null && !webbrowser.IsDisposed && !webbrowser.Disposing && webbrowser.Url != null)
                {
                    return webbrowser.Url.AbsoluteUri;
                }
                return "";
            }
        }

        public bool back
        {
            get
            {
                return webbrowser != null && !webbrowser.IsDisposed && !webbrowser.Disposing && webbrowser.CanGoBack;
            }
        }

        public FFBrowser getWebBrowser()
        {
            return this.webbrowser;
        }

        public void serWebBrowser(FFBrowser web_browser)
        {
            this.webbrowser = web_browser;
        }

       

        public void refresh()
        {
        }

        public double getDefaultZoomLevelRatio(FFBrowser browser)
        {
            try
            {
                // Example: a window 1920 wide gives 1.5, so zoom 100 becomes 150%; any exception
                // falls back to a ratio of 1.
                double zoomratio = browser.Document.Window.Size.Width / 1280.0;
                return zoomratio;
            }
            catch (Exception) { }
            return 1;
        }

        public void applyZoom()
        {
            var tab = this;
            var wb = tab.getWebBrowser();
            if (wb == null || wb.Document == null || wb.Document.Body == null)
            {
                return;
            }
            var zoomlevel = tab.zoom * getDefaultZoomLevelRatio(wb);
            string style = wb.Document.Body.Style;
            if (style == null)
            {
                style = "";
            }
            if (!style.Contains("zoom"))
            {
                // Invariant culture keeps a dot as the decimal separator, so CSS can read the
                // value under any locale.
                style = style + "zoom: " + zoomlevel.ToString(CultureInfo.InvariantCulture) + "%;";
                wb.Document.Body.Style = style;
            }
            else
            {
                // Rebuilds the style one declaration at a time, swapping each one that contains
                // "zoom" for the new value and putting back the semicolons that the split removed.
                string[] splitstyle = style.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                string replacedstyle = "";
                foreach (var splitl in splitstyle)
                {
                    if (splitl.Contains("zoom"))
                    {
                        replacedstyle = replacedstyle + "zoom: " + zoomlevel.ToString(CultureInfo.InvariantCulture) + "%;";
                    }
                    else
                    {
                        replacedstyle = replacedstyle + splitl + ";";
                    }
                }
                wb.Document.Body.Style = replacedstyle;
            }
        }


    }
}
