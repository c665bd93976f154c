/*
 * Wraps one view or folder of a NotesDatabase, identified by its view note ID, and reads its data
 * through the Notes C API. The constructor parses the path and name and immediately opens the
 * database to read the universal ID. Note IDs in the view and the $READERS and $UPDATERS lists are
 * loaded lazily on first use and cached in fields. Each native read opens the database and closes
 * it again in a finally block: Domino servers use OpenNotesDbSingle/CloseNotesDbSingle, other
 * servers OpenNotesDb/CloseNotesDb. Views are ordered and compared by FullPath.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections.ObjectModel;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    public class NotesView : IComparable, IEquatable<NotesView>, IComparable<NotesView>
    {
        /// <summary>
        /// Bit in the signal flags from NIFReadEntries; while it is set, LoadNotes keeps reading
        /// further batches.
        /// </summary>
        const ushort SIGNAL_MORE_TO_DO = 0x0020;

        readonly string _name;
        /// <summary>
        /// Not readonly because FullPath has a setter; IsHidden, GetPathParts, ToString and the
        /// comparisons all read this value.
        /// </summary>
        string _fullPath;
        readonly NOTEID _viewNoteId;
        readonly string _modifiedBy;
        readonly string _language;
        readonly string _flags;
        readonly NotesDatabase _notesDatabase;
        /// <summary>
        /// Null until LoadNotes runs; keyed by the numeric note ID, so a note reached twice in the
        /// view is stored once.
        /// </summary>
        Dictionary<uint, NOTEID> _notesInView;
        /// <summary>
        /// _readers and _updaters stay null until first read through Readers or Updaters.
        /// </summary>
        List<string> _readers;
        List<string> _updaters;
        /// <summary>
        /// Set once, by ReadUniversalID during construction.
        /// </summary>
        string _universalID;

        /// <summary>
        /// Passes null for modifiedBy, continuing down the chain to the full constructor.
        /// </summary>
        internal NotesView(NotesDatabase notesDatabase, NOTEID viewNoteId, string notesViewString, string flags)
            : this(notesDatabase, viewNoteId, notesViewString, flags, null)
        { }

        /// <summary>
        /// Passes null for language to the full constructor.
        /// </summary>
        internal NotesView(NotesDatabase notesDatabase, NOTEID viewNoteId, string notesViewString, string flags, string modifiedBy)
            : this(notesDatabase, viewNoteId, notesViewString, flags, modifiedBy, null)
        { }

        /// <summary>
        /// notesViewString must be non-null, and the database must open: the constructor reads the
        /// universal ID and throws NotesException if the API call fails.
        /// </summary>
        internal NotesView(NotesDatabase notesDatabase, NOTEID viewNoteId, string notesViewString, string flags, string modifiedBy, string language)
        {
            this._notesDatabase = notesDatabase;
            this._viewNoteId = viewNoteId;
            this._notesInView = null;
            this._modifiedBy = modifiedBy;
            this._language = language;
            this._flags = flags;
            this._readers = null;

            // Splits on '|': "Inbox " alone gives name "Inbox " and path "Inbox"; "Sales\By Date
            // |ByDate" gives path "Sales\By Date" and name "ByDate". Tokens after the second are
            // ignored.
            var tokens = notesViewString.Split("|".ToCharArray());
            if (tokens.Length == 1)
            {
                this._name = tokens[0];
                this._fullPath = tokens[0].TrimEnd();
            }
            else
            {
                this._fullPath = tokens[0].TrimEnd();
                this._name = tokens[1];
            }

            // Runs last, after _notesDatabase and _viewNoteId are set, since it uses both.
            this.ReadUniversalID();
        }

        /// <summary>
        /// Triggers LoadNotes on the first read; a NotesException from the load reaches the caller.
        /// </summary>
        public int NotesCountInView
        {
            get
            {
                if (_notesInView == null)
                    this.LoadNotes();

                if (_notesInView != null)
                    return this._notesInView.Count;

                return 0;
            }
        }

        /// <summary>
        /// Returns a new list of note IDs on each read, so changing it does not touch the cached
        /// dictionary; the order follows the dictionary's key enumeration.
        /// </summary>
        public List<uint> Documents
        {
            get
            {
                if (_notesInView == null)
                    this.LoadNotes();

                var result = new List<uint>(0);
                if (_notesInView != null)
                    result = new List<uint>(this._notesInView.Keys);

                return result;
            }
        }

        public string NotesName
        {
            get { return this._name; }
        }

        public string FullPath
        {
            get { return this._fullPath; }
            set { this._fullPath = value; }
        }

        public string ModifiedBy
        {
            get { return this._modifiedBy; }
        }

        public string Language
        {
            get { return this._language; }
        }

        /// <summary>
        /// Splits FullPath on backslashes: "Sales\By Date" gives two parts, and a path with no
        /// backslash gives one.
        /// </summary>
        public string[] GetPathParts()
        {
            return this._fullPath.Split('\\');
        }

        /// <summary>
        /// These six flag properties each test for one case-sensitive letter in the flags string
        /// ('V', 'F', 'c', 'l', 'w', 'n'); a null or empty string makes every one of them false.
        /// </summary>
        public bool IsPrivate
        {
            get { return !string.IsNullOrEmpty(this._flags) && this._flags.Contains("V"); }
        }

        public bool IsFolder
        {
            get { return !string.IsNullOrEmpty(this._flags) && this._flags.Contains("F"); }
        }

        public bool IsCalendarView
        {
            get { return !string.IsNullOrEmpty(this._flags) && this._flags.Contains("c"); }
        }

        public bool IsDeletedDocumentsView
        {
            get { return !string.IsNullOrEmpty(this._flags) && this._flags.Contains("l"); }
        }

        public bool IsHiddenFromWeb
        {
            get { return !string.IsNullOrEmpty(this._flags) && this._flags.Contains("w"); }
        }

        public bool IsHiddenFromNotes
        {
            get { return !string.IsNullOrEmpty(this._flags) && this._flags.Contains("n"); }
        }

        /// <summary>
        /// True when the last path segment is wrapped in parentheses: "(All)" and "Admin\(Lookup)"
        /// are hidden, "(Admin)\Lookup" is not. Uses FullPath, not the flags string.
        /// </summary>
        public bool IsHidden
        {
            get
            {
                if (!this.FullPath.Contains("\\") && this.FullPath.StartsWith("(") && this.FullPath.EndsWith(")"))
                    return true;

                if (!this.FullPath.Contains("\\"))
                    return false;

                var viewname = this.FullPath.Substring(this.FullPath.LastIndexOf('\\') + 1);

                return viewname.StartsWith("(") && viewname.EndsWith(")");
            }
        }

        /// <summary>
        /// Loads notes on first call, then matches the document's numeric NoteID against the cached
        /// keys; notesDocument must be non-null.
        /// </summary>
        public bool ContainsDocument(NotesDocument notesDocument)
        {
            if (this._notesInView == null)
                this.LoadNotes();

            return this._notesInView.ContainsKey(notesDocument.NoteId.NoteID);
        }

        /// <summary>
        /// Eight uppercase hex digits, e.g. note ID 0x1F2 gives "000001F2".
        /// </summary>
        public string ViewNoteID
        {
            get { return this._viewNoteId.NoteID.ToString("X8"); }
        }

        /// <summary>
        /// Loads $READERS once, then returns a read-only wrapper over the cached list without
        /// reopening the note.
        /// </summary>
        public ReadOnlyCollection<string> Readers
        {
            get
            {
                if (this._readers == null)
                    this.LoadReaders();

                return this._readers.AsReadOnly();
            }
        }

        public ReadOnlyCollection<string> Updaters
        {
            get
            {
                if (this._updaters == null)
                    this.LoadUpdaters();

                return this._updaters.AsReadOnly();
            }
        }


        /// <summary>
        /// Never returns null: a null flags string reads as empty.
        /// </summary>
        public string Flags
        {
            get { return this._flags ?? ""; }
        }

        /// <summary>
        /// Reads the $READERS text list and removes null or empty entries, e.g. "", "Admins"
        /// becomes just "Admins"; a second call does nothing.
        /// </summary>
        private void LoadReaders()
        {
            if (this._readers != null)
                return;

            this._readers = this.GetFieldStringList("$READERS");

            this._readers.RemoveAll(string.IsNullOrEmpty);
        }

        /// <summary>
        /// Same steps as LoadReaders, for the $UPDATERS item.
        /// </summary>
        private void LoadUpdaters()
        {
            if (this._updaters != null)
                return;

            this._updaters = this.GetFieldStringList("$UPDATERS");

            this._updaters.RemoveAll(string.IsNullOrEmpty);
        }

        /// <summary>
        /// Opens the database and the view note, copies every entry of the named text-list item,
        /// and closes the note and then the database in finally, whether or not reading succeeds.
        /// </summary>
        private List<string> GetFieldStringList(string fieldName)
        {
            List<string> result;

            IntPtr handle = IntPtr.Zero;
            IntPtr noteHandle = IntPtr.Zero;
            try
            {
                handle = this._notesDatabase.OpenNotesDbSingle();

                // Any status other than NOERROR throws NotesException carrying the API's error
                // text.
                ushort wStatus = NotesApi.NSFNoteOpen(handle, this._viewNoteId, 0, out noteHandle);
                if (wStatus != NotesApi.NOERROR)
                    throw new NotesException(NotesUtils.GetAPIError(wStatus));

                // The entry count bounds the loop and sets the list's initial capacity.
                int entryCount = NotesApi.NSFItemGetTextListEntries(noteHandle, fieldName);
                result = new List<string>(entryCount);

                // One 1024-character buffer is reused for every entry; the size passed is Capacity
                // - 1, which is 1023.
                var sb = new StringBuilder(1024);
                for (ushort i = 0; i < entryCount; i++)
                {
                    NotesApi.NSFItemGetTextListEntry(noteHandle, fieldName, i, sb, (ushort)(sb.Capacity - 1));
                    result.Add(sb.ToString());
                }
            }
            finally
            {
                if (noteHandle != IntPtr.Zero)
                    NotesApi.NSFNoteClose(noteHandle);

                if (handle != IntPtr.Zero)
                    this._notesDatabase.CloseNotesDbSingle(handle);
            }

            return result;
        }

        public string UniversalID
        {
            get { return this._universalID; }
        }

        /// <summary>
        /// Built fresh on each read from the database's server, path and replica ID plus the
        /// universal ID read at construction.
        /// </summary>
        public string Identifier
        {
            get
            {
                var builder = new DocLinkBuilder(this._notesDatabase.Server, this._notesDatabase.Path);
                return builder.BuildUrl(this._notesDatabase.ReplicaID, this._universalID);
            }
        }

        /// <summary>
        /// Reads the view note's originator ID and formats the universal ID as 24 uppercase hex
        /// digits.
        /// </summary>
        private void ReadUniversalID()
        {
            IntPtr handle = IntPtr.Zero;

            try
            {
                // The finally block repeats the IsDomino test to choose the close call that
                // matches this open.
                handle = this._notesDatabase.Server.IsDomino ?
                        this._notesDatabase.OpenNotesDbSingle() : this._notesDatabase.OpenNotesDb();

                ORIGINATORID oid;
                TIMEDATE modified;
                ushort response;

                ushort wStatus = NotesApi.NSFDbGetNoteInfo(handle, this._viewNoteId, out oid, out modified, out response);
                if (wStatus != NotesApi.NOERROR)
                    throw new NotesException(NotesUtils.GetAPIError(wStatus));

                // Order is File.Innards1, File.Innards0, Note.Innards0, each as eight digits: 0x1,
                // 0xAB and 0x2 give "00000001000000AB00000002".
                this._universalID =
                    string.Format("{0}{1}{2}", oid.File.Innards1.ToString("X8"), oid.File.Innards0.ToString("X8"), oid.Note.Innards0.ToString("X8"));
            }
            finally
            {
                if (handle != IntPtr.Zero)
                {
                    if (this._notesDatabase.Server.IsDomino)
                        this._notesDatabase.CloseNotesDbSingle(handle);
                    else
                        this._notesDatabase.CloseNotesDb();
                }
            }
        }

        /// <summary>
        /// Fills _notesInView: opens the view as a collection, refreshes it, reads note IDs from
        /// the top in batches until the API stops signalling more, and closes the collection and
        /// database in finally.
        /// </summary>
        private unsafe void LoadNotes()
        {
            // Assigned before any native call, so after an exception the field is non-null and
            // later reads do not call LoadNotes again.
            this._notesInView = new Dictionary<uint, NOTEID>();

            IntPtr handle = IntPtr.Zero;
            IntPtr collectionHandle = IntPtr.Zero;

            try
            {
                handle = this._notesDatabase.Server.IsDomino ?
                    this._notesDatabase.OpenNotesDbSingle() : this._notesDatabase.OpenNotesDb();

                // Open the view note the IDs of which we're going to get
                ushort wStatus = NotesApi.NIFOpenCollection(handle, handle, this._viewNoteId, 0, IntPtr.Zero,
                                                         out collectionHandle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (wStatus != NotesApi.NOERROR)
                    throw new NotesException("NIFOpenCollection: " + NotesUtils.GetAPIError(wStatus));

                // Refreshes the collection's index before any entry is read.
                wStatus = NotesApi.NIFUpdateCollection(collectionHandle);
                if (wStatus != NotesApi.NOERROR)
                    throw new NotesException("NIFUpdateCollection: " + NotesUtils.GetAPIError(wStatus));

                // Level 0 with Tumbler0 0 is the position before the first entry, so reading
                // starts at the top of the view.
                COLLECTIONPOSITION position = new COLLECTIONPOSITION();
                position.Level = 0;
                position.Tumbler0 = 0;

                while (true)
                {
                    IntPtr entries;
                    uint entriesFound;
                    ushort signalFlags;

                    // A skip count of 1 moves onto the first entry, and the count uint.MaxValue
                    // asks for as many note IDs as the API will return in one buffer; position is
                    // passed by ref, so each pass continues after the last one.
                    wStatus = NotesApi.NIFReadEntries(collectionHandle, ref position, (ushort)1, (uint)1, (ushort)1,
                                                   uint.MaxValue, (uint)1, out entries, IntPtr.Zero, IntPtr.Zero, out entriesFound, out signalFlags);
                    if (wStatus != NotesApi.NOERROR)
                        throw new NotesException("NIFReadEntries: " + NotesUtils.GetAPIError(wStatus));

                    // The locked buffer holds entriesFound NOTEID values; finally unlocks and
                    // frees it even if copying throws.
                    if (entries != IntPtr.Zero)
                    {
                        NOTEID* buffer = null;
                        try
                        {
                            buffer = (NOTEID*)NotesApi.OSLockObject(entries);

                            for (int i = 0; i < entriesFound; i++)
                            {
                                // Skips note IDs already stored, so Add never throws on a
                                // duplicate.
                                if (!this._notesInView.ContainsKey(buffer[i].NoteID))
                                    this._notesInView.Add(buffer[i].NoteID, buffer[i]);
                            }
                        }
                        finally
                        {
                            NotesApi.OSUnlockObject(entries);
                            NotesApi.OSMemFree(entries);
                        }
                    }

                    // Flags 0x0020 loop again and 0x0000 stop, once every entry has been read.
                    if ((signalFlags & SIGNAL_MORE_TO_DO) == 0)
                        break;
                }
            }
            finally
            {
                // The collection is closed before the database it was opened from.
                if (collectionHandle != IntPtr.Zero)
                    NotesApi.NIFCloseCollection(collectionHandle);

                if (handle != IntPtr.Zero)
                {
                    if (this._notesDatabase.Server.IsDomino)
                        this._notesDatabase.CloseNotesDbSingle(handle);
                    else
                        this._notesDatabase.CloseNotesDb();
                }
            }
        }

        public override string ToString()
        {
            return FullPath;
        }

        /// <summary>
        /// Orders by FullPath with string.CompareTo, which is culture-sensitive; a null or
        /// non-NotesView argument throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj as NotesView == null)
                throw new ArgumentException("obj is not NotesView");

            var comparedView = obj as NotesView;

            return this.FullPath.CompareTo(comparedView.FullPath);
        }

        /// <summary>
        /// Equal when the FullPath strings compare as 0; other must be non-null, since its FullPath
        /// is read.
        /// </summary>
        public bool Equals(NotesView other)
        {
            return this.CompareTo(other) == 0;
        }

        /// <summary>
        /// Same ordering as CompareTo(object) but with no type check; other must be non-null.
        /// </summary>
        public int CompareTo(NotesView other)
        {
            return this.FullPath.CompareTo(other.FullPath);
        }
    }
}
