/*
 * Extension helpers drive a page through Selenium, mostly by running JavaScript in the browser
 * with an element passed as arguments[0]. Element-based calls find their driver through
 * GetWebDriver, cast it to IJavaScriptExecutor and run the script. Most failures are swallowed and
 * come back as null, an empty string or the unchanged element. jQuery and a helper script are
 * injected from FileEmbedder only when a first probe shows they are missing. Text extraction
 * recurses down the element tree, briefly wrapping bare text nodes in gbspan elements so they can
 * be visited as children, then unwraps them.
 */
using OpenQA.Selenium;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talremex.DataExtraction.WebDriver {

    public static class WebDriverExtensionMethods {

        /// <summary>
        /// The script runs through the element's own driver, found by GetWebDriver, so a null
        /// result or an exception inside it is swallowed there and the element is still returned.
        /// </summary>
        public static IWebElement FocusElement(this IWebDriver webDriver, IWebElement element) {
            element.InvokeScript("arguments[0].focus();", element);
            return element;
        }

        public static IWebElement SetAttribute(this IWebDriver webDriver, IWebElement element, string attName, string attValue) {
            element.InvokeScript("arguments[0].setAttribute(arguments[1], arguments[2]);", element, attName, attValue);
            return element;
        }

        public static IWebElement RemoveAttribute(this IWebDriver webDriver, IWebElement element, string attName) {
            element.InvokeScript("arguments[0].removeAttribute(arguments[1]);", element, attName);
            return element;
        }

        /// <summary>
        /// Passes the element as both the target and arguments[0], so the script can refer to it as
        /// arguments[0].
        /// </summary>
        public static object InvokeScript(this IWebDriver webDriver, IWebElement element, string script) {
            return element.InvokeScript(script, element);
        }

        /// <summary>
        /// A page-object proxy is matched by its runtime type name, and its WrappedElement property
        /// is read through reflection because the proxy cannot be cast directly. Any other element
        /// must implement IWrapsDriver, or the cast throws.
        /// </summary>
        public static IWebDriver GetWebDriver(this IWebElement element) {
            if (element.GetType().ToString() == "OpenQA.Selenium.Support.PageObjects.WebElementProxy") {
                return ((IWrapsDriver)element.GetType().GetProperty("WrappedElement").GetValue(element, null)).WrappedDriver;
            }
            return ((IWrapsDriver)element).WrappedDriver;
        }

        /// <summary>
        /// If the native click throws for any reason, a DOM click() is run through script instead,
        /// which does not depend on the element being clickable to the driver.
        /// </summary>
        public static IWebElement ClickAnyways(this IWebElement element) {
            try {
                element.Click();
            } catch {
                element.InvokeScript("arguments[0].click();", element);
            }
            return element;
        }

        public static object InvokeScript(this IWebDriver driver, string script, params object[] args) {
            return ((IJavaScriptExecutor)driver).ExecuteScript(script, args);
        }

        /// <summary>
        /// Any failure, from finding the driver to running the script, yields null, so callers
        /// cannot tell a failed script from one that returned nothing.
        /// </summary>
        public static object InvokeScript(this IWebElement element, string script, params object[] args) {
            try {
                var webDriver = GetWebDriver(element);
                return webDriver.InvokeScript(script, args);
            } catch (Exception) {
            }
            return null;
        }

        public static object InvokeScriptWithJQuery(this IWebElement element, string script, params object[] args) {
            try {
                // The probe returns a boolean whose ToString is "True" or "False", which
                // bool.Parse accepts. If the probe failed and returned null, ToString throws, and
                // the catch below makes the whole call return null.
                if (bool.Parse(InvokeScript(element, "return (typeof jQuery !== 'function')").ToString())) {
                    string jsToInsert = FileEmbedder.lib_jquery_1_7_2_min_js.contentString;
                    InvokeScript(element, jsToInsert);
                }
                return InvokeScript(element, script, args);
            } catch (Exception) {
            }
            return null;
        }

        public static IWebElement GetParent(this IWebElement element) {
            try {
                // The cast with as gives null when the script returns no element, for example on
                // the root element.
                return InvokeScript(element, "return arguments[0].parentElement;", element) as IWebElement;
            } catch {
                return null;
            }
        }

        public static IReadOnlyCollection<IWebElement> GetChildren(this IWebElement element) {
            return element.FindElements(By.XPath("./*"));
        }


        public static IWebElement SetAttribute(this IWebElement element, string attName, string attValue) {
            try {
                var webDriver = (IJavaScriptExecutor)element.GetWebDriver();
                webDriver.ExecuteScript("arguments[0].setAttribute(arguments[1], arguments[2]);", element, attName, attValue);
            } catch (Exception) {
            }
            return element;
        }

        public static IWebElement RemoveAttribute(this IWebElement element, string attName) {
            try {
                var webDriver = (IJavaScriptExecutor)element.GetWebDriver();
                webDriver.ExecuteScript("arguments[0].removeAttribute(arguments[1]);", element, attName);
            } catch {
            }
            return element;
        }


        /// <summary>
        /// The first attempt uses GB_isHidden from the injected helper script. A missing helper, or
        /// a failed call, comes back as null, so the helper is injected once and the call is
        /// retried. If that still gives null, or the result is not a bool, the computed-style
        /// checks below decide.
        /// </summary>
        public static bool isHidden(this IWebDriver webDriver, IWebElement element, bool excludeHiddenVisibility = false) {
            object is_hidden() {
                return element.InvokeScript("if(!GB_isHidden) return null; return GB_isHidden(arguments[0],arguments[1]);", element, excludeHiddenVisibility);
            }
            try {
                var r = is_hidden();
                if (r == null) {
                    element.InvokeScript(FileEmbedder.lib_webdrive_jstools_js.contentString);
                } else {
                    return (bool)r;
                }
                r = is_hidden();
                if (r != null) {
                    return (bool)r;
                }
            } catch {
            }
            try {
                // In the fallback, visibility "hidden" counts unless excluded, and display "none"
                // always counts. A computed width or height of "0px" or "1px" counts only if the
                // matching offset value also parses to 1 or less. For example, width "1px" with
                // offsetWidth "1" is hidden.
                if (!excludeHiddenVisibility && (GetComputedStyle(webDriver, element, "visibility") as string) == "hidden") return true;
                if ((GetComputedStyle(webDriver, element, "display") as string) == "none") return true;
                var width = GetComputedStyle(webDriver, element, "width") as string;
                if (width == "0px" || width == "1px") {
                    if (int.TryParse(element.GetAttribute("offsetWidth"), out int offset) && offset <= 1) {
                        return true;
                    }
                }
                var height = GetComputedStyle(webDriver, element, "height") as string;
                if (height == "0px" || height == "1px") {
                    if (int.TryParse(element.GetAttribute("offsetHeight"), out int offset) && offset <= 1) {
                        return true;
                    }
                }
                return false;
            } catch (Exception) {
            }
            return false;
        }

        public static bool isHidden(this IWebElement element, bool excludeHiddenVisibility = false) {
            // The driver call yields a nullable bool, and .Value throws if the driver lookup
            // produced null.
            return (GetWebDriver(element)?.isHidden(element, excludeHiddenVisibility)).Value;
        }

        public static object GetComputedStyle(this IWebElement element, string attribute) {
            // The attribute name is placed inside single quotes in the script, so it must be a
            // plain CSS property name such as "display".
            return InvokeScript(element, "return window.getComputedStyle(arguments[0]).getPropertyValue('" + attribute + "');", element);
        }


        public static string GetClasses(this IWebElement element) {
            try {
                string c = element.GetAttribute("class");
                // Missing class attributes and read failures both give "", so callers can split
                // the result without a null check.
                return c == null ? "" : c;
            } catch {
            }
            return "";
        }

        public static bool IsElementifiedTextNode(this IWebElement element) {
            // gbspan is the wrapper tag that ElementifyTextNodes puts around bare text nodes.
            return element.TagName == "gbspan";
        }

        public static IWebDriver GetDriver(this IWebElement element) {
            return element.GetWebDriver();
        }

        public static IWebElement GetBody(this IWebElement element) {
            // The body is searched for in whatever frame the driver is currently switched to.
            return GetWebDriver(element).FindElement(By.CssSelector("body"));
        }

        public static IWebElement PreviousSibling(this IWebElement element) {
            // jQuery prev() gives the previous element sibling. With none, get(0) is undefined,
            // which comes back as null.
            return (IWebElement)element.InvokeScriptWithJQuery("return $(arguments[0]).prev().get(0);", element);
        }

        public static IWebElement ElementifyTextNodes(this IWebElement element) {
            // Only direct child text nodes, with nodeType 3, are wrapped.
            element.InvokeScriptWithJQuery("$(arguments[0]).contents().filter(function() {return this.nodeType === 3;}).wrap('<gbspan></gbspan>').end();", element);
            return element;
        }

        public static IWebElement UnelementifyTextNodes(this IWebElement element) {
            // find() reaches every descendant gbspan, not only direct children, and replaces each
            // one with its plain text.
            element.InvokeScriptWithJQuery("var el=$(arguments[0]).find('gbspan'); el.each(function(){var ch=$(this); ch.replaceWith(ch.text());});", element);
            return element;
        }

        /// <summary>
        /// Hidden elements give "". A leaf element uses GetText. Otherwise its text nodes are
        /// wrapped so every piece is a child, and each visible child is read recursively and
        /// trimmed. firstText comes from the first child with non-empty text. For example,
        /// &lt;p&gt;Hello &lt;b&gt;World&lt;/b&gt;&lt;/p&gt; gives "HelloWorld", because spaces are
        /// added only after a div child or at a br.
        /// </summary>
        public static string GetVisibleInnerTextAndFirstText(this IWebElement element, out string firstText) {
            string text = "";
            firstText = "";
            try {
                if (element.isHidden()) {
                    return "";
                }
                // br tags are left out of this count, so an element holding only text and line
                // breaks is read as a leaf.
                var children = element.GetChildren().Where(e => e.TagName != "br").ToList();
                if (children.Count == 0) {
                    text = element.GetText();
                    firstText = text;
                } else {
                    var ft = "";
                    element.ElementifyTextNodes();


                    foreach (var ch in element.GetChildren()) {
                        if (ch.TagName == "br") {
                            if (text.Length > 0)
                                text += " ";
                            continue;
                        }
                        // The recursion uses its own out variable, so only the first non-empty
                        // child sets this element's firstText.
                        string chText = ch.GetVisibleInnerTextAndFirstText(out ft);
                        chText = chText.Trim();
                        if (chText.Length > 0) {
                            if (firstText.Length == 0) {
                                firstText = ft.Trim();
                            }
                            text += chText;
                            if (ch.TagName == "div") {
                                text += " ";
                            }
                        }
                    }
                    // Wrappers are removed only after every child has been read. If an exception
                    // occurs earlier, the text gathered so far is returned and this step is not
                    // reached.
                    text = text.TrimEnd();
                    element.UnelementifyTextNodes();
                }

            } catch {
            }
            return text;
        }

        public static string GetText(this IWebElement element) {
            try {
                {
                    // When the rendered Text is blank, jQuery text() reads the raw text content
                    // instead, with line breaks removed.
                    if (string.IsNullOrWhiteSpace(element.Text))
                        return element.InvokeScriptWithJQuery("return $(arguments[0]).text()", element)?.ToString()?.Replace("\n", "")?.Replace("\r", "")?.Trim() ?? "";
                    // Line breaks become spaces and each run of two spaces is halved once. For
                    // example, "a\r\nb" becomes "a  b" and then "a b".
                    return element.Text.Trim('\n', '\r', ' ').Replace("\n", " ").Replace("\r", " ").Replace("  ", " ");
                }
            } catch {
            }
            return "";
        }

        public static string GetVisibleInnerText(this IWebElement element) {
            var firstText = "";
            return element.GetVisibleInnerTextAndFirstText(out firstText);
        }

        public static IWebElement GetBody(this IWebDriver driver) {
            return driver.FindElement(By.CssSelector("body"));
        }

        /// <summary>
        /// The current document must be "interactive" or "complete". Then each frame that is not
        /// hidden is entered, checked recursively and left again. Any exception gives false.
        /// </summary>
        public static bool IsInteractiveOrComplete(this IWebDriver driver) {
            var isComplete = true;
            try {
                var cur = GetBody(driver);
                var docState = (string)cur.InvokeScript("return document.readyState");
                {

                    isComplete &= (docState == "complete" || docState == "interactive");
                    if (!isComplete)
                        return false;

                    var frames = cur.FindElements(By.CssSelector("iframe,frame"));
                    foreach (var f in frames) {
                        if (driver.isHidden(f))
                            continue;
                        driver.SwitchTo().Frame(f);
                        isComplete &= driver.IsInteractiveOrComplete();
                        // Returning to the parent frame is needed before the next loop pass,
                        // because the remaining frame elements belong to the parent document.
                        driver.SwitchTo().ParentFrame();
                        isComplete &= (docState == "complete" || docState == "interactive");
                        if (!isComplete)
                            return false;
                    }

                }
            } catch {
                return false;
            }
            return isComplete;
        }


        public static object GetComputedStyle(this IWebDriver webDriver, IWebElement element, string attribute) {
            // This resolves to the driver-and-element InvokeScript overload, which supplies the
            // element as arguments[0]. The result is the computed value string, such as "none" or
            // "0px".
            return webDriver.InvokeScript(element, "return window.getComputedStyle(arguments[0]).getPropertyValue('" + attribute + "');");
        }
    }
}
