/*
 * Reaches shell features through COM without a wrapper library: starting a program through the
 * desktop's Explorer window, closing Explorer windows by URL, and showing the folder picker
 * dialog. The private interfaces declare only the methods used, and the _N methods fill the
 * earlier vtable slots so that each used method lands at its real slot. The number of _N methods
 * must match what precedes each method in the real interface; adding or removing one shifts every
 * later call to the wrong function.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Dawn.Win32
{
    public static class Shlobj
    {
        private const int CSIDL_DESKTOP = 0;
        private const int SWC_DESKTOP = 8;
        private const int SWFO_NEEDDISPATCH = 1;
        private const int SVGIO_BACKGROUND = 0;
        private const int SW_SHOWNORMAL = 1;
        private const uint FOS_PICKFOLDERS = 0x20;
        private const uint FOS_FORCEFILESYSTEM = 0x40;
        private const uint SIGDN_FILESYSPATH = 0x80058000;
        private const uint MB_ICONWARNING = 0x30;
        private static readonly Guid CLSID_ShellWindows = new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39");
        private static readonly Guid CLSID_FileOpenDialog = new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7");
        private static readonly Guid SID_STopLevelBrowser = new Guid("4C96BE40-915C-11CF-99D3-00AA004AE837");
        private static readonly Guid IID_IShellBrowser = new Guid("000214E2-0000-0000-C000-000000000046");
        private static readonly Guid IID_IDispatch = new Guid("00020400-0000-0000-C000-000000000046");

        /// <summary>
        /// Declared dual, so the slots start after IDispatch, and the eight _N methods cover the
        /// members that come before FindWindowSW.
        /// </summary>
        [ComImport, Guid("85CB6900-4D95-11CF-960C-0080C7F4EE85"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
        private interface IShellWindows
        {
            void _0(); void _1(); void _2(); void _3(); void _4(); void _5(); void _6(); void _7();
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object FindWindowSW([In, MarshalAs(UnmanagedType.Struct)] ref object loc, [In, MarshalAs(UnmanagedType.Struct)] ref object locRoot,
                int swClass, out int hwnd, int options);
        }

        [ComImport, Guid("6D5140C1-7436-11CE-8034-00AA006009FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IServiceProvider
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            object QueryService([In] ref Guid service, [In] ref Guid riid);
        }

        /// <summary>
        /// With InterfaceIsIUnknown, the declaration lists the whole vtable after IUnknown, so the
        /// twelve _N methods include those inherited from IOleWindow.
        /// </summary>
        [ComImport, Guid("000214E2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellBrowser
        {
            void _0(); void _1(); void _2(); void _3(); void _4(); void _5(); void _6(); void _7(); void _8(); void _9(); void _10(); void _11();
            IShellView QueryActiveShellView();
        }

        [ComImport, Guid("000214E3-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellView
        {
            void _0(); void _1(); void _2(); void _3(); void _4(); void _5(); void _6(); void _7(); void _8(); void _9(); void _10(); void _11();
            [return: MarshalAs(UnmanagedType.IDispatch)]
            object GetItemObject(int item, [In] ref Guid riid);
        }

        /// <summary>
        /// Show keeps its HRESULT through PreserveSig, so a cancel comes back as a nonzero code
        /// rather than an exception. The other methods throw on failure.
        /// </summary>
        [ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig]
            int Show(IntPtr owner);
            void _1(); void _2(); void _3(); void _4(); void _5();
            void SetOptions(uint options);
            void _7(); void _8(); void _9(); void _10(); void _11(); void _12(); void _13();
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void _16();
            IShellItem GetResult();
        }

        /// <summary>
        /// The two _N methods fill the slots before GetDisplayName, which is the third method after
        /// IUnknown.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void _0(); void _1();
            [return: MarshalAs(UnmanagedType.LPWStr)]
            string GetDisplayName(uint sigdnName);
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr owner, string text, string caption, uint type);

        // Starts file through the desktop's shell, so it runs with the user's ordinary (not elevated) rights.
        public static void ShellExecuteDeprivileged(string file, string args, string dir, string verb)
        {
            // Finds the desktop among the shell windows, asks it for its top-level browser, and
            // takes the background dispatch object of its active view. It then calls ShellExecute
            // on that object's Application, so Explorer's process starts the program. Each step
            // throws on failure, and nothing here catches it.
            var shellWindows = (IShellWindows)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_ShellWindows));
            object loc = CSIDL_DESKTOP, locRoot = null;
            var desktop = (IServiceProvider)shellWindows.FindWindowSW(ref loc, ref locRoot, SWC_DESKTOP, out _, SWFO_NEEDDISPATCH);
            var sid = SID_STopLevelBrowser;
            var iid = IID_IShellBrowser;
            var browser = (IShellBrowser)desktop.QueryService(ref sid, ref iid);
            iid = IID_IDispatch;
            // GetItemObject returns an IDispatch, so the later calls are late-bound through
            // dynamic.
            dynamic folderView = browser.QueryActiveShellView().GetItemObject(SVGIO_BACKGROUND, ref iid);
            folderView.Application.ShellExecute(file, args, dir, verb, SW_SHOWNORMAL);
        }

        // Closes the Explorer windows whose location URL matches pattern.
        public static void CloseExplorerWindows(string pattern)
        {
            dynamic shellWindows = Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_ShellWindows));
            // Counts down so that closing a window, which can shrink the collection, doesn't shift
            // the indexes still to be visited.
            for (int i = shellWindows.Count - 1; i >= 0; i--)
            {
                var window = shellWindows.Item(i);
                // Item can return null for a slot, and a null LocationURL is matched as the empty
                // string. The pattern is a regular expression that matches anywhere in the URL
                // unless it is anchored.
                if (window != null && Regex.IsMatch((string)window.LocationURL ?? "", pattern))
                {
                    window.Quit();
                }
            }
        }

        // Asks for a folder until validate accepts it (showing the error otherwise); null when cancelled.
        public static string ShowFolderPicker(Func<string, bool> validate, string title, string okLabel, string errorTitle, string errorText)
        {
            // The owner is taken once, so both the dialog and the error box are modal to the
            // window that was active at the call.
            var owner = GetActiveWindow();
            while (true)
            {
                // Each pass creates a new dialog. The loop ends only on a cancel or error from
                // Show (any nonzero HRESULT, both giving null) or on a folder that validate
                // accepts.
                var dialog = (IFileDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(CLSID_FileOpenDialog));
                dialog.SetOptions(FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM);
                dialog.SetTitle(title);
                dialog.SetOkButtonLabel(okLabel);
                if (dialog.Show(owner) != 0)
                {
                    return null;
                }

                // FOS_FORCEFILESYSTEM limits the choice to file-system folders, so asking for
                // SIGDN_FILESYSPATH yields an ordinary path.
                var path = dialog.GetResult().GetDisplayName(SIGDN_FILESYSPATH);
                if (validate(path))
                {
                    return path;
                }

                // The warning box's result is ignored, and the picker opens again on the next
                // pass.
                MessageBox(owner, errorText, errorTitle, MB_ICONWARNING);
            }
        }
    }
}
