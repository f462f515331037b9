namespace IWshRuntimeLibrary
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, TypeIdentifier, DefaultMember("FullName"), Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    public interface IWshShortcut
    {
        [DispId(0)]
        string FullName { [return: MarshalAs(UnmanagedType.BStr)][DispId(0), MethodImpl(MethodImplOptions.InternalCall)] get; }
        [DispId(0x3e9)]
        string Description { [return: MarshalAs(UnmanagedType.BStr)][DispId(0x3e9), MethodImpl(MethodImplOptions.InternalCall)] get; [param: In, MarshalAs(UnmanagedType.BStr)][DispId(0x3e9), MethodImpl(MethodImplOptions.InternalCall)] set; }
        [DispId(0x3ed)]
        string TargetPath { [return: MarshalAs(UnmanagedType.BStr)][DispId(0x3ed), MethodImpl(MethodImplOptions.InternalCall)] get; [param: In, MarshalAs(UnmanagedType.BStr)][DispId(0x3ed), MethodImpl(MethodImplOptions.InternalCall)] set; }
        [DispId(0x3ef)]
        string WorkingDirectory { [return: MarshalAs(UnmanagedType.BStr)][DispId(0x3ef), MethodImpl(MethodImplOptions.InternalCall)] get; [param: In, MarshalAs(UnmanagedType.BStr)][DispId(0x3ef), MethodImpl(MethodImplOptions.InternalCall)] set; }
        [DispId(0x7d1), MethodImpl(MethodImplOptions.InternalCall)]
        void Save();
    }

    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), CoClass(typeof(WshShellClass)), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface WshShell
    {
        [DispId(0x3ea)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
    }

    [ComImport, Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"), ClassInterface(ClassInterfaceType.None)]
    public class WshShellClass
    {
    }
}
