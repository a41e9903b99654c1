/*
 * Wraps a Firebase Storage bucket as a CloudStorage backend for uploading, downloading, checking,
 * timestamping and deleting files under paths built by getCloudPath. Each operation turns the
 * relative path and the user's email into a chain of Child references and runs the async Firebase
 * call, mostly blocking until it finishes. Download URLs from Firebase are remembered in a
 * per-instance dictionary. hasFile and the download methods fill that dictionary, and deletes and
 * failed lookups clear it, so later downloads can skip the URL request.
 */
using Firebase.Storage;
using static FFUser;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

namespace Talremex.Cloud
{
    public class CloudStorageGCS : CloudStorage
    {
        /// <summary>
        /// Maps the getCloudPath result to a download URL. It is an ordinary Dictionary with no
        /// locking, and the async download writes to it from whatever thread resumes after
        /// ConfigureAwait(false).
        /// </summary>
        private Dictionary<string, string> path_url_dic = new Dictionary<string, string>(50);
        /// <summary>
        /// Returns an empty string, never null, when no URL is stored, so callers test Length to
        /// decide whether to ask Firebase.
        /// </summary>
        private string getCachedURL(string path, signInInfo sii)
        {
            var cachedURL = "";
            var cloudPath = getCloudPath(path, sii.email);
            if (path_url_dic.ContainsKey(cloudPath))
            {
                cachedURL = path_url_dic[cloudPath];
            }
            return cachedURL;
        }
        private void addCachedURL(string path, string url, signInInfo sii)
        {
            var cloudPath = getCloudPath(path, sii.email);
            path_url_dic[cloudPath] = url;
        }
        private bool removeCachedURL(string path, signInInfo sii)
        {
            var cloudPath = getCloudPath(path, sii.email);
            if (path_url_dic.ContainsKey(cloudPath))
            {
                path_url_dic.Remove(cloudPath);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Blocks on PutAsync until the upload ends. Any exception, including a bad path or a
        /// network failure, is reported only as false, and the upload result is ignored.
        /// </summary>
        public override bool uploadFile(Stream stream, string path, signInInfo sii)
        {  //Upload a file to the given path.
            bool ret;

            try
            {
                var dirRef = getPathReference(path, sii);
                var task = dirRef.PutAsync(stream);
                var task_result = task.GetAwaiter().GetResult();
                ret = true;
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }
        /// <summary>
        /// Uses the cached URL if there is one, otherwise asks Firebase for it and caches it.
        /// Returns null when no URL can be obtained. Errors from WebClient are not caught, and a
        /// non-empty dstpath also writes the bytes to disk.
        /// </summary>
        public override byte[] downloadFile(string srcpath, signInInfo sii, string dstpath = "")
        {
            byte[] myDataBuffer = null;

            var cachedURL = getCachedURL(srcpath, sii);
            if (cachedURL == null || cachedURL.Length == 0)
            {
                var dirRef = getPathReference(srcpath, sii);
                var dirres = Task.Run(async () => {
                    return await dirRef.GetDownloadUrlAsync();
                });
                // WhenAny(...).Wait() waits for completion without rethrowing a fault, so a failed
                // URL lookup falls through and the method returns null.
                Task.WhenAny(dirres).Wait();
                if (!dirres.IsFaulted && !dirres.IsCanceled)
                {
                    cachedURL = dirres.Result;
                    if (cachedURL.Length > 0)
                    {
                        //url yährend eine Session risistent nutzbar.
                        addCachedURL(srcpath, cachedURL, sii);
                    }
                }
            }
            if (cachedURL != null && cachedURL.Length > 0)
            {
                var uri = new Uri(cachedURL);
                // Must run before the request so the escaped separators in the download URL are
                // sent exactly as given.
                ForceCanonicalPathAndQuery(uri);
                System.Net.WebClient myWebClient = new System.Net.WebClient();
                myDataBuffer = myWebClient.DownloadData(uri);
                // For example, dstpath "C:\data\x.bin" creates C:\data if needed, then overwrites
                // x.bin.
                if (dstpath.Length > 0)
                {
                    var dstfile = new FileInfo(dstpath);
                    var dir = dstfile.Directory;
                    if (!dir.Exists){ dir.Create(); }
                    File.WriteAllBytes(dstpath, myDataBuffer);
                }
            }
            return myDataBuffer;
        }

        /// <summary>
        /// Same flow as downloadFile, but a failing GetDownloadUrlAsync throws to the caller
        /// instead of yielding null.
        /// </summary>
        public async Task<byte[]> downloadFileAsync(string srcpath, signInInfo sii, string dstpath = "")
        {
            byte[] myDataBuffer = null;

            var cachedURL = getCachedURL(srcpath, sii);
            if (cachedURL == null || cachedURL.Length == 0)
            {
                var dirRef = getPathReference(srcpath, sii);
                var url = await dirRef.GetDownloadUrlAsync().ConfigureAwait(false);
                cachedURL = url;
                if (cachedURL.Length > 0)
                {
                    //url yährend eine Session risistent nutzbar.
                    addCachedURL(srcpath, cachedURL, sii);
                }
            }
            if (cachedURL != null && cachedURL.Length > 0)
            {
                var uri = new Uri(cachedURL);
                ForceCanonicalPathAndQuery(uri);
                System.Net.WebClient myWebClient = new System.Net.WebClient();
                myDataBuffer = await myWebClient.DownloadDataTaskAsync(uri).ConfigureAwait(false);
                if (dstpath.Length > 0)
                {
                    var dstfile = new FileInfo(dstpath);
                    var dir = dstfile.Directory;
                    if (!dir.Exists) { dir.Create(); }
                    File.WriteAllBytes(dstpath, myDataBuffer);
                }
            }
            return myDataBuffer;
        }

        //https://github.com/dotnet/runtime/issues/60876
        //verhindert die Decodierung von Ascii96 oder so
        //es wird wörtlich mit %2F in der URI zur Abfrage verwendet.
        public static void ForceCanonicalPathAndQuery(Uri uri)
        {
            // The getter is read first and its value is unused. Then a mask clears bits in Uri's
            // private m_Flags field through reflection, and the same Uri instance is changed in
            // place.
            string paq = uri.PathAndQuery; // need to access PathAndQuery
            FieldInfo flagsFieldInfo = typeof(Uri).GetField("m_Flags", BindingFlags.Instance | BindingFlags.NonPublic);
            ulong flags = (ulong)flagsFieldInfo.GetValue(uri);
            flags &= ~((ulong)0x30);
            flagsFieldInfo.SetValue(uri, flags);
        }

        /// <summary>
        /// Refreshes the cache as a side effect: a found file stores its URL, and a missing one
        /// removes any stale entry.
        /// </summary>
        public override bool hasFile(string path, signInInfo sii)
        {
            var url = "";
            var dirRef = getPathReference(path, sii);
            var res = Task.Run(async () => {
                return await dirRef.GetDownloadUrlAsync();
            });
            try
            {
                // The task may still be running here. Then Result blocks, and a failure surfaces
                // as an AggregateException whose InnerException is inspected below.
                if (!res.IsFaulted && !res.IsCanceled)
                {
                    url = res.Result;
                    if (url.Length > 0)
                    {
                        addCachedURL(path, url, sii);
                        return true;
                    }
                }
                else { throw res.Exception ?? new Exception("firebase connection error"); }
            }
            catch (Exception e)
            {
                var err = e.InnerException as FirebaseStorageException;
                // Only a Firebase "404" response means the file is absent; any other error is
                // rethrown.
                if (err != null && err.ResponseData.Contains("404"))
                {
                    removeCachedURL(path, sii);
                    return false;
                }
                else { throw e; }
            }
            removeCachedURL(path, sii);
            return false;
        }

        /// <summary>
        /// If the metadata request fails, the method returns base_datetime1970_utc instead of
        /// throwing.
        /// </summary>
        public override DateTime getFileLastChangeTimeUTC(string path, signInInfo sii)
        {
            FirebaseMetaData meta = null;
            var dirRef = getPathReference(path, sii);
            var res = Task.Run(async () => { return await dirRef.GetMetaDataAsync(); });
            Task.WhenAny(res).Wait();
            if (!res.IsFaulted && !res.IsCanceled)
            {
                meta = res.Result;
            }
            if (meta != null)
            {
                return meta.Updated.ToUniversalTime();
            }
            return base_datetime1970_utc;
        }
        public override void deleteFile(string path, signInInfo sii)
        {
            var res = Task.Run(async () => {
                var dirRef = getPathReference(path, sii);
                await dirRef.DeleteAsync();
                return;
            });
            // Waits for the delete without rethrowing; the fault is raised explicitly in the try
            // so it can be classified.
            Task.WhenAny(res).Wait();
            try
            {
                if (res.IsFaulted || res.IsCanceled)
                { throw res.Exception ?? new Exception("firebase connection error"); }
                return;
            }
            catch (Exception e)
            {
                var err = e.InnerException as FirebaseStorageException;
                // A 404 means the file is already gone, so it counts as a successful delete.
                if (err != null && err.ResponseData.Contains("404"))
                {
                    return;
                }
                else { throw e; }
            }
            finally
            {
                // Runs on success, on a 404 and on a rethrow, so the cached URL is always dropped.
                removeCachedURL(path, sii);
            }
        }

        public override void deleteFolder(string path, signInInfo sii)
        {
            // The method returns without waiting for this task. The DeleteAsync result is neither
            // awaited nor checked, and the cache entry is removed in finally however the call
            // ends.
            var res = Task.Run(() => {
                try
                {
                    var dirRef = getPathReference(path, sii);
                    dirRef.DeleteAsync();
                    return;
                }
                catch (Exception) { return; }
                finally
                {
                    removeCachedURL(path, sii);
                }
            });
        }

        /// <summary>
        /// Builds a new FirebaseStorage for each call, and sii is not read. ThrowOnCancel makes
        /// cancelled requests throw.
        /// </summary>
        private FirebaseStorage getStorage(signInInfo sii)
        {
            var bucket = "YOUR_PROJECT_ID.appspot.com";
            return new FirebaseStorage(bucket, new FirebaseStorageOptions() { ThrowOnCancel = true });
        }


        private FirebaseStorageReference getPathReference(string path, signInInfo sii)
        {
            // A null sii passes an empty email to getCloudPath.
            return getPathReference(getStorage(sii), path, (sii == null) ? "" : sii.email);
        }

        private FirebaseStorageReference getPathReference(FirebaseStorage storage, string relativePath, string email)
        {
            var filepath = getCloudPath(relativePath, email);
            FirebaseStorageReference dirRef = null;
            // Both slash kinds split the path and empty segments are dropped, so "a//b\c" gives
            // Child("a").Child("b").Child("c").
            var elements = filepath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var element in elements)
            {
                if (dirRef == null) { dirRef = storage.Child(element); }
                else { dirRef = dirRef.Child(element); }
            }
            // An empty path yields a reference to Child("") rather than null.
            if (dirRef == null) { dirRef = storage.Child(""); }
            return dirRef;
        }
    }
}
