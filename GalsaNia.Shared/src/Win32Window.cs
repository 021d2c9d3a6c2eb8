/*
 * Wraps a native window handle as IWin32Window, taken either from the current process's main
 * window at construction or from a supplied pointer.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace GalsaNia.Shared
{
    public class Win32Window : IWin32Window
    {
        private readonly IntPtr handle;

        public Win32Window()
        {
            // Only the handle value is kept, so the Process object can be disposed at once.
            using (var process = Process.GetCurrentProcess())
            {
                // This is IntPtr.Zero when the process has no main window.
                handle = process.MainWindowHandle;
            }
        }
        public Win32Window(IntPtr handle)
        {
            this.handle = handle;
        }
        public IntPtr Handle { get { return handle; } }
    }
}
