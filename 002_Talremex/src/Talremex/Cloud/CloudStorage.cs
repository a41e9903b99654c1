/*
 * Defines the storage contract that each backend fills in: upload, download, existence check,
 * last-change time, and deletion of files and folders. Each is addressed by a relative path plus
 * the signed-in user. Byte, string and timestamp helpers are built on those abstract calls and
 * treat text as UTF-8. getCloudPath maps a relative path to the object name used in the cloud. It
 * puts each signed-in user under their own encrypted uid, grouped by the uid's first two
 * characters.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Talremex.Cloud
{
    // General Cloud Storage
    public abstract class CloudStorage
    {
        /// <summary>
        /// Epoch reference. Backends return it as the change time of a missing file, which
        /// getFileLastChangeTimestamp then turns into "0".
        /// </summary>
        protected static readonly DateTime base_datetime1970 = new DateTime(1970, 1, 1);
        public String accountName = "";
        public string getFileLastChangeTimestamp(string path, FFUser.signInInfo sii)
        {
            // Milliseconds since the epoch as decimal text: a change time 2.5 seconds after the
            // epoch gives "2500".
            return ((long)(getFileLastChangeTime(path, sii) - base_datetime1970).TotalMilliseconds).ToString();
        }

        protected CloudStorage()
        { }

        public abstract bool uploadFile(Stream stream, string path, FFUser.signInInfo sii);
        public bool uploadFileFromBytes(byte[] byteArray, string path, FFUser.signInInfo sii)
        {
            MemoryStream stream = new MemoryStream(byteArray);
            return uploadFile(stream, path, sii);
        }
        public bool uploadFileFromString(string str, string path, FFUser.signInInfo sii)
        {
            var byteArray = Encoding.UTF8.GetBytes(str);
            MemoryStream stream = new MemoryStream(byteArray);
            return uploadFile(stream, path, sii);
        }

        public abstract byte[] downloadFile(string srcpath, FFUser.signInInfo sii, string dstpath = "");
        public string downloadFileAsString(string srcpath, FFUser.signInInfo sii, string dstpath = "")
        {
            byte[] byteArray = downloadFile(srcpath, sii, dstpath);
            // A null download, from a missing file or a failed transfer, stays null rather than
            // becoming an empty string.
            if (byteArray == null) return null;
            return Encoding.UTF8.GetString(byteArray);
        }

        public abstract bool hasFile(string path, FFUser.signInInfo sii);

        public abstract DateTime getFileLastChangeTime(string path, FFUser.signInInfo sii);

        public abstract void deleteFile(string path, FFUser.signInInfo sii);
        public abstract void deleteFolder(string path, FFUser.signInInfo sii);

        // from CloudService
        //**********************************************************************

        static protected string getUID(string email)
        { /* *******************************************************************/
          /* empty email means NOT logged in                                   */
          /* ***************************************************************** */
            if (String.IsNullOrEmpty(email)) return "";

            string uid = email.Trim().ToLower().Replace(".", "").Replace("@googlemail.com", "gmail.com");
            // Any '/' in the encrypted value becomes '_', so the uid stays a single path segment.
            uid = Crypto.EncryptStringAES(uid, "UID_KEY_PREFIX_PLACEHOLDER" + uid + "UID_KEY_SUFFIX_PLACEHOLDER").Replace("/", "_");
            return uid;
        }

        virtual protected string getCloudPath(string relativePath, string email)
        { // In Cloud Storage for object names, the forward slash character (/) is treated as a path delimiter.
            string uid = getUID(email);

            // files ar divided in groups according to the first 2 chars, equal for every chars combination (aa, ab, ac...)
            // this is a workaround to avoid donwloadFile errors
            if (uid.Length > 0 && (!relativePath.StartsWith(uid)))
            {
                // Example: uid "Xy9..." and relativePath "data.json" give "xy/Xy9.../data.json". A
                // path already starting with the uid gets no group or uid prefix, and a
                // one-character uid is grouped under "aa".
                string firstChars = uid.Length < 2 ? "aa" : uid.Substring(0, 2).ToLower();
                relativePath = firstChars + "/" + uid + "/" + relativePath;
            }
            // Signed-in users go under "ud" and anonymous ones under "gd". With an empty email,
            // "data.json" becomes "gd/data.json"; otherwise it becomes "ud/xy/Xy9.../data.json".
            string userRoot = uid.Length > 0 ? "ud" : "gd";
            relativePath = userRoot + "/" + relativePath;

            return relativePath;
        }

    }
}
