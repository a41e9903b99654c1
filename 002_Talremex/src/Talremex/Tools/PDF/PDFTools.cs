/*
 * Builds PDF reports from an HTML report and the user's stored attachments. Pechkin renders the
 * HTML, and PdfSharp merges pages, turns images into pages and overlays pages. HTMLReport2PDF
 * renders the HTML with one placeholder page appended per attachment page, then draws each
 * converted attachment page over its placeholder. ReportAttachments2PDF instead joins only the
 * attachments into one file. Both find attachments as files in a "tat" folder beside the user's
 * "userdata.cb" whose names start with the comma-separated ids under the "att" key, and both pass
 * intermediate results through files derived from the output path, reopening them between steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Pechkin;

using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Web;
using Talremex.Database;
using System.Drawing.Text;


namespace Talremex.Tools.PDF
{
    /// <summary>
    /// Holds only static methods; calls share no state except the files they write next to the
    /// output path.
    /// </summary>
    public class PDFTools
    {
        /// <summary>
        /// Renders reportObj["html"] plus any attachments into one PDF at filepath. It returns the
        /// result of the HTML conversion, so attachments that fail to convert still allow a true
        /// result, while a failed conversion returns false and writes nothing to filepath.
        /// </summary>
        public static bool HTMLReport2PDF(Dictionary<string, object> reportObj, string filepath, FFUser.signInInfo sii)
        {
            int i = 0;
            // Path.ChangeExtension replaces only the last extension, so "out.pdf" gives
            // "out.attachments.pdf" and "out.summary.pdf"; both are deleted in the cleanup at the
            // end.
            string cAttachmentsPDF = Path.ChangeExtension(filepath, ".attachments.pdf");
            string cSummaryPDF = Path.ChangeExtension(filepath, ".summary.pdf");

            PdfSharp.Pdf.PdfDocument outputDocument=null;

            string html = "";
            // Turns a link of the form attachments/NAME into #NAME, which matches the anchor named
            // after the attachment's file name that is appended below, once HTML2PDF enables
            // internal links.
            html = reportObj["html"].ToString().Replace("attachments/", "#");

            int added = 0;
            int totalAdded = 0;

            // attFileName and attPageCount are parallel lists with one entry per matched file, in
            // the order the files were processed. A page count of 0 means the file produced no
            // pages.
            List<string> attFileName = new List<string>();
            List<int> attPageCount = new List<int>();

            if (reportObj.ContainsKey("att"))
            {
                string j = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");
                DirectoryInfo d2 = new FileInfo(j).Directory;
                // Attachments are read only when exactly one "tat" subfolder exists; otherwise the
                // report is rendered without them.
                DirectoryInfo[] di = d2.GetDirectories("tat");
                if (di.Length == 1)
                {
                    DirectoryInfo dd = di[0];
                    string[] att = reportObj["att"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string s in att)
                    {
                        // This is a prefix match, so an id "12" also matches "123.pdf", and each
                        // matching file is handled as a separate attachment.
                        FileInfo[] fi = dd.GetFiles(s + "*");
                        foreach (FileInfo f in fi)
                        {
                            // Pages build up through the file on disk. Once a document with pages
                            // exists, the saved attachments file is reopened for modification.
                            // Otherwise a new empty document is started.
                            if (outputDocument != null && File.Exists(cAttachmentsPDF))
                                outputDocument = PdfSharp.Pdf.IO.PdfReader.Open(cAttachmentsPDF, PdfDocumentOpenMode.Modify);
                            else
                                outputDocument = new PdfSharp.Pdf.PdfDocument();
                            // i holds the number of pages this file added. It stays 0 for skipped
                            // types and when an exception is thrown before it is set.
                            i = 0;

                            string fileExt = f.Extension.ToLower();
                            try
                            {
                                if (fileExt == ".pdf")
                                {
                                    PdfSharp.Pdf.PdfDocument inputDocument = PdfSharp.Pdf.IO.PdfReader.Open(f.FullName, PdfDocumentOpenMode.Import);

                                    // Iterate pages
                                    for (int idx = 0; idx < inputDocument.PageCount; idx++)
                                    {
                                        PdfSharp.Pdf.PdfPage page = inputDocument.Pages[idx];
                                        // Add the page and save it
                                        outputDocument.AddPage(page);
                                    }
                                    // The document is saved only when pages exist and is then
                                    // closed, which is why the next file reopens it from disk.
                                    if (inputDocument.PageCount > 0 && outputDocument.Pages.Count > 0)
                                      outputDocument.Save(cAttachmentsPDF);
                                    outputDocument.Close();
                                    i = inputDocument.PageCount;
                                }
                                else
                                {
                                    // HTML attachments are not converted. They are recorded with
                                    // zero pages and later marked as not converted.
                                    if ((fileExt == ".htm") || (fileExt == ".html"))
                                    {
                                    }
                                    else
                                    {
                                        if ((fileExt == ".bmp") ||
                                            (fileExt == ".jpg") ||
                                            (fileExt == ".jpeg") ||
                                            (fileExt == ".gif") ||
                                            (fileExt == ".tiff") ||
                                            (fileExt == ".png"))
                                        {
                                            try
                                            {
                                                PdfSharp.Pdf.PdfDocument img2pdfDoc = new PdfSharp.Pdf.PdfDocument();

                                                Image image = Image.FromFile(f.FullName);
                                                // Multi-frame images such as TIFF yield one page per
                                                // frame.
                                                int numberOfPages = image.GetFrameCount(FrameDimension.Page);
                                                for (int idx = 0; idx < numberOfPages; idx++)
                                                {
                                                    image.SelectActiveFrame(FrameDimension.Page, idx);
                                                    PdfSharp.Pdf.PdfPage page = new PdfSharp.Pdf.PdfPage();
                                                    page.Size = PageSize.A4;
                                                    // Image pixels are compared with page points to
                                                    // choose a scale. For example, 1190x842 px on A4
                                                    // (about 595x842 pt) gives widthScale 2 and
                                                    // heightScale about 1, so the image is halved to fit
                                                    // the width. An image smaller than the page in both
                                                    // directions is drawn unscaled at the top-left
                                                    // corner.
                                                    var widthScale = image.Width / (double)page.Width;
                                                    var heightScale = image.Height / (double)page.Height;
                                                    Image scaledImage = image;
                                                    if (widthScale > 1 && widthScale >= heightScale)
                                                        scaledImage = Images.GetScaledImage(image, 1 / widthScale);
                                                    else if (heightScale > 1 && heightScale > widthScale)
                                                        scaledImage = Images.GetScaledImage(image, 1 / heightScale);
                                                    // Each frame is re-encoded as PNG in memory so
                                                    // XImage can load it from the stream.
                                                    var pageImage = new MemoryStream();
                                                    scaledImage.Save(pageImage, ImageFormat.Png);
                                                    var bitmapImage = XImage.FromStream(pageImage);
                                                    img2pdfDoc.Pages.Add(page);
                                                    // to get graphics from pdf target new created page
                                                    XGraphics graph = XGraphics.FromPdfPage(img2pdfDoc.Pages[idx]);
                                                    graph.DrawImage(bitmapImage, 0, 0);
                                                }
                                                // --- free the system 
                                                image.Dispose();

                                                if (img2pdfDoc.Pages.Count > 0)
                                                {

                                                    // The image document is saved and reopened in Import
                                                    // mode, because PdfSharp copies pages into another
                                                    // document only from a document opened that way.
                                                    img2pdfDoc.Save(filepath + "img.pdf");
                                                    img2pdfDoc = PdfSharp.Pdf.IO.PdfReader.Open(filepath + "img.pdf", PdfDocumentOpenMode.Import);

                                                    // Iterate pages
                                                    for (int idx = 0; idx < img2pdfDoc.PageCount; idx++)
                                                    {
                                                        PdfSharp.Pdf.PdfPage page = img2pdfDoc.Pages[idx];
                                                        // Add the page and save it
                                                        outputDocument.AddPage(page);
                                                    }
                                                    if (img2pdfDoc.PageCount > 0 && outputDocument.Pages.Count > 0)
                                                        outputDocument.Save(cAttachmentsPDF);
                                                    outputDocument.Close();
                                                    i = img2pdfDoc.PageCount;
                                                    File.Delete(filepath + "img.pdf");
                                                }
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                            // Every matched file is recorded, including failed ones, so each one
                            // gets at least one placeholder page below.
                            added++;
                            attFileName.Add(f.Name);
                            attPageCount.Add(i);
                            totalAdded += i;

                            // A document left with no pages is dropped, so the next file starts a
                            // new document instead of reopening the attachments file.
                            if (outputDocument != null)
                                if (outputDocument.Pages.Count == 0)
                                    outputDocument = null;
                        }

                    }
                }
            }

            if (added > 0)
            {
                // totalAdded is recounted here as the number of placeholder pages. This can differ
                // from the converted page total when some attachments added no pages.
                totalAdded = 0;
                string toBeAdded = "";

                int attIndex = -1;
                foreach (string att in attFileName)
                {
                    attIndex++;
                    int pagesToAdd = attPageCount[attIndex];
                    bool notConverted = false;
                    // For example, page counts [3,0] give three placeholders for the first
                    // attachment and one for the second, four in all. The second placeholder's
                    // text says the attachment could not be converted.
                    if (pagesToAdd == 0)
                    {
                        pagesToAdd = 1;
                        notConverted = true;
                    }
                    for (int v = 0; v < pagesToAdd; v++)
                    {
                        // Each placeholder starts with a page-break div so that it begins a new
                        // page. The overlay step expects each placeholder to fill exactly one page
                        // at the end of the rendered document.
                        toBeAdded += "<div style='page-break-after:always'></div>";
                        string temp = (att + " pages: " + attPageCount[attIndex]);
                        if (notConverted)
                            temp += "   This attachment could not be converted and added to pdf.";
                        if (v == 0)
                            toBeAdded += "<div><a name=\"" + att + "\">" + temp + "</a></div>";
                        else
                            toBeAdded += "<div>" + temp + "</div>";
                        totalAdded++;
                    }

                }
                html += toBeAdded;
            }

            // The HTML goes to the summary file, which is reopened below so attachment pages can
            // be drawn onto it.
            bool converted = HTML2PDF(html, cSummaryPDF);
            if (converted)
            {
                if (added > 0)
                {
                    PdfSharp.Pdf.PdfDocument pdfSummaryDocument = PdfSharp.Pdf.IO.PdfReader.Open(cSummaryPDF, PdfDocumentOpenMode.Modify);
                    if (File.Exists(cAttachmentsPDF))
                        outputDocument = PdfSharp.Pdf.IO.PdfReader.Open(cAttachmentsPDF, PdfDocumentOpenMode.Import);
                    i = pdfSummaryDocument.PageCount;
                    // The placeholders are taken to be the last totalAdded pages. For example, a
                    // 10-page summary with 4 placeholders starts overlaying at index 6.
                    int idxAdded_FirstIndex = pdfSummaryDocument.PageCount - totalAdded;
                    int idxAdded = 0;
                    int idxPageAttachment = 0;
                    // Iterate pages
                    for (int idx = 0; idx < i; idx++)
                    {
                        PdfSharp.Pdf.PdfPage page = pdfSummaryDocument.Pages[idx];
                        if (idx >= idxAdded_FirstIndex)
                        {
                            // idxAdded walks through attPageCount, and each entry is used here as
                            // a countdown of the pages left for the current attachment.
                            if (attPageCount[idxAdded] > 0)
                            {
                                // XPdfForm page numbers start at 1. idxPageAttachment counts
                                // across all attachments because the attachments file holds their
                                // pages back to back, in the same order as the lists.
                                XPdfForm impPage = XPdfForm.FromFile(cAttachmentsPDF);
                                XGraphics graph = XGraphics.FromPdfPage(page);
                                XRect rect = new XRect(0, 0, page.Width, page.Height);
                                impPage.PageNumber = idxPageAttachment + 1;
                                // The attachment page is stretched over the whole placeholder page
                                // and drawn on top of the placeholder text.
                                graph.DrawImage(impPage, rect);
                                idxPageAttachment++;
                                graph.Dispose();
                            }
                            // For an unconverted attachment the count drops from 0 to -1, so the
                            // walk moves on after its single placeholder page. With [3,0], three
                            // pages get overlays and the fourth keeps only its text.
                            if (--attPageCount[idxAdded] <= 0)
                                idxAdded++;
                        }
                    }
                    pdfSummaryDocument.Save(filepath);
                    pdfSummaryDocument.Close();
                }
                else File.Copy(cSummaryPDF, filepath, true);
            }
            // Temporary files are removed, and any error here is ignored. The result depends only
            // on the HTML conversion.
            try
            {
                if (File.Exists(cAttachmentsPDF))
                    File.Delete(cAttachmentsPDF);
                if (File.Exists(cSummaryPDF))
                    File.Delete(cSummaryPDF);
                if (File.Exists(filepath + "img.pdf"))
                    File.Delete(filepath + "img.pdf");
            }
            catch
            {
            }
            return converted;
        }

        /// <summary>
        /// Joins only the attachments, without the HTML, into one PDF at filepath. It returns false
        /// without writing when there is no "att" key, and otherwise returns true when at least one
        /// page was added.
        /// </summary>
        public static bool ReportAttachments2PDF(Dictionary<string, object> reportObj, string filepath, FFUser.signInInfo sii)
        {
            int added = 0;

            // Only the ending "pdf" is checked, case-insensitively, so "report" becomes
            // "report.pdf".
            if (!(filepath.ToLower().EndsWith("pdf")))
                filepath += ".pdf";

            if (!reportObj.ContainsKey("att"))
                return false;

                string[] att = reportObj["att"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                

            PdfSharp.Pdf.PdfDocument outputDocument = null;
            foreach (string s in att)
            {
                // The "tat" folder is looked up again for each id. An id is skipped unless exactly
                // one such folder exists.
                string j = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");
                DirectoryInfo d2 = new FileInfo(j).Directory;
                DirectoryInfo[] di = d2.GetDirectories("tat");
                if (di.Length == 1)
                {
                    DirectoryInfo dd = di[0];
                    FileInfo[] fi = dd.GetFiles(s + "*");
                    foreach (FileInfo f in fi)
                    {
                        try
                        {
                            string fileExt = f.Extension.ToLower();
                            if (fileExt == ".pdf")
                            {
                                // The first PDF is copied whole to become the output file and is
                                // then opened for changes. Pages of later PDFs are imported and
                                // appended, and the file is saved and reopened after each one.
                                if (outputDocument == null)
                                {
                                    File.Copy(f.FullName, filepath, true);
                                    outputDocument = PdfSharp.Pdf.IO.PdfReader.Open(filepath, PdfDocumentOpenMode.Modify);
                                    added += outputDocument.PageCount;
                                }
                                else
                                {
                                    PdfSharp.Pdf.PdfDocument inputDocument = PdfSharp.Pdf.IO.PdfReader.Open(f.FullName, PdfDocumentOpenMode.Import);

                                    // Iterate pages
                                    for (int idx = 0, c = inputDocument.PageCount; idx < c; idx++)
                                    {
                                        PdfSharp.Pdf.PdfPage page = inputDocument.Pages[idx];
                                        // Add the page and save it
                                        outputDocument.AddPage(page);
                                        added++;
                                    }
                                    outputDocument.Save(filepath);
                                    outputDocument = PdfSharp.Pdf.IO.PdfReader.Open(filepath, PdfDocumentOpenMode.Modify); // PDFsharp 6 saves a document only once
                                }
                            }
                            else
                            {
                                // Non-PDF files are classified by a MIME type taken from the file
                                // name. Only image/ types are converted, and all other files are
                                // skipped without notice.
                                string mimeType = MimeMapping.GetMimeMapping(f.FullName);
                                if (mimeType.StartsWith("image/"))
                                {
                                    Image image = Image.FromFile(f.FullName);
                                    int numberOfPages = image.GetFrameCount(FrameDimension.Page);
                                    for (int idx = 0; idx < numberOfPages; idx++)
                                    {
                                        // Each frame gets its own one-page document, so Pages[0]
                                        // below is always this frame's page.
                                        PdfSharp.Pdf.PdfDocument img2pdfDoc = new PdfSharp.Pdf.PdfDocument();
                                        image.SelectActiveFrame(FrameDimension.Page, idx);
                                        PdfSharp.Pdf.PdfPage page = new PdfSharp.Pdf.PdfPage();
                                        page.Size = PageSize.A4;
                                        var widthScale = image.Width / (double)page.Width;
                                        var heightScale = image.Height / (double)page.Height;
                                        Image scaledImage = image;
                                        if (widthScale > 1 && widthScale >= heightScale)
                                            scaledImage = Images.GetScaledImage(image, 1 / widthScale);
                                        else if (heightScale > 1 && heightScale > widthScale)
                                            scaledImage = Images.GetScaledImage(image, 1 / heightScale);
                                        var pageImage = new MemoryStream();
                                        scaledImage.Save(pageImage, ImageFormat.Png);
                                        var bitmapImage = XImage.FromStream(pageImage);
                                        img2pdfDoc.Pages.Add(page);
                                        added++;
                                        // to get graphics from pdf target new created page
                                        XGraphics graph = XGraphics.FromPdfPage(img2pdfDoc.Pages[0]);
                                        graph.DrawImage(bitmapImage, 0, 0);

                                        if (img2pdfDoc.Pages.Count > 0)
                                        {
                                            if (outputDocument == null)
                                            {
                                                // If no PDF or earlier frame has been added yet,
                                                // this frame's document becomes the output file.
                                                outputDocument = img2pdfDoc;
                                                outputDocument.Save(filepath);
                                                outputDocument = PdfSharp.Pdf.IO.PdfReader.Open(filepath, PdfDocumentOpenMode.Modify); // PDFsharp 6 saves a document only once
                                            }
                                            else
                                            {
                                                img2pdfDoc.Save(filepath + "img.pdf");
                                                img2pdfDoc = PdfSharp.Pdf.IO.PdfReader.Open(filepath + "img.pdf", PdfDocumentOpenMode.Import);
                                                // The output is reopened from disk before the
                                                // frame's page is appended, and the temporary
                                                // "img.pdf" is deleted afterwards.
                                                outputDocument = PdfSharp.Pdf.IO.PdfReader.Open(filepath, PdfDocumentOpenMode.Modify);
                                                // From here added holds the imported page count
                                                // instead of a running total. Only whether it is
                                                // above zero is used at the end.
                                                added = img2pdfDoc.PageCount;

                                                // Iterate pages
                                                for (int idx2 = 0; idx2 < added; idx2++)
                                                {
                                                    PdfSharp.Pdf.PdfPage page2 = img2pdfDoc.Pages[idx2];
                                                    // Add the page and save it
                                                    outputDocument.AddPage(page2);
                                                }
                                                outputDocument.Save(filepath);
                                                outputDocument = PdfSharp.Pdf.IO.PdfReader.Open(filepath, PdfDocumentOpenMode.Modify); // PDFsharp 6 saves a document only once
                                                File.Delete(filepath + "img.pdf");
                                            }
                                        }

                                    }
                                    // --- free the system 
                                    image.Dispose();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file that throws is written to the debug output and skipped. Pages
                            // already added stay in the output.
                            System.Diagnostics.Debug.Print("ex [" + ex.Message + "]");
                        }
                    }
                }
            }

            // outputDocument is set whenever added is above zero, so the final save always has a
            // document to write.
            if (added > 0)
                outputDocument.Save(filepath);
            return added>0;
        }

        /// <summary>
        /// Renders html to a PDF at path and overwrites any existing file. Any exception during
        /// conversion or writing returns false. Enabling internal links turns "#name" hrefs into
        /// jumps to matching &lt;a name&gt; anchors, which HTMLReport2PDF relies on for its
        /// attachment placeholders.
        /// </summary>
        public static bool HTML2PDF(string html,string path)
        {
            try
            {
                GlobalConfig gc = new GlobalConfig();
                IPechkin p = new Pechkin.Synchronized.SynchronizedPechkin(gc);

                var oc = new ObjectConfig();
                oc.SetCreateExternalLinks(true);
                oc.SetCreateInternalLinks(true);

                // Pechkin returns the whole PDF as bytes, which are written in one call.
                byte[] pdf = p.Convert(oc, html);


                using (FileStream output = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    output.Write(pdf, 0, pdf.Length);
                }
            }
            catch(Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Converts a fixed local HTML file with default settings and no object config. It writes
        /// the result to a temporary path and opens Explorer with that file selected, returning
        /// false on any exception.
        /// </summary>
        public static bool testHTML2PDF()
        {
            try
            {
                GlobalConfig gc = new GlobalConfig();
                IPechkin p = new Pechkin.Synchronized.SynchronizedPechkin(gc);
                string html = File.ReadAllText(@"C:\Users\jdoe\Documents\Renvavik\rpt.htm");
                byte[] pdf = p.Convert(html);

                // The PDF is written to the temporary file name with ".pdf" appended.
                string temp = System.IO.Path.GetTempFileName() + ".pdf";

                using (FileStream output = new FileStream(temp, FileMode.Create, FileAccess.Write))
                {
                    output.Write(pdf, 0, pdf.Length);
                    System.Diagnostics.Process.Start("explorer.exe", @"/select," + temp);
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
