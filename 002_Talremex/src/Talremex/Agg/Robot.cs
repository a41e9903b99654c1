using System;

namespace Talremex.Agg
{
    /// <summary>
    /// The aggregation robot run (GUICommandHandler.robot_autodownloading). Its messages and the
    /// errors met while it downloads go to the same "ulog" debug log that Aggregator writes.
    /// </summary>
    public static class Robot
    {
        /// <summary>
        /// The queued job the robot is running; null when it runs a command-line "agg" request,
        /// which is not a queued job.
        /// </summary>
        public static quasania.api2.models.Job job = null;

        public static void Log(string msg)
        {
            Talremex.Database.UsersData.debugLogger("ulog", msg, "", true);
        }

        public static void Log(Exception ex)
        {
            if (ex == null)
                return;
            Log("Exception: " + ex.Message + (ex.StackTrace != null ? " stack: " + ex.StackTrace : ""));
        }
    }
}
