/*
 * Holds the state of one browser tab around an FFBrowser: a sequential id, a visibility flag, a
 * zoom percentage and an optional address label. The url and back properties read from the browser
 * only when it is non-null and neither disposed nor disposing. url returns a non-empty label in
 * place of the browser's address. applyZoom writes the zoom value into the inline style of the
 * loaded document's body.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Talremex.DataExtraction.Web
{
    public class WebTab{
        /// <summary>
        /// Shared by all tabs: each constructor call takes the current value as its id and then
        /// increments it, so ids run 0, 1, 2 in creation order.
        /// </summary>
        static int tabsnum = 0;
        public int id;
        public bool show;
        FFBrowser webbrowser;
        string _addressLabel = "";
        public int zoom = 100;

        public WebTab(FFBrowser wb, bool Show = true, string addressLabel = ""){
            webbrowser = wb;
            id = tabsnum ++;
            show = Show;
            _addressLabel = addressLabel;
        }
        public void setAddressLabel(string lbl){
            _addressLabel = lbl;
        }
        public string url{
            get { 
                // A non-empty label takes precedence over the browser's own address.
                if (_addressLabel != ""){
                    return _addressLabel;
                }
                if (webbrowser != null && !webbrowser.IsDisposed && !webbrowser.Disposing && webbrowser.Url != null)
                    return webbrowser.Url.AbsoluteUri;
                return "";
            }
        }
        public bool back{
            get{
                return webbrowser != null && !webbrowser.IsDisposed && !webbrowser.Disposing && webbrowser.CanGoBack;
            }
        }
        public FFBrowser getWebBrowser(){
            return webbrowser;
        }
        public void serWebBrowser(FFBrowser web_browser){
            webbrowser = web_browser;
        }
        public void refresh(){
        }
        public void applyZoom(){
            var tab = this;
            FFBrowser webb = tab.getWebBrowser();
            if (webb == null || webb.Document == null || webb.Document.Body == null)
                return;
            string s_style = webb.Document.Body.Style;
            if (s_style == null)
                s_style = "";
            // If there is no zoom declaration yet, the code appends one, for example "zoom:
            // 150%;".
            if (!s_style.Contains("zoom")){
                s_style = s_style + "zoom: " + tab.zoom.ToString() + "%;";
                webb.Document.Body.Style = s_style;
                return;
            }
            // The style is rebuilt one declaration at a time, and any declaration containing
            // "zoom" gets the current value. Splitting drops empty pieces. For example, "color:
            // red; zoom: 100%" with zoom 150 becomes "color: red;zoom: 150%;".
            string[] ss = s_style.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

            string toset = "";
            foreach (var s in ss){
                if (s.Contains("zoom")){
                    toset = toset + "zoom: " + tab.zoom.ToString() + "%;";
                }
                else{
                    toset = toset + s + ";";
                }
            }
            

            webb.Document.Body.Style = toset;
        }
    }
}
