using System;
using System.Collections.Generic;
using System.Globalization;
using Talremex.DataExtraction.Wrapper;
using System.Data;

namespace Talremex.MoneyManager
{
    /// <summary>
    /// Represents a label assigned to a <see cref="MoneyTransaction"/>. 
    /// </summary>
    public class MoneyLabel : MoneyData
    {

        /// <summary>
        /// Display colours handed out in rotation by the Label constructor; each entry pairs by
        /// index with text_colors, so both arrays must keep the same length and order.
        /// </summary>
        string[] colors = { "rgb(255, 204, 0)", "rgb(255, 102, 0)", "rgb(0, 51, 153)", "rgb(51, 102, 0)", "rgb(83, 119, 122)", "rgb(153, 0, 0)", "rgb(255, 204, 255)", "rgb(192, 41, 66)", "rgb(102, 51, 51)", "rgb(0, 102, 255)", "rgb(255, 0, 153)" };
        string[] text_colors = { "black", "black", "white", "black", "black", "white", "black", "black", "white", "black", "black" };

        public string docid = "";
        public string label = "";
        public double budget = 0;
        public string budcur = "";
        public string def = "";
        public string color = "";
        public string text_color = "black";
        public string parentID = "";
        public string prt = "";
        /// <summary>
        /// Whether AutoLabeler may apply this label by itself. A row without an "autocat" value, or
        /// with any value other than "false", keeps it on.
        /// </summary>
        public bool autocat = true;
        private List<MoneyLabel> children = null;

        /// <summary>
        /// Shared by every label created through the Label constructor, so the colour a new label
        /// gets depends on how many such labels were made before it in this process.
        /// </summary>
        static int counter = 0;

        /// <summary>
        /// Creates a new instance of the object class.
        /// </summary>
        /// <param name="Label">The label of the <see cref="MoneyTransaction"/>.</param>
        /// <param name="Budget">The budget to be allocated for this label.</param>
        public MoneyLabel(string Label, double Budget=0)
        {
            label = Label;
            budget = Budget;
            // Modulo wraps the rotation: with 11 colours, the 12th label (counter 11) gets
            // colors[0] again.
            color = colors[counter % colors.Length];
            text_color = text_colors[counter % text_colors.Length];
            // Only the Label constructor advances the rotation; labels loaded from a DataRow keep
            // their stored colour and do not move it.
            counter++;
        }

        /// <summary>
        /// Creates a new instance of the <see cref="MoneyLabel"/> class.
        /// </summary>
        /// <param name="dr">The data row that holds the necessary information for label.</param>
        public MoneyLabel(DataRow dr)
        {
            docid = dr["docid"].ToString();
            label = dr["label"].ToString();
            budcur = dr["budcur"].ToString();
            def = dr["def"].ToString();
            color = dr["color"].ToString();
            text_color = dr["text_color"].ToString();
            parentID = dr["parentID"].ToString();
            prt = dr["prt"].ToString();
            autocat = !"false".Equals(Convert.ToString(DataBase.getDataRowValue(dr, "autocat")), StringComparison.OrdinalIgnoreCase);

            // A parse failure leaves budget as whatever TryParseDoubleInvariant writes to its out
            // parameter.
            object vl = dr["budget"];
            if (vl != null)
            {
                WrapperNumber.TryParseDoubleInvariant(vl.ToString(), out budget);
            }
        }

        /// <summary>
        /// Adds a child label (subgroup) to the current label. Children labels will be added to the view.
        /// </summary>
        /// <param name="chlbl">Child label instance.</param>
        public void addChild(MoneyLabel chlbl)
        {
            // The list is created on first use, so a label with no children keeps it null.
            if (children == null)
            {
                children = new List<MoneyLabel>();
            }
            children.Add(chlbl);
        }

        public int getChildrenCount()
        {
            return children == null ? 0 : children.Count;
        }

        /// <summary>
        /// Writes the label to moneylabels: a new label (no docid) is inserted and gets the docid
        /// of the new row ("" when the insert fails); an existing one is updated by docid.
        /// </summary>
        public void Save(DataBaseCommands dbc)
        {
            Dictionary<string, object> row = new Dictionary<string, object>();
            row["label"] = label;
            row["budget"] = budget.ToString(CultureInfo.InvariantCulture);
            row["budcur"] = budcur;
            row["def"] = def;
            row["color"] = color;
            row["text_color"] = text_color;
            row["parentID"] = parentID;
            row["prt"] = prt;
            if (docid.Length == 0)
            {
                docid = dbc.insert("moneylabels", ref row);
            }
            else
            {
                Dictionary<string, object> sel = new Dictionary<string, object>();
                sel["docid"] = docid;
                dbc.update("moneylabels", ref row, sel);
            }
        }

        /// <summary>
        /// Moves the label's row to the trash table (del_moneylabels).
        /// </summary>
        public bool Delete(DataBaseCommands dbc)
        {
            Dictionary<string, object> where = new Dictionary<string, object>();
            where["docid"] = docid;
            return dbc.delete("moneylabels", ref where, true);
        }

        /// <summary>
        /// True when at least one transaction carries this label in its categories ("id,").
        /// </summary>
        public bool hasTransactions(DataBaseCommands dbc)
        {
            Dictionary<string, object> where = new Dictionary<string, object>();
            where["categories"] = docid;
            where["limit"] = "1";
            DataTable dt = dbc.db.SelectWhere("transactions", where);
            return dt != null && dt.Rows.Count > 0;
        }

        /// <summary>
        /// Loads every moneylabels row and groups the labels by their name. Labels that share a
        /// name go into one list, in the order they are read; no rows give an empty dictionary.
        /// </summary>
        public static Dictionary<string, List<MoneyLabel>> LoadMoneyLabelsByLabels(DataBaseCommands dbc)
        {
            Dictionary<string, object> cond = new Dictionary<string, object>();
            Dictionary<string, List<MoneyLabel>> labels = new Dictionary<string, List<MoneyLabel>>();
            DataTable result = dbc.db.SelectAll("moneylabels", ref cond);
            if (result != null)
            {
                foreach (DataRow dr in result.Rows)
                {
                    MoneyLabel ml = new MoneyLabel(dr);
                    if (!labels.ContainsKey(ml.label))
                    {
                        labels[ml.label] = new List<MoneyLabel>();
                    }
                    labels[ml.label].Add(ml);
                }
            }
            return labels;
        }
    }
}
