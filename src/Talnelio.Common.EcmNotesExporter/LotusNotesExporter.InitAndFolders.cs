using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Xml.XPath;

using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Talnelio.Common.EcmNotesExporter.RTFHandler;
using Talnelio.Common.ExecutionReport;

namespace Talnelio.Common.EcmNotesExporter
{
  public partial class LotusNotesExporter :
    PauseAndResume, IEcmXmlStoreExporter, ITemplatesProvider
  {
    /// <summary>
    /// Builds the single top-level folder for the database. Views, the ACL and the templates are
    /// loaded while a NotesAppThread is alive, and that thread is disposed before the folder
    /// properties are set.
    /// </summary>
    public Folder[] GetRootFolders()
    {
      Report("Retrieving root folder of Notes Database '{0}'.", _notesDatabase.Name);
      // Filled inside the using block so the identifier is still available after the
      // NotesAppThread is disposed.
      string databaseId = string.Empty;
      using (var notesAppThread = new NotesAppThread())
      {
        LoadNotesViews();

        // Get Notes DB ACL and save it.
        Report("Retrieving Notes Database ACL.");
        List<NotesAce> aclEntries = _notesDatabase.GetAcls();
        _notesDatabaseAcl = new Dictionary<string, NotesAce>();
        foreach (NotesAce ace in aclEntries)
        {
          // A stop leaves the ACL map partly filled. A pause blocks here until Resume is called.
          if (_psi.StopSignaled) break;
          if (_psi.PausedSignaled) WaitOne();

          try
          {
            // Dictionary.Add throws on a repeated ACE name, so the first entry with a name is kept
            // and each later one is only reported.
            _notesDatabaseAcl.Add(ace.Name, ace);
          }
          catch (Exception e)
          {
            ReportError(e, "Failed retrieving Notes Database ACL: '{0}'.",
              ace.Name);
          }
        }
        // A role whose name matches an existing ACL entry is stored under a "Role:" prefix, so
        // both the entry and the role stay in the map.
        foreach (string role in _notesDatabase.RolesUserCollection.Keys)
        {
          if (!_notesDatabaseAcl.ContainsKey(role))
          {
            _notesDatabaseAcl.Add(role, NotesUtils.GetReaderACE(role, true));
          }
          else
          {
            _notesDatabaseAcl.Add("Role:" + role, NotesUtils.GetReaderACE("Role:" + role, true));
          }
        }
        _notesEntitiesCollection = new Dictionary<string, NotesAce>();
        if (_customOptions.ExtractAsInfoPathDocument)
        {
          ReadAllTemplates();
        }
        databaseId = _notesDatabase.Identifier;
      }
      string rootFolderId = String.Empty;
      // The root gets a fresh GUID only when views are not extracted as folders or the database
      // has none. Otherwise its id is empty. GetFolderItems compares against _rootFolderGuid to
      // recognise this root.
      if (!_customOptions.ExtractViewsAsFolders || !DbHasView)
      {
        rootFolderId = Guid.NewGuid().ToString();
        _rootFolderGuid = rootFolderId;
      }
      NotesEcmFolder rootFolder = new NotesEcmFolder(null, _notesDatabase.Name,
        rootFolderId, FolderPropertySet, null);

      AddPropertyValue(rootFolder, TitleProperty, _notesDatabase.Name);
      AddPropertyValue(rootFolder, InfoProperty, _notesDatabase.DBInfo);

      // Notes DB date's are local - but we are using DateTime.UtcNow for MigrationStart
      // Because of this -> We should convert both to UTC.
      if (_notesDatabase.CreatedDate != null)
        AddPropertyValue(rootFolder, CreatedProperty,
          TimeZoneConverter.ConvertToUtc((DateTime)_notesDatabase.CreatedDate));
      if (_notesDatabase.ModifiedDate != null)
        AddPropertyValue(rootFolder, ModifiedProperty,
          TimeZoneConverter.ConvertToUtc((DateTime)_notesDatabase.ModifiedDate));

      AddPropertyValue(rootFolder, NotesIdentifierProperty, databaseId);
      AddPropertyValue(rootFolder, ItemExtractionModeProperty, ItemExtractionMode);
      AddPropertyValue(rootFolder, ExtractViewsAsFolder,
        _customOptions.ExtractViewsAsFolders && DbHasView);
      // Templates are attached to the root only in the same mode that gave it a GUID.
      if (!_customOptions.ExtractViewsAsFolders || !DbHasView)
      {
        rootFolder.Templates.AddRange(_templateIdList);
      }
      return new Folder[] { rootFolder };
    }

    /// <summary>
    /// When views are extracted as folders, a folder with no NotesView counts as zero items.
    /// </summary>
    public int GetItemCount(Folder parent)
    {
      bool flag;

      if (!_customOptions.ExtractViewsAsFolders || !DbHasView)
      {
        flag = false;
        return GetFolderItemsList(parent, null, out flag).Count;
      }

      NotesEcmFolder dbParent = parent as NotesEcmFolder;
      if (dbParent == null || dbParent.NotesView == null)
        return 0;

      flag = false;

      return GetFolderItemsList(parent, dbParent.NotesView, out flag).Count;
    }

    /// <summary>
    /// The directory path is only taken when a named server exists. A local database uses an empty
    /// path.
    /// </summary>
    public void InitNotesDatabase()
    {
      string directoryPath = string.Empty;
      if (_notesServer != null && !string.IsNullOrEmpty(_notesServer.Name))
      {
        directoryPath = Path.GetDirectoryName(_customOptions.NotesDBFullName);
      }
      NotesDirectory notesDirectory = new NotesDirectory(directoryPath, directoryPath, _notesServer, _psi);
      // A non-zero status from NotesInitExtended is turned into a NotesException carrying the API
      // error text.
      ushort error = NotesApi.NotesInitExtended();
      if (error != 0)
      {
        throw new NotesException(NotesUtils.GetAPIError(error));
      }
      _notesDatabase = notesDirectory.GetDatabase(_customOptions.NotesDBFullName);
    }

    /// <summary>
    /// if database is corrupted, an exception is thrown
    /// </summary>
    /// <returns></returns>
    public bool Init()
    {
      NotesUtils.UserFormat = ConfigurationManager.AppSettings["LotusNoteUserFormat"];
      if (!string.IsNullOrEmpty(_customOptions.ServerName))
      {
        _notesServer = new NotesServer(_customOptions.ServerName);
      }

      //Step 1: Initialize Notes Database -> creates _notesDatabase instance.
      if (_notesDatabase == null) InitNotesDatabase();
      // From here on, the server object is the one the opened database reports, not the one built
      // from ServerName.
      _notesServer = _notesDatabase.Server;

      //Step 2: Handle Notes App Thread.
      // Only one Notes App Thread is allowed per thread, to avoid wasting run time
      // we are using a thread list and saving each thread that used the Lotus API.
      if (!_notesAppThreadIdList.Contains(Thread.CurrentThread.ManagedThreadId) || _notesAppThreadIdList.Contains(_notesFolderBrowserThreadId))
      {
        _notesAppThread = new NotesAppThread();
        _notesApplicationThreadId = Thread.CurrentThread.ManagedThreadId;
        _notesAppThreadIdList.Add(_notesApplicationThreadId);

        //Dispose of notesDatabase, because threads 
        // need to be nested into the notesAppThread object.
        DisposeNotesDatabase();
      }

      try
      {
        // Reopens the database that may have just been disposed above.
        if (_notesDatabase == null) InitNotesDatabase();
        if (_notesDatabase == null)
          throw new NotesException("Notes database initialization failed.");

        //This method is initialized the database only after a Notes App thread was initialized.
        _notesDatabase.InitDatabase();
        _notesServer = _notesDatabase.Server;
        // Cleared first so redirection is only active when it is enabled and a server name is
        // given.
        _notesDatabase.DocLinkRedirectorServerName = null;
        // When no root folder id specified, the document link redirection can't work.
        if (_customOptions.EnableDocLinkRedirection &&
          !string.IsNullOrEmpty(_customOptions.DocLinkRedirectorServerName))
        {
          _notesDatabase.DocLinkRedirectorServerName = _customOptions.DocLinkRedirectorServerName;
        }

        // An already assigned NotesDb is left in place.
        if (_customOptions.NotesDb == null && _notesDatabase != null)
        {
          _customOptions.NotesDb = _notesDatabase;
        }

        // Store original form id for response form id.
        Report("Retrieving all Forms of Notes Database '{0}'", _notesDatabase.Name);
        IList<NotesForm> notesForms = _notesDatabase.Forms;
        _allNotesForms = new Dictionary<string, NotesForm>();
        // _allNotesForms keeps the first form seen for each title. _duplicateForms collects the
        // repeated titles used for reporting. _duplicateNotesForms keeps every form for titles
        // shared by more than one form.
        _duplicateNotesForms = new Dictionary<string,List<NotesForm>>(0); 
        Dictionary<string, List<NotesForm>> titlesToForms = new Dictionary<string, List<NotesForm>>();
        foreach (NotesForm form in notesForms)
        {
          if (_psi.StopSignaled) break;
          if (_psi.PausedSignaled) WaitOne();

          foreach (string title in form.Titles)
          {
            // The error is reported for every repeated occurrence of a title, not once per title.
            if (_allNotesForms.ContainsKey(title))
            {
              if (!_duplicateForms.Contains(title))
              {
                _duplicateForms.Add(title);
              }
              ReportError(LogLevel.Error, ExecutionReportEntryType.Error, null,
                "Duplicate Notes Form found: {0}.", title);
            }
            else
            {
              _allNotesForms.Add(title, form);
            }
            List<NotesForm> currentFormsList;
            if (titlesToForms.TryGetValue(title, out currentFormsList))
            {
              currentFormsList.Add(form);
            }
            else
            {
              currentFormsList = new List<NotesForm>();
              currentFormsList.Add(form);
              titlesToForms.Add(title, currentFormsList);
            }
          }
        }
        // The collection holds a list of all duplicate forms. <form title, form list>
        foreach (KeyValuePair<string, List<NotesForm>> entry in titlesToForms)
        {
          if (entry.Value.Count > 1)
          {
            _duplicateNotesForms.Add(entry.Key, entry.Value);
          }
        }

        // A stop returns true before the property map below is filled.
        if (_psi.StopSignaled) return true;
        if (_psi.PausedSignaled) WaitOne();


        // Maps each property id to its property. Indexer assignment overwrites, so calling Init
        // again does not throw.
        _propertyNameToProperty[LotusNotesFormProperty.Id] = this.LotusNotesFormProperty;
        _propertyNameToProperty[LotusNotesNoteIDProperty.Id] = this.LotusNotesNoteIDProperty;
        _propertyNameToProperty[CreatedByProperty.Id] = this.CreatedByProperty;
        _propertyNameToProperty[CreatedProperty.Id] = this.CreatedProperty;
        _propertyNameToProperty[InfoProperty.Id] = this.InfoProperty;
        _propertyNameToProperty[LanguageProperty.Id] = this.LanguageProperty;
        _propertyNameToProperty[ModifiedByProperty.Id] = this.ModifiedByProperty;
        _propertyNameToProperty[AllModifiersProperty.Id] = this.AllModifiersProperty;
        _propertyNameToProperty[ModifiedProperty.Id] = this.ModifiedProperty;
        _propertyNameToProperty[TitleProperty.Id] = this.TitleProperty;
        _propertyNameToProperty[IsHiddenProperty.Id] = this.IsHiddenProperty;
        _propertyNameToProperty[IsPrivateProperty.Id] = this.IsPrivateProperty;
        _propertyNameToProperty[ExpiredProperty.Id] = this.ExpiredProperty;
        _propertyNameToProperty[ExpireDateProperty.Id] = this.ExpireDateProperty;
        _propertyNameToProperty[LotusNotesFileSizeProperty.Id] = this.LotusNotesFileSizeProperty;
      }
      catch (Exception e)
      {
        // Resets the thread registry so the next Init creates a fresh NotesAppThread.
        ReportError(e, "Failed to initialize Notes Exporter.");
        _notesAppThread.Dispose();
        _notesAppThread = null;
        _notesApplicationThreadId = -1;
        _notesAppThreadIdList.Clear();
        throw;
      }

      // The Aspose license is set only after initialization succeeded.
      AsposeUtils.SetAsposeLicense();

      // Keyed by a uint, then by a string, as declared. Recreated empty on every successful Init.
      _docsDuplicateAttachments = new Dictionary<uint, Dictionary<string,
        DuplicateNotesAttachmentQueue>>();

      return true;
    }

    /// <summary>
    /// Session resources are freed only on the owning thread or when a folder browser thread is
    /// set. Temp stores and caches are cleared on every call.
    /// </summary>
    public void Close()
    {
      // Should only close the session and NotesAppThread of the thread using it.
      // If call for close comes from folderBrowser, we must dispose of the notesahread \recource.
      if (_notesApplicationThreadId == Thread.CurrentThread.ManagedThreadId ||
        _notesFolderBrowserThreadId != -1)
      {
        if (_popupBlocker != null)
        {
          try
          {
            _popupBlocker.Stop();
          }
          catch (Exception e)
          {
            Log.WriteLine(LogLevel.Error, this, "Failed stopping popup blocker", e);
          }
          _popupBlocker = null;
        }

        if (_allDocumentsInView != null)
        {
          foreach (NotesDocument notesDoc in _allDocumentsInView.Values)
          {
            notesDoc.Dispose();
          }
          _allDocumentsInView = null;
        }

        // When the database is flagged as corrupted, neither the database nor the NotesAppThread
        // is disposed here.
        if (!_databaseCorrupted)
        {
          DisposeNotesDatabase();
          if (_notesAppThread != null)
          {
            _notesAppThread.Dispose();
            _notesAppThread = null;
          }
        }

        _notesApplicationThreadId = -1;
        _notesFolderBrowserThreadId = -1;
        _notesAppThreadIdList.Clear();
      }

      if (!string.IsNullOrEmpty(NotesTempStoreManager.CurrentTmpStorePath))
      {
        NotesTempStoreManager.DeleteTempStores(
            Path.GetFileName(NotesTempStoreManager.CurrentTmpStorePath), false);
      }
      NotesTempStoreManager.DeleteOleTempStores();
      // Recursive delete removes the whole temp tree.
      if (Directory.Exists(_tempPath)) Directory.Delete(_tempPath, true);

      _itemExtractionMode = "";
      _allTemplates.Clear();
      _templateIdList.Clear();
      _documentUniqueIdToPaths.Clear();
      _documentToImages.Clear();
      _splittedSubFolders.Clear();
      _largeFolders.Clear();
      _splittedFolderToDocuments.Clear();
      if (_duplicateNotesForms != null) _duplicateNotesForms.Clear();
      _unidToDocuments.Clear();
      _unidToFileName.Clear();
      _viewsWithoutOriginalVersion.Clear();
      _formsNotSupportVersioning.Clear();
      if (NotesUtils.OriginalFieldValues != null)
        NotesUtils.OriginalFieldValues.Clear();
      NotesRTFHandler.DisposeDuplicateAttachments();
      NotesRTFHandler.DisposeAttachmentToFieldName();
      if (_docsDuplicateAttachments != null)
        _docsDuplicateAttachments.Clear();
      if (_oidToFormId != null)
        _oidToFormId.Clear();
      if (_oidToResponseItems != null)
        _oidToResponseItems.Clear();
      if (_idToPropertySet != null)
        _idToPropertySet.Clear();
    }

    /// <summary>
    /// The ACL handle and form cache are freed before the database is closed and disposed. Nulling
    /// the field makes repeated calls no-ops and lets Init reopen the database.
    /// </summary>
    private void DisposeNotesDatabase()
    {
      if (_notesDatabase != null)
      {
        _notesDatabase.FreeMemoDbReadACLHandle();
        _notesDatabase.FreeFixedFormCache();
        _notesDatabase.CloseNotesDb();
        _notesDatabase.Dispose();
        _notesDatabase = null;
      }
    }

    public IExecutionReport ExecutionReport
    {
      get { return _report; }
    }

    public IExecutionReport Stop()
    {
      // Resumes first so threads blocked in WaitOne wake and can observe the stop signal.
      if (_psi.PausedSignaled) Resume();
      lock (_psi)
      {
        _psi.SignalStop();
      }

      return _report;
    }

    public Item[] GetFolderItems(Folder parent,
      PropertyValuePair[] filters, bool useORcondtion, int numberOfItems)
    {
      if (parent is NotesImageFolder)
      {
        // The root image folder and folders whose images were already fetched return nothing, so
        // images are returned only once.
        if (((NotesImageFolder)parent).IsRootImageFolder ||
          ((NotesImageFolder)parent).ImageFetched)
        {
          return new Item[0];
        }
        return GetDocumentImages(parent).ToArray();
      }
      Item[] foundItems;
      // Href is compared case-insensitively with the root GUID, which is set only in the
      // non-view-folder mode.
      bool isRootFolderByView = parent.Parent == null &&
        string.Compare(parent.Href, _rootFolderGuid, true) == 0 &&
        (!_customOptions.ExtractViewsAsFolders || !DbHasView);
      if (isRootFolderByView)
      {
        foundItems = GetFolderItemsByView(parent, null, filters, useORcondtion, numberOfItems);
      }
      else
      {
        NotesEcmFolder notesFolder = parent as NotesEcmFolder;
        // A folder without a view yields no items unless it is one of the split sub-folders.
        if ((notesFolder == null || notesFolder.NotesView == null) &&
          !_splittedSubFolders.Contains(notesFolder.Href))
        {
          foundItems = new Item[0];
        }
        else
        {
          foundItems = GetFolderItemsByView(parent, notesFolder.NotesView, filters,
            useORcondtion, numberOfItems);
        }
      }

      if (foundItems.Length > 0)
      {
        Report("Found {0} item(s) in the folder to be extracted.", foundItems.Length);
      }
      else
      {
        Report("Found no items in the folder to be extracted.");
      }
      // When nothing was found, templates come from the buffered view documents. That buffer is
      // cleared once it is used.
      if (_customOptions.ExtractAsInfoPathDocument && foundItems.Length > 0)
      {
        AddTemplatesToFolder(parent, foundItems);
      }
      else if (_customOptions.ExtractAsInfoPathDocument && _currentViewDocuments.Count > 0)
      {
        AddTemplatesToFolder(parent, _currentViewDocuments);
        _currentViewDocuments.Clear();
      }

      return foundItems;
    }

    public EcmView[] GetViews()
    {
      // Returns null, not an empty array.
      return null;
    }
  }
}
