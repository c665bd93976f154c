/*
 * Extracts file attachments, rich text and version links from Notes documents through the Notes C
 * API, and turns attachments into export items. GetDocumentAttachments opens the document's note
 * and writes each $FILE item into its own temporary folder. It records the files on the document
 * and groups repeated names into duplicate queues. GetAttachments later reads doc.Attachments and
 * doc.DuplicateAttachments to add attachment references or NotesAttachmentItem objects.
 * ManageDocumentVersionRef follows $Ref links to group documents into version lists in
 * _unidToDocuments, and the loops poll _psi to stop or wait while paused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Aspose.Words.Saving;
using DocumentFormat.OpenXml;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Talnelio.Common.ExecutionReport;
using SaveOptions = Aspose.Words.Saving.SaveOptions;

namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// Instanciates and configures an Exporter
    /// Pupose: serve as a bridge between the generic XML writer and the exporter
    /// </summary>
    public partial class LotusNotesExporter : PauseAndResume, IEcmXmlStoreExporter, ITemplatesProvider
    {
        /// <summary>
        /// Links _currentDocumentIsBeingProcessedForVersion to the version group of the document
        /// named by the $Ref item of document. The field is what gets attached, not the parameter,
        /// so callers set it first. When the referenced note has its own $Ref, the method recurses
        /// on it with the same field, so the current document ends up in the group of the last
        /// document in the chain. Failures of the API call, of the lookup or of the List cast are
        /// logged and not rethrown.
        /// </summary>
        private void ManageDocumentVersionRef(NotesDocument document, ICollection<NotesDocument> allDocuments)
        {
            if (document == null)
                return;

            if (document.LabelsToData.ContainsKey("$Ref"))
            {
                CApiWrapper.UNID viewRefUnid = default(CApiWrapper.UNID);
                if (document.LabelsToData.ContainsKey("$Ref"))
                {
                    // Unboxes the stored $Ref value; this cast sits outside the try block below,
                    // so an exception from it reaches the caller instead of being logged.
                    viewRefUnid = (CApiWrapper.UNID)document.LabelsToData["$Ref"];
                }

                // When all four parts of the UNID are zero, nothing is linked and the method
                // returns.
                if (viewRefUnid.File.Innards0 == 0 && viewRefUnid.File.Innards1 == 0 && viewRefUnid.Note.Innards0 == 0 && viewRefUnid.Note.Innards1 == 0)
                {
                    return;
                }

                // Builds the lookup key by joining the four parts as decimal text with no
                // separator: File high, File low, Note high, Note low. For example, File 10/20 and
                // Note 30/40 (Innards1/Innards0) give "10203040". Keys for _unidToDocuments and
                // _viewsWithoutOriginalVersion in this method are all built this way.
                string refUnid = viewRefUnid.File.Innards1.ToString() + viewRefUnid.File.Innards0.ToString() + viewRefUnid.Note.Innards1.ToString() + viewRefUnid.Note.Innards0.ToString();

                // Keys already recorded as unresolved are skipped without opening the database
                // again.
                if (_viewsWithoutOriginalVersion.Contains(refUnid))//Handling cases where $Ref points to a document and not a view
                {
                    return;
                }

                // A known key means the group already exists, so the current document is tagged
                // with the key and appended to that list.
                if (_unidToDocuments.ContainsKey(refUnid))
                {
                    _currentDocumentIsBeingProcessedForVersion.ParentVersionUNID = refUnid;
                    _unidToDocuments[refUnid].Add(_currentDocumentIsBeingProcessedForVersion);
                }
                else
                {
                    IntPtr hDb = IntPtr.Zero;
                    try
                    {
                        NOTEID noteId;

                        // The handle is checked for zero in the finally block, so CloseNotesDb
                        // runs only when this open returned a handle.
                        hDb = _notesDatabase.OpenNotesDb();

                        var pAbsFileModifiedDate = new ORIGINATORID();
                        var pRetNoteModifiedDate = new TIMEDATE();
                        UInt16 pRetNoteAccessLevel = 0;

                        // Resolves the UNID to a note ID in this database; the call also fills the
                        // three info values, but only noteId is used afterwards.
                        UInt16 result = CApiWrapper.NotesApi.NSFDbGetNoteInfoByUNID(hDb, ref viewRefUnid, out noteId, ref pAbsFileModifiedDate, ref pRetNoteModifiedDate, ref pRetNoteAccessLevel);
                        if (result != ExporterConstants.API_NOERROR)
                        {
                            // A non-zero status becomes a NotesException, which the catch below
                            // logs, so an unresolvable reference leaves the document unlinked.
                            throw new NotesException(NotesUtils.GetAPIError(result));
                        }

                        // Finds the referenced note among the loaded documents by note ID.
                        // allDocuments must be a List<NotesDocument> at run time; otherwise the
                        // cast throws and the catch logs it.
                        NotesDocument refDoc = ((List<NotesDocument>)allDocuments).Find(delegate(NotesDocument noteDoc) { return noteDoc.NoteId.NoteID == noteId.NoteID; });
                        // Only a referenced document with the same form counts as an earlier
                        // version. The comparison is case-sensitive and culture-aware. A matching
                        // note with another form is left alone and nothing is recorded.
                        if (refDoc != null && string.Compare(refDoc.Form, document.Form) == 0)//in case of different forms then its view and not ref
                        {
                            if (refDoc.LabelsToData.ContainsKey("$Ref"))//we have 2 chances to have ref, the other thime is in a different spot.
                            {
                                // Follows the chain: the referenced document becomes the new
                                // source, while the current-document field stays unchanged.
                                ManageDocumentVersionRef(refDoc, allDocuments);
                            }
                            else
                            {
                                if (!_unidToDocuments.ContainsKey(refDoc.ID))
                                {
                                    // Starts a new group under refUnid with the referenced
                                    // document first and marks it with its own key as parent. The
                                    // current document is then added once.
                                    _unidToDocuments[refUnid] = new List<NotesDocument>(0);
                                    _unidToDocuments[refUnid].Add(refDoc);
                                    refDoc.ParentVersionUNID = refUnid;
                                    if (!_unidToDocuments[refUnid].Contains(_currentDocumentIsBeingProcessedForVersion))
                                    {
                                        _unidToDocuments[refUnid].Add(_currentDocumentIsBeingProcessedForVersion);
                                    }
                                }
                                else
                                {
                                    _unidToDocuments[refUnid].Add(_currentDocumentIsBeingProcessedForVersion);
                                }
                                // Both branches leave the current document pointing at refUnid as
                                // its parent version.
                                _currentDocumentIsBeingProcessedForVersion.ParentVersionUNID = refUnid;
                            }
                        }
                        else if (refDoc == null)
                        {
                            //Handling cases where $Ref points to a document and not a view
                            if (!_viewsWithoutOriginalVersion.Contains(refUnid))
                            {
                                // No loaded document carries the resolved note ID, so the key is
                                // cached and later documents with the same $Ref return early at
                                // the check above.
                                _viewsWithoutOriginalVersion.Add(refUnid);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged at ERROR level and not rethrown, so failures inside
                        // the try do not reach the caller.
                        Log.WriteLine(LogLevel.ERROR, this, ex.Message);
                    }
                    finally
                    {
                        if (hDb != IntPtr.Zero)
                        {
                            _notesDatabase.CloseNotesDb();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the HTML of a rich text field, trimmed and never null. In InfoPath mode, the
        /// images returned by GetFieldHTMLInfoPath are merged into _documentToImages under the
        /// document ID, with later keys overwriting earlier ones. Otherwise GetFieldHTML renders
        /// the field using the document's attachments. Any exception marks both the document and
        /// the whole database as corrupted, reports the error and yields an empty string.
        /// </summary>
        private string GetRichTextFieldValue(string fieldName, NotesDocument doc)
        {
            string strValue;
            try
            {
                if (_customOptions.ExtractAsInfoPathDocument)
                {
                    // Creates the per-document image map on first use, so several fields of one
                    // document share it.
                    if (!_documentToImages.ContainsKey(doc.ID))
                        _documentToImages[doc.ID] = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, string> keyValuePair in doc.GetFieldHTMLInfoPath(fieldName, _customOptions, ExecutionReport, out strValue))
                    {
                        _documentToImages[doc.ID][keyValuePair.Key] = keyValuePair.Value;
                    }
                }
                else
                {
                    strValue = doc.GetFieldHTML(fieldName, doc.Attachments, _customOptions, ExecutionReport);
                }
            }
            catch (Exception ex)
            {
                ReportError(ex, "Failed to extract Rich Text field '{0}' from Notes document '{1}' ID: '{2}'." +
                                "The Note might be corrupt and will need to be fixed or deleted using the Notes Client.",
                                        fieldName, doc.Title, doc.ID);
                doc.MarkCorrupted = true;
                _databaseCorrupted = true;
                return "";
            }
            // A null result is normalised to an empty string before trimming.
            if (strValue == null)
                strValue = "";

            return strValue.Trim();
        }

        /// <summary>
        /// Extracts the $FILE items of the document's note to disk and registers each file on the
        /// document. Afterwards the rendering form is checked: its attachment collection is copied
        /// onto the document, or, when that collection is null, the form note's own $FILE items are
        /// read in a second pass. Names seen more than once become doc.DuplicateAttachments. If the
        /// note cannot be opened, a NotesException propagates after the database is closed.
        /// </summary>
        public void GetDocumentAttachments(NotesDocument doc)
        {
            #region {   Get Attachment for the document          }

            IntPtr hDb = IntPtr.Zero;
            NotesForm rendereingForm = null;

            // Every extracted file is queued here under its stored name; after extraction, only
            // queues holding more than one file are copied to the duplicate map.
            Dictionary<string, DuplicateNotesAttachmentQueue> allNotesAttachments = new Dictionary<string, DuplicateNotesAttachmentQueue>();
            Dictionary<string, DuplicateNotesAttachmentQueue> duplicateNotesAttachments = new Dictionary<string, DuplicateNotesAttachmentQueue>();
            try
            {
                hDb = _notesDatabase.OpenNotesDb();
                IntPtr hNote;
                // Tries the plain open first and falls back to NSFNoteOpenExt with explicit flags
                // only when that fails; if both fail, the exception below leaves the method.
                UInt16 error = NotesApi.NSFNoteOpen(hDb, doc.NoteId, 0, out hNote);
                if (error != ExporterConstants.API_NOERROR)
                {
                    /* Open NoteExt() is unsupported on maintenance releases of version 4 (e.g. 4.6.3) and is extremely
                     * expensive in time. Therefore, only Version 5 or later Notes and Domino APIs should call it. 
                     */
                    error = NotesApi.NSFNoteOpenExt(hDb, doc.NoteId, 0x03000000u, out hNote);
                }
                if (error != ExporterConstants.API_NOERROR)
                {
                    throw new NotesException(NotesUtils.GetAPIError(error));
                }
                // getRegularAttachments is true while the document's own note is read. The second
                // pass sets stop at its top, so the loop ends after the form note's items.
                bool getRegularAttachments = true;
                bool stop = false;
                while (!stop)
                {
                    if (_psi.StopSignaled) break;
                    if (_psi.PausedSignaled) WaitOne();
                    try
                    {
                        if (!getRegularAttachments)
                        {
                            stop = true;//the attachments from the "brindge render" were processed, so we can stop.
                        }
                        BLOCKID itemBlkId;
                        UInt16 itemValueLength;
                        BLOCKID valueBlkId;
                        UInt32 valueSize;

                        // Looks up the first $FILE item. NSFItemInfoNext at the end of each
                        // iteration moves to the next one, and the inner loop ends at the first
                        // non-zero status.
                        error = NotesApi.NSFItemInfo(hNote, "$FILE", (UInt16)"$FILE".Length, out itemBlkId, out itemValueLength, out valueBlkId, out valueSize);

                        while (error == ExporterConstants.API_NOERROR)
                        {
                            if (_psi.StopSignaled) break;
                            if (_psi.PausedSignaled) WaitOne();

                            // Copies the item value out of its block; the FILEOBJECT is read at
                            // offset 2, and the file name follows directly after it.
                            var itemValue = NotesUtils.GetBufferFromBlock(valueBlkId, valueSize);
                            var fileDescriptor = UnsafeBitConverter.ToFileObject(itemValue, 2);
                            // Items with these host types are not extracted; the cursor is
                            // advanced before continue so the loop does not stay on the same item.
                            if (fileDescriptor.HostType == 1792 ||
                                fileDescriptor.HostType == 1536 || 
                                fileDescriptor.HostType == 256 ||
                                fileDescriptor.HostType == 1280)
                            {
                                error = NotesApi.NSFItemInfoNext(hNote, itemBlkId, "$FILE", (UInt16)"$FILE".Length, out itemBlkId, out itemValueLength, out valueBlkId, out valueSize);
                                continue;
                            }

                            string strFileName = NotesUtils.OSTranslate(itemValue, 2 + FILEOBJECT.GetSize(), (int)fileDescriptor.FileNameLength);

                            // On the first pass, files are grouped under the document ID; on the
                            // second, under the form's note ID as eight hex digits, for example
                            // 255 gives "000000FF".
                            var pathPrefix = getRegularAttachments ? doc.ID : rendereingForm.FormID.NoteID.ToString("X8");
                            String strAttachmentTempFolder = Path.Combine(_tmpAttachmentStore, pathPrefix);
                            // The GUID is appended to the folder name itself rather than added as
                            // a sub-folder. Each attachment therefore gets a fresh folder, and
                            // Directory.GetFiles below sees only this attachment's file.
                            strAttachmentTempFolder += Guid.NewGuid().ToString();
                            if (!Directory.Exists(strAttachmentTempFolder))
                                Directory.CreateDirectory(strAttachmentTempFolder);

                            strFileName = NotesUtils.GetValidFileName(strFileName);

                            var uniqueID = getRegularAttachments ? doc.ID : rendereingForm.FormID.NoteID.ToString("X8");
                            // The stored name is prefixed with the same ID. Two $FILE items with
                            // the same file name in one note therefore share this key: doc ID "4A"
                            // and "a.txt" give "4A_a.txt" both times.
                            string strAttachmentName = uniqueID + "_" + strFileName;
                            //Fix issue in extracted attachment name is very long.
                            var strFileOriginalName = strFileName;
                            var strNameOnly = Path.Combine(strAttachmentTempFolder, Path.GetFileNameWithoutExtension(strFileOriginalName));
                            // strNameOnly includes the folder path, so the limit applies to the
                            // whole path without extension. When the path is over the limit, it is
                            // cut to 250 characters minus the extension length; for example, a
                            // ".docx" extension leaves 245 characters.
                            if (strNameOnly.Length > 246)// 246 = 255 - 5(If exist duplicated file name and extension and (1),(2),(3),(4)) - length of extension.
                            {
                                strNameOnly = strNameOnly.Substring(0, 255 - Path.GetExtension(strFileOriginalName).Length - 5);
                            }
                            string strFilePath = Path.Combine(strAttachmentTempFolder, GetNewAttachmentName(strNameOnly, Path.GetExtension(strFileName), true));

                            try
                            {
                                String strTempFileName = strFilePath;

                                // Extracts straight to the final path first. On failure, the retry
                                // writes to a fresh temp file, which is moved into place once
                                // extraction succeeds.
                                error = NotesApi.NSFNoteExtractFile(hNote, itemBlkId, strFilePath, IntPtr.Zero);
                                if (error != ExporterConstants.API_NOERROR)
                                {
                                    strTempFileName = Path.GetTempFileName();
                                    error = NotesApi.NSFNoteExtractFile(hNote, itemBlkId, strTempFileName, IntPtr.Zero);//HCL Notes 9.04 required valid file name. so we are using temp file name and altering it later.
                                }

                                // Status 612 leads to another attempt: NSFNoteDecrypt supplies a
                                // key, and the file is extracted again into the temp file with
                                // that key. Each failure is reported and leaves error non-zero, so
                                // nothing is stored.
                                if (error == 612)
                                {
                                    ENCRYPTION_KEY encKey;
                                    error = NotesApi.NSFNoteDecrypt(hNote, 0, out encKey);
                                    if (error != ExporterConstants.API_NOERROR)
                                    {
                                        ReportError("Failed extracting attachment '{0}' in Notes document '{1}' Id: '{2}'. Key for decrypting the attachment could not be retrieved. Description: '{3}'", strFileName, doc.Title, doc.ID, NotesUtils.GetAPIError(error));
                                    }
                                    if (error == ExporterConstants.API_NOERROR)
                                    {
                                        error = NotesApi.NSFNoteExtractFile(hNote, itemBlkId, strTempFileName, ref encKey);
                                        if (error != ExporterConstants.API_NOERROR)
                                        {
                                            ReportError("Failed extracting attachment '{0}' in Notes document '{1}' Id: '{2}'. Description: ", strFileName, doc.Title, doc.ID, NotesUtils.GetAPIError(error));
                                        }
                                    }
                                }
                                else if (error != ExporterConstants.API_NOERROR)
                                {
                                    ReportError("Failed extracting attachment '{0}' in Notes document '{1}' Id: '{2}'. Description: ", strFileName, doc.Title, doc.ID, NotesUtils.GetAPIError(error));
                                }

                                // Only a successful extraction is moved, renamed and registered;
                                // failures have already been reported at this point.
                                if (error == ExporterConstants.API_NOERROR)
                                {
                                    // Paths are compared ignoring case, so only the temp-file
                                    // fallback leads to a move.
                                    if (string.Compare(strTempFileName, strFilePath, true) != 0)
                                    {
                                        Log.WriteLine(LogLevel.INFO, LogName, "GetDocumentAttachments(): Moving attachment file from '{0}' to '{1}'.", strTempFileName, strFilePath);
                                        File.Move(strTempFileName, strFilePath);
                                        if (!File.Exists(strFilePath))
                                        {
                                            Log.WriteLine(LogLevel.INFO, LogName, "GetDocumentAttachments(): Failed to move attachment file from '{0}' to '{1}'.", strTempFileName, strFilePath);
                                        }
                                    }

                                    // In some case, Domino will refer to another name.
                                    var files = Directory.GetFiles(strAttachmentTempFolder);
                                    // Compares the first file in the per-attachment folder with
                                    // the original name, ignoring case, and moves it to
                                    // strFilePath when the two differ.
                                    if (files.Length != 0 && string.Compare(Path.GetFileName(files[0]), strFileOriginalName, true) != 0)
                                    {
                                        File.Move(files[0], strFilePath);
                                    }
                                    #region {   Store in document attachments.
                                    // The document keeps the first file under a given name and
                                    // warns about later ones. The queue below records every file,
                                    // so the later copies stay reachable through
                                    // doc.DuplicateAttachments.
                                    if (doc.Attachments.ContainsKey(strAttachmentName))
                                        ReportError(LogLevel.INFO, ExecutionReportEntryType.WARNING, null, "Document '{0}' already contains an attachment '{1}'", doc.Title, strFileName);
                                    else
                                    {
                                        doc.AddAttachmentToStore(strAttachmentName, strFilePath);
                                    }
                                    if (allNotesAttachments.TryGetValue(strAttachmentName, out DuplicateNotesAttachmentQueue existingQueue))
                                    {
                                        existingQueue.Enqueue(new NotesAttachment(strAttachmentName, "", strFilePath));
                                    }
                                    else
                                    {
                                        DuplicateNotesAttachmentQueue attachmentQueue = new DuplicateNotesAttachmentQueue();
                                        attachmentQueue.Enqueue(new NotesAttachment(strAttachmentName, "", strFilePath));
                                        allNotesAttachments.Add(strAttachmentName, attachmentQueue);
                                    }
                                    #endregion
                                    #region {   Store in version form's attachments. Used for exporting NotesFolderItem properties}
                                    // rendereingForm is set only after the first pass, so form
                                    // copies are recorded only for files read from the form note.
                                    if (rendereingForm != null)
                                        rendereingForm.AddAttachmentToStore(strAttachmentName, strFilePath);
                                    #endregion
                                }

                            }
                            catch (Exception ex)
                            {
                                // Extraction or move errors for one attachment are logged, and the
                                // loop goes on to the next $FILE item.
                                Log.WriteLine(LogLevel.INFO, LogName, "Failed to read extracted file of Notes document Id: '{0}', Title: '{1}'", doc.ID, doc.Title, ex);
                            }

                            error = NotesApi.NSFItemInfoNext(hNote, itemBlkId, "$FILE", (UInt16)"$FILE".Length, out itemBlkId, out itemValueLength, out valueBlkId, out valueSize);
                        }
                    }
                    finally
                    {
                        // Closes whichever note is open in this pass: the document's note on the
                        // first pass and the form's note on the second.
                        if (hNote != IntPtr.Zero)
                        {
                            NotesApi.NSFNoteClose(hNote);
                        }
                    }

                    // After the document's own items, the loop moves to the rendering form. If the
                    // form has an attachment collection, its entries are copied onto the document
                    // and the loop ends. If there is no form, the loop ends at once. Otherwise the
                    // form note is opened and its $FILE items are read in a second pass.
                    if (!stop)
                    {
                        getRegularAttachments = false;
                        rendereingForm = GetRenderingForm(doc);
                        if (rendereingForm != null && rendereingForm.Attachments != null)
                        {
                            foreach (var keyValuePair in rendereingForm.Attachments)
                            {
                                if (_psi.StopSignaled) break;
                                if (_psi.PausedSignaled) WaitOne();

                                if (doc.Attachments.ContainsKey(keyValuePair.Key))
                                    ReportError(LogLevel.INFO, ExecutionReportEntryType.WARNING, null, "Document '{0}' already contains an attachment '{1}'", doc.Title, keyValuePair.Key);
                                else
                                {
                                    doc.AddAttachmentToStore(keyValuePair.Key, keyValuePair.Value);
                                }
                            }
                            break;
                        }
                        else if (rendereingForm == null)// any forms contain images
                        {
                            break;
                        }
                        // The new handle replaces hNote for the next iteration, whose finally
                        // block closes it; a failure to open is reported and ends the loop.
                        error = NotesApi.NSFNoteOpen(hDb, rendereingForm.FormID, 0, out hNote);
                        if (error != ExporterConstants.API_NOERROR)
                        {
                            ReportError("Failed extracting attachments of form Id: '{0}'" + "Description: ", rendereingForm.FormID.ToString(), NotesUtils.GetAPIError(error));
                            break;
                        }
                    }
                }

            }
            finally
            {
                if (hDb != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
            #endregion
            // For example, two "4A_a.txt" files and one "4A_b.txt" leave only "4A_a.txt" in the
            // duplicate map, with a queue of two.
            foreach (KeyValuePair<string, DuplicateNotesAttachmentQueue> pair in allNotesAttachments)
            {
                if (pair.Value.Count > 1)
                {
                    duplicateNotesAttachments.Add(pair.Key, pair.Value);
                }
            }
            doc.DuplicateAttachments = duplicateNotesAttachments;
            // The map stored under the note ID holds Clone() results, while GetAttachments later
            // dequeues from doc.DuplicateAttachments itself.
            _docsDuplicateAttachments.Add(doc.NoteId.NoteID, CloneDuplicateAttachmentQueue(duplicateNotesAttachments));

        }

        /// <summary>
        /// Returns null for null input; otherwise returns a new dictionary with the same keys,
        /// whose values are each queue's Clone() result.
        /// </summary>
        private Dictionary<string, DuplicateNotesAttachmentQueue> CloneDuplicateAttachmentQueue(Dictionary<string, DuplicateNotesAttachmentQueue> duplicateAttachments)
        {
            if (duplicateAttachments == null)
                return null;
            Dictionary<string, DuplicateNotesAttachmentQueue> result = new Dictionary<string, DuplicateNotesAttachmentQueue>();
            foreach (KeyValuePair<string, DuplicateNotesAttachmentQueue> pair in duplicateAttachments)
            {
                DuplicateNotesAttachmentQueue cloneQueue = (DuplicateNotesAttachmentQueue)pair.Value.Clone();
                result[pair.Key] = cloneQueue;
            }
            return result;
        }

        /// <summary>
        /// Turns the files recorded on the document into export output. For a NotesDataItem, it
        /// only adds attachment references to the item: once per queued duplicate file, or once for
        /// the stored file. For other items, it builds a NotesAttachmentItem per file, named
        /// uniquely within usedFileNames, and adds it to allDocumentsItems. An error on one
        /// attachment is reported and the next is tried; a stop signal ends the loop early.
        /// </summary>
        private void GetAttachments(NotesDocument doc, Item notesDocumentItem, Folder parent, IDictionary<string, string> usedFileNames, ICollection<Item> allDocumentsItems, bool extractAttachmentProperties)
        {
            Dictionary<string, string> attachmentsReplacementDic = null;
            foreach (var keyValuePair in doc.Attachments)
            {
                if (_psi.StopSignaled)
                    break;
                if (_psi.PausedSignaled)
                    WaitOne();

                try
                {
                    // OLE attachments are left out of both paths.
                    if (NotesDocument.IsOleAttachment(keyValuePair.Value))
                        continue;

                    if (notesDocumentItem is NotesDataItem)
                    {
                        bool attachmentAdded = false;
                        if (doc.DuplicateAttachments != null && doc.DuplicateAttachments.ContainsKey(keyValuePair.Key))
                        {
                            DuplicateNotesAttachmentQueue duplicatedNotesAttachments = doc.DuplicateAttachments[keyValuePair.Key];
                            // Count does not change while each entry is dequeued and re-enqueued.
                            // The loop therefore visits every entry once and leaves the queue in
                            // its original order; for example, [a, b, c] takes three steps and
                            // ends as [a, b, c].
                            for (int i = 0; i < duplicatedNotesAttachments.Count; i++)
                            {
                                NotesAttachment notesAttachment = duplicatedNotesAttachments.Dequeue();
                                duplicatedNotesAttachments.Enqueue(notesAttachment);
                                if (notesAttachment != null && !string.IsNullOrEmpty(notesAttachment.Path))
                                {
                                    notesDocumentItem.AddAttachment(Path.GetFileName(notesAttachment.Path), "", keyValuePair.Key);
                                    attachmentAdded = true;
                                }
                            }
                        }
                        // Without a usable duplicate entry, the single stored file is referenced
                        // by its file name under the attachment key.
                        if (!attachmentAdded)
                        {
                            string fileName = Path.GetFileName(keyValuePair.Value);
                            notesDocumentItem.AddAttachment(fileName, "", keyValuePair.Key);
                        }
                    }
                    else
                    {
                        // The replacement map is built once per call, on the first non-data
                        // attachment. Its sources are the document's rich fields from the
                        // rendering form and its subforms, plus the $BODY of the form and of each
                        // subform, opened as temporary NotesDocument objects. With no form, the
                        // map stays empty.
                        if (attachmentsReplacementDic == null)
                        {
                            attachmentsReplacementDic = new Dictionary<string, string>();
                            NotesForm docForm = GetRenderingForm(doc);
                            if (docForm != null)
                            {
                                //fixAttachementExtractingAsSeparateFile for root form and its SubForms
                                List<string> docFormRichFields = new List<string>(docForm.RichFields);
                                foreach (NotesForm subForm in docForm.SubForms)
                                {
                                    docFormRichFields.AddRange(subForm.RichFields);
                                }

                                doc.FixAttachmentExtractingAsSeparateFile(docFormRichFields, ref attachmentsReplacementDic);
                                //fixAttachmentExtractingAsSeparateFile for $BODY of root form 
                                NotesDocument tempNotesDocument = new NotesDocument(_notesDatabase, docForm.FormID, null, _psi);
                                tempNotesDocument.FixAttachmentExtractingAsSeparateFile(new List<string>() { "$BODY" }, ref attachmentsReplacementDic);
                                //fixAttachementExtractingAsSeparateFile for SubForms
                                foreach (NotesForm form in docForm.SubForms)
                                {
                                    NotesDocument tempNotesDocument1 = new NotesDocument(_notesDatabase, form.FormID, null, _psi);
                                    tempNotesDocument1.FixAttachmentExtractingAsSeparateFile(new List<string>() { "$BODY" }, ref attachmentsReplacementDic);
                                }
                            }
                        }

                        string docFullName = Path.GetFileName(keyValuePair.Value);
                        string attachmentFileName = docFullName;
                        // TryGetValue sets the out value to null when the name is missing, so it
                        // is reset to the original file name; on a hit, the mapped name is used.
                        if (attachmentsReplacementDic != null && !attachmentsReplacementDic.TryGetValue(docFullName, out attachmentFileName))
                        {
                            attachmentFileName = docFullName;
                        }

                        int indexOfLastDot = attachmentFileName.LastIndexOf(".");
                        string ext = "";
                        string namePart = attachmentFileName;
                        if (indexOfLastDot >= 0)
                        {
                            ext = namePart.Substring(indexOfLastDot);
                            namePart = namePart.Substring(0, indexOfLastDot);
                        }
                        // The document ID goes before the extension: "report.pdf" in document "4A"
                        // becomes "report(4A).pdf". A name without a dot just gets the suffix.
                        namePart = string.Format("{0}({1})", namePart, doc.ID);
                        string newNamePart = namePart + ext;
                        string uniqueName = CreateUniqueName(usedFileNames, newNamePart);
                        // A name changed by CreateUniqueName is logged and added to the execution
                        // report as a warning.
                        if (string.Compare(uniqueName, newNamePart) != 0)
                        {
                            string message = string.Format("Duplicate attachment '{0}' is found in note document '{1}' and renamed it to '{2}'.", attachmentFileName, doc.ID, uniqueName);
                            Log.WriteLine(LogLevel.INFO, this, message);
                            ExecutionReport.AddEntry(ExecutionReportEntryType.WARNING, message);
                        }

                        // Reserving the name in usedFileNames makes later CreateUniqueName calls
                        // avoid it.
                        usedFileNames.Add(uniqueName, uniqueName);
                        PropertySet propertySet;
                        // Property sets are shared per form. The first attachment of a form copies
                        // the item's properties into a new cached set. Later attachments add any
                        // missing properties when the property counts differ.
                        string propertySetId = "Attachment Properties " + doc.Form;
                        if (extractAttachmentProperties)
                        {
                            bool newPropertySet = false;
                            if (!_idToPropertySet.TryGetValue(propertySetId, out propertySet))
                            {
                                propertySet = new PropertySet(propertySetId, "Properties of an attachment", false);
                                foreach (Property p in notesDocumentItem.PropertySet.Properties)
                                {
                                    if (!propertySet.Contains(p))
                                        propertySet.AddProperty(p);
                                }
                                _idToPropertySet.Add(propertySetId, propertySet);
                                _propertySetsInUse.Add(propertySet);
                                newPropertySet = true;
                            }
                            // The count check only triggers the merge; the merge itself adds just
                            // the properties the set does not already contain.
                            if (!newPropertySet && propertySet.Properties.Length != notesDocumentItem.PropertySet.Properties.Length)
                            {
                                foreach (Property p in notesDocumentItem.PropertySet.Properties)
                                {
                                    if (!propertySet.Contains(p))
                                        propertySet.AddProperty(p);
                                }
                            }
                        }
                        else
                            propertySet = AttachmentPropertySet;

                        #region {   if there are more than one files points to the attachment. }
                        // When the key has duplicate files, each queued file becomes its own item
                        // directly in parent, and the queue is emptied. The first file keeps
                        // uniqueName. Later files are renamed from their extracted file name with
                        // the document ID appended, and each new name is reserved.
                        bool hasDuplicateAttachments = false;
                        if (doc.DuplicateAttachments != null && doc.DuplicateAttachments.ContainsKey(keyValuePair.Key))
                        {
                            DuplicateNotesAttachmentQueue duplicatedNotesAttachments = doc.DuplicateAttachments[keyValuePair.Key];
                            bool firstAttachment = true;
                            while (duplicatedNotesAttachments.Count > 0)
                            {
                                NotesAttachment duplicatedAttachment = duplicatedNotesAttachments.Dequeue();
                                if (duplicatedAttachment != null && !string.IsNullOrEmpty(duplicatedAttachment.Path))
                                {
                                    if (!firstAttachment)
                                    {
                                        string uniqueDuplicatedName = Path.GetFileName(duplicatedAttachment.Path);
                                        indexOfLastDot = uniqueDuplicatedName.LastIndexOf(".");
                                        ext = "";
                                        namePart = uniqueDuplicatedName;
                                        if (indexOfLastDot >= 0)
                                        {
                                            ext = namePart.Substring(indexOfLastDot);
                                            namePart = namePart.Substring(0, indexOfLastDot);
                                        }
                                        namePart = string.Format("{0}({1})", namePart, doc.ID);
                                        newNamePart = namePart + ext;
                                        uniqueName = CreateUniqueName(usedFileNames, newNamePart);
                                        usedFileNames.Add(uniqueName, uniqueName);
                                    }
                                    else
                                    {
                                        firstAttachment = false;
                                    }                                    

                                    #region {   Item within attachment should be exported.  }
                                    // Each item records the note ID, form and parent folder name.
                                    // With attachment properties enabled, it also gets a title and
                                    // the document item's values, except those ShouldSkipProperty
                                    // excludes.
                                    NotesAttachmentItem notesAttachment = new NotesAttachmentItem(parent, uniqueName, duplicatedAttachment.Path, propertySet);
                                    AddPropertyValue(notesAttachment, LotusNotesNoteIDProperty, doc.ID);
                                    AddPropertyValue(notesAttachment, LotusNotesFormProperty, doc.Form);
                                    if (!notesAttachment.PropertySet.Contains(ParentFolderNameProperty))
                                        notesAttachment.PropertySet.AddProperty(ParentFolderNameProperty);
                                    AddPropertyValue(notesAttachment, ParentFolderNameProperty, parent.Name);
                                    //Attachment properties
                                    if (extractAttachmentProperties)
                                    {
                                        if (!notesAttachment.PropertySet.Contains(TitleProperty))
                                            notesAttachment.PropertySet.AddProperty(TitleProperty);
                                        AddPropertyValue(notesAttachment, TitleProperty, uniqueName);
                                        foreach (PropertyValuePair propertyValuePair in notesDocumentItem.Properties)
                                        {
                                            var p = propertyValuePair.Property;
                                            if (ShouldSkipProperty(p))
                                                continue;
                                            AddPropertyValue(notesAttachment, p, propertyValuePair.Value);
                                        }
                                    }
                                    allDocumentsItems.Add(notesAttachment);
                                    #endregion
                                    // Only entries with a path set the flag, so a queue of empty
                                    // entries falls back to the single-file path below.
                                    hasDuplicateAttachments = true;
                                }
                            }
                        }

                        if (!hasDuplicateAttachments)
                        {
                            #region {   Item within attachment should be exported.  }

                            // The sub-folder name comes from the document item name without its
                            // extension. For example, "Memo.html" in document "4A" gives "Memo(4A)
                            // Attachments", and an empty name gives "4A Attachments". The folder
                            // is reused if parent already has it.
                            string name = GetDocumentNameWithoutExtension(notesDocumentItem.Name);
                            string key = string.IsNullOrEmpty(name) ? doc.ID : name;
                            string folderName = (key == doc.ID) ? doc.ID + " Attachments" : key + "(" + doc.ID + ") Attachments";
                            Folder folderItems = parent.GetSubfolderByName(folderName);
                            if (folderItems == null)
                            {
                                // Hide attachment folder
                                folderItems = new NotesEcmFolder(parent, folderName, parent.Href + "/" + folderName, parent.PropertySet, null);
                                folderItems.Exported = true;
                            }

                            NotesAttachmentItem notesAttachment = new NotesAttachmentItem(folderItems, uniqueName, keyValuePair.Value, propertySet);
                            AddPropertyValue(notesAttachment, LotusNotesNoteIDProperty, doc.ID);
                            AddPropertyValue(notesAttachment, LotusNotesFormProperty, doc.Form);
                            // The size is read from the extracted file on disk and stored as an
                            // int.
                            FileInfo fileInfo = new FileInfo(notesAttachment.AttachmentPath);
                            int fileSize = (int)fileInfo.Length;
                            AddPropertyValue(notesAttachment, LotusNotesFileSizeProperty, fileSize);
                            if (!notesAttachment.PropertySet.Contains(ParentFolderNameProperty))
                                notesAttachment.PropertySet.AddProperty(ParentFolderNameProperty);
                            AddPropertyValue(notesAttachment, ParentFolderNameProperty, parent.Name);
                            //Attachment properties
                            if (extractAttachmentProperties)
                            {
                                if (!notesAttachment.PropertySet.Contains(TitleProperty))
                                    notesAttachment.PropertySet.AddProperty(TitleProperty);
                                AddPropertyValue(notesAttachment, TitleProperty, uniqueName);
                                foreach (PropertyValuePair propertyValuePair in notesDocumentItem.Properties)
                                {
                                    var p = propertyValuePair.Property;
                                    if (ShouldSkipProperty(p))
                                        continue;
                                    AddPropertyValue(notesAttachment, p, propertyValuePair.Value);
                                }
                            }

                            allDocumentsItems.Add(notesAttachment);

                            #endregion
                        }
                        #endregion
                    }
                }
                catch (Exception ex)
                {
                    ReportError(ex, "Failed to extract attachment of document '{0}' ID: '{1}'.", doc.Title, doc.ID);
                }
            }

            // After the loop, data items also reference each HTML image attachment by its key; a
            // stop signal returns at once.
            if (notesDocumentItem is NotesDataItem)
            {
                foreach (KeyValuePair<string, string> imageContainer in doc.HtmlImageAttachments)
                {
                    if (_psi.StopSignaled) return;
                    if (_psi.PausedSignaled) WaitOne();
                    notesDocumentItem.AddAttachment(imageContainer.Key, "", imageContainer.Key);
                }
            }
        }

        /// <summary>
        /// Strips everything from the last dot, so "a.b.txt" gives "a.b"; null, empty or dot-free
        /// names come back unchanged.
        /// </summary>
        private string GetDocumentNameWithoutExtension(string documentName)
        {
            if (!string.IsNullOrEmpty(documentName) && documentName.Contains("."))
            {
                int indexOfLastDot = documentName.LastIndexOf(".");
                return documentName.Substring(0, indexOfLastDot);
            }
            return documentName;

        }

        /// <summary>
        /// Lists the properties GetAttachments does not copy from the document item onto an
        /// attachment item. Five of the six are set explicitly on the attachment elsewhere in
        /// GetAttachments; AllModifiersProperty is simply excluded.
        /// </summary>
        private bool ShouldSkipProperty(Property property)
        {
            if (property == TitleProperty)
                return true;
            if (property == AllModifiersProperty)
                return true;
            if (property == LotusNotesNoteIDProperty)
                return true;
            if (property == LotusNotesFormProperty)
                return true;
            if (property == ParentFolderNameProperty)
                return true;
            if (property == LotusNotesFileSizeProperty)
                return true;
            return false;
        }
    }
}
