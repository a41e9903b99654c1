/*
 * Keeps cloud files as ordinary local files below a fixed subfolder of a chosen root, mapping each
 * relative path and user through getCloudPath to a full path. SetRootPath must be called first,
 * because every other member resolves its path with GetFullPath and then uses plain System.IO
 * calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Talremex.Cloud
{
    /// <summary>
    /// Storage backed by plain files under a "Renvavik" folder inside the chosen root.
    /// </summary>
    public class SyncFolderStorage : CloudStorage
    {
        private string rootPath = "";

        public void SetRootPath(string path)
        {
            DirectoryInfo di = Directory.CreateDirectory(Path.Combine(path, "Renvavik"));
            // rootPath holds the absolute path of the created folder, which GetFullPath prefixes
            // to every mapped path.
            rootPath = di.FullName;
        }

        public string GetFullPath(string relativePath, FFUser.signInInfo sii)
        {
            // Recreating the root on every lookup keeps paths usable even if the folder was
            // removed after SetRootPath; a null sii maps with an empty email.
            Directory.CreateDirectory(rootPath);
            string path2 = getCloudPath(relativePath, (sii == null) ? "" : sii.email);
            return Path.Combine(rootPath, path2);
        }

        override public void deleteFile(string path, FFUser.signInInfo sii)
        {
            File.Delete(GetFullPath(path, sii));
        }

        override public void deleteFolder(string path, FFUser.signInInfo sii)
        {
            string localpath = GetFullPath(path, sii);
            Tools.FFFiles.DeleteDirectory(localpath, false);
        }

        override public byte[] downloadFile(string srcpath, FFUser.signInInfo sii, string dstpath = "")
        {
            // A missing source returns null before any read, and callers treat non-null as
            // success. When dstpath is given, the bytes are also written there, and its parent
            // folder is created if needed.
            if (!hasFile(srcpath, sii))
                return null;

            byte[] ar = File.ReadAllBytes(GetFullPath(srcpath, sii));

            if (dstpath.Length>0)
            {
                var finfoobj = new FileInfo(dstpath);
                var dir = finfoobj.Directory;
                if (!dir.Exists)
                    dir.Create();

                File.WriteAllBytes(dstpath, ar);
            }
            return ar;
        }

        override public DateTime getFileLastChangeTimeUTC(string path, FFUser.signInInfo sii)
        {
            return File.GetLastWriteTimeUtc(GetFullPath(path, sii));
        }

        override public bool hasFile(string path, FFUser.signInInfo sii)
        {
            return File.Exists(GetFullPath(path, sii));
        }

        override public bool uploadFile(System.IO.Stream stream, string path, FFUser.signInInfo sii)
        {
            try
            {
                var finfoobj = new FileInfo(GetFullPath(path, sii));
                var dir = finfoobj.Directory;
                if (!dir.Exists)
                    dir.Create();

                using (FileStream fileToSave = System.IO.File.Create(finfoobj.FullName))
                {

                    // The stream is rewound before copying, so it must be seekable. File.Create
                    // overwrites any existing file, and any exception returns false.
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.CopyTo(fileToSave);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    } 
}
