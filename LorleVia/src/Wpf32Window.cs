using System;
using System.Windows;
using System.Windows.Interop;

namespace LorleVia
{
    /// <summary>
    /// A WPF window as the owner of a Windows Forms dialog.
    /// </summary>
    public class Wpf32Window : System.Windows.Forms.IWin32Window
    {
        public Wpf32Window(Window window)
        {
            Handle = window == null ? IntPtr.Zero : new WindowInteropHelper(window).Handle;
        }

        public IntPtr Handle { get; private set; }
    }
}
