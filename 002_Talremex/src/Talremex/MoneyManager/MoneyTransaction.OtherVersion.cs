using System;
using System.Collections.Generic;
using System.Data;
using Talremex.DataExtraction.Wrapper;

namespace Talremex.MoneyManager
{
    /// <summary>
    /// Represents the transaction.
    /// </summary>
    public class MoneyTransaction : MoneyData
    {
        /// <summary>
        /// Punctuation and spaces stripped from descriptions so that variants such as "A-B." and
        /// "AB" compare equal.
        /// </summary>
        private static string[] desccomTrimChars = { ",", "'", "\"", " ", "-", "_", "." };
        private static string[] digits = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
        private List<MoneyTransaction> subtrans = null;

        public string accountID = "";
        public double ammount;
        public string transactionDate = "";
        public string bookingDate = "";
        public string stts = "";
        public string details = "nd";
        public string dorder = "";
        public string currencyCode = "";
        public string sdo = "";
        public string children_l = "";
        public string description = "";
        public string orgdesc = "";
        public string comments = "";
        public string user_comments = "";
        public string rnum = "";
        public double originalAmount = 0;
        public string originalCurrency = "";
        public int instalmentsTotal = -1;
        public int instalment = -1;
        public string categories = "";
        /// <summary>
        /// NaN marks "no balance known", so a real balance of zero stays distinguishable.
        /// </summary>
        public double balance = Double.NaN;
        public string seclbl = "";
        public string parent_docid = "";
        public string flags = "";
        public string custom = "";
        public string accas = "";
        public string accasID = "";
        public string att = "";
        public string src = "";
        public string treconids = "";
        public string docid = "";

        private string _compdescription = null;
        private double matchscore = 0;

        private MoneyTransaction matchingTrans = null;

        private string portfolio = "";

        

        /// <summary>
        /// Creates a new instance of <see cref="MoneyTransaction"/> class.
        /// </summary>
        public MoneyTransaction()
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="MoneyTransaction"/> class.
        /// </summary>
        /// <param name="amount">Transaction amount.</param>
        /// <param name="desc">Transaction description.</param>
        /// <param name="date">Transaction date in ISO format "yyyy-MM-dd".</param>
        /// <param name="d_order">The descritption of the ordering date.</param>
        /// <param name="bal">Transaction balance after current transaction.</param>
        /// <param name="curr">Currency code.</param>
        public MoneyTransaction(double amount, string desc, string date, string d_order = "", double bal = double.NaN, string curr = "")
        {
            this.ammount = amount;
            this.description = desc;
            this.transactionDate = date;
            this.dorder = d_order;
            this.balance = bal;
            this.currencyCode = curr;
        }

        /// <summary>
        /// Creates an instance of <see cref="MoneyTransaction"/> class with the values from given <see cref="DataRow"/> instance.
        /// </summary>
        /// <param name="dr">The data row from the database that contains most of the transaction information.</param>
        public MoneyTransaction(DataRow dr, bool full = false)
        {
            dorder = dr["dorder"].ToString();
            sdo = dr["sdo"].ToString();
            transactionDate = dr["transactionDate"].ToString();
            docid = dr["docid"].ToString();
            currencyCode = dr["currencyCode"].ToString();
            accasID = dr["accasID"].ToString();
            accas = dr["accas"].ToString();

            // These columns are read only when the query returned them; otherwise the field keeps
            // its default empty string.
            if (dr.Table.Columns.Contains("children_l"))
            {
                children_l = dr["children_l"].ToString();
            }
            if (dr.Table.Columns.Contains("src"))
            {
                src = dr["src"].ToString();
            }
            if (dr.Table.Columns.Contains("treconids"))
            {
                treconids = dr["treconids"].ToString();
            }

            flags = dr["flags"].ToString();

            if (dr.Table.Columns.Contains("orgdesc"))
            {
                orgdesc = dr["orgdesc"].ToString();
            }

            // accountID goes through getDataRowValue, unlike the other columns, which are read
            // directly.
            accountID = Convert.ToString(Database.DataBase.getDataRowValue(dr, "accountID"));

            object vl = dr["ammount"];
            if (vl != null)
            {
                // Out parameter: if the text does not parse, ammount becomes whatever
                // TryParseDoubleInvariant assigns.
                WrapperNumber.TryParseDoubleInvariant(vl.ToString(), out ammount);
            }

            object bl = dr["balance"];
            if (bl != null)
            {
                WrapperNumber.TryParseDoubleInvariant(bl.ToString(), out balance);
            }

            // Only a non-empty parent_docid is copied, so isChildTransaction can rely on a plain
            // comparison with "".
            if (dr.Table.Columns.Contains("parent_docid") && dr["parent_docid"] != null && dr["parent_docid"].ToString()!="")
            {
                parent_docid = dr["parent_docid"].ToString();
            }

            // description and comments are loaded only on request, so rows read without full leave
            // them empty.
            if (full)
            {
                description = dr["description"].ToString();
                comments = dr["comments"].ToString();
            }
        }

        /// <summary>
        /// Adds subtransaction to this transaction. Subtransactions will appear in the expandable list.
        /// </summary>
        /// <param name="st"></param>
        public void addSubTrans(MoneyTransaction st)
        {
            if (subtrans == null)
            {
                subtrans = new List<MoneyTransaction>();
            }

            subtrans.Add(st);
        }

        /// <summary>
        /// Returns a list of subtransactions.
        /// </summary>
        /// <returns></returns>
        public List<MoneyTransaction> getSubTrans()
        {
            return subtrans;
        }

        /// <summary>
        /// Assigns portfolio for a transaction.
        /// </summary>
        /// <param name="p"></param>
        public void setPortfolio(string p)
        {
            portfolio = p;
        }

        /// <summary>
        /// Returns portfolio.
        /// </summary>
        /// <returns></returns>
        public string getPortfolio()
        {
            return portfolio;
        }

        /// <summary>
        /// Returns comparable description with trimming characters removed.
        /// </summary>
        /// <returns></returns>
        public string getComparableDescription(bool trimdigits = false)
        {
            // The source text is chosen once and cached: orgdesc wins when non-empty, otherwise
            // description. Later changes to either field are not picked up.
            if (_compdescription == null)
            {
                if (!String.IsNullOrEmpty(orgdesc))
                {
                    _compdescription = orgdesc;
                }
                else
                {
                    _compdescription = description;
                }
            }

            // Punctuation stripping runs on the cached value every call; digits are removed from a
            // copy only, so the cache keeps its digits for later calls without trimdigits.
            foreach (string t in desccomTrimChars)
            {
                _compdescription = _compdescription.Replace(t, "");
            }
            if (trimdigits)
            {
                // Example: "Shop 24-7" becomes "Shop247", then "Shop" when trimdigits is true.
                string trimmed = _compdescription;
                foreach (string d in digits)
                {
                    trimmed = trimmed.Replace(d, "");
                }
                return trimmed;
            }
            return _compdescription;
        }

        /// <summary>
        /// Sets the matching score for the transaction.
        /// </summary>
        /// <param name="score"></param>
        public void setMatchScore(double score)
        {
            matchscore = score;
        }

        /// <summary>
        /// Gets the matching score for the transaction.
        /// </summary>
        /// <returns></returns>
        public double getMatchScore()
        {
            return matchscore;
        }

        /// <summary>
        /// Sets the matching transaction.
        /// </summary>
        /// <param name="t"></param>
        public void setMatchingTrans(MoneyTransaction t)
        {
            matchingTrans = t;
        }

        /// <summary>
        /// Returns matching transaction.
        /// </summary>
        /// <returns></returns>
        public MoneyTransaction getMatchingTrans()
        {
            return matchingTrans;
        }

        /// <summary>
        /// Returns <see cref="MoneyTransaction"/> instance as string.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Format "0.00" gives two decimals, e.g. 12.5 prints as "12.50".
            return ammount.ToString("0.00") + " | " + transactionDate + " | " + description;
        }

        /// <summary>
        /// Determines if the current transaction is a child transaction.
        /// </summary>
        /// <returns></returns>
        public bool isChildTransaction()
        {
            return (parent_docid != "");
        }

        /// <summary>
        /// Adds a flag to the transaction.
        /// </summary>
        /// <param name="flagName">Flag name.</param>
        /// <param name="flagValue">Flag value.</param>
        public void addFlag(string flagName, string flagValue = "")
        {
            // flags holds a JSON object mapping flag names to string values.
            Dictionary<string, string> fs = null;
            if (!string.IsNullOrEmpty(flags))
            {
                // Unreadable flags JSON is dropped and replaced by a new dictionary holding only
                // this flag.
                try
                {
                    fs = jsonSerializer.Deserialize<Dictionary<string, string>>(flags);
                }
                catch
                {
                }
            }
            if (fs == null)
            {
                fs = new Dictionary<string, string>();
            }
            // An existing flag of the same name is overwritten rather than duplicated.
            fs[flagName] = flagValue;
            flags = jsonSerializer.Serialize(fs);
        }

        /// <summary>
        /// Removes the flag from the transaction flags attribute.
        /// </summary>
        /// <param name="flagName">Flag name to be removed.</param>
        /// <returns></returns>
        public bool removeFlag(string flagName)
        {
            bool removed = false;

            Dictionary<string, string> fs = null;
            if (!string.IsNullOrEmpty(flags))
            {
                try
                {
                    fs = jsonSerializer.Deserialize<Dictionary<string, string>>(flags);
                    // If the JSON cannot be read, removed stays false and the flags are cleared
                    // below.
                    removed = fs.Remove(flagName);
                }
                catch
                {
                }
            }

            // An empty dictionary is stored as "" rather than "{}", keeping the same empty state
            // addFlag and hasFlag treat as "no flags".
            if (fs == null || fs.Count==0)
            {
                flags = "";
            }
            else
            {
                flags = jsonSerializer.Serialize(fs);
            }

            return removed;
        }

        /// <summary>
        /// Determines if the transaction has the flag in the flags attribute.
        /// </summary>
        /// <param name="flagName"></param>
        /// <returns></returns>
        public bool hasFlag(string flagName)
        {
            if (!string.IsNullOrEmpty(flags))
            {
                // Unreadable flags JSON is treated as having no flags.
                try
                {
                    Dictionary<string, string> fs = jsonSerializer.Deserialize<Dictionary<string, string>>(flags);
                    return fs.ContainsKey(flagName);
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the value of the flag from the flags attribute.
        /// </summary>
        /// <param name="flagName">Flag name.</param>
        /// <returns></returns>
        public string getFlag(string flagName)
        {
            if (!string.IsNullOrEmpty(flags))
            {
                try
                {
                    Dictionary<string, string> fs = jsonSerializer.Deserialize<Dictionary<string, string>>(flags);
                    // A missing flag and a flag stored with a null value both return "", so a
                    // caller cannot tell them apart from a flag set to "" through this method.
                    return (fs.ContainsKey(flagName) && fs[flagName] != null) ? fs[flagName] : "";
                }
                catch
                {
                }
            }
            return "";
        }
    }
}
