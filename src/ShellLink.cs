/*
 * Creates a Windows shortcut (.lnk) file through the shell's COM link object. It sets the target
 * path, working folder, description and icon on the object, then writes the file through the
 * object's IPersistFile interface, so every property has to be set before the save. The COM
 * reference is released in finally whether or not a step throws, and any exception still reaches
 * the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

/// <summary>
/// ショートカット（.lnk）を作る。シェルの IShellLink を使う。
/// 失敗したら例外のまま返す（Installer が受け止める）。
/// </summary>
static class ShellLink
{
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    class CShellLink { }

    /// <summary>
    /// COM calls these methods by their slot position in the interface, not by name, so the
    /// declaration order must match the shell's interface exactly; removing or reordering even an
    /// unused getter would send later calls to the wrong method.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int cch, IntPtr fd, uint flags);
        void GetIDList(out IntPtr pidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int cmd);
        void SetShowCmd(int cmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int cch, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    public static void Create(string lnk, string target, string description)
    {
        // Using new on a ComImport class creates the COM object from the class GUID, and the cast
        // queries that object for IShellLinkW.
        var link = (IShellLinkW)new CShellLink();
        try
        {
            link.SetPath(target);
            // The working folder is the target's own folder: a target of C:\Tools\app.exe gives
            // C:\Tools.
            link.SetWorkingDirectory(System.IO.Path.GetDirectoryName(target));
            link.SetDescription(description);
            // Icon index 0 takes the first icon embedded in the target file itself.
            link.SetIconLocation(target, 0);
            ((IPersistFile)link).Save(lnk, true);
        }
        finally { Marshal.ReleaseComObject(link); }
    }
}
