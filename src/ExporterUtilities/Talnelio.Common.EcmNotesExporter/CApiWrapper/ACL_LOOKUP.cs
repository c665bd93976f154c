/*
 * Groups a NAMES_LIST with a user name string; the struct holds data only and has no behavior.
 */
using System;

using HANDLE = System.IntPtr;
using DWORD = System.UInt32;
using DOUBLE = System.Double;
using ACTION = System.Int32;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    struct ACL_LOOKUP
    {
        public NAMES_LIST NamesLookupList;
        public string UserName;
    }
}
