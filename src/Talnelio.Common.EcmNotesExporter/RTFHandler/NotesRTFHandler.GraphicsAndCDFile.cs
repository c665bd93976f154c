/*
 * Turns rich-text records for colors, bitmaps, images, hotspots and stored CD files into elements
 * of the WordML document model held in _doc. Image data builds up across several calls in the
 * shared _persistentImage: a header record sizes or resets it, later segment and table records
 * feed it, and once it is complete it is saved and added to a run. Hotspot records either resolve
 * an attachment's file on disk, renaming duplicates and re-keying _attachments, or run a popup
 * formula into a text run, or add a hyperlink. A storage link reads a local file through the
 * NSFDUMP helpers, which share the _offset file position to walk its segment table and CD records
 * and pass each record to CompositeAction. The image handlers rely on the header record arriving
 * before its segment and table records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.ExecutionReport;
using Color = System.Drawing.Color;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;
using Talnelio.Common.EcmNotesExporter.RTFHandler.WordML;


namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    /// <summary>
    /// This class is responsible for reading a Notes document's field 
    /// and transforming its RTF content to the WordML format
    /// </summary>
    public partial class NotesRTFHandler
    {
        #region RTF Handlers

        /// <summary>
        /// Applies a CDCOLOR record to the last element of the current paragraph. On a Run, the
        /// first record sets the foreground and the next one sets the background; once both flags
        /// are set, further records leave the run unchanged. On a Link, the color goes to the
        /// link's first child run and defaults to blue (0,0,255). Nothing happens when there is no
        /// paragraph or the paragraph is empty.
        /// </summary>
        private unsafe void HandleColor(IntPtr recordPtr)
        {
            CDCOLOR* colorRecord = (CDCOLOR*)recordPtr.ToPointer();
            CDCOLOR cdColor = *colorRecord;
            // Stays an empty Color when the record carries flag 0x08; the branches below then
            // substitute black text, a white background or blue link text.
            Color color = new Color();

            //0 + 0 + 0 + cdColor_TRANSPARENT_FOREGROUND == 8 then text doesn't have a color
            if ((cdColor.Color.Flags & 0x08) != 0x08)
            {
                color = Helper.GetColor(ref cdColor.Color);
            }

            if (_doc.CurrentParagraph != null && _doc.CurrentParagraph.Elements.Count > 0)
            {
                Element elm = _doc.CurrentParagraph.Elements[_doc.CurrentParagraph.Elements.Count - 1];
                if (elm is Run)
                {
                    // Example: a paragraph's run gets a first record that sets Font.Color, and a
                    // second record that sets Font.BackColor. The flag tests below run after
                    // either assignment, so they can overwrite BackColor even on the record that
                    // only set the foreground.
                    if (!_isForegroundColorFetched || !_isBackgroundColorFetched)
                    {
                        if (!_isForegroundColorFetched)
                        {
                            ((Run)elm).Font.Color = color.IsEmpty ? Color.FromArgb(0, 0, 0) : color;
                            _isForegroundColorFetched = true;
                        }
                        else if (!_isBackgroundColorFetched)
                        {
                            ((Run)elm).Font.BackColor = color.IsEmpty ? Color.FromArgb(255, 255, 255) : color;
                            _isBackgroundColorFetched = true;
                        }

                        //to handle notes specific colors.
                        if ((cdColor.Color.Flags & 0x8000) == 0x8000)
                        {
                            ((Run)elm).Font.BackColor = Color.FromArgb(255, 255, 204);
                            return;
                        }

                        // The flags are tested from 0x8000 downward and each match returns, so
                        // only the highest flag that is set decides. For example, flags 0xC000
                        // give 255,255,204.
                        if ((cdColor.Color.Flags & 0x4000) == 0x4000)
                        {
                            ((Run)elm).Font.BackColor = Color.FromArgb(226, 180, 203);
                            return;
                        }

                        if ((cdColor.Color.Flags & 0x2000) == 0x2000)
                        {
                            ((Run)elm).Font.BackColor = Color.FromArgb(198, 217, 241);
                            return;
                        }
                    }
                }
                else if (elm is Link && ((Link)elm).Elements.Count > 0)
                {
                    ((Run)((Link)elm).Elements[0]).Font.Color = color.IsEmpty ? Color.FromArgb(0, 0, 255) : color;
                }
            }
        }

        /// <summary>
        /// Sets the current table cell's background. The record is ignored when there is no table
        /// or cell, or when flag 0x08 is set, so the cell keeps whatever background it already had.
        /// </summary>
        private unsafe void HandleCellColor(IntPtr recordPtr)
        {
            CDCOLOR cdColor = *(CDCOLOR*)recordPtr.ToPointer();
            if (_doc.CurrentTable != null && _doc.CurrentTable.CurrentCell != null && (cdColor.Color.Flags & 0x08) != 0x08)
            {
                _doc.CurrentTable.CurrentCell.Background = Helper.GetColor(ref cdColor.Color);
            }
        }

        /// <summary>
        /// Starts a bitmap image in _persistentImage and passes the header to the converter through
        /// the shared HBitmapContext. A destination size already stored by HandleGraphic takes
        /// precedence over the header's pixel size. Zero color or pattern counts mark that table as
        /// done so IsBitmapReady does not wait for a table that will never arrive.
        /// </summary>
        private unsafe void HandleBitmapHeader(IntPtr recordPtr, uint recordLength)
        {
            CDBITMAPHEADER* bitmapHeader = (CDBITMAPHEADER*)recordPtr.ToPointer();
            CDBITMAPHEADER cdBitmapHeader = *bitmapHeader;

            // Clears the error flag so that a failure on an earlier image does not make the
            // segment and table handlers skip this one.
            _persistentImage.ImageHasError = false;

            // Partial data is discarded only while _storageType is false. Once HandleStorageLink
            // has set it, bytes already read are kept, and nothing in this file clears the flag
            // again.
            if(!_storageType && _persistentImage.BytesRead != 0) //flush any previous data
            {
                _persistentImage.Reset();
            }

            // VisualWidth of zero means no graphic record supplied a destination size, so the
            // pixel width is converted to EMU instead.
            if(_persistentImage.VisualWidth == 0)
            {
                _persistentImage.Width = ImageSizeConvertor.PixelToEmu((cdBitmapHeader.Width));
            }
            else
            {
                _persistentImage.Width = _persistentImage.VisualWidth;
            }

            if (_persistentImage.VisualHeight == 0)
            {
                _persistentImage.Height = ImageSizeConvertor.PixelToEmu((cdBitmapHeader.Height));
            }
            else
            {
                _persistentImage.Height = _persistentImage.VisualHeight;
            }

            // Bitmaps are always emitted as GIF through ConvertBitmapToGIF, whatever their source
            // format.
            _persistentImage.ImageType = ImageType.GIF;
            _persistentImage.SegmentCount = cdBitmapHeader.SegmentCount;

            if(cdBitmapHeader.ColorCount == 0)
            {
                _persistentImage.ColorTableProcessed = true;
            }

            if (cdBitmapHeader.PatternCount == 0)
            {
                _persistentImage.PatternTableProcessed = true;
            }

            // A header that declares zero segments is not passed to the converter, so
            // HBitmapContext is not updated for it here.
            if (_persistentImage.SegmentCount > 0)
            {
                ushort retValue = NotesApi.ConvertNotesBitmapRead(ref _persistentImage.HBitmapContext, (ushort)SIG_TYPE._CDBITMAPHEADER, recordPtr, recordLength);
                if (retValue != (ushort)STATUS.NOERROR)
                {
                    WriteImageExtractionFailureLog(retValue);
                }
            }
        }

        /// <summary>
        /// Feeds one bitmap segment to the converter. Once ImageHasError is set, segments are
        /// skipped until a bitmap or image header clears the flag. Readiness is checked after each
        /// segment, and the same check runs in the table handlers, so conversion happens on
        /// whichever of segment, color table or pattern table arrives last.
        /// </summary>
        private void HandleBitmapSegment(IntPtr recordPtr, uint recordLength)
        {
            if(_persistentImage.ImageHasError)
            {
                return;
            }

            ushort retValue = NotesApi.ConvertNotesBitmapRead(ref _persistentImage.HBitmapContext, (ushort)SIG_TYPE._CDBITMAPSEGMENT, recordPtr, recordLength);
            if(retValue != (ushort)STATUS.NOERROR)
            {
                WriteImageExtractionFailureLog(retValue);
                return;
            }

            if(_persistentImage.IsBitmapReady(CheckLocation.BITMAPSEGMENT))
            {
                ConvertBitmapToGIF();
            }
        }

        /// <summary>
        /// Feeds the color table to the converter. ColorTableProcessed is set before the readiness
        /// check so that IsBitmapReady sees the table as done.
        /// </summary>
        private void HandleColorTable(IntPtr recordPtr, uint recordLength)
        {
            if(_persistentImage.ImageHasError)
            {
                return;
            }

            ushort retValue = NotesApi.ConvertNotesBitmapRead(ref _persistentImage.HBitmapContext, (ushort)SIG_TYPE._CDBITMAPCOLORTABLE, recordPtr, recordLength);
            if (retValue != (ushort)STATUS.NOERROR)
            {
                WriteImageExtractionFailureLog(retValue);
                return;
            }

            _persistentImage.ColorTableProcessed = true;
            if (_persistentImage.IsBitmapReady(CheckLocation.COLORTABLE))
            {
                ConvertBitmapToGIF();
            }
        }

        /// <summary>
        /// Same flow as HandleColorTable, for the pattern table and PatternTableProcessed.
        /// </summary>
        private void HandlePatternTable(IntPtr recordPtr, uint recordLength)
        {
            if(_persistentImage.ImageHasError)
            {
                return;
            }

            ushort retValue = NotesApi.ConvertNotesBitmapRead(ref _persistentImage.HBitmapContext, (ushort)SIG_TYPE._CDBITMAPPATTERNTABLE, recordPtr, recordLength);
            if (retValue != (ushort)STATUS.NOERROR)
            {
                WriteImageExtractionFailureLog(retValue);
                return;
            }

            _persistentImage.PatternTableProcessed = true;
            if (_persistentImage.IsBitmapReady(CheckLocation.PATTERNTABLE))
            {
                ConvertBitmapToGIF();
            }
        }


        /// <summary>
        /// Stores the graphic's destination size, converted from twips to EMU, as VisualWidth and
        /// VisualHeight. The next bitmap or image header uses these in place of its own pixel size.
        /// </summary>
        private unsafe void HandleGraphic(IntPtr recordPtr)
        {
            CDGRAPHIC* graphicRecord = (CDGRAPHIC*)recordPtr.ToPointer();
            CDGRAPHIC cdGraphic = *graphicRecord;

            _persistentImage.VisualWidth = ImageSizeConvertor.TwipsToEmu(cdGraphic.DestSize.width);
            _persistentImage.VisualHeight = ImageSizeConvertor.TwipsToEmu(cdGraphic.DestSize.height);
        }

        /// <summary>
        /// Handles three hotspot kinds: a file attachment (FILE or Type10), a popup carrying the
        /// formula run flag, and a hotlink with flag 0x1000. _hotSpotBegin is set for every kind,
        /// including those that match no branch.
        /// </summary>
        private unsafe void HandleHotSpotBegin(IntPtr recordPtr)
        {
            CDHOTSPOTBEGIN* recordPointer = (CDHOTSPOTBEGIN*)recordPtr.ToPointer();
            CDHOTSPOTBEGIN record = *recordPointer;
            _hotSpotBegin = true;

            if ((record.Type == HotSpotRecType.HOTSPOTREC_TYPE_FILE) || (record.Type == HotSpotRecType.HOTSPOTREC_TYPE_Type10))
            {
                //hotspot Type10 is equivalent to HOTSPOTREC_TYPE_FILE this was introduced in cysthia release
                string value = NotesUtils.OSTranslate((byte*)recordPointer + NotesApi.ODSLength(SIG_TYPE._CDHOTSPOTBEGIN), record.DataLength);

                // value holds null-separated names read from DataLength bytes that follow the
                // fixed part of the record. When it is empty, a failure is logged and no
                // attachment state changes.
                if (string.IsNullOrEmpty(value))
                {
                    WriteLog(LogLevel.Err, ExecutionReportEntryType.Failure, DisplayType.LogAndDisplay, null, string.Format("Failed to read attachment from field '{0}' of  Note Id '{1}'  Please check that the attached file exists and can be opened using Notes client.", _currentFieldName, Convert.ToUInt32(_noteId).ToString("X8")));
                    return;
                }

                // Example: value "a.doc\0b.doc\0" has length 12. displayFileName is "a.doc", and
                // nfsFileName starts at index 6 with length 12-5-2=5, giving "b.doc". When the
                // first null sits at index 0 or 1, nfsFileName is null.
                string displayFileName = value.Substring(0, value.IndexOf('\0'));
                string nfsFileName = value.IndexOf('\0') > 1 ? value.Substring(value.IndexOf('\0') + 1, value.Length - displayFileName.Length - 2) : null;
                displayFileName = NotesUtils.GetValidFileName(displayFileName);
                nfsFileName = NotesUtils.GetValidFileName(nfsFileName);
                // Key format is the note id as eight hex digits, an underscore and the display
                // name. For example, note id 0x1F2 with "a.doc" gives "000001F2_a.doc".
                string attachmentName = Convert.ToUInt32(_noteId).ToString("X8") + "_" + displayFileName;

                // The first field that references an attachment keeps the mapping. Later
                // references to the same key are only logged at debug level.
                if (_extractAsDataItem)
                {
                    if (!_attachmentToFieldName.ContainsKey(attachmentName))
                    {
                        _attachmentToFieldName[attachmentName] = _currentFieldName;
                    }
                    else
                    {
                        Log.WriteLine(LogLevel.Debug, "LotusNotes", "HandleHotSpotBegin(): Duplicate attachment: {0} in field: {1} of note: {2}", attachmentName, _currentFieldName, _noteId);
                    }
                }

                // added the below condition in order to handle duplicate file names. 
                if (((_embedAttachments && _extractAsDataItem) || _extractAsInfoPath) && !_isInfoPathFormTemplate)
                {
                    // A rename happens when the second name was already recorded for this note or
                    // differs from the display name. Otherwise the name is only recorded, so a
                    // later attachment with the same name is treated as a duplicate.
                    if (_attachmentDisplayNames.Contains(nfsFileName) || nfsFileName != displayFileName)
                    {
                        try
                        {
                            //if any one of the dicitionary it contains the key
                            if (_duplicateAttachments == null || !_duplicateAttachments.ContainsKey(attachmentName))
                            {
                                // Looks up the extracted file by key. A missing key throws
                                // KeyNotFoundException, which the catch below turns into an
                                // execution report failure. Keys listed in _duplicateAttachments
                                // skip renaming entirely.
                                string attachmentPath = _attachments[attachmentName];
                                var fileInfo = new FileInfo(attachmentPath);
                                int numberOfAppendsForDuplicate = 1;
                                string attachmentNameWithExt = "";
                                string appendedName = "";
                                string directoryName = fileInfo.Directory.ToString();

                                if (_duplicateDisplayNameCount.ContainsKey(nfsFileName))
                                {
                                    // The counter is kept per name, so the first rename of "b.doc"
                                    // gets (1), the second gets (2), and so on.
                                    numberOfAppendsForDuplicate = _duplicateDisplayNameCount[nfsFileName] + 1;
                                }
                                _duplicateDisplayNameCount[nfsFileName] = numberOfAppendsForDuplicate;

                                attachmentNameWithExt = nfsFileName.Substring(0, nfsFileName.Length - Path.GetExtension(nfsFileName).Length);
                                appendedName = Path.Combine(directoryName, attachmentNameWithExt);
                                // Long paths are cut to leave room for the suffix. Example: with
                                // extension ".pdf", a path over 246 characters is cut to
                                // 255-4-5=246 characters; adding "(1)" and ".pdf" gives 253.
                                if (appendedName.Length > 246)
                                {
                                    appendedName = appendedName.Substring(0, 255 - Path.GetExtension(nfsFileName).Length - 5);
                                }
                                attachmentNameWithExt = Path.GetFileName(appendedName);
                                // Example: name "b.doc" with count 2 becomes "b(2).doc" in the
                                // directory of the current file.
                                attachmentNameWithExt = attachmentNameWithExt + "(" + numberOfAppendsForDuplicate + ")" + Path.GetExtension(nfsFileName);
                                appendedName = Path.Combine(directoryName, attachmentNameWithExt);

                                // Moves the file only when the target name is free. Otherwise
                                // _attachments keeps the old path, yet the new name is still
                                // recorded and reported below.
                                if (!File.Exists(appendedName))
                                {
                                    _attachments[attachmentName] = appendedName;
                                    Log.WriteLine(LogLevel.Debug, "LotusNotes", "HandleHotSpotBegin(): Moving attachment file from '{0}' to '{1}'.", attachmentPath, appendedName);
                                    File.Move(attachmentPath, appendedName);

                                    if (!File.Exists(appendedName))
                                    {
                                        Log.WriteLine(LogLevel.Debug, "LotusNotes", "HandleHotSpotBegin(): Failed to move attachment file from '{0}' to '{1}'.", attachmentPath, appendedName);
                                    }
                                }

                                // Recording the new name makes any later attachment with this name
                                // count as a duplicate too.
                                _attachmentDisplayNames.Add(attachmentNameWithExt);

                                WriteLog(LogLevel.Debug, ExecutionReportEntryType.Failure, DisplayType.LogAndDisplay, null, string.Format("Duplicate attachment '{0}' is found in note document '{1}' and renamed it to '{2}'.", nfsFileName, Convert.ToUInt32(_noteId).ToString("X8"), attachmentNameWithExt));

                            }
                        }
                        catch (Exception displayEx)
                        {
                            // Errors from the lookup, the path handling or the move do not stop
                            // the hotspot; they are logged and added to the execution report.
                            Log.WriteLine(LogLevel.Debug, this, "Failed to rename duplicate attachment names", displayEx);
                            _executionReport.AddEntry(ExecutionReportEntryType.Failure, string.Format("Failed to rename duplicate attachment '{0}' of note document '{1}'.", nfsFileName, Convert.ToUInt32(_noteId).ToString("X8")));
                        }
                    }
                    else
                    {
                        _attachmentDisplayNames.Add(nfsFileName);
                    }
                }

                // IsOLEAttachment is false from here on, so the embedding conditions below reduce
                // to _embedAttachments.
                _persistentImage.EmbeddedObjectInternalName = attachmentName;
                _persistentImage.EmbeddedObjectDisplayName = value.Substring(displayFileName.Length + 1, value.Length - displayFileName.Length - 2);
                _persistentImage.HasEmbeddedObject = true;
                _persistentImage.IsOLEAttachment = false;

                string filePath = string.Empty;
                // HasAttachment is set for every file hotspot, even when no file path is resolved
                // below.
                _doc.HasAttachment = true;

                if (_persistentImage.HasEmbeddedObject)
                {
                    if (_embedAttachments || _persistentImage.IsOLEAttachment)
                    {
                        // Fallback chain for the file path: the note-id key, then that key plus
                        // the display name's extension, then the same two forms with the form note
                        // id, and finally the display file name plus extension.
                        // EmbeddedObjectInternalName is left at the last key tried. For example,
                        // "a" with display "b.doc" ends with key "a.doc". If _attachments is null,
                        // filePath stays empty.
                        if (_attachments != null && !_attachments.TryGetValue(_persistentImage.EmbeddedObjectInternalName, out filePath))
                        {
                            _attachments.TryGetValue(_persistentImage.EmbeddedObjectInternalName + Path.GetExtension(_persistentImage.EmbeddedObjectDisplayName), out filePath);

                            //if failed with "NoteID_externalFilename" we try with "noteID_internalFilename"
                            if (string.IsNullOrEmpty(filePath))
                            {
                                _persistentImage.EmbeddedObjectInternalName = _formNoteID.ToString("X8") + "_" + displayFileName;
                                if (!_attachments.TryGetValue(_persistentImage.EmbeddedObjectInternalName, out filePath))
                                {
                                    _attachments.TryGetValue(_persistentImage.EmbeddedObjectInternalName + Path.GetExtension(_persistentImage.EmbeddedObjectDisplayName), out filePath);
                                }

                                //if failed with "noteID_internalFilename" we try with internalFilename
                                if (string.IsNullOrEmpty(filePath))
                                {
                                    _persistentImage.EmbeddedObjectInternalName = displayFileName + Path.GetExtension(_persistentImage.EmbeddedObjectDisplayName);
                                    _attachments.TryGetValue(_persistentImage.EmbeddedObjectInternalName, out filePath);
                                }

                                if (string.IsNullOrEmpty(filePath))
                                {
                                    Log.WriteLine(LogLevel.Debug, "LotusNotes", "Failed to get file path for the attachment '{0}'", _persistentImage.EmbeddedObjectInternalName);
                                }
                                else
                                {
                                    Log.WriteLine(LogLevel.Debug, "LotusNotes", "Succeed to get file path '{0}' for the attachment '{1}'", filePath, _persistentImage.EmbeddedObjectInternalName);
                                }
                            }
                        }

                    }
                }

                // When the resolved file has no extension, it is copied to the same path plus the
                // display name's extension, and _attachments is re-keyed to that file name. For
                // example, "C:\tmp\000001F2_a" becomes "C:\tmp\000001F2_a.doc" under key
                // "000001F2_a.doc". The original file is left in place.
                if (_persistentImage.HasEmbeddedObject && (_embedAttachments || _persistentImage.IsOLEAttachment))
                {
                    if (_attachments != null && !string.IsNullOrEmpty(filePath) && !Path.HasExtension(filePath))
                    {
                        string originalExtension = Path.GetExtension(_persistentImage.EmbeddedObjectDisplayName);
                        string appendedName = filePath + originalExtension;

                        if (!File.Exists(appendedName))
                        {
                            Log.WriteLine(LogLevel.Debug, "LotusNotes", "HandleHotSpotBegin(): Moving attachment file from '{0}' to '{1}'.", filePath, appendedName);
                            File.Copy(filePath, appendedName);

                            if (!File.Exists(appendedName))
                            {
                                Log.WriteLine(LogLevel.Debug, "LotusNotes", "HandleHotSpotBegin(): Failed to move file from '{0}' to '{1}'.", filePath, appendedName);
                            }
                        }

                        // The old key is whichever key matched in the fallback chain. It is
                        // removed so that the image's internal name maps only to the file with the
                        // extension.
                        string oldKey = _persistentImage.EmbeddedObjectInternalName;
                        _persistentImage.EmbeddedObjectInternalName = Path.GetFileName(appendedName);
                        _attachments[_persistentImage.EmbeddedObjectInternalName] = appendedName;
                        _attachments.Remove(oldKey);
                    }
                }
            }
            //HOTSPOTREC_TYPE_POPUP with flags HOTSPOTREC_RUNFLAG_FORMULA  (this is used to handle Popup hotspot(i.e. a hotspot button)
            else if (record.Type == HotSpotRecType.HOTSPOTREC_TYPE_POPUP && (record.Flags & (uint)HotSpotRecRunFlags.HOTSPOTREC_RUNFLAG_FORMULA) == (uint)HotSpotRecRunFlags.HOTSPOTREC_RUNFLAG_FORMULA)
            {
                //get hotspot text as new hotspots will have the button text stuffed to formual
                string formulaCompiled = NotesUtils.DecompileFormula(new IntPtr(((byte*)recordPointer + NotesApi.ODSLength(SIG_TYPE._CDHOTSPOTBEGIN))));
                object formulaResult = NotesUtils.RunFormula(formulaCompiled, _dbHandle, _hNote);

                if (formulaResult != null)
                {
                    string result = string.Empty;
                    Font font = new Font(_doc.GetFontFace(1), 10, false, false, false, false, false, false, false, false, false, Helper.GetColor(3));

                    if (formulaResult is string)
                    {
                        result = formulaResult.ToString();
                    }
                    else if (formulaResult is List<string>)
                    {
                        // A one-item list is used as is. Longer lists are joined with a trailing
                        // space, so ["A","B"] gives "A B ". An empty list, or any other result
                        // type, still adds a run with empty text.
                        if (((List<string>)formulaResult).Count == 1)
                        {
                            result = ((List<string>)formulaResult)[0];
                        }
                        else
                        {
                            foreach (string thisString in (List<string>)formulaResult)
                            {
                                result = result + thisString + " ";
                            }
                        }
                    }

                    Run runElement = new Run(font, result);
                    // Creates a paragraph first so the run has somewhere to go.
                    if (_doc.CurrentParagraph == null)
                    {
                        HandleParagraph();
                    }
                    _doc.CurrentParagraph.AddElement(runElement);                    
                }
            }
            else if (record.Type == HotSpotRecType.HOTSPOTREC_TYPE_HOTLINK && (record.Flags & 0x1000) == 0x1000)
            {

                // The first null-terminated string after the record is the link target. Notes
                // intra-document links and Domino links with replica IDs are rewritten by the
                // format helpers; an empty value gives an empty link.
                string value = NotesUtils.OSTranslate((byte*)recordPointer + NotesApi.ODSLength(SIG_TYPE._CDHOTSPOTBEGIN), record.DataLength);
                string displayLink = string.Empty;
                if (!string.IsNullOrEmpty(value))
                {
                    displayLink = value.Substring(0, value.IndexOf('\0'));
                }

                if (IsNotesIntraDocLink(displayLink))
                {
                    displayLink = FormatNotesIntraDocLinkToHttpLink(displayLink);
                }
                else if (IsDominoLinkWithReplicaID(displayLink))
                {
                    displayLink = FormatDominoLinkWithRepID(displayLink);
                }

                // Called before _doc.CurrentParagraph is used. _url keeps the link target for the
                // handlers that follow.
                CreateRequiredItems();
                {
                    Link hyperlink = new Link((displayLink));
                    _doc.CurrentParagraph.AddElement(hyperlink);
                    _url = displayLink;
                }
            }
        }

        /// <summary>
        /// Starts an embedded image. The header is read with ODSReadMemory into a local struct
        /// rather than cast in place, then the whole-image buffer is allocated and filled later by
        /// HandleImageSeg.
        /// </summary>
        private unsafe void HandleImageHeader(IntPtr recordPtr)
        {
            CDIMAGEHEADER cdImageHeader = new CDIMAGEHEADER();
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDIMAGEHEADER, (byte*)&cdImageHeader, 1);

            _persistentImage.ImageHasError = false;

            // Unlike the bitmap header, earlier partial data is reset here regardless of
            // _storageType.
            if(_persistentImage.BytesRead != 0)
            {
                _persistentImage.Reset();
            }

            try
            {
                // The buffer covers the full ImageDataSize, and segments are copied into it in
                // order. A size too large to allocate raises OutOfMemoryException, which resets
                // the image and logs a failure without displaying it.
                _persistentImage.ImageBinary = new byte[cdImageHeader.ImageDataSize]; //Creates an array to hold the segmented images
                _persistentImage.ImageType = (ImageType)cdImageHeader.ImageType;
                _persistentImage.SegmentCount = cdImageHeader.SegCount;

                // Shared images keep whatever Width and Height they already have.
                if (!_persistentImage.IsSharedImage)
                {
                    if (_persistentImage.VisualWidth == 0)
                    {
                        _persistentImage.Width = ImageSizeConvertor.PixelToEmu((cdImageHeader.Width));
                    }
                    else
                    {
                        _persistentImage.Width = _persistentImage.VisualWidth;
                    }

                    if (_persistentImage.VisualHeight == 0)
                    {
                        _persistentImage.Height = ImageSizeConvertor.PixelToEmu((cdImageHeader.Height));
                    }
                    else
                    {
                        _persistentImage.Height = _persistentImage.VisualHeight;
                    }
                }
            }
            catch (OutOfMemoryException outOfMemoryException)
            {
                _persistentImage.Reset();
                string errorMessage = string.Format("The image segment count in Note Id: {0} received from Notes is too long. The image seems to corrupt.", Convert.ToUInt32(_noteId).ToString("X8"));
                WriteLog(LogLevel.Debug, ExecutionReportEntryType.Failure, DisplayType.NoDisplay, outOfMemoryException, errorMessage);
            }
        }

        /// <summary>
        /// Copies each segment's data, which follows the fixed record part, into ImageBinary at
        /// offset BytesRead. SegmentReceived is incremented before the comparison, so with SegCount
        /// 3 the third segment saves the file and adds it to the document. A SegmentCount of zero,
        /// for example after a failed header, resets the image and drops the segment.
        /// </summary>
        private unsafe void HandleImageSeg(IntPtr recordPtr)
        {
            if (_persistentImage.SegmentCount == 0)
            {
                _persistentImage.Reset();
                return;
            }

            CDIMAGESEGMENT* imageSegmentPointer = (CDIMAGESEGMENT*)recordPtr.ToPointer();
            int dataSize = (*imageSegmentPointer).DataSize;
            Marshal.Copy(new IntPtr(((byte*)imageSegmentPointer + NotesApi.ODSLength(SIG_TYPE._CDIMAGESEGMENT))), _persistentImage.ImageBinary, _persistentImage.BytesRead, dataSize);
            _persistentImage.BytesRead += dataSize;

            if (_persistentImage.SegmentCount == (ulong)++_persistentImage.SegmentReceived)
            {
                //All segments are received
                string imagePath = _persistentImage.SaveFile();

                CreateRequiredItems();
                // The image has to sit in a Run, so a new run is added first when the last element
                // is something else.
                if (_doc.CurrentParagraph.Elements[_doc.CurrentParagraph.Elements.Count - 1] is Run)
                {
                    AddImageToRun(imagePath);
                }
                else
                {
                    AddRun();
                    AddImageToRun(imagePath);
                }
                // Resets the image so the next header starts from empty state.
                _persistentImage.Reset();
            }
        }
        //This function handle CD_STORAGELINK which is send instead of CD_BITMAP sometimes
        unsafe private void HandleStorageLink(IntPtr recordPtr)
        {
            // The text after the fixed record, Header.Length minus the fixed size, names the
            // stored file. The note-id key built from it finds the local file in _attachments, and
            // that file is then parsed as CD records. An unknown key leaves szFilename null.
            CDSTORAGELINK* record = (CDSTORAGELINK*)recordPtr.ToPointer();
            CDSTORAGELINK imageRecord = *record;

            string bitmapNSFFileticket = NotesUtils.OSTranslate((byte*)record + NotesApi.ODSLength(SIG_TYPE._CDSTORAGELINK), (ushort)(imageRecord.Header.Length - NotesApi.ODSLength(SIG_TYPE._CDSTORAGELINK)));
            _persistentImage.ImageType = ImageType.GIF;

            // set the storage type since image may differ
            _storageType = true;

            string szFilename;
            _attachments.TryGetValue(Convert.ToUInt32(_noteId).ToString("X8") + "_" + bitmapNSFFileticket, out szFilename);

            // The NSFDUMP readers use _fileName and _offset rather than their parameters to locate
            // the bytes, so both must be set before the dump.
            _fileName = szFilename;
            DumpCDStorageFile(szFilename);

            _offset = 0; //Need to reset the offset pointer for the next entry (if the field has the image in it twice)
        }
        /// <summary>
        /// Gets the file size, then reads the segment table, which advances _offset past it, then
        /// enumerates the CD records of each segment in turn. dwOffset adds up the table size and
        /// segment lengths. Example: two segments of 100 and 60 bytes start at offset 6 and 106,
        /// and the loop ends at 166 or at the file size, whichever comes first.
        /// </summary>
        private void DumpCDStorageFile(string szFilename)
        {
            uint dwFileSize = 0;
            uint dwOffset = 0;
            NSF_DUMP_CD_FILE_SEGMENT_TABLE segTable = new NSF_DUMP_CD_FILE_SEGMENT_TABLE();
            if (NSFDUMPGetFileSize(szFilename, ref dwFileSize) && NSFDUMPReadSegmentTable(ref segTable, ref dwOffset))
            {
                for (int iSegment=0; iSegment<segTable.segmentCount && dwOffset < dwFileSize; iSegment++)
                {
                    NSFDUMPEnumCDFile((uint)segTable.segmentLengths[iSegment], dwOffset, CompositeAction);
                    dwOffset += (uint)segTable.segmentLengths[iSegment];
                }
            }
    }
        
        //Since we need to total file length we need to use FileStream
        private bool NSFDUMPGetFileSize(string szFileName, ref uint rtnSize)
        {
            //We need the filestream and read to get FileSize
            using (FileStream fs = new FileStream(szFileName, FileMode.Open))
            {
                // Exceptions from opening the file are not caught here; they reach the caller. On
                // success the method always returns true.
                rtnSize = (uint)fs.Length;
                fs.Dispose();
            }
            return true;
        }

        //read segment table of Non-SMI file
        unsafe private bool NSFDUMPReadSegmentTable(ref NSF_DUMP_CD_FILE_SEGMENT_TABLE ppTable, ref uint pOffset)
        {
            IntPtr ptmpBuffer = IntPtr.Zero;
            ushort segmentCount = 0;
            NSF_DUMP_CD_FILE_SEGMENT_TABLE segTable = new NSF_DUMP_CD_FILE_SEGMENT_TABLE();
            NSFDUMPReadFromFile(_fileName, ref ptmpBuffer, 2);
            char* ptr = (char*)&ptmpBuffer;
            try
            {
                NotesApi.ODSReadMemory(ptr, SIG_TYPE._WORD, ref segmentCount, 1);
            }
            catch (Exception )
            {
            }
            if (segmentCount == 0)
            {
                return false;
            }
            segTable.segmentCount = segmentCount;
            segTable.segmentLengths = new ushort[segmentCount];

            // pOffset ends as the table's byte size, for example 2+3*2=8 for three segments. A
            // length whose read fails stays 0 and adds nothing.
            pOffset = NotesApi.ODSLength(SIG_TYPE._WORD);

            for (int i = 0; i < segmentCount; i++)
            {
                if(NSFDUMPReadFromFile(_fileName, ref ptmpBuffer, 2))
                {
                    ptr = (char*)&ptmpBuffer;
                    try
                    {
                        NotesApi.ODSReadMemory(ptr, SIG_TYPE._WORD, ref segTable.segmentLengths[i], 1);
                        pOffset += NotesApi.ODSLength(SIG_TYPE._WORD);
                    }
                    catch (Exception )
                    {
                        return false;
                    }
                }
                
            }
            ppTable = segTable;
            return true;
        }
        /// <summary>
        /// Reads length bytes at _offset into a newly allocated unmanaged block, returns it through
        /// buffer, and advances _offset by length. Any exception is logged and returns false,
        /// leaving buffer and _offset unchanged.
        /// </summary>
        private bool NSFDUMPReadFromFile(string szFileName, ref System.IntPtr buffer, uint length) //Has to be bool, since it returns false if no luck
        {
            try
            {
                // Open the stream and read it back to allow us to find the size of the CD Record

                byte[] tmpBuffer = File.ReadAllBytes(szFileName);

                byte[] readB = new byte[length];
                using (FileStream fsTemp = new FileStream(szFileName, FileMode.Open))
                {
                    fsTemp.Seek(_offset, SeekOrigin.Begin);
                    // Near the end of the file, Read can return fewer bytes than asked; the rest
                    // of readB stays zero, and _offset still advances by the full length.
                    fsTemp.Read(readB, 0, (int)length);
                    fsTemp.Dispose();
                }
                IntPtr returnValue;
                returnValue = System.Runtime.InteropServices.Marshal.AllocHGlobal(readB.Length);
                System.Runtime.InteropServices.Marshal.Copy(readB, 0, returnValue, (int)length);

                buffer = returnValue;
                _offset += length;
            }
            catch (System.Exception e)
            {
               
                Log.WriteLine(LogLevel.Err, "LotusNotes", "Error while read from file '{0}'", szFileName);
                return false;
            }
            return true;
        }

        //Conversion help - reversing byte
        private ushort NSFDUMPByteSwap(ushort input)
        {
            // Swaps the two bytes, so 0x0005 becomes 0x0500. This lets the signature check accept
            // either byte order.
            return (ushort)((((input) & 0xff) << 8) | (((input) & 0xff00) >> 8));
        }

        /// <summary>
        /// Reads a leading signature word, then walks the CD records while bytes remain in the
        /// segment. The loop runs only when that word is 1 or 0x0500 in either byte order; since
        /// the word never changes inside the loop, dwFileSize alone ends it. Each record goes to
        /// ActionRoutine with its signature and length.
        /// </summary>
        unsafe private void NSFDUMPEnumCDFile(uint dwFileSize, uint dwFileOffset, NotesApi.ActionRoutineProc ActionRoutine)
        {
            IntPtr tmpBuffer = IntPtr.Zero;
            ushort wCDSignature = 0;
            NSFDUMPReadFromFile(_fileName, ref tmpBuffer, 2);
            char* ptr = (char*)&tmpBuffer;
            try
            {
                NotesApi.ODSReadMemory(ptr, SIG_TYPE._WORD, ref wCDSignature, 1);
            }
            catch (Exception )
            {
            }
            // The leading word counts against the segment size and its offset.
            dwFileSize -= 2;
            dwFileOffset += 2;

            // Loop Through the cd records until the size of the cd records has been read. 

            for (; dwFileSize > 0 && (1 == wCDSignature || 0x0500 == wCDSignature || 1 == NSFDUMPByteSwap(wCDSignature) || 0x0500 == NSFDUMPByteSwap(wCDSignature)) ; )
            {
                // Read the intial 2 byte as a word - the first word of a CD Record Structure
                //  always consist of the length of that record.

                ushort wSignature = 0;
                tmpBuffer = IntPtr.Zero;
                NSFDUMPReadFromFile(_fileName, ref tmpBuffer, 2);
                ptr = (char*)&tmpBuffer;
                try
                {
                    NotesApi.ODSReadMemory(ptr, SIG_TYPE._WORD, ref wSignature, 1);
                }
                catch (Exception )
                {
                }
                // Based on the length bits in the first word     
                ushort dwSigSize;
                IntPtr dwRecordLength = IntPtr.Zero;
                IntPtr recordLength = IntPtr.Zero;
                uint record = 0;
                // The high byte of the first word picks the length form. LENGTH_4 reads a
                // four-byte length. LENGTH_VAR keeps only the low 16 bits of the four bytes read
                // and steps _offset back 2. Any other value means the high byte is the length and
                // the low byte the signature; for example, word 0x1285 gives length 18 and
                // signature 0x85.
                switch ((wSignature & 0xFF00))
                {

                    case (ushort)BSIG_LENGTH.BSIG_LENGTH_4:
                        NSFDUMPReadFromFile(_fileName, ref recordLength, 4);
                        ptr = (char*)&recordLength;
                        try
                        {
                            NotesApi.ODSReadMemory(ptr, SIG_TYPE._DWORD, ref record, 1);
                        }
                        catch (Exception )
                        {
                        }
                        dwSigSize = (ushort)sizeof(LSIG);
                        break;
                    case (ushort)BSIG_LENGTH.BSIG_LENGTH_VAR:
                        NSFDUMPReadFromFile(_fileName, ref recordLength, 4);
                        ptr = (char*)&recordLength;
                        try
                        {
                            NotesApi.ODSReadMemory(ptr, SIG_TYPE._DWORD, ref record, 1);
                        }
                        catch (Exception )
                        {
                        }
                        record = (ushort)record;
                        dwSigSize = (ushort)sizeof(WSIG);
                        _offset -= 2;
                        break;
                    default:
                        record = (uint)((wSignature >> 8) & 0xff);
                        wSignature = (ushort)(wSignature & 0xff);
                        dwSigSize = (ushort)sizeof(BSIG);
                        break;
                }

                IntPtr recordBuffer = IntPtr.Zero;
                // Subtracting the header size rewinds _offset so that the record read below
                // includes its header, which ActionRoutine expects at the start of the buffer.
                _offset -= dwSigSize;
                NSFDUMPReadFromFile(_fileName, ref recordBuffer, record);
                ActionRoutine(recordBuffer, wSignature, record, IntPtr.Zero);
                // A zero-length record still consumes its header size from the segment counters.
                if (record > 0)
                {
                    dwFileSize -= record;
                    dwFileOffset += record;
                }
                else
                {
                    dwFileSize -= dwSigSize;
                    dwFileOffset += dwSigSize;
                }
                // Records are aligned to even offsets. Example: dwFileOffset 8 plus a 7-byte
                // record gives 15, which is odd, so one pad byte is skipped and the next record
                // starts at 16.
                if ((dwFileOffset & 1) > 0 && dwFileSize > 0) //Dump CD File changes
                {
                    dwFileSize--;
                    dwFileOffset++;
                    _offset++;
                }
            }
        }
        #endregion
    }
}
