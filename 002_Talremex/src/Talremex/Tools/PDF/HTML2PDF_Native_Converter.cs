    /*
     * Loads an HTML string into an offscreen WebBrowser control and passes the finished page to
     * PrintDocument for printing. It also holds printer helpers: finding the default printer
     * through PrinterSettings, setting a new default through the WMI Win32_Printer class, and
     * picking a PDF printer by name. Per-printer values under the local machine Printers registry
     * key can be changed with a backup kept in printerDefaultValues. restorePrinterRegister writes
     * those backups back and then empties the dictionary.
     */
    using System;
    using System.Drawing.Printing;
    using System.Management;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using Microsoft.JScript;
    using SHDocVw;
    using mshtml;

    namespace Talremex.Tools.PDF
    {
        public partial class HTML2PDF_Native_Converter
        {
            /// <summary>
            /// One saved registry value, with the printer, value name and kind needed to write it
            /// back.
            /// </summary>
            public class printerRegVal
            {
                public string printername;
                public string name;
                public object value;
                public RegistryValueKind valuekind;
            }

            private WebBrowser webBrowserForPrinting;

            private string pdfOutpath = "";
            private string inputHTML = "";

            /// <summary>
            /// Filled by changePrinterRegisterValue when backup is true and emptied by
            /// restorePrinterRegister.
            /// </summary>
            private System.Collections.Generic.Dictionary<string, printerRegVal> printerDefaultValues = new System.Collections.Generic.Dictionary<string, printerRegVal>();

            public HTML2PDF_Native_Converter(string html, string outpath)
            {
                this.pdfOutpath = outpath;
                this.inputHTML = html;
            }

            /// <summary>
            /// Returns true once the text is assigned. Loading and printing happen later in the
            /// DocumentCompleted handler, so true does not mean a PDF was written.
            /// </summary>
            public bool HTML2PDF_Native()
            {
                this.webBrowserForPrinting = new WebBrowser();

                // The handler is attached before DocumentText is set, so it is already in place
                // when loading starts.
                this.webBrowserForPrinting.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(this.PrintDocument);

                webBrowserForPrinting.DocumentText = this.inputHTML;

                return true;
            }

            private void IE_OnPrintTemplateInstantiation(object pDisp)
            {
                Console.WriteLine("Printing started.");
            }

            private void IE_OnPrintTemplateTeardown(object pDisp)
            {
                Console.WriteLine("Printing ended.");

                // Gets the WebBrowser control back from the print template's browser and disposes
                // it, releasing the control created in HTML2PDF_Native.
                IWebBrowser2 ie = (pDisp as IWebBrowser2);
                WebBrowser web = (WebBrowser)ie.GetProperty("WebBrowserControl");
                web.Dispose();
            }

            /// <summary>
            /// Reuses one PrinterSettings, setting PrinterName to each installed printer until
            /// IsDefaultPrinter holds. Returns an empty string when no printer is the default.
            /// </summary>
            private string GetDefaultPrinter()
            {
                var settings = new PrinterSettings();
                foreach (string printer in PrinterSettings.InstalledPrinters)
                {
                    settings.PrinterName = printer;
                    if (settings.IsDefaultPrinter)
                    {
                        return printer;
                    }
                }

                return string.Empty;
            }

            public static bool SetDefaultPrinter(string defaultPrinterName)
            {
                //collect all pronters on this computer
                bool res = false;

                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Printer"))
                {
                    using (ManagementObjectCollection printers = searcher.Get())
                    {
                        foreach (ManagementObject printer in printers)
                        {
                            // The name match ignores case, and only the first match is made the
                            // default.
                            if (String.Compare(printer["Name"].ToString(), defaultPrinterName, true) == 0)
                            {
                                res = true;
                                //set selected printer as default!!
                                printer.InvokeMethod("SetDefaultPrinter", null, null);
                                break;
                            }
                        }
                    }
                }
                return res;
            }

            /// <summary>
            /// A name containing "Microsoft Print to PDF" wins at once. Otherwise the last name
            /// containing "pdf" in any case is kept: for "A PDF" then "B pdf writer", the result is
            /// "B pdf writer". Returns empty when no name matches.
            /// </summary>
            public static string GetPDFPrinterName()
            {
                string ret = "";
                var settings = new PrinterSettings();
                foreach (string printer in PrinterSettings.InstalledPrinters)
                {
                    if (printer.Contains("Microsoft Print to PDF"))
                    {
                        ret = printer;
                        break;
                    }
                    else if (printer.ToLower().Contains("pdf"))
                    {
                        ret = printer;
                    }
                }

                return ret;
            }

            private void changePrinterRegisterValue(string printername, string name, object value, RegistryValueKind valuekind, bool backup = true)
            {
                RegistryKey key = Registry.LocalMachine;

                string keyname = "SYSTEM\\CurrentControlSet\\Control\\Print\\Printers\\" + printername;

                // Opened writable under HKEY_LOCAL_MACHINE, so the process needs rights to write
                // there.
                key = key.OpenSubKey(keyname, true);

                if (backup)
                {
                    //original value
                    object originalValue = key.GetValue(name);

                    var val = new printerRegVal();
                    val.printername = printername;
                    val.name = name;
                    // If the value did not exist, the new value is stored as the backup, so
                    // restoring writes that value rather than removing it.
                    val.value = originalValue ?? value;
                    val.valuekind = valuekind;

                    // Keyed by printer key path and value name, so a later backed-up change to the
                    // same value replaces the earlier entry.
                    printerDefaultValues[keyname + "\\" + name] = val;
                }

                //new value
                key.SetValue(name, value, valuekind);

                key.Close();
            }

            private void restorePrinterRegister()
            {
                foreach (var kvp in printerDefaultValues)
                {
                    var value = kvp.Value;
                    // backup is false here, so no entries are added to the dictionary while it is
                    // being enumerated.
                    changePrinterRegisterValue(value.printername, value.name, value.value, value.valuekind, false);
                }

                printerDefaultValues.Clear();
            }

        }
    }
