/*
 * Resolves and creates the application's folders on disk and reads embedded files. AppDataDir
 * caches a data folder in a static field. GuiTmpDir and GlobalLocalDataDir build subfolders of it
 * and create them on any read that finds them absent. recalcAppDir clears the cache, rebuilds it
 * and only then reinitialises UsersData.
 */
using Talremex.DataExtraction.Integration;
using Talremex.DataExtraction.Wrapper;
using Talremex.MoneyManager;
using System;
using System.IO;
using System.Management;
using System.Reflection;

namespace Talremex.Database
{
    [Obfuscation(Exclude = false, ApplyToMembers = true)]
    public class GlobalData
    {
        private static string appdatadir = "";
        /// <summary>
        /// Call this after changing AppDataDir, so UsersData is reinitialised against the
        /// recomputed folder; reading the property is what rebuilds the cache.
        /// </summary>
        public static void recalcAppDir()
        {
            appdatadir = "";
            string s = GlobalData.AppDataDir;
            UsersData.init();
        }
        public static string AppDataDir
        {
            get
            {
                // The cached path is reused only while that folder still exists; a deleted folder
                // is resolved and created again.
                if ((appdatadir.Length > 0) && (Directory.Exists(appdatadir)))
                {
                    return appdatadir;
                }

                string temp = appdatadir;
                // With no path set, the folder goes under LocalApplicationData. A set path that is
                // missing gets a "Talremex" subfolder, which then becomes the cached value.
                if (appdatadir.Length == 0)
                    temp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                DirectoryInfo di = new DirectoryInfo(Path.Combine(temp, "Talremex"));
                if (!di.Exists)
                {
                    di.Create();
                }

                appdatadir = di.FullName;
                return appdatadir;
            }
            set
            {
                // Stores a base path without checking it; the next get uses it as-is if it exists,
                // and otherwise appends Talremex to it.
                appdatadir = value;
            }
        }
        public static string GuiTmpDir
        {
            get
            {
                DirectoryInfo di = new DirectoryInfo(Path.Combine(AppDataDir, "gui"));
                if (!di.Exists)
                {
                    di.Create();
                }
                return di.FullName;
            }
        }
        public static string GlobalLocalDataDir
        {
            get
            {
                DirectoryInfo di = new DirectoryInfo(Path.Combine(AppDataDir, "gl"));
                if (!di.Exists)
                {
                    di.Create();
                }
                return di.FullName;
            }
        }
        /// <summary>
        /// Returns the embedded file's content, or an empty string when the content is empty or the
        /// lookup throws, so callers cannot tell a missing file from an empty one.
        /// </summary>
        public static string ReadFile(string relativePath)
        {
            try
            {
                string fileContent = "";
                fileContent = FileEmbedder.getFileContent(relativePath);
                if (fileContent.Length > 0)
                {
                    return fileContent;
                }
            }
            catch (Exception e)
            { }
            return "";
        }

        public static string MyDocumentsRenvavik
        {
            get
            {
                // A Renvavik folder under Documents, created on demand; if creating it throws,
                // Documents itself is returned instead.
                string myDocumentsRenvavik = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Renvavik");
                if (!Directory.Exists(myDocumentsRenvavik))
                {
                    try
                    {
                        Directory.CreateDirectory(myDocumentsRenvavik);
                    }
                    catch
                    {
                        return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    }
                }

                return myDocumentsRenvavik;
            }
        }
    }
}
