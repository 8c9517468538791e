using System;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace GUILib.Dialogs.FileDialogs
{
	/// <summary>
	///   A wrapper to allow to pass <see cref="Window"/> as owner,
	///   and pass it among some functions which receive owner IWin32Window
	/// </summary>
	internal class WindowWrapper : System.Windows.Forms.IWin32Window
	{
		/// <summary>
		/// Exposes a WPF window as a Windows Forms IWin32Window owner.
		/// </summary>
		internal WindowWrapper(Window window)
		{
			Common.Check.Requires(window != null, "window == null");

			// EnsureHandle creates the native handle if the window has not been shown yet, so
			// Handle is never taken before it exists.
			__Handle = new WindowInteropHelper(window).EnsureHandle();
		}

		public IntPtr Handle => __Handle;

		private readonly IntPtr __Handle;
	}
}
