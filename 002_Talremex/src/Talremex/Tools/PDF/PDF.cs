/*
 * Converts HTML to PDF by printing it, and reads text back out of PDF files.
 * HTML2PDF_Native_Converter loads the HTML into a WinForms WebBrowser. Once the document
 * completes, PrintDocument picks an installed printer with pdf in its name and overwrites its
 * registry Port value with the output path. It then makes that printer the default, prints, and in
 * a finally block puts back the saved registry values and the previous default. The backups live
 * in printerDefaultValues between changePrinterRegisterValue and restorePrinterRegister.
 * PdfTextExtractor opens a PDF with PdfSharp, walks each page's content objects and keeps the
 * strings shown by Tj and TJ operators.
 */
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
using Google.Apis.Download;
using System.Reflection;
using Firebase.Storage;
using Talremex.Database;
using PdfSharp.Pdf;
using System.Management;

namespace Talremex.Tools.PDF
{
    public partial class HTML2PDF_Native_Converter
    {
        private System.Windows.Forms.WebBrowser webBrowserForPrinting;
        private string pdfOutpath = "";
        private string inputHTML = "";
        /// <summary>
        /// Only stores the HTML and output path; nothing is loaded or printed until HTML2PDF_Native
        /// is called.
        /// </summary>
        public HTML2PDF_Native_Converter(string html, string outpath)
        {
            pdfOutpath = outpath;
            inputHTML = html;
        }


        /// <summary>
        /// The handler is attached before DocumentText is set, so it is in place when loading
        /// starts. Loading is asynchronous, so true is returned before any printing happens.
        /// </summary>
        public bool HTML2PDF_Native()
        {
            webBrowserForPrinting = new System.Windows.Forms.WebBrowser();
            webBrowserForPrinting.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(PrintDocument);
            webBrowserForPrinting.DocumentText = inputHTML;
            return true;
        }

        /// <summary>
        /// Prints the loaded page on the PDF printer, with its port pointed at pdfOutpath, then puts
        /// the printer's port and the default printer back.
        /// </summary>
        private void PrintDocument(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            string pdfPrinter = GetPDFPrinterName();
            // No printer name containing pdf was found, so neither the registry nor the default
            // printer is touched and nothing is printed.
            if (pdfPrinter == "")
                return;
            string defaultPrinter = GetDefaultPrinter();
            // The old Port value is backed up before pdfOutpath is written over it, so the finally
            // block can put it back.
            changePrinterRegisterValue(pdfPrinter, "Port", pdfOutpath, Microsoft.Win32.RegistryValueKind.String);
            SetDefaultPrinter(pdfPrinter);
            try
            {
                ((System.Windows.Forms.WebBrowser)sender).Print();
            }
            finally
            {
                // Runs even when Print throws. An empty defaultPrinter means none was found as
                // default, so there is nothing to switch back to.
                restorePrinterRegister();
                if (defaultPrinter != "")
                    SetDefaultPrinter(defaultPrinter);
            }
        }

        private void IE_OnPrintTemplateInstantiation(object pDisp)
        {
            Console.WriteLine("Printing started.");
        }

        /// <summary>
        /// Gets the browser the print template belongs to, reads its WebBrowserControl property to
        /// reach the WinForms control, and disposes that control once printing ends.
        /// </summary>
        private void IE_OnPrintTemplateTeardown(object pDisp)
        {
            Console.WriteLine("Printing ended.");

            SHDocVw.IWebBrowser2 webBrowser = pDisp as SHDocVw.IWebBrowser2;
            WebBrowser ctlWebBrowser = (WebBrowser)webBrowser.GetProperty("WebBrowserControl");
            ctlWebBrowser.Dispose();
        }

        /// <summary>
        /// Reuses one PrinterSettings, pointing it at each installed printer in turn until
        /// IsDefaultPrinter is true; returns empty when no printer is the default.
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
        /// Looks printers up through the WMI Win32_Printer class and calls its SetDefaultPrinter
        /// method on the first one whose name matches, ignoring case. Returns false when none
        /// matches; PrintDocument ignores the result.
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
        /// A printer whose name contains "Microsoft Print to PDF" (case-sensitive) wins at once.
        /// Otherwise the last installed printer with pdf anywhere in its lower-cased name is kept.
        /// With only "Foo PDF" and "Bar pdf writer" installed, the result is "Bar pdf writer"; with
        /// none, it is empty.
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
        /// Saved registry values, keyed by the printer's key path and value name, used later by
        /// restorePrinterRegister.
        /// </summary>
        Dictionary<string, printerRegVal> printerDefaultValues = new Dictionary<string, printerRegVal>();
        /// <summary>
        /// Opens the printer's key under HKEY_LOCAL_MACHINE for writing, so the process needs write
        /// access there. With backup set, the current value is saved first. When the value does not
        /// exist yet, the new value itself is saved, so restoring writes it again rather than
        /// removing it.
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
                rv.value = oldvalue ?? value;
                rv.valuekind = valuekind;
                // One entry per key path and value name, so a later backup of the same value
                // replaces the earlier one.
                printerDefaultValues[filepath + "\\" + name] = rv;
            }
            rk.SetValue(name, value, valuekind);
            rk.Close();
        }

        /// <summary>
        /// Passing backup false writes each saved value without recording it again, so the
        /// dictionary is not changed while it is being enumerated. Clearing afterwards leaves
        /// nothing behind for the next print to restore.
        /// </summary>
        private void restorePrinterRegister()
        {
            foreach (var rvp in printerDefaultValues)
            {
                var rv1 = rvp.Value;
                changePrinterRegisterValue(rv1.printername, rv1.name, rv1.value, rv1.valuekind, false);
            }
            printerDefaultValues.Clear();
        }

        /// <summary>
        /// One saved registry value: the printer it belongs to, the value name, the data and its
        /// registry kind, which is enough for changePrinterRegisterValue to write it back.
        /// </summary>
        public class printerRegVal
        {
            public string printername;
            public string name;
            public object value;
            public Microsoft.Win32.RegistryValueKind valuekind;
        }

    }

    public static class PdfTextExtractor
    {
        /// <summary>
        /// Opens the file read-only, parses each page's content stream into objects and appends the
        /// text they show. A line break follows each page, so page n's text ends at the nth
        /// newline.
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
        /// Lazy extension variant that yields each string operand of a Tj or TJ operator, recursing
        /// through sequences. Operators are matched by comparing opcode names as strings.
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
        /// Dispatches on the runtime type to the matching overload below; each cast selects that
        /// overload at compile time. An object of any other type throws NotImplementedException
        /// naming its type.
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
        /// <summary>
        /// Arrays are walked item by item; a TJ operand is such an array, holding strings mixed
        /// with spacing numbers.
        /// </summary>
        private static void ExtractText(PdfSharp.Pdf.Content.Objects.CArray obj, StringBuilder target)
        {
            foreach (var item in obj)
            {
                ExtractText(item, target);
            }
        }
        /// <summary>
        /// Comments, integers, names, numbers and reals add no text, so spacing numbers inside a TJ
        /// array are dropped: [(Hel) -20 (lo)] TJ yields "Hello ".
        /// </summary>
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
        /// <summary>
        /// Only Tj and TJ contribute. Their operands are appended, followed by one space, so
        /// consecutive text runs stay apart. Any other operator is skipped along with its operands.
        /// </summary>
        private static void ExtractText(PdfSharp.Pdf.Content.Objects.COperator obj, StringBuilder target)
        {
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
        /// <summary>
        /// A page's parsed content arrives as a sequence, so each page's walk starts here and
        /// recurses through nested objects.
        /// </summary>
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
