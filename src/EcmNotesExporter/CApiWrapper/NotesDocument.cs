/*
 * Wraps one note of a NotesDatabase. It keeps the note's field values in a label-to-value
 * dictionary, derives built-in values such as the UNID, doc-link identifier, created, modified and
 * author, and exports the note to RTF-based files, per-field HTML or an InfoPath form. Each native
 * operation opens the database through NotesDatabase.OpenNotesDb, gets the note handle from the
 * reference-counted OpenNote, and closes both in a finally block, so OpenNote and CloseNote calls
 * must stay paired. Design-form lookup runs through AllForms and GetDesignFormNoteID, and
 * GetRenderingForm must run before the formula helpers that read _renderingNotesForm. Rich-text
 * items are scanned with EnumCompositeBuffer callbacks that write into _documentText or
 * _documentAttachments, which the calling method prepares before the scan. HTML results are cached
 * per field name, so repeat calls for one field skip the conversion.
 */
using System;
using System.Text;
using System.IO;

using System.Collections.Generic;
using System.Collections.ObjectModel;

using Talnelio.Common.EcmNotesExporter.CDContextBuilder;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.FormGenerator;
using Talnelio.Common.EcmNotesExporter.RTFHandler;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;
using OfficeOpenXml = global::DocumentFormat.OpenXml;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    // The NotesDocument class implements an API that enables other assemblies to retrieve NSF Note
    // data. During construction it opens a note and caches any fields.
    public class NotesDocument : IDisposable
    {
        #region Fields
        /// <summary>
        /// Note handle shared by every method that goes through OpenNote; it stays IntPtr.Zero
        /// while no caller holds the note open.
        /// </summary>
        private IntPtr _hNote;
        /// <summary>
        /// Number of OpenNote calls not yet matched by CloseNote; the handle in _hNote is closed
        /// when this falls back to zero.
        /// </summary>
        private int _refrenceCount = 0;

        /// <summary>
        /// Null until ParentID first asks for it; LoadParentNoteId then stores the parent note ID,
        /// or keeps 0 if the lookup throws before it finishes.
        /// </summary>
        private NOTEID? _parentNodeId;
        private NOTEID _noteId;

        private readonly NotesDatabase _notesDatabase;

        /// <summary>
        /// Field values keyed by label. The constructor adds "Id", UpdateBuiltInProperties and
        /// UpdatePropertiesByFormula add derived keys such as "created", "modified" and
        /// "createdBy", and the export paths read from it.
        /// </summary>
        private Dictionary<string, object> _labelsToData;
        /// <summary>
        /// Maps an original field name to the name it is stored under in _labelsToData; it may be
        /// null, and every reader in this class checks for that.
        /// </summary>
        private readonly Dictionary<string, string> _renamedFieldNames;
        private List<NotesField> _documentFieldsNotInTheForm = null;
        private List<NotesField> _documentFields = null;

        /// <summary>
        /// Set only by FixFormField; it stays null until that runs, and RenderDocumentRTF reads it
        /// through Form.
        /// </summary>
        private string _singleFormName;
        /// <summary>
        /// Lazy cache of $READERS entries, filled by LoadReaders and dropped by ClearCache.
        /// </summary>
        private List<string> _readers = null;
        /// <summary>
        /// When true, CloseNote and Dispose clear the handle without calling NSFNoteClose.
        /// </summary>
        private bool _markCorrupted = false;

        /// <summary>
        /// Static, so one buffer serves every instance; GetFieldText fills it through
        /// ExtractFieldText and empties it after reading.
        /// </summary>
        private static StringBuilder _documentText;
        /// <summary>
        /// Doc-link URL built in UpdateBuiltInProperties from the server, path, replica ID, view
        /// UNID and _documentUniqueID.
        /// </summary>
        private string _identifier;
        private string _viewUniversalID;
        /// <summary>
        /// 24 hex digits built from the originator ID in UpdateBuiltInProperties and exposed as
        /// Oid.
        /// </summary>
        private string _documentUniqueID;

        /// <summary>
        /// Once set, both GetRenderingForm overloads return it without searching again, and
        /// GetValueFromFormula, GetField and RebuildFormula read its fields.
        /// </summary>
        private NotesForm _renderingNotesForm = null; // To be set if Duplicate Form found
        /// <summary>
        /// Set by the public GetRenderingForm when more than one duplicate form is given;
        /// GetDesignFormNoteID then uses _renderingNotesForm.FormID instead of the name lookup
        /// result.
        /// </summary>
        private bool _isFormNameDuplicate = false;

        /// <summary>
        /// Image map merged from each GetFieldHTMLInfoPath call; a later entry with the same key
        /// overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<string, string> _htmlInfoPathImages;
        /// <summary>
        /// Attachment name to file path, compared without case; HandleAttachment renames entries
        /// here and GetFieldHTMLInfoPath passes it to the RTF handler.
        /// </summary>
        private Dictionary<string, string> _attachments = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Files other than .html found next to a converted field HTML, keyed by ID + "_" + file
        /// name; the first path seen for a key is kept.
        /// </summary>
        private readonly Dictionary<string, string> _htmlImageAttachments = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Non-null only while FixAttachmentForInfoPath or FixAttachmentExtractingAsSeparateFile
        /// runs; their CD callbacks read or fill it, and both methods clear and null it in finally.
        /// </summary>
        private IDictionary<string, string> _documentAttachments;
        /// <summary>
        /// Its StopSignaled flag is polled in the loops and callbacks, so a stop request ends
        /// scanning early.
        /// </summary>
        private readonly ProgressStatusIndicator _psi;
        /// <summary>
        /// Passed through to NotesRTFHandler, InfoPathFormGenerator and
        /// NotesUtils.FixHtmlForAttachments; set from outside through DuplicateAttachments.
        /// </summary>
        private Dictionary<string, DuplicateNotesAttachmentQueue> _duplicateAttachments;

        /// <summary>
        /// Keyed by field name; GetFieldHTML returns its entry without converting again, and
        /// GetFieldHTMLInfoPath hands its entry back through rtfString.
        /// </summary>
        private Dictionary<string, string> _FieldToFieldHtmlPath = new Dictionary<string, string>();//to cache html file for a notes field
        /// <summary>
        /// Per field name, the image map returned by GetFieldHTMLInfoPath; a cached entry makes
        /// later calls for that field return at once.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _FieldToId_TmpImagePath = new Dictionary<string, Dictionary<string, string>>();
        #endregion

        #region Constructor
        /// <summary>
        /// Overload with no renamed-field map, so HasField and GetFieldValue look only at the label
        /// keys.
        /// </summary>
        internal NotesDocument(NotesDatabase notesDatabase, NOTEID noteId, Dictionary<string, object> labelsToData, ProgressStatusIndicator psi)
            : this(notesDatabase, noteId, labelsToData, null, psi) { }

        /// <summary>
        /// Only stores references and seeds labels; the note is not opened here, so no native
        /// handle exists until a method calls OpenNote.
        /// </summary>
        internal NotesDocument(NotesDatabase notesDatabase, NOTEID noteId, Dictionary<string, object> labelsToData, Dictionary<string, string> renamedFieldNames, ProgressStatusIndicator psi)
        {
            _hNote = IntPtr.Zero;
            _refrenceCount = 0;
            _notesDatabase = notesDatabase;
            _noteId = noteId;
            _renamedFieldNames = renamedFieldNames;

            // A supplied dictionary is used as is, not copied, so the caller's instance receives
            // the "Id" entry; a dictionary created here compares keys without case.
            if (labelsToData != null)
            {
                _labelsToData = labelsToData;
            }
            else
            {
                _labelsToData = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            }

            // ID is the note ID as eight hex digits, e.g. note ID 538 gives "0000021A".
            _labelsToData.Add("Id", ID);
            _htmlInfoPathImages = new Dictionary<string, string>(0);
            IsLabelsToDataPopulated = false;
            this._psi = psi;
        }

        #endregion

        #region Properties
        // Returns the notes document internal ID (NOTEID)
        internal NOTEID NoteId
        {
            get { return _noteId; }
        }

        // Returns the notes document ID as Hex String
        public String ID
        {
            // Format "X8" pads to eight uppercase hex digits, so 255 becomes "000000FF".
            get { return _noteId.NoteID.ToString("X8"); }
        }

        // Returns the notes document Parent ID as Hex String
        public String ParentID
        {
            get
            {
                // Loaded once per instance; the first read opens the database and the note.
                if (!_parentNodeId.HasValue)
                {
                    LoadParentNoteId();
                }

                uint ret;
                // If NOTEID's string form parses as an unsigned integer it is reformatted like ID,
                // e.g. "4660" becomes "00001234"; otherwise that string is returned unchanged.
                if (uint.TryParse(_parentNodeId.Value.ToString(), out ret))
                {
                    return ret.ToString("X8");
                }

                return _parentNodeId.Value.ToString();
            }
        }

        // Return the Document Identifier
        public string Identifier
        {
            get { return _identifier; }
        }

        // Gets or sets the Universal ID of the view
        public string ViewUniversalID
        {
            get { return _viewUniversalID; }
            set { _viewUniversalID = value; }
        }

        // Returns note readers with conversion
        // If need to have access to $READERS values only
        // use that function! (this is recomended!)
        public ReadOnlyCollection<string> Readers
        {
            get
            {
                // The first access reads $READERS from the note; ClearCache resets the cache so
                // the next access reads again.
                if (_readers == null)
                {
                    LoadReaders();
                }

                // Returns a read-only wrapper over the cached list.
                return _readers.AsReadOnly();
            }
        }

        // Returns the Document Title
        public string Title
        {
            get
            {
                object @object;
                // The value comes from the "$TITLE" label; null when the label is missing.
                return _labelsToData.TryGetValue("$TITLE", out @object) ? (string)@object : null;
            }
        }

        // Returns the Document Name(not unique!)
        public string Form
        {
            // Null until FixFormField runs; for a multi-form note it holds the names joined with
            // '|'.
            get { return _singleFormName; }
        }

        // Returns all Form Name(not unique!)
        public List<string> AllForms
        {
            get
            {
                // Falls back to "General" when the note has no form label, the same default
                // FixFormField uses.
                List<string> @object = new List<string>(1);
                if (!_labelsToData.ContainsKey("LotusNotes.Form"))
                {
                    @object.Add(@"General");
                }
                else if (_labelsToData["LotusNotes.Form"] is List<string>)
                {
                    // Returns the list stored in _labelsToData itself, so changes made by a caller
                    // show up in the labels too.
                    @object = _labelsToData["LotusNotes.Form"] as List<string>;
                }
                else
                {
                    // A single string becomes a one-item list.
                    @object.Add(_labelsToData["LotusNotes.Form"] as string);
                }
                return @object;
            }
        }

        /// <summary>
        /// Returns true if any form name of this note maps to a form in allNotesForms whose
        /// CanRenderForm is set; false for a null or empty map.
        /// </summary>
        public bool HasRenderingForm(Dictionary<string, NotesForm> allNotesForms)
        {
            if (allNotesForms == null || allNotesForms.Count == 0)
            {
                return false;
            }

            NotesForm notesForm;
            foreach (string formName in AllForms)
            {
                if (allNotesForms.TryGetValue(formName, out notesForm) && notesForm.CanRenderForm)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the first name in AllForms order that exists in allNotesForms and caches that form
        /// in _renderingNotesForm; unlike HasRenderingForm it does not check CanRenderForm, and
        /// returns null without caching when no name matches.
        /// </summary>
        private NotesForm GetRenderingForm(Dictionary<string, NotesForm> allNotesForms)
        {
            if (_renderingNotesForm != null)
            {
                return _renderingNotesForm;
            }

            foreach (string formName in AllForms)
            {
                NotesForm notesForm;
                if (allNotesForms.TryGetValue(formName, out notesForm))
                {
                    _renderingNotesForm = notesForm;
                    return notesForm;
                }
            }

            return null;
        }

        // This returns the Notes Design form that is used in rendering this document
        public NotesForm GetRenderingForm(Dictionary<string, NotesForm> allNotesForms, List<NotesForm> duplicateForms)
        {
            // A cached form short-circuits the search, so _isFormNameDuplicate keeps whatever an
            // earlier call set.
            if (_renderingNotesForm != null)
            {
                return _renderingNotesForm;
            }

            _isFormNameDuplicate = false;
            // With zero or one duplicate the plain name lookup is used; a single entry in
            // duplicateForms is set aside in favor of allNotesForms.
            if (duplicateForms == null || duplicateForms.Count <= 1)
            {
                return GetRenderingForm(allNotesForms);
            }

            _isFormNameDuplicate = true;
            List<string> formIds = new List<string>(duplicateForms.Count);
            foreach (NotesForm duplicateForm in duplicateForms)
            {
                // The hex IDs collected here only feed the log line.
                formIds.Add(duplicateForm.FormID.NoteID.ToString("X8"));
            }

            Log.WriteLine(LogLevel.ERROR, "LotusNotes", "Starting to find the best match Notes Form from the list of duplicate forms: '{0}' for the Notes Document: '{1}'.",
                string.Join(",", formIds.ToArray()), _noteId.NoteID.ToString("X8"));

            // Scores start at 0 for each duplicate, keyed by FormID.ToString().
            Dictionary<string, int> formCompatibleField = new Dictionary<string, int>();
            foreach (NotesForm form in duplicateForms)
            {
                formCompatibleField[form.FormID.ToString()] = 0;
            }

            // Computing Compatibility
            foreach (NotesForm form in duplicateForms)
            {
                // For each form field, the first document field that CompareTo reports equal
                // decides: a match with the same Type adds one point, a match with a different
                // Type ends the search for that form field without a point.
                foreach (NotesField formField in form.Fields)
                {
                    foreach (NotesField documentField in DocumentFields)
                    {
                        if (documentField.CompareTo(formField) == 0)
                        {
                            if (documentField.Type != formField.Type)
                            {
                                break;
                            }

                            formCompatibleField[form.FormID.ToString()]++;
                            break;
                        }
                    }
                }//foreach (Notesform field)
            }//foreach (Notesform form)

            // Strict greater-than keeps the earliest form among equal scores, e.g. scores A=3,
            // B=5, C=5 pick B; starting at -1 means a form that scores 0 is still chosen.
            int max = -1;
            NotesForm renderForm = null;
            foreach (NotesForm form in duplicateForms)
            {
                if (formCompatibleField[form.FormID.ToString()] > max)
                {
                    max = formCompatibleField[form.FormID.ToString()];
                    renderForm = form;
                }
            }

            if (renderForm == null)
            {
                Log.WriteLine(LogLevel.ERROR, "LotusNotes", "Failed to find the Notes Form for the Notes Document: '{0}'.", _noteId.NoteID.ToString("X8"));
            }
            else
            {
                Log.WriteLine(LogLevel.ERROR, "LotusNotes", "Succeed to find the Notes Form. The Notes Document: '{0}' will be rendering with Notes Form: '{1}'.",
                    _noteId.NoteID.ToString("X8"), renderForm.FormID.NoteID.ToString("X8"));
            }

            // The choice is cached, so later calls and GetDesignFormNoteID use it.
            _renderingNotesForm = renderForm;
            return _renderingNotesForm;
        }

        public Dictionary<string, string> Attachments
        {
            // The setter replaces the dictionary, so key comparison follows whatever comparer the
            // new dictionary has.
            get { return _attachments; }
            set { _attachments = value; }
        }

        public string Oid
        {
            // Null until UpdateBuiltInProperties has run.
            get { return _documentUniqueID; }
        }

        public Dictionary<string, string> HtmlImageAttachments
        {
            get { return _htmlImageAttachments; }
        }
        #endregion

        #region Methods
        public bool HasField(string fieldName)
        {
            // True also when only a renamed mapping exists for the name, even if the renamed label
            // itself is absent.
            if (_labelsToData.ContainsKey(fieldName))
            {
                return true;
            }
            else if (_renamedFieldNames != null)
            {
                return _renamedFieldNames.ContainsKey(fieldName);
            }
            return false;
        }

        public bool GetFieldValue(string fieldName, out object val)
        {
            // Tries the name as given first; only on a miss does it follow the renamed-field map,
            // e.g. with "Subject" mapped to "Subject_1" a request for "Subject" returns the
            // "Subject_1" value.
            bool foundField = _labelsToData.TryGetValue(fieldName, out val);
            if (!foundField)
            {
                string renamedField;
                if (_renamedFieldNames != null && _renamedFieldNames.TryGetValue(fieldName, out renamedField))
                {
                    foundField = _labelsToData.TryGetValue(renamedField, out val);
                }
            }

            return foundField;
        }

        public object GetFieldValue(string fieldName)
        {
            object val;
            // Returns null both when the field is missing and when its stored value is null.
            GetFieldValue(fieldName, out val);
            return val;
        }

        public void SetFileFieldValue(string fieldName, string newFieldValue)
        {
            if (_labelsToData == null)
            {
                return;
            }

            // Adds the label or overwrites its value; whatever type the old value had is replaced
            // by the string.
            _labelsToData[fieldName] = newFieldValue;
        }

        public Dictionary<string, object> GetFieldsValue(bool includeSystemProperties)
        {
            if (includeSystemProperties)
            {
                // Returns the live dictionary, so changes by the caller alter this document's
                // labels.
                return _labelsToData;
            }

            // The filtered copy uses the default comparer, so its lookups are case-sensitive.
            Dictionary<string, object> labelsToDataWithoutSystemProperties = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> dataValue in _labelsToData)
            {
                // Labels starting with "$" are treated as system properties and left out.
                if (!dataValue.Key.StartsWith("$"))
                {
                    labelsToDataWithoutSystemProperties.Add(dataValue.Key, dataValue.Value);
                }
            }

            return labelsToDataWithoutSystemProperties;
        }

        public List<NotesField> DocumentFieldsNotInTheForm
        {
            get
            {
                // Created on first read so callers never get null; the setter can still store
                // null, which the next read replaces with an empty list.
                if (_documentFieldsNotInTheForm == null)
                {
                    _documentFieldsNotInTheForm = new List<NotesField>();
                }

                return _documentFieldsNotInTheForm;
            }
            set { _documentFieldsNotInTheForm = value; }
        }

        public List<NotesField> DocumentFields
        {
            get
            {
                // Same lazy empty list; GetRenderingForm compares duplicate forms against these
                // fields, so an empty list scores every duplicate form 0.
                if (_documentFields == null)
                {
                    _documentFields = new List<NotesField>(0);
                }

                return _documentFields;
            }
            set { _documentFields = value; }
        }

        public bool GetRenamedField(string originalFieldName, out string renamedFieldName)
        {
            // renamedFieldName is string.Empty when there is no map, and TryGetValue sets it to
            // null on a miss.
            renamedFieldName = string.Empty;
            if (_renamedFieldNames == null)
            {
                return false;
            }

            return _renamedFieldNames.TryGetValue(originalFieldName, out renamedFieldName);
        }

        public void AddRenamedField(string originalFieldName, string renamedFieldName)
        {
            // The first mapping for a name wins; later ones, and any call made when there is no
            // map, are ignored.
            if (_renamedFieldNames != null && !_renamedFieldNames.ContainsKey(originalFieldName))
            {
                _renamedFieldNames.Add(originalFieldName, renamedFieldName);
            }
        }

        internal void UpdateNotesProperties(ref IntPtr hCompute)
        {
            // Built-in properties come first: that call fills _documentUniqueID and _identifier,
            // and the formula call then adds "createdBy".
            UpdateBuiltInProperties();
            UpdatePropertiesByFormula(ref hCompute);
        }

        public void ClearCache()
        {
            // Only the readers cache is dropped; field labels, the rendering form and the HTML
            // caches stay.
            if (_readers != null)
            {
                _readers.Clear();
                _readers = null;
            }
        }

        /// <summary>
        /// Update properties by running formula
        /// </summary>
        /// <param name="hComputed"></param>
        private void UpdatePropertiesByFormula(ref IntPtr hComputed)
        {
            object obj;
            // A zero handle makes RunFormula compile "@Author" and hand the compiled handle back
            // through the ref, so the caller can reuse it for the next document; a non-zero handle
            // is run as is.
            if (hComputed == IntPtr.Zero)
            {
                obj = RunFormula("@Author", ref hComputed);
            }
            else
            {
                obj = RunFormula(ref hComputed);
            }

            // Only the first value of a list is kept; null or an empty list adds no "createdBy"
            // label.
            string author = ObjectToString(obj);
            if (author != null)
            {
                _labelsToData.Add("createdBy", author);
            }
        }

        /// <summary>
        /// Returns a string value unchanged or the first entry of a List&lt;string&gt;; null for
        /// null, an empty list or any other type.
        /// </summary>
        private static string ObjectToString(object o)
        {
            if (o == null)
            {
                return (null);
            }

            string result = null;
            if (o is List<string>)
            {
                List<string> values = (List<string>)o;
                if (values.Count > 0)
                {
                    result = values[0];
                }
            }
            else if (o is string)
            {
                result = (string)o;
            }

            return (result);
        }

        /// <summary>
        /// Joins a List&lt;string&gt; with a ';' after every entry, e.g. ["a","b"] gives "a;b;"; an
        /// empty list yields null because nothing is appended, a string passes through, and other
        /// types give null.
        /// </summary>
        private static string ListObjectToString(object o)
        {
            if (o == null)
            {
                return null;
            }

            string result = null;
            if (o is List<string>)
            {
                List<string> values = (List<string>)o;
                foreach (string value in values)
                {
                    result += value + ";";
                }
            }
            else if (o is string)
            {
                result = (string)o;
            }

            return (result);
        }

        // Update built in properties
        private void UpdateBuiltInProperties()
        {
            // The database handle is held only for the NSFDbGetNoteInfo call and released in
            // finally; the expiry step below works on labels alone.
            IntPtr hDb = IntPtr.Zero;
            try
            {
                hDb = _notesDatabase.OpenNotesDb();
                ORIGINATORID originatorId;
                TIMEDATE modifiedDateTime;
                ushort noteClass;
                // Reads the originator ID, last-modified time and note class without opening the
                // note; a non-zero status becomes a NotesException.
                ushort err = NotesApi.NSFDbGetNoteInfo(hDb, NoteId, out originatorId, out modifiedDateTime, out noteClass);
                if (err != 0)
                {
                    throw new NotesException(NotesUtils.GetAPIError(err));
                }

                // The UNID text is File.Innards1, File.Innards0 and Note.Innards0, each as eight
                // hex digits, e.g. 0x1, 0x2 and 0x3 give "000000010000000200000003".
                _documentUniqueID = string.Format("{0}{1}{2}",
                    originatorId.File.Innards1.ToString("X8"),
                    originatorId.File.Innards0.ToString("X8"),
                    originatorId.Note.Innards0.ToString("X8"));
                DocLinkBuilder docLinkBuilder = new DocLinkBuilder(_notesDatabase.Server, _notesDatabase.Path);
                // Without a view UNID the link uses "0" as the view part, so ViewUniversalID must
                // be set before UpdateNotesProperties for it to appear.
                if (string.IsNullOrEmpty(_viewUniversalID))
                {
                    _identifier = docLinkBuilder.BuildUrl(_notesDatabase.ReplicaID, "0", _documentUniqueID);
                }
                else
                {
                    _identifier = docLinkBuilder.BuildUrl(_notesDatabase.ReplicaID, _viewUniversalID, _documentUniqueID);
                }

                try
                {
                    // The creation time comes from the Note part of the originator ID; if the
                    // conversion fails or the label already exists, the exception is swallowed and
                    // "created" stays missing or unchanged.
                    DateTime? createdDateTime = originatorId.Note.ToDateTime() as DateTime?;
                    _labelsToData.Add("created", createdDateTime.Value);
                }
                catch { /* ignore error in pdt creation */ }

                try
                {
                    // The modified time comes from NSFDbGetNoteInfo and its failures are swallowed
                    // the same way.
                    DateTime? modifiedDateTime2 = modifiedDateTime.ToDateTime() as DateTime?;
                    _labelsToData.Add("modified", modifiedDateTime2.Value);
                }
                catch { /* ignore error in pdt creation */ }
            }
            finally
            {
                if (hDb != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }

            try
            {
                object obj;
                // Only an "ExpireDate" label marks the note: an empty string leaves
                // "LotusNotes.Expired" unset, any other value sets it true and stores the value
                // cast to DateTime, and no label at all sets it false.
                if (_labelsToData.TryGetValue("ExpireDate", out obj))
                {
                    if (obj is string && string.IsNullOrEmpty(obj as string))
                    {
                        return;
                    }

                    _labelsToData.Add("LotusNotes.Expired", true);
                    _labelsToData.Add("LotusNotes.ExpireDate", (DateTime)obj);
                }
                else
                {
                    _labelsToData.Add("LotusNotes.Expired", false);
                }
            }
            catch { /* ignore error in pdt creation */ }
        }

        /// <summary>
        /// Runs an formula for information obtained with NSFComputWithForm.
        /// </summary>
        /// <param name="hComputedFormula">Handle to previously compiled formula. 
        /// pass (IntPtr.Zero) first so that it can be compiled and then pass compiled formula.</param>
        /// <returns>The formula results in the form of ValStr or Val.dblValue or lValue</returns>
        public object RunFormula(ref IntPtr hComputedFormula)
        {
            // With a non-zero handle the overload below ignores the formula text and runs the
            // compiled one.
            return RunFormula(String.Empty, ref hComputedFormula);
        }

        /// <summary>
        /// Runs the formula.
        /// </summary>
        /// <param name="formula">The formula.</param>
        /// <returns></returns>
        public object RunFormula(string formula)
        {
            // Compiles into a local handle that lives only for this call and is stopped in
            // finally, so repeated calls compile again each time.
            IntPtr hComputedFormula = IntPtr.Zero;
            try
            {
                return RunFormula(formula, ref hComputedFormula);
            }
            finally
            {
                if (hComputedFormula != IntPtr.Zero)
                {
                    NotesApi.NSFComputeStop(hComputedFormula);
                }
            }
        }

        /// <summary>
        /// Runs an formula for information obtained with NSFComputWithForm.
        /// </summary>
        /// <param name="hComputedFormula">Handle to previously compiled formula.
        /// pass (IntPtr.Zero) first so that it can be compiled and then pass compiled formula.</param>
        /// <returns>The formula results in the form of ValStr or Val.dblValue or lValue</returns>
        public object RunFormula(string formula, ref IntPtr hComputedFormula)
        {
            IntPtr hDb = IntPtr.Zero;
            IntPtr hNote = IntPtr.Zero;
            try
            {
                hDb = _notesDatabase.OpenNotesDb();
                // Each run opens the database and note and closes them in finally; the note handle
                // comes from the reference-counted OpenNote, so a handle an outer caller already
                // holds is reused.
                hNote = OpenNote(hDb);

                if (hComputedFormula == IntPtr.Zero)
                {
                    // First run: compile the formula and return the handle through the out
                    // parameter; the caller then owns it and stops it with NSFComputeStop, as
                    // RunFormula(string) does.
                    return (NotesUtils.RunFormula(formula, hDb, hNote, out hComputedFormula));
                }
                else
                {
                    return (NotesUtils.RunFormula(hComputedFormula, hDb, hNote));
                }
            }
            finally
            {
                // CloseNote lowers the count and only closes the note when this call was the one
                // that opened it.
                if (hNote != IntPtr.Zero)
                {
                    CloseNote();
                }
                if (hDb != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
        }

        /// <summary>
        /// Gets the Expected Value from the Formula
        /// </summary>
        /// <param name="formula">An formula for getting the value</param>
        /// <returns>value from the formula</returns>
        public object GetValueFromFormula(string formula)
        {
            try
            {
                // Null or empty formula text returns null without touching the note.
                if (string.IsNullOrEmpty(formula))
                {
                    return null;
                }

                object ret = RunFormula(formula);
                // A result that is a single empty string counts as no value; then the field's
                // default value formula is run when the formula text is exactly a field name of
                // the rendering form, and otherwise the formula is rebuilt with field defaults.
                if (!FormulaRunHasValidValue(ret))
                {
                    // Needs _renderingNotesForm from GetRenderingForm; without it the exception is
                    // caught below and null is returned.
                    if (IsFormContainsField(_renderingNotesForm.FieldsNames, formula))
                    {
                        NotesField tmpField = GetField(formula);
                        if (tmpField != null && !string.IsNullOrEmpty(tmpField.DefaultValueFormula))
                        {
                            ret = RunFormula(tmpField.DefaultValueFormula);
                        }
                    }
                    else
                    {
                        ret = GetValueFromReBuildFormulaRun(formula);
                        if (!FormulaRunHasValidValue(ret))
                        {
                            Log.WriteLine(LogLevel.ERROR, "NotesDocument", "Field Value could not evaluated from formula : '{0}'", formula);
                        }
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                // Any failure, including one from RunFormula, is logged and turned into null.
                Log.WriteLine(LogLevel.ERROR, "NotesDocument", "Failed to get value from formula : \"'{0}'\".", formula, e);
                return null;
            }
        }

        private bool FormulaRunHasValidValue(object value)
        {
            // Only a List<string> with exactly one empty entry is invalid; null, other types,
            // empty lists and longer lists count as valid.
            if (value is List<string>)
            {
                List<string> list = value as List<string>;
                if (list.Count == 1)
                {
                    if (list[0] == string.Empty)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Gets the Value from formulas to be rebuilt
        /// </summary>
        /// <param name="formula">An formula for getting the value</param>
        /// <returns>value from the rebuilt formula</returns>
        private object GetValueFromReBuildFormulaRun(string formula)
        {
            try
            {
                //split the string in to parts from "(" or ")" and replace each form field
                //with the value of its Default Value Formula
                string[] formulaParts = formula.Split('(', ')');

                // Parts starting with '@' or '"' are kept; other parts are tried whole and then
                // piece by piece split on ';', so in the example Status and Other can be replaced
                // by their default values.
                foreach (string part in formulaParts)
                {
                    if (!string.IsNullOrEmpty(part))
                    {
                        if (part.StartsWith(@"@")) continue;
                        if (part.StartsWith(@"""")) continue;

                        formula = RebuildFormula(formula, part);
                        string[] formulaParts1 = part.Split(';');
                        foreach (string part1 in formulaParts1)
                        {
                            if (!string.IsNullOrEmpty(part1))
                            {
                                if (part1.StartsWith(@"@")) continue;
                                if (part1.StartsWith(@"""")) continue;
                                formula = RebuildFormula(formula, part1);
                            }
                        }
                    }
                }
                // The rebuilt text is run with a freshly compiled formula; errors are logged and
                // null is returned.
                return RunFormula(formula);
            }
            catch (Exception e)
            {
                Log.WriteLine(LogLevel.ERROR, "NotesDocument", "Formula couldnot rebuild for evaluation : '{0}'", formula, e);
            }
            return null;
        }

        private bool IsFormContainsField(ReadOnlyCollection<string> fieldNames, string fieldname)
        {
            // Case-insensitive comparison through ToLower on both sides.
            foreach (string fieldName in fieldNames)
            {
                if (fieldName.ToLower().Equals(fieldname.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the Notes Field
        /// </summary>
        /// <param name="fieldname">field name whose notes field is to fetched</param>
        /// <returns>NotesField</returns>
        public NotesField GetField(string fieldname)
        {
            // Case-insensitive match by name over _renderingNotesForm.Fields; null when absent.
            foreach (NotesField field in _renderingNotesForm.Fields)
            {
                if (field.Name.ToLower() == fieldname.ToLower())
                {
                    return field;
                }
            }
            return null;
        }

        private string RebuildFormula(string formula, string fieldname)
        {
            // Text that is not a form field name, or a field without a default formula, leaves the
            // formula unchanged.
            if (IsFormContainsField(_renderingNotesForm.FieldsNames, fieldname))
            {
                //If the string is part of the form only then Rebuild the formula
                //with value of default Formula of that field
                NotesField field = GetField(fieldname);
                if (field != null && !string.IsNullOrEmpty(field.DefaultValueFormula))
                {
                    // The default value is wrapped in quotes as a text literal, e.g. a list result
                    // ["x","y"] becomes "x;y;" in quotes; an empty result leaves the name in
                    // place.
                    string value = ListObjectToString(RunFormula(field.DefaultValueFormula));
                    if (!string.IsNullOrEmpty(value))
                    {
                        formula = formula.Replace(fieldname, "\"" + value + "\"");
                    }
                }
            }
            return formula;
        }

        /// <summary>
        /// FixFormField()
        /// </summary>
        public void FixFormField()
        {
            // Lotus NotesDocument.Form function handles Form attribute in four different ways:
            // Form attribute does not exist for mail memos,
            // Form attribute is a Text field for a single Form and Document
            // Form attribute is a Text field for a multi-Form Document
            // Form attribute is a Text field for a single Form but containing the | character?!
            object obj;
            // A missing label gives "General".
            if (!_labelsToData.TryGetValue("LotusNotes.Form", out obj))
            {
                _singleFormName = "General";
            }
            else if (obj is string)
            {
                _singleFormName = obj as string;
            }
            else if (obj is List<string>)
            {
                // List values are joined with '|' after each name, e.g. ["Memo","Reply"] becomes
                // "Memo|Reply|".
                string names = "";
                foreach (string item in obj as List<string>)
                {
                    names += item + @"|";
                }
                _singleFormName = names;
            }
            else
            {
                // Any other stored type stops with a NotesException naming the type.
                throw new NotesException(@"Unsupported note 'Form' field type: " + obj.GetType());
            }
        }

        #region RTF Export functionality

        public bool RenderFieldRTF(CustomOptions cOptions, string fieldName, string targetFileName, IDictionary<string, string> attachments, Common.ExecutionReport.IExecutionReport executionReport)
        {
            string tempFileName;
            // DOCX output is written straight to the target; other types go through a temp file
            // that ConvertToType turns into targetFileName and that finally deletes.
            if (cOptions.DestinationFileType == OutputFileType.DOCX)
            {
                tempFileName = targetFileName;
            }
            else
            {
                tempFileName = Path.GetTempFileName();
            }

            IntPtr hDB = IntPtr.Zero;
            IntPtr hNote = IntPtr.Zero;
            try
            {
                hDB = _notesDatabase.OpenNotesDb();
                hNote = OpenNote(hDB);

                // FIND Form note ID without doing NSFNoteOpen
                NOTEID formNoteId;
                // The not-found text is ignored here; formNoteId goes to the handler as
                // GetDesignFormNoteID left it.
                GetDesignFormNoteID(hDB, out formNoteId);

                //Decrypt Note For BLOB files to be decrypted
                bool isSealed = false;
                bool isSigned = false;
                // The signed flag is read but only the sealed flag leads to NSFNoteDecrypt, called
                // with flags 0.
                NotesApi.NSFNoteIsSignedOrSealed(hNote, ref isSigned, ref isSealed);
                if (isSealed)
                {
                    ENCRYPTION_KEY key;
                    NotesApi.NSFNoteDecrypt(hNote, 0, out key);
                }

                NotesRTFHandler notesHTMLHandler = new NotesRTFHandler(hNote, hDB, this._noteId.ToString(), cOptions, attachments, _duplicateAttachments, executionReport, formNoteId.NoteID, _psi);
                // A false result from ProcessCDField skips the conversion, and the method still
                // reports true.
                if (!notesHTMLHandler.ProcessCDField(fieldName, tempFileName))
                {
                    return true;
                }

                if (cOptions.DestinationFileType != OutputFileType.DOCX)
                {
                    // ConvertToType writes targetFileName from the temp file in the requested
                    // type.
                    AsposeUtils.ConvertToType(tempFileName, targetFileName, cOptions.DestinationFileType);
                }

                return true;
            }
            catch (NotesException e)
            {
                Log.WriteLine(LogLevel.ERROR, "LotusNotes", "Failed to retrieve html value of Notes Field '{0}'.", fieldName, e);
                return false;
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                {
                    CloseNote();
                }
                if (hDB != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
                // Removal applies only when a temp file was used; delete errors are swallowed.
                try
                {
                    if (cOptions.DestinationFileType != OutputFileType.DOCX)
                    {
                        File.Delete(tempFileName);
                    }
                }
                catch { /* ignore delete error */ }
            }
        }

        /// <summary>
        /// Renders the whole note as laid out by its design form: the form's $BODY is walked by
        /// CDDocumentContextBuilder into compound text, written to a CD file and turned into the
        /// target file by NotesRTFHandler. The form note and document are opened with NSFNoteOpen
        /// directly rather than through OpenNote, so they are closed with NSFNoteClose in finally
        /// and do not touch the reference count.
        /// </summary>
        public unsafe bool RenderDocumentRTF(CustomOptions cOptions, string targetFileName, IDictionary<string, string> attachments, Common.ExecutionReport.IExecutionReport executionReport)
        {
            IntPtr hDB = IntPtr.Zero;
            IntPtr hNote = IntPtr.Zero;
            IntPtr hFormNote = IntPtr.Zero;
            IntPtr stgCD = IntPtr.Zero;

            try
            {
                hDB = _notesDatabase.OpenNotesDb();
                // A note without a form label cannot be laid out, so this fails before any native
                // object is created.
                if (!_labelsToData.ContainsKey("LotusNotes.Form"))
                {
                    throw new NotesException("Notes item does not contain 'Form' attribute");
                }

                // FIND Form note ID without doing NSFNoteOpen
                NOTEID formNoteId;
                string notFound = GetDesignFormNoteID(hDB, out formNoteId);

                // Unlike RenderFieldRTF, a failed form lookup ends the render here.
                if (!string.IsNullOrEmpty(notFound))
                {
                    throw new NotesException(notFound);
                }

                IntPtr hCompound;
                ushort err = NotesApi.CompoundTextCreate(IntPtr.Zero, null, out hCompound);
                if (err != 0)
                {
                    throw new NotesException(NotesUtils.GetAPIError(err));
                }

                // Open Design Form
                err = NotesApi.NSFNoteOpen(hDB, formNoteId, 0, out hFormNote);
                if (err != 0)
                {
                    throw new NotesException(NotesUtils.GetAPIError(err));
                }

                //Open Document 
                err = NotesApi.NSFNoteOpen(hDB, _noteId, 0, out hNote);
                // The plain open is tried first; a failure retries with the extended flags before
                // giving up.
                if (err != 0)
                {
                    err = NotesApi.NSFNoteOpenExt(hDB, _noteId, 0x03000000, out hNote);//0x03000000 is for sealed and encrypted document
                }
                if (err != 0)
                {
                    throw new NotesException(NotesUtils.GetAPIError(err));
                }

                bool isSealed = false;
                bool isSigned = false;
                NotesApi.NSFNoteIsSignedOrSealed(hNote, ref isSigned, ref isSealed);
                if (isSealed)
                {
                    ENCRYPTION_KEY key;
                    NotesApi.NSFNoteDecrypt(hNote, 0, out key);
                }

                // Gather all source data
                Dictionary<int, int> tableSkipRowCount = new Dictionary<int, int>(0);
                // The row and column maps start empty and are passed to BuildCDContext;
                // pabNoteForm starts with the form note ID mapped to Form and is cleared once the
                // builder is done.
                Dictionary<int, int> tableSkipColumnCount = new Dictionary<int, int>(0);
                Dictionary<uint, string> pabNoteForm = new Dictionary<uint, string>();
                pabNoteForm.Add(formNoteId.NoteID, Form);

                //Get a valid form name from the dictionary
                string formFieldName;
                // FormFieldNameEntries is cast to a Dictionary; a missing map or a missing entry
                // for Form leaves formFieldName empty.
                if (cOptions.FormFieldNameEntries == null || !((Dictionary<string, string>)cOptions.FormFieldNameEntries).TryGetValue(Form, out formFieldName))
                {
                    formFieldName = string.Empty;
                }

                CDDocumentContextBuilder cdBuilder = new CDDocumentContextBuilder(this, _notesDatabase, true, cOptions.SelectHideFormFlag, formFieldName, formNoteId, pabNoteForm, _psi);
                // CurrentPabId is static on CDContextBuilderBase, so it is reset before every
                // build.
                CDContextBuilderBase.CurrentPabId = 0;
                // The builder gets this document and the form note; its status decides below
                // between the form layout and plain rendering.
                err = cdBuilder.BuildCDContext(hFormNote, "$BODY", ref hCompound, tableSkipRowCount, tableSkipColumnCount, true, 0);
                cdBuilder.Dispose();
                pabNoteForm.Clear();

                // ERR_ITEM_NOT_FOUND drops the partly built compound text, creates a new one and
                // renders the note with CompoundTextAddRenderedNote instead.
                if (err == NotesApi.ERR_ITEM_NOT_FOUND)
                {
                    // Could not find match Form for this Document, so render without any Form
                    NotesApi.CompoundTextDiscard(hCompound);
                    NotesApi.CompoundTextCreate(IntPtr.Zero, null, out hCompound);

                    err = NotesApi.CompoundTextAddRenderedNote(hCompound, hNote, IntPtr.Zero, 0);
                    if (err != 0)
                    {
                        throw new NotesException(NotesUtils.GetAPIError(err));
                    }
                }
                else if (err != 0)
                {
                    throw new NotesException(NotesUtils.GetAPIError(err));
                }

                // Compound text is now in memory. Need to get a useful data from it but NotesLibrary.CompoundTextGetSummaryText()
                // will take only 5 KB. Also, extracting image from file will result in only file reference without hash value to the actual file.
                // So writing compound text to temporary file.
                StringBuilder fileName = new StringBuilder(256);
                uint length = 0;
                // CompoundTextClose hands back either a memory handle in stgCD with its length or,
                // when the content went to a file, that file's name in the 256-character buffer.
                err = NotesApi.CompoundTextClose(hCompound, ref stgCD, ref length, fileName, (ushort)fileName.Capacity);
                if (err != 0)
                {
                    NotesApi.CompoundTextDiscard(hCompound);
                    throw new NotesException(NotesUtils.GetAPIError(err));
                }

                string rtfTargetFileName;
                // Same DOCX shortcut as RenderFieldRTF: other types get an intermediate temp file
                // that is converted at the end.
                if (cOptions.DestinationFileType == OutputFileType.DOCX)
                {
                    rtfTargetFileName = targetFileName;
                }
                else
                {
                    rtfTargetFileName = Path.GetTempFileName();
                }

                string rtfCDFile = Path.GetTempFileName();
                try
                {
                    if (stgCD != IntPtr.Zero)
                    {
                        // The memory object is locked to get a byte pointer, copied into
                        // rtfCDFile, then unlocked and freed; errors while freeing are swallowed.
                        byte* pCD = NotesApi.OSLockObject(stgCD);
                        NotesUtils.WriteFile(rtfCDFile, pCD, 0, (int)length);
                        try
                        {
                            NotesApi.OSUnlockObject(stgCD);
                            NotesApi.OSMemFree(stgCD);
                        }
                        catch { /* ignore freeing error */ }
                    }
                    else
                    {
                        // With no memory handle the API's own file is used; if it gave neither,
                        // there is nothing to render and false is returned.
                        if(fileName.ToString() !="")
                        {
                           rtfCDFile= fileName.ToString();
                        }
                        else
                        {
                            return false;
                        }
                    }

                    NotesRTFHandler notesHTMLHandler = new NotesRTFHandler(hNote, hDB, this._noteId.ToString(), cOptions, attachments, _duplicateAttachments, executionReport, formNoteId.NoteID, _psi);
                    // Reads the CD file and writes the RTF result to rtfTargetFileName.
                    notesHTMLHandler.ProcessCDFile(rtfCDFile, rtfTargetFileName);
                    if (cOptions.DestinationFileType != OutputFileType.DOCX)
                    {
                        AsposeUtils.ConvertToType(rtfTargetFileName, targetFileName, cOptions.DestinationFileType);
                    }
                    return true;
                }
                finally
                {
                    try
                    {
                        if (cOptions.DestinationFileType != OutputFileType.DOCX)
                        {
                            File.Delete(rtfTargetFileName);
                        }
                        // The CD file is deleted even when it is the file named by
                        // CompoundTextClose.
                        File.Delete(rtfCDFile);
                    }
                    catch { /* ignore delete error */ }
                }
            }
            finally
            {
                if (hFormNote != IntPtr.Zero)
                {
                    NotesApi.NSFNoteClose(hFormNote);
                }
                if (hNote != IntPtr.Zero)
                {
                    NotesApi.NSFNoteClose(hNote);
                }
                if (hDB != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
        }
        #endregion

        #region Infopath Export Functionality
        /// <summary>
        /// Fills missing InfoPath field values from their default formulas and writes the form with
        /// InfoPathFormGenerator; returns false on any failure, which is logged.
        /// </summary>
        public bool RenderDocumentToInfoPathDocument(string targetFileName, IDictionary<string, string> attachments, Common.ExecutionReport.IExecutionReport executionReport,
            Dictionary<string, InfoPathFormTemplate> infoPathFormTemplates, Dictionary<string, string> rtfToValue)
        {
            // Stays false unless the generator reports success.
            bool success = false;
            try
            {
                // This open is closed either just before the not-found throw or in the inner
                // finally, so each path closes it once.
                IntPtr hDB = _notesDatabase.OpenNotesDb();

                // FIND Form note ID without doing NSFNoteOpen
                NOTEID formNoteId;
                string notFound = GetDesignFormNoteID(hDB, out formNoteId);
                if (!string.IsNullOrEmpty(notFound))
                {
                    if (hDB != IntPtr.Zero)
                    {
                        _notesDatabase.CloseNotesDb();
                    }
                    throw new NotesException(notFound);
                }

                // Templates are keyed by replica ID, '#' and the form note ID in eight hex digits,
                // e.g. replica "ABC" and note 538 give "ABC#0000021A".
                string registredFormId = _notesDatabase.ReplicaID + "#" + formNoteId.NoteID.ToString("X8");
                try
                {
                    //Some Notes Forms are stored in the Notes Database with a diffrent Form Name,
                    //so the Form Template cannot be found by id. In that case find the form by name.
                    InfoPathFormTemplate formTemplate;
                    if (!infoPathFormTemplates.TryGetValue(registredFormId, out formTemplate))
                    {
                        formTemplate = GetFormTemplateByName(infoPathFormTemplates);
                    }

                    if (formTemplate != null)
                    {
                        if (attachments != null && attachments.Count > 0)
                        {
                            // Attachment renaming runs only when there are attachments, and scans
                            // the rich text fields named by rtfToValue's keys.
                            FixAttachmentForInfoPath(attachments, new List<string>(rtfToValue.Keys));
                        }

                        // Compute InfoPath Controls
                        foreach (InfoPathField iField in formTemplate.InfoPathFields.Values)
                        {
                            if (iField.IPFieldType == InfoPathFieldType.CheckBox)
                            {
                                // Check box field names carry a suffix after '-', e.g. "Color-Red"
                                // is looked up as "Color".
                                string name = iField.Name.Substring(0, iField.Name.IndexOf('-'));
                                name = NotesUtils.ConvertToLMBCS(name);
                                //we add data check box who are not computed and are not in Notes database
                                if (!HasField(name) && !formTemplate.ModifiedFields.ContainsKey(name))
                                {
                                    // Default values are added only for fields absent from the
                                    // note and not listed in ModifiedFields, so values already
                                    // stored are not replaced.
                                    NotesUtils.AddLabelData(LabelsToData, name, GetValueFromFormula(iField.DefaultFormula));
                                }
                            }

                            //we add data to fields who are not computed and are not in Notes database
                            if (!HasField(NotesUtils.ConvertToLMBCS(iField.Name)) && !formTemplate.ModifiedFields.ContainsKey(iField.Name))
                            {
                                // The same rule for every field, using the LMBCS form of the name
                                // as the label key.
                                NotesUtils.AddLabelData(LabelsToData, NotesUtils.ConvertToLMBCS(iField.Name), GetValueFromFormula(iField.DefaultFormula));
                            }

                            if (iField.IPFieldType == InfoPathFieldType.PeoplePicker)
                            {
                                // For people pickers, each picked name that matches an ACL entry
                                // gets its own label holding the entry's type, unless a label by
                                // that name exists.
                                string pickedUser = NotesUtils.ConvertToLMBCS(iField.Name);
                                if (_labelsToData.ContainsKey(pickedUser))
                                {
                                    List<string> users = _labelsToData[pickedUser] as List<string>;
                                    // A single string value is wrapped in a one-item list.
                                    if (users == null)
                                    {
                                        users = new List<string>();
                                        users.Add(_labelsToData[pickedUser] as string);
                                    }
                                    // The ACL is fetched again for each people-picker field that
                                    // has a value.
                                    List<NotesAce> aces = _notesDatabase.GetAcls();
                                    if (aces != null)
                                    {
                                        foreach (var ace in aces)
                                        {
                                            if (users.Contains(ace.Name) && !_labelsToData.ContainsKey(ace.Name))
                                            {
                                                _labelsToData.Add(ace.Name, ace.EntityType.ToString());
                                            }
                                        }
                                    }
                                }

                            }
                        }//foreach(fields)

                        // Renamed fields are merged into the template's ModifiedFields, keeping
                        // entries already there; this changes the template object held in
                        // infoPathFormTemplates.
                        if (_renamedFieldNames != null)
                        {
                            foreach (var item in _renamedFieldNames)
                            {
                                if (!formTemplate.ModifiedFields.ContainsKey(item.Key))
                                {
                                    formTemplate.ModifiedFields.Add(item.Key, item.Value);
                                }

                            }
                        }

                        InfoPathFormGenerator formGenerator = new InfoPathFormGenerator(formTemplate, LabelsToData, rtfToValue, attachments, this._duplicateAttachments);
                        // The generator writes into the target's directory under its file name,
                        // and its result becomes the method's result.
                        success = formGenerator.Generate(Path.GetDirectoryName(targetFileName), Path.GetFileName(targetFileName));
                    }
                    else
                    {
                        // Without a template the document is skipped and false is returned.
                        Log.WriteLine(LogLevel.ERROR, "LotusNotes", "Form template for the document not found in the list. Form Id : '{0}'.", registredFormId);
                    }
                    return success;
                }
                catch (Exception ex)
                {
                    // Failures inside are logged and success stays false; the outer catch only
                    // sees failures of the open and the form lookup.
                    Log.WriteLine(LogLevel.ERROR, "LotusNotes", "Exception occured while processing document of form Id '{0}'.", registredFormId, ex);
                }
                finally
                {
                    if (hDB != IntPtr.Zero)
                    {
                        _notesDatabase.CloseNotesDb();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.WARNING, typeof(NotesDocument), "Failed to render document to infopath form id {0} Title {1}",
                    this._noteId, this.Title, ex);
            }
            return success;
        }

        private void FixAttachmentForInfoPath(IDictionary<string, string> attachments, List<string> richTextFields)
        {
            // Fix image for InfoPath
            _documentAttachments = new Dictionary<string, string>(0);
            // Only attachments of this note are kept, that is keys starting with ID such as
            // "0000021A_report.pdf".
            foreach (var kv in attachments)
            {
                if (kv.Key.StartsWith(this.ID))
                {
                    _documentAttachments[kv.Key] = kv.Value;
                }
            }

            // If there is no attachment. Don't go through notes attachment.
            if (_documentAttachments.Count == 0)
            {
                return;
            }

            IntPtr hDatabase = IntPtr.Zero;
            IntPtr hNote = IntPtr.Zero;

            try
            {
                hDatabase = _notesDatabase.OpenNotesDb();
                hNote = OpenNote(hDatabase);

                // CompositeData Records stores Image. Therefore scan the Notes CD record to get image (Hotspot Records (V4 and V5)
                foreach (string fieldName in richTextFields)
                {
                    BLOCKID pBlockId;
                    ushort pusItemValueLength;
                    BLOCKID pBufferBlockID;
                    uint pdwBufferLength;
                    // NSFItemInfo and then NSFItemInfoNext walk each item segment of the field,
                    // and each segment's CD records go to HandleAttachment; _hNote is the handle
                    // OpenNote has just set.
                    ushort status = NotesApi.NSFItemInfo(_hNote, fieldName, (ushort)fieldName.Length,
                         out pBlockId, out pusItemValueLength, out pBufferBlockID, out pdwBufferLength);

                    while (status == 0)
                    {
                        // A stop request ends this field's scan; later fields stop at their first
                        // check.
                        if (_psi.StopSignaled)
                        {
                            break;
                        }

                        NotesApi.EnumCompositeBuffer(pBufferBlockID, pdwBufferLength, HandleAttachment, IntPtr.Zero);

                        status = NotesApi.NSFItemInfoNext(_hNote, pBlockId, fieldName, (ushort)fieldName.Length, out pBlockId, out pusItemValueLength, out pBufferBlockID, out pdwBufferLength);
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.ERROR, "LotusNotes", "FixAttachmentForInfoPath() Exception occured while fixing attachments for InfoPath.", ex);
                return;
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                {
                    CloseNote();
                }
                if (hDatabase != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }

                // _documentAttachments exists only for the scan; clearing it here makes
                // HandleAttachment do nothing outside this method.
                _documentAttachments.Clear();
                _documentAttachments = null;
            }
        }

        /// <summary>
        /// Callback for EnumCompositeBuffer; it returns 0 on every path so enumeration continues,
        /// and acts only on file hotspot records.
        /// </summary>
        private unsafe ushort HandleAttachment(IntPtr recordPtr, ushort recordType, uint recordLength, IntPtr vContext)
        {
            if (this._psi.StopSignaled)
            {
                // After a stop request every later record is passed over.
                return 0;
            }

            switch ((SIG_CD)recordType)
            {
                case SIG_CD.SIG_CD_V4HOTSPOTBEGIN:
                case SIG_CD.SIG_CD_HOTSPOTBEGIN:
                case SIG_CD.SIG_CD_V5HOTSPOTBEGIN:
                    {
                        CDHOTSPOTBEGIN* ptr = (CDHOTSPOTBEGIN*)recordPtr.ToPointer();
                        CDHOTSPOTBEGIN record = *ptr;

                        // This help in replacing attachemnt for if the document is not delivered
                        if (record.Type == HotSpotRecType.HOTSPOTREC_TYPE_FILE || record.Type == HotSpotRecType.HOTSPOTREC_TYPE_Type10)
                        {
                            // The hotspot data after the fixed header holds the attachment name
                            // and the original file name, each ended by '\0'; e.g.
                            // "a.pdf\0b.docx\0" gives attachmentName "a.pdf" and oldName "b.docx".
                            string content = NotesUtils.OSTranslate((byte*)ptr + NotesApi.ODSLength(SIG_TYPE._CDHOTSPOTBEGIN), (ushort)record.DataLength);
                            string attachmentName = content.Substring(0, content.IndexOf('\0'));
                            attachmentName = NotesUtils.GetValidFileName(attachmentName);
                            string keyName = this.ID + "_" + attachmentName;
                            string oldName = content.Substring(attachmentName.Length + 1, content.Length - attachmentName.Length - 2);
                            string path = string.Empty;
                            if (_documentAttachments != null)
                            {
                                // Looks up ID_name first, then ID_name plus the original file's
                                // extension.
                                if (!_documentAttachments.TryGetValue(keyName, out path))
                                {
                                    string ext = System.IO.Path.GetExtension(oldName);
                                    _documentAttachments.TryGetValue(keyName + ext, out path);
                                }
                            }

                            // Only a stored file without an extension is renamed, to its path plus
                            // the original extension; an existing target is reused without moving.
                            if (_documentAttachments != null && !string.IsNullOrEmpty(path) && !System.IO.Path.HasExtension(path))
                            {
                                string ext = System.IO.Path.GetExtension(oldName);
                                string targetPath = path + ext;
                                if (!File.Exists(targetPath))
                                {
                                    Log.WriteLine(LogLevel.ERROR, "LotusNotes", "HandleAttachment(): Moving attachment file from '{0}' to '{1}'.", path, targetPath);
                                    File.Move(path, targetPath);
                                    if (!File.Exists(targetPath))
                                    {
                                        Log.WriteLine(LogLevel.ERROR, "LotusNotes", "HandleAttachment(): Failed to move file from '{0}' to '{1}'.", path, targetPath);
                                    }
                                }

                                // _attachments, not the dictionary passed to
                                // FixAttachmentForInfoPath, gets the new entry keyed by file name,
                                // and the ID_name entry is removed.
                                this._attachments[Path.GetFileName(targetPath)] = targetPath;
                                this._attachments.Remove(keyName);
                            }
                        }
                        break;
                    }
            }
            return 0;
        }

        private InfoPathFormTemplate GetFormTemplateByName(Dictionary<string, InfoPathFormTemplate> infoPathFormTemplates)
        {
            // Compares each template's FormName with every name in AllForms without case and
            // returns the first hit in template order; a stop request returns null.
            List<string> formNames = this.AllForms;
            foreach (InfoPathFormTemplate template in infoPathFormTemplates.Values)
            {
                if (this._psi.StopSignaled)
                {
                    return null;
                }

                for (int i = 0; i < formNames.Count; i++)
                {
                    if (this._psi.StopSignaled)
                    {
                        return null;
                    }

                    if (string.Compare(template.FormName, formNames[i], true/* case insensitive */) == 0)
                    {
                        return template;
                    }
                }
            }
            return null;
        }

        #endregion

        #region Notes Design Form

        /// <summary>
        /// Finds the design form note for this document's form names in three passes and returns an
        /// error text that is empty on success; designNote gets the found ID, or the rendering
        /// form's ID when duplicates were resolved.
        /// </summary>
        private string GetDesignFormNoteID(IntPtr dbHandle, out NOTEID designNote)
        {
            designNote = new NOTEID();
            string notFound = string.Empty;
            ushort ret = 0;

            string designFormName = "";
            List<string> allForms = this.AllForms;
            for (int index = 0; index < allForms.Count; index++)
            {
                // If a stop arrives before the first lookup, ret stays 0, so the method reports
                // success with an empty NOTEID.
                if (this._psi.StopSignaled)
                {
                    break;
                }

                designFormName = allForms[index];

                // First to try convert the form in any public
                ret = NotesApi.NIFFindDesignNoteExt(dbHandle, designFormName, 4 /* NoteClass.Form */, DESIGN_FLAG.DFLAGPAT_NOHIDDENNOTES/* 0x04 */, out designNote);
                // A failed lookup retries with the name converted to LMBCS before moving to the
                // next form name.
                if (ret != 0)
                {
                    designFormName = NotesUtils.ConvertToLMBCS(designFormName);
                    ret = NotesApi.NIFFindDesignNoteExt(dbHandle, designFormName, 4 /* NoteClass.Form */, DESIGN_FLAG.DFLAGPAT_NOHIDDENNOTES/* 0x04 */, out designNote);
                }

                // We found it and now exit the loop!
                if (ret == 0)
                {
                    break;
                }
            }

            // If we still not find it then we will try old way finding form without set conditionl flags
            if (ret != 0)
            {
                // The fallback lookup uses only the original names, without the hidden-note
                // filter.
                for (int index = 0; index < allForms.Count; index++)
                {
                    if (this._psi.StopSignaled)
                    {
                        break;
                    }

                    designFormName = allForms[index];
                    ret = NotesApi.NIFFindDesignNote(dbHandle, designFormName, 4 /* NoteClass.Form */, out designNote);

                    if (ret == 0)
                    {
                        break;
                    }
                }

                if (ret != 0)
                {
                    // The message names the last form name tried.
                    notFound = "Failed to locate form: " + designFormName;
                }
            }

            // Handle Duplicate Case
            if (this._isFormNameDuplicate && this._renderingNotesForm != null && this._renderingNotesForm.FormID.NoteID != 0)
            {
                // When GetRenderingForm chose among duplicates, its form ID wins over any lookup
                // result; notFound is not cleared by this.
                designNote = this._renderingNotesForm.FormID;
            }

            return notFound;
        }
        #endregion

        #region Parent ID
        private void LoadParentNoteId()
        {
            if (_parentNodeId.HasValue)
            {
                return; // Already loaded
            }

            // Set to 0 before opening, so an exception leaves 0 cached and later reads don't try
            // again.
            _parentNodeId = new NOTEID(0);

            // Open database and note
            IntPtr hDB = IntPtr.Zero;
            try
            {
                hDB = _notesDatabase.OpenNotesDb();
                LoadParentNoteId(hDB);
            }
            finally
            {
                if (hDB != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
        }

        private void LoadParentNoteId(IntPtr dbHandle)
        {
            IntPtr hNote = IntPtr.Zero;
            try
            {
                hNote = OpenNote(dbHandle);

                uint COLLATION = 0;
                NotesApi.NSFNoteGetInfo(hNote, (ushort)10, out COLLATION); // _NOTE_PARENT = 10
                // The value read replaces the 0 placeholder.
                _parentNodeId = new NOTEID(COLLATION);
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                {
                    CloseNote();
                }
            }
        }
        #endregion

        public void AddAttachments(IDictionary<string, string> attachments)
        {
            // Each pair is stored through AddAttachmentToStore, replacing any entry with the same
            // name.
            foreach (var item in attachments)
            {
                AddAttachmentToStore(item.Key, item.Value);
            }
        }

        #region Private methods

        /// <summary>
        /// Adds attachment to tmp file store
        /// </summary>
        /// <param name="internalName"></param>
        /// <param name="path"></param>
        public void AddAttachmentToStore(string internalName, string path)
        {
            _attachments[internalName] = path;
        }

        /// <summary>
        /// Extracts list of readers if they exists
        /// </summary>
        private void LoadReaders()
        {
            if (_readers != null)
            {
                return; // Readers already loded
            }

            // GetFieldStringList marks a repeated entry with "Role:"; empty entries are removed
            // afterwards.
            _readers = this.GetFieldStringList("$READERS");
            _readers.RemoveAll(string.IsNullOrEmpty);
        }

        /// <summary>
        /// Gets HTML value from "CD" field.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public string GetFieldText(string fieldName)
        {
            // Returns the plain text of a rich text field as its CD text records joined with '\n',
            // or "" when the field is found neither under its name nor under its LMBCS form.
            IntPtr hDatabase = IntPtr.Zero;
            IntPtr hNote = IntPtr.Zero;

            try
            {
                hDatabase = _notesDatabase.OpenNotesDb();
                hNote = OpenNote(hDatabase);

                BLOCKID pBlockId;
                ushort pusItemValueLength;
                BLOCKID pBufferBlockID;
                uint pdwBufferLength;
                ushort status = NotesApi.NSFItemInfo(_hNote, fieldName, (ushort)fieldName.Length,
                     out pBlockId, out pusItemValueLength, out pBufferBlockID, out pdwBufferLength);

                // This is to fix the Non-Public Notes field issue
                if (status != 0)
                {
                    fieldName = NotesUtils.ConvertToLMBCS(fieldName);
                    status = NotesApi.NSFItemInfo(_hNote, fieldName, (ushort)fieldName.Length,
                         out pBlockId, out pusItemValueLength, out pBufferBlockID, out pdwBufferLength);
                }

                if (status != 0)
                {
                    return "";
                }

                // Extract the text from the CD record(s) (or equivalent) and place
                // it in the document string. CD records can	be split so we may need to
                // iterate over more than one.

                if (_documentText == null)
                {
                    _documentText = new StringBuilder();
                }

                // Each segment is walked by ExtractFieldText, which appends into the static
                // _documentText.
                while (status == 0)
                {
                    if (this._psi.StopSignaled)
                    {
                        break;
                    }

                    NotesApi.EnumCompositeBuffer(pBufferBlockID, pdwBufferLength, ExtractFieldText, IntPtr.Zero);

                    status = NotesApi.NSFItemInfoNext(_hNote, pBlockId, fieldName, (ushort)fieldName.Length, out pBlockId, out pusItemValueLength, out pBufferBlockID, out pdwBufferLength);
                }

                try
                {
                    return _documentText.ToString();
                }
                finally
                {
                    // Runs after the string is taken, so the shared buffer is empty for the next
                    // call.
                    _documentText.Length = 0;
                }
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                {
                    CloseNote();
                }
                if (hDatabase != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
        }

        /// <summary>
        /// Extracts text field value
        /// </summary>
        /// <param name="recordPtr"></param>
        /// <param name="recordType"></param>
        /// <param name="recordLength"></param>
        /// <param name="vContext"></param>
        private ushort ExtractFieldText(IntPtr recordPtr, ushort recordType, uint recordLength, IntPtr vContext)
        {
            // Returns 0 in every case so enumeration goes on; only SIG_CD_TEXT records add text.
            if (this._psi.StopSignaled)
            {
                return 0;
            }

            switch ((SIG_CD)recordType)
            {
                case SIG_CD.SIG_CD_TEXT:
                    AppendTextFromRecord(recordPtr);
                    break;
                default:
                    break;
            }
            return 0;
        }

        /// <summary>
        /// Appends text from the record to the collection
        /// </summary>
        /// <param name="recordPtr"></param>
        private unsafe void AppendTextFromRecord(IntPtr recordPtr)
        {
            CDTEXT* ptr = (CDTEXT*)recordPtr.ToPointer();
            CDTEXT record = *ptr;
            // The text follows the fixed CDTEXT part, so its length is the record length minus
            // that part, e.g. a 30-byte record with a 10-byte fixed part gives 20 bytes.
            string temp = NotesUtils.OSTranslate((byte*)ptr + NotesApi.ODSLength(SIG_TYPE._CDTEXT), (ushort)(record.Header.Length - NotesApi.ODSLength(SIG_TYPE._CDTEXT)));
            // Embedded nulls become spaces so the text stays one string.
            temp = temp.Replace('\0', ' ');
            // When the new text would not fit the remaining capacity, a builder sized for both is
            // created; either way the record adds its text plus '\n'.
            if (temp.Length >= _documentText.Capacity - _documentText.Length)
            {
                string strTmp = _documentText.ToString();
                _documentText = new StringBuilder(strTmp.Length + temp.Length);
                _documentText.Append(strTmp + temp + '\n');
            }
            else
            {
                _documentText.Append(temp + '\n');
            }
        }

        #region RTF Field
        /// <summary>
        /// 
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="attachments"></param>
        /// <returns></returns>
        public string GetFieldHTML(string fieldName, IDictionary<string, string> attachments, CustomOptions cOptions, Common.ExecutionReport.IExecutionReport executionReport)
        {
            //if Rtf already exist return no need to recontruct it and do all jokes again
            if (_FieldToFieldHtmlPath.ContainsKey(fieldName))
            {
                // On a cache hit the attachments, options and report of this call are not looked
                // at.
                return _FieldToFieldHtmlPath[fieldName];
            }

            IntPtr hDB = IntPtr.Zero;
            IntPtr hNote = IntPtr.Zero;

            // The temp file receives the handler's output; it and a sibling .html are deleted in
            // finally, while the HTML result lives in a separate temp store and is kept.
            string tempFileName = Path.GetTempFileName();
            string ole = NotesTempStoreManager.GetOleTmpStore();

            try
            {
                hDB = _notesDatabase.OpenNotesDb();
                hNote = OpenNote(hDB);

                // FIND Form note ID without doing NSFNoteOpen
                NOTEID formNoteId;
                // A failed form lookup is passed over; formNoteId goes to the handler as
                // GetDesignFormNoteID left it.
                GetDesignFormNoteID(hDB, out formNoteId);

                NotesRTFHandler notesHTMLHandler = new NotesRTFHandler(hNote, hDB, this._noteId.ToString(), cOptions, attachments, _duplicateAttachments, executionReport, formNoteId.NoteID, _psi);
                // A field the handler cannot process yields "" and is not cached.
                if (!notesHTMLHandler.ProcessCDField(fieldName, tempFileName))
                {
                    return "";
                }

                string tmpOleStore = NotesTempStoreManager.GetFreeTmpStore();
                // The HTML file is named after the temp file plus ".html" inside the free store,
                // e.g. "tmp1A.tmp.html".
                string tmpHtmlOleDestination = Path.Combine(tmpOleStore, Path.GetFileName(tempFileName) + ".html");

                AsposeUtils.ConvertToType(tempFileName, tmpHtmlOleDestination, OutputFileType.HTML);
                AsposeUtils.ExtractFileFromOle(tempFileName, ole, this.ID, attachments, notesHTMLHandler, tmpHtmlOleDestination);

                DirectoryInfo dInfo = new DirectoryInfo(tmpOleStore);

                // Every non-.html file the conversion left in the store is recorded as an image
                // attachment under ID_filename, first path kept.
                foreach (FileInfo fInfo in dInfo.GetFiles())
                {
                    if (string.Compare(fInfo.Extension, ".html", true) != 0)
                    {
                        string newKey = this.ID + "_" + fInfo.Name;
                        if (!_htmlImageAttachments.ContainsKey(newKey))
                        {
                            _htmlImageAttachments[newKey] = fInfo.FullName;
                        }
                    }
                }
                // NotesUtils.FixHtmlForAttachments gets the HTML path, this note's ID and both
                // attachment maps.
                NotesUtils.FixHtmlForAttachments(tmpHtmlOleDestination, this.ID, _duplicateAttachments, attachments);

                _FieldToFieldHtmlPath[fieldName] = tmpHtmlOleDestination;
                return tmpHtmlOleDestination;
            }
            catch (NotesException ex)
            {
                // Only NotesException is turned into ""; nothing is cached then, so the next call
                // tries again.
                Log.WriteLine(LogLevel.ERROR, "LotusNotes", "Failed to read html value of Notes Field '{0}'.", fieldName, ex);
                return "";
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                {
                    CloseNote();
                }
                if (hDB != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }

                try
                {
                    if (!String.IsNullOrEmpty(tempFileName))
                    {
                        File.Delete(tempFileName);
                        File.Delete(tempFileName + ".html");
                    }
                }
                catch { /* ignore delete error */ }
            }
        }

        /// <summary>
        /// Gets the HTML value from the field for INFOPATH FORM
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns>HTML value</returns>
        public Dictionary<string, string> GetFieldHTMLInfoPath(string fieldName, CustomOptions cOptions, Common.ExecutionReport.IExecutionReport executionReport, out string rtfString)
        {
            // rtfString is first taken from the HTML cache, so a hit on the image cache below
            // still hands back the HTML.
            rtfString = "";
            if (_FieldToFieldHtmlPath.ContainsKey(fieldName))
            {
                rtfString = _FieldToFieldHtmlPath[fieldName];
            }
            //if Id_tmp image for a field already exist return no need to extract attch3m all jokes again and
            //extract again
            // doing so will produse iD_tmpId.ext
            if (_FieldToId_TmpImagePath.ContainsKey(fieldName))
            {
                return _FieldToId_TmpImagePath[fieldName];
            }

            IntPtr hDB = IntPtr.Zero;
            IntPtr hNote = IntPtr.Zero;

            // we need to reset rtfString
            //This variable must be filled with fresh HTML contents, otherwise one might end-up 
            //using a previous set of HTML contents e.g. GetFieldHTMLInfoPath("RTFField2", cOptions, out rtfString) 
            //may contain data from RTFField1 and we will end-up showing wrong data in this RTF field!
            rtfString = string.Empty;

            string tempFileName = Path.GetTempFileName();
            // Unlike GetFieldHTML, OLE files go to the system temp path and the handler uses this
            // document's _attachments.
            string ole = System.IO.Path.GetTempPath();

            try
            {
                hDB = _notesDatabase.OpenNotesDb();
                hNote = OpenNote(hDB);

                // FIND Form note ID without doing NSFNoteOpen
                NOTEID formNoteId;
                GetDesignFormNoteID(hDB, out formNoteId);

                NotesRTFHandler notesHTMLHandler = new NotesRTFHandler(hNote, hDB, this._noteId.ToString(), cOptions, _attachments,
                                _duplicateAttachments, executionReport, formNoteId.NoteID, _psi);
                if (!notesHTMLHandler.ProcessCDField(fieldName, tempFileName))
                {
                    return new Dictionary<string, string>();
                }

                string tmpOleStore = NotesTempStoreManager.GetFreeTmpStore();
                string tmpHtmlOleDestination = Path.Combine(tmpOleStore, Path.GetFileName(tempFileName) + ".html");

                AsposeUtils.ConvertToType(tempFileName, tmpHtmlOleDestination, OutputFileType.HTML);
                AsposeUtils.ExtractFileFromOle(tempFileName, ole, this.ID, _attachments, notesHTMLHandler, tmpHtmlOleDestination);

                //Replace id_image to fieldname_id_image 
                //Also fix path to image n this.ID_fieldName format
                //After that copy images to ECM Tmp folder with new should have _Id
                Dictionary<string, string> retVal = (Dictionary<string, string>)NotesUtils.FixHtmlForAttachments(tmpHtmlOleDestination, fieldName, _noteId.ToString());
                // Image entries returned by FixHtmlForAttachments are merged into
                // _htmlInfoPathImages, overwriting equal keys.
                foreach (KeyValuePair<string, string> kv in retVal)
                {
                    _htmlInfoPathImages[kv.Key] = kv.Value;
                }

                // The HTML text itself, not the path, is handed back through rtfString and cached.
                rtfString = File.ReadAllText(tmpHtmlOleDestination);

                // Both caches are filled together, so a later call hits the image cache and gets
                // rtfString from the HTML cache.
                _FieldToId_TmpImagePath[fieldName] = retVal;
                _FieldToFieldHtmlPath[fieldName] = rtfString;
                return retVal;
            }
            catch (NotesException ex)
            {
                // On a NotesException an empty map is returned and nothing is cached, so the next
                // call tries again.
                Log.WriteLine(LogLevel.ERROR, "LotusNotes", "Failed to read html value of Notes Field '{0}'.", fieldName, ex);
                return new Dictionary<string, string>();
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                {
                    CloseNote();
                }
                if (hDB != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }

                try
                {
                    if (!String.IsNullOrEmpty(tempFileName))
                    {
                        File.Delete(tempFileName);
                        File.Delete(tempFileName + ".html");
                    }
                }
                catch { /* ignore delete error */ }
            }
        }

        public Dictionary<string, string> HtmlInfoPathImages
        {
            get { return _htmlInfoPathImages; }
        }
        #endregion
        #region To-Be-Migrated
        /// <summary>
        /// Returns list of attachments as string list
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private List<string> GetFieldStringList(string fieldName)
        {
            List<string> results = null;

            IntPtr hDatabase = IntPtr.Zero;
            IntPtr hNote = IntPtr.Zero;

            try
            {
                hDatabase = _notesDatabase.OpenNotesDb();
                hNote = OpenNote(hDatabase);

                int value = NotesApi.NSFItemGetTextListEntries(hNote, fieldName);
                // NSFItemGetTextListEntries gives the entry count, which sizes the list and bounds
                // the loop.
                results = new List<string>(value);
                StringBuilder textBuffer = new StringBuilder(1024);

                for (ushort i = 0; i < value; i++)
                {
                    // Something really wrong about this API as it neither even repeat Field values nor null characters in strings.
                    if (this._psi.StopSignaled)
                    {
                        break;
                    }
                    // Each entry is read into a 1024-character buffer, passing one less than its
                    // capacity as the length limit.
                    NotesApi.NSFItemGetTextListEntry(hNote, fieldName, i, textBuffer, (ushort)(textBuffer.Capacity - 1));
                    // A value already in the list is added again with a "Role:" prefix, e.g.
                    // "A","A" gives "A","Role:A"; a third "A" also becomes "Role:A".
                    if (!results.Contains(textBuffer.ToString()))
                        results.Add(textBuffer.ToString());
                    else
                        results.Add("Role:" + textBuffer);
                }
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                {
                    CloseNote();
                }
                if (hDatabase != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
            return results;
        }

        /// <summary>
        /// Collects, for file hotspots in the given rich text fields, a map from the cleaned
        /// attachment name to its original file name and merges it into fixedAttachmentNames
        /// without replacing keys; errors are logged and the merge still runs.
        /// </summary>
        public void FixAttachmentExtractingAsSeparateFile(IList<string> richTextFields, ref Dictionary<string, string> fixedAttachmentNames)
        {
            _documentAttachments = new Dictionary<string, string>(0);

            IntPtr hDatabase = IntPtr.Zero;
            IntPtr hNote = IntPtr.Zero;

            try
            {
                hDatabase = _notesDatabase.OpenNotesDb();
                hNote = OpenNote(hDatabase);

                // CompositeData Records stores Image. Therefore scan the Notes CD record to get image (Hotspot Records (V4 and V5)
                foreach (string fieldName in richTextFields)
                {
                    BLOCKID pBlockId;
                    ushort pusItemValueLength;
                    BLOCKID pBufferBlockID;
                    uint pdwBufferLength;

                    ushort status = NotesApi.NSFItemInfo(_hNote, fieldName, (ushort)fieldName.Length,
                         out pBlockId, out pusItemValueLength, out pBufferBlockID, out pdwBufferLength);
                    string lMBCSfieldName = fieldName; // Making a copy first and then sent for the Conversion to LMBCS.
                    // Data was not found with the regular Field Name, so try with LMBCS Field Name
                    if (status != 0)
                    {
                        lMBCSfieldName = NotesUtils.ConvertToLMBCS(fieldName);
                        status = NotesApi.NSFItemInfo(_hNote, lMBCSfieldName, (ushort)lMBCSfieldName.Length,
                             out pBlockId, out pusItemValueLength, out pBufferBlockID, out pdwBufferLength);
                    }

                    while (status == 0)
                    {
                        if (_psi.StopSignaled)
                        {
                            break;
                        }

                        NotesApi.EnumCompositeBuffer(pBufferBlockID, pdwBufferLength, HandleAttachmentExtracingAsSeparateFile, IntPtr.Zero);

                        // Segments are followed under the name that succeeded, plain or LMBCS.
                        status = NotesApi.NSFItemInfoNext(_hNote, pBlockId, lMBCSfieldName, (ushort)lMBCSfieldName.Length, out pBlockId, out pusItemValueLength, out pBufferBlockID, out pdwBufferLength);
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.ERROR, "LotusNotes", "FixAttachmentExtractingAsSeparateFile() Exception occured while extracting attachment as separate file.", ex);
                return;
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                {
                    CloseNote();
                }
                if (hDatabase != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }

                // Merging in finally means names found before an error are still passed on.
                foreach (var kv in _documentAttachments)
                {
                    if (!fixedAttachmentNames.ContainsKey(kv.Key))
                    {
                        fixedAttachmentNames.Add(kv.Key, kv.Value);
                    }
                }
                _documentAttachments.Clear();
                _documentAttachments = null;
            }
        }

        /// <summary>
        /// Same hotspot parsing as HandleAttachment, but both names go through GetValidSPFileName
        /// and are only recorded; the first old name seen for a new name is kept, and it returns 0
        /// so enumeration continues.
        /// </summary>
        private unsafe ushort HandleAttachmentExtracingAsSeparateFile(IntPtr recordPtr, ushort recordType, uint recordLength, IntPtr vContext)
        {
            switch ((SIG_CD)recordType)
            {
                case SIG_CD.SIG_CD_V4HOTSPOTBEGIN:
                case SIG_CD.SIG_CD_HOTSPOTBEGIN:
                case SIG_CD.SIG_CD_V5HOTSPOTBEGIN:
                    {
                        CDHOTSPOTBEGIN* ptr = (CDHOTSPOTBEGIN*)recordPtr.ToPointer();
                        CDHOTSPOTBEGIN record = *ptr;

                        // This help in replacing attachemnt for if the document is not delivered
                        if (record.Type == HotSpotRecType.HOTSPOTREC_TYPE_FILE || record.Type == HotSpotRecType.HOTSPOTREC_TYPE_Type10)
                        {
                            string content = NotesUtils.OSTranslate((byte*)ptr + NotesApi.ODSLength(SIG_TYPE._CDHOTSPOTBEGIN), (ushort)record.DataLength);

                            string newName = content.Substring(0, content.IndexOf('\0'));
                            newName = NotesUtils.GetValidFileName(newName);
                            string oldName = content.Substring(newName.Length + 1, content.Length - newName.Length - 2);
                            newName = NotesUtils.GetValidSPFileName(newName);
                            oldName = NotesUtils.GetValidSPFileName(oldName);
                            if (!_documentAttachments.ContainsKey(newName))
                            {
                                _documentAttachments.Add(newName, oldName);
                            }
                        }
                        break;
                    }
            }
            return 0;
        }
        #endregion
        #endregion

        /// <summary>
        /// Reference-counted open: the first call opens the note in hDb and caches the handle,
        /// while later calls return the cached handle whatever hDb they pass and only raise the
        /// count; each call needs a matching CloseNote.
        /// </summary>
        internal IntPtr OpenNote(IntPtr hDb)
        {
            if (_hNote != IntPtr.Zero)
            {
                _refrenceCount++;
                return _hNote;
            }

            // NoteOpenFlag.NOTE_OPEN_RAW_MIME == 0x02000000 (33554432) open a note to allow access to the underlying object store item note for MIME messages.
            // NoteOpenFlag.NOTE_OPEN_UNID_AS_FILE == 0x04000000 (67108864) open a note and allow access to attachment as note.
            // NoteOpenFlag.NOTE_OPEN_FOR_REPLICATION == 0x10000000 (268435456) for replication

            IntPtr hNote;
            ushort err = NotesApi.NSFNoteOpen(hDb, NoteId, 0, out hNote);
            if (err != 0)
            {
                err = NotesApi.NSFNoteOpenExt(hDb, NoteId, 0x03000000, out hNote);//0x03000000 is for sealed and encrypted document
            }
            if (err != 0)
            {
                throw new NotesException(NotesUtils.GetAPIError(err));
            }

            // The handle is cached only after a successful open, so a throw leaves the count
            // unchanged.
            _hNote = hNote;
            _refrenceCount++;
            return hNote;
        }

        internal void CloseNote()
        {
            // The native close happens when the count reaches zero; a corrupted note skips
            // NSFNoteClose but the handle is still cleared, so the next OpenNote opens afresh.
            _refrenceCount--;
            if (_refrenceCount == 0)
            {
                if (!MarkCorrupted)
                {
                    NotesApi.NSFNoteClose(_hNote);
                }
                _hNote = IntPtr.Zero;
            }
        }

        public static bool IsOleAttachment(string path)
        {
            // Files ending in ".bin", in any case, are treated as OLE attachments.
            return path.EndsWith(".bin", StringComparison.InvariantCultureIgnoreCase);
        }

        public bool MarkCorrupted
        {
            get { return _markCorrupted; }
            set { _markCorrupted = value; }
        }

        public Dictionary<string, object> LabelsToData
        {
            // The setter swaps the whole dictionary, and the "Id" label the constructor added goes
            // with the old one.
            get { return _labelsToData; }
            set { _labelsToData = value; }
        }

        /// <summary>
        /// Starts false in the constructor; no code in this class sets it.
        /// </summary>
        public bool IsLabelsToDataPopulated { get; set; }

        public string ParentVersionUNID { get; set; }

        public Dictionary<string, DuplicateNotesAttachmentQueue> DuplicateAttachments
        {
            get { return _duplicateAttachments; }
            set { _duplicateAttachments = value; }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose method will ensures that the handle to the note is closed. If this
        /// object is going to be cached in a document library, dispose should *not*
        /// be called since the cached object still holds the handle open.
        /// </summary>
        public void Dispose()
        {
            // Locking on this serializes Dispose calls on one instance; when the note is open and
            // not marked corrupted, the handle is closed regardless of outstanding OpenNote calls
            // and the count is reset to 0.
            lock (this)
            {
                if (_hNote != IntPtr.Zero && !MarkCorrupted)
                {
                    NotesApi.NSFNoteClose(_hNote);
                    _hNote = IntPtr.Zero;
                    _refrenceCount = 0;
                }
                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
