/*
 * Exports Notes documents, their attachments and exporter metadata to disk. Each Href that is
 * exported successfully, whether as a normal document or as an InfoPath form, is recorded in
 * _exportedDocumentsOnDisk, so a later request for the same Href copies that earlier file instead
 * of rendering the document again. Attachment files take unique names in two ways: names remapped
 * by FixAttachmentExtractingAsSeparateFile (run over the document's rich fields and the $BODY of
 * its form and subforms) get "(n)" suffixes, and names that would make the path too long are
 * shortened. The attachment loops check the shared _psi stop and pause signals.
 * InitAccessControlData must run before GetPermissions and GetRoles, because both read the tables
 * it fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;
using Talnelio.Common;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;
using Talnelio.Common.EcmNotesExporter.RTFHandler;
using Talnelio.Common.ExecutionReport;
using Talnelio.Common.Sys;

namespace Talnelio.Common.EcmNotesExporter
{
    public partial class LotusNotesExporter : PauseAndResume, IEcmXmlStoreExporter, ITemplatesProvider
    {
        #region Methods

        /// <summary>
        /// Writes a Notes document item to destFileName. It returns false when the item is not a
        /// NotesDocumentItem or when rendering fails or throws. It returns true when the file was
        /// copied from an earlier export, when the document was skipped for lacking the selected
        /// field, or when rendering succeeds. Only a successful render is recorded in
        /// _exportedDocumentsOnDisk.
        /// </summary>
        private bool DownloadNotesDocumentAsNormalDocument(Item item, string destFileName)
        {
            Report("Downloading Notes document (NoteId: '{0}') to '{1}'.", item.Href, item.Name);

            // A failed cast returns false without an error report; only the progress message above
            // has been written.
            NotesDocumentItem notesDocumentItem = item as NotesDocumentItem;
            if (notesDocumentItem == null)
            {
                return false;
            }

            // A cached export is reused only when the document is loaded. File.Copy without the
            // overwrite flag throws if destFileName already exists, so the destination must be
            // new.
            if ((notesDocumentItem.Document != null) && (_exportedDocumentsOnDisk.ContainsKey(notesDocumentItem.Href)))
            {
                string existingFileName = _exportedDocumentsOnDisk[notesDocumentItem.Href];
                if (File.Exists(existingFileName))
                {
                    File.Copy(existingFileName, destFileName);
                    return true;
                }
                // The recorded file no longer exists, so the stale entry is dropped and the
                // document is rendered again below; this also keeps the later Add from meeting an
                // existing key.
                _exportedDocumentsOnDisk.Remove(notesDocumentItem.Href);
            }

            // An empty name means no single rich-text field is selected for extraction.
            string fieldToExtractName = string.Empty;
            // Only notes listed in _notesToBeRendered have a field chosen; others are rendered
            // with the empty name.
            if (_notesToBeRendered.Contains(notesDocumentItem.Href))
            {
                if (_customOptions.ExtractOneFieldAsDocument)
                {
                    // Keeps the text after the first '#', for example "Main#Body" gives "Body";
                    // with no '#', IndexOf returns -1, so the start index is 0 and the whole
                    // setting is used.
                    fieldToExtractName = _customOptions.SelectedRTFFieldToExtract.Substring(_customOptions.SelectedRTFFieldToExtract.IndexOf("#") + 1);
                }
                else if (_customOptions.ExtractEachFieldAsDocument)
                {
                    // Per-field items carry the field name after '#' in their Href, for example
                    // "0000ABCD#Body" gives "Body"; an Href without '#' is used whole.
                    fieldToExtractName = notesDocumentItem.Href.Substring(notesDocumentItem.Href.IndexOf("#") + 1);
                }

                // This case is reached when neither extraction option is set. Unless the note is
                // exported as a data item, it is skipped with a warning and an error entry, and
                // true is returned although no file is written or recorded.
                if (!_customOptions.ExtractAsDataItem && string.IsNullOrEmpty(fieldToExtractName))
                {
                    Log.WriteLine(LogLevel.Warn, this, "Notes document '{0}' will not be extracted as it does not contain the selected field.", item.Name);
                    ExecutionReport.AddEntry(ExecutionReportEntryType.Error, "Notes document '{0}' will not be extracted as it does not contain the selected field.", item.Name);
                    return true;
                }
            }

            bool result;
            try
            {
                // The item itself does the rendering, using the extracted field name, the custom
                // options and the execution report.
                result = notesDocumentItem.DownloadNotesDocumentAsNormalDocument(fieldToExtractName, destFileName, _customOptions, ExecutionReport);
            }
            catch (Exception ex)
            {
                // The document ID is added to the message only when Document is set, because it is
                // read from that object.
                if (notesDocumentItem.Document != null)
                {
                    ReportError(ex, "Failed to export Notes document '{0}' ID: '{1}'. Description: {2}", notesDocumentItem.Name, notesDocumentItem.Document.ID, ex.Message);
                }
                else
                {
                    ReportError(ex, "Failed to export Notes document. Error: {0}", ex.Message);
                }
                return false;
            }

            // A false result is reported but not recorded in the cache, so a later call for this
            // Href renders again.
            if (!result)
            {
                if (notesDocumentItem.Document != null)
                {
                    ReportError("Failed to export Notes document document '{0}' ID: '{1}'.", notesDocumentItem.Name, notesDocumentItem.Document.ID);
                }
                else
                {
                    ReportError("Failed to export Notes document.");
                }
            }
            else
            {
                // Records the output so later requests for the same Href copy this file instead of
                // rendering again.
                _exportedDocumentsOnDisk.Add(notesDocumentItem.Href, destFileName);
            }

            return result;
        }

        /// <summary>
        /// Writes a Notes document as an InfoPath form. Apart from the download itself, it follows
        /// the same cast, cache-reuse, error-reporting and recording steps as the normal-document
        /// export. Before downloading it renames duplicate attachment files, then collects the HTML
        /// value of each mapped rich-text field, keyed by the LMBCS-converted field name, and
        /// passes those values with the form templates to the item.
        /// </summary>
        private bool DownloadNotesDocumentAsInfoPathDocument(Item item, string destFileName, Dictionary<string, InfoPathFormTemplate> infoPathFormTemplates)
        {
            Report("Downloading Notes document (NoteId: '{0}') to InfoPath form: '{1}'", item.Href, item.Name);

            NotesInfoPathDocumentItem notesInfoPathDocumentItem = item as NotesInfoPathDocumentItem;
            if (notesInfoPathDocumentItem == null)
            {
                return false;
            }

            if ((notesInfoPathDocumentItem.Document != null) && (_exportedDocumentsOnDisk.ContainsKey(notesInfoPathDocumentItem.Href)))
            {
                string existingFileName = _exportedDocumentsOnDisk[notesInfoPathDocumentItem.Href];
                if (File.Exists(existingFileName))
                {
                    File.Copy(existingFileName, destFileName);
                    return true;
                }
                _exportedDocumentsOnDisk.Remove(notesInfoPathDocumentItem.Href);
            }

            // Runs outside the try block, so an exception here propagates to the caller instead of
            // being reported; it reads Document.Form, so Document must be set at this point.
            RenameDuplicateAttachment(notesInfoPathDocumentItem);

            bool result;
            try
            {
                // Filled with one entry per mapped Html property; the initial capacity of 0 only
                // sizes the empty dictionary.
                Dictionary<string, string> values = new Dictionary<string, string>(0);
                // Only properties of type Html stand for rich-text form fields whose values are
                // rendered below.
                List<Property> formFieldsProperties =
                    new List<Property>(item.PropertySet.Properties).FindAll(p => p.PropertyType == PropertyType.Html);

                
                // A clone of the duplicate-attachment queues is taken before any rich-text value
                // is read, and it is assigned back after the loop. The InfoPath download therefore
                // starts from the queue state that existed before the values were gathered.
                Dictionary<string, DuplicateNotesAttachmentQueue> tmpNotesDocumentAttachments = 
                    CloneDuplicateAttachmentQueue(notesInfoPathDocumentItem.Document.DuplicateAttachments);
                
                foreach (Property property in formFieldsProperties)
                {
                    NotesField field;
                    // Properties with no entry in _propertyToField are skipped; two properties
                    // mapped to the same field name leave only the last value.
                    if (_propertyToField.TryGetValue(property, out field))
                    {
                        values[NotesUtils.ConvertToLMBCS(field.Name)] = 
                            GetRichTextFieldValue(field.Name, notesInfoPathDocumentItem.Document);
                    }
                }

                // The static duplicate-attachment state in NotesRTFHandler is reset, and the
                // cloned queues are restored, before the download begins; the download relies on
                // both steps happening in this order.
                NotesRTFHandler.ResetDuplicateAttachments();
                notesInfoPathDocumentItem.Document.DuplicateAttachments = tmpNotesDocumentAttachments;
                result = notesInfoPathDocumentItem.DownloadNotesDocumentAsInfoPathDocument(destFileName, ExecutionReport, infoPathFormTemplates, values);

            }
            catch (Exception ex)
            {
                if (notesInfoPathDocumentItem.Document != null)
                {
                    ReportError(ex, "Failed to export Notes document with Note ID: '{0}' to InfoPath document. Description: {1}", notesInfoPathDocumentItem.Document.ID, ex.Message);
                }
                else
                {
                    ReportError(ex, "Failed to export Notes document to InfoPath document. Description: {0}", ex.Message);
                }

                return false;
            }

            if (!result)
            {
                if (notesInfoPathDocumentItem.Document != null)
                {
                    ReportError("Failed to export Notes document with Note ID: '{0}' to InfoPath document.", notesInfoPathDocumentItem.Document.ID);
                }
                else
                {
                    ReportError("Failed to export Notes document to InfoPath document.");
                }
            }
            else
            {
                _exportedDocumentsOnDisk.Add(notesInfoPathDocumentItem.Href, destFileName);
            }

            return result;
        }

        /// <summary>
        /// Gives the document's attachment files unique on-disk names. It builds one map from
        /// original name to fixed name out of the $BODY of the form's design note, the rich fields
        /// of the rendering form and its subforms, and the $BODY of each subform. Each attachment
        /// whose name maps to a different name is copied under a unique name in the same folder,
        /// and its Document.Attachments entry is pointed at the copy. It returns early when the
        /// form has no known note ID, when nothing was renamed, or when a stop is signaled.
        /// </summary>
        private void RenameDuplicateAttachment(NotesInfoPathDocumentItem notesInfoPathDocumentItem)
        {
            NOTEID formNoteId;
            // Without a note ID for the document's form, no design note can be opened, so nothing
            // is renamed.
            if (!_formToNoteId.TryGetValue(notesInfoPathDocumentItem.Document.Form, out formNoteId))
                return;

            //From the Notes document item we will get the attachments of all rich fields. 
            //Therfore first check of the rich fields of the form are there in the document.

            Dictionary<string, string> duplicateAttachmentsUnderBODY = new Dictionary<string, string>();
            // Passed by ref to every FixAttachmentExtractingAsSeparateFile call, so this one map
            // gathers the renames from the form note, the document's fields and each subform.
            Dictionary<string, string> renamedAttachments = new Dictionary<string, string>(); 
            // Copies the attachment entries so the loop can assign Document.Attachments[key]
            // without changing the dictionary it enumerates, which would throw
            // InvalidOperationException.
            Dictionary<string, string> attachment = new Dictionary<string, string>();

            // Opens the form's own design note so that attachments held in its $BODY item are
            // added to the rename map.
            NotesDocument bodyDocument = new NotesDocument(_notesDatabase, formNoteId, null, _psi);

            bodyDocument.FixAttachmentExtractingAsSeparateFile(new List<string>()
                { "$BODY" }, ref renamedAttachments);

            // When no rendering form is found, only the form note's $BODY contributes to the map.
            NotesForm form = GetRenderingForm(notesInfoPathDocumentItem.Document);

            if (form != null)
            {
                // A new list is used so that adding subform fields leaves form.RichFields
                // unchanged.
                List<string> formFields = new List<string>(form.RichFields);
                foreach (NotesForm subForm in form.SubForms)
                {
                    formFields.AddRange(subForm.RichFields);
                }

                notesInfoPathDocumentItem.Document.FixAttachmentExtractingAsSeparateFile(formFields, ref renamedAttachments);

                foreach (NotesForm subForm in form.SubForms)
                {
                    NotesDocument bodySubDocument = 
                        new NotesDocument(_notesDatabase, subForm.FormID, null, _psi);

                    bodySubDocument.FixAttachmentExtractingAsSeparateFile(
                        new List<string>() { "$BODY" }, ref renamedAttachments);
                }
            }

            // No renames means every file keeps its extracted name, so no copies are needed.
            if (renamedAttachments == null || renamedAttachments.Count == 0)
                return;

            foreach (KeyValuePair<string, string> attach in notesInfoPathDocumentItem.Document.Attachments)
            {
                attachment.Add(attach.Key, attach.Value);
            }
                   
            foreach (KeyValuePair<string, string> attach in attachment)
            {
                // A stop leaves the attachments handled so far renamed and the rest unchanged.
                if (_psi.StopSignaled)
                    return;

                // A pause blocks on WaitOne until the exporter is resumed, and the loop then
                // continues with this attachment.
                if (_psi.PausedSignaled)
                {
                    base.WaitOne();
                }

                // The file name on disk, not the dictionary key, is what the rename map is looked
                // up by.
                string newAttachmentFileInfoName = Path.GetFileName(attach.Value);

                //Pair with key as actual attachment name and value as new Attachment with which attachmnt is renamed 
                //In case attachments with dulicate names then the corresponding renamed attachement file exist
                //reename with the mapping file name .
                string renameAttachmentName;
                // Set only when the mapped new name is itself also a key in the rename map; a
                // "(n)" suffix is then appended to avoid a clash.
                bool duplicateName = false;

                // There are three cases. A name not in the map keeps its own name. A name that
                // maps to itself also keeps its name. A name that maps to a different name takes
                // that new name.
                if (!renamedAttachments.TryGetValue(newAttachmentFileInfoName, out renameAttachmentName))
                {
                    renameAttachmentName = newAttachmentFileInfoName;
                }
                else if (newAttachmentFileInfoName != renameAttachmentName)
                {
                    if (renamedAttachments.ContainsKey(renameAttachmentName))
                    {
                        duplicateName = true;  
                    }
                }

                // Splits at the last dot: "report.v2.pdf" gives the base "report.v2" and the
                // extension ".pdf"; a name without a dot keeps the whole name as its base and an
                // empty extension.
                int indexOfDot = renameAttachmentName.LastIndexOf(".");
                String extension = "", attachmentFileExt = "";
                string actualAttachmentName = renameAttachmentName;

                if (indexOfDot >= 0)
                {
                    extension = actualAttachmentName.Substring(indexOfDot);
                    actualAttachmentName = actualAttachmentName.Substring(0, indexOfDot);
                   
                }

                // Unchanged names are only reserved, so that later renamed files in this loop will
                // not take them; only names met earlier in the loop are reserved at that point.
                if (renameAttachmentName == newAttachmentFileInfoName)
                {
                    if (!duplicateAttachmentsUnderBODY.ContainsKey(newAttachmentFileInfoName))
                    {
                        duplicateAttachmentsUnderBODY.Add(newAttachmentFileInfoName, newAttachmentFileInfoName);
                    }
                }
                else 
                {
                    // The renamed copy is placed in the same folder as the original file.
                    string fileDirectory = Directory.GetParent(attach.Value).ToString();
                    int attachmentCounter = 1;
                    if (duplicateName)
                    {
                        // The loop condition never changes inside the loop, so only the break ends
                        // it. The counter rises until "base(n)" is not yet reserved; for example,
                        // with "photo(1)" taken, the result is "photo(2)".
                        do
                        {
                            string newAttachmentPath = Path.Combine(fileDirectory, actualAttachmentName);
                            // Check for the attachment path length.
                            if (newAttachmentPath.Length > 246)
                            {
                                // A combined path over 246 characters is cut to 255 minus the
                                // extension length minus 5 characters; with ".pdf", the first 246
                                // characters are kept, and GetFileName then takes the shortened
                                // last segment as the base.
                                newAttachmentPath = newAttachmentPath.Substring(0, 255 - extension.Length - 5);
                            }
                            actualAttachmentName = Path.GetFileName(newAttachmentPath);
                            string dupFileName = actualAttachmentName + "(" + attachmentCounter.ToString() + ")";
                            if (duplicateAttachmentsUnderBODY.ContainsKey(dupFileName))
                            {
                                attachmentCounter++;
                                continue;
                            }
                            actualAttachmentName = dupFileName;
                            break;
                        } while (duplicateName);
                    }

                    attachmentFileExt = actualAttachmentName + extension;
                   
                    // When CreateUniqueName returns a name different from the candidate, the
                    // rename is written to the log at Debug level and added as a Warning entry in
                    // the report.
                    string extAttachmentFileExt = CreateUniqueName(duplicateAttachmentsUnderBODY, attachmentFileExt);
                    if (String.Compare(extAttachmentFileExt, attachmentFileExt) != 0)
                    {
                        string message = string.Format(
                            "Duplicate attachment '{0}' is found in note document '{1}' and renamed it to '{2}'.", 
                            renameAttachmentName, 
                            notesInfoPathDocumentItem.Document.ID, 
                            extAttachmentFileExt + extension);
                        Log.WriteLine(LogLevel.Debug, this, message);
                        ExecutionReport.AddEntry(ExecutionReportEntryType.Warning, message);
                    }
                    
                    // Reserves the final name so that later attachments in this loop cannot take
                    // it.
                    duplicateAttachmentsUnderBODY.Add(extAttachmentFileExt, extAttachmentFileExt);

                    //Rename the file with new name irrespective of duplicate calls
                    string attachmentFileName = Path.Combine(fileDirectory, extAttachmentFileExt);
                    // A name whose full path resolves outside the attachment folder, for example
                    // one containing "..", is not copied, and its Attachments entry keeps the old
                    // path.
                    if (!IsPathInsideFolder(attachmentFileName, fileDirectory))
                    {
                        Log.WriteLine(LogLevel.Warn, this, "Attachment '{0}' of note document '{1}' is not renamed as its name points outside of folder '{2}'.", extAttachmentFileExt, notesInfoPathDocumentItem.Document.ID, fileDirectory);
                        continue;
                    }
                    // The original file stays in place and is copied to the new name; if a file
                    // already exists at the target, it is reused as it is.
                    if (!File.Exists(attachmentFileName))
                    {
                        Log.WriteLine(LogLevel.Debug, LogName, "RenameDuplicateAttachment(): Moving attachment file from '{0}' to '{1}'.", attach.Value, attachmentFileName);
                        File.Copy(attach.Value, attachmentFileName);
                        if (!File.Exists(attachmentFileName))
                        {
                            Log.WriteLine(LogLevel.Debug, LogName, "RenameDuplicateAttachment(): Failed to move file from '{0}' to '{1}'.", attach.Value, attachmentFileName);
                        }
                    }
                    // The document's entry now points at the new name, whether the file was copied
                    // here or already existed.
                    notesInfoPathDocumentItem.Document.Attachments[attach.Key] = attachmentFileName;
                }
            }
            
        }

        /// <summary>
        /// Returns true when filePath resolves inside folder. Both paths are expanded with
        /// GetFullPath, and the folder is given exactly one trailing separator, so "C:\out" does
        /// not match "C:\outer\x". The prefix test is ordinal and ignores case. For example, folder
        /// "C:\out" and file "C:\out\..\x.txt" expand to "C:\out\" and "C:\x.txt", so the result is
        /// false.
        /// </summary>
        private static bool IsPathInsideFolder(string filePath, string folder)
        {
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        #region IEcmXmlStoreExporter members

        /// <summary>
        /// Copies each attachment of the item into destinationBasePath\destinationFolder\Href and
        /// updates each attachment's Title, possibly its Id, and its PhysicalPath, which is
        /// relative to destinationBasePath. A failure with one attachment is reported and the loop
        /// moves on to the next. The method returns true in every case, including after a stop.
        /// </summary>
        public bool DownloadAttachments(Item item, string destinationBasePath, string destinationFolder, bool useRealNames)
        {

            Report("Exporting attachments of item: '{0}'", item.Name);

            //Memic Ecm docs structure
            destinationFolder = Path.Combine(destinationFolder, item.Href);

            // path is the absolute target folder; destinationFolder, which now ends with the Href,
            // stays relative and is used to build PhysicalPath.
            string path = Path.Combine(destinationBasePath, destinationFolder);

            // Built at most once per call, when the first form attachment of a NotesDataItem is
            // met; it stays null for other items.
            Dictionary<string, string> fixedAttachmentsMap = null;
            // Holds the file names already used in this item's folder, so that names are unique
            // within one call.
            var duplicateAttachmentsUnderBODY = new Dictionary<string, string>();
                       
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            foreach (Attachment attachment in item.Attachments)
            {
                if (_psi.StopSignaled)
                    break;

                if (_psi.PausedSignaled)
                {
                    base.WaitOne();
                }

                try
                {
                    bool isFormAttachment;

                    // An Id longer than 8 characters whose first 8 characters differ from the
                    // Href, ignoring case, marks a form attachment. For example, with Href
                    // "0000ABCD", the Id "0000ABCDx1" is the document's own and "0000F00Dx1" is a
                    // form attachment.
                    if (attachment.Id.Length > 8)
                    {
                        isFormAttachment = string.Compare(attachment.Id.Substring(0, 8), item.Href, true) != 0;
                    }
                    else
                    {
                        //This is defensive code to ensure that the default container for attachment is used. So this won't extract 
                        //attachment to destination folder
                        
                        string traceString = string.Format("Not able to identify the default location for attachemnt {0} of Note document {1} ,default location is set to document",  attachment.Title, item.Href);
                        
                        Log.WriteLine(LogLevel.Warn, this, traceString);

                        // A short Id cannot be matched to a note, so the attachment is treated as
                        // the document's own.
                        isFormAttachment = false;
                    }


                    if (isFormAttachment && fixedAttachmentsMap == null && item is NotesDataItem)
                    {
                        NotesDataItem notesDataItem = item as NotesDataItem;
                        NotesForm form = GetRenderingForm(notesDataItem.Document);

                        // Set to an empty map even when no form is found, so the lookup is not
                        // tried again for later attachments.
                        fixedAttachmentsMap = new Dictionary<string, string>();
                        if (form != null)
                        {
                            // Renames from the document's rich fields, the form's $BODY and each
                            // subform's $BODY all go into the one map.
                            notesDataItem.Document.FixAttachmentExtractingAsSeparateFile(
                                form.RichFields, 
                                ref fixedAttachmentsMap);
                            NotesDocument bodyDocument = new NotesDocument(_notesDatabase, form.FormID, null, _psi);

                            bodyDocument.FixAttachmentExtractingAsSeparateFile(
                                new List<string>()
                                    { "$BODY" }, 
                                ref fixedAttachmentsMap);

                            foreach (NotesForm subForm in form.SubForms)
                            {
                                NotesDocument bodySubDocument = 
                                    new NotesDocument(_notesDatabase, subForm.FormID, null, _psi);

                                bodySubDocument.FixAttachmentExtractingAsSeparateFile(
                                    new List<string>()
                                        { "$BODY" }, 
                                    ref fixedAttachmentsMap);
                            }
                        }
                    }

                    string attachmentFileInfoName = attachment.Title;
                    string fixedAttachmentName;

                    //Pair with key as actual attachment name and value as new Attachment with which attachmnt is renamed 
                    //In case attachments with dulicate names then the corresponding renamed attachement file exist
                    //reename with the mapping file name .
                    if (fixedAttachmentsMap != null && 
                        fixedAttachmentsMap.TryGetValue(attachment.Title, out fixedAttachmentName) && 
                        fixedAttachmentName != attachment.Title)
                    {
                        // The attachment takes its remapped name, made unique against names
                        // already used; if the name had to change again, the change is logged and
                        // reported as a warning.
                        attachmentFileInfoName = fixedAttachmentName;
                        string renameAttachmentFileInfoName = CreateUniqueName(duplicateAttachmentsUnderBODY, attachmentFileInfoName);
                        if (String.Compare(renameAttachmentFileInfoName, attachmentFileInfoName) != 0)
                        {
                            string message = string.Format(
                                "Duplicate attachment '{0}' is found in note document '{1}' and renamed it to '{2}'.", 
                                attachmentFileInfoName, 
                                item.Href, 
                                renameAttachmentFileInfoName);
                            Log.WriteLine(LogLevel.Debug, this, message);
                            ExecutionReport.AddEntry(ExecutionReportEntryType.Warning, message);
                        }
                        // The new Title names the target file below.
                        attachment.Title = renameAttachmentFileInfoName;                  
                    }

                    string fileName = string.Empty;
                    string attachmentFullName = string.Empty;


                    // This branch handles long paths. For example, a 200-character folder with a
                    // 70-character title gives 270, which is at least 259, so the name is
                    // shortened.
                    if (path.Length + attachment.Title.Length >= 259)
                    {
                        NotesDataItem notesDataItem = item as NotesDataItem;

                        // The original Title and Id are kept because both are overwritten below,
                        // and the HTML link rewrite and field lookup need the old values.
                        string attachmentName = attachment.Title;
                        string attachmentID = attachment.Id;

                        // A queued duplicate copy is used first. Dequeue removes it, so the next
                        // attachment with the same Id gets the next copy in the queue.
                        if (notesDataItem.Document.DuplicateAttachments != null &&
                            notesDataItem.Document.DuplicateAttachments.ContainsKey(attachment.Id))
                        {
                            DuplicateNotesAttachmentQueue att;
                            if (notesDataItem.Document.DuplicateAttachments.TryGetValue(attachmentID, out att))
                            {
                                if (att != null)
                                {
                                    if (att.Count > 0)
                                    {
                                        NotesAttachment notesAttachment = att.Dequeue();
                                        if (notesAttachment != null)
                                        {
                                            if (!string.IsNullOrEmpty(notesAttachment.Path))
                                            {
                                                attachmentFullName = notesAttachment.Path;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        bool isAttachmentExists = false;

                        if (File.Exists(attachmentFullName))
                        {
                            string realAttachmentFileName = Path.GetFileName(attachmentFullName);

                            string extension = Path.GetExtension(realAttachmentFileName);

                            // Worked example: a 200-character folder and the extension ".docx"
                            // give 260 - (200 + 5 + 4 + 5) = 46 characters for the base, leaving
                            // room for a "(xx)" suffix and 5 more characters.
                            int newAttachmentLength = 260 - (path.Length + (extension.Length + "(xx)".Length + 5));
                            string newAttachment;
                            // A real name longer than the limit is cut to the limit; a name that
                            // already fits is replaced by the Href followed by a new GUID.
                            if (realAttachmentFileName.Length > newAttachmentLength)
                            {
                                newAttachment = realAttachmentFileName.Substring(0, newAttachmentLength);
                            }
                            else
                            {
                                newAttachment = item.Href + System.Guid.NewGuid().ToString();
                                string traceString = string.Format(
                                    "Not able to format name of duplicate attachment '{0}' and is renamed to '{1}'.",
                                    realAttachmentFileName, newAttachment);
                                Log.WriteLine(LogLevel.Debug, this, traceString);
                            }

                            int count = 1;
                            string tmpNA = newAttachment;

                            // Tries the base name, then base(1), base(2) and so on up to base(99).
                            // The first free candidate is taken and reserved; for example, with
                            // "report" taken, "report(1)" is chosen.
                            do
                            {
                                if (duplicateAttachmentsUnderBODY.ContainsKey(tmpNA))
                                {
                                    tmpNA = newAttachment + "(" + count.ToString() + ")";
                                    count++;
                                }
                                else
                                {
                                    newAttachment = tmpNA;
                                    duplicateAttachmentsUnderBODY.Add(newAttachment, newAttachment);
                                    break;
                                }
                            } while (count <= 99);

                            // If all 99 suffixes were taken, the last candidate is reserved here
                            // as well; when the loop ended at a break, the name is already present
                            // and nothing changes.
                            if (!duplicateAttachmentsUnderBODY.ContainsKey(tmpNA))
                            {
                                duplicateAttachmentsUnderBODY.Add(tmpNA, tmpNA);
                            }

                            string destinationPath = GetNewAttachmentName(Path.Combine(path, newAttachment), extension, false);
                            
                            // Id and Title both become the shortened name with its extension, so
                            // later lookups and the link rewrite use the new name.
                            attachment.Id = newAttachment + extension;
                            attachment.Title = newAttachment + extension;
                            fileName = Path.Combine(path, destinationPath);
                            isAttachmentExists = true;
                        }


                        if (!isAttachmentExists)
                        {
                            string extension = Path.GetExtension(attachment.Title);
                            // With no duplicate copy on disk, the title itself is cut. For
                            // example, a 220-character folder with ".pdf" keeps 260 - (220 + 4 + 4
                            // + 5) = 27 characters.
                            string newAttachment = attachment.Title.Substring(0, 260 - (path.Length + extension.Length + "(xx)".Length + 5));
                            int count = 1;

                            string tmpNA = newAttachment;
                          
                            do
                            {
                                if (duplicateAttachmentsUnderBODY.ContainsKey(tmpNA))
                                {
                                    tmpNA = newAttachment + "(" + count.ToString() + ")";
                                    count++;
                                }
                                else
                                {
                                    newAttachment = tmpNA;
                                    duplicateAttachmentsUnderBODY.Add(newAttachment, newAttachment);
                                    break;
                                }
                            } while (count <= 99);

                            if (!duplicateAttachmentsUnderBODY.ContainsKey(tmpNA))
                            {
                                duplicateAttachmentsUnderBODY.Add(tmpNA, tmpNA);
                            }

                            // The source is looked up by the original Id, before Id is overwritten
                            // just below; this order is required for the lookup to find the entry.
                            attachmentFullName = _allDocumentsInView[item.Href].Attachments[attachment.Id];
                            string destinationPath = GetNewAttachmentName(Path.Combine(path, newAttachment), extension, false);


                            attachment.Id = newAttachment + extension;
                            attachment.Title = newAttachment + extension;

                            fileName = Path.Combine(path, destinationPath);
                        }

                        // For the document's own attachments, the link to the file in the field's
                        // HTML is rewritten. The field name is found by the original Id; if none
                        // is found, fieldName stays null and the property name becomes ".Html".
                        if (!isFormAttachment)
                        {
                            string fieldName;
                            notesDataItem.AttachmentToFieldName.TryGetValue(attachmentID, out fieldName);
                            PropertyValuePair purposeForExportingImageProperty = item.GetPropertyValuePair(fieldName + ".Html");
                            if (purposeForExportingImageProperty != null)
                            {
                                string htmlField = (string)purposeForExportingImageProperty.Value;
                                XmlDocument document = new XmlDocument();
                                // The field's HTML is parsed as XML, so it must be well-formed; if
                                // it is not, the exception goes to the outer catch and is reported
                                // for this attachment.
                                document.LoadXml(htmlField);

                                XmlNodeList aNodeList = document.SelectNodes("//a");

                                foreach (XmlNode aNode in aNodeList)
                                {
                                    // Only the first <a> whose href ends with the old name is
                                    // changed: its href gets the new Title, its inner img gets the
                                    // new Id as alt text, and the property's value is replaced
                                    // with the edited XML.
                                    if (aNode.Attributes["href"].Value == "{#LIST:URL}/Attachments/{#ITEM:ID}/" + attachmentName)
                                    {
                                        aNode.Attributes["href"].Value = "{#LIST:URL}/Attachments/{#ITEM:ID}/" + attachment.Title;
                                        aNode.SelectSingleNode("./img").Attributes["alt"].Value = attachment.Id;
                                        purposeForExportingImageProperty.Value = document.InnerXml;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // This branch handles normal-length names. The name is reserved, and the
                        // target is the folder combined with the current Title.
                        if (!duplicateAttachmentsUnderBODY.ContainsKey(attachmentFileInfoName))
                        {
                            duplicateAttachmentsUnderBODY.Add(attachmentFileInfoName, attachmentFileInfoName);
                        }

                        fileName = Path.Combine(path, attachment.Title);
                        string attachmentId = attachment.Id;

                        NotesDataItem notesDataItem = item as NotesDataItem;
                        bool isAttachmentExists = false;

                        // A queued duplicate copy whose file exists takes a name built by
                        // GetNewAttachmentName from its own base name and extension in the target
                        // folder, and Title follows that name.
                        if (notesDataItem.Document.DuplicateAttachments != null &&
                            notesDataItem.Document.DuplicateAttachments.ContainsKey(attachment.Id))
                        {
                            DuplicateNotesAttachmentQueue att;
                            if (notesDataItem.Document.DuplicateAttachments.TryGetValue(attachmentId, out att))
                            {
                                if (att != null)
                                {
                                    if (att.Count > 0)
                                    {
                                        NotesAttachment notesAttachment = att.Dequeue();
                                        if (notesAttachment != null)
                                        {

                                            if (!string.IsNullOrEmpty(notesAttachment.Path))
                                            {
                                                attachmentFullName = notesAttachment.Path;
                                                if (File.Exists(attachmentFullName))
                                                {
                                                    string realAttachmentFileName =
                                                        Path.GetFileName(GetNewAttachmentName(Path.Combine(path, Path.GetFileNameWithoutExtension(notesAttachment.Path)), Path.GetExtension(notesAttachment.Path), false));

                                                    fileName = Path.Combine(path, realAttachmentFileName);
                                                    attachment.Title = realAttachmentFileName;
                                                    isAttachmentExists = true;
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }

                        // Otherwise the source is found by Id in the view's attachments, falling
                        // back to its HTML image attachments. If the Id is in neither, that
                        // indexer throws and the outer catch reports the error.
                        if (!isAttachmentExists &&
                            !_allDocumentsInView[item.Href].Attachments.TryGetValue(attachment.Id, out attachmentFullName))
                        {
                            attachmentFullName = _allDocumentsInView[item.Href].HtmlImageAttachments[attachment.Id];
                        }
                    }

                    // A target that resolves outside the item folder is reported and skipped, so
                    // no file is written for it.
                    if (!IsPathInsideFolder(fileName, path))
                    {
                        ReportError("Failed to export attachment '{0}' of item '{1}' ID: '{2}'. The attachment name points outside of folder '{3}'.", attachment.Title, item.Name, item.Href, path);
                        continue;
                    }

                    try
                    {
                        // A form attachment is copied only when the target does not exist yet. The
                        // document's own attachments are always copied; File.Copy throws if the
                        // target exists, and that error is reported by the outer catch.
                        if (isFormAttachment)
                        {
                            if(!File.Exists(fileName))
                            {
                                Log.WriteLine(LogLevel.Debug, LogName,
                                    "DownloadAttachments():isFormAttachment=true: Moving attachment file from '{0}' to '{1}'.",
                                    attachmentFullName, fileName);
                                File.Copy(attachmentFullName, fileName);
                                if (!File.Exists(fileName))
                                {
                                    Log.WriteLine(LogLevel.Debug, LogName, "DownloadAttachments():isFormAttachment=true: Failed to move file from '{0}' to '{1}'.", attachmentFullName, fileName);
                                }
                            }

                            // PhysicalPath is relative: the destination folder (which includes the
                            // Href) combined with the final Title.
                            attachment.PhysicalPath = Path.Combine(destinationFolder, attachment.Title);
                        }
                        else
                        {
                            Log.WriteLine(LogLevel.Debug, LogName, "DownloadAttachments(): Moving attachment file from '{0}' to '{1}'.", attachmentFullName, fileName);
                            File.Copy(attachmentFullName, fileName);
                            if (!File.Exists(fileName))
                            {
                                Log.WriteLine(LogLevel.Debug, LogName, "DownloadAttachments(): Failed to move file from '{0}' to '{1}'.", attachmentFullName, fileName);
                            }
                            attachment.PhysicalPath = Path.Combine(destinationFolder, attachment.Title);
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        // Detect failed extraction and proceed to the document extraction

                        string fileNameWithTxtExtension = Path.ChangeExtension(fileName, ".txt");
                        // When the source file is missing, the document's own attachment falls
                        // back to a ".txt" file next to the expected source; for example,
                        // "C:\tmp\a.doc" becomes "C:\tmp\a.txt", and it is copied to the target
                        // with its extension changed the same way.
                        string attachmentNameWithTxtExtension = Path.ChangeExtension(attachmentFullName, ".txt");

                        // A form attachment instead retries the same copy, which throws again if
                        // the source is still missing; the outer catch then reports it.
                        if (isFormAttachment)
                        {
                            if (!File.Exists(fileName))
                            {
                                File.Copy(attachmentFullName, fileName);
                                if (!File.Exists(fileName))
                                {
                                    Log.WriteLine(LogLevel.Debug, LogName, "DownloadAttachments(): catch: Failed to move file from '{0}' to '{1}'.", attachmentFullName, fileName);
                                }
                            }
                        }
                        else
                        {
                            File.Copy(attachmentNameWithTxtExtension, fileNameWithTxtExtension);
                            if (!File.Exists(fileNameWithTxtExtension))
                            {
                                Log.WriteLine(LogLevel.Debug, LogName, "DownloadAttachments(): catch: Failed to move file from '{0}' to '{1}'.", attachmentNameWithTxtExtension, fileNameWithTxtExtension);
                            }
                        }

                        // PhysicalPath names the ".txt" target file in both cases.
                        attachment.PhysicalPath = Path.Combine(destinationFolder, Path.GetFileName(fileNameWithTxtExtension));
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure is reported with the attachment's current Title, which may
                    // already be the renamed one, and the loop continues with the next attachment.
                    ReportError(ex, "Failed to export attachment '{0}' of item '{1}' ID: '{2}'.", attachment.Title, item.Name, item.Href);
                }
            }

            // Failures are reported per attachment, so the return value does not show whether any
            // copy succeeded.
            return true;
        }

        #endregion

        #region IVersionDevice Members

        public string Name
        {
            // A fixed display name for this exporter.
            get { return "Lotus Notes"; }
        }

        public string Version
        {
            get
            {
                // A null or empty stored value makes the property return "2.5" until a value is
                // set.
                if (string.IsNullOrEmpty(_version))
                    return "2.5";
                return _version;
            }
            set { _version = value; }
        }

        public string[] RunningApps
        {
            get
            {
                List<string> result = new List<string>();

                // The list holds one entry when the process check finds the Notes process, and is
                // empty otherwise.
                if (Process.CheckProcesses(LotusNotesProcess))
                {
                    result.Add(LotusNotesProcessName);
                }

                return result.ToArray();
            }
        }

        public bool AppsRunning
        {
            get
            {
                // Returns false whatever RunningApps finds.
                return false;
            }
        }

        public string TypePropertyName
        {
            get
            {
                // Items are typed by their Notes "Form" value.
                return "Form";
            }
        }

        #endregion

        #region IExporter Members

        /// <summary>
        /// Each of these capability flags returns a fixed value. The only ones that return true are
        /// the STA thread requirement, full export and unique version comments.
        /// </summary>
        public bool SupportsRemoteAccess
        {
            get { return false; }
        }

        public bool RequiresAuthentication
        {
            get { return false; }
        }

        public bool RequiresOpenAuthentication
        {
            get { return false; }
        }

        public bool RequiresStaThreadModelExport
        {
            // Export must run on a single-threaded apartment thread.
            get { return true; }
        }

        public bool SupportLiteExport
        {
            get { return false; }
        }

        public bool SupportFullExport
        {
            get { return true; }
        }

        public bool SupportsCounting
        {
            get { return false; }
        }

        public bool SupportsThreads
        {
            get { return false; }
        }

        public bool HasUniqueVersionComments
        {
            get { return true; }
        }

        #endregion

        #region Access Control Methods

        /// <summary>
        /// Fills the permission and role tables that GetPermissions and GetRoles read, so it must
        /// run before either is called. Each of the nine permissions gets its own single bit, from
        /// 1 through 256. Six access levels each map to an array of these permissions, and one role
        /// is created per level.
        /// </summary>
        private void InitAccessControlData()
        {
            PermissionCreateDocuments = new Permission("CreateDocuments", "Create Documents", "Create Documents", 1UL);
            PermissionDeleteDocuments = new Permission("DeleteDocuments", "Delete Documents", "Delete Documents", 2UL);
            PermissionCreatePrivateAgents = new Permission("CreatePrivateAgents", "Create Private Agents", "Create Private Agents", 4UL);
            PermissionCreatePersonalFoldersViews = new Permission("CreatePersonalFoldersViews", "Create Personal Folders/Views", "Create Personal Folders/Views", 8UL);
            PermissionCreateSharedFoldersViews = new Permission("CreateSharedFoldersViews", "Create Shared Folders/Views", "Create Shared Folders/Views", 16UL);
            PermissionCreateLotusScriptJavaAgents = new Permission("CreateLotusScriptJavaAgents", "Create LotusScript/Java Agents", "Create LotusScript/Java Agents", 32UL);
            PermissionReadPublicDocuments = new Permission("ReadPublicDocuments", "Read Public Documents", "Read Public Documents", 64UL);
            PermissionWritePublicDocuments = new Permission("WritePublicDocuments", "Write Public Documents", "Write Public Documents", 128UL);
            PermissionReplicateOrCopyDocuments = new Permission("ReplicateOrCopyDocuments", "Replicate Or Copy Documents", "Replicate Or Copy Documents", 256UL);

            _permissionLevel = new Dictionary<LotusNotesPermission, Permission[]>();

            // NoAccess maps to an empty array, so its role carries no permissions.
            _permissionLevel[LotusNotesPermission.NoAccess] = new Permission[0];

            // The Reader level lists reading public documents, writing public documents, and
            // replicating or copying documents.
            _permissionLevel[LotusNotesPermission.Reader] =
                new Permission[]
                    {
                        PermissionReadPublicDocuments,
                        PermissionWritePublicDocuments,
                        PermissionReplicateOrCopyDocuments
                    };

            // Editor adds CreateDocuments to the Reader set.
            _permissionLevel[LotusNotesPermission.Editor] =
                new Permission[]
                    {
                        PermissionCreateDocuments,
                        PermissionReadPublicDocuments,
                        PermissionWritePublicDocuments,
                        PermissionReplicateOrCopyDocuments
                    };

            // Designer adds the private-agent permission and both personal and shared folder/view
            // permissions to the Editor set.
            _permissionLevel[LotusNotesPermission.Designer] =
                new Permission[]
                    { 
                        PermissionCreateDocuments, 
                        PermissionReadPublicDocuments, 
                        PermissionWritePublicDocuments, 
                        PermissionReplicateOrCopyDocuments,
                        PermissionCreatePrivateAgents,
                        PermissionCreatePersonalFoldersViews,
                        PermissionCreateSharedFoldersViews
                    };

            // Manager adds the LotusScript/Java agent permission to the Designer set.
            _permissionLevel[LotusNotesPermission.Manager] =
                new Permission[]
                    { 
                        PermissionCreateDocuments, 
                        PermissionReadPublicDocuments, 
                        PermissionWritePublicDocuments, 
                        PermissionReplicateOrCopyDocuments,
                        PermissionCreatePrivateAgents,
                        PermissionCreatePersonalFoldersViews,
                        PermissionCreateSharedFoldersViews,
                        PermissionCreateLotusScriptJavaAgents
                    };

            // Highest is the only level that includes DeleteDocuments, and it holds all nine
            // permissions.
            _permissionLevel[LotusNotesPermission.Highest] =
                new Permission[]
                    { 
                        PermissionCreateDocuments, 
                        PermissionDeleteDocuments,
                        PermissionReadPublicDocuments, 
                        PermissionWritePublicDocuments, 
                        PermissionReplicateOrCopyDocuments,
                        PermissionCreatePrivateAgents,
                        PermissionCreatePersonalFoldersViews,
                        PermissionCreateSharedFoldersViews,
                        PermissionCreateLotusScriptJavaAgents
                    };

            // Each role uses its level name three times and shares the level's array. The list
            // order differs from the level order, and GetRoles returns roles in this list order.
            _hardcodedNotesRoles = new List<Role>()
                                       {
                                           new Role("No Access", "No Access", "No Access",
                                                    _permissionLevel[LotusNotesPermission.NoAccess]),
                                           new Role("Reader", "Reader", "Reader",
                                                    _permissionLevel[LotusNotesPermission.Reader]),
                                           new Role("Manager", "Manager", "Manager",
                                                    _permissionLevel[LotusNotesPermission.Manager]),
                                           new Role("Highest", "Highest", "Highest",
                                                    _permissionLevel[LotusNotesPermission.Highest]),
                                           new Role("Editor", "Editor", "Editor",
                                                    _permissionLevel[LotusNotesPermission.Editor]),
                                           new Role("Designer", "Designer", "Designer",
                                                    _permissionLevel[LotusNotesPermission.Designer])
                                       };
        }

        public Permission[] GetPermissions()
        {
            // Returns the stored Highest array itself, so every caller gets the same instance
            // holding all nine permissions.
            return _permissionLevel[LotusNotesPermission.Highest];
        }

        public Role[] GetRoles()
        {
            // ToArray gives each caller a new array, although the Role objects in it are shared.
            return _hardcodedNotesRoles.ToArray();
        }

        #endregion
        #endregion
    }
}
