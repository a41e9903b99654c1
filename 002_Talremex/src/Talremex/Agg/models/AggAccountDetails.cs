/*
 * Holds the parts of an account's external ID as split by AggAccount.GetAccountDetails; unmatched
 * parts stay null.
 */
namespace Talremex.Agg.models {
    public class AggAccountDetails {
        public string bank { get; set; }
        public string branch { get; set; }
        public string accNumber { get; set; }
        public string accSubNumber { get; set; }

        public AggAccountDetails() { }
    }
}
