/*
 * Stores the user's files in the Google Drive app data folder through the Drive v3 API. The
 * constructor authorizes and sets the static DriveService that all instances share. Every
 * operation resolves the file's parent path to a Drive folder through getFolderID and then finds
 * the file by name inside that folder. Because getCloudPath flattens a cloud path into one
 * underscore-joined name, each relative directory of a user becomes one flat Drive folder. Folder
 * and file ids are cached in folders_and_files_ids_dic, which the upload, lookup and delete
 * methods read or update so that repeated calls skip list queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Plus.v1;
using Google.Apis.Plus.v1.Data;
using Google.Apis.Services;
using Google.Apis.Upload;
using Google.Apis.Util.Store;
using Talremex.Tools;

namespace Talremex.Cloud
{
    // Google Drive API
    public class CloudStorageDrive : CloudStorage
    {
        // If modifying these scopes, delete your previously saved credentials
        // at ~/.credentials/drive-dotnet-quickstart.json
        static string[] Scopes = { DriveService.Scope.Drive, DriveService.Scope.DriveAppdata, PlusService.Scope.PlusLogin, PlusService.Scope.UserinfoEmail, PlusService.Scope.UserinfoProfile };

        private const bool useAppDataFolder = true;
        static string[] SpacesArray = { "drive", "appDataFolder" };
        /// <summary>
        /// Restricts every list query to the app data folder. It is also the parent id getFolderID
        /// starts from, since Drive accepts "appDataFolder" as an alias for that folder's id.
        /// </summary>
        static string   SpacesString = "appDataFolder";

        /// <summary>
        /// Static, so every instance uses the authorization of the most recently constructed one.
        /// </summary>
        static DriveService service = null;
        /// <summary>
        /// Every upload is labeled with this MIME type, whatever its content.
        /// </summary>
        private String DriveFilesMimeType = "image/jpeg";
        private Encoding sync_drivefiles_encoding = Encoding.UTF8;
        /// <summary>
        /// Maps keys to Drive ids, with mixed kinds of keys: relative file paths (written by
        /// getFileReferenceID and hasFile), single folder names (written by getFolderID) and cloud
        /// folder paths (read by getFolderID and deleteFolder). For a one-segment cloud path the
        /// folder name and the path coincide, so getFolderID's lookup can hit. Entries stay until
        /// deleteFile or deleteFolder removes them.
        /// </summary>
        Dictionary<string, string> folders_and_files_ids_dic = new Dictionary<string, string>();

        public CloudStorageDrive()
        {
            // Blocks until the user has authorized the app, since initDriveAPI waits on the OAuth
            // flow.
            initDriveAPI();
        }

        public override bool uploadFile(Stream stream, string path, FFUser.signInInfo sii)
        {
            try
            {
                // Only the last path segment is sent as the Drive file name; the containing folder
                // comes from getFolderID.
                string filename = new FileInfo(path).Name;
                bool upload_failed = false;
                string sid = "";
                // File's metadata.
                Google.Apis.Drive.v3.Data.File body = new Google.Apis.Drive.v3.Data.File();
                body.Name = filename;

                // getFileReferenceID returns a cached or queried id and caches any id it finds
                // under path. An existing file therefore normally reaches the update branch below.
                sid = getFileReferenceID(path, sii.email);
                if (String.IsNullOrEmpty(sid) && (!hasFile(path, sii)))
                {
                    string folderid = getFolderID(path, sii.email);
                    if (folderid.Length > 0)
                       body.Parents = new List<string> { folderid };

                    // The new file goes inside the resolved folder, which getFolderID may just
                    // have created.
                    FilesResource.CreateMediaUpload CreateRequest = service.Files.Create(body, stream, DriveFilesMimeType);
                    CreateRequest.Fields = "id";
                    // Upload runs synchronously, so the flag set by this handler is already final
                    // when it is checked after the call.
                    CreateRequest.ProgressChanged += (Google.Apis.Upload.IUploadProgress progress) =>
                                                    {
                                                        if (progress.Status == UploadStatus.Failed)
                                                            upload_failed = true;
                                                    };
                    CreateRequest.Upload();
                }
                else if (folders_and_files_ids_dic.ContainsKey(path))
                {
                    sid = folders_and_files_ids_dic[path];
                    FilesResource.UpdateMediaUpload UpdateRequest = service.Files.Update(body, sid, stream, DriveFilesMimeType);
                    UpdateRequest.Fields = "id";
                    UpdateRequest.ProgressChanged += (Google.Apis.Upload.IUploadProgress progress) =>
                                                    {
                                                        if (progress.Status == UploadStatus.Failed)
                                                            upload_failed = true;
                                                    };
                    UpdateRequest.Upload();
                }
                else
                {
                    return false;
                }

                // A failed upload that raised no exception is still reported as false.
                if (upload_failed) return false;
            }
            catch (Exception)
            {
                // Any API or network exception becomes false instead of reaching the caller.
                return false;
            }
            return true;
        }

        public override byte[] downloadFile(string srcpath, FFUser.signInInfo sii, string dstpath = "")
        {
            byte[] myDataBuffer = null;
            bool error = false;
            string filename = new FileInfo(srcpath).Name;

            // Resolving the folder creates any missing folders, even when the call is only a
            // download.
            string folderid = getFolderID(srcpath, sii.email);
            // List files.
            FilesResource.ListRequest trequest = service.Files.List();
            trequest.Spaces = SpacesString;
            // The name is matched here, and the parent clause added below narrows the match to the
            // resolved folder: name = 'data.json' and 'FOLDERID' in parents.
            trequest.Q = "name = '" + escapeQueryValue(filename) + "'";
            trequest.PageSize = 10;
            trequest.Fields = "nextPageToken, files(id, name, size)";
            trequest.OrderBy = "name";
            if (folderid.Length > 0)
            {
                if (trequest.Q.Length > 0) trequest.Q += " and ";
                trequest.Q += "'" + folderid + "' in parents";
            }
            // Of up to 10 matches sorted by name, only the first is used; no match returns null.
            IList<Google.Apis.Drive.v3.Data.File> files = trequest.Execute().Files;
            Google.Apis.Drive.v3.Data.File file = files.Count > 0 ? files[0] : null;
            if (file == null) return null;

            // API v3      
            FilesResource.GetRequest request = service.Files.Get(file.Id);
            {
                // Receives the raw download; the Completed handler copies it into myDataBuffer.
                System.IO.MemoryStream stream = new System.IO.MemoryStream();

                request.MediaDownloader.ProgressChanged += (Google.Apis.Download.IDownloadProgress progress) =>
                {
                    switch (progress.Status)
                    {
                        case Google.Apis.Download.DownloadStatus.Completed:
                            {
                                try
                                {
                                    // Rewinds the filled stream before copying it out in 16 KB
                                    // chunks.
                                    stream.Position = 0;
                                    using (var memoryStream = new MemoryStream())
                                    {
                                        int read;
                                        var buffer = new byte[16384];
                                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) { memoryStream.Write(buffer, 0, read); }
                                        myDataBuffer = memoryStream.ToArray();
                                    }
                                }
                                catch (Exception)
                                {
                                    error = true;
                                }
                                break;
                            }
                        case Google.Apis.Download.DownloadStatus.Failed:
                            {
                                error = true;
                                break;
                            }
                        case Google.Apis.Download.DownloadStatus.Downloading:
                            {
                                long n = progress.BytesDownloaded;
                                break;
                            }
                    }
                };

                // Downloads synchronously. Any final status other than Completed is treated as an
                // error.
                Google.Apis.Download.IDownloadProgress downloadStatus = request.DownloadWithStatus(stream);
                if (downloadStatus.Status != Google.Apis.Download.DownloadStatus.Completed)
                {
                    error = true;
                }

                // Returns null on any failure, so callers see a missing file and a failed transfer
                // alike.
                if (error)
                    return null;
                else
                {
                    return myDataBuffer;
                }

            }
        }

        public override bool hasFile(string path, FFUser.signInInfo sii)
        {
            string filename = new FileInfo(path).Name;

            string folderid = getFolderID(path, sii.email);
            // List files.
            FilesResource.ListRequest request = service.Files.List();
            request.Spaces = SpacesString;
            request.Q = "name = '" + escapeQueryValue(filename) + "'";
            request.PageSize = 10;
            request.Fields = "nextPageToken, files(id, name, size)";
            request.OrderBy = "name";
            if (folderid.Length > 0)
            {
                if (request.Q.Length > 0) request.Q += " and ";
                request.Q += "'" + folderid + "' in parents";
            }

            IList<Google.Apis.Drive.v3.Data.File> files = request.Execute().Files;

            Google.Apis.Drive.v3.Data.File file = files.Count > 0 ? files[0] : null;
            // A found file's id is cached under the relative path, which lets uploadFile take its
            // update branch.
            if (file != null) folders_and_files_ids_dic[path] = file.Id;
            return file != null;
        }

        public override DateTime getFileLastChangeTime(string path, FFUser.signInInfo sii)
        {
            string filename = new FileInfo(path).Name;

            string folderid = getFolderID(path, sii.email);
            // List files.
            FilesResource.ListRequest request = service.Files.List();
            request.Spaces = SpacesString;
            request.Q = "name = '" + escapeQueryValue(filename) + "'";
            request.PageSize = 10;
            // Only id and modifiedByMeTime are requested, since the time is all this method needs.
            request.Fields = "nextPageToken, files(id, modifiedByMeTime)";
            request.OrderBy = "name";
            if (folderid.Length > 0)
            {
                if (request.Q.Length > 0) request.Q += " and ";
                request.Q += "'" + folderid + "' in parents";
            }

            IList<Google.Apis.Drive.v3.Data.File> files = request.Execute().Files;

            Google.Apis.Drive.v3.Data.File file = files.Count > 0 ? files[0] : null;
            if (file != null)
                if (file.ModifiedByMeTime != null)
                {
                    // Returned as UTC. A missing file, or one without a modifiedByMeTime, falls
                    // through to the epoch.
                    return ((DateTime)file.ModifiedByMeTime).ToUniversalTime();
                }
            return base_datetime1970;
        }

        public override void deleteFile(string path, FFUser.signInInfo sii)
        {
            // Queries Drive when the id is not cached. A missing file makes the whole call a
            // no-op.
            string fileid = getFileReferenceID(path, sii.email);
            if (!String.IsNullOrEmpty(fileid))
            {
                service.Files.Delete(fileid).Execute();
                folders_and_files_ids_dic.Remove(path);
            }
        }

        public override void deleteFolder(string path, FFUser.signInInfo sii)
        {
            // The trailing "/" makes getFolderID resolve the named folder itself, not its parent.
            string folderid = getFolderID(path + "/", sii.email);
            if (!String.IsNullOrEmpty(folderid))
            {
                // Deleting a folder on Drive also removes its descendants, so the cached ids under
                // it are dropped too.
                service.Files.Delete(folderid).Execute();
                folders_and_files_ids_dic.Remove(path);
                // Drops the entry keyed by the folder's cloud path, the key getFolderID looks up.
                // For "a/b" the parent of "a/b/" is "a/b", so the key is getCloudPath("a/b").
                folders_and_files_ids_dic.Remove(getCloudPath(get_parent_folder_path(path + "/"), sii.email));
                // ToList copies the matching keys first, because removing entries while
                // enumerating the dictionary's keys would throw.
                foreach (string key in folders_and_files_ids_dic.Keys.Where(k => k.StartsWith(path + "/")).ToList()) folders_and_files_ids_dic.Remove(key);
            }
        }

        // override from CloudStorage
        //**********************************************************************

        protected override string getCloudPath(string relativePath, string email)
        { // Google Drive API has a mess with slashes: users can not see files with filename that
          // contains slash (since this is forbiden by OS). If the filename has a bacward slash, API
          // sees it as a invisible forward slash in its file list, creating a "/" folder that companies 
          // files with a name not existing and complicates the path creation.
          // => Replace all slashes (forward and backward) by "_"
            string cloudpath = "Renvavik_" + base.getCloudPath(relativePath, email).Replace("/", "_");
            return cloudpath;
        }

        // aux
        protected string get_parent_folder_path(string relativeFilePath)
        {
            // Example: "a/b/c.txt" has the name "c.txt", leaving "a/b/" and then "a/b" after
            // trimming. A name-only path such as "c.txt" yields "", and "a/b/" yields "a/b".
            string filename = new FileInfo(relativeFilePath).Name;
            return relativeFilePath.Substring(0, (relativeFilePath.Length - filename.Length)).TrimEnd(new char[] { '/', '\\' });
        }

        private static string escapeQueryValue(string value)
        {
            if (value == null) return "";
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again. "O'Brien" becomes O\'Brien inside the single-quoted
            // query.
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        // Talremex API sync functions
        //
        private string getFolderID(string relativeFilePath, string email)
        {
            // Starts from the app data folder alias, so the first folder is looked up or created
            // under it.
            string parent_folder_id = SpacesString;
            string relativeParentFolderPath = get_parent_folder_path(relativeFilePath);
            // For the file "data.json", the parent "" still maps to "Renvavik_ud_xy_<uid>_", so
            // each signed-in user gets a folder of their own.
            string cloudParentFolderPath = getCloudPath(relativeParentFolderPath, email);
            if (folders_and_files_ids_dic.ContainsKey(cloudParentFolderPath))
                return folders_and_files_ids_dic[cloudParentFolderPath];

            // Since getCloudPath turns forward slashes into underscores, this split yields more
            // than one name only if backslashes remain.
            string[] folders = cloudParentFolderPath.Split(new Char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // Once a folder has been created, it can have no children yet. Later names therefore
            // skip the list query and are created directly.
            bool new_folder = true;
            foreach (var foldername in folders)
            {
                string folder_id = "";
                if (new_folder)
                {
                    // List files.
                    FilesResource.ListRequest trequest = service.Files.List();
                    trequest.PageSize = 10;
                    trequest.Spaces = SpacesString;
                    trequest.Fields = "nextPageToken, files(id, name)";
                    trequest.OrderBy = "name";
                    // Matches by name across the whole app data space; the parent is checked in
                    // the loop below instead.
                    trequest.Q = "name = '" + escapeQueryValue(foldername) + "'";

                    IList<Google.Apis.Drive.v3.Data.File> files = trequest.Execute().Files;
                    if ((files != null) && (files.Count > 0))
                    {
                        foreach (var fileitem in files)
                        {
                            // Trashed items are skipped. The first usable match is taken when
                            // parent info is missing. Otherwise the loop continues until a match
                            // lists the current parent, and if none does, the last non-trashed
                            // match is kept.
                            if (!fileitem.Trashed.Equals(true))
                            {
                                folder_id = fileitem.Id;
                                if ((parent_folder_id.Length == 0) || (fileitem.Parents == null)) break;
                                if ((parent_folder_id.Length > 0) && fileitem.Parents.Contains(parent_folder_id)) break;
                            }
                        }
                    }
                }

                if (folder_id == "")
                {
                    // The new folder's id becomes the parent for the next name.
                    parent_folder_id = createFolder(foldername, parent_folder_id);
                    folders_and_files_ids_dic[foldername] = parent_folder_id;
                    new_folder = false;
                }
                else
                {
                    parent_folder_id = folder_id;
                    folders_and_files_ids_dic[foldername] = parent_folder_id;
                }
            }
            // The id of the deepest folder, i.e. the one that directly holds the file.
            return parent_folder_id;
        }


        // Talremex API sync functions
        //
        private string createFolder(string folder_path, string parentFolderId = "")
        {
            // parentFolderId == "" => root "drive/"
            // foldersId == foldername => root "appDataFolder/"
            string parent_folder_id = parentFolderId;
            // Each segment is created as a child of the previous one: "a/b" makes a, then b inside
            // a, and returns b's id. Existing folders are never reused here.
            string[] folders = folder_path.Split(new Char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string foldername in folders)
            {
                Google.Apis.Drive.v3.Data.File folder = new Google.Apis.Drive.v3.Data.File();
                folder.Name = foldername;
                folder.MimeType = "application/vnd.google-apps.folder";
                
                // Without a parent id, Parents stays unset and Drive places the folder at the root
                // of My Drive.
                if (parent_folder_id.Length > 0)
                    folder.Parents = new List<string> { parent_folder_id };

                var request = service.Files.Create(folder);
                request.Fields = "id";
                var file = request.Execute();
                parent_folder_id = file.Id;
            }
            return parent_folder_id;
        }


        // Talremex API sync functions
        //
        private string getFileReferenceID(string relativeFilePath, string email)
        {
            // Keyed by the relative path, the same key hasFile fills, so a file seen by either
            // method is not queried again.
            if (folders_and_files_ids_dic.ContainsKey(relativeFilePath))
            {
                return folders_and_files_ids_dic[relativeFilePath];
            }

            FileInfo fi = new FileInfo(relativeFilePath);
            string title = fi.Name;
            // Resolving the folder may create missing folders as a side effect.
            string folderId = getFolderID(relativeFilePath, email);

            // List files.
            FilesResource.ListRequest request = service.Files.List();
            request.Spaces = SpacesString;
            request.Q = "name = '" + escapeQueryValue(title) + "'";
            request.PageSize = 10;
            request.Fields = "nextPageToken, files(id, name)";
            request.OrderBy = "name";
            if (folderId.Length > 0)
            {
                if (request.Q.Length > 0) request.Q += " and ";
                request.Q += "'" + folderId + "' in parents";
            }

            IList<Google.Apis.Drive.v3.Data.File> files = request.Execute().Files;
            // Only the first of up to 10 name-sorted matches is used.
            Google.Apis.Drive.v3.Data.File file = files.Count > 0 ? files[0] : null;
            if (file != null)
            {
                folders_and_files_ids_dic[relativeFilePath] = file.Id;
                return file.Id;
            }
            else
            {
                // No match returns null, not an empty string; callers test the result with
                // IsNullOrEmpty.
                return null;
            }
        }

        public bool initDriveAPI()
        {
            string ApplicationName = "Renvavik Money";
            try
            {
                // The OAuth client configuration is read from this inline JSON through a stream,
                // not from a file.
                string jsonfile = "{\"installed\":" +
                                   "    {" +
                                   "  \"client_id\":\"YOUR_CLIENT_ID.apps.googleusercontent.com\"," +
                                   "  \"project_id\":\"YOUR_PROJECT_ID\"," +
                                   "  \"auth_uri\":\"https://accounts.google.com/o/oauth2/auth\"," +
                                   "  \"token_uri\":\"https://accounts.google.com/o/oauth2/token\"," +
                                   "  \"auth_provider_x509_cert_url\":\"https://www.googleapis.com/oauth2/v1/certs\"," +
                                   "  \"client_secret\":\"YOUR_CLIENT_SECRET\"," +
                                   "  \"redirect_uris\":[\"urn:ietf:wg:oauth:2.0:oob\",\"http://localhost\"]" +
                                   "    }" +
                                   "}";
                UserCredential credential;
                using (Stream stream = FFFiles.getStringStream(jsonfile))
                {
                    // Tokens are kept under .credentials/drive-dotnet-quickstart.json in the
                    // user's Personal folder. FileDataStore receives this as a full folder path,
                    // so a later run reuses the stored grant.
                    string appPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    appPath = Path.Combine(appPath, ".credentials/drive-dotnet-quickstart.json");
                    // Result blocks until authorization completes; "user" is the key the token is
                    // stored under.
                    credential = GoogleWebAuthorizationBroker.AuthorizeAsync(
                        GoogleClientSecrets.Load(stream).Secrets,
                        Scopes,
                        "user",
                        CancellationToken.None,
                        new FileDataStore(appPath, true),
                        null   // code Receiver
                        ).Result;
                }
                // Create Drive API service.
                service = new DriveService(new Google.Apis.Services.BaseClientService.Initializer()
                {
                    HttpClientInitializer = credential,
                    ApplicationName = ApplicationName,
                });

                try
                {
                    // Reads the account email through the Google+ People API. Any failure here is
                    // ignored and leaves accountName unchanged.
                    PlusService plusservice = new PlusService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = credential,
                        ApplicationName = ApplicationName,
                    });
                    var person_request = plusservice.People.Get("me");
                    var person = person_request.Execute();
                    var email = person.Emails.FirstOrDefault().Value;
                    this.accountName = email;
                } catch (Exception )
                {
                }
                return true;
            }
            catch (Exception ee)
            {
                // Errors from authorization or service setup propagate to the constructor's
                // caller.
                throw ee;
            }
        }
    }
}
