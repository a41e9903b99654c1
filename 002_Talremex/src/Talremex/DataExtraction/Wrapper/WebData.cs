/*
 * A label paired with an arbitrary object, where the object is left out when serialized to JSON.
 */
using System.Web.Script.Serialization;

namespace Talremex.DataExtraction.Wrapper
{
    public class WebData
    {
        [ScriptIgnore]
        public object obj;
        public string label = "";

        public WebData() { }
        public WebData(string lbl, object ob) {
            this.label = lbl;
            this.obj = ob;
        }
    }
}
