/*
 * Plain mutable data holder for one remote connection, pairing identifiers and credentials with
 * aggregation results and a login status.
 */
using Talremex.Agg.models;
using System;
using System.Collections.Generic;
using quasania.api2.models;

namespace Talremex.MoneyManager
{
    public class RemoteConnection
    {
        public string domain { get; set; }
        public string connId { get; set; }
        public string id { get; set; }
        public bool resyncCred { get; set; }
        public List<string> credentials { get; set; }
        public string userId { get; set; }
        public List<AggResult> results { get; set; }
        /// <summary>
        /// Null when no results time has been set.
        /// </summary>
        public DateTime? lastResults { get; set; }
        public AggStatusEnums.LoginStatus status { get; set; }
        /// <summary>
        /// The @ prefix only escapes the identifier; the property name is remove.
        /// </summary>
        public bool @remove { get; set; }
    }
}
