/*
 * Carries one aggregation response: connection, domain and user identifiers, a status string, and
 * the accounts it returned as AggAccount objects.
 */
using System.Collections.Generic;

namespace Talremex.Agg.models {
    public class AggResult {
        public string connectionId { get; set; }
        public string domain { get; set; }
        public string uid { get; set; }
        public string status { get; set; }
        public List<AggAccount> accounts { get; set; }

        public AggResult() { }
    }
}
