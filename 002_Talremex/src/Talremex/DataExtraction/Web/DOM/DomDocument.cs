/*
 * Holds a page as either an mshtml HTMLDocument or a Selenium driver; each constructor sets one
 * field and leaves the other null.
 */
using mshtml;
using OpenQA.Selenium;

namespace Talremex.DataExtraction.Web.DOM
{
    public class DomDocument
    {
        private HTMLDocument document;
        private IWebDriver driver;

        public DomDocument(HTMLDocument document)
        {
            this.document = document;
        }

        public DomDocument(IWebDriver driver)
        {
            this.driver = driver;
        }
    }
}
