/*
 * Holds one alert: a name, a dictionary of named values, and an object field cr that starts as a
 * fresh empty Object.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Windows.Forms;
using Talremex.DataExtraction.Integration;
using Microsoft.CSharp;
using Talremex.DataExtraction.Wrapper;
using System.Web.Script.Serialization;
using System.Drawing.Text;



namespace Talremex.DataExtraction.Integration
{
    public class Alert
    {
        public string AlertName;
        public Dictionary<string, Object> AlertDesc = new Dictionary<string, Object>();
        public Object cr = new Object();
    }
}
