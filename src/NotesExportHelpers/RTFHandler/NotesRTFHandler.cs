/*
 * Turns rich-text records and note items into elements of the document model held in _doc. Link
 * records become doc links and form-field records become InfoPathField elements with a font,
 * keywords and formula text. Table cells get border widths and a background color, and converted
 * bitmaps are saved as GIF files and attached to the last Run of the current paragraph.
 * GetFontTable seeds font ids 0 to 4 and then reads $FONTS, and GetNotesDocumentLinks reads
 * $LINKS, falling back to the form note's $FORMLINKS. Images pass through the shared
 * _persistentImage between the conversion callback and SaveAndEmbedGIFImage. The field and cell
 * handlers read the current paragraph definition and table from _doc, so records must be handled
 * in stream order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using System.IO;
using Talnelio.Common.EcmNotesExporter.RTFHandler.WordML;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler;
using Talnelio.Common.ExecutionReport;
using System.Drawing;
using System.Drawing.Imaging;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    public partial class NotesRTFHandler
    {
        #region HandleLinkExport

        /// <summary>
        /// Reads the variable text after the fixed CDLINKEXPORT2 part and splits it on NUL
        /// characters. A link counts as present only when a third part exists and is non-empty. For
        /// example, the parts "a", "b", "" give false, and so does a split that yields only two
        /// parts.
        /// </summary>
        private unsafe void HandleLinkExport(IntPtr recordPtr)
        {
            CDLINKEXPORT2* rp = (CDLINKEXPORT2*)recordPtr.ToPointer();
            CDLINKEXPORT2 record = *rp;
            // The variable part's length is the record header length minus the fixed ODS length of
            // the structure. OSTranslate converts those bytes to a .NET string before the split.
            string[] ary = NotesUtils.OSTranslate((byte*)rp + NotesApi.ODSLength(SIG_TYPE._CDLINKEXPORT2), (ushort)(record.Header.Length - NotesApi.ODSLength(SIG_TYPE._CDLINKEXPORT2))).Split(new char[] { '\x0000' });
            bool isLinkPresent = false;
            if (ary.Length >= 3)
            {
                isLinkPresent = !string.IsNullOrEmpty(ary[2]);
            }
            // The NoteLink is always passed on, even when no link text was found.
            ProcessDocLink(record.NoteLink, isLinkPresent);
        }

        #endregion HandleLinkExport

        #region HandleInfoPathField
        /// <summary>
        /// Layout read here: the fixed CDINFOPATHFIELD, then the name bytes, the format bytes, one
        /// 16-bit length per keyword, the keyword texts, and finally the computed formula. len
        /// holds the running offset from the record start, so each read depends on len already
        /// covering every earlier part.
        /// </summary>
        private unsafe void HandleInfoPathField(IntPtr recordPtr)
        {
            // Any exception while parsing is swallowed by the outer catch, so a malformed record
            // yields no field and no log entry.
            try
            {
                
                CDINFOPATHFIELD* rp = (CDINFOPATHFIELD*)recordPtr.ToPointer();
                CDINFOPATHFIELD record = *rp;

                // The attribute bits map one-to-one onto Font flags. The face is looked up by id
                // in _doc's font table, so GetFontTable must already have filled that table.
                FONT_STYLE fs = (FONT_STYLE)record.FontID.Attrib;
                Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM.Font fonts = new Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM.Font(_doc.GetFontFace(record.FontID.Face), record.FontID.PointSize,
                                                                            (fs & FONT_STYLE.ISBOLD) != 0,
                                                                            (fs & FONT_STYLE.ISITALIC) != 0,
                                                                            (fs & FONT_STYLE.ISUNDERLINE) != 0,
                                                                            (fs & FONT_STYLE.ISSTRIKEOUT) != 0,
                                                                            (fs & FONT_STYLE.ISSUPER) != 0,
                                                                            (fs & FONT_STYLE.ISSUB) != 0,
                                                                            (fs & FONT_STYLE.ISEFFECT) != 0,
                                                                            (fs & FONT_STYLE.ISEMBOSS) != 0,
                                                                            (fs & FONT_STYLE.ISEXTRUDE) != 0,
                                                                            WordML.Helper.GetColor(record.FontID.Color));

                // Points past the name and format to the array of keyword lengths. recPtr is
                // advanced by ODSReadMemory as each length is read in the keyword loop.
                byte* ptr = (byte*)((CDINFOPATHFIELD*)rp + 1) + record.NameLength + record.FormatLength;
                IntPtr recPtr = new IntPtr(ptr);

                // len starts at the managed size of the structure, so the name is read directly
                // after the fixed part.
                ushort len = (ushort)sizeof(CDINFOPATHFIELD);
                string name = NotesUtils.OSTranslate((byte*)rp + len, record.NameLength);
                // A field with no name is logged as a warning and dropped; nothing is added to the
                // paragraph or to _infoPathFields.
                if (string.IsNullOrEmpty(name))
                {
                    Log.WriteLine(LogLevel.Warning, typeof(NotesRTFHandler), "Failed to handle infopath field. No field name found");
                    return;
                }
                var ipField = new InfoPathField(name, (InfoPathFieldType)record.IpFieldType, fonts);
                ipField.FitToWindow = record.FitToWindow == 1;
                // The multiline default format set here is replaced when the record carries its
                // own format string.
                if ((record.EcStyle & EC_STYLE.EC_STYLE_EDITMULTILINE) == EC_STYLE.EC_STYLE_EDITMULTILINE)
                {
                    ipField.IsMultiLine = true;
                    ipField.Format = "\"string\",\"plainMultiline\"";
                }

                // rich text fields can't hold attachments here, so flag the document to be handled in a different way
                if (ipField.IPFieldType == InfoPathFieldType.RichTextBox)
                {
                    this._doc.HasAttachment = true;
                }

                // Moves past the name so that len now points at the format bytes.
                len += record.NameLength;
                if (record.FormatLength > 0)
                {
                    byte[] formatter = new byte[record.FormatLength];
                    // The format bytes are copied raw and decoded with the system default code
                    // page, not with OSTranslate.
                    Marshal.Copy(new IntPtr(rp) + len, formatter, 0, formatter.Length);
                    ipField.Format = Encoding.Default.GetString(formatter);

                    len += record.FormatLength;
                }

                ipField.Height = record.Height;
                ipField.Width = record.Width;
                if (record.IpFieldType == 4)
                {
                    ipField.IPTextBoxType = (InfoPathFieldTextType)record.IpTextFieldType;
                }

                // Any non-zero MultiValue byte means multi-value is allowed.
                ipField.AllowMultiValue = Convert.ToBoolean(record.MultiValue);

                // Each keyword maps to false, meaning unselected. Assigning through the indexer
                // makes duplicate keywords collapse into one entry rather than throw.
                if (record.NoOfKeywords > 0)
                {
                    ipField.ItemsToStates = new System.Collections.Generic.Dictionary<string, bool>(0);

                    if (ipField.IPFieldType == InfoPathFieldType.DropDownListBox)
                    {
                        // Drop-down lists get an empty-string entry before the keywords are added.
                        ipField.ItemsToStates[string.Empty] = false;
                    }

                    // Skips the array of 2-byte lengths so len points at the first keyword text.
                    // For example, three keywords skip 6 bytes.
                    len += (ushort)(record.NoOfKeywords * 2);
                    for (int i = 0; i < record.NoOfKeywords; i++)
                    {
                        // A stop request ends the loop early, leaving the remaining keywords out
                        // of ItemsToStates.
                        if (_psi.StopSignaled)
                            break;

                        ushort keywordLength = 0;
                        // The lengths come from recPtr and the texts from len, and the two walk in
                        // step. For example, lengths 3 and 5 read texts at len and then at len+3,
                        // leaving len advanced by 8.
                        NotesApi.ODSReadMemory(ref recPtr, SIG_TYPE._WORD, (byte*)&keywordLength, 1);
                        string keyWordValue = NotesUtils.OSTranslate((byte*)rp + len, keywordLength);
                        // XML-invalid characters are stripped before the text is used as a key, so
                        // two keywords that differ only in such characters end up as one entry.
                        keyWordValue = NoteXmlUtils.RemoveXmlInvalidCharacters(keyWordValue);
                        ipField.ItemsToStates[keyWordValue] = false;
                        len += keywordLength;
                    }
                }
                
                // Formula handling runs only for fields in a hide-when paragraph or fields that
                // carry a computed formula. Other fields are added exactly as parsed.
                if (_doc.CurrentParagraphDefinition.HideIfFlag || record.ComputedFieldLength > 0)
                {
                    string defaultFormulaText = string.Empty;
                    string hideIfFormulaText = string.Empty;
                    
                    #region Get Fomulae

                    if (record.ComputedFieldLength > 0)
                    {
                        // The computed formula follows the last keyword text, so this read relies
                        // on len having passed the name, the format and all keywords.
                        defaultFormulaText = NotesUtils.OSTranslate((byte*)rp + len, record.ComputedFieldLength);
                        ipField.HasDefaultFormula = true;
                    }

                    if (_doc.CurrentParagraphDefinition.HideIfFlag)
                    {
                        // The hide formula is first looked up by the paragraph definition id
                        // directly, and otherwise through the _pardefToParRef mapping.
                        if (_pabHideFormulae.ContainsKey(_doc.CurrentParagraphDefinition.Id))
                        {
                            hideIfFormulaText = _pabHideFormulae[_doc.CurrentParagraphDefinition.Id];
                            ipField.HasHideIfFormula = true;
                        }
                        else
                        {
                            // A missing key in either dictionary throws, and the empty catch
                            // leaves hideIfFormulaText empty and HasHideIfFormula unset.
                            try
                            {
                                if (_hiddenFormulaPabHide.Contains((uint)_doc.CurrentParagraphDefinition.Id)
                                    || _hiddenFormulaPabHide.Contains((uint)_pardefToParRef[((ushort)_doc.CurrentParagraphDefinition.Id)]))
                                {
                                    // A paragraph listed in _hiddenFormulaPabHide, by its own id
                                    // or its mapped id, gets this fixed message as its formula
                                    // text instead of a lookup.
                                    hideIfFormulaText = "Couldn't decompile formula. Formula is hidden.";
                                    ipField.HasHideIfFormula = true;
                                }
                                else
                                {
                                    hideIfFormulaText = _pabHideFormulae[_pardefToParRef[((ushort)_doc.CurrentParagraphDefinition.Id)]];
                                    ipField.HasHideIfFormula = true;
                                }
                            }
                            catch { }
                        }
                    }

                    #endregion Get Fomulae

                    // A DoNotExport setting returns before the field reaches the paragraph or
                    // _infoPathFields, but only when its own condition holds. For example, if
                    // computed fields are set to DoNotExport and this field has no computed
                    // formula, the method continues.
                    if ((_customOptions.ComputedFieldExportType == FieldExportType.DoNotExport) || (_customOptions.HideIfFieldExportType == FieldExportType.DoNotExport))
                    {
                        if ((_customOptions.ComputedFieldExportType == FieldExportType.DoNotExport) && (record.ComputedFieldLength > 0))
                        {
                            //Do not export computed field
                            return;
                        }

                        if ((_customOptions.HideIfFieldExportType == FieldExportType.DoNotExport) && _doc.CurrentParagraphDefinition.HideIfFlag)
                        {
                            //Do not export hideif field
                            return;
                        }
                    }

                    // When either option is ExportAsHidden, both formulas that apply go to the
                    // hidden section. For example, with Computed set to ExportAsHidden and HideIf
                    // set to ExportFormulaInScreenTip, the hide formula still lands in the hidden
                    // section and the screen-tip branch is skipped.
                    if ((_customOptions.ComputedFieldExportType == FieldExportType.ExportAsHidden) || (_customOptions.HideIfFieldExportType == FieldExportType.ExportAsHidden))
                    {
                        ipField.UseHiddenSection = true;

                        if (record.ComputedFieldLength > 0)
                        {
                            ipField.DefaultFormula = defaultFormulaText;
                        }

                        if (_doc.CurrentParagraphDefinition.HideIfFlag)
                        {
                            ipField.HideIfFormula = hideIfFormulaText;
                        }
                    }
                    else if ((_customOptions.ComputedFieldExportType == FieldExportType.ExportFormulaInScreenTip) || (_customOptions.HideIfFieldExportType == FieldExportType.ExportFormulaInScreenTip))
                    {
                        // In the screen-tip branch the field is always made read-only, but each
                        // formula is copied only when its own option asks for a screen tip.
                        ipField.IsReadOnlyField = true;

                        if (record.ComputedFieldLength > 0 && _customOptions.ComputedFieldExportType == FieldExportType.ExportFormulaInScreenTip)
                        {
                            ipField.DefaultFormula = defaultFormulaText;
                        }

                        if (_doc.CurrentParagraphDefinition.HideIfFlag && _customOptions.HideIfFieldExportType == FieldExportType.ExportFormulaInScreenTip)
                        {
                            ipField.HideIfFormula = hideIfFormulaText;
                        }
                    }
                }

                // Only typed fields are registered by name, and a later field with the same name
                // replaces the earlier entry. Every parsed field, including type None, is still
                // added to the paragraph.
                if (ipField.IPFieldType != InfoPathFieldType.None)
                {
                    _infoPathFields[name] = ipField;
                }
                _doc.CurrentParagraph.AddElement(ipField);
            }
            catch { }
        }
        #endregion HandleInfoPathField

        #region SetCellBorders
        /// <summary>
        /// Two encodings are supported. In the older byte format each side uses 2 bits (left bits
        /// 0-1, right 2-3, top 4-5, bottom 6-7), giving widths 0 to 3; for example, 0x9E gives left
        /// 2, right 3, top 1, bottom 2. In the v42 format each side uses 4 bits (left 0-3, right
        /// 4-7, top 8-11, bottom 12-15), giving widths 0 to 15; for example, 0x2143 gives left 3,
        /// right 4, top 1, bottom 2.
        /// </summary>
        private static void SetCellBorders(Cell c, CDTABLECELL pCDTableCell, TABLECELL_FLAG flag)
        {
            byte border;
            int v42Border;

            if ((flag & TABLECELL_FLAG.CDTABLECELL_USE_V42BORDERS) != TABLECELL_FLAG.CDTABLECELL_USE_V42BORDERS)
            {
                border = pCDTableCell.Border;
                c.TopBorderWidth = (border & 0x30) >> 4;
                c.BottomBorderWidth = (border & 0xc0) >> 6;
                c.LeftBorderWidth = (border & 0x03);
                c.RightBorderWidth = (border & 0x0C) >> 2;
            }
            else
            {
                v42Border = pCDTableCell.v42Border;
                c.TopBorderWidth = (v42Border & 0xF00) >> 8;
                c.BottomBorderWidth = (v42Border & 0xF000) >> 12;
                c.LeftBorderWidth = (v42Border & 0xF);
                c.RightBorderWidth = (v42Border & 0xF0) >> 4;
            }
        }
        #endregion SetCellBorders

        #region SetCellColor
        /// <summary>
        /// Header cells get StyleColor1 and all other cells get StyleColor2. The header is row 0
        /// for TOP, the last column for RIGHT, the last column or row 0 for RIGHTTOP, column 0 for
        /// LEFT, column 0 or row 0 for LEFTTOP, odd columns for ALTERNATINGCOLS, and odd rows for
        /// ALTERNATINGROWS. Any other style leaves Background unchanged.
        /// </summary>
        private void SetCellColor(Cell c, CDTABLECELL pCDTableCell)
        {
            if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_TOP && pCDTableCell.Row == 0)
            {
                c.Background = _doc.CurrentTable.StyleColor1;
            }
            else if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_TOP && pCDTableCell.Row != 0)
            {
                c.Background = _doc.CurrentTable.StyleColor2;
            }

            // Indexes are zero-based, so with ColumnsCount 3 the last column is index 2.
            if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_RIGHT && pCDTableCell.Column == _doc.CurrentTable.ColumnsCount - 1)
            {
                c.Background = _doc.CurrentTable.StyleColor1;
            }
            else if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_RIGHT && pCDTableCell.Column != _doc.CurrentTable.ColumnsCount - 1)
            {
                c.Background = _doc.CurrentTable.StyleColor2;
            }

            if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_RIGHTTOP
                && (pCDTableCell.Column == _doc.CurrentTable.ColumnsCount - 1 || pCDTableCell.Row == 0))
            {
                c.Background = _doc.CurrentTable.StyleColor1;
            }
            else if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_RIGHTTOP && pCDTableCell.Column != _doc.CurrentTable.ColumnsCount - 1)
            {
                c.Background = _doc.CurrentTable.StyleColor2;
            }

            if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_LEFT && pCDTableCell.Column == 0)
            {
                c.Background = _doc.CurrentTable.StyleColor1;
            }
            else if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_LEFT && pCDTableCell.Column != 0)
            {
                c.Background = _doc.CurrentTable.StyleColor2;
            }

            if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_LEFTTOP)
            {
                if (pCDTableCell.Column == 0 || pCDTableCell.Row == 0)
                {
                    c.Background = _doc.CurrentTable.StyleColor1;
                    return;
                }
            }

            // Only LEFTTOP cells outside column 0 and row 0 get this far, because the block above
            // already returned for the rest.
            if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_LEFTTOP && pCDTableCell.Column != 0)
            {
                c.Background = _doc.CurrentTable.StyleColor2;
                return;
            }

            // With zero-based indexes, odd values such as column 1 and column 3 are the second and
            // fourth columns, and those get StyleColor1.
            if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_ALTERNATINGCOLS && pCDTableCell.Column % 2 != 0)
            {
                c.Background = _doc.CurrentTable.StyleColor1;
                return;
            }
            else if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_ALTERNATINGCOLS)
            {
                c.Background = _doc.CurrentTable.StyleColor2;
                return;
            }

            if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_ALTERNATINGROWS && pCDTableCell.Row % 2 != 0)
            {
                c.Background = _doc.CurrentTable.StyleColor1;
                return;
            }
            else if (_doc.CurrentTable.TableColorStyle == Table.TableColorStyleType.CDTABLE_ALTERNATINGROWS)
            {
                c.Background = _doc.CurrentTable.StyleColor2;
            }
        }
        #endregion SetCellColor

        #region ConvertBitmapToGIF

        /// <summary>
        /// ConvertNotesBitmap converts the bitmap held in _persistentImage.HBitmapContext and hands
        /// the result to the SaveAsGIF writer overload. A non-zero result is raised as
        /// NotesException and then logged together with the note id. The context is freed after
        /// either a success or a logged failure.
        /// </summary>
        unsafe void ConvertBitmapToGIF()
        {
            try
            {
                ushort retVal = NotesApi.ConvertNotesBitmap(_persistentImage.HBitmapContext,
                      0, 0, new NotesApi.ConvertNBmpWriter(SaveAsGIF), IntPtr.Zero);

                if (retVal != 0)
                    throw new NotesException(NotesUtils.GetAPIError(retVal));
            }
            catch (Exception exe)
            {
                string displayText;
                if (_persistentImage.HasEmbeddedObject)
                {
                    // The note id is printed as 8 hex digits, so the id 2748 appears as
                    // "00000ABC".
                    displayText = "Display image for the attachment file '" + _persistentImage.EmbeddedObjectDisplayName + "' in Note Id: " + Convert.ToUInt32(_noteId).ToString("X8") + " could not be extracted. The image might be corrupted.";
                }
                else
                {
                    displayText = "Failed to extract an image in Note Id: " + Convert.ToUInt32(_noteId).ToString("X8") + ".";
                }
                WriteLog(LogLevel.Error, ExecutionReportEntryType.Error, DisplayType.LogAndDisplay, exe, displayText);
            }

            NotesApi.ConvertNotesBitmapFree(ref _persistentImage.HBitmapContext);
        }
        /// <summary>
        /// Embeds an already saved file and then clears _persistentImage for the next image.
        /// </summary>
        void SaveAsGIF(string filePath)
        {
            SaveAndEmbedGIFImage(filePath);
            _persistentImage.Reset();
        }

        /// <summary>
        /// Writer callback for the converter. Each call replaces ImageBinary with a fresh copy of
        /// byteCount bytes and saves it to a file.
        /// </summary>
        unsafe ushort SaveAsGIF(IntPtr pWriterCtx,
                                       byte* data,
                                       uint byteCount,
                                       uint totalImageSizeInBytes)
        {
            _persistentImage.ImageBinary = new byte[byteCount];
            Marshal.Copy(new IntPtr(data), _persistentImage.ImageBinary, 0, (int)byteCount);
            _persistentImage.BytesRead = (int)byteCount;

            string FilePath = _persistentImage.SaveFile();
            // Inside a hotspot with the older storage type, the file path is recorded as the icon
            // for the embedded object's internal name. _persistentImage is not reset in that case,
            // so its attachment details stay available for the code that follows.
            if (_hotSpotBegin == true && _storageType == true) //updated for Lotus 4.x storage
            {
                _fileNameToIconPath[_persistentImage.EmbeddedObjectInternalName] = FilePath;
            }
            else
            {
                SaveAndEmbedGIFImage(FilePath);
                _persistentImage.Reset();
            }

            // Returning 0 reports success back to ConvertNotesBitmap.
            return 0;
        }

        /// <summary>
        /// CreateRequiredItems first guarantees that the paragraph ends in a Run without an image.
        /// Attachment details are attached only when the image has an embedded object, embedding or
        /// OLE applies, and _attachments exists; otherwise a plain image is set.
        /// </summary>
        private void SaveAndEmbedGIFImage(string filePath)
        {
            CreateRequiredItems();

            if (_doc.CurrentParagraph.Elements[_doc.CurrentParagraph.Elements.Count - 1] is Run)
            {
                #region Transform path of attachments with OleLinks/Shared Images and images with trash can
                if (_persistentImage.HasEmbeddedObject)
                {
                    //One Image with embedded attachment displaying as Hot Spot in Notes Editor.
                    if (_embedAttachments || _persistentImage.IsOLEAttachment)
                    {
                        if (_attachments != null)
                        {
                            string attachmentPath;
                            // TryGetValue leaves attachmentPath null when the internal name is not
                            // a key.
                            _attachments.TryGetValue(_persistentImage.EmbeddedObjectInternalName, out attachmentPath);

                            if (!_persistentImage.IsOLEAttachment && !string.IsNullOrEmpty(attachmentPath))
                            {
                                // For a found non-OLE attachment, the internal name becomes the
                                // actual file name on disk.
                                _persistentImage.EmbeddedObjectInternalName = Path.GetFileName(attachmentPath);
                            }

                            if (string.IsNullOrEmpty(attachmentPath))
                            {
                                // if there is no filename on the attachment then the internal name could be an extensionless name
                                // we test for the file using the display name as an extension extraction source
                                if (!Path.HasExtension(_persistentImage.EmbeddedObjectInternalName))
                                {
                                    // For example, the internal name "att01" and the display name
                                    // "report.pdf" lead to a second lookup of "att01.pdf", and
                                    // that name is kept as the internal name.
                                    string testName = _persistentImage.EmbeddedObjectInternalName + Path.GetExtension(_persistentImage.EmbeddedObjectDisplayName);
                                    _attachments.TryGetValue(testName, out attachmentPath);
                                    _persistentImage.EmbeddedObjectInternalName = testName;
                                }
                                if (string.IsNullOrEmpty(attachmentPath))
                                {
                                    // When the attachment is still not found, the image is
                                    // exported without an attachment: both flags are cleared and a
                                    // warning is logged.
                                    _persistentImage.HasEmbeddedObject = false;
                                    attachmentPath = string.Empty;
                                    _persistentImage.IsOLEAttachment = false;
                                    string displayText = "Embedded attachment file '" + _persistentImage.EmbeddedObjectDisplayName + "' in Note Id: " + Convert.ToUInt32(_noteId).ToString("X8") + " could not be downloaded. Please check that the attached file exists and can be opened using Notes client.";
                                    WriteLog(LogLevel.Error, ExecutionReportEntryType.Warning, DisplayType.LogAndDisplay, null, displayText);
                                }
                            }
                            else
                            {
                                if (!_persistentImage.IsOLEAttachment)
                                {
                                    var fileInfo = new FileInfo(attachmentPath);
                                    // A missing file is only logged here, and it then falls into
                                    // the placeholder branch below just like an empty file.
                                    if (!File.Exists(attachmentPath))
                                    {
                                        Log.WriteLine(LogLevel.Error, "LotusNotes", "SaveGIF(): Actual file not found in the path '{0}'", attachmentPath);
                                    }
                                    if (fileInfo.Exists && fileInfo.Length > 0)
                                    {
                                        // When extracting as a data item or as InfoPath, the
                                        // attachment path stays the raw file and is not wrapped as
                                        // OLE.
                                        if (!_extractAsDataItem && !_extractAsInfoPath)
                                        {
                                            // The key combines the hex note id with the internal
                                            // name, for example "00000ABC_report.pdf".
                                            string attachmentNameWithDocID = Convert.ToUInt32(_noteId).ToString("X8") + "_" + _persistentImage.EmbeddedObjectInternalName;
                                            //Check if attachment needs to be exported as duplicate attachments. if yes, then change the attachment file path and internal name accordingly.
                                            if (_duplicateAttachments != null && _duplicateAttachments.ContainsKey(attachmentNameWithDocID)
                                                 && _duplicateAttachments[attachmentNameWithDocID] != null && _duplicateAttachments[attachmentNameWithDocID].Count > 0)
                                            {
                                                // Each embedding of the same attachment takes the
                                                // next queued copy, so repeated images point to
                                                // distinct files in order.
                                                NotesAttachment dupAttachment = _duplicateAttachments[attachmentNameWithDocID].Dequeue();

                                                if (dupAttachment != null && !string.IsNullOrEmpty(dupAttachment.Path))
                                                {
                                                    attachmentPath = dupAttachment.Path;
                                                    _persistentImage.EmbeddedObjectInternalName = Path.GetFileName(attachmentPath);
                                                }
                                            }

                                            attachmentPath = NotesOLEHelper.CreateOleFromFile(attachmentPath);
                                        }
                                    }
                                    else //zero byte attachments, create placeholder ole file
                                    {
                                        // A missing or empty attachment is swapped for a .txt file
                                        // next to it, so "a.doc" becomes "a.txt". The file is
                                        // written only once, and the internal name is left
                                        // unchanged.
                                        attachmentPath = Path.ChangeExtension(attachmentPath, ".txt");
                                        if (!File.Exists(attachmentPath))
                                        {
                                            using (FileStream fs = File.Create(attachmentPath))
                                            {
                                                ASCIIEncoding encoding = new ASCIIEncoding();
                                                fs.Write(encoding.GetBytes("This is an auto created file by Talnelio Exporter to prevent document export failure because of the zero byte attachment."),
                                                    0,
                                                    encoding.GetByteCount("This is an auto created file by Talnelio Exporter to prevent document export failure because of the zero byte attachment."));
                                            }

                                        }
                                        if (!_extractAsDataItem && !_extractAsInfoPath)
                                        {
                                            attachmentPath = NotesOLEHelper.CreateOleFromFile(attachmentPath);
                                        }
                                    }
                                }
                            }
                            (_doc.CurrentParagraph.Elements[_doc.CurrentParagraph.Elements.Count - 1] as Run).Image = new DocumentOM.Image(_persistentImage.Height, _persistentImage.Width, _persistentImage.ImageType, filePath, _persistentImage.HasEmbeddedObject, _persistentImage.IsOLEAttachment, _persistentImage.EmbeddedObjectInternalName, attachmentPath, _persistentImage.EmbeddedObjectProgId);

                            // Returning here skips the plain-image assignment below.
                            return;
                        }
                    }
                }
                (_doc.CurrentParagraph.Elements[_doc.CurrentParagraph.Elements.Count - 1] as Run).Image = new DocumentOM.Image(_persistentImage.Height, _persistentImage.Width, _persistentImage.ImageType, filePath, _persistentImage.HasEmbeddedObject, _persistentImage.IsOLEAttachment, string.Empty, string.Empty, string.Empty);
                #endregion Transform path of attachments with OleLinks/Shared Images and images with trash can
            }
        }

        #endregion ConvertBitmapToGIF
        
        #region GetNotesDocumentLinks

        /// <summary>
        /// Visits every $LINKS item on the note. Each item's value block is locked, the first 2
        /// bytes are skipped, PopulateDocLinks reads the rest, and the block is unlocked in a
        /// finally. If that yields no links, the form note is opened by _formNoteID and its
        /// $FORMLINKS items are read the same way. Any other error code is logged as a warning.
        /// </summary>
        private unsafe void GetNotesDocumentLinks()
        {
            BLOCKID iter;
            ushort slen;
            BLOCKID sValue;
            uint valLen;

            ushort result = NotesApi.NSFItemInfo(_hNote, "$LINKS", (ushort)"$LINKS".Length,
                        out iter, out slen, out sValue, out valLen);

            while (result == UtilConstants.NOERROR)
            {
                if (_psi.StopSignaled)
                    break;

                try
                {
                    // The 2-byte offset skips the prefix ahead of the item data, so
                    // PopulateDocLinks starts on the first link entry.
                    IntPtr bufPtr = new IntPtr(NotesApi.OSLockBlock(sValue) + 2);
                    PopulateDocLinks(bufPtr);
                }
                finally
                {
                    NotesApi.OSUnlockBlock(sValue);
                }
                result = NotesApi.NSFItemInfoNext(_hNote, iter, "$LINKS", (ushort)"$LINKS".Length,
                            out iter, out slen, out sValue, out valLen);
            }

            // ERR_ITEM_NOT_FOUND is the normal end of iteration, and NOERROR here means the loop
            // was stopped early.
            if (result == NotesApi.ERR_ITEM_NOT_FOUND || result == UtilConstants.NOERROR)
            {
                // The form's links are read only when the document itself produced none.
                if (_docLinks.Count == 0)
                {
                    IntPtr formNote = IntPtr.Zero;
                    NOTEID formNoteId = new NOTEID(_formNoteID);

                    try
                    {
                        result = NotesApi.NSFNoteOpen(_dbHandle, formNoteId, 0, out formNote);
                        // A failed open is thrown out of the method; the finally only closes a
                        // note that was actually opened.
                        if (result != NotesApi.NOERROR)
                        {
                            throw new NotesException(NotesUtils.GetAPIError(result));
                        }


                        result = NotesApi.NSFItemInfo(formNote, "$FORMLINKS", (ushort)"$FORMLINKS".Length,
                                  out iter, out slen, out sValue, out valLen);

                        while (result == UtilConstants.NOERROR)
                        {
                            if (_psi.StopSignaled)
                                break;

                            try
                            {
                                IntPtr bufPtr = new IntPtr(NotesApi.OSLockBlock(sValue) + 2);
                                PopulateDocLinks(bufPtr);
                            }
                            finally
                            {
                                NotesApi.OSUnlockBlock(sValue);
                            }
                            
                            result = NotesApi.NSFItemInfoNext(formNote, iter, "$FORMLINKS", (ushort)"$FORMLINKS".Length,
                                out iter, out slen, out sValue, out valLen);
                        }
                    }
                    finally
                    {
                        if (formNote != IntPtr.Zero)
                        {
                            NotesApi.NSFNoteClose(formNote);
                        }
                    }
                }


            }
            else
            {
                string sentence = "Error reading link entries in Note Id: ";
                {
                    uint noteId = Convert.ToUInt32(_noteId);
                    string displayText = string.Format(sentence + noteId.ToString("X8") + ". Description: " + NotesUtils.GetAPIError(result));
                    WriteLog(LogLevel.Error, ExecutionReportEntryType.Warning, DisplayType.NoDisplay, null, displayText);
                }
            }
        }

        #endregion GetNotesDocumentLinks

        #region GetFontTable
        /// <summary>
        /// Seeds face ids 0 to 4 before $FONTS is read, so records that refer to these ids always
        /// resolve. CreateRequiredItems uses face 0 for its blank runs.
        /// </summary>
        private void AddDefaultFonts()
        {
            _doc.AddFontFace(new FontFace(0, "Times New Roman", FontFace.FontFamily.Default, FontFace.FontPitch.Default, false, true));

            _doc.AddFontFace(new FontFace(1, "Helv", FontFace.FontFamily.Default, FontFace.FontPitch.Default, false, true));

            _doc.AddFontFace(new FontFace(2, "Microsoft Sans Serif", FontFace.FontFamily.Default, FontFace.FontPitch.Default, true, true));

            _doc.AddFontFace(new FontFace(3, "Arial", FontFace.FontFamily.Default, FontFace.FontPitch.Default, false, true));

            _doc.AddFontFace(new FontFace(4, "Courier", FontFace.FontFamily.Default, FontFace.FontPitch.Default, false, true));
        }

        /// <summary>
        /// Each $FONTS item's composite buffer is enumerated with CompositeAction. A missing $FONTS
        /// item is reported as a partial import, leaving only the default faces. Any other error is
        /// logged after the loop.
        /// </summary>
        private void GetFontTable()
        {
            AddDefaultFonts();

            BLOCKID iter;
            ushort slen;
            BLOCKID sValue;
            uint valLen;

            ushort result = NotesApi.NSFItemInfo(_hNote, "$FONTS", (ushort)"$FONTS".Length,
                        out iter, out slen, out sValue, out valLen);

            if (result == NotesApi.ERR_ITEM_NOT_FOUND)
            {
                string displayText = string.Format("Font table entry was not found in Note Id: " + Convert.ToUInt32(_noteId).ToString("X8"));
                WriteLog(LogLevel.Warning, ExecutionReportEntryType.ImportedPartially, DisplayType.NoDisplay, null, displayText);
                return;
            }

            while (result == UtilConstants.NOERROR)
            {
                if (_psi.StopSignaled)
                    break;

                NotesApi.EnumCompositeBuffer(sValue,
                                            valLen,
                                            new NotesApi.ActionRoutineProc(CompositeAction),
                                            IntPtr.Zero);

                result = NotesApi.NSFItemInfoNext(_hNote, iter, "$FONTS", (ushort)"$FONTS".Length,
                            out iter, out slen, out sValue, out valLen);
            }

            if (result != NotesApi.ERR_ITEM_NOT_FOUND && result != UtilConstants.NOERROR)
            {
                string displayText = string.Format("Error reading font table entries in Note Id: " + Convert.ToUInt32(_noteId).ToString("X8") + ". Description: " + NotesUtils.GetAPIError(result));
                WriteLog(LogLevel.Error, ExecutionReportEntryType.Warning, DisplayType.NoDisplay, null, displayText);
            }
        }

        #endregion GetFontTable

        #region CreateReuiredItems

	    /// <summary>
	    /// Makes a paragraph through HandleParagraph if none exists. It then appends a blank Run
	    /// (face 0, size 0, no styles, black) when the paragraph is empty, does not end in a Run,
	    /// or ends in a Run that already has an image. This gives each image its own Run.
	    /// </summary>
	    private void CreateRequiredItems()
        {
            if (_doc.CurrentParagraph == null)
            {
                HandleParagraph();
            }

            if (_doc.CurrentParagraph.Elements.Count == 0
                || !(_doc.CurrentParagraph.Elements[_doc.CurrentParagraph.Elements.Count - 1] is Run)
                || (_doc.CurrentParagraph.Elements[_doc.CurrentParagraph.Elements.Count - 1] as Run).Image != null)
            {
                Run r = new Run(new Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM.Font(_doc.GetFontFace(0), 0, false, false, false, false, false, false, false, false, false, Color.Black), string.Empty);
                _doc.CurrentParagraph.AddElement(r);
            }
        }

        #endregion CreateReuiredItems
    }
}
