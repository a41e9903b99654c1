/*
 * Login states with fixed numeric codes, which BankConnection reads by name from its status
 * string.
 */
namespace quasania.api2.models
{
    public class AggStatusEnums
    {
        public enum LoginStatus
        {
            /// <summary>
            /// Codes 6, 7 and 12 are skipped.
            /// </summary>
            OK = 0,
            NavigationFailed = 1,
            NoLogin = 2,
            LoginFailed = 3,
            ChangePassword = 4,
            NoPassword = 5,
            Paused = 8,
            Stopped = 9,
            playing = 10,
            Cancelled = 11,
            Error = 13,
            input_smscode = 14,
        }
    }
}
