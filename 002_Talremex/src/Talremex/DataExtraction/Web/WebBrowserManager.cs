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
    }
}
