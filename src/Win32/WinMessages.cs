/*
 * Lets a second start of the program wake the running one. Both register the same message name, so
 * the system gives them the same message number, and the broadcast posts it to every top-level
 * window. AllowSetForegroundWindow(ASFW_ANY) is called first, so the receiving process may take
 * the foreground when it activates.
 */
using System;
using System.Runtime.InteropServices;

namespace Dawn.Win32
{
    public static class WinMessages
    {
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        private const int ASFW_ANY = -1;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        // Sent by a second start; the running instance's window restores and activates itself.
        public static readonly int ShowMessage = RegisterWindowMessage("Dawn.WinMessages.ShowMessage");

        public static void BroadcastShowMessage()
        {
            AllowSetForegroundWindow(ASFW_ANY);
            PostMessage(HWND_BROADCAST, ShowMessage, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
