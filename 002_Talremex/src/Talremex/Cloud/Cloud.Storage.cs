/*
 * Stores, reads, time-stamps and deletes files in the Google Drive app data space, mapping
 * relative paths to per-account cloud folders. The abstract base turns an email into an account id
 * and a relative path into an account-scoped cloud path, and layers byte, string and
 * Unix-millisecond helpers over six abstract operations. The Drive subclass flattens each cloud
 * folder path into a single folder name, finds or creates that folder, then looks files up by name
 * inside it. Folder and file ids it resolves are kept in a per-instance dictionary. The authorized
 * Drive service is static and is set by the constructor through initDriveAPI, which must succeed
 * before any other call can reach Drive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using Google.Apis.Drive.v3;
using Google.Apis.Plus.v1;
using Google.Apis.Services;
using Google.Apis.Auth.OAuth2;

using Google.Apis.Upload;
using Google.Apis.Download;

namespace Talremex.Cloud
{
    /// <summary>
    /// Base for cloud back ends: subclasses supply the six abstract operations, and the helpers
    /// here convert between streams, byte arrays, UTF-8 strings and Unix-epoch millisecond strings
    /// around them.
    /// </summary>
    public abstract class CloudStorage
    {
        /// <summary>
        /// Static and shared by every instance: when true, account ids are left unencrypted and the
        /// top folder gets a "_debug" suffix, so dev data and normal data land in separate trees.
        /// </summary>
        public static bool isDev = false;

        /// <summary>
        /// Stays empty until a subclass fills it; the Drive subclass sets it to the signed-in email
        /// in initDriveAPI and leaves it unchanged if that lookup fails.
        /// </summary>
        public string accountName = "";
        /// <summary>
        /// Unix epoch in UTC, the zero point of the millisecond timestamps and the value the Drive
        /// subclass returns when a change time is unknown.
        /// </summary>
        protected static readonly DateTime base_datetime1970_utc =new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc);

        /// <summary>
        /// The Drive implementation reports every failure during upload as false instead of
        /// throwing.
        /// </summary>
        public abstract bool uploadFile(Stream stream, string path, FFUser.signInInfo sii);
        /// <summary>
        /// Returns null when the file is missing or the download fails, and downloadFileAsString
        /// passes that null on.
        /// </summary>
        public abstract byte[] downloadFile(string srcpath, FFUser.signInInfo sii, string dstpath = "");
        public abstract bool hasFile(string path, FFUser.signInInfo sii);
        public abstract DateTime getFileLastChangeTimeUTC(string path, FFUser.signInInfo sii);
        public abstract void deleteFile(string path, FFUser.signInInfo sii);
        public abstract void deleteFolder(string path, FFUser.signInInfo sii);

        /// <summary>
        /// Milliseconds since the epoch as a decimal string, truncated by the long cast; a file
        /// whose time is unknown yields the epoch itself and so "0".
        /// </summary>
        public string getFileLastChangeTimestamp(string path, FFUser.signInInfo sii)
        {
            return ((long)(getFileLastChangeTimeUTC(path, sii) - base_datetime1970_utc).TotalMilliseconds).ToString();
        }
        /// <summary>
        /// Current UTC time in the same format as getFileLastChangeTimestamp, so the two can be
        /// compared; one second after the epoch would give "1000".
        /// </summary>
        public string getTimeStamp()
        {
            return ((long)(DateTime.UtcNow - base_datetime1970_utc).TotalMilliseconds).ToString();
        }
        public bool uploadFileFromBytes(byte[] byteArray, string path, FFUser.signInInfo sii)
        {
            var stream = new MemoryStream(byteArray);
            return uploadFile(stream, path, sii);
        }
        /// <summary>
        /// Encodes as UTF-8 without a byte-order mark, matching the UTF-8 decode in
        /// downloadFileAsString.
        /// </summary>
        public bool uploadFileFromString(string str, string path, FFUser.signInInfo sii)
        {
            byte[] byteArray = Encoding.UTF8.GetBytes(str);
            var stream = new MemoryStream(byteArray);
            return uploadFile(stream, path, sii);
        }
        /// <summary>
        /// A null from downloadFile stays null instead of becoming an empty string, so callers can
        /// tell a missing file from an empty one.
        /// </summary>
        public string downloadFileAsString(string srcpath, FFUser.signInInfo sii, string dstpath = "")
        {
            var data = downloadFile(srcpath, sii, dstpath);
            if (data == null)
                return null;
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Turns an email into an account id: trimmed, lower-cased and stripped of dots, then,
        /// outside dev mode, encrypted with a key built around the id itself, with "/" replaced by
        /// "_" so the id cannot add folder levels when used as a path segment. A null or empty
        /// email gives "", which getCloudPath treats as no account.
        /// </summary>
        protected static string getUID(string email)
        {
            if (string.IsNullOrEmpty(email))
                return "";
            string uid = email.Trim().ToLower().Replace(".", "").Replace("@googlemail.com", "gmail.com");
            if (!isDev)
                uid = Crypto.EncryptStringAES(uid, "UID_KEY_PREFIX_PLACEHOLDER" + uid + "UID_KEY_SUFFIX_PLACEHOLDER").Replace("/", "_");
            return uid;
        }

        /// <summary>
        /// Builds the account-scoped path: with an account, "data/f.txt" becomes
        /// "&lt;top&gt;/&lt;first two uid chars&gt;/&lt;uid&gt;/data/f.txt"; without one it becomes
        /// "&lt;top&gt;/data/f.txt". The top folder is "ud" with an account and "gd" without, plus
        /// "_debug" in dev mode.
        /// </summary>
        protected virtual string getCloudPath(string relativePath, string email)
        {
            string uid = getUID(email);
            // The StartsWith check keeps an already prefixed path from getting the group and uid
            // twice; the top folder is still prepended. Example in dev mode with uid
            // "johndoe@gmailcom": "data/f.txt" becomes "ud_debug/jo/johndoe@gmailcom/data/f.txt".
            if (uid.Length > 0 && !relativePath.StartsWith(uid))
            {
                // The two-character group spreads account folders into buckets; a one-character
                // uid cannot supply two characters, so it falls back to "aa".
                string uid_group = (uid.Length < 2) ? "aa" : uid.Substring(0, 2).ToLower();
                relativePath = uid_group + "/" + uid + "/" + relativePath;
            }
            string upper_folder = (uid.Length > 0) ? "ud" : "gd";
            if(isDev)
                upper_folder += "_debug";

            relativePath = upper_folder + "/" + relativePath;
            return relativePath;
        }
    }

    /// <summary>
    /// Drive back end: each file sits in one Drive folder whose name is the flattened cloud path of
    /// its relative folder, found or created on demand, and files are then matched by name inside
    /// that folder.
    /// </summary>
    public class CloudStorageDrive : CloudStorage
    {
        /// <summary>
        /// Static, so all instances share the service built most recently by initDriveAPI; each new
        /// instance authorizes again and replaces it.
        /// </summary>
        static DriveService service = null;

        // If modifying these scopes, delete your previously saved credentials
        // at ~/.credentials/drive-dotnet-quickstart.json
        static string[] Scopes = { DriveService.Scope.Drive, DriveService.Scope.DriveAppdata , PlusService.Scope.PlusLogin , PlusService.Scope.UserinfoEmail, PlusService.Scope.UserinfoProfile };

        const bool useAppDataFolder = true;

        /// <summary>
        /// Every create and update declares this MIME type, whatever the content is.
        /// </summary>
        private string DriveFilesMimeType = "image/jpeg";

        private System.Text.Encoding sync_drivefiles_encoding = Encoding.UTF8;

        private static string[] SpacesArray = { "drive", "appDataFolder" };

        /// <summary>
        /// All list queries search only this space.
        /// </summary>
        private static string SpacesString = "appDataFolder";

        /// <summary>
        /// Authorization runs in the constructor and can block on the OAuth flow; any failure there
        /// propagates out of the constructor.
        /// </summary>
        public CloudStorageDrive()
        {
            initDriveAPI();
        }

        /// <summary>
        /// Per-instance id cache with mixed keys: relative file paths map to file ids, and
        /// flattened folder names map to folder ids. Entries are only removed by deleteFile and
        /// deleteFolder, so ids of items deleted by other means stay cached.
        /// </summary>
        private Dictionary<string, string> folders_and_files_ids_dic = new Dictionary<string, string>();

        /// <summary>
        /// Escapes backslashes first and quotes second, so the backslash added before a quote is
        /// not doubled itself; "O'Brien" becomes "O\'Brien" inside the single-quoted Drive query
        /// literal.
        /// </summary>
        private static string escapeQueryValue(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Creates the file when no id is known and no match exists, otherwise updates the cached
        /// id in place; an exception or a failed upload status gives false.
        /// </summary>
        public override bool uploadFile(Stream stream, string path, FFUser.signInInfo sii)
        {
            try
            {
                FileInfo fi = new FileInfo(path);
                string file_name = fi.Name;
                string file_id = "";

                Google.Apis.Drive.v3.Data.File body = new Google.Apis.Drive.v3.Data.File();
                body.Name = file_name;

                //get reference id: path id or path + name
                file_id = getFileReferenceID(path, sii.email);

                // Captured by the progress handlers below; Upload runs synchronously, so the flag
                // is final when it is checked after the branches.
                bool upload_failed = false;

                // Resolving the id or checking existence also resolves the parent folder, which
                // creates any missing folder as a side effect.
                if (string.IsNullOrEmpty(file_id) && !hasFile(path, sii))
                {
                    // create new file

                    // The ID of a parent folder in which the file will be placed.
                    string parent = getFolderID(path, sii.email);

                    if(parent.Length>0)
                        body.Parents = new List<string>() { parent };

                    // Create sends the stream as the media body and asks only for the new id back.
                    FilesResource.CreateMediaUpload request = service.Files.Create(body, stream, DriveFilesMimeType);
                    request.Fields = "id";
                    request.ProgressChanged += (Google.Apis.Upload.IUploadProgress progress) =>
                    {
                        if (progress.Status == Google.Apis.Upload.UploadStatus.Failed)
                            upload_failed = true;
                    };
                    request.Upload();
                }
                else
                {
                    // Both getFileReferenceID and hasFile cache a found id under path, so this
                    // branch normally finds it; otherwise it reports false without uploading.
                    if (folders_and_files_ids_dic.ContainsKey(path))
                    {
                        //update exsisting file
                        file_id = folders_and_files_ids_dic[path];

                        FilesResource.UpdateMediaUpload request = service.Files.Update(body, file_id, stream, DriveFilesMimeType);
                        request.Fields = "id";
                        request.ProgressChanged += (Google.Apis.Upload.IUploadProgress progress) =>
                        {
                            if (progress.Status == Google.Apis.Upload.UploadStatus.Failed)
                                upload_failed = true;
                        };
                        request.Upload();
                    }
                    else
                    {
                        return false;//something went wrong
                    }
                }

                if (upload_failed)
                    return false;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the file by name inside its resolved folder, takes the first match and downloads
        /// it into memory; returns null when nothing matches, the download does not complete, or
        /// the copy fails.
        /// </summary>
        public override byte[] downloadFile(string srcpath, FFUser.signInInfo sii, string dstpath = "")
        {
            byte[] myDataBuffer = null;

            FileInfo fi = new FileInfo(srcpath);
            string file_name = fi.Name;

            // Resolving the parent creates it when missing, so even a download of a missing file
            // can leave an empty folder behind.
            string parent = getFolderID(srcpath, sii.email);

            // Define parameters of request.
            FilesResource.ListRequest request = service.Files.List();

            request.Spaces = SpacesString;

            // Example query for "f.txt" in folder id X: name = 'f.txt' and 'X' in parents.
            request.Q = "name = '" + escapeQueryValue(file_name) + "'";
            // Only the first of up to ten results is used; same-named files in one folder resolve
            // to whichever the service lists first.
            request.PageSize = 10;
            request.Fields = "nextPageToken, files(id, name, size)";
            request.OrderBy = "name";
            if (parent.Length > 0)
            {
                if (request.Q.Length > 0)
                    request.Q += " and ";
                request.Q += "'" + parent + "' in parents";
            }

            // List files.
            IList<Google.Apis.Drive.v3.Data.File> files = request.Execute().Files;

            var file = (files.Count > 0) ? files[0] : null;
            if (file == null)
                return null;

            bool error = false;
            FilesResource.GetRequest request_get = service.Files.Get(file.Id);
            var stream = new System.IO.MemoryStream();

            // The handler copies the bytes on Completed and flags an error on Failed; Downloading
            // only reads the progress count.
            request_get.MediaDownloader.ProgressChanged +=
                (IDownloadProgress progress) =>
                {
                    switch (progress.Status)
                    {
                        case DownloadStatus.Downloading:
                            {
                                var bytesDownloaded = progress.BytesDownloaded;
                                break;
                            }
                        case DownloadStatus.Completed:
                            {
                                try
                                {
                                    // convert stream to byte[]
                                    stream.Position = 0;
                                    // Rewinds the download stream and copies it in 16 KB chunks
                                    // into a separate array that becomes the result.
                                    using (var ms = new System.IO.MemoryStream())
                                    {
                                        int read;
                                        byte[] buffer = new byte[16 * 1024];
                                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                                        {
                                            ms.Write(buffer, 0, read);
                                        }

                                        myDataBuffer = ms.ToArray();
                                    }
                                }
                                catch (Exception)
                                {
                                    error = true;
                                }
                                break;
                            }
                        case DownloadStatus.Failed:
                            {
                                error = true;
                                break;
                            }
                    }
                };
            // DownloadWithStatus blocks until the download ends, so the handler has already run;
            // the returned status is checked as well, so any outcome other than Completed yields
            // null.
            var result = request_get.DownloadWithStatus(stream);
            if (result.Status != DownloadStatus.Completed)
                error = true;

            if (error)
                return null;

            return myDataBuffer;
        }

        /// <summary>
        /// Same name-in-folder lookup as downloadFile without fetching content; a match caches its
        /// id under path, which uploadFile relies on to update instead of create.
        /// </summary>
        public override bool hasFile(string path, FFUser.signInInfo sii)
        {
            FileInfo fi = new FileInfo(path);
            string file_name = fi.Name;
            string parent = getFolderID(path, sii.email);

            // Define parameters of request.
            FilesResource.ListRequest request = service.Files.List();
            request.Spaces = SpacesString;
            request.Q = "name = '" + escapeQueryValue(file_name) + "'";
            request.PageSize = 10;
            request.Fields = "nextPageToken, files(id, name, size)";
            request.OrderBy = "name";
            if (parent.Length > 0)
            {
                if (request.Q.Length > 0)
                    request.Q += " and ";
                request.Q += "'" + parent + "' in parents";
            }

            // List files.
            IList<Google.Apis.Drive.v3.Data.File> files = request.Execute().Files;

            var file = (files.Count > 0) ? files[0] : null;

            if (file != null)
                folders_and_files_ids_dic[path] = file.Id;

            return file != null;
        }

        /// <summary>
        /// Reads modifiedByMeTime of the first name match; a missing file and a missing time both
        /// return the epoch, indistinguishable from a real epoch time.
        /// </summary>
        public override DateTime getFileLastChangeTimeUTC(string path, FFUser.signInInfo sii)
        {
            FileInfo fi = new FileInfo(path);
            string file_name = fi.Name;
            string parent = getFolderID(path, sii.email);

            FilesResource.ListRequest request = service.Files.List();
            request.Spaces = SpacesString;
            request.Q = "name = '" + escapeQueryValue(file_name) + "'";
            request.PageSize = 10;
            request.Fields = "nextPageToken, files(id, modifiedByMeTime)";
            request.OrderBy = "name";
            if (parent.Length > 0)
            {
                if (request.Q.Length > 0)
                    request.Q += " and ";
                request.Q += "'" + parent + "' in parents";
            }
            var files = request.Execute().Files;
            var file = (files.Count > 0) ? files[0] : null;
            if (file != null)
            {
                // ToUniversalTime keeps the result in UTC for the subtraction in
                // getFileLastChangeTimestamp.
                if (file.ModifiedByMeTime.HasValue)
                    return file.ModifiedByMeTime.Value.ToUniversalTime();
            }
            return base_datetime1970_utc;
        }

        /// <summary>
        /// Deletes only when an id is cached or found, so a missing file is a silent no-op; the
        /// cache entry is dropped after the delete so a later upload creates instead of updating.
        /// </summary>
        public override void deleteFile(string path, FFUser.signInInfo sii)
        {
            string file_id = getFileReferenceID(path, sii.email);
            if (!string.IsNullOrEmpty(file_id))
            {
                FilesResource.DeleteRequest request = service.Files.Delete(file_id);
                request.Execute();
                folders_and_files_ids_dic.Remove(path);
            }
        }

        public override void deleteFolder(string path, FFUser.signInInfo sii)
        {
            // Appending "/" makes get_parent_folder_path return the folder itself rather than its
            // parent, so the id resolved is that of the folder named by path.
            string folder_id = getFolderID(path + "/", sii.email);
            if (!string.IsNullOrEmpty(folder_id))
            {
                FilesResource.DeleteRequest request = service.Files.Delete(folder_id);
                request.Execute();
                // Drops the folder's cache entries: the plain path, its flattened cloud name, and
                // every cached file path under it; for "data/old" that removes "data/old", the
                // flattened name of "data/old", and "data/old/f.txt".
                folders_and_files_ids_dic.Remove(path);
                folders_and_files_ids_dic.Remove(getCloudPath(get_parent_folder_path(path + "/"), sii.email));
                foreach (string key in folders_and_files_ids_dic.Keys.Where(k => k.StartsWith(path + "/")).ToList()) folders_and_files_ids_dic.Remove(key);
            }
        }

        protected override string getCloudPath(string relativePath, string email)
        {
            // Every "/" in the base path becomes "_", so the whole cloud folder path turns into
            // one flat folder name. For example, folder "data" for a dev-mode uid
            // "johndoe@gmailcom" becomes "Renvavik_ud_debug_jo_johndoe@gmailcom_data".
            return "Renvavik_"+base.getCloudPath(relativePath, email).Replace("/","_");
        }

        /// <summary>
        /// Strips the final name and trailing separators: "a/b/c.txt" gives "a/b", "c.txt" gives
        /// "", and "a/b/" gives "a/b". FileInfo is used only for its Name.
        /// </summary>
        protected string get_parent_folder_path(string relativeFilePath)
        {
            FileInfo fi = new FileInfo(relativeFilePath);
            string file_name = fi.Name;
            return relativeFilePath.Substring(0, relativeFilePath.Length - file_name.Length).TrimEnd(new char[] { '/', '\\' });
        }

        // Return the Parent Folder ID from relativeFilePath/relativeFolderPath
        // if Parent Folder doesn't exist, create it
        // example: ud_debug/0123456789/myfolder1/myfolder2/MyText.txt
        // if ud_debug folder does't exist ud_debug and all children, create it
        // if ud_debug folder exist but ud_debug/0123456789 folder does`t exist, create it and all children
        private string getFolderID(string relativeFilePath, string email)
        {
            // Searches and creation start from the app data root, so the first level resolved sits
            // under appDataFolder.
            string parentId = "appDataFolder";// is acctually, local root folder "Drive -> app"

            string folder_path = get_parent_folder_path(relativeFilePath);
            string cloud_folder_path = getCloudPath(folder_path, email);
            // Because getCloudPath turns "/" into "_", the split below normally yields a single
            // name equal to cloud_folder_path, so the entry written for that name is what this
            // lookup hits on the next call.
            if (folders_and_files_ids_dic.ContainsKey(cloud_folder_path))
                return folders_and_files_ids_dic[cloud_folder_path];

            // Backslashes in a relative path still split into levels, each resolved under the
            // previous one.
            var words = cloud_folder_path.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // Once one level had to be created, every deeper level is new too, so searching stops
            // and the rest are created directly.
            bool notFound = true;
            foreach (string name_folder in words)
            {
                string folder_id = "";
                // search folder id for folder "name_folder"
                if (notFound)
                {
                    // Define parameters of request.
                    FilesResource.ListRequest request = service.Files.List();
                    request.PageSize = 10;
                    request.Spaces = SpacesString;
                    request.Fields = "nextPageToken, files(id, name)";
                    request.OrderBy = "name";
                    // The name query has no parent filter; the loop below chooses among same-named
                    // folders.
                    request.Q = "name = '" + escapeQueryValue(name_folder) + "'";

                    // List files.
                    IList<Google.Apis.Drive.v3.Data.File> files = request.Execute().Files;
                    if (files != null && files.Count > 0)
                    {
                        // Skips trashed entries and keeps the last id seen, but stops early at one
                        // with no parents or whose parents include parentId; with two "x" folders
                        // where only the second is under parentId, the second is used.
                        foreach (var file in files)
                        {
                            if (file.Trashed.Equals(true))
                                continue;
                            folder_id = file.Id;

                            if (parentId.Length == 0)
                                break;
                            if (file.Parents == null)
                                break;
                            if ((parentId.Length > 0) && file.Parents.Contains(parentId))
                                break;
                        }
                    }
                }

                // if name_folder not found, create new folder to parentId
                if (folder_id == "")
                {
                    // With a single name, createFolder makes exactly one folder under parentId and
                    // returns its id, which becomes the parent of the next level.
                    parentId = createFolder(name_folder, parentId);
                    folders_and_files_ids_dic[name_folder] = parentId;
                    notFound = false;
                }
                else
                {
                    parentId = folder_id;
                    folders_and_files_ids_dic[name_folder] = parentId;
                }
            }
            // The id of the deepest level, the folder that directly holds the file; with no levels
            // at all it stays "appDataFolder".
            return parentId;
        }

        // Create new folder to parentFolderId. Return folder_path new folderID
        private string createFolder(string folder_path, string parentFolderId = "")
        {
            // Creates each part separated by "/" or "\" as a child of the previous one, starting
            // under parentFolderId or at the root when that is empty, and returns the id of the
            // last one; existing folders are not checked here.
            string prev_folder_id = parentFolderId;
            var folders = folder_path.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string folder_name in folders)
            {
                var file = new Google.Apis.Drive.v3.Data.File();
                file.Name = folder_name;
                file.MimeType = "application/vnd.google-apps.folder";

                // Prez parrent Folder
                if (prev_folder_id.Length > 0)
                {
                    file.Parents = new List<string>() { prev_folder_id };
                }
                FilesResource.CreateRequest request = service.Files.Create(file);
                request.Fields = "id";
                var result_file = request.Execute();
                prev_folder_id = result_file.Id;
            }

            // return created parent Folder
            return prev_folder_id;
        }

        /// <summary>
        /// Cache first, then a name-in-folder search; a found id is cached under the relative file
        /// path, and null is returned when nothing matches, which uploadFile treats like an empty
        /// id.
        /// </summary>
        private string getFileReferenceID(string relativeFilePath, string email)
        {
            if (folders_and_files_ids_dic.ContainsKey(relativeFilePath))
                return folders_and_files_ids_dic[relativeFilePath];

            FileInfo fi = new FileInfo(relativeFilePath);
            string file_name = fi.Name;
            string parent = getFolderID(relativeFilePath, email);

            // Define parameters of request.
            FilesResource.ListRequest request = service.Files.List();
            request.Spaces = SpacesString;
            request.Q = "name = '" + escapeQueryValue(file_name) + "'";
            request.PageSize = 10;
            request.Fields = "nextPageToken, files(id, name)";
            request.OrderBy = "name";
            if(parent.Length>0)
            {
                if (request.Q.Length > 0)
                    request.Q += " and ";
                request.Q += "'"+parent+"' in parents";
            }

            // List files.
            IList<Google.Apis.Drive.v3.Data.File> files = request.Execute().Files;

            var file = (files.Count > 0) ? files[0] : null;
            if (file != null)
            {
                folders_and_files_ids_dic[relativeFilePath] = file.Id;
                return file.Id;
            }
            return null;
        }

        /// <summary>
        /// Init Google Drive API: get credentials and create service. 
        /// If credential was saved, perform silent sign-on
        /// </summary>
        public bool initDriveAPI()
        {
            // Sent with every request of both services created below.
            string ApplicationName = "Renvavik Money";

            try
            {
                // OAuth client secrets are read from this inline JSON through a stream instead of
                // from a file.
                string credentialsjson = "{\"installed\":{\"client_id\":\"YOUR_CLIENT_ID.apps.googleusercontent.com\",\"project_id\":\"YOUR_PROJECT_ID\",\"auth_uri\":\"https://accounts.google.com/o/oauth2/auth\",\"token_uri\":\"https://accounts.google.com/o/oauth2/token\",\"auth_provider_x509_cert_url\":\"https://www.googleapis.com/oauth2/v1/certs\",\"client_secret\":\"YOUR_CLIENT_SECRET\",\"redirect_uris\":[\"urn:ietf:wg:oauth:2.0:oob\",\"http://localhost\"]}}";
                UserCredential credential;
                using (var stream =
                        Tools.FFFiles.getStringStream(credentialsjson))
                {
                    // Tokens are stored in a ".credentials/drive-dotnet-quickstart.json" directory
                    // under the user's Personal folder; a stored token for key "user" lets
                    // AuthorizeAsync finish without a browser prompt, and .Result blocks the
                    // calling thread until authorization ends.
                    string credPath = System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.Personal);
                    credPath = System.IO.Path.Combine(credPath, ".credentials/drive-dotnet-quickstart.json");

                    credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                        GoogleClientSecrets.Load(stream).Secrets,
                        Scopes,
                        "user",
                        System.Threading.CancellationToken.None,
                        new Google.Apis.Util.Store.FileDataStore(credPath, true)).Result;
                }

                // Create Drive API service.
                service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = ApplicationName,
                });

                // The profile lookup is optional: any failure, including a profile with no emails,
                // is swallowed and leaves accountName unchanged.
                try
                {
                    var creds = new PlusService(new BaseClientService.Initializer()
                    {
                        HttpClientInitializer = credential,
                        ApplicationName = ApplicationName,
                    });

                    var p1 = creds.People.Get("me").Execute();
                    var email = p1.Emails.FirstOrDefault().Value;
                    this.accountName = email;
                }
                catch (Exception)
                {
                }

                // True means the Drive service was created; authorization failures are rethrown
                // instead of returned as false.
                return true;
            }
            catch(Exception e)
            {
                throw e;
            }
        }
    }
}
