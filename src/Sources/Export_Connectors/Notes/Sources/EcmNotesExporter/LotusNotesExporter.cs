/*
 * Part of the Lotus Notes exporter that chooses the documents each exported folder holds, sets
 * calendar recurrence properties, applies and serializes the custom options, and builds InfoPath
 * form templates, per-document image folders and image items. GetFolderItemsList fetches the
 * database documents once into _noteIdToDocument. A view with more than MAXVIEWITEMS documents
 * yields no items itself and is served in fixed-size chunks through its split sub-folders. That
 * paging relies on the shared counters _splitedFoldersCount and _currentSplitedFolderPosition, so
 * the sub-folders must be read in order. ReadAllTemplates, DownloadItem and AddTemplatesToFolder
 * all use template ids of the form ReplicaID#NoteID in 8 hex digits. Most loops check _psi for
 * stop, which ends the loop early, and for pause, which blocks in WaitOne until resumed.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmExporterWizard;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Talnelio.Common.EcmNotesExporter.Gui;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.FormTemplateGenerator;
using Talnelio.Common.ExecutionReport;
using Action=System.Action;

#endregion

namespace Talnelio.Common.EcmNotesExporter
{
    // ReSharper disable once ClassTooBig
    public partial class LotusNotesExporter : PauseAndResume, IEcmXmlStoreExporter, ITemplatesProvider
    {
        #region Methods

        /// <summary>
        /// Gets the items of a folder, according to the options that the user has chosen.
        /// The method also handles the RECURRING security rule.
        /// </summary>
        /// <param name="parent">The given folder. Null if we wish to get the root items.</param>
        /// <param name="view">The folder notesView representation.</param>
        /// <param name="formulaCompileError">Flag indicating a formula compile error.</param>
        /// <returns>The items of the given folder.</returns>
        private List<NotesDocument> GetFolderItemsList(Folder parent, NotesView view, out bool formulaCompileError)
        {
            // Set to false up front; only the one-time database fetch below can set it, so on
            // later calls that reuse the cached documents it stays false.
            formulaCompileError = false;

            // Get the document forms.
            List<String> docForms = new List<string>();

            // If the user has selected all the forms.
            if (_customOptions.FormFieldNameEntries == null)
            {
                // A null FormFieldNameEntries means every form is wanted, so the first title of
                // each database form is collected. A stop signal leaves the list partial.
                foreach (NotesForm form in _notesDatabase.Forms)
                {
                    if (_psi.StopSignaled)
                    {
                        break;
                    }
                    if (_psi.PausedSignaled)
                    {
                        WaitOne();
                    }
                    // Only the first title of a form is used as its name.
                    docForms.Add(form.Titles[0]);
                }
            }
                // If the user has selected specific forms.
            else
            {
                // Otherwise the keys of the selected form map are the form names to fetch.
                docForms = new List<string>(_customOptions.FormFieldNameEntries.Keys);
            }

            // Fetch the DB Notes documents.
            if (_noteIdToDocument == null)
            {
                // Runs only while _noteIdToDocument is null. The resulting map from note id to
                // document is cached and reused by every later call, so the options in force at
                // the first call decide which documents exist. The views-as-folders flag is passed
                // only when the database has a view.
                _noteIdToDocument = _notesDatabase.GetDocuments(docForms, _customOptions.ExtractDocsWithoutForm,
                                                                _allNotesForms, ExecutionReport,
                                                                _customOptions.ExtractViewsAsFolders && DbHasView,
                                                                out formulaCompileError);

                // An empty fetch is still cached, so later calls skip the fetch and work from the
                // empty map.
                if (_noteIdToDocument.Count > 0)
                {
                    Report(LogLevel.Info, "Finished retrieving {0} Notes documents.", _noteIdToDocument.Count);
                }
                else
                {
                    Report(LogLevel.Info, "No documents retrieved under the current selection options.");
                    // With nothing fetched, the folder gets an empty list and none of the
                    // splitting state below is touched.
                    return new List<NotesDocument>();
                }
            }

            List<NotesDocument> ret;

            // If the given folder is the root folder -> Get its Notes documents.
            if (view == null)
            {
                // The root folder gets every cached document, in the map's enumeration order.
                ret = new List<NotesDocument>(_noteIdToDocument.Values);
            }
                // If the given folder is not the root folder -> Get its Notes documents by reading its NotesView.
            else
            {
                // A non-root folder reads its view entries and resolves them against the cached
                // map. The third argument tells the database whether this folder is a split
                // sub-folder of an oversized view.
                ret = _notesDatabase.GetDocuments(view, _customOptions.ExtractDocsWithoutForm,
                                                    _splittedSubFolders.Contains (parent.Href),
                                                    ExecutionReport, _noteIdToDocument);
            }

            // The first split sub-folder (name ending in "_1") restarts the paging. It recomputes
            // the chunk count from the full view size as a ceiling division and resets the
            // position to 0. For a limit of 1000 and 2500 items, 2500 % 1000 = 500 is not zero, so
            // the count is 2 + 1 = 3.
            if (_splittedSubFolders.Contains(parent.Href) && parent.Name.EndsWith("_1"))
            {
                if (ret.Count % MAXVIEWITEMS == 0)
                {
                    _splitedFoldersCount = ret.Count / MAXVIEWITEMS;
                }
                else
                {
                    _splitedFoldersCount = (ret.Count / MAXVIEWITEMS) + 1;
                }
                _currentSplitedFolderPosition = 0;
            }

            //Check if folder is larger than MAXVIEWITEMS
            if (ret.Count > MAXVIEWITEMS && !_splittedSubFolders.Contains(parent.Href))
            {
                Log.WriteLine(LogLevel.Error, this, "Entering folder split section. Items count: {0}: ", ret.Count);
                // An oversized folder that is not itself a split sub-folder is marked as being
                // processed, and its chunk count is computed the same way as above.
                _largerFolderIsBeingProcessed = true;

                if (ret.Count % MAXVIEWITEMS == 0)
                {
                    _splitedFoldersCount = ret.Count / MAXVIEWITEMS;
                }
                else
                {
                    _splitedFoldersCount = (ret.Count / MAXVIEWITEMS) + 1;
                }

                if (_customOptions.ExtractAsInfoPathDocument)
                {
                    // In InfoPath mode the folder is remembered in _largeFolders.
                    // AddNotesImageFolders checks that list and creates no image folders under it.
                    _largeFolders.Add(parent);
                }

                // The folder's previous Recursive value is saved in _isRecursive before it is
                // forced to true, so that its split sub-folders get visited.
                _isRecursive = parent.Recursive;
                parent.Recursive = true;

                _subFolderOfLargerFolderBeingProcessed = false;
                if (_customOptions.ExtractAsInfoPathDocument)
                {
                    // In InfoPath mode the full document list is kept in _currentViewDocuments.
                    _currentViewDocuments = ret;
                }
                // The oversized folder itself holds no items; its documents are handed out later
                // through its split sub-folders.
                return new List<NotesDocument>(0);
            }

            // Reached for a split sub-folder whose full view still exceeds the limit, or for any
            // folder at or below the limit; in the latter case the flag ends up false.
            _largerFolderIsBeingProcessed = (ret.Count > MAXVIEWITEMS);
            if (_largerFolderIsBeingProcessed && _splittedSubFolders.Contains(parent.Href))
            {
                //indicate we're processing a subfolder of the larger folder.
                _currentSplitedFolderPosition++;
                // Each call advances the position by one, so the sub-folders must be requested in
                // order _1, _2 and so on, and each one gets the slice starting at (position - 1) *
                // MAXVIEWITEMS.
                _subFolderOfLargerFolderBeingProcessed = true;
                _largerFolderIsBeingProcessed = false;

                List<NotesDocument> retSplitted;
                if (_currentSplitedFolderPosition == _splitedFoldersCount)
                {
                    // The last chunk takes whatever remains. With 2500 items and a limit of 1000,
                    // position 3 equals the count of 3 and gets GetRange(2000, 500). Positions 1
                    // and 2 take 1000 items each through the branch below.
                    retSplitted = ret.GetRange((_currentSplitedFolderPosition - 1) * MAXVIEWITEMS, ret.Count - (_currentSplitedFolderPosition - 1) * MAXVIEWITEMS);
                    if (_customOptions.ExtractAsInfoPathDocument)
                    {
                        // The chunk is stored under the sub-folder's Href so that
                        // AddNotesImageFolders builds image folders for exactly these documents.
                        _splittedFolderToDocuments[parent.Href] = retSplitted;
                    }
                    return retSplitted;
                }

                // Any chunk before the last has exactly MAXVIEWITEMS documents.
                retSplitted = ret.GetRange((_currentSplitedFolderPosition - 1) * MAXVIEWITEMS, MAXVIEWITEMS);
                if (_customOptions.ExtractAsInfoPathDocument)
                {
                    _splittedFolderToDocuments[parent.Href] = retSplitted;
                }
                return retSplitted;
            }


            // A folder at or below the limit returns its documents unchanged.
            return ret;
        }

        /// <summary>
        /// RecurrenceUtil works out recurrence from the document together with the other documents
        /// passed in. The recurring flag and pattern are set only when it reports a recurrence.
        /// Start and end times (converted to UTC) and the recurrence information are added in every
        /// case.
        /// </summary>
        private void CreateRecurringItem(Item notesDocumentItem, NotesDocument doc,
                                         IEnumerable<NotesDocument> notesDocuments)
        {
            var recurrenceUtil = new RecurrenceUtil(doc, _notesDatabase, notesDocuments);
            if (recurrenceUtil.IsRecurrance)
            {
                ((DataItem)notesDocumentItem).SupportRecurring = true;
                AddPropertyValue(notesDocumentItem, IsRecurringProperty, recurrenceUtil.IsRecurrance);
                AddPropertyValue(notesDocumentItem, RecurrenceProperty, recurrenceUtil.Recurrance);
            }

            AddPropertyValue(notesDocumentItem, StartTimeProperty, TimeZoneConverter.ConvertToUtc(recurrenceUtil.StartDate));
            AddPropertyValue(notesDocumentItem, EndTimeProperty, TimeZoneConverter.ConvertToUtc(recurrenceUtil.EndDate));
            AddPropertyValue(notesDocumentItem, RecurrenceInformationProperty, recurrenceUtil.RecurrenceInformation);
        }

        #endregion Methods
        #region IEcmXmlStoreExporter Members

        /// <summary>
        /// <see cref="IEcmXmlStoreExporter.GetCustomOptionsPanels"/>
        /// </summary>
        public CustomOptionsWizardPanel[] GetCustomOptionsPanels(object options)
        {
            // Always exactly one options panel, built around the options object passed in.
            return new CustomOptionsWizardPanel[] { new LotusOptionsPanel(options) };
        }

        /// <summary>
        /// <see cref="IEcmXmlStoreExporter.SupportsCustomOptions"/>
        /// </summary>
        public bool SupportsCustomOptions
        {
            // Always true, so the wizard always shows the custom options panel.
            get { return true; }
        }

        /// <summary>
        /// <see cref="IEcmXmlStoreExporter.CustomOptions"/>
        /// </summary>
        public object CustomOptions
        {
            get { return _customOptions; }
            set
            {
                // The as cast turns any value that is not CustomOptions into null, and the setter
                // then returns before touching the database, the cached views or the attachment
                // setting.
                _customOptions = value as CustomOptions;
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Selected values: ");
                if (_customOptions == null)
                {
                    return;
                }

                sb.AppendLine(string.Format("NotesDb: {0}", _customOptions.NotesDb));
                sb.AppendLine(string.Format("Extract Document: {0}", _customOptions.ExtractAsDocument));
                sb.AppendLine(string.Format("EmbedAttachments: {0}", _customOptions.ExtractAttachmentsAsSeparateFile));
                sb.AppendLine(string.Format("ExtractViewsAsFolders: {0}", _customOptions.ExtractViewsAsFolders));
                sb.AppendLine(string.Format("ExtractSystemProperties: {0}", _customOptions.ShowSystemProperties));

                // The comparison runs before _notesDatabase is replaced. Choosing a different
                // database object clears the cached view list so it is rebuilt for the new
                // database.
                if (!ReferenceEquals(_notesDatabase, _customOptions.NotesDb))
                {
                    _allNotesViews = null;
                }

                // A null NotesDb keeps the previously selected database.
                if (_customOptions.NotesDb != null)
                {
                    _notesDatabase = _customOptions.NotesDb;
                }

                // When neither Document nor InfoPath extraction is chosen, attachments are always
                // extracted as separate files, whatever the user picked.
                if (!_customOptions.ExtractAsDocument && !_customOptions.ExtractAsInfoPathDocument)
                {
                    _customOptions.ExtractAttachmentsAsSeparateFile = true;
                }
            }
        }

        /// <summary>
        /// <see cref="IEcmXmlStoreExporter.CustomOptionsData"/>
        /// </summary>
        public string CustomOptionsData
        {
            // The options are serialized to XML, then the UTF-8 bytes are Base64-encoded, which
            // produces the string the setter below accepts back.
            get
            {
                // Serialize as XML
                string xmlstring = Utils.SerializeToXml(_customOptions);
                // Convert from String to Base64 String
                var utf8 = System.Text.Encoding.UTF8;
                return System.Convert.ToBase64String(utf8.GetBytes(xmlstring));
            }
            set
            {
                // A null value keeps the current options.
                if (value == null)
                {
                    return;
                }

                // A Base64, encoding or deserialization failure is swallowed and the previous
                // options stay in place. Unlike the CustomOptions setter, this path does not
                // update _notesDatabase or the view cache.
                try
                {
                    // Convert back from Base64 String to String
                    var data = System.Convert.FromBase64String(value);
                    var xmlstring = System.Text.Encoding.UTF8.GetString(data);

                    _customOptions = (CustomOptions)Utils.DeserializeFromXml(xmlstring, typeof(CustomOptions));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// <see cref="IEcmXmlStoreExporter.ExportSpecData"/>
        /// </summary>
        public string ExportSpecData
        {
            // Plain stored string; nothing in this file reads it.
            get; set;
        }

        /// <summary>
        /// <see cref="IEcmXmlStoreExporter.ItemExtractionMode"/>
        /// </summary>
        public string ItemExtractionMode
        {
            // Computed on the first read and cached in _itemExtractionMode, so later option
            // changes do not alter it. InfoPath takes priority over Document, and DataItem is the
            // fallback. The first read needs _customOptions to be set.
            get
            {
                if (String.IsNullOrEmpty(_itemExtractionMode))
                {
                    if (_customOptions.ExtractAsInfoPathDocument)
                    {
                        _itemExtractionMode = ExtractionMode.InfoPath.ToString();
                    }
                    else if (_customOptions.ExtractAsDocument)
                    {
                        _itemExtractionMode = ExtractionMode.Document.ToString();
                    }
                    else
                    {
                        _itemExtractionMode = ExtractionMode.DataItem.ToString();
                    }
                }
                return _itemExtractionMode;
            }
        }

        #endregion IEcmXmlStoreExporter Members

        #region ITemplatesProvider Members

        /// <summary>
        /// <see cref="ITemplatesProvider.GetTemplates"/>
        /// </summary>
        public IEnumerable<Template> GetTemplates()
        {
            // Returns the list that ReadAllTemplates fills.
            return _allTemplates;
        }

        /// <summary>
        /// <see cref="ITemplatesProvider.DownloadItem"/>
        /// </summary>
        public bool DownloadItem(Template template, string destinationPath, string filename)
        {
            // Compute the NoteId of the form.
            string noteId = template.Id.Substring(template.Id.IndexOf('#') + 1);
            // Template ids look like ReplicaID#NoteID, as built in ReadAllTemplates, so the text
            // after '#' is the form's note id in hexadecimal.
            Report("Downloading Notes form with NoteId: '{0}' to '{1}'.XSN", noteId,template.Title);
            new InfoPathAdvancedOptions(_customOptions.ComputedFieldExportType,
                    _customOptions.HideIfFieldExportType, _customOptions.DefaultWidth, _customOptions.RTFDefaultWidth, _customOptions.RTFDefaultHeight);

            // The hex text is parsed as an int and cast to uint. An 8-digit value with the high
            // bit set parses as a negative number, and the cast restores the same 32 bits. For
            // example, "0000214A" becomes 8522.
            uint formNoteId = (uint)int.Parse(noteId, NumberStyles.HexNumber);

            InfoPathFormTemplateGenerator infoPathFormTemplateGenerator = null;
            
                // The generator is created outside the try, so an exception from its constructor
                // goes to the caller instead of being reported here.
                infoPathFormTemplateGenerator = new InfoPathFormTemplateGenerator(_notesDatabase,
                                                                                  formNoteId, template.Title,
                                                                                  template.FormName,
                                                                                  _customOptions, ExecutionReport,
                                                                                  System.IO.Path.Combine(
                                                                                      destinationPath, filename), _psi);
                try
                {
                    Report("Starting to generate Notes form with NoteId: '{0}' to '{1}'.XSN", noteId, template.Title);
                    // A stop signal after generation returns false even when generation succeeded,
                    // and the template is not recorded.
                    bool result = infoPathFormTemplateGenerator.Generate(destinationPath, filename);
                    if (_psi.StopSignaled)
                    {
                        return false;
                    }
                    if (_psi.PausedSignaled)
                    {
                        WaitOne();
                    }
                    if (result)
                    {
                        Report("Succeed to generate Notes form with NoteId: '{0}' to '{1}'.XSN", noteId, template.Title);
                        // On success the template's physical location is set to the combined
                        // output path, and the template is registered under template.Id so it can
                        // be looked up later.
                        infoPathFormTemplateGenerator.FormTemplate.PhysicalLocation = System.IO.Path.Combine(
                            destinationPath, filename);
                        _infoPathFormTemplates.Add(template.Id, infoPathFormTemplateGenerator.FormTemplate);
                    }
                    else
                    {
                        // On failure the message goes to the log and to the execution report as an
                        // error, and the method returns false.
                        Report("Failed to generate Notes form with NoteId: '{0}' to '{1}'.XSN", noteId, template.Title);
                        string errorString = string.Format("Failed to download form '{0}'.", template.Title);
                        Log.WriteLine(LogLevel.Error, this, errorString);
                        ExecutionReport.AddEntry(ExecutionReportEntryType.Error, errorString);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while generating or registering is logged with its details,
                    // reported as an error, and turned into false.
                    string msgString = string.Format(
                        "Failed to download form '{0}'. Notes documents created using this form will also fail to download. See log for details.",
                        template.Title);

                    Log.WriteLine(LogLevel.Error, this, msgString, ex);
                    ExecutionReport.AddEntry(ExecutionReportEntryType.Error, msgString);
                    return false;
                }
            
            return true;
        }

        /// <summary>
        /// Reads all the designated templates into _allTemplates local variable
        /// </summary>
        public void ReadAllTemplates()
        {
            // Sub-forms are skipped, as are forms rejected by IsExportedForm and ids already in
            // _templateIdList. Calling this again therefore adds no duplicates, and a stop signal
            // leaves the list partial.
            Report("Reading all the selected forms.");

            foreach (NotesForm form in _notesDatabase.Forms)
            {
                if (_psi.StopSignaled)
                {
                    return;
                }
                if (_psi.PausedSignaled)
                {
                    WaitOne();
                }
                if (form.IsSubForm)
                {
                    continue;
                }

                // The id is the replica id, '#', then the note id as 8 uppercase hex digits.
                // DownloadItem parses this format and AddTemplatesToFolder builds the same one.
                string id = _notesDatabase.ReplicaID + "#" + form.FormID.NoteID.ToString("X8");
                if (!IsExportedForm(form) || _templateIdList.Contains(id))
                {
                    continue;
                }

                // The unpadded hex note id is used as a suffix when the title has to be altered.
                // If the cleaned name comes back empty, the name falls back to Template_ followed
                // by the decimal note id.
                string formTemplateName = GetValidFormTemplateName(form.Titles[0], form.FormID.NoteID.ToString("X"));
                if (string.IsNullOrEmpty(formTemplateName))
                {
                    formTemplateName = CreateValidFormTemplateName(form.FormID.NoteID);
                }

                _allTemplates.Add(new Template(id, form.Titles[0], formTemplateName, "xsn"));

                _templateIdList.Add(id);
            }
        }

        /// <summary>
        /// Adds one image root folder with a fresh GUID. It is constructed with no document and a
        /// final flag of true, whereas the per-document folders below get their document and false.
        /// </summary>
        private void AddInfoPathImageRootFolder(ICollection<Folder> folders, Folder parent)
        {
            Folder imageFolder = new NotesImageFolder(parent, "_infoPathImageFolder",
                                                      Guid.NewGuid().ToString(),
                                                      FolderPropertySet, null, true);
            AddPropertyValue(imageFolder, TitleProperty, "InfoPath image folder");
            AddPropertyValue(imageFolder, ItemExtractionModeProperty, ItemExtractionMode);
            folders.Add(imageFolder);
        }

        /// <summary>
        /// Creates one child folder under the image root for each document that has
        /// HtmlInfoPathImages, named ReplicaID_documentId. Which documents are considered depends
        /// on the parent: a split chunk, the parent's view, or all documents when the parent has no
        /// view.
        /// </summary>
        private Folder[] AddNotesImageFolders(Folder imageRootFolder)
        {
            List<Folder> folders = new List<Folder>(0);

            // A parent that GetFolderItemsList marked as oversized gets no image folders.
            if (_largeFolders.Contains (imageRootFolder.Parent))
            {
                return folders.ToArray();
            }


            // Nothing is created while _allDocuments is null or empty.
            if (_allDocuments != null && _allDocuments.Count > 0)
            {
                //handle splitted folders.
                if (_splittedSubFolders.Contains(imageRootFolder.Parent.Href))
                {
                    List<NotesDocument> currentDocsInView;
                    // A split sub-folder without a stored chunk gets no image folders.
                    if (_splittedFolderToDocuments.TryGetValue(imageRootFolder.Parent.Href, out currentDocsInView))
                    {
                        foreach (NotesDocument notesUIDocument in currentDocsInView)
                        {
                            if (_psi.StopSignaled)
                            {
                                break;
                            }
                            if (_psi.PausedSignaled)
                            {
                                WaitOne();
                            }

                            if (notesUIDocument.HtmlInfoPathImages != null && notesUIDocument.HtmlInfoPathImages.Count > 0)
                        {
                            var folder = new NotesImageFolder(imageRootFolder,
                                                              _notesDatabase.ReplicaID + "_" + notesUIDocument.ID,
                                                              Guid.NewGuid().ToString(),
                                                              FolderPropertySet, notesUIDocument, false);
                            AddPropertyValue(folder, TitleProperty,
                                             "InfoPath image folder for note: " + notesUIDocument.ID);
                            AddPropertyValue(folder, ItemExtractionModeProperty, ItemExtractionMode);
                            folders.Add(folder);
                        }
                                
                            }
                    }
                }
//if we don't extract notes as views into folders 
            else if (!_customOptions.ExtractViewsAsFolders || !DbHasView)
                {
                    // The parent must be a NotesEcmFolder for this cast. Its view supplies the
                    // note ids of the documents it contains.
                    NotesView itemsView = ((NotesEcmFolder) imageRootFolder.Parent).NotesView;
                    if (itemsView != null)
                    {
                        foreach (uint docNotesId in itemsView.Documents)
                        {
                            if (_psi.StopSignaled)
                            {
                                break;
                            }
                            if (_psi.PausedSignaled)
                            {
                                WaitOne();
                            }
                            NotesDocument notesUIDocument;

                            // View entries are numeric note ids, while _allDocuments is keyed by
                            // 8-digit uppercase hex, so id 0x214A is looked up as "0000214A". Ids
                            // that are not in the map are skipped.
                            if (_allDocuments.TryGetValue(docNotesId.ToString("X8"), out notesUIDocument) &&
                                notesUIDocument.HtmlInfoPathImages != null && notesUIDocument.HtmlInfoPathImages.Count > 0)
                            {
                                var folder = new NotesImageFolder(imageRootFolder,
                                                                  _notesDatabase.ReplicaID + "_" + notesUIDocument.ID,
                                                                  Guid.NewGuid().ToString(),
                                                                  FolderPropertySet, notesUIDocument, false);
                                AddPropertyValue(folder, TitleProperty,
                                                 "InfoPath image folder for note: " + notesUIDocument.ID);
                                AddPropertyValue(folder, ItemExtractionModeProperty, ItemExtractionMode);
                                folders.Add(folder);
                            }
                        }
                    }
                        //extract images as root folders.
                    else
                    {
                        // A parent with no view, such as the root, takes image folders for every
                        // document.
                        foreach (NotesDocument notesUIDocument in _allDocuments.Values)
                        {
                            if (_psi.StopSignaled)
                            {
                                break;
                            }
                            if (_psi.PausedSignaled)
                            {
                                WaitOne();
                            }
                            if (notesUIDocument.HtmlInfoPathImages != null && notesUIDocument.HtmlInfoPathImages.Count > 0)
                            {
                                var folder = new NotesImageFolder(imageRootFolder,
                                                                  _notesDatabase.ReplicaID + "_" + notesUIDocument.ID,
                                                                  Guid.NewGuid().ToString(),
                                                                  FolderPropertySet, notesUIDocument, false);
                                AddPropertyValue(folder, TitleProperty,
                                                 "InfoPath image folder for note: " + notesUIDocument.ID);
                                AddPropertyValue(folder, ItemExtractionModeProperty, ItemExtractionMode);
                                folders.Add(folder);
                            }

                        }
                    }
                }
                else
                {
                    // With views extracted as folders, the parent's view selects the documents in
                    // the same way as above.
                    NotesView itemsView = ((NotesEcmFolder) imageRootFolder.Parent).NotesView;
                    if (itemsView != null)
                    {
                        foreach (uint docNotesId in itemsView.Documents)
                        {
                            if (_psi.StopSignaled)
                            {
                                break;
                            }
                            if (_psi.PausedSignaled)
                            {
                                WaitOne();
                            }
                            NotesDocument notesUIDocument;
                            if (_allDocuments.TryGetValue(docNotesId.ToString("X8"), out notesUIDocument) &&
                                notesUIDocument.HtmlInfoPathImages != null && notesUIDocument.HtmlInfoPathImages.Count > 0)
                            {
                                var folder = new NotesImageFolder(imageRootFolder,
                                                                  _notesDatabase.ReplicaID + "_" + notesUIDocument.ID,
                                                                  Guid.NewGuid().ToString(),
                                                                  FolderPropertySet, notesUIDocument, false);
                                AddPropertyValue(folder, TitleProperty,
                                                 "InfoPath image folder for note: " + notesUIDocument.ID);
                                AddPropertyValue(folder, ItemExtractionModeProperty, ItemExtractionMode);
                                folders.Add(folder);
                            }
                        }
                    }
                }
            }
            return folders.ToArray();
        }


        /// <summary>
        /// For each distinct form among the InfoPath document items, finds the form's design note
        /// id and adds the matching template id to the folder once. The lookup order is the
        /// _formToNoteId cache, then NIFFindDesignNoteExt, then the same call with the name
        /// converted to LMBCS, then NIFFindDesignNote. Items of other types are ignored.
        /// </summary>
        private void AddTemplatesToFolder(Folder folder, IEnumerable<Item> items)
        {
            // Each item's lookup below opens the database again into db, and its finally closes
            // it.
            IntPtr db = _notesDatabase.OpenNotesDb();

            List<string> processedForms = new List<string>(0);

            try
            {
                foreach (Item item in items)
                {
                    if (_psi.StopSignaled)
                    {
                        return;
                    }
                    if (_psi.PausedSignaled)
                    {
                        WaitOne();
                    }
                    if (!(item is NotesInfoPathDocumentItem))
                    {
                        continue;
                    }

                    string form = (item as NotesInfoPathDocumentItem).Document.Form;
                    // A form is handled once per call even when its lookup failed. A form whose
                    // lookup threw is not recorded, so the next item with that form tries again.
                    if (processedForms.Contains(form))
                    {
                        continue;
                    }
                    try
                    {
                        db = _notesDatabase.OpenNotesDb();
                        ushort retVal = 0;
                        NOTEID outID;
                        // A cache hit skips the API call and leaves retVal at 0.
                        if (!_formToNoteId.TryGetValue(form, out outID))
                    {
                            retVal = NotesApi.NIFFindDesignNoteExt(db, form, 4, DESIGN_FLAG.DFLAGPAT_NOHIDDENNOTES,
                                                                   out outID);
                        }

                        // The retry uses the LMBCS-converted name, and from here on form holds
                        // that converted name. That name is the one cached and recorded as
                        // processed, so a later item carrying the original name is looked up
                        // again.
                        if (retVal != NotesConstants.NOERROR)
                        {
                            //try to open using unicode name.
                           form = NotesUtils.ConvertToLMBCS(form);
                            retVal = NotesApi.NIFFindDesignNoteExt(db, form, 4, DESIGN_FLAG.DFLAGPAT_NOHIDDENNOTES,
                                                                   out outID);
                        }

                        // The last attempt uses the non-Ext lookup, unless the converted name is
                        // already cached.
                        if (retVal != NotesConstants.NOERROR && !_formToNoteId.TryGetValue(form, out outID))
                        {
                            retVal = NotesApi.NIFFindDesignNote(db, form, 4, out outID);
                       }

                        if (retVal == NotesConstants.NOERROR)
                        {
                            // Uses the same ReplicaID#8-hex-digit format as ReadAllTemplates, so
                            // the folder points to the generated templates.
                            string templateId = _notesDatabase.ReplicaID + "#" + outID.NoteID.ToString("X8");
                            if (!folder.Templates.Contains(templateId))
                            {
                                folder.Templates.Add(templateId);
                            }
                            // Cached under the form name so later folders skip the API lookup.
                            _formToNoteId[form] = outID;
                        }
                        else
                        {
                            // For return code 1028 the message adds that the form does not exist.
                            ReportError(LogLevel.Error, ExecutionReportEntryType.Error,
                                        null,
                                        "Failed reading note id of notes form '{0}' for folder '{1}'." +
                                        (retVal == 1028 ? " The form does not exist." : ""), form, folder.Name);
                        }
                        processedForms.Add(form);
                    }
                    catch (Exception ex)
                    {
                        // An exception for one form is reported as ErrorAndWarning and the loop
                        // moves on to the next item.
                        ReportError(LogLevel.Error, ExecutionReportEntryType.ErrorAndWarning,
                                    ex,
                                    "Failed adding template for form '{0}' to the folder '{1}'.",
                                    (item as NotesInfoPathDocumentItem).Document.Form, folder.Name);
                    }
                    finally
                    {
                        if (db != IntPtr.Zero)
                        {
                            _notesDatabase.CloseNotesDb();
                        }
                    }
                }
            }
            finally
            {
                if (db != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
        }

        /// <summary>
        /// Same flow as the Item overload, but it takes the form name straight from each document
        /// and makes no LMBCS retry.
        /// </summary>
        private void AddTemplatesToFolder(Folder folder, IEnumerable<NotesDocument> items)
        {
            IntPtr db = _notesDatabase.OpenNotesDb();

            List<string> processedForms = new List<string>(0);

            try
            {
                foreach (NotesDocument item in items)
                {
                    if (_psi.StopSignaled)
                    {
                        return;
                    }
                    if (_psi.PausedSignaled)
                    {
                        WaitOne();
                    }

                    string form = item.Form;
                    if (processedForms.Contains(form))
                    {
                        continue;
                    }
                    try
                    {
                        db = _notesDatabase.OpenNotesDb();
                        ushort retVal = 0;
                        NOTEID outID;
                        if (!_formToNoteId.TryGetValue(form, out outID))
                        {
                            retVal = NotesApi.NIFFindDesignNoteExt(db, form, 4, DESIGN_FLAG.DFLAGPAT_NOHIDDENNOTES,
                                                                   out outID);
                        }

                        if (retVal != NotesConstants.NOERROR && !_formToNoteId.TryGetValue(form, out outID))
                        {
                            retVal = NotesApi.NIFFindDesignNote(db, form, 4, out outID);
                        }

                        if (retVal == NotesConstants.NOERROR)
                        {
                            string templateId = _notesDatabase.ReplicaID + "#" + outID.NoteID.ToString("X8");
                            if (!folder.Templates.Contains(templateId))
                            {
                                folder.Templates.Add(templateId);
                            }
                            _formToNoteId[form] = outID;
                        }
                        else
                        {
                            ReportError(LogLevel.Error, ExecutionReportEntryType.Error,
                                        null,
                                        "Failed reading note id of notes form '{0}' for folder '{1}'." +
                                        (retVal == 1028 ? " The form does not exist." : ""), form, folder.Name);
                        }
                        processedForms.Add(form);
                    }
                    catch (Exception ex)
                    {
                        ReportError(LogLevel.Error, ExecutionReportEntryType.ErrorAndWarning,
                                    ex,
                                    "Failed adding template for form '{0}' to the folder '{1}'.", item.Form, folder.Name);
                    }
                     finally
                    {
                        if (db != IntPtr.Zero)
                        {
                            _notesDatabase.CloseNotesDb();
                        }
                    }
                }
            }
            finally
            {
                if (db != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
        }


        /// <summary>
        /// For an image folder, returns one image item for each image registered in
        /// _documentToImages for the folder's document, with the image key as the item's href. Any
        /// other folder type gets an empty list.
        /// </summary>
        private List<global::Talnelio.Common.EcmExporter.Document> GetDocumentImages(Folder folder)
        {
            var notesFolder = folder as NotesImageFolder;
            if (notesFolder == null)
            {
                return new List<global::Talnelio.Common.EcmExporter.Document>(0);
            }

            NotesDocument notesUIDocument = notesFolder.NotesDocument;
            PropertySet propertySet = GetDocumentPropertySet(notesUIDocument);
            List<global::Talnelio.Common.EcmExporter.Document> documentItems =
                new List<global::Talnelio.Common.EcmExporter.Document>(0);

            // A document with no registered images returns an empty list and leaves ImageFetched
            // unset.
            if (!_documentToImages.ContainsKey(notesUIDocument.ID))
            {

                return documentItems;
            }

            foreach (KeyValuePair<string, string> kvp in _documentToImages[notesUIDocument.ID])
            {
                if (_psi.StopSignaled)
                {
                    break;
                }
                if (_psi.PausedSignaled)
                {
                    WaitOne();
                }
                documentItems.Add(new NotesImageItem(folder, notesUIDocument.ID, kvp.Key, kvp.Key, 
                    propertySet));
            }

            // Set after the loop, including when a stop signal ended it early.
            notesFolder.ImageFetched = true;

            return documentItems;
        }


        ///<see cref="IEcmXmlStoreExporter.DownloadImageItem"/>
        public bool DownloadImageItem(Folder parent, Item item, string destinationPath, string filename)
        {
            // The item must be a NotesImageItem and the parent a NotesImageFolder.
            string documentIdUniqueFolderId = (item as NotesImageItem).UniqueFolderDocumentId;
            string documentId = (parent as NotesImageFolder).NotesDocument.ID;
            string uIDocPath;

            // Copying and rewriting happen only when the document's UI file path is known;
            // otherwise the method returns true without doing anything.
            if (_documentUniqueIdToPaths.TryGetValue(documentIdUniqueFolderId, out uIDocPath))
            {
                try
                {
                    Dictionary<string, string> imageIdToPath = _documentToImages[documentId];

                    try
                    {
                        // The source file is found through the item's Href in the document's image
                        // map. File.Copy does not overwrite, so an existing destination file fails
                        // the copy and the method returns false.
                        File.Copy(imageIdToPath[item.Href], Path.Combine(destinationPath, filename));
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine(LogLevel.Error, LogName,
                                      "Exception occured while copying image item. Document Id : '{0}' File Name : '{1}'",
                                      documentId, filename, ex);
                        return false;
                    }

                    // The document's XML is loaded and each img element whose src equals the
                    // item's Href is pointed at the copied file. The "{#foldername}" placeholder
                    // in its name attribute is replaced with ReplicaID_documentId, which is the
                    // name AddNotesImageFolders gives the image folder. A matched img without a
                    // name attribute raises an exception, which the outer catch turns into false.
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.Load(uIDocPath);
                    XmlNodeList nodes = xmlDocument.SelectNodes("//img[@src]");
                    if ((nodes == null))
                    {
                        return false;
                    }

                    foreach (XmlNode node in nodes)
                    {
                        if (_psi.StopSignaled)
                        {
                            break;
                        }
                        if (_psi.PausedSignaled)
                        {
                            WaitOne();
                        }
                        if (node.Attributes["src"].Value != (item.Href ?? string.Empty))
                        {
                            continue;
                        }
                        node.Attributes["src"].Value = Path.Combine(destinationPath, filename);
                        string name = node.Attributes["name"].Value;
                        name = name.Replace("{#foldername}", _notesDatabase.ReplicaID + "_" + documentId);
                        node.Attributes["name"].Value = name;
                    }

                    // Saved back to the same path, even when a stop signal ended the loop early.
                    xmlDocument.Save(uIDocPath);

                    // The size recorded on the item is read from the copied file.
                    AddFileSizeProperty(item, Path.Combine(destinationPath, filename));
                }
                catch(Exception ex)
                {
                    Log.WriteLine(LogLevel.Error, LogName,
                                  "Exception occured while downloading image item. Document Id : '{0}' File Name : '{1}' Doc Path : '{2}'",
                                  documentId, filename, uIDocPath, ex);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Removes the characters listed as invalid, then drops every non-ASCII character through
        /// an ASCII encoding whose replacement fallback is empty. If the result differs from the
        /// title ignoring case, " Form" plus the hex id is appended. For example, "Réunion" with id
        /// 214A becomes "Runion Form214A", "Memo" stays "Memo", and an empty title stays empty.
        /// </summary>
        private static string GetValidFormTemplateName(string formTemplateName, string formId)
        {
            var newFormTemplateName = formTemplateName;

            foreach (string invalidStr in CommonDefinitions.INVALIDINFOPATHURNCHARS)
            {
                newFormTemplateName = newFormTemplateName.Replace(invalidStr, "");
            }

            newFormTemplateName =
                Encoding.ASCII.GetString(
                    Encoding.Convert(Encoding.UTF8,
                                     Encoding.GetEncoding(Encoding.ASCII.EncodingName,
                                                          new EncoderReplacementFallback(""),
                                                          new DecoderExceptionFallback()),
                                     Encoding.UTF8.GetBytes(newFormTemplateName)));
            
            if (String.Compare(newFormTemplateName, formTemplateName, true) != 0)
            {
                newFormTemplateName = string.Format("{0} Form{1}", newFormTemplateName, formId);
                formTemplateName = newFormTemplateName;
            }

            return formTemplateName;
        }
        
        private static string CreateValidFormTemplateName(uint formNoteID)
        {
            // Uses the decimal note id, so 8522 becomes "Template_8522".
            return string.Format("Template_{0}", formNoteID);
        }

        private void Report(string message, params object[] args)
        {
            // Without an explicit level, the message is logged at Error level as well as added as
            // a plain report entry.
            Report(LogLevel.Error, message, args);
        }

        private void Report(LogLevel logLevel, string message, params object[] args)
        {
            // The message is formatted with string.Format, so its placeholders must match args.
            string msgString = string.Format(message, args);
            ExecutionReport.AddEntry(msgString);
            Log.WriteLine(logLevel, this, msgString);
        }

        private void ReportError(Exception ex, string message, params object[] args)
        {
            ReportError(LogLevel.Error, ExecutionReportEntryType.Error, ex, message, args);
        }

        /// <summary>
        /// With no exception, the same text goes to the report and the log. With an exception, the
        /// report entry gains " See log for details." and the exception itself goes only to the
        /// log.
        /// </summary>
        private void ReportError(LogLevel logLevel, ExecutionReportEntryType reportEntryType, Exception ex, string message, params object[] args)
        {
            string msgString = string.Format(message, args);
            if (ex == null)
            {
                ExecutionReport.AddEntry(reportEntryType, msgString);
                Log.WriteLine(logLevel, this, msgString);
                return;
            }
            ExecutionReport.AddEntry(reportEntryType, string.Format("{0} See log for details.", msgString));
            Log.WriteLine(logLevel, this, msgString, ex);
        }

        /// <summary>
        /// Reports as an error with no exception attached.
        /// </summary>
        private void ReportError(string message, params object[] args)
        {
            ReportError(null, message, args);
        }

        #endregion ITemplatesProvider Members


        /// <summary>
        /// Settable map from a group name to a list of strings; nothing in this file reads it.
        /// </summary>
        public Dictionary<string, List<string>> SkippedGroupsWithTheirSubGroupCount { get; set; }

        /// <summary>
        /// Settable map from a group name to a count; nothing in this file reads it.
        /// </summary>
        public Dictionary<string, int> GroupWithMaximumUsers { get; set; }
    }
}
