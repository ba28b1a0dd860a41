using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElbeZo_Office_Plugin_Library.Common
{
    public static class WindowsUtilityFunctions
    {
        /// <summary>The DPI of the window's screen against 96 DPI (1.5 at 144 DPI); throws when there is no display.</summary>
        public static float GetDisplayScaleFactor(IntPtr hwnd)
        {
            // A handle that is not one of this process's controls (e.g. the host's window) is measured on the screen.
            Control control = Control.FromHandle(hwnd);
            using (Graphics graphics = control != null ? control.CreateGraphics() : Graphics.FromHwnd(IntPtr.Zero))
                return graphics.DpiX / 96f;
        }
    }
}
