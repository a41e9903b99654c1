using System.Collections.Generic;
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
    }
}
