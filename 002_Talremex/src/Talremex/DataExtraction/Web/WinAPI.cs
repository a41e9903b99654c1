using System.Drawing;
using System.Windows.Forms;

namespace Talremex.GUI
{
    /// <summary>
    /// Screen facts for placing popups next to the notification area.
    /// </summary>
    public static class WinAPI
    {
        /// <summary>
        /// The task bar's rectangle on the primary screen: the part of the screen outside its
        /// working area (bottom, top, left or right). With no task bar, an empty rectangle at the
        /// bottom-right corner.
        /// </summary>
        public static Rectangle GetTrayRectangle()
        {
            Rectangle b = Screen.PrimaryScreen.Bounds;
            Rectangle w = Screen.PrimaryScreen.WorkingArea;
            if (w.Bottom < b.Bottom)
                return new Rectangle(b.Left, w.Bottom, b.Width, b.Bottom - w.Bottom);
            if (w.Top > b.Top)
                return new Rectangle(b.Left, b.Top, b.Width, w.Top - b.Top);
            if (w.Left > b.Left)
                return new Rectangle(b.Left, b.Top, w.Left - b.Left, b.Height);
            if (w.Right < b.Right)
                return new Rectangle(w.Right, b.Top, b.Right - w.Right, b.Height);
            return new Rectangle(b.Right, b.Bottom, 0, 0);
        }
    }
}
