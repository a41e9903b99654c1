/*
 * Resolves the application's data folders and creates any that are missing. AppDataDir picks a
 * base (a value set from outside, or the local application data folder), adds a "Talremex"
 * subfolder and caches the full path. GuiTmpDir and GlobalLocalDataDir build "gui" and "gl"
 * folders beneath it on each access. ReadFile returns embedded content through FileEmbedder, and
 * MyDocumentsRenvavik gives a "Renvavik" folder under the user's documents.
 */
using System;
using System.IO;

namespace Talremex.Database
{
    [System.Reflection.Obfuscation(Exclude=false, ApplyToMembers=true)]
    public class GlobalData
    {
        static String appdatadir = "";
        /// <summary>
        /// The folder is resolved lazily and cached. A value set through the setter is used as the
        /// base directory and then gets "Talremex" appended.
        /// </summary>
        public static String AppDataDir 
        { 
            get {
                // A set path that already exists is returned as is, with no "Talremex" added. If a
                // cached folder has since been deleted, that cached path becomes the base, so a
                // new "Talremex" folder is created inside it.
                if (appdatadir.Length > 0 && Directory.Exists(appdatadir))
                {
                    return appdatadir;
                }
                string basedir = appdatadir;
                if (appdatadir.Length == 0)
                {
                    basedir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                }
                DirectoryInfo appdata = new DirectoryInfo(Path.Combine(basedir, "Talremex"));
                if (!appdata.Exists)
                {
                    appdata.Create();
                }
                // The full path is cached, so after the first successful get, a later get returns
                // it directly and does not append "Talremex" again.
                appdatadir = appdata.FullName;
                return appdatadir;
            }
            set {
                // Replaces any cached path, so the next get resolves again from this value.
                appdatadir = value;
            }

        }
        public static String GuiTmpDir
        {
            get 
            {
                DirectoryInfo appdata = new DirectoryInfo( Path.Combine(AppDataDir,"gui"));
                if (!appdata.Exists)
                {
                    appdata.Create();
                }
                return appdata.FullName;
            }
        }
        public static String GlobalLocalDataDir
        {
            get
            {
                DirectoryInfo appdata = new DirectoryInfo(Path.Combine(AppDataDir, "gl"));
                if (!appdata.Exists)
                {
                    appdata.Create();
                }
                return appdata.FullName;
            }
        }

        public static String ReadFile(String relativePath)
        {
            try
            {
                String ret = "";
                ret = FileEmbedder.getFileContent(relativePath);
                // Empty content and any exception both give "", so callers cannot tell a missing
                // file from an empty one.
                if (ret.Length > 0)
                {
                    return ret; 
                }
            }
            catch (Exception) { }
            return "";            
        }
        public static String MyDocumentsRenvavik
        {
            get 
            {
                string documentsfolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Renvavik");
                if (!Directory.Exists(documentsfolder))
                {
                    try
                    {
                        Directory.CreateDirectory(documentsfolder);
                    }
                    catch
                    {
                        // If the folder cannot be created, the documents folder itself is returned
                        // instead.
                        return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    }
                }
                return documentsfolder;
            }
        }
    }
}
