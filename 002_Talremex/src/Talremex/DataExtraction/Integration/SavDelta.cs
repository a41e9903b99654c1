/*
 * Mutable data holder for a name, document id, string date range, two balances and an integer
 * delta.
 */
namespace Talremex.DataExtraction.Integration
{
    public class SavDelta
    {
        /// <summary>
        /// String fields start empty rather than null.
        /// </summary>
        public string name = "";
        public string startdate = "";
        public string enddate = "";

        public string docid = "";

        public int delta;

        public double startbal;
        public double endbal;
    }
}
