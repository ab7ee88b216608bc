/*
 * Clears stale notification-area icons by moving the mouse cursor across the tray, since the shell
 * removes the icon of an exited process when the pointer passes over it. Program calls it after
 * killing a previous instance. It finds the taskbar window and its notification child, reads that
 * rectangle, sweeps the cursor along it and restores the pointer.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QualeRel.BToE.View
{
    public class SystemTryRefrasher
    {
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        static extern IntPtr FindWindow(string className, string windowName);
        [DllImport("user32.dll", EntryPoint = "FindWindowEx")]
        static extern IntPtr FindWindowEx
        (
            IntPtr parent,
            IntPtr child,
            string className,
            string windowName
        );
         
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        static extern bool GetWindowRect
       (
       HandleRef handle,
       out RECT rct
       );

        struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
        public static void RefreshTray()
        {
            IntPtr systemTrayContainerHandle =
                FindWindowEx(FindWindow("Shell_Traywnd", ""), IntPtr.Zero, "TrayNotifyWnd", "");

            RECT r;
            var isOk = GetWindowRect(new HandleRef(null, systemTrayContainerHandle), out r);
            Point oldLocation = Control.MousePosition;

            //gets systemTray dimensions, loops through
            //them, sending the mouse to each coordinate
            for (int x = r.Left; x < r.Right - 20; x++)
            {
                // The cursor moves one pixel at a time along the vertical midline and stops 20
                // pixels short of the right edge. For example, a tray spanning x=1600 to 1800 gets
                // 180 moves.
                Cursor.Position = new Point(x, (r.Bottom + r.Top) / 2);
            }
            // The user's pointer goes back to where it was before the sweep.
            Cursor.Position = oldLocation;
            
        }
    }
}
