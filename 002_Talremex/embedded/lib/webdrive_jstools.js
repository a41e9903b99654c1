/* The function Renvavik calls through WebDriver (WebDriverExtensionMethods.isHidden); kept on the page's window. */

// True when the element or a parent is not displayed or, unless excludeHiddenVisibility, the element is not visible.
window.GB_isHidden = function (element, excludeHiddenVisibility) {
    if (!excludeHiddenVisibility && window.getComputedStyle(element).visibility == 'hidden') return true;
    for (var el = element; el && el.nodeType == 1; el = el.parentNode)
        if (window.getComputedStyle(el).display == 'none') return true;
    return false;
};
