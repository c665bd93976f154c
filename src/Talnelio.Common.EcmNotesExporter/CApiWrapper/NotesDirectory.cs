using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.IO;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    public class NotesDirectory : NotesBaseItem
    {
        /// <summary>
        /// The root has an empty name and path.
        /// </summary>
        public static NotesDirectory RootDirectory(NotesServer server, ProgressStatusIndicator psi)
        {
            return new NotesDirectory(string.Empty, string.Empty, server, psi);

        }
        public NotesDirectory(string name, string path, NotesServer server, ProgressStatusIndicator psi)
            : base(name, path, server, psi)
        {
        }

        public NotesDirectory(string name, string path,
           DateTime? createDate, NotesServer server, ProgressStatusIndicator psi)
           : base(name, path, createDate, server, psi)
        {
        }

        public NotesDirectory(string name, string path,
            NotesServer server, DateTime? modifiedDate, ProgressStatusIndicator psi)
            : base(name, path, null, modifiedDate, server, psi)
        {
        }

        public NotesDirectory(string name, string path,
            DateTime? createDate, DateTime? modifiedDate, NotesServer server, ProgressStatusIndicator psi)
            : base(name, path, createDate, modifiedDate, server, psi)
        {
        }

        public NotesDirectory(string name, string path,
            DateTime? createDate, DateTime? modifiedDate, string dbInfo, NotesServer server, ProgressStatusIndicator psi)
            : base(name, path, createDate, modifiedDate, dbInfo, server, psi)
        {
        }

        public NotesDatabase GetDatabase(string filename)
        {
            var dbHandle = IntPtr.Zero;

            NotesDatabase result = null;

            try
            {
                var fileName = filename;

                if (!string.IsNullOrEmpty(_server.Name))
                {
                    var path = new StringBuilder(256);

                    var error = NotesApi.OSPathNetConstruct(string.Empty, _server.Name, filename, path);

                    if (error != NotesApi.NOERROR)
                    {
                        throw new NotesException(NotesUtils.GetAPIError(error));
                    }

                    // Strips the null padding left in the native buffer.
                    fileName = path.ToString().Trim('\0');
                }
                // If the name fails to open as given, it is retried once after conversion to
                // LMBCS.
                ushort err = NotesApi.NSFDbOpen(fileName, ref dbHandle);

                if (err != NotesApi.NOERROR)
                {
                    fileName = NotesUtils.ConvertToLMBCS(fileName);
                    err = NotesApi.NSFDbOpen(fileName, ref dbHandle);
                }

                if (err == NotesApi.NOERROR)
                {
                    DateTime? time1;
                    DateTime? time2;
                    GetDBCreatedModifiedTime(dbHandle, out time1, out time2);
                    StringBuilder temp = new StringBuilder(128);
                    err = NotesApi.NSFDbInfoGet(dbHandle, temp);
                    if (err == NotesApi.NOERROR)
                        result = new NotesDatabase(System.IO.Path.GetFileName(filename),
                            filename, time1, time2, temp.ToString(), _server, Psi);
                    else
                        result = new NotesDatabase(System.IO.Path.GetFileName(filename),
                            filename, time1, time2, _server, Psi);
                }
                else
                {
                    // If the error has no text, nothing is thrown and null is returned.
                    if (!string.IsNullOrEmpty(NotesUtils.GetAPIError(err)))
                        throw new NotesException(NotesUtils.GetAPIError(err));
                }
            }
            finally
            {
                // The handle is always closed here. The returned object holds only the metadata
                // read above.
                if (dbHandle != IntPtr.Zero)
                    NotesApi.NSFDbClose(dbHandle);
            }
            return result;
        }

        private static void GetDBCreatedModifiedTime(IntPtr
            dbHandle, out DateTime? dbCreatedDate, out DateTime? dbModifiedDate)
        {
            TIMEDATE TimeDate, TimeDateModified, TimeDateAdded;
            NotesApi.NSFDbIDGet(dbHandle, out TimeDateAdded);
            dbCreatedDate = TimeDateAdded.ToDateTime() as DateTime?;
            // Only the first returned time is kept; TimeDateModified is dropped.
            NotesApi.NSFDbModifiedTime(dbHandle, out TimeDate, out TimeDateModified);
            dbModifiedDate = TimeDate.ToDateTime() as DateTime?;
        }

        /// <summary>
        /// This is a field because the search callback fills it. It is replaced on each call, so
        /// calls on one instance must not overlap.
        /// </summary>
        private Dictionary<string, NotesBaseItem> _getDatabasesFuncDbList;

        /// <summary>
        /// Never throws. On any failure it logs and returns what was collected so far, which may be
        /// empty.
        /// </summary>
        public Dictionary<string, NotesBaseItem> GetDatabases()
        {
            var notesDir = string.Empty;
            try
            {
                _getDatabasesFuncDbList = new Dictionary<string, NotesBaseItem>(0);
                var dbHandle = IntPtr.Zero;
                notesDir = BuildNotesDbPath();
                var err = NotesApi.NSFDbOpen(notesDir, ref dbHandle);
                if (err != NotesApi.NOERROR)
                {
                    throw new NotesException(NotesUtils.GetAPIError(err));
                }
                // The open handle is passed as the callback context so the callback can read each
                // entry's item table.
                err = NotesApi.NSFSearch(dbHandle, IntPtr.Zero, null, 6, 49162, IntPtr.Zero, this.GetDatabasesFileAction, dbHandle, IntPtr.Zero);
                if (err != NotesApi.NOERROR)
                {
                    // There is no finally here, so the handle must be closed before throwing.
                    NotesApi.NSFDbClose(dbHandle);
                    throw new NotesException(NotesUtils.GetAPIError(err));
                }
                NotesApi.NSFDbClose(dbHandle);
            }
            catch (Exception ex)
            {
                Log.WriteLine("NotesDirectory", "Failed to retrieve the Database from the server path {0}",
                    notesDir, ex);
            }
            return _getDatabasesFuncDbList;
        }

        /// <summary>
        /// Always returns 0 and logs its own failures, so one bad entry is skipped and the search
        /// goes on to the next.
        /// </summary>
        private ushort GetDatabasesFileAction(IntPtr dbHandle,
            ref SEARCH_MATCH pSearchMatch, ref ITEM_TABLE summaryInfo)
        {
            try
            {
                var itemDict = NotesUtils.ParseItemTable(dbHandle, ref summaryInfo);
                object fileType;

                if (!itemDict.TryGetValue("$TYPE", out fileType))
                {
                    throw new NotesException("Didn't file $TYPE in database action");
                }

                switch (fileType as string)
                {
                    case "$DIR":
                        // Add throws on a duplicate or null $PATH, and the indexer throws if
                        // $TITLE or $PATH is missing; the catch below logs that and the entry is
                        // left out.
                        _getDatabasesFuncDbList.Add(itemDict["$PATH"] as string,
                            new NotesDirectory(itemDict["$TITLE"] as string, itemDict["$PATH"] as string,
                            itemDict.ContainsKey("$DBCREATED") ? itemDict["$DBCREATED"] as DateTime? : null,
                            itemDict.ContainsKey("$MODIFIED") ? itemDict["$MODIFIED"] as DateTime? : null,
                            itemDict.ContainsKey("$INFO") ? itemDict["$INFO"].ToString() : null, Server, Psi));
                        break;

                    case "$NOTEFILE":
                        _getDatabasesFuncDbList.Add(itemDict["$PATH"] as string,
                            new NotesDatabase(itemDict["$TITLE"] as string, itemDict["$PATH"] as string,
                            itemDict.ContainsKey("$DBCREATED") ? itemDict["$DBCREATED"] as DateTime? : null,
                            itemDict.ContainsKey("$MODIFIED") ? itemDict["$MODIFIED"] as DateTime? : null, itemDict.ContainsKey("$INFO") ? itemDict["$INFO"].ToString() : null,
                            Server, Psi));
                        break;

                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("NotesDirectory", "Failed to retrieve the Database from the file", ex);
            }
            return 0;
        }

    }
}
