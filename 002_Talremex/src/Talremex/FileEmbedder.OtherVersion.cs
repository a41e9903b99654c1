/*
 * Keeps a shared list of embedded files, answers lookups and extraction against it, and can
 * rebuild the list from a directory tree and write it out as C# source. makeCSharpEmbed clears the
 * list, findFiles fills it recursively, and then each entry becomes a static field plus an Add
 * call inside a generated static constructor. Nothing here creates the list, so it must be
 * assigned before any method runs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Talremex
{
    public static class FileEmbedder
    {
        /// <summary>
        /// Shared by every method here; makeCSharpEmbed replaces its contents with the files found
        /// under the source directory.
        /// </summary>
        static public List<EmbeddedFile> embedded_files;

        public static void extractEmbeddedFiles(String dstPath)
        {
            foreach (EmbeddedFile efile in embedded_files)
                efile.DecodeFile(dstPath, null);
        }

        public static bool containsFile(String path)
        {
            // Normalizes the path before the exact, case-sensitive match against fileName, e.g.
            // "../data/a.txt" becomes "data\a.txt".
            path = path.Replace("../", "").Replace("/", @"\");
            foreach (EmbeddedFile efile in embedded_files)
            {
                if (efile.fileName == path)
                    return true;
            }
            return false;
        }

        public static String getFileContent(String path)
        {
            path = path.Replace("../", "").Replace("/", @"\");
            foreach (EmbeddedFile efile in embedded_files)
            {
                if (efile.fileName == path)
                    return efile.contentString;
            }
            // A missing file and an empty one both give an empty string; containsFile tells them
            // apart.
            return "";
        }


        public static void makeCSharpEmbed(String srcDirectory, String dstFileName)
        {
            DirectoryInfo d = new DirectoryInfo(srcDirectory);

            // Clearing first keeps entries from an earlier scan out of the generated code.
            embedded_files.Clear();
            findFiles(d);

            // Overwrites any existing file and writes it as UTF-16.
            StreamWriter outfile = new StreamWriter(dstFileName, false, System.Text.Encoding.Unicode);
            outfile.WriteLine("////Embedded files - automatically generated-code");
            outfile.WriteLine("using System;");
            outfile.WriteLine("using System.Collections.Generic;");
            outfile.WriteLine("namespace Talremex { public static class EmbeddedFiles{");
            outfile.WriteLine("static public List<EmbeddedFile> embedded_files = new List<EmbeddedFile>(100);");

            StringBuilder sb = new StringBuilder();

            foreach (EmbeddedFile efile in embedded_files)
            {
                // Stripping the root path, then turning separators, '-', '.' and any other character
                // that no identifier takes into '_' makes the field name, so "a-b.txt" and "a_b.txt"
                // in one folder would produce the same field name twice.
                String shortName = efile.fileName.Replace(d.FullName, "").Replace(@"\", "_").Replace("/", "_").Replace("/", "_").Replace("-", "_").Replace(".", "_");
                shortName = System.Text.RegularExpressions.Regex.Replace(shortName, @"\W", "_");
                // The relative path has its backslashes doubled so they read as literal
                // backslashes inside the generated C# string; contentString is written unchanged.
                String efile_name = efile.fileName.Replace(d.FullName, "").Replace(@"\", @"\\");
                outfile.WriteLine("static public EmbeddedFile " + shortName + "= new EmbeddedFile(\"" + efile_name + "\"," + efile.isText.ToString().ToLower() + ",\"" + efile.contentString + "\");");
                // The Add calls are collected and written later into the static constructor, after
                // all the fields are declared.
                sb.AppendLine("embedded_files.Add(" + shortName + ");");
                outfile.Flush();
            }
            outfile.WriteLine("static EmbeddedFiles(){");
            outfile.WriteLine(sb.ToString());
            outfile.WriteLine("}");
            outfile.WriteLine("public static void extractEmbeddedFiles(String dstPath){");
            outfile.WriteLine("  foreach (EmbeddedFile efile in embedded_files)");
            outfile.WriteLine("      efile.DecodeFile(dstPath);");
            outfile.WriteLine("}");

            outfile.WriteLine("}}");
            outfile.Close();
        }


        private static void findFiles(DirectoryInfo di)
        {
            // A directory's files are added before its subdirectories are searched, and this order
            // carries into the generated code.
            foreach (FileInfo fi in di.GetFiles())
            {
                EmbeddedFile efile = new EmbeddedFile(fi.FullName);
                embedded_files.Add(efile);
            }

            foreach (DirectoryInfo directory in di.GetDirectories())
                findFiles(directory);
        }
    }
}
