using System;
using System.Runtime.InteropServices;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    /// <summary>
    /// The OLE structured storage functions of ole32 (Windows only).
    /// </summary>
    internal static class OleAPI
    {
        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        public static extern int StgIsStorageFile(string pwcsName);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        public static extern int StgOpenStorage(string pwcsName, IntPtr pstgPriority, int grfMode, IntPtr snbExclude,
                                                uint reserved, out IStorage ppstgOpen);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        public static extern int StgCreateDocfile(string pwcsName, STGM grfMode, uint reserved, out IStorage ppstgOpen);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        public static extern int OleCreateFromFile(ref Guid rclsid, string lpszFileName, ref Guid riid, uint renderopt,
                                                   IntPtr pFormatEtc, IOleClientSite pClientSite, IStorage pStg,
                                                   [MarshalAs(UnmanagedType.IUnknown)] out object ppvObj);
    }

    /// <summary>
    /// Storage access modes (STGM_xxx).
    /// </summary>
    [Flags]
    internal enum STGM
    {
        STGM_READWRITE = 0x00000002,
        STGM_SHARE_EXCLUSIVE = 0x00000010,
        STGM_CREATE = 0x00001000,
        STGM_TRANSACTED = 0x00010000,
        STGM_NOSCRATCH = 0x00100000
    }

    /// <summary>
    /// Storage element types (STGTY_xxx).
    /// </summary>
    internal enum STGTY
    {
        STGTY_STORAGE = 1
    }

    /// <summary>
    /// The stream of a storage element (IStream).
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("0000000c-0000-0000-C000-000000000046")]
    public interface IStream
    {
        void Read([Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, int cb, out uint pcbRead);
        void Write([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] byte[] pv, int cb, out uint pcbWritten);
        void Seek(long dlibMove, int dwOrigin, out long plibNewPosition);
        void SetSize(long libNewSize);
    }

    /// <summary>
    /// The container side of an embedded OLE object (IOleClientSite); the helper passes none.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("00000118-0000-0000-C000-000000000046")]
    public interface IOleClientSite
    {
        void SaveObject();
    }
}
