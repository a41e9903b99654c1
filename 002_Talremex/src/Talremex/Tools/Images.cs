/*
 * Captures a web browser control's page as an image and converts images to and from Base64 text.
 * getHTMLScreenShot scrolls the hosted document one viewport at a time and renders the browser's
 * first child window into a viewport-sized bitmap with PrintWindow. It then draws each tile into a
 * page-sized bitmap at the scroll offset the document reports. The nested ImageToString class
 * turns an Image into Base64 or an inline HTML image tag and back, and GetScaledImage resizes an
 * image by a factor.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;

using Microsoft.Win32;
using Talremex.DataExtraction.Web;
using mshtml;
using SHDocVw;
using Talremex.DataExtraction;

namespace Talremex.Tools
{
    public class Images
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr next, string sClassName, IntPtr sWindowTitle);

        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = true)]
        public static extern IntPtr GetWindow(IntPtr hWnd, int uCmd);
        /// <summary>
        /// GetWindow command values; getHTMLScreenShot uses GW_CHILD to get the first child of the
        /// browser window, which is the window it captures.
        /// </summary>
        public const int GW_HWNDNEXT = 2;
        public const int GW_CHILD = 5;


        [System.Runtime.InteropServices.DllImport("user32.Dll")]
        public static extern void GetClassName(int h, System.Text.StringBuilder s, int nMaxCount);

        [DllImport("user32.dll")]
        static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);


        public static Image GetScaledImage(Image origonalImage, double scale)
        {
            // The casts truncate, so a 101-pixel width at scale 0.5 gives 50; a scale that yields
            // zero width or height makes the Bitmap constructor throw.
            Image fullsizeImage = new Bitmap(origonalImage,  (int)(origonalImage.Width * scale), (int)(origonalImage.Height * scale));
            return fullsizeImage;
        }
        /// <summary>
        /// Returns null when the document or its body is missing or when any step throws; with
        /// fullscreen false it returns only the first tile captured.
        /// </summary>
        public static Image getHTMLScreenShot(Talremex.DataExtraction.Web.FFBrowser browser, bool fullscreen = true)
        {
            try
            {


                SHDocVw.WebBrowser wb = (SHDocVw.WebBrowser)browser.ActiveXInstance;

                IHTMLDocument2 doc = (IHTMLDocument2)wb.Document; 

                if (doc == null || doc.body == null)
                {
                    return null;

                }

                // Turns on the body's scrollbars so that setting scrollTop and scrollLeft below
                // moves the view.
                doc.body.setAttribute("scroll", "yes", 0);
                int height = (int)(doc.body.getAttribute("scrollHeight", 0));
                int width = (int)(doc.body.getAttribute("scrollWidth", 0));
                var clientheight = (int)(doc.body.getAttribute("clientHeight", 0));
                var clientwidth = (int)(doc.body.getAttribute("clientWidth", 0));
                // bmp receives one viewport-sized capture at a time, and bmp2 is the page-sized
                // canvas that the tiles are drawn onto.
                Bitmap bmp = new Bitmap(clientwidth, clientheight, System.Drawing.Imaging.PixelFormat.Format16bppRgb555);
                Bitmap bmp2 = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format16bppRgb555);
                Graphics graphics = Graphics.FromImage(bmp2);
                Graphics tosave = null;
                IntPtr hdcBitmap;
                Image image = null;
                int top = 0;
                int left = 0;
                int y = 0;
                var hw = browser.Handle;
                var intPtr = hw.ToInt32();

                var intPtr2 = hw;


                intPtr2 = GetWindow(intPtr2, GW_CHILD);


                var classText = new System.Text.StringBuilder(256);


                // Counts rows of tiles that overlap by 5 pixels: with height 1000 and clientHeight
                // 405 the step is 400, the loop stops at y = 3, and the decrement leaves 2, the
                // last row index (offsets 0, 400, 800).
                for (; y * (clientheight - 5) < height; y++)
                {
                    doc.body.setAttribute("scrollTop", (clientheight - 5) * y, 0);
                }
                y--;
                int x;
                for (x = 0; x * (clientwidth - 5) < width; x++)
                {
                    doc.body.setAttribute("scrollLeft", (clientwidth - 5) * x, 0);
                    left = (int)(doc.body.getAttribute("scrollLeft", 0));
                    // Rows are captured from the bottom row up to the top row within each column.
                    for (int i = y; i >= 0; i--)
                    {
                        tosave = Graphics.FromImage(bmp);
                        hdcBitmap = tosave.GetHdc();
                        doc.body.setAttribute("scrollTop", (clientheight - 5) * i, 0);

                        // The offset is read back because the browser clamps it; asking for 800 on
                        // a 1000-pixel page with a 405-pixel view gives 595, so the tile is drawn
                        // where it actually sits.
                        top = (int)(doc.body.getAttribute("scrollTop", 0));

                        // Renders the child window into bmp through its device context, which must
                        // be released before bmp is read.
                        PrintWindow(intPtr2, hdcBitmap,0u);
                        tosave.ReleaseHdc(hdcBitmap);
                        tosave.Flush();

                        if (image != null)
                        {
                            image.Dispose();
                        }
                        // Copies the capture into a GDI bitmap and back into a managed Image,
                        // deleting the GDI handle so one is not left behind per tile.
                        IntPtr hbmp = bmp.GetHbitmap();
                        image = Image.FromHbitmap(hbmp);
                        DeleteObject(hbmp);
                        // The clip restricts drawing to this tile's rectangle on the canvas.
                        graphics.Clip = new Region(new Rectangle(left, top, clientwidth, clientheight));
                        graphics.DrawImage(image, left, top, clientwidth, clientheight);
                      
                        
                        if (!fullscreen)
                        {
                            return image;
                        }
                    
                      

                    }

                }
                return bmp2;
            }
            catch(Exception e)
            {
                return null;
            }
        }


        public class ImageToString
        {
            public static String GetStringFromImage(Image image)
            {
                if (image != null)
                {
                    ImageConverter converter = new ImageConverter();
                    byte[] arr = (byte[])converter.ConvertTo(image, typeof(byte[]));
                    // InsertLineBreaks splits the Base64 text into lines of 76 characters.
                    return Convert.ToBase64String(arr, Base64FormattingOptions.InsertLineBreaks);
                }
                return null;

            }

            public static String getImageInlineHtml(Image image)
            {
                if (image == null || image.Size.IsEmpty)
                {
                    return "";
                }

                string contents = GetStringFromImage(image);
                // The data URI is labelled PNG whatever format the converter actually produced.
                return "<image src=\"data:image/png;base64," + contents + "\"/>";
            }

            public static Image GetImageFromString(String base64String)
            {
                // Invalid Base64 throws here; the conversion below yields null through the as cast
                // when the bytes do not convert to an Image.
                byte[] arr = Convert.FromBase64String(base64String);
                if (arr != null)
                {
                    ImageConverter converter = new ImageConverter();
                    return (converter).ConvertFrom(arr) as Image;
                }
                return null;
            }

        }

    }
}
