// Stand-in for Google.Apis.Drive.v3 (DriveService, FilesResource, Data.File): only the members Talremex/Cloud/Cloud.Storage.cs calls.
// The drive is a folder on this machine: %RENVAVIK_GDRIVE_DIR%, or <temp>/renvavik-gdrive
// (files.json holds the file list, content/<id> the file contents).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Google.Apis.Download;
using Google.Apis.Services;
using Google.Apis.Upload;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string MimeType { get; set; }
        public IList<string> Parents { get; set; }
        public bool? Trashed { get; set; }
        public DateTime? ModifiedByMeTime { get; set; }
        public long? Size { get; set; }
    }

    public class FileList
    {
        public IList<File> Files { get; set; }
    }
}

namespace Google.Apis.Drive.v3
{
    public class DriveService
    {
        public static class Scope
        {
            public const string Drive = "https://www.googleapis.com/auth/drive";
            public const string DriveAppdata = "https://www.googleapis.com/auth/drive.appdata";
        }

        public string ApplicationName { get; private set; }
        public FilesResource Files { get; private set; }

        public DriveService(BaseClientService.Initializer initializer)
        {
            ApplicationName = initializer == null ? "" : initializer.ApplicationName;
            Files = new FilesResource(new LocalDrive());
        }
    }

    /// <summary>
    /// The drive kept in a folder on this machine.
    /// </summary>
    internal class LocalDrive
    {
        internal const string AppDataFolder = "appDataFolder";
        private static readonly object driveLock = new object();

        private readonly string root;

        internal LocalDrive()
        {
            root = Environment.GetEnvironmentVariable("RENVAVIK_GDRIVE_DIR");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "renvavik-gdrive");
            Directory.CreateDirectory(Path.Combine(root, "content"));
        }

        private string IndexPath { get { return Path.Combine(root, "files.json"); } }
        private string ContentPath(string id) { return Path.Combine(root, "content", id); }

        private List<Data.File> load()
        {
            if (!System.IO.File.Exists(IndexPath))
                return new List<Data.File>();
            return JsonConvert.DeserializeObject<List<Data.File>>(System.IO.File.ReadAllText(IndexPath, Encoding.UTF8)) ?? new List<Data.File>();
        }

        private void save(List<Data.File> files)
        {
            System.IO.File.WriteAllText(IndexPath, JsonConvert.SerializeObject(files), Encoding.UTF8);
        }

        private static Data.File copy(Data.File f)
        {
            return new Data.File
            {
                Id = f.Id,
                Name = f.Name,
                MimeType = f.MimeType,
                Parents = f.Parents == null ? null : new List<string>(f.Parents),
                Trashed = f.Trashed,
                ModifiedByMeTime = f.ModifiedByMeTime,
                Size = f.Size
            };
        }

        private static GoogleApiException notFound(string id)
        {
            return new GoogleApiException("drive", "File not found: " + id + ".") { HttpStatusCode = System.Net.HttpStatusCode.NotFound };
        }

        /// <summary>
        /// The space of a file: "appDataFolder" when its parent chain reaches the app data folder,
        /// otherwise "drive".
        /// </summary>
        private static string spaceOf(Data.File f, Dictionary<string, Data.File> byId)
        {
            var seen = new HashSet<string>();
            while (f != null && f.Parents != null && f.Parents.Count > 0 && seen.Add(f.Id))
            {
                string parent = f.Parents[0];
                if (parent == AppDataFolder)
                    return AppDataFolder;
                byId.TryGetValue(parent, out f);
            }
            return "drive";
        }

        internal Data.File create(Data.File body, Stream content, string mimeType)
        {
            lock (driveLock)
            {
                var files = load();
                var f = body == null ? new Data.File() : copy(body);
                f.Id = Guid.NewGuid().ToString("N");
                if (mimeType != null)
                    f.MimeType = mimeType;
                f.Trashed = false;
                f.ModifiedByMeTime = DateTime.UtcNow;
                if (content != null)
                {
                    using (FileStream fs = System.IO.File.Create(ContentPath(f.Id)))
                        content.CopyTo(fs);
                    f.Size = new FileInfo(ContentPath(f.Id)).Length;
                }
                files.Add(f);
                save(files);
                return copy(f);
            }
        }

        internal Data.File update(Data.File body, string fileId, Stream content, string mimeType)
        {
            lock (driveLock)
            {
                var files = load();
                var f = files.FirstOrDefault(x => x.Id == fileId);
                if (f == null)
                    throw notFound(fileId);
                if (body != null && body.Name != null)
                    f.Name = body.Name;
                if (mimeType != null)
                    f.MimeType = mimeType;
                using (FileStream fs = System.IO.File.Create(ContentPath(f.Id)))
                    content.CopyTo(fs);
                f.Size = new FileInfo(ContentPath(f.Id)).Length;
                f.ModifiedByMeTime = DateTime.UtcNow;
                save(files);
                return copy(f);
            }
        }

        internal void download(string fileId, Stream output)
        {
            lock (driveLock)
            {
                var f = load().FirstOrDefault(x => x.Id == fileId);
                if (f == null || !System.IO.File.Exists(ContentPath(fileId)))
                    throw notFound(fileId);
                using (FileStream fs = System.IO.File.OpenRead(ContentPath(fileId)))
                    fs.CopyTo(output);
            }
        }

        /// <summary>
        /// Deletes the file and, for a folder, everything below it.
        /// </summary>
        internal void delete(string fileId)
        {
            lock (driveLock)
            {
                var files = load();
                if (!files.Any(x => x.Id == fileId))
                    throw notFound(fileId);
                var doomed = new HashSet<string> { fileId };
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    foreach (var f in files)
                        if (!doomed.Contains(f.Id) && f.Parents != null && f.Parents.Any(p => doomed.Contains(p)))
                            grew = doomed.Add(f.Id) || grew;
                }
                foreach (string id in doomed)
                    if (System.IO.File.Exists(ContentPath(id)))
                        System.IO.File.Delete(ContentPath(id));
                files.RemoveAll(x => doomed.Contains(x.Id));
                save(files);
            }
        }

        /// <summary>
        /// Lists files for a query made of clauses joined by "and": name = '...', '...' in parents,
        /// trashed = true|false. Values are single-quoted with \' and \\ escapes.
        /// </summary>
        internal IList<Data.File> list(string q, string spaces, int? pageSize, string orderBy)
        {
            lock (driveLock)
            {
                var files = load();
                var byId = files.ToDictionary(x => x.Id);
                IEnumerable<Data.File> result = files;
                foreach (var clause in splitAnd(q))
                    result = result.Where(clauseFilter(clause)).ToList();
                if (!string.IsNullOrEmpty(spaces))
                {
                    var wanted = spaces.Split(',').Select(s => s.Trim()).ToList();
                    result = result.Where(f => wanted.Contains(spaceOf(f, byId)));
                }
                if (!string.IsNullOrEmpty(orderBy) && orderBy.Trim().StartsWith("name"))
                    result = orderBy.Contains("desc") ? result.OrderByDescending(f => f.Name, StringComparer.Ordinal) : result.OrderBy(f => f.Name, StringComparer.Ordinal);
                if (pageSize.HasValue && pageSize.Value > 0)
                    result = result.Take(pageSize.Value);
                return result.Select(copy).ToList();
            }
        }

        private static List<string> splitAnd(string q)
        {
            var clauses = new List<string>();
            if (string.IsNullOrWhiteSpace(q))
                return clauses;
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < q.Length; i++)
            {
                char c = q[i];
                if (quoted && c == '\\' && i + 1 < q.Length)
                {
                    sb.Append(c).Append(q[++i]);
                    continue;
                }
                if (c == '\'')
                    quoted = !quoted;
                if (!quoted && string.Compare(q, i, " and ", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    clauses.Add(sb.ToString().Trim());
                    sb.Clear();
                    i += 4;
                    continue;
                }
                sb.Append(c);
            }
            clauses.Add(sb.ToString().Trim());
            return clauses;
        }

        private static string unquote(string s)
        {
            s = s.Trim();
            if (s.Length < 2 || s[0] != '\'' || s[s.Length - 1] != '\'')
                throw new GoogleApiException("drive", "Invalid Value: " + s) { HttpStatusCode = System.Net.HttpStatusCode.BadRequest };
            var sb = new StringBuilder();
            for (int i = 1; i < s.Length - 1; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length - 1)
                    i++;
                sb.Append(s[i]);
            }
            return sb.ToString();
        }

        private static Func<Data.File, bool> clauseFilter(string clause)
        {
            if (clause.StartsWith("name", StringComparison.OrdinalIgnoreCase) && clause.Substring(4).TrimStart().StartsWith("="))
            {
                string name = unquote(clause.Substring(clause.IndexOf('=') + 1));
                return f => f.Name == name;
            }
            if (clause.EndsWith("in parents", StringComparison.OrdinalIgnoreCase))
            {
                string parent = unquote(clause.Substring(0, clause.Length - "in parents".Length));
                return f => f.Parents != null && f.Parents.Contains(parent);
            }
            if (clause.StartsWith("trashed", StringComparison.OrdinalIgnoreCase) && clause.Contains("="))
            {
                bool trashed = clause.Substring(clause.IndexOf('=') + 1).Trim().ToLowerInvariant() == "true";
                return f => (f.Trashed ?? false) == trashed;
            }
            throw new GoogleApiException("drive", "Invalid Value: " + clause) { HttpStatusCode = System.Net.HttpStatusCode.BadRequest };
        }
    }

    public class FilesResource
    {
        private readonly LocalDrive drive;

        internal FilesResource(LocalDrive drive)
        {
            this.drive = drive;
        }

        public ListRequest List() { return new ListRequest(drive); }
        public GetRequest Get(string fileId) { return new GetRequest(drive, fileId); }
        public DeleteRequest Delete(string fileId) { return new DeleteRequest(drive, fileId); }
        public CreateRequest Create(Data.File body) { return new CreateRequest(drive, body); }
        public CreateMediaUpload Create(Data.File body, Stream stream, string contentType) { return new CreateMediaUpload(drive, body, stream, contentType); }
        public UpdateMediaUpload Update(Data.File body, string fileId, Stream stream, string contentType) { return new UpdateMediaUpload(drive, body, fileId, stream, contentType); }

        internal class UploadProgress : IUploadProgress
        {
            public UploadStatus Status { get; set; }
            public long BytesSent { get; set; }
            public Exception Exception { get; set; }
        }

        internal class DownloadProgress : IDownloadProgress
        {
            public DownloadStatus Status { get; set; }
            public long BytesDownloaded { get; set; }
            public Exception Exception { get; set; }
        }

        public class ListRequest
        {
            private readonly LocalDrive drive;
            internal ListRequest(LocalDrive drive) { this.drive = drive; }

            public string Q { get; set; }
            public string Spaces { get; set; }
            public int? PageSize { get; set; }
            public string Fields { get; set; }
            public string OrderBy { get; set; }

            public Data.FileList Execute()
            {
                return new Data.FileList { Files = drive.list(Q, Spaces, PageSize, OrderBy) };
            }
        }

        public class GetRequest
        {
            private readonly LocalDrive drive;
            private readonly string fileId;

            internal GetRequest(LocalDrive drive, string fileId)
            {
                this.drive = drive;
                this.fileId = fileId;
                MediaDownloader = new MediaDownloaderProgress();
            }

            public MediaDownloaderProgress MediaDownloader { get; private set; }

            public class MediaDownloaderProgress
            {
                public event Action<IDownloadProgress> ProgressChanged;
                internal void report(IDownloadProgress progress)
                {
                    ProgressChanged?.Invoke(progress);
                }
            }

            /// <summary>
            /// Writes the file content to the stream; the result (and ProgressChanged) tells
            /// Completed or Failed.
            /// </summary>
            public IDownloadProgress DownloadWithStatus(Stream stream)
            {
                var progress = new DownloadProgress();
                long start = stream.CanSeek ? stream.Position : 0;
                try
                {
                    drive.download(fileId, stream);
                    progress.BytesDownloaded = stream.CanSeek ? stream.Position - start : 0;
                    progress.Status = DownloadStatus.Completed;
                }
                catch (Exception e)
                {
                    progress.Exception = e;
                    progress.Status = DownloadStatus.Failed;
                }
                MediaDownloader.report(progress);
                return progress;
            }
        }

        public class DeleteRequest
        {
            private readonly LocalDrive drive;
            private readonly string fileId;
            internal DeleteRequest(LocalDrive drive, string fileId) { this.drive = drive; this.fileId = fileId; }

            public string Execute()
            {
                drive.delete(fileId);
                return "";
            }
        }

        public class CreateRequest
        {
            private readonly LocalDrive drive;
            private readonly Data.File body;
            internal CreateRequest(LocalDrive drive, Data.File body) { this.drive = drive; this.body = body; }

            public string Fields { get; set; }

            public Data.File Execute()
            {
                return drive.create(body, null, body == null ? null : body.MimeType);
            }
        }

        public abstract class MediaUpload
        {
            public string Fields { get; set; }
            public event Action<IUploadProgress> ProgressChanged;

            protected abstract Data.File send();

            public IUploadProgress Upload()
            {
                var progress = new UploadProgress();
                try
                {
                    progress.BytesSent = send().Size ?? 0;
                    progress.Status = UploadStatus.Completed;
                }
                catch (Exception e)
                {
                    progress.Exception = e;
                    progress.Status = UploadStatus.Failed;
                }
                ProgressChanged?.Invoke(progress);
                return progress;
            }
        }

        public class CreateMediaUpload : MediaUpload
        {
            private readonly LocalDrive drive;
            private readonly Data.File body;
            private readonly Stream stream;
            private readonly string contentType;

            internal CreateMediaUpload(LocalDrive drive, Data.File body, Stream stream, string contentType)
            {
                this.drive = drive; this.body = body; this.stream = stream; this.contentType = contentType;
            }

            protected override Data.File send() { return drive.create(body, stream, contentType); }
        }

        public class UpdateMediaUpload : MediaUpload
        {
            private readonly LocalDrive drive;
            private readonly Data.File body;
            private readonly string fileId;
            private readonly Stream stream;
            private readonly string contentType;

            internal UpdateMediaUpload(LocalDrive drive, Data.File body, string fileId, Stream stream, string contentType)
            {
                this.drive = drive; this.body = body; this.fileId = fileId; this.stream = stream; this.contentType = contentType;
            }

            protected override Data.File send() { return drive.update(body, fileId, stream, contentType); }
        }
    }
}
