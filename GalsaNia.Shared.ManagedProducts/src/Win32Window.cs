using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace GalsaNia.Shared.ManagedProducts
{
    /// <summary>
    /// Implements the <see cref="IWin32Window"/> item.
    /// </summary>
    public class Win32Window : IWin32Window
    {
        #region Properties

        /// <summary>
        /// Gets the handle.
        /// </summary>
        public IntPtr Handle { get { return this.handle; } }

        #endregion

        private readonly IntPtr handle;

        /// <summary>
        /// Initializes a new instance of the <see cref="Win32Window"/> class.
        /// </summary>
        public Win32Window()
        {
            this.handle = Process.GetCurrentProcess().MainWindowHandle;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Win32Window"/> class.
        /// </summary>
        /// <param name="handle">The handle.</param>
        public Win32Window(IntPtr handle)
        {
            this.handle = handle;
        }
    }
}
