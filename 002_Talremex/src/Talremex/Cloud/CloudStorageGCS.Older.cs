// .Net-manual:
// https://github.com/FirebaseExtended/firebase-dotnet/tree/master/storage

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Firebase.Storage;

namespace Talremex.Cloud
{
    /// <summary>
    /// Implements the storage contract on Firebase Storage. Each call builds a reference from
    /// getCloudPath's segments and blocks on the asynchronous Firebase operation, so callers get
    /// synchronous results.
    /// </summary>
    public class CloudStorageGCS : CloudStorage
    {
      // high level access api
      /*********************************************************/
	    public override bool uploadFile(Stream stream, string path, FFUser.signInInfo sii)
        {
            try
            {
                FirebaseStorageReference firebaseFile = getPathReference(path, sii);
                // Waits for PutAsync to finish; the returned download URL is discarded, and any
                // failure yields false.
                var task = firebaseFile.PutAsync(stream);
                // Await the task to wait until upload completes and get the download url
                var downloadUrl = task.GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public override byte[] downloadFile(string srcpath, FFUser.signInInfo sii, string dstpath = "")
        {
            byte[] loadedBytes = null;
            FirebaseStorageReference dirRef = getPathReference(srcpath, sii);
            // Fetching the download URL first also tests that the object exists, since a missing
            // object faults this task.
            var downloadUrlTask = Task.Run(async () =>
            {
                string downloadUrlResult = await dirRef.GetDownloadUrlAsync();
                return downloadUrlResult;
            });
            // WhenAny(...).Wait() waits without rethrowing the task's exception, so a fault is
            // handled by the state check below.
            Task.WhenAny(downloadUrlTask).Wait();
            if (!downloadUrlTask.IsFaulted && !downloadUrlTask.IsCanceled)
            {
                string downloadUrl = downloadUrlTask.Result;
                var client = new WebClient();
                // A failure here propagates to the caller, whereas a failure to get the URL
                // returns null.
                loadedBytes = client.DownloadData(downloadUrl);
                // When dstpath is given, the bytes are also written there, creating the directory
                // first if needed.
                if (dstpath.Length > 0)
                {
                    FileInfo file = new FileInfo(dstpath);
                    DirectoryInfo dir = file.Directory;
                    if (!dir.Exists)
                    {
                        dir.Create();
                    }
                    File.WriteAllBytes(dstpath, loadedBytes);                    
                }
            }
            return loadedBytes;

        }

        public override bool hasFile(string path, FFUser.signInInfo sii)
        {
            string ret = "";
            FirebaseStorageReference dirRef = getPathReference(path, sii);
            var downloadUrlTask = Task.Run(async () =>
            {
                string downloadUrlResult = await dirRef.GetDownloadUrlAsync();
                return downloadUrlResult;
            });
            // exceptions (e. g. upload error) are not caugh here, occurr in statement after task call
            try
            {   if (!downloadUrlTask.IsFaulted && !downloadUrlTask.IsCanceled)
                { ret = downloadUrlTask.Result;
                    // Any non-empty URL counts as the object existing.
                    if (ret.Length > 0)
                    {
                        return true;
                    }
                }
                else
                { throw new Exception("firebase connection error");
                }
            } catch (Exception e)
            { FirebaseStorageException firexcep = ((FirebaseStorageException)(e.InnerException));
                // Result wraps the Firebase error in an AggregateException, so the Firebase
                // exception is its InnerException. A response containing "404" means the object
                // does not exist.
                if((firexcep != null) && (firexcep.ResponseData.Contains("404")))
                { 
                    return false;
                }
                // Other errors are rethrown, including a fault detected before Result was read.
                throw e;
            }

            return false;
        }

        public override DateTime getFileLastChangeTime(string path, FFUser.signInInfo sii)
        {
            FirebaseMetaData metadata = null;
            FirebaseStorageReference dirRef = getPathReference(path, sii);
            // Fetches the object's metadata; its Updated time is taken as the last change.
            Task<FirebaseMetaData> downloadUrlTask = Task.Run(async () =>
            {
                var metaData = await dirRef.GetMetaDataAsync();
                return metaData;
            });
            // The wait does not throw. A failed lookup leaves metadata null, and the method then
            // returns the epoch.
            Task.WhenAny(downloadUrlTask).Wait();
            if (!downloadUrlTask.IsFaulted && !downloadUrlTask.IsCanceled)
            {
                metadata = downloadUrlTask.Result;
            }

            if (metadata != null)
                return metadata.Updated.ToUniversalTime();
            else
                return base_datetime1970;

        }

        public override void deleteFile(string path, FFUser.signInInfo sii)
        {
            // Waits for the deletion; it reports no errors.
            var downloadUrlTask = Task.Run(() =>
            {
                try
                {
                    var dirRef = getPathReference(path, sii);
                    dirRef.DeleteAsync().Wait();
                }
                catch (Exception)
                {
                }
            });
            downloadUrlTask.Wait();
        }

        public override void deleteFolder(string path, FFUser.signInInfo sii)
        {
            // Runs in the background for the folder's own path and reports no errors.
            var downloadUrlTask = Task.Run(() =>
            {
                try
                {
                    var dirRef = getPathReference(path, sii);
                    dirRef.DeleteAsync();
                }
                catch (Exception)
                {
                }
            });
        }

        FirebaseStorage getStorage(FFUser.signInInfo sii)
        {
            const string STORAGE_URL = "YOUR_FIREBASE_BUCKET.appspot.com";
            // A new FirebaseStorage client is made for every call.
            FirebaseStorage storage = new FirebaseStorage(STORAGE_URL);
            return storage;
        }

        FirebaseStorageReference getPathReference(string path, FFUser.signInInfo sii)
        {
            // A null sign-in counts as not logged in: the email is empty, so the path lands under
            // "gd/".
            return getPathReference(getStorage(sii), path, sii == null ? "" : sii.email);
        }
        FirebaseStorageReference getPathReference(FirebaseStorage storage, string relativePath, string email)
        {
            // Example: "ud/xy/<uid>/data.json" becomes
            // storage.Child("ud").Child("xy").Child("<uid>").Child("data.json").
            var cloudpath = getCloudPath(relativePath, email);
            FirebaseStorageReference firebaseFile = null;

            // In Cloud Storage for object names, the forward slash character (/) is treated as a path delimiter.
            var folders = cloudpath.Split(new Char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var foldername in folders)
            {
                if (firebaseFile == null)
                    firebaseFile = storage.Child(foldername);
                else
                    firebaseFile = firebaseFile.Child(foldername);
            }

            // A path with no segments falls back to Child(""), so a reference is always returned.
            if (firebaseFile == null)
                firebaseFile = storage.Child("");
            return firebaseFile;
        }
	}


}
