using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Windows.Forms;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System.Drawing;
using System.IO;
using System.Security;
using Google.Apis.Plus.v1;
using Google.Apis.Download;
using System.Reflection;
using Firebase.Storage;
using Talremex.Database;
using PdfSharp.Pdf;
using System.Management;

namespace Talremex.Tools.PDF
{
    public class PDFTools
    {
        /// <summary>
        /// Builds the report PDF at filepath from reportObj["html"], then overlays each attached
        /// PDF or image page onto a placeholder page added to the end of the summary. Always
        /// returns true, even when the HTML conversion fails.
        /// </summary>
        public static bool HTMLReport2PDF( Dictionary<string, object> reportObj, string filepath, FFUser.signInInfo sii)
        {
            int attcount = 0;
            // The attachment pages are gathered in this side file, and the summary is rendered to
            // the ".summary.pdf" file. Both are deleted at the end.
            string attfilenameaux = filepath.Replace(".pdf", ".attachments.pdf");
            string reportfilename = filepath.Replace(".pdf", ".summary.pdf");
            PdfSharp.Pdf.PdfDocument pdfdoc = null;
            string summaryhtml = "";
            // Turns attachment links into in-document anchors. Each one then points at the named
            // anchor written on that attachment's first placeholder page.
            summaryhtml = reportObj["html"].ToString().Replace("attachments/", "#");

            int attctrl1 = 0;
            int attpages = 0;
            List<string> attfnames1 = new List<string>();
            List<int> attnpages1 = new List<int>();
            // "att" is a comma-separated list of name prefixes. Each prefix can match several
            // files in the "tat" folder next to the user's data file.
            if (reportObj.ContainsKey("att"))
            {
                //prepare de attachments info 
                string userdatafile = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");
                DirectoryInfo fileInfo = new FileInfo(userdatafile).Directory;
                DirectoryInfo[] d1 = fileInfo.GetDirectories("tat");
                // Attachments are only read when exactly one "tat" folder exists. Otherwise the
                // report is built without them.
                if (d1.Length == 1)
                {
                    DirectoryInfo dinfo = d1[0];
                    string[] attfilenames = reportObj["att"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string attachmentname in attfilenames)
                    {
                        // Prefix match, so one name can pull in several files. They are added in
                        // the order GetFiles returns them.
                        FileInfo[] f1 = dinfo.GetFiles(attachmentname + "*");
                        int ctrl2 = 0;
                        foreach (FileInfo ff1 in f1)
                        {
                            // After the first file, pages are added by reopening the side file
                            // from disk, because each branch below closes pdfdoc once it has saved
                            // it.
                            if (pdfdoc!=null && File.Exists(attfilenameaux))
                            {                                                                
                                pdfdoc = PdfSharp.Pdf.IO.PdfReader.Open(attfilenameaux, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
                            }else
                            {                                                            
                                pdfdoc = new PdfDocument();
                            }
                            // Stays 0 for HTML files, unknown extensions and failed conversions.
                            // Such a file still gets one placeholder page and a "could not be
                            // converted" note.
                            attpages = 0;
                            string fex = ff1.Extension.ToLower();
                            try
                            {
                                if (fex == ".pdf")
                                {
                                    // Open the document to import pages from it.
                                    PdfSharp.Pdf.PdfDocument inputDocument = PdfSharp.Pdf.IO.PdfReader.Open(ff1.FullName, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);

                                    // Iterate pages
                                    int count = inputDocument.PageCount;
                                    for (int idx = 0; idx < count; idx++)
                                    {
                                        // Get the page from the external document...
                                        PdfSharp.Pdf.PdfPage page = inputDocument.Pages[idx];
                                        // ...and add it to the output document.
                                        pdfdoc.AddPage(page);
                                    }
                                    // Saves only when something was imported, so an empty input
                                    // PDF leaves the side file as it was.
                                    if (inputDocument.PageCount > 0 && pdfdoc.Pages.Count > 0)
                                    {
                                        pdfdoc.Save(attfilenameaux);
                                    }
                                    pdfdoc.Close();
                                    attpages = inputDocument.PageCount;
                                }
                                else if (fex == ".htm" || fex == ".html")
                                {
                                } else if (fex == ".bmp" || fex == ".jpg" || fex == ".jpeg" || fex == ".gif" || fex == ".tiff" || fex == ".png")
                                {
                                    try
                                    {
                                        PdfSharp.Pdf.PdfDocument imgPdf = new PdfSharp.Pdf.PdfDocument();
                                        Image img = Image.FromFile(ff1.FullName);
                                        // Multi-page images such as TIFF give one A4 page per
                                        // frame.
                                        int frameCount = img.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page);
                                        for (int i1 = 0; i1 < frameCount; i1++)
                                        {
                                            img.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Page, i1);
                                            PdfSharp.Pdf.PdfPage pdfpage = new PdfSharp.Pdf.PdfPage();
                                            pdfpage.Size = PdfSharp.PageSize.A4;
                                            // Pixel size compared with the A4 size in points.
                                            // Example: a 1190 px wide, 842 px high image on a 595
                                            // pt page gives ws = 2 and hs about 1, so it is scaled
                                            // by 0.5. A tie goes to width. Images that already fit
                                            // are not scaled.
                                            Double ws = (Double)img.Width / (Double)pdfpage.Width;
                                            Double hs = (Double)img.Height / (Double)pdfpage.Height;
                                            Image ix = img;
                                            if (ws > 1 && ws >= hs) ix = Images.GetScaledImage(img, 1 / ws); else
                                           if (hs > 1 && hs > ws) ix = Images.GetScaledImage(img, 1 / hs);

                                            // Re-encoded as PNG so that XImage gets one frame, the
                                            // one selected above.
                                            MemoryStream ms = new MemoryStream();
                                            ix.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                            PdfSharp.Drawing.XImage img2 = PdfSharp.Drawing.XImage.FromStream(ms);
                                            imgPdf.Pages.Add(pdfpage);                                            
                                            // Get an XGraphics object for drawing
                                            PdfSharp.Drawing.XGraphics gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(imgPdf.Pages[i1]);
                                            gfx.DrawImage(img2, 0, 0);                                            
                                        }
                                        img.Dispose();
                                        if (imgPdf.Pages.Count > 0)
                                        {                                            
                                            // Written to a temporary file and reopened in Import
                                            // mode, because AddPage takes pages from a document
                                            // opened for import.
                                            imgPdf.Save(filepath + "img.pdf");
                                            imgPdf = PdfSharp.Pdf.IO.PdfReader.Open(filepath + "img.pdf", PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);                                                                                        

                                            // Iterate pages
                                            int count = imgPdf.PageCount;
                                            for (int idx = 0; idx < count; idx++)
                                            {
                                                // Get the page from the external document...                                                
                                                PdfSharp.Pdf.PdfPage page = imgPdf.Pages[idx];
                                                // ...and add it to the output document.
                                                pdfdoc.AddPage(page);
                                            }
                                            if (imgPdf.PageCount > 0 && pdfdoc.Pages.Count > 0)
                                            {
                                                pdfdoc.Save(attfilenameaux);
                                            }
                                            pdfdoc.Close();
                                            attpages = imgPdf.PageCount;
                                            File.Delete(filepath + "img.pdf");
                                        }
                                    } 
                                    catch (Exception ex)
                                    {

                                    }

                                }
                                ctrl2++;                                
                            }
                            catch (Exception)
                            {
                                
                            }                            
                            // One entry per matched file, including failed ones. These lists later
                            // decide how many placeholder pages there are and where each overlay
                            // goes.
                            attctrl1++;
                            attfnames1.Add(ff1.Name);
                            attnpages1.Add(attpages);    
                            attcount += attpages;

                            // An empty document is dropped so that the next file starts a new one,
                            // rather than reopening a side file that may not exist.
                            if (pdfdoc != null && pdfdoc.Pages.Count == 0) pdfdoc = null;                            
                        }
                    }
                }
            }
            if (attctrl1 > 0)
            {
                // Recounted as the number of placeholder pages, which always comes to at least one
                // per attachment entry.
                attcount = 0;
                string attachments = "";
                int ictrl = -1;
                foreach (string attachment in attfnames1)
                {
                    ictrl++;
                    int ctrl11 = 0;
                    int limittodo = attnpages1[ictrl];
                    bool noattachementfile = false;
                    // A file that added no pages still takes one placeholder page, so the anchor
                    // and the note appear in the summary.
                    if (limittodo == 0)
                    {
                        limittodo = 1;
                        noattachementfile = true;
                    }

                    for (ctrl11 = 0; ctrl11 < limittodo; ctrl11++   )
                    {
                        // Every placeholder begins on a new page, so placeholder n lines up with
                        // attachment page n. Example: attachments of 2 and 0 pages give 3
                        // placeholder pages.
                        attachments += "<div style='page-break-after:always'></div>";
                        string mes = attachment + " pages: " + attnpages1[ictrl];
                        if (noattachementfile) mes += "   This attachment could not be converted and added to pdf.";
                        if (ctrl11 == 0)
                        {
                            // Only the first page of each attachment carries the anchor that the
                            // rewritten links point to.
                            attachments += "<div><a name=\"" + attachment + "\">" + mes + "</a></div>";
                        }
                        else
                        {
                            attachments += "<div>" + mes + "</div>";
                        }
                        attcount++;
                    }
                }
                summaryhtml += attachments;
            }
            var success = HTML2PDF(summaryhtml, reportfilename);
            if( success)
            {
                if ( attctrl1> 0 )
                {
                    PdfSharp.Pdf.PdfDocument spdf = PdfSharp.Pdf.IO.PdfReader.Open(reportfilename, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
                    pdfdoc = PdfSharp.Pdf.IO.PdfReader.Open(attfilenameaux, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                    attpages = spdf.PageCount;
                    // The placeholders are the last attcount pages of the rendered summary. This
                    // holds only if the HTML converter puts each break on exactly one page.
                    int pfrom = ( spdf.PageCount-attcount );
                    int ctrl = 0;
                    int pctrl = 0;
                    for ( int cpage=0; cpage < attpages; cpage++)
                    {
                        PdfSharp.Pdf.PdfPage pagenew = spdf.Pages[cpage];
                        // Summary pages before pfrom are left as they are.
                        if (cpage >= pfrom)
                        {
                            // Unconverted entries (0 pages) skip the overlay. The placeholder page
                            // still uses up one step of the counter below.
                            if (attnpages1[ctrl] > 0)
                            {
                                // Draws attachment page pctrl+1 from the side file, stretched to
                                // the full size of the placeholder page. pctrl only moves forward
                                // on real overlays, so it stays in step with the order pages were
                                // appended.
                                PdfSharp.Drawing.XPdfForm form = PdfSharp.Drawing.XPdfForm.FromFile(attfilenameaux);
                                PdfSharp.Drawing.XGraphics xgraphics = PdfSharp.Drawing.XGraphics.FromPdfPage(pagenew);
                                PdfSharp.Drawing.XRect xrect = new PdfSharp.Drawing.XRect(0, 0, pagenew.Width, pagenew.Height);
                                form.PageNumber = pctrl + 1;
                                xgraphics.DrawImage(form, xrect);
                                pctrl++;
                                xgraphics.Dispose();                                
                            }
                            attnpages1[ctrl]--;
                            // Moves to the next attachment once this one's pages, or its single
                            // placeholder, are used up.
                            if (attnpages1[ctrl] <= 0) ctrl++;
                        }
                    }
                    spdf.Save(filepath);
                    spdf.Close();

                }
                else
                {
                    // With no attachments the summary already is the final file, so it is moved
                    // into place.
                    System.IO.File.Move(reportfilename, filepath);
                }


            }
            // Best-effort cleanup. Failures to delete are ignored.
            try
            {
                if (File.Exists(attfilenameaux)) File.Delete(attfilenameaux);
                if (File.Exists(reportfilename)) File.Delete(reportfilename);
                if (File.Exists(filepath + "img.pdf")) File.Delete(filepath + "img.pdf");
            }
            catch { }

            return true;
        }

        /// <summary>
        /// Bundles the matched attachment files into one PDF at filepath, adding ".pdf" if it is
        /// missing. Returns false if "att" is absent or no page was counted.
        /// </summary>
        public static bool ReportAttachments2PDF(Dictionary<string, object> reportObj, string filepath, FFUser.signInInfo sii)
        {
            int attcount = 0;
            if(!filepath.ToLower().EndsWith("pdf") ) filepath += ".pdf";
            if (!reportObj.ContainsKey("att")) return false;
            string[] attfilenames = reportObj["att"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            PdfSharp.Pdf.PdfDocument pdfdoc = null;
            foreach (string attachmentname in attfilenames)
            {
                string userdatafile = Path.Combine(UsersData.getUserLocalDir(sii.encemail, true), "userdata.cb");
                DirectoryInfo fileInfo = new FileInfo(userdatafile).Directory;
                DirectoryInfo[] d1 = fileInfo.GetDirectories("tat");
                if (d1.Length == 1)
                {
                    DirectoryInfo dinfo = d1[0];
                    // Files are matched by prefix, as in HTMLReport2PDF. Any extension other than
                    // .pdf is tried as an image, and failures are swallowed per file.
                    FileInfo[] f1 = dinfo.GetFiles(attachmentname + "*");
                    foreach (FileInfo ff1 in f1)
                    {
                      try
                        {
                            if (ff1.Extension.ToLower() == ".pdf")
                            {
                                // Open the document to import pages from it.
                                PdfSharp.Pdf.PdfDocument inputDocument = PdfSharp.Pdf.IO.PdfReader.Open(ff1.FullName, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                                // Iterate pages
                                if (pdfdoc == null)
                                {
                                    pdfdoc = inputDocument;
                                    pdfdoc.Save(filepath);
                                }
                                else
                                {
                                    int count = inputDocument.PageCount;
                                    for (int idx = 0; idx < count; idx++)
                                    {
                                        // Get the page from the external document...
                                        PdfSharp.Pdf.PdfPage page = inputDocument.Pages[idx];
                                        // ...and add it to the output document.
                                        pdfdoc.AddPage(page);
                                        attcount++;
                                    }
                                    pdfdoc.Save(filepath);
                                }
                            }
                            else
                            {
                                Image img = Image.FromFile(ff1.FullName);
                                int frameCount = img.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page);
                                for (int i1 = 0; i1 < frameCount; i1++)
                                {
                                    // A new document per frame. Only the first one ever becomes
                                    // pdfdoc; later frames are merged in through a temporary file.
                                    PdfSharp.Pdf.PdfDocument imgPdf = new PdfSharp.Pdf.PdfDocument();
                                    img.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Page, i1);
                                    PdfSharp.Pdf.PdfPage pdfpage = new PdfSharp.Pdf.PdfPage();
                                    pdfpage.Size = PdfSharp.PageSize.A4;
                                    Double ws = (Double)img.Width / (Double)pdfpage.Width;
                                    Double hs= (Double)img.Height / (Double)pdfpage.Height;
                                    Image ix = img;                                    
                                    if (ws > 1 && ws >= hs) ix = Images.GetScaledImage(img, 1 / ws); else
                                   if (hs > 1 && hs > ws) ix = Images.GetScaledImage(img, 1 / hs);
                                    
                                    MemoryStream ms = new MemoryStream();
                                    ix.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                    PdfSharp.Drawing.XImage img2 = PdfSharp.Drawing.XImage.FromStream(ms);                                                                                                            
                                    imgPdf.Pages.Add(pdfpage);
                                    attcount++;

                                    // Get an XGraphics object for drawing
                                    PdfSharp.Drawing.XGraphics gfx = PdfSharp.Drawing.XGraphics.FromPdfPage(imgPdf.Pages[i1]);
                                    gfx.DrawImage(img2, 0, 0);

                                    if (imgPdf.PageCount > 0)
                                    {
                                        if (pdfdoc == null)
                                        {
                                            pdfdoc = imgPdf;
                                            pdfdoc.Save(filepath);
                                        }
                                        else
                                        {
                                            imgPdf.Save(filepath + "img.pdf");
                                            imgPdf = PdfSharp.Pdf.IO.PdfReader.Open(filepath + "img.pdf", PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                                            // Reopened from disk in Modify mode so that pages can
                                            // be added to what has been saved so far.
                                            pdfdoc = PdfSharp.Pdf.IO.PdfReader.Open(filepath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);

                                            // Iterate pages
                                            attcount = imgPdf.PageCount;
                                            for (int idx = 0; idx < attcount; idx++)
                                            {
                                                // Get the page from the external document...
                                                PdfSharp.Pdf.PdfPage page = imgPdf.Pages[idx];
                                                // ...and add it to the output document.
                                                pdfdoc.AddPage(page);
                                            }
                                            pdfdoc.Save(filepath);
                                            File.Delete(filepath + "img.pdf");
                                        }
                                    }
                                }                                                                
                                img.Dispose();
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            if (attcount > 0)
            {
                pdfdoc.Save(filepath);
            }
            return attcount > 0;
        }

        /// <summary>
        /// Renders HTML to a PDF file with Pechkin and overwrites any existing file at path.
        /// Returns false on any exception, which leaves no partial result reported as success.
        /// </summary>
        public static bool HTML2PDF( string html, string path)
        {
            try
            {

                // Initialize the document converter with a GlobalConfig instance
                var gc = new Pechkin.GlobalConfig();
                
                Pechkin.IPechkin pechkin = new Pechkin.Synchronized.SynchronizedPechkin(gc);

                // This object config is never passed to Convert, so the link settings have no
                // effect on the output.
                var documentConfig = new Pechkin.ObjectConfig();
                 documentConfig.SetCreateExternalLinks(true).SetCreateInternalLinks(true);                

                var pdfBuffer = pechkin.Convert(html);                
                using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    file.Write(pdfBuffer, 0, pdfBuffer.Length);
                }
            }catch(Exception ex)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Converts a fixed local file into a temp PDF and opens Explorer on the result.
        /// </summary>
        public static bool testHTML2PDF( )
        {
            try
            {
                // Initialize the document converter with a GlobalConfig instance
                var gc = new Pechkin.GlobalConfig();

                Pechkin.IPechkin pechkin = new Pechkin.Synchronized.SynchronizedPechkin(gc);
                var html = System.IO.File.ReadAllText("C:\\Users\\user\\Documents\\Renvavik\\rpt.htm");
                var pdfBuffer = pechkin.Convert(html);
                string path = System.IO.Path.GetTempFileName() + ".pdf";

                using (var file = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    file.Write(pdfBuffer, 0, pdfBuffer.Length);
                    System.Diagnostics.Process.Start("explorer.exe", @"/select," + path);
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }

    public partial class HTML2PDF_Native_Converter
    {
        private System.Windows.Forms.WebBrowser webBrowserForPrinting;
        private string pdfOutpath = "";
        private string inputHTML = "";
        /// <summary>
        /// Holds the HTML and the output path. Conversion starts only when HTML2PDF_Native is
        /// called.
        /// </summary>
        public HTML2PDF_Native_Converter(string html, string outpath)
        {
            pdfOutpath = outpath;
            inputHTML = html;
        }


        public bool HTML2PDF_Native()
        {
            webBrowserForPrinting = new System.Windows.Forms.WebBrowser();
            webBrowserForPrinting.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(PrintDocument);
            // Setting DocumentText loads the page asynchronously. PrintDocument runs on
            // DocumentCompleted, after this method has already returned true.
            webBrowserForPrinting.DocumentText = inputHTML;
            return true;
        }

        private void IE_OnPrintTemplateInstantiation(object pDisp)
        {
            Console.WriteLine("Printing started.");
        }

        private void IE_OnPrintTemplateTeardown(object pDisp)
        {
            Console.WriteLine("Printing ended.");

            // pDisp is the browser that ran the print template. The hosting WinForms control is
            // found through it and disposed once printing has finished.
            SHDocVw.IWebBrowser2 webBrowser = pDisp as SHDocVw.IWebBrowser2;
            WebBrowser ctlWebBrowser = (WebBrowser)webBrowser.GetProperty("WebBrowserControl");
            ctlWebBrowser.Dispose();
        }

        /// <summary>
        /// Returns the name of the default installed printer, or an empty string if none is marked
        /// as default.
        /// </summary>
        private string GetDefaultPrinter()
        {
            var settings = new System.Drawing.Printing.PrinterSettings();

            foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                settings.PrinterName = printer;
                if (settings.IsDefaultPrinter)
                    return printer;
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses WMI to make the first printer whose name matches, ignoring case, the default.
        /// Returns false if no name matches.
        /// </summary>
        public static bool SetDefaultPrinter(string defaultPrinterName)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
            using (ManagementObjectCollection printers = searcher.Get())
            using (IEnumerator<ManagementObject> enumerator = printers.OfType<ManagementObject>().GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    using (ManagementObject printer = enumerator.Current)
                    {
                        if (string.Compare(printer["Name"].ToString(), defaultPrinterName, true) == 0)
                        {
                            printer.InvokeMethod("SetDefaultPrinter", null, null);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Prefers a printer whose name contains "Microsoft Print to PDF". Otherwise it takes the
        /// last installed printer with "pdf" in its name, or an empty string if there is none.
        /// </summary>
        public static string GetPDFPrinterName()
        {
            var name = "";
            var settings = new System.Drawing.Printing.PrinterSettings();

            foreach (var printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
            {
                if (printer.ToString().Contains("Microsoft Print to PDF"))
                {
                    name = printer.ToString();
                    break;
                }
                else
                {
                    if (printer.ToString().ToLower().Contains("pdf"))
                    {
                        name = printer.ToString();
                    }
                }

            }
            return name;
        }

        /// <summary>
        /// Saved registry values, keyed by the printer's key path, used later by
        /// restorePrinterRegister.
        /// </summary>
        Dictionary<string, printerRegVal> printerDefaultValues = new Dictionary<string, printerRegVal>();
        /// <summary>
        /// Writes one value under the printer's key in HKLM. Write access there normally needs
        /// administrator rights.
        /// </summary>
        private void changePrinterRegisterValue(string printername, string name, object value, Microsoft.Win32.RegistryValueKind valuekind, bool backup = true)
        {
            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine;
            string filepath = @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printername;
            rk = rk.OpenSubKey(filepath, true);
            if (backup)
            {
                var oldvalue = rk.GetValue(name);
                printerRegVal rv = new printerRegVal();
                rv.printername = printername;
                rv.name = name;
                // If there was no previous value, the new one is recorded instead, so a restore
                // writes it back unchanged.
                rv.value = oldvalue ?? value;
                rv.valuekind = valuekind;
                // One entry per key path, so backing up a second value of the same printer
                // replaces the first backup.
                printerDefaultValues[filepath] = rv;
            }
            rk.SetValue(name, value, valuekind);
            rk.Close();
        }

        private void restorePrinterRegister()
        {
            foreach (var rvp in printerDefaultValues)
            {
                var rv1 = rvp.Value;
                // backup is false so that writing the old values back does not change the
                // dictionary while it is being iterated.
                changePrinterRegisterValue(rv1.printername, rv1.name, rv1.value, rv1.valuekind, false);
            }
            printerDefaultValues.Clear();
        }

        public class printerRegVal
        {
            public string printername;
            public string name;
            public object value;
            public Microsoft.Win32.RegistryValueKind valuekind;
        }

    }

    /// <summary>
    /// Gets text from the strings shown by the Tj and TJ operators only. Positioning, fonts and
    /// encodings are ignored.
    /// </summary>
    public static class PdfTextExtractor
    {
        /// <summary>
        /// Pages are separated by a newline, and each shown string is followed by a space.
        /// </summary>
        public static string GetText(string pdfFileName)
        {
            using (PdfSharp.Pdf.PdfDocument doc = PdfSharp.Pdf.IO.PdfReader.Open(pdfFileName, PdfSharp.Pdf.IO.PdfDocumentOpenMode.ReadOnly))
            {
                StringBuilder text = new StringBuilder();
                foreach (PdfSharp.Pdf.PdfPage page in doc.Pages)
                {
                    var content = PdfSharp.Pdf.Content.ContentReader.ReadContent(page);
                    ExtractText(content, text);
                    text.AppendLine();
                }

                return text.ToString();
            }
        }

        /// <summary>
        /// Lazy version of the walk below that yields the raw string values. Operands of any other
        /// operator are skipped.
        /// </summary>
        public static IEnumerable<string> ExtractText(this PdfSharp.Pdf.Content.Objects.CObject cObject)
        {
            // Operator keywords, basic commands of the content language.  e.g. TJ
            if (cObject is PdfSharp.Pdf.Content.Objects.COperator)
            {
                PdfSharp.Pdf.Content.Objects.COperator cOperator = cObject as PdfSharp.Pdf.Content.Objects.COperator;

                if (cOperator.OpCode.Name == PdfSharp.Pdf.Content.Objects.OpCodeName.Tj.ToString() ||
                    cOperator.OpCode.Name == PdfSharp.Pdf.Content.Objects.OpCodeName.TJ.ToString())
                {
                    foreach (var cOperand in cOperator.Operands)
                    {
                        foreach (var item in ExtractText(cOperand))
                            yield return item;
                    }
                }
            }
            // A series of CObject's together
            else if (cObject is PdfSharp.Pdf.Content.Objects.CSequence)
            {
                var cSequence = cObject as PdfSharp.Pdf.Content.Objects.CSequence;
                foreach (var cObj in cSequence)
                {
                    foreach (var item in ExtractText(cObj))
                        yield return item;
                }
            }
            // A string in the text that needs to be parsed out
            else if (cObject is PdfSharp.Pdf.Content.Objects.CString)
            {
                var cString = cObject as PdfSharp.Pdf.Content.Objects.CString;
                yield return cString.Value;
            }
        }

        /// <summary>
        /// Dispatches on the runtime type. Any content object type not listed here throws.
        /// </summary>
        private static void ExtractText(PdfSharp.Pdf.Content.Objects.CObject obj, StringBuilder target)
        {
            if (obj is PdfSharp.Pdf.Content.Objects.CArray) ExtractText((PdfSharp.Pdf.Content.Objects.CArray)obj, target);
            else
                if (obj is PdfSharp.Pdf.Content.Objects.CComment) ExtractText((PdfSharp.Pdf.Content.Objects.CComment)obj, target);
            else
                if (obj is PdfSharp.Pdf.Content.Objects.CInteger) ExtractText((PdfSharp.Pdf.Content.Objects.CInteger)obj, target);
            else
                if (obj is PdfSharp.Pdf.Content.Objects.CName) ExtractText((PdfSharp.Pdf.Content.Objects.CName)obj, target);
            else
                if (obj is PdfSharp.Pdf.Content.Objects.CNumber) ExtractText((PdfSharp.Pdf.Content.Objects.CNumber)obj, target);
            else
                if (obj is PdfSharp.Pdf.Content.Objects.COperator) ExtractText((PdfSharp.Pdf.Content.Objects.COperator)obj, target);
            else
                if (obj is PdfSharp.Pdf.Content.Objects.CReal) ExtractText((PdfSharp.Pdf.Content.Objects.CReal)obj, target);
            else
                if (obj is PdfSharp.Pdf.Content.Objects.CSequence) ExtractText((PdfSharp.Pdf.Content.Objects.CSequence)obj, target);
            else
                if (obj is PdfSharp.Pdf.Content.Objects.CString) ExtractText((PdfSharp.Pdf.Content.Objects.CString)obj, target);
            else
                throw new NotImplementedException(obj.GetType().AssemblyQualifiedName);
        }
        private static void ExtractText(PdfSharp.Pdf.Content.Objects.CArray obj, StringBuilder target)
        {
            foreach (var item in obj)
            {
                ExtractText(item, target);
            }
        }
        private static void ExtractText(PdfSharp.Pdf.Content.Objects.CComment obj, StringBuilder target)
        {

        }
        private static void ExtractText(PdfSharp.Pdf.Content.Objects.CInteger obj, StringBuilder target)
        {

        }
        private static void ExtractText(PdfSharp.Pdf.Content.Objects.CName obj, StringBuilder target)
        {

        }
        private static void ExtractText(PdfSharp.Pdf.Content.Objects.CNumber obj, StringBuilder target)
        {

        }
        private static void ExtractText(PdfSharp.Pdf.Content.Objects.COperator obj, StringBuilder target)
        {
            // TJ operands are arrays that mix strings with number kerning. The numbers add
            // nothing, and only the strings are appended.
            if (obj.OpCode.OpCodeName == PdfSharp.Pdf.Content.Objects.OpCodeName.Tj || obj.OpCode.OpCodeName == PdfSharp.Pdf.Content.Objects.OpCodeName.TJ)
            {
                foreach (var item in obj.Operands)
                    ExtractText(item, target);

                target.Append(" ");
            }
        }
        private static void ExtractText(PdfSharp.Pdf.Content.Objects.CReal obj, StringBuilder target)
        {

        }
        private static void ExtractText(PdfSharp.Pdf.Content.Objects.CSequence obj, StringBuilder target)
        {
            foreach (var item in obj)
                ExtractText(item, target);
        }
        private static void ExtractText(PdfSharp.Pdf.Content.Objects.CString obj, StringBuilder target)
        {
            target.Append(obj.Value);
        }
    }
}
