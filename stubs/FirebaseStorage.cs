// Stand-in for FirebaseStorage.net (namespace Firebase.Storage): only the members Talremex/Cloud/CloudStorageGCS.cs calls.
// The bucket is a folder on this machine: %RENVAVIK_FIREBASE_DIR%/<bucket>, or <temp>/renvavik-firebase/<bucket>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Firebase.Storage
{
    public class FirebaseStorageOptions
    {
        public bool ThrowOnCancel { get; set; }
    }

    public class FirebaseStorageException : Exception
    {
        public string ResponseData { get; private set; }

        public FirebaseStorageException(string requestUrl, string responseData, Exception innerException = null)
            : base("Exception occured while processing the request.\nUrl: " + requestUrl + "\nResponse: " + responseData, innerException)
        {
            ResponseData = responseData;
        }
    }

    public class FirebaseMetaData
    {
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime Updated { get; set; }
    }

    public class FirebaseStorage
    {
        public string StorageBucket { get; private set; }
        public FirebaseStorageOptions Options { get; private set; }

        public FirebaseStorage(string storageBucket, FirebaseStorageOptions options = null)
        {
            StorageBucket = storageBucket;
            Options = options ?? new FirebaseStorageOptions();
        }

        internal string BucketFolder
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("RENVAVIK_FIREBASE_DIR");
                if (string.IsNullOrEmpty(root))
                    root = Path.Combine(Path.GetTempPath(), "renvavik-firebase");
                return Path.Combine(root, StorageBucket);
            }
        }

        public FirebaseStorageReference Child(string childRoot)
        {
            return new FirebaseStorageReference(this, childRoot);
        }
    }

    public class FirebaseStorageReference
    {
        // One lock for all references: uploads, deletes and reads of the same object may run on
        // several threads at once (CloudService downloads change files in parallel).
        private static readonly object fileLock = new object();

        private readonly FirebaseStorage storage;
        private readonly List<string> children = new List<string>();

        internal FirebaseStorageReference(FirebaseStorage storage, string childRoot)
        {
            this.storage = storage;
            children.Add(childRoot);
        }

        public FirebaseStorageReference Child(string name)
        {
            FirebaseStorageReference child = new FirebaseStorageReference(storage, children[0]);
            child.children.AddRange(children.GetRange(1, children.Count - 1));
            child.children.Add(name);
            return child;
        }

        private string ObjectName
        {
            get { return string.Join("/", children.FindAll(c => !string.IsNullOrEmpty(c))); }
        }

        private string LocalPath
        {
            get
            {
                string bucket = Path.GetFullPath(storage.BucketFolder);
                string path = Path.GetFullPath(Path.Combine(bucket, ObjectName.Replace('/', Path.DirectorySeparatorChar)));
                if (!path.StartsWith(bucket, StringComparison.Ordinal))
                    throw new FirebaseStorageException(ObjectName, "{\"error\":{\"code\":400,\"message\":\"Invalid object name.\"}}");
                return path;
            }
        }

        private FirebaseStorageException NotFound()
        {
            return new FirebaseStorageException(ObjectName, "{\n  \"error\": {\n    \"code\": 404,\n    \"message\": \"Not Found.\"\n  }\n}");
        }

        /// <summary>
        /// Stores the rest of the stream as the object and returns its download URL.
        /// </summary>
        public Task<string> PutAsync(Stream stream)
        {
            return Task.Run(() =>
            {
                string path = LocalPath;
                lock (fileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    using (FileStream fs = File.Create(path))
                    {
                        stream.CopyTo(fs);
                    }
                }
                return new Uri(path).AbsoluteUri;
            });
        }

        /// <summary>
        /// The URL of a stored object (a file: URL on this machine); a missing object fails with a
        /// 404 FirebaseStorageException.
        /// </summary>
        public Task<string> GetDownloadUrlAsync()
        {
            return Task.Run(() =>
            {
                string path = LocalPath;
                lock (fileLock)
                {
                    if (!File.Exists(path))
                        throw NotFound();
                }
                return new Uri(path).AbsoluteUri;
            });
        }

        public Task<FirebaseMetaData> GetMetaDataAsync()
        {
            return Task.Run(() =>
            {
                string path = LocalPath;
                lock (fileLock)
                {
                    FileInfo fi = new FileInfo(path);
                    if (!fi.Exists)
                        throw NotFound();
                    return new FirebaseMetaData
                    {
                        Name = ObjectName,
                        Size = fi.Length,
                        Updated = fi.LastWriteTimeUtc
                    };
                }
            });
        }

        public Task DeleteAsync()
        {
            return Task.Run(() =>
            {
                string path = LocalPath;
                lock (fileLock)
                {
                    if (!File.Exists(path))
                        throw NotFound();
                    File.Delete(path);
                }
            });
        }
    }
}
