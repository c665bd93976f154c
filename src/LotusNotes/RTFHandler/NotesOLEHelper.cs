using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Talnelio.Common;
using Talnelio.Common.ExecutionReport;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    public static class NotesOLEHelper
    {
        /// <summary>
        /// Set on each GetProgIdFromOle call and shared by all callers, so the report used is the
        /// one passed by the latest call.
        /// </summary>
        static IExecutionReport _executionReport;

        /// <summary>
        /// Longest file name, extension included, handed to OleCreateFromFile; a 130-character
        /// "x.docx" name has its stem cut to 115 characters so stem plus ".docx" is 120.
        /// </summary>
        const uint MAX_OLE_FILENAME_LEN = 120;

        
        /// <summary>
        /// Writes the result to notesOleFile + ".bin", so "a.ole" produces "a.ole.bin"; every
        /// failing step logs and returns without telling the caller, and the finally block still
        /// releases whatever COM objects were obtained.
        /// </summary>
        public static void ExtractOleFromNotes(string notesOleFile)
        {
            IStorage srcStorage = null;
            IStorage destStorage = null;
            IStorage DestSubStorage = null;

            try
            {
                // Only a zero result goes on; any non-zero code, including the one returned for a
                // file that is not a compound file, ends the method here.
                uint result = (uint)OleAPI.StgIsStorageFile(notesOleFile);
                if (result != 0)
                {	
                    Log.WriteLine("NotesOELHelper", "Failed to get ole from notes. StgIsStorageFile returns errors");
					return;
                }

                result = (uint)OleAPI.StgOpenStorage(notesOleFile, IntPtr.Zero, 0x00010000, IntPtr.Zero, 0, out srcStorage);
                if (result != 0)
                {
                    Log.WriteLine("NotesOELHelper", "Failed to get ole from notes. StgOpenStorage returns errors");
                    return;
                }

                System.Runtime.InteropServices.ComTypes.STATSTG[] arr = new System.Runtime.InteropServices.ComTypes.STATSTG[1];
                IEnumSTATSTG enumSTG;

                result = srcStorage.EnumElements(0, System.IntPtr.Zero, 0, out enumSTG);
                if (result != 0)
                {
                    Log.WriteLine("NotesOELHelper", "Failed to get ole from notes. srcStorage.EnumElements returns errors");
                    return;
                }

                int bytes;
                // Only the first element of the root is examined; if it is not a storage the
                // method stops and later elements are never looked at.
                result = (uint)enumSTG.Next(1, out arr[0], out bytes);
                if (result != 0)
                {
                    Log.WriteLine("NotesOELHelper", "Failed to get ole from notes. enumSTG.Next returns errors");
                    return;
                }

                if (arr[0].type != (int)STGTY.STGTY_STORAGE)
                {
                    Log.WriteLine("NotesOELHelper", "Failed to get ole from notes. arr.type is not STGTY_STORAGE ");
                    return;
                }

                // This first sub-storage holds the content that becomes the root of the new file.
                result = srcStorage.OpenStorage(arr[0].pwcsName, null, 16, null, 0, out DestSubStorage);
                if (result != 0)
                {
                    Log.WriteLine("NotesOELHelper", "Failed to get ole from notes. OpenStorage returns errors");
                    return;
                }

                
                STGM mode = STGM.STGM_TRANSACTED | STGM.STGM_READWRITE | STGM.STGM_SHARE_EXCLUSIVE | STGM.STGM_CREATE;
                // STGM_CREATE replaces an existing .bin file, and because the storage is
                // transacted nothing is persisted until the Commit call below.
                result = (uint)OleAPI.StgCreateDocfile(notesOleFile + ".bin", mode, 0, out destStorage);
                if (result != 0)
                {
                    Log.WriteLine("NotesOELHelper", "Failed to get ole from notes. StgCreateDocfile returns errors");
                    return;
                }

                // Copies every element of the sub-storage into the root of the new file, with
                // nothing excluded.
                result = DestSubStorage.CopyTo(0, null, null, destStorage);
                if (result != 0)
                {
                    Log.WriteLine("NotesOELHelper", "Failed to get ole from notes. CopyTo returns errors");
                    return;
                }

                result = destStorage.EnumElements(0, IntPtr.Zero, 0, out enumSTG);
                if (result != 0)
                {
                    Log.WriteLine("NotesOELHelper", "Failed to get ole from notes. destStorage.EnumElements returns errors");
                    return;
                }

                // Next returns zero while an element was read, so the loop ends at the first
                // non-zero code, at the end of the enumeration or on error.
                result = (uint)enumSTG.Next(1, out arr[0], out bytes);
                while (result == 0)
                {
                    string name = arr[0].pwcsName;
                    // The name match is case-insensitive and checks only the end of the name, so
                    // any stream whose name ends that way is removed.
                    if (!string.IsNullOrEmpty(name) && name.EndsWith("OlePres000", StringComparison.InvariantCultureIgnoreCase))
                    {
                        destStorage.DestroyElement(arr[0].pwcsName);
                    }
                    result = (uint)enumSTG.Next(1, out arr[0], out bytes);
                }
     
                // The same six bytes that CreateOleFromFile writes, so files from both methods
                // carry the same ObjInfo stream.
                byte[] sOleObject = new byte[6] { 0x40, 0x00, 0x03, 0x00, 0x01, 0x00 };
                uint pcbWrite;
                IStream ObjInfoStream;
                destStorage.CreateStream("\u0003ObjInfo", 0x00001011, 0, 0, out ObjInfoStream);
                ObjInfoStream.SetSize(6);
                ObjInfoStream.Write(sOleObject, 6, out pcbWrite);
            
                // A failed commit is logged only; the caller gets no signal and the .bin file may
                // be left incomplete.
                result = destStorage.Commit(1) ;
                if (result != 0)
                {
                    Log.WriteLine("NotesOELHelper", "Failed to get ole from notes. Commit returns errors");
                }
            }
            finally
            {
                // Each release has its own try so that a failure releasing one object does not
                // prevent releasing the rest.
                try
                {
                    if (DestSubStorage != null)
                        Marshal.ReleaseComObject(DestSubStorage);
                }
                catch
                {
                }

                try
                {
                    if (srcStorage != null)
                        Marshal.ReleaseComObject(srcStorage);
                }
                catch
                {
                }

                try
                {
                    if (destStorage != null)
                        Marshal.ReleaseComObject(destStorage);
                }
                catch
                {
                }
            }
        }

        
        /// <summary>
        /// Returns the .bin path beside the source, so C:\d\report.docx gives C:\d\report.bin, or
        /// an empty string when storage or object creation fails; files differing only by extension
        /// map to the same .bin, which is overwritten.
        /// </summary>
        public static string CreateOleFromFile(string sourceFilePath)
        {
            string destFile = Path.Combine(Path.GetDirectoryName(sourceFilePath), Path.GetFileNameWithoutExtension(sourceFilePath) + ".bin");

            IStorage istorage = null;
            Object pObject = null;
            IOleClientSite oleClientSite = null;

            // GetTempFileName creates an empty file, which StgCreateDocfile replaces because
            // STGM_CREATE is set.
            string TempPath = Path.GetTempFileName();  

            uint hr;
            List<Process> before = null, after = null;

            string tmpFolder="";

            try
            {
                hr = (uint)OleAPI.StgCreateDocfile(TempPath, STGM.STGM_TRANSACTED | STGM.STGM_READWRITE | STGM.STGM_SHARE_EXCLUSIVE | STGM.STGM_NOSCRATCH | STGM.STGM_CREATE, 0, out istorage);
                if (hr != 0)
                {
                    return string.Empty;
                }

                Guid className = Guid.Empty;
                Guid refiid = new Guid("{00000112-0000-0000-C000-000000000046}");

                // Snapshot of running processes taken before object creation; it is compared with
                // the snapshot taken after creation to find processes started meanwhile.
                before = new List<Process>(Process.GetProcesses());

                if (Path.GetFileName(sourceFilePath).Length > MAX_OLE_FILENAME_LEN)
                {
                    string oleFileName = Path.GetFileNameWithoutExtension(sourceFilePath);
                    string oleFileExt = Path.GetExtension(sourceFilePath);

                    // The stem is trimmed so that stem plus extension is exactly
                    // MAX_OLE_FILENAME_LEN characters, and the copy is made in a temp folder that
                    // the finally block deletes.
                    oleFileName = oleFileName.Substring(0, (int)(MAX_OLE_FILENAME_LEN - oleFileExt.Length));

                    tmpFolder = NotesTempStoreManager.GetFreeTmpStore();
                    string shortFilePath = Path.Combine(tmpFolder, oleFileName + oleFileExt);
                    File.Copy(sourceFilePath, shortFilePath);
                    sourceFilePath = shortFilePath;
                }

                // The result is checked only after the ObjInfo stream is written and the second
                // snapshot taken, so both happen even when creation failed.
                int result = OleAPI.OleCreateFromFile(ref className, sourceFilePath, ref refiid, 1, IntPtr.Zero, oleClientSite, istorage, out pObject);

                // Set file info (just like words OLE objects contains the ObjInfo stream)
                byte[] sOleObject = new byte[6] { 0x40, 0x00, 0x03, 0x00, 0x01, 0x00 };
                uint pcbWrite;
                IStream ObjInfoStream;
                istorage.CreateStream("\u0003ObjInfo", 0x00001011, 0, 0, out ObjInfoStream);
                ObjInfoStream.SetSize(6);
                ObjInfoStream.Write(sOleObject, 6, out pcbWrite);

                after = new List<Process>(Process.GetProcesses());

                if (result != 0)
                {
                    return string.Empty;
                }

                // The temporary storage is committed and then copied over any existing destination
                // file.
                istorage.Commit(1);
                File.Copy(TempPath, destFile, true);

            }
            finally
            {
                try
                {
                    if (istorage != null)
                        Marshal.ReleaseComObject(istorage);
                    istorage = null;
                }
                catch
                {
                }

                try
                {
                    if (pObject != null)
                        Marshal.ReleaseComObject(pObject);
                    pObject = null;
                }
                catch
                {
                }

                try
                {
                    // The temporary compound file is deleted whether or not the method succeeded,
                    // since the result was already copied to destFile.
                    if (File.Exists(TempPath))
                        File.Delete(TempPath);
                }
                catch
                {
                }

                try
                {
                    if (!string.IsNullOrEmpty(tmpFolder) && Directory.Exists(tmpFolder))
                    {
                        Directory.Delete(tmpFolder, true);
                    }
                }
                catch
                {
                }
            }

            // Reached only when the try block finishes without returning; both early returns skip
            // it.
            NotesUtils.FindAndKillAddedProcess(after, before);

            return destFile;
        }

        
        /// <summary>
        /// Returns the name of the storage's first element, or an empty string when the file is not
        /// a storage file, cannot be opened or has no elements; an exception is logged with the
        /// file path, while the empty-result warning uses internalName.
        /// </summary>
        public static string GetProgIdFromOle(string oleFileName, string internalName, IExecutionReport executionReport)
        {
            _executionReport = executionReport;

            string ProgId = "";
            try
            {
                if (OleAPI.StgIsStorageFile(oleFileName) == 0)
                {
                    IStorage pStg = null;
                    if (OleAPI.StgOpenStorage(oleFileName, System.IntPtr.Zero, 0x00000020 /*no attributes use default*/, System.IntPtr.Zero, 0, out pStg) == 0)
                    {
                        GetProgIdFromStorage(pStg, ref ProgId);
                        OleStdRelease(pStg);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.Warning, "LotusNotes", "Failed to find the ProgId of the file embedded in the ole file '{0}'", oleFileName, ex);
            }

            if (string.IsNullOrEmpty(ProgId))
            {
                Log.WriteLine(LogLevel.Warning, "LotusNotes", "Failed to find the ProgId of the file embedded in the ole file '{0}'", internalName);

                _executionReport.AddEntry(ExecutionReportEntryType.Warning, "Failed to find the ProgId of the file embedded in the ole file '{0}'", internalName);
            }

            return ProgId;
        }

        
        /// <summary>
        /// Takes the name of the first element as the ProgId, substituting "Package" when that name
        /// is null or empty; returns the non-zero code from Next when there is no element and
        /// leaves ProgId untouched, otherwise returns zero.
        /// </summary>
        static uint GetProgIdFromStorage(IStorage storage, ref string ProgId)
        {
            IEnumSTATSTG pEnumSTG = null;

            storage.EnumElements(0, System.IntPtr.Zero, 0, out pEnumSTG);

            int bytes = 0;

            System.Runtime.InteropServices.ComTypes.STATSTG pStatStg;

            int hr = pEnumSTG.Next(1, out pStatStg, out bytes);

            if (hr != 0)
            {
                OleStdRelease(pEnumSTG);
                return (uint)hr;
            }

            ProgId = pStatStg.pwcsName;

            if (string.IsNullOrEmpty(ProgId))
            {
                ProgId = "Package";
            }

            return 0;
        }

        
        static void OleStdRelease(object obj)
        {
            // A null object is accepted and nothing is released.
            if (obj == null)
                return;

            Marshal.Release(Marshal.GetIUnknownForObject(obj));
            obj = null;
        }
    }
}
