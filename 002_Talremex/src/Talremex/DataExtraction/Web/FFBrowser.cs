using System.Windows.Forms;

namespace Talremex.DataExtraction.Web
{
    /// <summary>
    /// The browser control used for the GUI and for the bank sites: a WebBrowser that carries an id
    /// (a test keeps its index in it).
    /// </summary>
    public class FFBrowser : WebBrowser
    {
        public string browserid = "";
    }
}
