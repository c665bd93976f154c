/*
 * Declares the COM IStorage interface by its IID so managed code can create, open, copy, rename
 * and inspect streams and sub-storages in a compound file. Every method uses PreserveSig, so the
 * HRESULT comes back as the UInt32 result instead of as an exception, and each caller has to test
 * it. Methods are matched to the native object by position, so their order here must not change.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

 namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
     [ComImport, ComVisibleAttribute(true), InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
    Guid("0000000b-0000-0000-C000-000000000046")]
    public interface IStorage  
    {
        /// <summary>
        /// A failed HRESULT has the top bit set, so as a UInt32 any failure is 0x80000000 or above;
        /// test it with (hr &amp; 0x80000000) != 0.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 CreateStream(
             [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
             [In] Int32 grfMode,
             [In] Int32 reserved1,
             [In] Int32 reserved2,
             [Out] out IStream ppstm);

        /// <summary>
        /// OpenStream takes its first reserved slot as an IntPtr, unlike CreateStream's Int32, so
        /// pass IntPtr.Zero there; the stream comes back through ppstm.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 OpenStream(
             [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
             [In]IntPtr reserved1,
             [In] Int32 grfMode,
             [In] Int32 reserved2,
             [Out] out IStream ppstm);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 CreateStorage(
             [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
             [In] Int32 grfMode,
             [In] Int32 reserved1,
             [In] Int32 reserved2,
             [Out] out IStorage ppstg);

        /// <summary>
        /// grfMode is a UInt32 here but an Int32 in the create and open-stream methods, so the same
        /// flag value needs a cast on one side.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 OpenStorage(
             [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
             [In, MarshalAs(UnmanagedType.Interface)] IStorage pstgPriority,
             [In] UInt32 grfMode,
             [In] String[] snbExclude,
             [In] UInt32 reserved,
             [Out] out IStorage ppstg);
               
        /// <summary>
        /// The exclusion count and the array of interface IDs are passed separately; ciidExclude
        /// gives how many entries of rgiidExclude are read.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 CopyTo(
             [In] UInt32 ciidExclude,
             [In] Guid[] rgiidExclude,
             [In] string[] snbExclude,
             [In, MarshalAs(UnmanagedType.Interface)] IStorage pstgDest);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 MoveElementTo(
             [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
             [In, MarshalAs(UnmanagedType.Interface)] IStorage pstgDest,
             [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName,
             [In] Int32 grfFlags);

        /// <summary>
        /// Commit and Revert finish or discard pending changes made through this storage.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 Commit(
             [In] Int32 grfCommitFlags);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 Revert();

        /// <summary>
        /// Returns an IEnumSTATSTG whose Next fills one STATSTG per call.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 EnumElements(
             [In] Int32 reserved1,
             [In] IntPtr reserved2,
             [In] Int32 reserved3,
             [Out] out IEnumSTATSTG ppenum);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 DestroyElement(
             [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 RenameElement(
             [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsOldName,
            [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsNewName);

        /// <summary>
        /// All three FILETIME values are passed by ref, so each must be a variable.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 SetElementTimes(
             [In, MarshalAs(UnmanagedType.LPWStr)] string pwcsName,
             [In] ref System.Runtime.InteropServices.ComTypes.FILETIME pctime,
             [In] ref System.Runtime.InteropServices.ComTypes.FILETIME patime,
             [In] ref System.Runtime.InteropServices.ComTypes.FILETIME pmtime);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 SetClass(
             [In] ref Guid clsid);

        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 SetStateBits(
             [In] UInt32 grfStateBits,
             [In] UInt32 grfMask);

        /// <summary>
        /// Fills one STATSTG for this storage itself, the same structure EnumElements yields for
        /// its children.
        /// </summary>
        [return: MarshalAs(UnmanagedType.Error)]
        [PreserveSig]
        UInt32 Stat(
             [Out] out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg,
             [In] UInt32 grfStatFlag);
    }  
}
