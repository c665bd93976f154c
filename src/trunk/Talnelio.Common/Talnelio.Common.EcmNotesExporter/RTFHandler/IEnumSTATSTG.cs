/*
 * Declares the COM IEnumSTATSTG interface by its IID so managed code can step through the STATSTG
 * entries of a storage.
 */
using System;

using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    [ComImport]
    [Guid("0000000D-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [SuppressUnmanagedCodeSecurity]
    public interface IEnumSTATSTG
    {
        /// <summary>
        /// With PreserveSig the HRESULT comes back as the int instead of throwing, and the same
        /// holds for Skip and Reset; Clone lacks it, so a failed Clone throws.
        /// </summary>
        [PreserveSig]
        int Next(int celt, out System.Runtime.InteropServices.ComTypes.STATSTG rgVar, out int pceltFetched);

        [PreserveSig]
        int Skip(int celt);

        [PreserveSig]
        int Reset();

        int Clone(out IEnumSTATSTG newEnum);
    }  
}
