/*
 * Packs a directory tree into generated C# source and serves those files back at runtime.
 * makeCSharpEmbed fills the shared embedded_files list through the recursive findFiles. It then
 * writes a partial FileEmbedder class that declares that list, one static EmbeddedFile field per
 * file, and a static constructor that adds each field to the list. containsFile and getFileContent
 * scan the list after normalizing the path, and extractEmbeddedFiles has each entry decode itself
 * under a destination folder.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

//// This class is used to encode files inside the executable.

namespace Talremex
{
    public static partial class FileEmbedder
    {
        public static void extractEmbeddedFiles(String dstPath)
        {
            foreach (EmbeddedFile efile in embedded_files)
                efile.DecodeFile(dstPath);
        }

        public static bool containsFile(String path)
        {
            // Removes every "../" and turns slashes into backslashes, so "../img/a.png" becomes
            // "img\a.png"; the match here is exact and case-sensitive.
            path = path.Replace("../", "");
            path = path.Replace("/", "\\");

            foreach (EmbeddedFile efile in embedded_files)
                if (efile.fileName == path)
                    return true;
            return false;
        }

        public static String getFileContent(String path)
        {
            path = path.Replace("../", "");
            path = path.Replace("/", "\\");
            // Lowercases the request and each stored name so case is ignored; no match yields an
            // empty string, not null.
            path = path.ToLower();

            foreach (EmbeddedFile efile in embedded_files)
                if (efile.fileName.ToLower() == path)
                    return efile.contentString;
            return "";
        }

        public static void makeCSharpEmbed(String srcDirectory, String dstFileName)
        {
            DirectoryInfo di = new DirectoryInfo(srcDirectory);
            // Clearing first keeps only files found under srcDirectory in the output.
            embedded_files.Clear();
            findFiles(di);
            StreamWriter sw = new StreamWriter(dstFileName, false, System.Text.Encoding.Unicode);
            sw.WriteLine("////Embedded files - automatically generated-code");
            sw.WriteLine("using System;");
            sw.WriteLine("using System.Collections.Generic;");
            sw.WriteLine("namespace Talremex { public static partial class FileEmbedder{");
            sw.WriteLine("static public List<EmbeddedFile> embedded_files = new List<EmbeddedFile>(100);");


            StringBuilder sb = new StringBuilder();
            foreach (EmbeddedFile ef in embedded_files)
            {
                // Strips the source folder's full path to build a field name, so
                // "C:\res\img\a-b.png" under "C:\res" becomes "_img_a_b_png", a valid C#
                // identifier; any other character that no identifier takes (a space, "&") becomes "_" too.
                String name = ef.fileName.Replace(di.FullName, "");
                name = name.Replace("\\", "_").Replace("/", "_").Replace("/", "_").Replace("-", "_").Replace(".", "_");
                name = System.Text.RegularExpressions.Regex.Replace(name, @"\W", "_");

                // Doubles each backslash so the relative path stays valid inside a C# string
                // literal, e.g. "\img\a.png" is written as "\\img\\a.png".
                String fileName = ef.fileName.Replace(di.FullName, "").Replace("/", "\\");
                fileName = fileName.Replace("\\", "\\\\");

                sw.WriteLine("static public EmbeddedFile " + name + "= new EmbeddedFile(\"" + fileName + "\"," + ef.isText.ToString().ToLower() + ",\"" + ef.encodedString + "\");");

                // The Add calls go into the static constructor, which runs after all field
                // initializers, so every field is built before it is added.
                sb.AppendLine("embedded_files.Add(" + name + ");");
                sw.Flush();
            }

            sw.WriteLine("static FileEmbedder(){");
            sw.WriteLine(sb.ToString());
            sw.WriteLine("}");

            sw.WriteLine("}}");
            sw.Close();
        }

        private static void findFiles(DirectoryInfo di)
        {

            // Adds a folder's files before recursing into subfolders, and this depth-first order
            // sets the field order in the generated source.
            foreach (FileInfo fi in di.GetFiles())
            {
                EmbeddedFile efile = new EmbeddedFile(fi.FullName);
                embedded_files.Add(efile);
            }

            foreach (DirectoryInfo subdi in di.GetDirectories())
                findFiles(subdi);
        }
    }
}
