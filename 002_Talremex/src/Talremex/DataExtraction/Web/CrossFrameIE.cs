using System;
using mshtml;

namespace Talremex.DataExtraction.Web
{
    /// <summary>
    /// Reaches the document of a frame from another origin: reading window.document is refused
    /// across origins, so the document is taken from the frame's own window object instead.
    /// </summary>
    public static class CrossFrameIE
    {
        public static object GetDocumentFromWindow(IHTMLWindow2 htmlWindow)
        {
            if (htmlWindow == null)
                return null;
            try
            {
                return htmlWindow.document;
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.Runtime.InteropServices.COMException)
            {
            }
            try
            {
                // the window object reaches its document late-bound even where the typed call is refused
                return ((dynamic)htmlWindow).document;
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
