using System;

namespace Talremex.DataExtraction.Web
{
    /// <summary>
    /// The outcome of the last download of a web site, kept as JSON in MoneyWebSite.dwnstatus:
    /// the status ("ok", "loginfailed", "nologin", "navigationfailed", ...), its info (e.g. the
    /// number of new transactions), how many runs in a row ended with it and when.
    /// </summary>
    public class WebMacroStatus
    {
        public string status = "";
        public string info = "";
        public int statusReps = 0;
        // time of the last run that set a status
        public string dt = "";
        // time of the first run of the current series of the same status
        public string statusdt = "";

        /// <summary>
        /// Records the status of a finished run. The same status as before counts one more
        /// repetition; a new status starts a new series at 1.
        /// </summary>
        public void setStatus(string _status, string _info = "")
        {
            string now = DateTime.Now.ToString("o");
            if (_status == status)
            {
                statusReps++;
            }
            else
            {
                status = _status;
                statusReps = 1;
                statusdt = now;
            }
            info = _info;
            dt = now;
        }

        /// <summary>
        /// Days since the current status first appeared.
        /// </summary>
        public int getStatusPeriodDays()
        {
            DateTime start;
            if (!DateTime.TryParse(statusdt, out start))
                return 0;
            return (int)(DateTime.Now - start).TotalDays;
        }
    }
}
