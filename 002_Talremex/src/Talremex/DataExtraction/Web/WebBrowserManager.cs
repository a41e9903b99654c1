using mshtml;

namespace Talremex.DataExtraction.Web
{
    /// <summary>
    /// Gives the wrapper access to the browser whose page it reads.
    /// </summary>
    public class WebBrowserManager
    {
        public FFBrowser browser;

        public WebBrowserManager(FFBrowser _browser)
        {
            browser = _browser;
        }

        /// <summary>
        /// The page now shown, or null when the browser has no document.
        /// </summary>
        public HTMLDocument document
        {
            get
            {
                if (browser == null || browser.IsDisposed || browser.Document == null)
                    return null;
                return browser.Document.DomDocument as HTMLDocument;
            }
        }
    }
}
