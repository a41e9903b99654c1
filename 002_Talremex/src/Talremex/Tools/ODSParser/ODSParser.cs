/*
 * Reads an OpenDocument spreadsheet into rows of cell strings. getLines opens the file for reading
 * while still letting others open it for writing. GetContentXml unzips the content.xml entry into
 * a UTF-8 string. getLines then parses that XML and walks every table-row element in document
 * order, turning each into a list of cell values with repeated columns expanded.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Talremex.Tools.ODSParser
{
    public class ODSParser
    {
        public ODSParser() { }

        /// <summary>
        /// Returns the cell text of every table row in every sheet, as one flat list.
        /// </summary>
        public static List<List<string>> getLines(string filePath)
        {

            Stream fileStream = new FileStream(filePath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);            


            string contentXmlString = GetContentXml(fileStream);

            var contentNormalized = XDocument.Parse(contentXmlString);
            
            // Element names must carry the OpenDocument table namespace in XName brace form; a
            // bare local name would match nothing.
            var rows = contentNormalized
                .Descendants("{urn:oasis:names:tc:opendocument:xmlns:table:1.0}table-row");

            List<List<string>> result = new List<List<string>>();

            foreach (var r in rows)
            {
                // The list is added to result before it is filled, so a row without cells still
                // appears as an empty list.
                List<string> current = new List<string>();
                result.Add(current);
                var cells = r.Descendants().Where(c => c.Name == "{urn:oasis:names:tc:opendocument:xmlns:table:1.0}table-cell").ToList();
                var celkCount = cells.Count;
                var celIndex = -1;
                for (int i = 0; i < celkCount; i++)
                {
                    celIndex++;
                    var curCel = cells[i];
                    // A repeated cell stands for that many columns; at the end of the row it pads
                    // nothing, so it is added once there.
                    var repeatCountAttr = curCel.Attribute("{urn:oasis:names:tc:opendocument:xmlns:table:1.0}number-columns-repeated");
                    if (repeatCountAttr != null)
                    {
                        var repeatCount = 0;
                        if (Int32.TryParse(repeatCountAttr.Value, out repeatCount))
                        {
                            celIndex += (repeatCount - 1);
                            // For a row of A, then B with a repeat of 3, then C: at i = 1 this
                            // loop adds B twice and the Add below adds it a third time, giving A,
                            // B, B, B, C. A count that fails to parse, or is 1 or less, adds no
                            // extra copies.
                            for (int k = 1; k < repeatCount && i < celkCount - 1; k++) current.Add(curCel.Value);
                        }
                    }
                    // XElement.Value joins all descendant text, so a cell with several paragraphs
                    // comes back without separators.
                    current.Add(cells[i].Value);
                    
                   
                }
            }

            return result;
        }

        private static string GetContentXml(Stream fileStream)
        {
            var content = "";
            using (ZipInputStream zipStream = new ZipInputStream(fileStream))
            {

                ZipEntry theEntry;
                while ((theEntry = zipStream.GetNextEntry()) != null)
                {
                    // The scan stops at the first file entry named content.xml in any letter case,
                    // leaving the stream at that entry's data; if no entry matches, theEntry ends
                    // up null.
                    if (theEntry.IsFile)
                    {
                        if (theEntry.Name.ToLower() == "content.xml")
                        {
                            break;
                        }
                    }
                }

                if (theEntry == null || theEntry.Name.ToLower() != "content.xml")
                {
                    throw new Exception("Cannot find content.xml");
                }
                byte[] result = new byte[0];
                byte[] temp = new byte[2000];
                int bytesRead = 0;
                // Read gives only the current entry's decompressed bytes and returns 0 at its end;
                // result grows by exactly the bytes of each chunk read.
                while ((bytesRead = zipStream.Read(temp, 0, temp.Length)) != 0)
                {
                    var currentSize = result.Length;
                    Array.Resize(ref result, currentSize + bytesRead);
                    Array.Copy(temp, 0, result, currentSize, bytesRead);                   
                }
                content = Encoding.UTF8.GetString(result);
            }//close the zipStream
            return content;
        }     

    }
}
