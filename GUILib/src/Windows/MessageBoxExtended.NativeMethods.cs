/*
 * Win32 constants and user32 imports that let the message box gray or enable its system-menu Close
 * command and recognize the window messages it reacts to.
 */
using System.Runtime.InteropServices;

namespace GUILib.Windows
{
    public partial class MessageBoxExtended
    {
        /// <summary>
        /// Flags are combined as MF_BYCOMMAND with a state; MF_BYCOMMAND and MF_ENABLED are both
        /// zero.
        /// </summary>
        private const uint MF_BYCOMMAND = 0x00000000;
        private const uint MF_GRAYED = 0x00000001;
        private const uint MF_ENABLED = 0x00000000;
        private const uint SC_CLOSE = 0x0000F060;
        private const int WM_SHOWWINDOW = 0x00000018;
        private const int WM_CLOSE = 0x10;

        [DllImport ("user32.dll")]
        private static extern nint GetSystemMenu (nint hWnd, bool bRevert);

        [DllImport ("user32.dll")]
        private static extern bool EnableMenuItem (nint hMenu, uint uIDEnableItem, uint uEnable);
    }
}
