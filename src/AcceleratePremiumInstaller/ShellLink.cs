/*
 * Declares the Windows shell's link object and its IShellLinkW interface for COM interop. Through
 * that interface a shortcut's target, arguments, working folder and icon are read and set.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AcceleratePremiumInstaller
{
    // The Windows shell's link object; Mono has no COM, so creating it throws there.
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class ShellLink { }

    // The vtable's order up to SetPath.
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    interface IShellLinkW
    {
        /// <summary>
        /// COM calls go by vtable slot, counted after the three IUnknown methods the runtime
        /// supplies for an InterfaceIsIUnknown interface. Each member must keep its place even if
        /// nothing calls it; removing or moving one would send SetPath to another native method.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int max, IntPtr data, int flags);
        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int max, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
        void Resolve(IntPtr window, int flags);
        /// <summary>
        /// Stopping at SetPath is enough: native slots after the last declared member just cannot
        /// be reached from managed code.
        /// </summary>
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
