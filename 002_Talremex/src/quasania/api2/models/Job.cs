/*
 * Job description that is stored as a JSON file in a folder chosen by its status. GetPath combines
 * the status, priority, client and current UTC month into a folder name, so when a job changes
 * state its file belongs in a different folder. The id and dataId name the file inside that
 * folder. Input data is kept as an untyped object and converted to a requested type by GetData.
 */
using Talremex;
using Talremex.Database;
using System;
using System.Collections.Generic;
using System.IO;

namespace quasania.api2.models
{
    public class Job
    {
        public enum JobType
        {
            GetFinancialData,
            TestLogin
        }

        public enum Status
        {
            Created,
            Queued,
            Assigned,
            Running,
            Error,
            Finished
        }

        /// <summary>
        /// Lower numbers mean more urgent, and queued jobs use these numbers in their folder names.
        /// </summary>
        public enum Priority
        {
            Low = 10,
            Normal = 8,
            Mid = 6,
            High = 4,
            Urgent = 2,
            NoDelay = 0
        }

        public JobType jobType;

        #region constructors
        public Job() { }
        public Job(int clientID, Priority _priority, Status _status)
        {
            this.clientId = clientID;
            this.priority = _priority;
            this.status = _status;
        }
        #endregion

        #region properties
        //basic
        public string id { get; set; }
        public int clientId { get; set; }
        public Priority priority { get; set; } = Priority.Low;

        //input
        public string robotId { get; set; }
        public string dataId { get; set; }        //this would be the bankconnection id
        public string domain { get; set; }
        public object data { get; set; }

        //output
        public Status status { get; set; }

        public DateTime? runStart { get; set; }

        public DateTime? runEnd { get; set; }

        public string msg { get; set; }
        public Dictionary<string, object> result { get; set; }
        public Dictionary<string, object> runStatus { get; set; }
        #endregion

        #region json file path

        /// <summary>
        /// ScriptIgnore keeps these derived path properties out of JavaScriptSerializer output.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public string FileName { get { return this.id + "_" + this.dataId + ".json"; } }

        /// <summary>
        /// directory where the json file should be in
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public string DirectoryStatusPath => "api.jobs." + Enum.GetName(typeof(Status), this.status);

        [System.Web.Script.Serialization.ScriptIgnore]
        public string DirectoryPath => GetPath(0);

        /// <summary>
        /// Queued jobs go to "api.jobs.Queued.NN" with the priority as two digits, so Urgent gives
        /// "02". Finished jobs go to a folder per client and UTC month, shifted by addMonths, so -1
        /// in January selects December of the previous year. All other states use the bare status
        /// folder.
        /// </summary>
        public string GetPath(int addMonths = 0)
        {
            var pth = this.DirectoryStatusPath;
            switch (this.status)
            {
                case Status.Queued:
                    // Padding to two digits makes name order match numeric order from 00 to 10.
                    return UsersData.getObjectFilePath(pth + "." + ((int)this.priority).ToString("00"));
                case Status.Finished:
                    var date = DateTime.UtcNow.AddMonths(addMonths);
                    return UsersData.getObjectFilePath(pth + "." + this.clientId + "." + date.Year + "." + date.Month.ToString("00"));
                default:
                    return UsersData.getObjectFilePath(pth);
            }
        }

        [System.Web.Script.Serialization.ScriptIgnore]
        public string FullFileName => Path.Combine(this.DirectoryPath, this.FileName);
        #endregion

        /// <summary>
        /// Serializes data to JSON and reads it back as T. If that fails, it parses data.ToString()
        /// as JSON, which covers data that already holds raw JSON text. Returns default(T) when
        /// data is null or both attempts fail.
        /// </summary>
        public T GetData<T>()
        {
            if (data == null) return default(T);
            try
            {
                return CBJSONSerializer.instance.Deserialize<T>(CBJSONSerializer.instance.Serialize(data));
            }
            catch (Exception) { }

            try
            {
                return CBJSONSerializer.instance.Deserialize<T>(data.ToString());
            }
            catch (Exception) { }
            return default(T);
        }

        public override string ToString()
        {
            return "dataId: " + dataId + ", id: " + id + ", " + Enum.GetName(typeof(Status), this.status);
        }
    }
}
