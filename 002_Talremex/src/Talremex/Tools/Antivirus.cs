using System;
using System.Linq;
using System.Management;
using System.Collections.Specialized;


namespace Talremex.Tools
{
    class Antivirus
    {
        /// <summary>
        /// Returns an empty string when the query fails, is rejected, or finds no products.
        /// </summary>
        public static string GetAntiVirusInfoString(string product = "AntiVirusProduct")
        {
            try
            {
                NameValueCollection antivirus = GetAntiVirusInfo(product);
                string res = string.Empty;
                if (antivirus != null)
                {
                    try { res = antivirus["displayName"]; } catch { }
                    // With no usable displayName, every key and value is listed instead, one pair
                    // per line.
                    if (res == null || res == string.Empty)
                    {
                        res = "";
                        foreach (string item in antivirus.AllKeys)
                        {
                            res += item + ": " + antivirus[item] + Environment.NewLine;
                        }
                    }

                }

                return res;
            }
            catch (Exception ex)
            {
            }
            return "";
        }

        public static NameValueCollection GetAntiVirusInfo(string product = "AntiVirusProduct")
        {
            try
            {
                // The class name is concatenated into the WQL query, so only letters, digits and
                // underscores are accepted. Empty or other input returns null without querying.
                if (string.IsNullOrEmpty(product) || !product.All(c => char.IsLetterOrDigit(c) || c == '_'))
                {
                    return null;
                }
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT * FROM " + product);
                NameValueCollection res = new NameValueCollection();
                // With several products installed, each property name is added once per instance.
                // NameValueCollection keeps them under one key and returns the values
                // comma-joined.
                foreach (ManagementObject instance in searcher.Get())
                {

                    foreach (var property in instance.Properties)
                    {
                        res.Add(property.Name.ToString(), property.Value == null ? "" : property.Value.ToString());
                    }
                }
                return res;
            }
            catch (Exception ex)
            {
            }
            return null;
        }

    }
}
