/*
 * Reads one Notes NSF database through the Notes C API and exposes its design and content for
 * export: forms, subforms, non-form design elements, views, shared fields, item definitions,
 * documents, ACL entries and the replica ID. Most loaders open the database with OpenNotesDb,
 * which reuses one cached handle under a reference count. They then run NSFSearch with a callback
 * method and release the handle with CloseNotesDb in a finally block. The callbacks write into
 * instance fields rather than returning data, so result lists and the per-note scratch state read
 * by GetFieldScanRoutine are shared between a search and its callback. InitDatabase loads shared
 * fields once and runs before the form, view and document searches. When database info is given,
 * the constructor also collects form and subform titles so IsSubformExist works without a full
 * form load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Talnelio.Common.ExecutionReport;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Represents a Lotus Notes NSF database
    /// </summary>
    public class NotesDatabase : NotesBaseItem, IDisposable
	{
		#region Constructors

		///<summary>
		///Initializes a new instance of the <see cref="NotesDatabase"/> class.
		///</summary>
		///<param name="name">The name.</param>
		///<param name="path">The path.</param>
		///<param name="server">The server.</param>
		///<param name="psi"></param>
		public NotesDatabase(string name, string path, NotesServer server, ProgressStatusIndicator psi) : this(name, path, null, server, psi) {}

		///<summary>
		///Initializes a new instance of the <see cref="NotesDatabase"/> class.
		///</summary>
		///<param name="name">The name.</param>
		///<param name="path">The path.</param>
		///<param name="createdDate">The created date.</param>
		///<param name="server">The server.</param>
		///<param name="psi"></param>
		public NotesDatabase(string name, string path, DateTime? createdDate, NotesServer server, ProgressStatusIndicator psi) : this(name, path, createdDate, null, server, psi) {}

		///<summary>
		///Initializes a new instance of the <see cref="NotesDatabase"/> class.
		///</summary>
		///<param name="name">The name.</param>
		///<param name="path">The path.</param>
		///<param name="server">The server.</param>
		///<param name="modifiedDate">The modified date.</param>
		/// <param name="psi"></param>
		public NotesDatabase(string name, string path, NotesServer server, DateTime? modifiedDate, ProgressStatusIndicator psi) : this(name, path, null, modifiedDate, server, psi) { }

		///<summary>
		///Initializes a new instance of the <see cref="NotesDatabase"/> class.
		///</summary>
		///<param name="name">The name.</param>
		///<param name="path">The path.</param>
		///<param name="createdDate">The created date.</param>
		///<param name="modifiedDate">The modified date.</param>
		///<param name="server">The server.</param>
		/// <param name="psi"></param>
		public NotesDatabase(string name, string path, DateTime? createdDate, DateTime? modifiedDate, NotesServer server, ProgressStatusIndicator psi) : this(name, path, createdDate, modifiedDate, null, server, psi) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="NotesDatabase"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="path">The path.</param>
		/// <param name="createdDate">The created date.</param>
		/// <param name="dbInfo">The database info.</param>
		/// <param name="server">The server.</param>
		/// <param name="psi">The psi.</param>
		public NotesDatabase(string name, string path, DateTime? createdDate, DateTime? modifiedDate, string dbInfo, NotesServer server, ProgressStatusIndicator psi) : base(name, path, createdDate, modifiedDate, dbInfo, server, psi) {
		    // Starts with no open handle and a zero reference count; the database itself is only
		    // opened later, by OpenNotesDb.
		    _hDatabase = IntPtr.Zero;
            _rolesUserCollection = new Dictionary<string, List<string>>();
            _refrenceCount = 0;
            _hComputeAuthorFormula = IntPtr.Zero;
            // Without database info the template stays empty, Name keeps the value given to the
            // base, and neither form titles nor the creating thread are recorded.
            if (string.IsNullOrEmpty(dbInfo))
            {
                _template = string.Empty;
            }
            else
            {
                // A name ending in ".ntf" selects info-parse index 2 instead of 3 for the template
                // value; EndsWith is case-sensitive here, so ".NTF" takes the index-3 path.
                var isNtfFile = name.EndsWith(".ntf");

                // Each parse gets its own output buffer and a fresh StringBuilder built from
                // dbInfo.
                var tempTemplate = new StringBuilder(127);
                NotesApi.NSFDbInfoParse(new StringBuilder(dbInfo), (ushort)(isNtfFile ? 2 : 3), tempTemplate, 128);
                _template = tempTemplate.ToString();

                var tempName = new StringBuilder(127);
                // Index 0 is parsed into Name; an empty result leaves the name passed to the
                // constructor in place.
                NotesApi.NSFDbInfoParse(new StringBuilder(dbInfo), 0, tempName, 128);
                if (tempName.Length > 0)
                {
                    Name = tempName.ToString();
                }

                // Runs the form search in names-only mode, filling _formsName and _subFormsName.
                // Through InitDatabase this also loads the shared fields while the object is being
                // constructed.
                GetAllFormsName();
                //Preserving the thread id that created the NotesDatabase instance.
                _notesDatabaseThreadId = Thread.CurrentThread.ManagedThreadId;
            }
        }

	    #endregion

        /// <summary>
        /// The finalizer calls Dispose, which releases native handles only when the current thread
        /// matches the recorded creating thread.
        /// </summary>
        ~NotesDatabase()
        {
            Dispose();
        }

        /// <summary>
        /// Initializes the underlying NotesDatabase. This method should be called once all the parameters of NotesDatabase are set correctly.
        /// </summary>
        public void InitDatabase()
        {
            // Guard so the shared-field search runs once per instance; the form, view and document
            // loaders all call this before searching.
            if (_initialized)
            {
                return;
            }

            //Get Shared Fields
            GetSharedFields();
            // Set only after GetSharedFields returns, so an exception from the search leaves the
            // flag false and the next call tries again.
            _initialized = true;
        }
	    /// <summary>
	    /// Cleared and refilled by GetSharedFields, appended to by GetSharedFieldsAction, and
	    /// exposed read-only through SharedFields.
	    /// </summary>
	    private readonly List<NotesField> _sharedFields = new List<NotesField>(0);
	    /// <summary>
	    /// Note handles keyed by name, exposed through FixedFormCache; FreeFixedFormCache closes
	    /// each handle stored here.
	    /// </summary>
	    private readonly Dictionary<string, IntPtr> _fixedFormCache = new Dictionary<string, IntPtr>(0);
		/// <summary>
		/// Returns the shared database handle, opening it only when none is cached. Each successful
		/// call increments _refrenceCount and must be paired with one CloseNotesDb. Example: two
		/// nested calls leave the count at 2, and the handle is closed only after the second
		/// CloseNotesDb.
		/// </summary>
		internal IntPtr OpenNotesDb()
		{
			if (_hDatabase != IntPtr.Zero)
			{
				_refrenceCount++;
				return _hDatabase;
			}
			var notesDbPath = BuildNotesDbPath();
			var tempDatabaseHandle = IntPtr.Zero;
			// The first attempt uses the path as built; on any non-zero status the path is
			// converted to LMBCS and the open is tried once more.
			var result = NotesApi.NSFDbOpen(notesDbPath, ref tempDatabaseHandle);
		    if (result != 0)
		    {
		        var notesConvertedPath = NotesUtils.ConvertToLMBCS(notesDbPath);
		        result = NotesApi.NSFDbOpen(notesConvertedPath, ref tempDatabaseHandle);
		    }
			// The status reported is the one from the LMBCS retry when that retry ran.
			if (result != 0)
			{
				throw new NotesException(NotesUtils.GetAPIError(result));
			}
			// The handle is cached and counted only after a successful open, so a thrown error
			// leaves the count unchanged.
			_hDatabase = tempDatabaseHandle;
			_refrenceCount++;
			return tempDatabaseHandle;
		}

		/// <summary>
		/// Close the notes database.
		/// </summary>
		internal void CloseNotesDb()
		{
			// The handle is released only when the last outstanding OpenNotesDb caller closes it,
			// and it is reset to zero so the next OpenNotesDb opens afresh.
			_refrenceCount--;
			if (_refrenceCount == 0)
			{
				NotesApi.NSFDbClose(_hDatabase);
				_hDatabase = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Lotus notes database handle
		/// </summary>
		internal IntPtr OpenNotesDbSingle()
		{
			// Opens an independent handle outside the cache and reference count, with the same
			// LMBCS retry as OpenNotesDb; the caller owns it and releases it with
			// CloseNotesDbSingle.
			var notesDbPath = BuildNotesDbPath();
			var tempDatabaseHandle = IntPtr.Zero;
			var result = NotesApi.NSFDbOpen(notesDbPath, ref tempDatabaseHandle);
            if (result != 0)
            {
                var notesConvertedPath = NotesUtils.ConvertToLMBCS(notesDbPath);
                result = NotesApi.NSFDbOpen(notesConvertedPath, ref tempDatabaseHandle);
            }
            if (result != 0)
            {
                throw new NotesException(NotesUtils.GetAPIError(result));
            }
			return tempDatabaseHandle;
		}

		/// <summary>
		/// Close the notes database.
		/// </summary>
		internal void CloseNotesDbSingle(IntPtr hDb)
		{
			// Zero handles are ignored, so the method can be called from a finally block even when
			// the open failed.
			if (hDb != IntPtr.Zero)
			{
				NotesApi.NSFDbClose(hDb);
			}
		}

	    /// <summary>
		/// Returns a list of NOTES_FORM from non forms like image resources
		/// </summary>
		public IList<NotesForm> NonFormsElements
		{
			get
			{
				// Loaded on first access; the flag is set only after a search that completes
				// without throwing, so a failed load is retried on the next read.
				if (!_nonFormsElementsLoaded)
				{
					GetAllNonFormsElements();
				}
				// AsReadOnly wraps the live list, so callers see later reloads of the same
				// instance but cannot modify it.
				return _nonFormsElements.AsReadOnly();
			}
		}

		/// <summary>
		/// Retrieves the non forms elements from the database.
		/// </summary>
		private void GetAllNonFormsElements()
		{
			var hDb = IntPtr.Zero;
			try
			{
				// InitDatabase runs first so shared fields exist. The list is recreated on each
				// run so a retried load does not append duplicates.
				InitDatabase();
				hDb = OpenNotesDb();
				_nonFormsElements = new List<NotesForm>();
				// This is the same filter value GetAllForms uses. The two callbacks test the same
				// design-flag list with opposite outcomes, so each matched note lands in at most
				// one of the two lists.
				const ushort sFilter = 4;

				// The database handle is passed as the callback context so the action can parse
				// each note's summary items against it.
				var result = NotesApi.NSFSearch(
					hDb,
					IntPtr.Zero,
					null,
					2,
					sFilter,
					IntPtr.Zero,
					GetAllNonFormsElementsAction,
					hDb, //context
					IntPtr.Zero);
				if (result != 0)
				{
					throw new NotesException(NotesUtils.GetAPIError(result));
				}
				// Sorted by note ID so the result order does not depend on the order in which the
				// search returned notes.
				_nonFormsElements.Sort((f1, f2) => f1.FormID.NoteID.CompareTo(f2.FormID.NoteID));
			}
			finally
			{
				// Closes only when the open succeeded, which keeps the reference count balanced if
				// OpenNotesDb throws.
				if (hDb != IntPtr.Zero)
				{
					CloseNotesDb();
				}
			}
			_nonFormsElementsLoaded = true;
		}

		/// <summary>
		/// Search callback that keeps a note only when its $FLAGS string carries at least one of
		/// the listed design flags. Returning 0 lets the search continue, and an exception for one
		/// note is logged without stopping the search.
		/// </summary>
		private ushort GetAllNonFormsElementsAction(IntPtr dbHandle, ref SEARCH_MATCH pSearchMatch, ref ITEM_TABLE summaryInfo)
		{
		    try
		    {
		        var formData = NotesUtils.ParseItemTable(dbHandle, ref summaryInfo);

		        // A missing or non-string $FLAGS leaves an empty string, which contains none of
		        // the flags, so such notes are skipped here.
		        var flags = "";
		        object flagValue;
		        if (formData.TryGetValue("$FLAGS", out flagValue) && flagValue is string)
		        {
		            flags = flagValue as string;
		        }

		        if (
		            !(DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_IMAGE_RESOURCE) ||
		              DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_WEBPAGE) ||
		              DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_SACTIONS) ||
		              DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_FRAMESET) ||
		              DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_FILE) ||
		              DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_JAVA_RESOURCE) ||
		              DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_COMPOSITE_APP) ||
		              DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_COMPOSITE_DEF) ||
		              DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_STYLESHEET_RESOURCE) ||
		              DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_WEBHYBRIDDB)))
		        {
		            return 0;
		        }

		        List<string> titles;
		        // $TITLE arrives either as a list of synonyms or as a single string. The indexer
		        // throws when $TITLE is absent, and the catch below logs that.
		        if (formData["$TITLE"] is List<string>)
		        {
		            titles = formData["$TITLE"] as List<string>;
		            if (titles != null)
		            {
		                // Sorts, then removes adjacent duplicates; stepping i back rechecks the
		                // same position. Example: [b, a, b] sorts to [a, b, b] and becomes [a, b].
		                titles.Sort();
		                for (var i = 0; i < titles.Count - 1; i++)
		                {
		                    if (titles[i] == titles[i + 1])
		                    {
		                        titles.RemoveAt(i + 1);
		                        i--;
		                    }
		                }
		            }
		        }
		        else
		        {
		            // Holds one title, or a single null when $TITLE is neither a list nor a
		            // string.
		            titles = new List<string>(1)
		            {
		                formData["$TITLE"] as string
		            };
		        }

		        object subFormsVal;
		        List<string> subFormsList;
		        if (formData.TryGetValue("$SUBFORMS", out subFormsVal))
		        {
		            // $SUBFORMS is converted to a list of names; the list is null when the item is
		            // absent.
		            subFormsList = UnsafeBitConverter.ToStringList(subFormsVal);
		        }
		        else
		        {
		            subFormsList = null;
		        }

		        // Non-form elements get no field list; the sixth argument is true whenever the
		        // note ID is non-zero.
		        var nonFormElement = new NotesForm(this,
		            pSearchMatch.ID.NoteID,
		            titles,
		            null,
		            flags,
		            pSearchMatch.ID.NoteID.NoteID != 0,
		            subFormsList);
		        _nonFormsElements.Add(nonFormElement);
		    }
		    catch (Exception ex)
		    {
		        Log.WriteLine(LogLevel.Error, "LotusNotes",
		            "GetAllNonFormsElementsAction() Exception occured while creating non form elements.", ex);
		    }
		    return 0;
		}

		/// <summary>
		/// Returns a list of all the forms (including non visible forms) in the database.
		/// </summary>
		public IList<NotesForm> Forms
		{
			get
			{
				if (!_formsLoaded)
				{
					// Forms and subforms are loaded by the same search, so reading either Forms or
					// SubForms fills both lists.
					GetAllForms();
				}
				return _forms.AsReadOnly();
			}
		}

		/// <summary>
		/// Returns a list of all the subforms in the database.
		/// </summary>
		public IList<NotesForm> SubForms
		{
			get
			{
				if (!_formsLoaded)
				{
					GetAllForms();
				}
				return _subForms.AsReadOnly();
			}

		}

		/// <summary>
		/// Retrieves all the forms from the database.
		/// </summary>
		private void GetAllForms()
		{
			var hDb = IntPtr.Zero;
			try
			{
				// Both lists are recreated on every full load, and GetFormsFileAction appends to
				// them.
				InitDatabase();
				hDb = OpenNotesDb();
				_forms = new List<NotesForm>();
				_subForms = new List<NotesForm>();
				const ushort sFilter = 4;

				// _isGetFormsNameOnly is false here, so the callback builds complete NotesForm
				// objects with their fields.
				var result = NotesApi.NSFSearch(hDb, IntPtr.Zero, null, 2, sFilter, IntPtr.Zero, GetFormsFileAction, hDb, IntPtr.Zero);
				if (result != 0)
				{
					throw new NotesException(NotesUtils.GetAPIError(result));
				}
				_forms.Sort((f1, f2) => f1.FormID.NoteID.CompareTo(f2.FormID.NoteID));
				_subForms.Sort((f1, f2) => f1.FormID.NoteID.CompareTo(f2.FormID.NoteID));
			}
			finally
			{
				if (hDb != IntPtr.Zero)
				{
					CloseNotesDb();
				}
			}
			// Marks the lists as loaded only after a search that completes without throwing.
			_formsLoaded = true;
		}

		/// <summary>
		/// Retrieves all the forms from the database.
		/// </summary>
		private void GetAllFormsName()
		{
			var hDb = IntPtr.Zero;
			try
			{
			    // Switches GetFormsFileAction into title-collecting mode. It must be set before
			    // the search starts because the callback reads it for every note.
			    _isGetFormsNameOnly = true;
				InitDatabase();
				hDb = OpenNotesDb();
				const ushort sFilter = 4;

				// In this mode the callback appends the first title of each form to _formsName or
				// _subFormsName and creates no NotesForm objects.
				var result = NotesApi.NSFSearch(hDb, IntPtr.Zero, null, 2, sFilter, IntPtr.Zero, GetFormsFileAction, hDb, IntPtr.Zero);
				if (result != 0)
				{
					throw new NotesException(NotesUtils.GetAPIError(result));
				}
			}
			finally
			{
				if (hDb != IntPtr.Zero)
				{
					CloseNotesDb();
				}
			}
			// Clearing _formsLoaded leaves the full form load to run on the first Forms or
			// SubForms access.
			_isGetFormsNameOnly = false;
			_formsLoaded = false;
		}

		/// <summary>
		/// Callback shared by GetAllForms and GetAllFormsName. It rejects any note whose $FLAGS
		/// includes one of the listed non-form design flags. It then either records the first title
		/// by the subform flag, or builds a NotesForm, loads its fields and files it by IsSubForm.
		/// </summary>
		private ushort GetFormsFileAction(IntPtr dbHandle, ref SEARCH_MATCH pSearchMatch, ref ITEM_TABLE summaryInfo)
		{
		    try
		    {
		        var formData = NotesUtils.ParseItemTable(dbHandle, ref summaryInfo);

		        var flags = "";
		        object flagValue;
		        if (formData.TryGetValue("$FLAGS", out flagValue) && flagValue is string)
		        {
		            flags = flagValue as string;
		        }

		        if (DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_IMAGE_RESOURCE) ||
		            DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_WEBPAGE) ||
		            DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_SACTIONS) ||
		            DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_FRAMESET) ||
		            DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_FILE) ||
		            DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_JAVA_RESOURCE) ||
		            DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_COMPOSITE_APP) ||
		            DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_COMPOSITE_DEF) ||
		            DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_STYLESHEET_RESOURCE) ||
		            DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_WEBHYBRIDDB))
		        {
		            return 0;
		        }

		        List<string> titles;
		        // Same title handling as the non-form callback; after deduplication titles[0] is
		        // the first synonym in sorted order.
		        if (formData["$TITLE"] is List<string>)
		        {
		            titles = formData["$TITLE"] as List<string>;
		            if (titles != null)
		            {
		                titles.Sort();
		                for (var i = 0; i < titles.Count - 1; i++)
		                {
		                    if (titles[i] == titles[i + 1])
		                    {
		                        titles.RemoveAt(i + 1);
		                        i--;
		                    }
		                }
		            }
		        }
		        else
		        {
		            titles = new List<string>(1)
		            {
		                formData["$TITLE"] as string
		            };
		        }

		         // Names-only mode classifies by the subform design flag, while full mode below
		         // classifies by NotesForm.IsSubForm.
		         if (_isGetFormsNameOnly)
		         {
		             // An empty title list makes titles[0] throw; the catch logs it and the search
		             // moves on to the next note.
		             if (DESIGN_FLAG.ContainsFlag(flags,DESIGN_FLAG.DESIGN_FLAG_SUBFORM))
		                 _subFormsName.Add(titles[0]);
		                else
		                _formsName.Add(titles[0]);
		             return 0;
		         }
		         else
		         {
		             object fieldsVal;
		             List<string> fieldsList;
		             // $FIELDS and $SUBFORMS are optional; an absent item passes null to
		             // NotesForm.
		             if (formData.TryGetValue("$FIELDS", out fieldsVal))
		             {
		                 fieldsList = UnsafeBitConverter.ToStringList(fieldsVal);
		             }
		             else
		             {
		                 fieldsList = null;
		             }

		             object subFormsVal;
		             List<string> subFormsList;
		             if (formData.TryGetValue("$SUBFORMS", out subFormsVal))
		             {
		                 subFormsList = UnsafeBitConverter.ToStringList(subFormsVal);
		             }
		             else
		             {
		                 subFormsList = null;
		             }

		             var formElement = new NotesForm(this,
		                 pSearchMatch.ID.NoteID,
		                 titles,
		                 fieldsList,
		                 flags,
		                 pSearchMatch.ID.NoteID.NoteID != 0,
		                 subFormsList);

		             // Each form's fields are loaded right away, during the search, before the
		             // form is filed into a list.
		             formElement.GetFields();
		             if (formElement.IsSubForm)
		             {
		                 _subForms.Add(formElement);
		             }
		             else
		             {
		                 _forms.Add(formElement);
		             }
		         }
		    }
		    catch (Exception ex)
		    {
		        Log.WriteLine(LogLevel.Error, "LotusNotes",
		                      "GetFormsFileAction() Exception occured while creating forms.", ex);
		    }
		    return 0;
		}

		/// <summary>
		/// Returns the NOTES_FORM by form name.
		/// </summary>
		/// <returns>
		/// NOTES_FORM object or null if the form is not found in the database.
		/// </returns>
		public NotesForm GetFormByName(string name)
		{
			// Reading Forms triggers the full form load if it has not run. Matching is exact and
			// case-sensitive against every synonym title, and the first match in note-ID order
			// wins.
			foreach (var form in Forms)
			{
				if (form.Titles.Contains(name))
				{
					return form;
				}
			}
			return null;
		}

		/// <summary>
		/// Determines whether [is subform exist] [the specified subform title].
		/// </summary>
		/// <param name="subformName">Name of the subform.</param>
		/// <returns>
		///   <c>true</c> if [is subform exist] [the specified subform title]; otherwise, <c>false</c>.
		/// </returns>
		public bool IsSubformExist(string subformName)
		{
			// Searches the titles collected by the constructor, not SubForms, and matches by
			// case-insensitive substring; "Addr" matches a subform titled "Address Block". If the
			// object was built without database info the list is empty and the result is false.
			foreach (var title in _subFormsName)
			{
				if (title.ToLower().Contains(subformName.ToLower()))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Gets all NotesView
		/// </summary>
		public List<NotesView> Views
		{
			get
			{
                // Views are loaded once on first access; call GetAllViews directly to reload them
                // or to include private views.
                if (_getViewsCallback == null)
				{
					GetAllViews();
				}
				return _getViewsCallback;
			}
		}

        public List<NotesView> GetAllViews()
        {
            // Public views only; same as GetAllViews(false).
            return GetAllViews(false);
        }

        /// <summary>
        /// Rebuilds _getViewsCallback with a new search on every call and returns that list
        /// instance, which the Views property then also returns.
        /// </summary>
        public List<NotesView> GetAllViews(bool extractPrivate)
        {
            // Reset so the untitled default view can be picked up again during this search.
            _isDefaultViewPopulated = false;
            var hDb = IntPtr.Zero;

            try
            {
                InitDatabase();
                // On Domino servers a separate handle is opened here instead of the shared
                // reference-counted one.
                hDb = Server.IsDomino ? OpenNotesDbSingle() : OpenNotesDb();
                _getViewsCallback = new List<NotesView>();
                // Base filter value 8; bit 4096 is OR-ed in when private views are requested,
                // giving 8 | 4096 = 4104.
                ushort sFilter = 8;
                if (extractPrivate)
                {
                    sFilter |= 4096;
                }
                var result = NotesApi.NSFSearch(hDb, IntPtr.Zero, null, 2, sFilter, IntPtr.Zero, GetViewsFileAction, hDb, IntPtr.Zero);
                if (result != 0)
                {
                    throw new NotesException(NotesUtils.GetAPIError(result));
                }

            }
            finally
            {
                // The close must mirror the open chosen above, since the separate handle is not
                // counted in _refrenceCount.
                if (hDb != IntPtr.Zero)
                {
                    if (Server.IsDomino)
                    {
                        CloseNotesDbSingle(hDb);
                    }
                    else
                    {
                        CloseNotesDb();
                    }
                }
            }
            // For a named server, views whose flags contain "p" but not "V" are removed after the
            // search; for an unnamed server all views are kept. Example: flags "pY" is removed,
            // "pV" is kept.
            if (!string.IsNullOrEmpty(Server.Name))
            {
                _getViewsCallback.RemoveAll(
                view =>
                {
                    if (view.Flags.Contains("p") && !view.Flags.Contains("V"))
                        return true;
                    return false;
                });
            }



            return _getViewsCallback;
        }

		/// <summary>
		/// Action that is  executed during retrieval of all views in the database.
		/// </summary>
		private ushort GetViewsFileAction(IntPtr dbHandle, ref SEARCH_MATCH pSearchMatch, ref ITEM_TABLE summaryInfo)
		{
			// Search callback for views: skips notes flagged as view maps, adds titled views, and
			// otherwise checks untitled notes against the database's default view note ID.
			var notesData = NotesUtils.ParseItemTable(dbHandle, ref summaryInfo);
			if (notesData.ContainsKey("$FLAGS"))
			{
				var flags = notesData["$FLAGS"].ToString();
				if (DESIGN_FLAG.ContainsFlag(flags, DESIGN_FLAG.DESIGN_FLAG_VIEWMAP))
				{
					return 0;
				}
			}
			NotesView view = null;

			// ToString on a list yields its type name, which is never empty, so list titles pass
			// this test and are then joined with "|". Example: ["All", "Everything"] becomes
			// "All|Everything".
			if (notesData.ContainsKey("$TITLE") && !string.IsNullOrEmpty(notesData["$TITLE"].ToString()))
			{
				view = new NotesView(this,
					pSearchMatch.ID.NoteID,
					notesData["$TITLE"] as string ?? string.Join("|", (List<string>)notesData["$TITLE"]),
					notesData.ContainsKey("$FLAGS") ? notesData["$FLAGS"].ToString() : null,
					notesData.ContainsKey("Modified By") ? notesData["Modified By"].ToString() : null,
					notesData.ContainsKey("$LANGUAGE") ? notesData["$LANGUAGE"].ToString() : null);
				_getViewsCallback.Add(view);
			}
			else if (!_isDefaultViewPopulated)
			{
				//Default View of newly created Ntf Files were not being exported.
				try
				{
					// An untitled note is compared with the special note ID fetched for value
					// 32776. Once one matches or the lookup fails, _isDefaultViewPopulated stops
					// further lookups for this search.
					NOTEID defViewNoteId;
					var error = NotesApi.NSFDbGetSpecialNoteID(dbHandle, 32776, out defViewNoteId);
					if (error != 0)
					{
						throw new NotesException(NotesUtils.GetAPIError(error));
					}

					if (defViewNoteId.NoteID == pSearchMatch.ID.NoteID.NoteID)
					{
						_isDefaultViewPopulated = true;
						// The note has no usable title, so a fixed placeholder title is used.
						view = new NotesView(this,
											 pSearchMatch.ID.NoteID,
											 "Untitled_Default_View",
											 notesData.ContainsKey("$FLAGS") ? notesData["$FLAGS"].ToString() : null,
											 notesData.ContainsKey("Modified By") ? notesData["Modified By"].ToString() : null,
											 notesData.ContainsKey("$LANGUAGE") ? notesData["$LANGUAGE"].ToString() : null
							);
						_getViewsCallback.Add(view);
					}
				}
				catch
				{
					// Removing default views, as its noteID is not found in the Notes database.
					_isDefaultViewPopulated = true;
					Log.WriteLine(LogLevel.Error, this, "Error getting default view. This may result loss of documents.");
				}
			}
			return 0;
		}

	    /// <summary>
	    /// Gets the documents for the notes view.
	    /// </summary>
	    /// <param name="view">The view.</param>
	    /// <param name="extractDocsWithoutForm">if set to <c>true</c> [extract docs without form].</param>
	    /// <param name="isSplittedFolder">if set to <c>true</c> [is splitted folder].</param>
	    /// <param name="executionReport">The execution report.</param>
	    /// <param name="noteIdToDocument">The note id to document.</param>
	    /// <returns></returns>
	    /// <exception cref="System.ArgumentNullException">view</exception>
	    public unsafe List<NotesDocument> GetDocuments(NotesView view, bool extractDocsWithoutForm, bool isSplittedFolder, IExecutionReport executionReport, Dictionary<uint, NotesDocument> noteIdToDocument)
	    {
	        if (view == null)
	        {
	            throw new ArgumentNullException("view");
	        }
	        // The counter is shared with GetDocumentsFileAction's progress reporting and starts
	        // again from zero for each view.
	        _documentsFetchedCount = 0;
	        // Walks the view's note IDs in order. IDs missing from noteIdToDocument are skipped,
	        // so the result holds only documents already created by a note-ID or form search.
	        var listOfDocuments = view.Documents;
	        var docList = new List<NotesDocument>(listOfDocuments.Count);
	        foreach (var documentNoteId in listOfDocuments)
	        {
	            NotesDocument doc;
	            if (noteIdToDocument.TryGetValue(documentNoteId, out doc))
	            {
	                // Documents created in view-as-folder mode were never scanned, so their items
	                // are read here once. IsLabelsToDataPopulated then prevents a second scan when
	                // the note appears in another view.
	                if (!doc.IsLabelsToDataPopulated)
	                {
                        var hDb = IntPtr.Zero;
	                    var hNote = IntPtr.Zero;
	                    // GetFieldScanRoutine writes into these instance fields, so they must be
	                    // reset before each note is scanned.
	                    _labelsToData = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
	                    _documentFields = new List<NotesField>();
	                    _renamedFieldNames = new Dictionary<string, string>(0, StringComparer.InvariantCultureIgnoreCase);

	                    try
	                    {
	                        hDb = OpenNotesDb();
	                        const ushort wOpenFlags = 0;
	                        var result = NotesApi.NSFNoteOpen(hDb, doc.NoteId, wOpenFlags, out hNote);
	                        if (result != 0)
	                        {
	                            //Making API call to read documents deleted from Lotus Notes Database.
	                            const uint dwFlags = 0x03000000;
	                            result = NotesApi.NSFNoteOpenExt(hDb, doc.NoteId, dwFlags, out hNote);
	                        }
	                        // When the extended open ran, its status decides whether the read
	                        // failed.
	                        if (result != 0)
	                        {
	                            throw new NotesException(NotesUtils.GetAPIError(result));
	                        }
	                        // NSFItemScan calls GetFieldScanRoutine once per item, filling
	                        // _labelsToData, _documentFields and _renamedFieldNames.
	                        result = NotesApi.NSFItemScan(hNote, GetFieldScanRoutine, hDb);
	                        if (result != 0)
	                        {
	                            throw new NotesException(NotesUtils.GetAPIError(result));
	                        }

	                        // Values already on the document are copied in only for labels the
	                        // scan did not produce, so scanned values win; key comparison ignores
	                        // case.
	                        foreach (var keyValuePair in doc.LabelsToData)
	                        {
	                            if (!_labelsToData.ContainsKey(keyValuePair.Key))
	                            {
	                                _labelsToData[keyValuePair.Key] = keyValuePair.Value;
	                            }
	                        }

	                        doc.LabelsToData = _labelsToData;

	                        foreach (var keyValuePair in _renamedFieldNames)
	                        {
	                            doc.AddRenamedField(keyValuePair.Key, keyValuePair.Value);
	                        }

	                        // Runs before the loop below, which reads doc.Form to find the
	                        // document's form.
	                        doc.FixFormField();

	                        var fieldsNotInTheForm = new List<NotesField>();
	                        foreach (var documentField in _documentFields)
	                        {
	                            if (!IsDocumentFieldInTheForm(doc, documentField))
	                            {
	                                fieldsNotInTheForm.Add(documentField);
	                            }
	                        }

	                        doc.DocumentFieldsNotInTheForm = fieldsNotInTheForm;
	                        doc.DocumentFields = _documentFields;
	                        doc.ViewUniversalID = _viewUniversalID;
	                        // _hComputeAuthorFormula is passed by reference so one compute handle
	                        // can be created once and reused by later documents; Dispose stops it.
	                        doc.UpdateNotesProperties(ref _hComputeAuthorFormula);
	                        doc.IsLabelsToDataPopulated = true;
	                    }
	                    catch (Exception ex)
	                    {
	                        // The report used is the one stored by the last note-ID or form
	                        // search, not the executionReport argument. The document is still
	                        // added to the result below, and because IsLabelsToDataPopulated stays
	                        // false, a later view tries to read it again.
	                        _executionReport.AddEntry(ExecutionReportEntryType.Error,
	                                                 "Failed to read notes document '{0}'.",
	                                                 documentNoteId.ToString("X8"));
	                        Log.WriteLine(LogLevel.Error,
	                                      this,
	                                      "Failed to read notes document: '{0}'",
	                                      documentNoteId.ToString("X8"),
	                                      ex);
	                    }
	                    finally
	                    {
	                        // The note is closed before the database handle is released.
	                        if (hNote != IntPtr.Zero)
	                        {
	                            NotesApi.NSFNoteClose(hNote);
	                        }

	                        if (hDb != IntPtr.Zero)
	                        {
	                            CloseNotesDb();
	                        }
	                    }
	                }

	                if (!isSplittedFolder)
	                {
	                    // A progress entry is written when 100, 200 and so on documents are
	                    // already in the list, just before the next one is appended. Split folders
	                    // write no progress entries.
	                    if (docList.Count != 0 && (docList.Count % 100) == 0)
	                    {
	                        executionReport.AddEntry(ExecutionReportEntryType.Information,
	                                                 "Populated {0} notes documents in the folder.", docList.Count);
	                    }
	                }
	                docList.Add(doc);
	            }
	        }
	        return docList;
	    }

	    /// <summary>
	    /// Fetches one document by note ID through a formula search, with no form list and without
	    /// view-as-folder mode.
	    /// </summary>
	    public Dictionary<uint, NotesDocument> GetDocuments(uint? noteId, bool extractDocsWithoutForm, Dictionary<string, NotesForm> allForms, IExecutionReport executionReport, out bool formulaCompileError)
		{
			return GetDocuments(noteId, null, extractDocsWithoutForm, allForms, executionReport, false, out formulaCompileError);
		}

		/// <summary>
		/// Fetches the documents of the named forms; each name must be a key of allForms.
		/// </summary>
		public Dictionary<uint, NotesDocument> GetDocuments(List<string> forms, bool extractDocsWithoutForm, Dictionary<string, NotesForm> allForms, IExecutionReport executionReport,
            bool isViewAsFolder, out bool formulaCompileError)
		{
			return GetDocuments(null, forms, extractDocsWithoutForm, allForms, executionReport, isViewAsFolder, out formulaCompileError);
		}

		private Dictionary<uint, NotesDocument> GetDocuments(uint? noteId, ICollection<string> forms, bool extractDocsWithoutForm, Dictionary<string, NotesForm> allForms, IExecutionReport executionReport,
            bool isViewAsFolder, out bool formulaCompileError)
		{
	        // These are stored in fields because GetDocumentsFileAction, called from inside
	        // NSFSearch, reads them.
	        _isViewAsFolder = isViewAsFolder;
			_executionReport = executionReport;
			IntPtr hDb = IntPtr.Zero;
			IntPtr hFormula = IntPtr.Zero;
			formulaCompileError = false;
			try
			{
				InitDatabase();
				hDb = OpenNotesDb();

				// A fresh dictionary per search; the callback adds each document keyed by its note
				// ID, and this same instance is returned.
				_getDocumentsFuncDbList = new Dictionary<uint, NotesDocument>(0);
				ushort result;

				var searchFormula = string.Empty;
				if(noteId.HasValue)
				{
                   // The note ID is written as eight uppercase hex digits after "NT"; 0x1F2 gives
                   // SELECT @NoteID = "NT000001F2".
                   searchFormula = string.Format("SELECT @NoteID = \"NT{0}\"", noteId.Value.ToString("X8"));
				}

				var isSearchFormulaContainsNamedFormSelection = false;
                //Creating search formula for specified document forms
                if (forms != null && forms.Count > 0 && allForms != null && allForms.Keys.Count > 0)
				{
					// Each requested form adds one (Form = "title") clause per synonym title. A
					// name missing from allForms throws KeyNotFoundException from the indexer.
					isSearchFormulaContainsNamedFormSelection = true;
					var formNames = new List<string>();
					foreach (var formName in forms)
					{
						formNames.AddRange(allForms[formName].Titles.ConvertAll(f => @"(Form = """ + f + @""")"));
					}
				    if(string.IsNullOrEmpty(searchFormula))
				    {
                        // Leaves two brackets open. They are closed right away when documents
                        // without a form are not wanted, and otherwise by the form-less clause
                        // below. Example: form "Memo" alone gives ((Form = "Memo")).
                        searchFormula = "((" + String.Join(" | ", formNames.ToArray());
				    }
				    else
				    {
				        // Combined with the note-ID selection by AND, for example SELECT @NoteID =
				        // "NT00000010" & ((Form = "Memo")).
				        searchFormula = searchFormula + " & ((" + String.Join(" | ", formNames.ToArray());
				    }
					if (!extractDocsWithoutForm)
					{
						searchFormula = searchFormula + "))";
					}
				}

				var searchFormulaForNamedSelection = string.Empty;
                //Creating search formula for docs without form
				if (extractDocsWithoutForm)
				{
					// Example with no note ID, no requested forms and allForms {A}: this branch
					// gives ((Form = null) and the suffix built below completes it as ((Form =
					// null) | !((Form = "A") |  (Form = null))), which selects documents with no
					// form or with a form not in allForms.
					if (string.IsNullOrEmpty(searchFormula))
					{
						if (!isSearchFormulaContainsNamedFormSelection)
						{
							searchFormula += "(";//Named form collection has not been created yet.
						}

						searchFormula += "(Form = null)"; //for docs without form
					}
					else
					{
						searchFormula += isSearchFormulaContainsNamedFormSelection ? " | " : " & ";//optimally prepends condition for docs without form
						if (!isSearchFormulaContainsNamedFormSelection)
						{
							searchFormula += "(";	//As suffix of the query string is either " | " or " & " thus appending '('
						}
						searchFormula += " (Form = null)"; //for docs without form
						if (isSearchFormulaContainsNamedFormSelection)
						{
							searchFormula += ")";//closes simple bracket opened for the named form selection
						}
					}
					// Adds an OR clause for documents whose form matches none of the known form
					// and subform names; without known forms the bracket opened for the form-less
					// clause is closed instead.
					if (allForms != null && allForms.Keys.Count > 0)
					{
						var formNames = new List<string>();
                        var allFormsList = new List<string>(allForms.Keys);//Function argument allForms is collection of all forms(Visible and Hidden) and sub forms.
                        searchFormulaForNamedSelection = " | !";
                        //Incorporating the fields that are in ntf templates and not added to any forms.
						formNames.AddRange(allFormsList.ConvertAll(f => @"(Form = """ + f + @""")"));
                        searchFormulaForNamedSelection += "(" + String.Join(" | ", formNames.ToArray());//As none of the form is associated to it but the condition is to export the doc associated with
						searchFormulaForNamedSelection += " | ";
						searchFormulaForNamedSelection += " (Form = null)))";									//docs without form	or docs with unwanted form having some special chars like post the closing bracket of enclosing query
					}
					else
					{
						searchFormula += ")";
					}
				}
                searchFormula += searchFormulaForNamedSelection;
                // Converted to LMBCS before compiling; the length passed below is that of the
                // converted string.
                searchFormula = NotesUtils.ConvertToLMBCS(searchFormula);
			    // When the formula is empty nothing is compiled, hFormula stays zero and NSFSearch
			    // runs without a formula.
			    if (!string.IsNullOrEmpty(searchFormula))
				{
                    unsafe
                    {
                        ushort bytes, handle, contextList, hformatList, symbolsList, relationsList;
                        result = NotesApi.NSFFormulaCompile(null,
                                                            0,
                                                            searchFormula,
                                                            (ushort) searchFormula.Length,
                                                            out hFormula,
                                                            out bytes,
                                                            out handle,
                                                            out contextList,
                                                            out hformatList,
                                                            out symbolsList,
                                                            out relationsList);
                        // Status 1281 is the case reported below as a form-name compile failure.
                        // The search then falls back to the note-ID selection alone, or to all
                        // documents, and drops every form condition.
                        if(result == 1281)
                        {
                            if(_executionReport != null)
                            {
                                _executionReport.AddEntry(ExecutionReportEntryType.Warning, "Some Notes form name contains special characters like ',/,\" which caused formula compile error. Those documents which do not have Notes design form will not be exported.");
                            }
                            Log.WriteLine(LogLevel.Error, this, "Some Notes form name contains special characters like ',/,\" which caused formula compile error. Those documents which do not have Notes design form will not be exported.");
                            
                            if (noteId.HasValue)
                            {
                                searchFormula = string.Format("SELECT @NoteID = \"NT{0}\"", noteId.Value.ToString("X8"));
                            }
                            else
                            {
                                searchFormula = "Select @All";
                            }
                            result = NotesApi.NSFFormulaCompile(null,
                                                            0,
                                                            searchFormula,
                                                            (ushort)searchFormula.Length,
                                                            out hFormula,
                                                            out bytes,
                                                            out handle,
                                                            out contextList,
                                                            out hformatList,
                                                            out symbolsList,
                                                            out relationsList);
                        }
                        // Any other non-zero status, including a failure of the fallback compile,
                        // throws.
                        if (result != 0)
                        {
                            throw new NotesException(NotesUtils.GetAPIError(result));
                        }
                    }
				}
				// Filter value 1 plus the compiled formula selects the documents;
				// GetDocumentsFileAction builds each NotesDocument.
				result = NotesApi.NSFSearch(hDb, hFormula, null, 2, 1, IntPtr.Zero, GetDocumentsFileAction, hDb, IntPtr.Zero);
				if (result != 0)
				{
					throw new NotesException(NotesUtils.GetAPIError(result));
				}
			}
			finally
			{
				// The compiled formula is freed even when the search throws.
				if (hFormula != IntPtr.Zero)
				{
					NotesApi.OSMemFree(hFormula);
				}
				if (hDb != IntPtr.Zero)
				{
					CloseNotesDb();
				}
			}
            // After a single-note search that found its note, the shared counter advances, so
            // repeated single-note calls still produce a progress entry every 1000 notes.
            if(noteId.HasValue)
            {
                if(_getDocumentsFuncDbList.Keys.Count == 1)
                {
                    _documentsFetchedCount ++;
                }
            }
			return _getDocumentsFuncDbList;
		}

		/// <summary>
		/// Called once per matching note. The scratch fields are replaced first so each document
		/// keeps its own label dictionary, field list and rename map.
		/// </summary>
		private unsafe ushort GetDocumentsFileAction(IntPtr dbHandle, ref SEARCH_MATCH pSearchMatch, ref ITEM_TABLE summaryInfo)
		{
			_labelsToData = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
			_documentFields = new List<NotesField>();
			_renamedFieldNames = new Dictionary<string, string>(0, StringComparer.InvariantCultureIgnoreCase);
			var hNote = IntPtr.Zero;
			try
			{
				// Checked before this note is added: an entry is written when either counter is a
				// non-zero multiple of 1000. It reports _documentsFetchedCount when that is
				// non-zero, otherwise the dictionary size; with 1000 documents collected the entry
				// reads 1000.
				if ((_documentsFetchedCount != 0 && (_documentsFetchedCount % 1000) == 0) ||
					(_getDocumentsFuncDbList.Keys.Count != 0 && (_getDocumentsFuncDbList.Keys.Count % 1000) == 0))
				{
					_executionReport.AddEntry(ExecutionReportEntryType.Information, "Retrieved {0} notes documents.",
											  _documentsFetchedCount == 0 ? _getDocumentsFuncDbList.Count : _documentsFetchedCount);
				}

			    // In view-as-folder mode the note is not opened; only a document shell keyed by
			    // note ID is stored, and GetDocuments(view, ...) scans it later.
			    if (!_isViewAsFolder)
			    {
			        const ushort wOpenFlags = 0;
			        var result = NotesApi.NSFNoteOpen(dbHandle, pSearchMatch.ID.NoteID, wOpenFlags, out hNote);
			        if (result != 0)
			        {
			            // An open failure is reported and the note is skipped; returning 0 keeps
			            // the search going.
			            _executionReport.AddEntry(ExecutionReportEntryType.Error, "Failed to read notes document '{0}'.",
			                                      pSearchMatch.ID.NoteID.NoteID.ToString("X8"));
			            Log.WriteLine(LogLevel.Error, this, "Failed to read notes document: '{0}'. Error description: {1} ",
			                          pSearchMatch.ID.NoteID.NoteID.ToString("X8"), NotesUtils.GetAPIError(result));
			            return 0;
			        }
			        result = NotesApi.NSFItemScan(hNote, GetFieldScanRoutine, dbHandle);
			        if (result != 0)
			        {
			            throw new NotesException(NotesUtils.GetAPIError(result));
			        }
			        var document = new NotesDocument(this,
			                                         pSearchMatch.ID.NoteID,
			                                         _labelsToData,
			                                         _renamedFieldNames,
                                                     Psi
			            );
			        document.IsLabelsToDataPopulated = true;
			        var fieldsNotInTheForm = new List<NotesField>();


			        // Runs before the loop below, which reads document.Form.
			        document.FixFormField();
			        foreach (var documentField in _documentFields)
			        {
			            if (!IsDocumentFieldInTheForm(document, documentField))
			            {
			                fieldsNotInTheForm.Add(documentField);
			            }
			        }
			        document.DocumentFieldsNotInTheForm = fieldsNotInTheForm;
			        document.DocumentFields = _documentFields;
			        document.ViewUniversalID = _viewUniversalID;
			        document.UpdateNotesProperties(ref _hComputeAuthorFormula);
			        // Dictionary.Add throws on a repeated note ID, and the catch below reports
			        // that as a failed read.
			        _getDocumentsFuncDbList.Add(document.NoteId.NoteID, document);
			    }
			    else
			    {
			        var document = new NotesDocument(this,
			                                         pSearchMatch.ID.NoteID,
			                                         _labelsToData,
			                                         _renamedFieldNames,
                                                     Psi
			            );
			        _getDocumentsFuncDbList.Add(document.NoteId.NoteID, document);
			    }
			}

			catch (Exception ex)
			{
				// An exception for one note is reported and logged, and the search continues with
				// the next note.
				_executionReport.AddEntry(ExecutionReportEntryType.Error, "Failed to read notes document '{0}'.", pSearchMatch.ID.NoteID.NoteID.ToString("X8"));
				Log.WriteLine(LogLevel.Error, this, "Failed to read notes document: '{0}'", pSearchMatch.ID.NoteID.NoteID.ToString("X8"), ex);
			}
			finally
			{
				if (hNote != IntPtr.Zero)
				{
					NotesApi.NSFNoteClose(hNote);
				}
			}
			return 0;
		}

		/// <summary>
		/// Reads Forms, so the first call may trigger the full form load. Every form whose title
		/// equals doc.Form exactly is checked. A field counts as in the form when its name equals a
		/// declared field's LMBCS-converted name, ignoring case.
		/// </summary>
		private bool IsDocumentFieldInTheForm(NotesDocument doc, NotesField documentField)
		{
			foreach (var formElement in Forms)
			{
				var isValidForm = false;

				foreach (var title in formElement.Titles)
				{
					if (string.Compare(title, doc.Form) == 0)
					{
						isValidForm = true;
						break;
					}
				}

				if (isValidForm)
				{
					foreach (var field in formElement.Fields)
					{
						if (string.Compare(NotesUtils.ConvertToLMBCS(field.Name), documentField.Name, true) == 0)
						{
							return true;
						}

					    // Once a form with at least one field matches, any name produced by
					    // renaming also counts as in the form.
					    if (_renamedFieldNames != null && _renamedFieldNames.ContainsValue(documentField.Name))
					    {
                            return true;   
					    }
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Builds "Renamed{n}_{fieldName}" starting at n = 1 and recurses with the next n while
		/// that label already exists in _labelsToData. The innermost call stores the first free
		/// name, so outer calls find the key present. Example: with "Renamed1_Subject" taken,
		/// "Subject" maps to "Renamed2_Subject".
		/// </summary>
		private void RenameFieldName(string fieldName, int count)
		{
			var renamedName = string.Format("Renamed{0}_{1}", ++count, fieldName);

			if (_labelsToData.ContainsKey(renamedName))
			{
				RenameFieldName(fieldName, count);
			}
			if (!_renamedFieldNames.ContainsKey(fieldName))
			{
				_renamedFieldNames.Add(fieldName, renamedName);
			}

		}

		/// <summary>
		/// Case-insensitive comparison against NotesUtils.HardCodedPropertyNames; a match makes the
		/// scan rename the item.
		/// </summary>
		private static bool IsSameAsHardCodedProperty(string itemName)
		{
			foreach (var propertyName in NotesUtils.HardCodedPropertyNames)
			{
				if (string.Compare(propertyName, itemName, true) == 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// NSFItemScan callback that turns each Notes item into a label value in _labelsToData and
		/// a NotesField in _documentFields, applying the renaming rules. Returning 0 keeps the scan
		/// going even when one item fails.
		/// </summary>
		private unsafe ushort GetFieldScanRoutine(ushort spare, ushort itemFlags, string name, ushort nameLength, byte* value, uint valueLength, IntPtr dbHandle)
		{
			try
			{
				var itemName = name;
				// name may be longer than the item name, and nameLength is what counts, so the
				// string is cut to it.
				if (nameLength < name.Length)
				{
					itemName = name.Substring(0, nameLength);
				}

				// Items whose value decodes to null are skipped entirely and add neither a label
				// nor a field.
				var itemValue = NotesUtils.BufferToObject(dbHandle, value, 0, (int) valueLength);
				if (itemValue == null)
				{
					return 0;
				}

				// Names starting with "$" are upper-cased so the "$UPDATEDBY" checks below match
				// whatever case the item was stored in.
				if (itemName.StartsWith("$"))
				{
					itemName = itemName.ToUpper();
				}

				// "Form" in any case is stored as "LotusNotes.Form" and is exempt from the
				// renaming below.
				if (string.Compare(itemName, "Form", true) == 0)
				{
					itemName = "LotusNotes.Form";
				}
				else if (IsSameAsHardCodedProperty(itemName) || _renamedFieldNames.ContainsValue(itemName))
				{
					// Example: an item whose name equals a hard-coded property name P is stored as
					// "Renamed1_P" when that label is free. Names that equal an earlier renamed
					// name are renamed again the same way.
					RenameFieldName(itemName, 0);
					string renamedItemName;
					if (_renamedFieldNames.TryGetValue(itemName, out renamedItemName))
					{
						itemName = renamedItemName;
					}
				}

				// Blank names get a generated placeholder label.
				if (string.IsNullOrEmpty(itemName))
				{
					itemName = GetUniqueNameForBlankFieldName();
				}

				

				// $UPDATEDBY feeds two labels: the whole modifier list here, and below only the
				// last entry of the list.
				if (itemName == "$UPDATEDBY")
				{
					var collectionOfModifiers = itemValue as List<string>;
					if (collectionOfModifiers == null)
					{
						NotesUtils.AddLabelData(_labelsToData, "LotusNotes.All Modifiers", new List<string> { itemValue.ToString() });
					}
					else
					{
						NotesUtils.AddLabelData(_labelsToData, "LotusNotes.All Modifiers", collectionOfModifiers);
					}
				}

				
				// $UPDATEDBY is never stored under its own name; an empty list adds no
				// "modifiedBy" label.
				if (itemName == "$UPDATEDBY")
				{
                    var list = itemValue as List<string>;
                    if (list == null)
                    {
                        NotesUtils.AddLabelData(_labelsToData, "modifiedBy", itemValue);
                    }
                    else if (list.Count > 0)
                    {
                        NotesUtils.AddLabelData(_labelsToData, "modifiedBy", list[list.Count - 1]);
                    }
				}
				else
				{
					NotesUtils.AddLabelData(_labelsToData, itemName, itemValue);
				}

				// The first two bytes of the raw value are read as a 16-bit number in machine byte
				// order and passed to NotesField as the item type.
				var itemFlagBytes = new byte[2];
				Marshal.Copy(new IntPtr(value), itemFlagBytes, 0, 2);
				var itemType = BitConverter.ToInt16(itemFlagBytes, 0);

				var field = new NotesField(itemName, itemType);
				if (!_documentFields.Contains(field))
				{
					_documentFields.Add(field);
				}
			}
			catch (Exception ex)
			{
				// The untrimmed name is reported, using the report stored by the current document
				// search.
				_executionReport.AddEntry(ExecutionReportEntryType.Warning, "Failed handling field value for field '{0}'.", name);
				Log.WriteLine(LogLevel.Warning, this, "Failed handling field value for field '{0}'", name, ex);
			}
			return 0;
		}

		/// <summary>
		/// Returns a collection of all shared fields in the database.
		/// </summary>
		public IList<NotesField> SharedFields
		{
			// Empty until InitDatabase has run GetSharedFields.
			get 
			{
				return _sharedFields.AsReadOnly();
			}
		}

		/// <summary>
		/// Called from InitDatabase; the list is cleared first so a repeated search does not
		/// duplicate entries.
		/// </summary>
		private void GetSharedFields()
		{
			var hDb = IntPtr.Zero;
			try
			{
				hDb = OpenNotesDb();
				_sharedFields.Clear();
				// Filter value 1024 selects the notes searched here; each match is expanded into
				// fields by FieldsFactory.
				const ushort sFilter = 1024;

				var result = NotesApi.NSFSearch(hDb, IntPtr.Zero, null, 2, sFilter, IntPtr.Zero, GetSharedFieldsAction, hDb, IntPtr.Zero);
				if (result != 0)
				{
					throw new NotesException(NotesUtils.GetAPIError(result));
				}
			}
			finally
			{
				if (hDb != IntPtr.Zero)
				{
					CloseNotesDb();
				}
			}
		}

		/// <summary>
		/// Null entries from FieldsFactory are logged with the note ID and skipped; the rest are
		/// marked shared and appended.
		/// </summary>
		private ushort GetSharedFieldsAction(IntPtr dbHandle, ref SEARCH_MATCH pSearchMatch, ref ITEM_TABLE summaryInfo)
		{
			foreach (var field in FieldsFactory.GetFields(this, pSearchMatch.ID.NoteID))
			{
				if (field == null)
				{
					Log.WriteLine(LogLevel.Warning,
						typeof(NotesForm),
						"Notes shared Field not found with noteid '{0}'",
						pSearchMatch.ID.NoteID);
				}
				else
				{
					field.IsSharedField = true;
					_sharedFields.Add(field);
				}
			}
			return 0;
		}

		/// <summary>
		/// Gets list of fields in notes database by its desing
		/// </summary>
		public unsafe List<NotesField> GetNotesFields()
		{
			// Reads the database's item definition table: get the table, lock it, read the entry
			// count, then fetch each entry's name and type as a NotesField. The finally block
			// unlocks and frees the table, then unlocks and frees the handle, then closes the
			// database.
			var res = new List<NotesField>();
			var hExt = IntPtr.Zero;
			var table = (byte*)(IntPtr) 0;
			ITEM_DEFINITION_TABLE_LOCK lock1 = new ITEM_DEFINITION_TABLE_LOCK();
			var dbHandle = IntPtr.Zero;
			try
			{
				dbHandle = OpenNotesDb();
				var res1 = NotesApi.NSFDbItemDefTableExt(dbHandle, out hExt);
				if (res1 != 0)
				{
					throw new NotesException(NotesUtils.GetAPIError(res1));
				}

				// The item-definition calls read from this locked pointer; once it is non-null,
				// the finally block unlocks it.
				table = NotesApi.OSLockObject(hExt);

				res1 = NotesApi.NSFItemDefExtLock(table, out lock1);
				if (res1 != 0)
				{
					throw new NotesException(NotesUtils.GetAPIError(res1));
				}

				uint count;

				res1 = NotesApi.NSFItemDefExtEntries(ref lock1, out count);
				if (res1 != 0)
				{
					throw new NotesException(NotesUtils.GetAPIError(res1));
				}

				for (uint i = 0; i < count; i++)
				{
					var name = new char[0];
					fixed (char* fname = name)
					{
						unsafe
						{
							ushort type;
							ushort nameLen;
							var pfname = fname;
							var pfnamePtr = &pfname;
							// The API writes the address of the entry's name through pfnamePtr and
							// its length into nameLen; the name is then built from nameLen bytes
							// at that address.
							res1 = NotesApi.NSFItemDefExtGetEntry(ref lock1, i, out type, out nameLen, pfnamePtr);
							if (res1 != 0)
							{
								throw new NotesException(NotesUtils.GetAPIError(res1));
							}
							var field = new NotesField(new string((sbyte*)pfname, 0, nameLen), type);
							res.Add(field);
						}
					}
				}
			}
			finally
			{
				if (table != null)
				{
					NotesApi.NSFItemDefExtUnlock(table, ref lock1);
					NotesApi.NSFItemDefExtFree(table);
				}
				if (hExt != IntPtr.Zero)
				{
					NotesApi.OSUnlockObject(hExt);
					NotesApi.OSMemFree(hExt);
				}

				if (dbHandle != IntPtr.Zero)
				{
					CloseNotesDb();
				}
			}
			return res;
		}

		/// <summary>
		/// Returns a list of NotesAce in the database.
		/// </summary>
		public List<NotesAce> GetAcls()
		{
			// Clears the cached handle so each call reads the ACL afresh. _enumAcls is rebuilt,
			// while _rolesUserCollection keeps accumulating across calls.
			_hAcl = IntPtr.Zero;
			_enumAcls = new List<NotesAce>();
			_hAcl = GetDBReadAclHandle();
			// The ACL handle doubles as the callback context so each entry can look up role names.
			var result = NotesApi.ACLEnumEntries(_hAcl, EnumACLCallback, _hAcl);
			if (result != 0)
			{
				throw new NotesException(NotesUtils.GetAPIError(result));
			}

			return _enumAcls;
		}

		/// <summary>
		/// Callback function for Notes enumarate ACL call.
		/// </summary>
		/// <param name="pParams"></param>
		/// <param name="name"></param>
		/// <param name="wAccessLevel"></param>
		/// <param name="pRoleBits"></param>
		/// <param name="wAccessFlags"></param>
		private void EnumACLCallback(IntPtr pParams, string name, ushort wAccessLevel, ref ACL_PRIVILEGES pRoleBits, ushort wAccessFlags)
		{
			// For each privilege position, a set bit adds the role name to this entry's roles and
			// adds the entry name to that role's user list without duplicates. An unset bit still
			// registers a non-empty role name with an empty user list, so roles nobody holds also
			// appear in RolesUserCollection.
			var hAcl = pParams;
			var accessLevel = (AclAccessLevel)wAccessLevel;
			var roles = new List<string>();
			for (var i = 0; i < ACL_PRIVILEGES.Length; i++)
			{
				var privName = new StringBuilder(1024);
				if (pRoleBits.ACLIsPrivSet(i))
				{
					NotesApi.ACLGetPrivName(hAcl, (ushort)i, privName);
					roles.Add(privName.ToString());
					if (!_rolesUserCollection.ContainsKey(privName.ToString()))
					{
						_rolesUserCollection.Add(privName.ToString(), new List<string> { name });
					}
					else
					{
						var users = _rolesUserCollection[privName.ToString()];
						if (!users.Contains(name))
						{
							users.Add(name);
						}
					}
				}
				else
				{
					NotesApi.ACLGetPrivName(hAcl, (ushort)i, privName);
					if (!string.IsNullOrEmpty(privName.ToString()))
					{
						if (!_rolesUserCollection.ContainsKey(privName.ToString()))
						{
							_rolesUserCollection.Add(privName.ToString(), new List<string>());
						}
					}
				}
			}
			// Access flags are adjusted by level before the entry is stored. The stored name has
			// user headers stripped, but role membership uses the raw name.
			CheckPermissionIntegrity(name, accessLevel, ref wAccessFlags);
			_enumAcls.Add(new NotesAce(NotesUtils.StripLotusNotesUserHeaders(name), accessLevel, roles, wAccessFlags));
		}

		/// <summary>
		/// Apply this method when permissions are not set properly for exceptional, reader and on.
		/// Assumed wAccessFlags as following acl level wise, until now got logical only till editor
		/// Depositor - 0, 32, 32770 generaly for acl and missing for Exceptional
		/// Editor	  - 0, 32, 32770 generaly for acl and missing for Exceptional
		/// Author	  - 0, 32, 32770, 512
		/// Reader	  - 0, 32, 064,	512
		/// </summary>
		private static void CheckPermissionIntegrity(string name, AclAccessLevel aclAccessLevel, ref ushort wAccessFlags)
		{
			// Exact, case-sensitive name match. Each level check below acts only on its own level,
			// so at most one of them changes the flags after this step.
			if (string.Compare(name, "LocalDomainServers") == 0 && aclAccessLevel == AclAccessLevel.Manager)
			{
				wAccessFlags = Convert.ToUInt16(wAccessFlags | 512);
				wAccessFlags = Convert.ToUInt16(wAccessFlags | 1024);
			}

			//Computes wAccessFlags value for manager acl level.
			CheckManagerPermissions(aclAccessLevel, ref wAccessFlags);

			//Computes wAccessFlags value for designer acl level.
			CheckDesignerPermissions(aclAccessLevel, ref wAccessFlags);

			//Computes wAccessFlags value for author acl level.
			CheckAuthorPersmissions(aclAccessLevel, ref wAccessFlags);

			//Computes wAccessFlags value for editor acl level.
			CheckEditorPermissions(aclAccessLevel, ref wAccessFlags);

			//Computes wAccessFlags value for depositor acl level.
			CheckDepositorPermissions(aclAccessLevel, ref wAccessFlags);

			//Computes wAccessFlags value for reader acl level.
			CheckReaderPermissions(aclAccessLevel, ref wAccessFlags);
		}

		/// <summary>
		/// Computes wAccessFlags value for reader acl level.
		/// </summary>
		private static void CheckReaderPermissions(AclAccessLevel aclAccessLevel, ref ushort wAccessFlags)
		{
			// Example: a Reader entry with flags 32 becomes 32 | 1 | 4 | 512 = 549.
			if (aclAccessLevel == AclAccessLevel.Reader)
			{
				wAccessFlags = Convert.ToUInt16(wAccessFlags | 1 | 4 | 512);
			}
		}

		/// <summary>
		/// Computes wAccessFlags value for depositor acl level.
		/// </summary>
		/// <param name="aclAccessLevel"></param>
		/// <param name="wAccessFlags"></param>
		private static void CheckDepositorPermissions(AclAccessLevel aclAccessLevel, ref ushort wAccessFlags)
		{
			// Example: a Depositor entry with flags 0 becomes 4 | 512 | 1024 = 1540.
			if (aclAccessLevel == AclAccessLevel.Depositor)
			{
				wAccessFlags = Convert.ToUInt16(wAccessFlags
									| 4
									| 512
									| 1024);
			}
		}

		/// <summary>
		/// Computes wAccessFlags value for editor acl level.
		/// </summary>
		/// <param name="aclAccessLevel"></param>
		/// <param name="wAccessFlags"></param>
		private static void CheckEditorPermissions(AclAccessLevel aclAccessLevel, ref ushort wAccessFlags)
		{
			// Example: an Editor entry with flags 32 becomes 32 | 512 | 1024 = 1568.
			if (aclAccessLevel == AclAccessLevel.Editor)
			{
				wAccessFlags = Convert.ToUInt16(wAccessFlags
									| 512
									| 1024);
			}
		}

		/// <summary>
		/// Computes wAccessFlags value for author acl level.
		/// </summary>
		/// <param name="aclAccessLevel"></param>
		/// <param name="wAccessFlags"></param>
		private static void CheckAuthorPersmissions(AclAccessLevel aclAccessLevel, ref ushort wAccessFlags)
		{
			// Example: an Author entry with flags 32 becomes 544; flags that already include 512
			// are left as they are.
			if (aclAccessLevel == AclAccessLevel.Author
				&& Convert.ToUInt16(wAccessFlags & 512) != 512)
			{
				wAccessFlags = Convert.ToUInt16(wAccessFlags | 512);
			}
		}

		/// <summary>
		/// Computes wAccessFlags value for designer acl level.
		/// </summary>
		/// <param name="aclAccessLevel"></param>
		/// <param name="wAccessFlags"></param>
		private static void CheckDesignerPermissions(AclAccessLevel aclAccessLevel, ref ushort wAccessFlags)
		{
			// Example: a Designer entry with flags 0 becomes 128 | 8 | 16 | 512 | 1024 = 1688.
			if (aclAccessLevel == AclAccessLevel.Designer)
			{
				wAccessFlags = Convert.ToUInt16(wAccessFlags
									| 128
									| 8
									| 16
									| 512
									| 1024);
			}
		}

		/// <summary>
		/// Computes wAccessFlags value for manager acl level.
		/// </summary>
		private static void CheckManagerPermissions(AclAccessLevel aclAccessLevel, ref ushort wAccessFlags)
		{
			// Example: a Manager entry with flags 0 becomes 128 | 256 | 8 | 16 | 512 | 1024 =
			// 1944.
			if (aclAccessLevel == AclAccessLevel.Manager)
			{
				wAccessFlags = Convert.ToUInt16(wAccessFlags
									| 128
									| 256
									| 8
									| 16
									| 512
									| 1024);
			}
		}

		/// <summary>
		/// Returns the cached ACL handle when one exists; otherwise reads the ACL through a briefly
		/// opened database handle. The ACL handle stays in _hAcl after the database handle is
		/// closed and is released by FreeMemoDbReadACLHandle.
		/// </summary>
		internal IntPtr GetDBReadAclHandle()
		{
			if (_hAcl != IntPtr.Zero)
			{
				return _hAcl;
			}
			IntPtr hDb = IntPtr.Zero;
			try
			{
				hDb = OpenNotesDb();
				// The handle is written straight into _hAcl, so a later call returns it without
				// reopening the database.
				var result = NotesApi.NSFDbReadACL(hDb, out _hAcl);

				if (result != 0)
				{
					throw new NotesException(NotesUtils.GetAPIError(result));
				}

				return _hAcl;
			}
			finally
			{
				if (hDb != IntPtr.Zero)
				{
					CloseNotesDb();
				}
			}
		}

		internal void FreeMemoDbReadACLHandle()
		{
			if (_hAcl != IntPtr.Zero)
			{
				NotesApi.OSMemFree(_hAcl);
			}
		}

		internal void FreeFixedFormCache()
		{
			// Closes each note handle stored in FixedFormCache.
			foreach (var keyValue in _fixedFormCache)
			{
				NotesApi.NSFNoteClose(keyValue.Value);
			}
		}

		/// <summary>
		/// Maps role name to user names; filled by EnumACLCallback while GetAcls runs.
		/// </summary>
		public Dictionary<string, List<string>> RolesUserCollection
		{
			get
			{
				return _rolesUserCollection;
			}
		}

        public Dictionary<string, IntPtr> FixedFormCache
        {
            get
            {
                return _fixedFormCache;
            }
        }

		#region IDisposable Members

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			// Native handles are released only on the thread recorded by the constructor; on any
			// other thread only finalization is suppressed.
			lock (this)
			{
				if (_notesDatabaseThreadId == Thread.CurrentThread.ManagedThreadId)
				{
					if (_hDatabase != IntPtr.Zero)
					{
						// The count is reset because the shared handle is closed regardless of any
						// outstanding OpenNotesDb calls.
						_refrenceCount = 0;
						NotesApi.NSFDbClose(_hDatabase);
						_hDatabase = IntPtr.Zero;
					}
					if(_hComputeAuthorFormula != IntPtr.Zero)
					{
						NotesApi.NSFComputeStop(_hComputeAuthorFormula);
					}
				}
				// Runs on every path, so once Dispose has been called on any thread the finalizer
				// will not run.
				GC.SuppressFinalize(this);
			}
		}

		#endregion

		#region Private Constants

		/// <summary>
		/// Set by InitDatabase once the shared fields are loaded.
		/// </summary>
		private bool _initialized;
	    /// <summary>
	    /// Read by GetFormsFileAction to choose between collecting titles and building NotesForm
	    /// objects.
	    /// </summary>
	    private bool _isGetFormsNameOnly;
		//In online case, disposal of the object from same thread that created the object, resulting in 'NSFDbClose' NOTES Api error.

		private readonly int _notesDatabaseThreadId;

        #endregion

        #region Private Members

        /// <summary>
        /// Notes database nonform elements list
        /// </summary>
        private bool _nonFormsElementsLoaded;
		private List<NotesForm> _nonFormsElements;

		/// <summary>
		/// Notes database forms list
		/// </summary>
		private bool _formsLoaded;
		private List<NotesForm> _forms;
		private List<NotesForm> _subForms;
		/// <summary>
		/// Limits the default-view lookup in GetViewsFileAction to one match per view search.
		/// </summary>
		private bool _isDefaultViewPopulated;
        /// <summary>
        /// First titles of the non-subform forms, collected by GetAllFormsName.
        /// </summary>
        private List<string> _formsName = new List<string>();
        /// <summary>
        /// Notes database subforms title list
        /// </summary>
        private List<string> _subFormsName = new List<string>();
        /// <summary>
        /// Notes database view list
        /// </summary>
        private List<NotesView> _getViewsCallback;

        /// <summary>
        /// Dictionary of document id to docment
        /// </summary>
        private Dictionary<uint, NotesDocument> _getDocumentsFuncDbList;

        /// <summary>
        /// List of Notes Acl
        /// </summary>
        private List<NotesAce> _enumAcls;

        /// <summary>
        /// Notes database handle
        /// </summary>
        private IntPtr _hDatabase;
		/// <summary>
		/// ACL handle cached by GetDBReadAclHandle.
		/// </summary>
		private IntPtr _hAcl;
        /// <summary>
        /// Compute handle shared by documents through UpdateNotesProperties and stopped in Dispose.
        /// </summary>
        private IntPtr _hComputeAuthorFormula;
		/// <summary>
		/// Number of OpenNotesDb calls not yet matched by CloseNotesDb on _hDatabase.
		/// </summary>
		private int _refrenceCount;
		/// <summary>
		/// Template name parsed from database info in the constructor; empty when no info was
		/// given.
		/// </summary>
		private readonly string _template;

        /// <summary>
        /// Per-note scratch state written by GetFieldScanRoutine and handed to the NotesDocument
        /// being built.
        /// </summary>
        private Dictionary<string, object> _labelsToData;
        private List<NotesField> _documentFields;
        private Dictionary<string, string> _renamedFieldNames;
		private readonly Dictionary<string,List<string>> _rolesUserCollection;
		private string _replicaID;
		private string _viewUniversalID;
	    private IExecutionReport _executionReport;
		/// <summary>
		/// Grows across all documents of the instance, so generated blank-field names do not
		/// restart for each document.
		/// </summary>
		private int _blankFieldNameCounter;
		/// <summary>
		/// Counts single-note fetches for progress reporting; reset by GetDocuments(view, ...).
		/// </summary>
		private int _documentsFetchedCount;

        /// <summary>
        /// Set by each document search; tells GetDocumentsFileAction to create document shells
        /// without reading their items.
        /// </summary>
        private bool _isViewAsFolder;

        #endregion

        #region DocLinks

        public string Template
		{
			get
			{
				return !string.IsNullOrEmpty(_template) ? _template : string.Empty;
			}
		}

		public string ReplicaID
		{
			get
			{
				// Read lazily. If reading fails the value stays empty, so the next access tries
				// again.
				if(string.IsNullOrEmpty(_replicaID))
				{
					ReadReplicaID();
				}
				return _replicaID;
			}
		}

		public string Identifier
		{
			get
			{
				if (string.IsNullOrEmpty(_replicaID))
				{
					ReadReplicaID();
				}
				// The link is built from the server, the path and the replica ID, which may still
				// be null if reading it failed.
				var docLinkBuilder = new DocLinkBuilder(Server, Path);
				return docLinkBuilder.BuildUrl(_replicaID);
			}
		}

		private void ReadReplicaID()
		{
			var hDb = IntPtr.Zero;
			try
			{
				hDb = OpenNotesDb();
				DBREPLICAINFO pReplInfo;

				// Only Innards0 of the replica ID is formatted, as 16 uppercase hex digits.
				NotesApi.NSFDbReplicaInfoGet(hDb, out pReplInfo);
				_replicaID = pReplInfo.ID.Innards0.ToString("X16");
			}
			catch (Exception)
			{
			}
			finally
			{
				if (hDb != IntPtr.Zero)
				{
					CloseNotesDb();
				}
			}
		}

		public string DocLinkRedirectorServerName { get; set; }

        #endregion

        #region Private Methods

        /// <summary>
        /// Generates "[Autocreated-Field{n}]" from the instance-wide counter and recurses to the
        /// next n while that label is taken. Example: with the counter at 2 and
        /// "[Autocreated-Field3]" present, the result is "[Autocreated-Field4]".
        /// </summary>
        private string GetUniqueNameForBlankFieldName()
        {
            var blankName = string.Format("[Autocreated-Field{0}]", ++_blankFieldNameCounter);
            if (_labelsToData != null && !_labelsToData.ContainsKey(blankName))
            {
                return blankName;
            }
            return GetUniqueNameForBlankFieldName();
        }

	    #endregion
    }
}
