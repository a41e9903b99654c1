/*
 * Holds one element as either an mshtml IHTMLElement or a Selenium IWebElement; each constructor
 * sets one field and leaves the other null.
 */
using mshtml;
using OpenQA.Selenium;

namespace Talremex.DataExtraction.Web.DOM
{
    public class DomElement
    {
        private IHTMLElement element;
        private IWebElement dElement;

        public DomElement(IHTMLElement element)
        {
            this.element = element;
        }

        public DomElement(IWebElement element)
        {
            this.dElement = element;
        }
    }
}
