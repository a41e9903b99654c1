/*
 * Holds one bank or card transaction as public fields and gives the text forms and annotations
 * used to compare it with other transactions. An instance is built empty, from positional values,
 * or from a DataRow in which only some columns must exist. Matching code reads lowercase,
 * punctuation-free description or comment text, then stores a score and the matched transaction
 * back on the object. Flags are kept as a JSON dictionary string in the flags field, and each flag
 * method parses and rewrites that string. Instalment numbers are read from the comments text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Talremex.DataExtraction.Wrapper;


namespace Talremex.MoneyManager
{
    public class MoneyTransaction : MoneyData
    {
        /// <summary>
        /// String fields start as "" rather than null, so checks such as parent_docid != "" and the
        /// flag methods' empty tests work on a fresh object.
        /// </summary>
        public string accountID = "";
        public string transactionDate = "";
        public string bookingDate = "";
        public string stts = "";
        public string details = "nd";
        public string dorder = "";
        public string sdo = "";
        public string children_l = "";
        public string description = "";
        public string orgdesc = "";
        public string comments = "";
        public string user_comments = "";
        public string rnum = "";
        public double balance = double.NaN; // отнесённый к транзакции когда-то балланс счёта, для qif - это цифра которая идёт как обьеденяющий параметр (сейчас кроме обьеденяющих используется только j)
        public string originalCurrency = "";
        public string currencyCode = "";
        public double ammount = 0.0;
        public double originalAmount;
        public string categories = "";
        public string seclbl = "";
        public string parent_docid = "";
        public string flags = "";
        public int instalmentsTotal = 0;
        public int instalment = 0;
        public string custom = "";
        public string accas = "";
        public string accasID = "";
        public string att = ""; //attributes format: "k1:v1;k2:v2;k3:v3"
        public string src = ""; //self-descriptive json, containing how parameters where extracted from origin text
        public string treconids = ""; //Транзакции как то (выше в объекте) относящиеся к ней - как для случая ссылок на эту для таможенного/FX Ineternational settflement account поле ссылается через docid
        public string docid = "";

        public MoneyTransaction() {
        }

        /// <summary>
        /// Fields not passed here keep their initializers. The default balance of NaN marks "no
        /// balance known", so a caller that has no balance must not pass 0.
        /// </summary>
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
        /// This list stays null until the first addSubTrans call, so getSubTrans returns null, not
        /// an empty list, for a transaction with no parts. Callers get the live list, not a copy.
        /// </summary>
        List<MoneyTransaction> subtrans;
        public void addSubTrans(MoneyTransaction st)
        {
            if(subtrans == null)
            {
                subtrans = new List<MoneyTransaction>();
            }
            subtrans.Add(st);
        }

        public List<MoneyTransaction> getSubTrans()
        {
            return subtrans;
        }
        string portfolio = "";
        public void setPortfolio(string p)
        {
            this.portfolio = p;
        }
        public string getPortfolio()
        {
            return this.portfolio;
        }
        /// <summary>
        /// Lazily filled cache behind getComparableDescription; null means no call has been made
        /// yet.
        /// </summary>
        string _compdescription;

        /// <summary>
        /// Each entry is removed wherever it appears in the text, not just at the ends. For
        /// example, "A-B C" becomes "ABC".
        /// </summary>
        static string[] desccomTrimChars = new string[]
        {
            ",",
            "'",
            "\"", 
            " ",
            "-",
            "_",
            "."
        };

        static string[] digits = new string[]
        {
            "0", "1", "2", "3", "4", "5", "6", "7", "8", "9"
        };

        /// <summary>
        /// The cache is taken from orgdesc when it is non-empty and from description otherwise.
        /// Every call strips the trim characters from the cache again, which changes nothing after
        /// the first call. Example: orgdesc "Shop-12, Ltd." gives "shop12ltd", or "shopltd" with
        /// trimdigits.
        /// </summary>
        public string getComparableDescription(bool trimdigits = false)
        {
            // The stripped text is cached and reused; digits removed with trimdigits are not kept
            // in the cache. Changing orgdesc or description after
            // the first call has no effect.
            if (this._compdescription == null)
            {
                if (!string.IsNullOrEmpty(this.orgdesc))
                {
                    this._compdescription = this.orgdesc;
                }
                else
                {
                    this._compdescription = this.description;
                }
            }

            foreach(string trim in MoneyTransaction.desccomTrimChars)
            {
                this._compdescription = this._compdescription.Replace(trim, "");
            }
            if(trimdigits)
            {
                string comp = this._compdescription;
                foreach (string digit in MoneyTransaction.digits)
                {
                    comp = comp.Replace(digit, "");
                }
                return comp.ToLower();
            }
            return this._compdescription.ToLower();
        }
        /// <summary>
        /// Unlike the description, nothing is cached here, so edits to comments are seen on every
        /// call. Null or empty comments give "". Example: "Ref. 4-5" gives "ref45", or "ref" with
        /// trimdigits.
        /// </summary>
        public string getComparableComments(bool trimdigits = false)
        {
            if (string.IsNullOrEmpty(this.comments)) {
                return "";
            }

            string comp = this.comments;

            foreach (string trim in MoneyTransaction.desccomTrimChars)
            {
                comp = comp.Replace(trim, "");
            }
            if (trimdigits)
            {
                foreach (string digit in MoneyTransaction.digits)
                {
                    comp = comp.Replace(digit, "");
                }
            }
            return comp.ToLower();
        }

        /// <summary>
        /// Filled in by outside matching code through the setter. It is 0.0 until then.
        /// </summary>
        double matchscore = 0.0;
        public void setMatchScore(double score)
        {
            this.matchscore = score;
        }
        public double getMatchScore()
        {
            return this.matchscore;
        }
        /// <summary>
        /// The partner chosen by matching. It stays null until setMatchingTrans is called and is
        /// not copied from the DataRow.
        /// </summary>
        MoneyTransaction matchingTrans;
        public void setMatchingTrans(MoneyTransaction t)
        {
            this.matchingTrans = t;
        }
        public MoneyTransaction getMatchingTrans()
        {
            return this.matchingTrans;
        }

        /// <summary>
        /// dorder, sdo, transactionDate, docid, ammount and balance are read without a column
        /// check, so the DataRow indexer throws if the table lacks any of them. The other columns
        /// are read only when present. A DBNull cell becomes "" through ToString.
        /// </summary>
        public MoneyTransaction(DataRow dr, bool full = false) 
        {
            this.dorder = dr["dorder"].ToString();
            this.sdo = dr["sdo"].ToString();
            this.transactionDate = dr["transactionDate"].ToString();
            this.docid = dr["docid"].ToString();

            if (dr.Table.Columns.Contains("accasID")){
                this.accasID = dr["accasID"].ToString();
            }
            if (dr.Table.Columns.Contains("accas"))
            {
                this.accas = dr["accas"].ToString();
            }
            if (dr.Table.Columns.Contains("currencyCode"))
            {
                this.currencyCode = dr["currencyCode"].ToString();
            }
            if (dr.Table.Columns.Contains("children_l"))
            {
                this.children_l = dr["children_l"].ToString();
            }
            if (dr.Table.Columns.Contains("src"))
            {
                this.src = dr["src"].ToString();
            }
            if (dr.Table.Columns.Contains("treconids"))
            {
                this.treconids = dr["treconids"].ToString();
            }
            if (dr.Table.Columns.Contains("flags"))
            {
                this.flags = dr["flags"].ToString();
            }
            if (dr.Table.Columns.Contains("categories"))
            {
                this.categories = dr["categories"].ToString();
            }

            this.accountID = Convert.ToString(DataBase.getDataRowValue(dr, "accountID"));

            object o = dr["ammount"];
            if (o != null)
            {
                WrapperNumber.TryParseDoubleInvariant(o.ToString(), out this.ammount);
            }
            o = dr["balance"];
            if (o != null)
            {
                WrapperNumber.TryParseDoubleInvariant(o.ToString(), out this.balance);
            }

            // parent_docid is left at "" unless the cell holds text, which keeps
            // isChildTransaction false for rows without a parent.
            if (dr.Table.Columns.Contains("parent_docid"))
            {
                if (dr["parent_docid"] != null && dr["parent_docid"].ToString() != "")
                {
                    this.parent_docid = dr["parent_docid"].ToString();
                }
            }

            // Without full, description and comments stay "". getComparableDescription then falls
            // back to orgdesc or "", and getInstallments returns (1, 1).
            if(full)
            {
                if (dr.Table.Columns.Contains("description"))
                {
                    this.description = dr["description"].ToString();
                }              
                if (dr.Table.Columns.Contains("comments"))
                {
                    this.comments = dr["comments"].ToString();
                }                
            }
        }

        /// <summary>
        /// "0.00" uses the current culture's decimal separator. Example: -12.5 prints as "-12.50 |
        /// &lt;transactionDate&gt; | &lt;description&gt;".
        /// </summary>
        public override string ToString()
        {
            return this.ammount.ToString("0.00") + " | " + this.transactionDate + " | " + this.description;
        }

        /// <summary>
        /// Only an empty string counts as "no parent"; any other value, even whitespace, makes this
        /// a child.
        /// </summary>
        public bool isChildTransaction()
        {
            return this.parent_docid != "";
        }

        // ***** flags ***** start
        public void addFlag(string flagName, string flagValue = "")
        {
            // If flags is empty or does not parse as a string dictionary, a new dictionary is
            // started and the old text is dropped. A flag that already exists has its value
            // overwritten. Example: with flags empty, addFlag("x") stores an object with the
            // single key x set to "".
            Dictionary<string, string> flagsObj = null;
            if (!string.IsNullOrEmpty(this.flags))
            {
                try
                {
                    flagsObj = jsonSerializer.Deserialize<Dictionary<string, string>>(this.flags);
                }
                catch { }
            }

            if (flagsObj == null)
            {
                flagsObj = new Dictionary<string, string>();
            }

            flagsObj[flagName] = flagValue;
            this.flags = jsonSerializer.Serialize(flagsObj);
        }

        public bool removeFlag(string flagName)
        {
            // The result is true only if the flags parsed and held the name. When parsing fails or
            // the last flag is removed, flags becomes "" rather than an empty JSON object.
            bool removed = false;
            Dictionary<string, string> flagsObj = null;
            if (!string.IsNullOrEmpty(this.flags))
            {
                try
                {
                    flagsObj = jsonSerializer.Deserialize<Dictionary<string, string>>(this.flags);
                    removed = flagsObj.Remove(flagName);
                }
                catch { }
            }
            if (flagsObj == null || flagsObj.Count == 0)
            {
                this.flags = "";
            }
            else
            {
                this.flags = jsonSerializer.Serialize(flagsObj);
            }
            return removed;
        }

        public bool hasFlag(string flagName)
        {
            // Returns false for empty or unparsable flags, and never throws on bad JSON.
            if (!string.IsNullOrEmpty(this.flags))
            {
                try
                {
                    Dictionary<string, string> flagsObj;
                    flagsObj = jsonSerializer.Deserialize<Dictionary<string, string>>(this.flags);
                    return flagsObj.ContainsKey(flagName);
                }
                catch { }
            }
            return false;
        }

        public string getFlag(string flagName)
        {
            // A missing flag, a null value, an empty value and unparsable flags all give "". Use
            // hasFlag to tell a present but empty flag from an absent one.
            if (!string.IsNullOrEmpty(this.flags))
            {
                try
                {
                    Dictionary<string, string> flagsObj;
                    flagsObj = jsonSerializer.Deserialize<Dictionary<string, string>>(this.flags);
                    return flagsObj.ContainsKey(flagName) && flagsObj[flagName] != null ? flagsObj[flagName] : "";
                }
                catch { }
            }
            return "";
        }
        // ***** flags ***** end

        // *** installments ***
        static private string[] installmentsSeparators = new string[] {"מתוך", "תשלום"}; // hebrew

        /// <summary>
        /// The comments are split on either separator word, and empty pieces are dropped. The split
        /// must leave exactly two pieces, both positive integers, with the first not larger than
        /// the second. Example: "תשלום 3 מתוך 12" splits into " 3 " and " 12", giving (3, 12). Any
        /// other text gives (1, 1). The instalment and instalmentsTotal fields are not updated by
        /// this method.
        /// </summary>
        public (int instalment, int instalmentsTotal) getInstallments()
        {
            string[] parts = this.comments.Split(installmentsSeparators, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                int current = 0;
                int total = 0;
                int.TryParse(parts[0].Trim(), out current);
                int.TryParse(parts[1].Trim(), out total);
                if (current > 0 && total > 0 && current <= total)
                {
                    return (current, total);
                }
            }

            return (1, 1);
        }
    }
}
