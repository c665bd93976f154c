using System;
using System.Runtime.InteropServices;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using System.IO;
using System.Drawing;
using System.Text;
using DOM = Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;
using Table = Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM.Table;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows.Forms;
using Talnelio.Common.ExecutionReport;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;
using System.Drawing.Imaging;
using System.Text.RegularExpressions;
using System.Linq;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    /// <summary>
    /// Notes native RTF Handler - parses the native notes structure.
    /// </summary>
    public partial class NotesRTFHandler
    {
        private unsafe void HandleLayoutText(IntPtr recordPtr)
        {
            //Read the CDLAYOUT structure
            CDLAYOUTTEXT* layoutTextPtr = (CDLAYOUTTEXT*)recordPtr.ToPointer();
            CDLAYOUTTEXT layoutText = *layoutTextPtr;

            //Text is next in the CD record so HEADER + SIG_TYPE._CDLAYOUTTEXT gives us the address
            string text = NotesUtils.OSTranslate((byte*)layoutTextPtr + NotesApi.ODSLength(SIG_TYPE._CDLAYOUTTEXT),
                                                 (ushort)(layoutText.Header.Length - NotesApi.ODSLength(SIG_TYPE._CDLAYOUTTEXT)));

            // Each FONT_STYLE bit in Attrib sets one flag on the font.
            FONT_STYLE fs = (FONT_STYLE)layoutText.ElementHeader.FontID.Attrib;

            DOM.Font font = new DOM.Font(
                _doc.GetFontFace(layoutText.ElementHeader.FontID.Face),
                layoutText.ElementHeader.FontID.PointSize,
                (fs & FONT_STYLE.ISBOLD) != 0,
                (fs & FONT_STYLE.ISITALIC) != 0,
                (fs & FONT_STYLE.ISUNDERLINE) != 0,
                (fs & FONT_STYLE.ISSTRIKEOUT) != 0,
                (fs & FONT_STYLE.ISSUPER) != 0,
                (fs & FONT_STYLE.ISSUB) != 0,
                (fs & FONT_STYLE.ISEFFECT) != 0,
                (fs & FONT_STYLE.ISEMBOSS) != 0,
                (fs & FONT_STYLE.ISEXTRUDE) != 0,
                WordML.Helper.GetColor(layoutText.ElementHeader.FontID.Color)
                );
            new DOM.Run(font, text);
            var layoutTextEle = new LayoutText
            {
                Left = layoutText.ElementHeader.wLeft,
                Top = layoutText.ElementHeader.wTop,
                Height = layoutText.ElementHeader.wHeight,
                Width = layoutText.ElementHeader.wWidth,
                LayoutFont = font,
                Text = text
            };
            // The background colour is applied only when bit 0x10000000 of Flags is clear.
            // Otherwise it is left unset.
            if ((layoutText.Flags & 0x10000000u) != 0x10000000u)
            {
                layoutTextEle.BackgroundColor = WordML.Helper.GetColor(layoutText.ElementHeader.byBackColor);
            }
            _doc.StartHandlingLayoutObjects(layoutTextEle);
        }

        private unsafe void HandleLayout(IntPtr recordPtr)
        {
            //Get the notes structure for this layout.
            CDLAYOUT layout = new CDLAYOUT();
            // ODSReadMemory fills the struct from the record and advances recordPtr past it.
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDLAYOUT, (byte*)&layout, 1);

            var layoutObj = new Layout()
            {
                Left = layout.wLeft,
                Height = layout.wHeight,
                Width = layout.wWidth
            };
            // Bit 0 of Flags gives a black border. No other border colour is read from the record.
            if ((layout.Flags & 1u) == 1u)
            {
                layoutObj.BorderColor = Color.Black;
            }
            _doc.StartHandlingLayout(layoutObj);
        }

        private unsafe void HandleCell(IntPtr recordPtr)
        {
            //Read the CDTABLECELL structure
            CDTABLECELL tableCell = new CDTABLECELL();
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDTABLECELL, (byte*)&tableCell, 1);
            TABLECELL_FLAG cellFlags = (TABLECELL_FLAG)tableCell.Flags;
            Cell cell = new Cell
            {
                ColumnSpan = tableCell.ColumnSpan,
                RowSpan = tableCell.RowSpan,
                LeftMargin = tableCell.LeftMargin,
                RightMargin = tableCell.RightMargin,
                InvisibleV = (cellFlags & TABLECELL_FLAG.CDTABLECELL_INVISIBLEV) == TABLECELL_FLAG.CDTABLECELL_INVISIBLEV,
                InvisibleH = (cellFlags & TABLECELL_FLAG.CDTABLECELL_INVISIBLEH) == TABLECELL_FLAG.CDTABLECELL_INVISIBLEH
            };
            // Width is measured between the margins: LeftMargin 200 and RightMargin 1640 give
            // 1440.
            cell.Width = cell.RightMargin - cell.LeftMargin;
            // Bottom wins over center when both bits are set. With neither bit, the cell aligns to
            // the top.
            if ((cellFlags & TABLECELL_FLAG.CDTABLECELL_VALIGNBOTTOM) == TABLECELL_FLAG.CDTABLECELL_VALIGNBOTTOM)
            {
                cell.VAlignment = Table.VAlignment.Bottom;
            }
            else
            {
                if ((cellFlags & TABLECELL_FLAG.CDTABLECELL_VALIGNCENTER) == TABLECELL_FLAG.CDTABLECELL_VALIGNCENTER)
                {
                    cell.VAlignment = Table.VAlignment.Center;
                }
                else
                {
                    cell.VAlignment = Table.VAlignment.Top;
                }
            }
            SetCellBorders(cell, tableCell, cellFlags);
            // A cell with no open table gets an implicit 1x1 fixed table, so it always has a
            // container.
            if (_doc.CurrentTable == null)
            {
                var table = new Table(1, 1)
                {
                    TableLayoutType = "fixed",
                    AutoCellWidth = true
                };
                _doc.StartHandlingTable(table);

            }
            // Cell colour is set only after a table is ensured and only when the table has a
            // colour style.
            if (_doc.CurrentTable != null && _doc.CurrentTable.TableColorStyle != Table.TableColorStyleType.None)
            {
                SetCellColor(cell, tableCell);
            }
            if (_doc.CurrentTable != null)
            {
                _doc.CurrentTable[tableCell.Row][tableCell.Column] = cell;
                _doc.CurrentTable.CurrentCell = cell;
            }
            _doc.StartHandlingCell(cell);
        }

        private void HandleTableEnd()
        {
            _doc.EndHandlingTable();
        }

        private unsafe void HandlePreTableBegin(IntPtr recordPtr)
        {

            CDPRETABLEBEGIN preTableBegin = new CDPRETABLEBEGIN();
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDPRETABLEBEGIN, (byte*)&preTableBegin, 1);
            PRETABLE_FLAG preTableFlags = (PRETABLE_FLAG)preTableBegin.Flags;
            Table table = new Table(preTableBegin.Rows, preTableBegin.Columns)
                            {
                                HasPreTableBeginCD = true,
                                MinRowHeight = preTableBegin.MinRowHeight,
                                BorderColor = WordML.Helper.GetColor(ref preTableBegin.InnerBorderColor),
                                StyleColor1 = WordML.Helper.GetColor(preTableBegin.StyleColor1),
                                StyleColor2 = WordML.Helper.GetColor(preTableBegin.StyleColor2),
                                AutoCellWidth = (preTableFlags & PRETABLE_FLAG.CDPRETABLE_AUTO_CELL_WIDTH) == PRETABLE_FLAG.CDPRETABLE_AUTO_CELL_WIDTH,
                                FitToWindow = (preTableFlags & PRETABLE_FLAG.CDPRETABLE_WIDTHSAMEASWINDOW) == PRETABLE_FLAG.CDPRETABLE_WIDTHSAMEASWINDOW
                            };

            _doc.StartHandlingTable(table);
        }

        private unsafe void HandleTableBegin(IntPtr recordPtr)
        {
            //Read the CDTABLEBEGIN structure
            CDTABLEBEGIN tableBegin = new CDTABLEBEGIN();
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDTABLEBEGIN, (byte*)&tableBegin, 1);

            Table table;

            // A table opened by CDPRETABLEBEGIN is reused, so the pre-table record must come
            // first. Otherwise an implicit 1x1 fixed table is started.
            if (_doc.CurrentTable == null || _doc.CurrentTable.HasPreTableBeginCD == false)
            {
                table = new Table(1, 1) { TableLayoutType = "fixed", AutoCellWidth = true, HasPreTableBeginCD = false };
                _doc.StartHandlingTable(table);
            }
            table = _doc.CurrentTable;
            TABLEBEGIN_FLAG beginFlags = (TABLEBEGIN_FLAG)tableBegin.Flags;
            table.BorderEmboss = (beginFlags & TABLEBEGIN_FLAG.CDTABLE_3D_BORDER_EMBOSS) == TABLEBEGIN_FLAG.CDTABLE_3D_BORDER_EMBOSS;
            table.BorderExtrude = (beginFlags & TABLEBEGIN_FLAG.CDTABLE_3D_BORDER_EXTRUDE) == TABLEBEGIN_FLAG.CDTABLE_3D_BORDER_EXTRUDE;
            // FitToMargin is set only when the table does not already fit the window.
            if ((table.FitToWindow == false) && ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_AUTO_CELL_WIDTH) == TABLEBEGIN_FLAG.CDTABLE_AUTO_CELL_WIDTH)) table.FitToMargin = true;
            // The solid background takes StyleColor1, which is read only from CDPRETABLEBEGIN.
            if ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_SOLID) == TABLEBEGIN_FLAG.CDTABLE_SOLID)
                if (_doc.CurrentTable != null)
                    table.BackgroundColor = _doc.CurrentTable.StyleColor1;
            // The V4 border flag selects which pair of spacing fields applies.
            if ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_V4_BORDERS) == TABLEBEGIN_FLAG.CDTABLE_V4_BORDERS)
            {
                table.HSpacing = tableBegin.V4HorizInterCellSpace;
                table.VSpacing = tableBegin.V4VertInterCellSpace;
            }
            else
            {
                table.HSpacing = tableBegin.HorizInterCellSpace;
                table.VSpacing = tableBegin.VertInterCellSpace;
            }
            table.LeftMargin = tableBegin.LeftMargin;
            // With neither alignment flag set, the table keeps its default alignment.
            if ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_ALIGNED_RIGHT) == TABLEBEGIN_FLAG.CDTABLE_ALIGNED_RIGHT)
            {
                table.TableAlignment = Table.Alignment.Right;
            }
            else if ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_ALIGNED_CENTER) == TABLEBEGIN_FLAG.CDTABLE_ALIGNED_CENTER)
            {
                table.TableAlignment = Table.Alignment.Center;
            }
            // The first matching flag in this order decides the colour style.
            if ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_LEFT) == TABLEBEGIN_FLAG.CDTABLE_LEFT)
                table.TableColorStyle = Table.TableColorStyleType.CDTABLE_LEFT;
            else if ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_LEFTTOP) == TABLEBEGIN_FLAG.CDTABLE_LEFTTOP)
                table.TableColorStyle = Table.TableColorStyleType.CDTABLE_LEFTTOP;
            else if ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_RIGHT) == TABLEBEGIN_FLAG.CDTABLE_RIGHT)
                table.TableColorStyle = Table.TableColorStyleType.CDTABLE_RIGHT;
            else if ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_RIGHTTOP) == TABLEBEGIN_FLAG.CDTABLE_RIGHTTOP)
                table.TableColorStyle = Table.TableColorStyleType.CDTABLE_RIGHTTOP;
            else if ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_SOLID) == TABLEBEGIN_FLAG.CDTABLE_SOLID)
                table.TableColorStyle = Table.TableColorStyleType.CDTABLE_SOLID;
            else if ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_TOP) == TABLEBEGIN_FLAG.CDTABLE_TOP)
                table.TableColorStyle = Table.TableColorStyleType.CDTABLE_TOP;
            else if ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_ALTERNATINGCOLS) == TABLEBEGIN_FLAG.CDTABLE_ALTERNATINGCOLS)
                table.TableColorStyle = Table.TableColorStyleType.CDTABLE_ALTERNATINGCOLS;
            else if ((beginFlags & TABLEBEGIN_FLAG.CDTABLE_ALTERNATINGROWS) == TABLEBEGIN_FLAG.CDTABLE_ALTERNATINGROWS)
                table.TableColorStyle = Table.TableColorStyleType.CDTABLE_ALTERNATINGROWS;
            else
                table.TableColorStyle = Table.TableColorStyleType.None;
        }
        private unsafe void HandleBorderInfo(IntPtr recordPtr)
        {

            //Read the CDBORDERINFO structure
            CDBORDERINFO borderInfo = new CDBORDERINFO();
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDBORDERINFO, (byte*)&borderInfo, 1);
            // A current paragraph takes precedence over a table. Border colour is applied only to
            // paragraphs.
            if (_doc.CurrentElement is Paragraph)
            {
                if (_doc.CurrentParagraph.Border == null)
                    _doc.CurrentParagraph.Border = new Paragraph.BorderStyle();

                _doc.CurrentParagraph.Border.StyleType = borderInfo.BorderStyle;
                _doc.CurrentParagraph.Border.TopBorderWidth = borderInfo.BorderWidthTop;
                _doc.CurrentParagraph.Border.LeftBorderWidth = borderInfo.BorderWidthLeft;
                _doc.CurrentParagraph.Border.BottomBorderWidth = borderInfo.BorderWidthBottom;
                _doc.CurrentParagraph.Border.RightBorderWidth = borderInfo.BorderWidthRight;
                _doc.CurrentParagraph.Border.BorderColor = WordML.Helper.GetColor(ref borderInfo.Color);

            }
            else if (_doc.CurrentTable != null)
            {
                Table table = _doc.CurrentTable;
                table.BorderStyle = borderInfo.BorderStyle;
                table.BorderWidthTop = borderInfo.BorderWidthTop;
                table.BorderWidthLeft = borderInfo.BorderWidthLeft;
                table.BorderWidthButtom = borderInfo.BorderWidthBottom;
                table.BorderWidthRight = borderInfo.BorderWidthRight;

            }
        }

        private unsafe void PopulateDocLinks(IntPtr recordPtr)
        {
            LIST tableSizes = new LIST();
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._LIST, (byte*)&tableSizes, 1);
            // The LIST header is followed by ListEntries NOTELINK structs laid out back to back. A
            // stop signal leaves the list partly filled.
            for (int i = 0; i < tableSizes.ListEntries; i++)
            {
                if (_psi.StopSignaled)
                    break;
                _docLinks.Add((NOTELINK)Marshal.PtrToStructure(recordPtr, typeof(NOTELINK)));
                // Advances by the marshalled size of NOTELINK to reach the next entry.
                recordPtr = (IntPtr)((long)recordPtr + Marshal.SizeOf(typeof(NOTELINK)));
            }
        }

        private unsafe void HandleOleBegin(IntPtr recordPtr)
        {
            //Reset
            _isOleEnded = false;
            string fileName = _persistentImage.GetFileName();
            //Read the CDOLEBEGIN structure
            CDOLEBEGIN* oleBeginPtr = (CDOLEBEGIN*)recordPtr.ToPointer();
            CDOLEBEGIN oleBegin = *oleBeginPtr;
            // Kept for HandleWinMetaSegment, which uses it to decide whether to look for a title.
            _currentOleClipFormat = (ClipboardFormat)oleBegin.ClipFormat;
            //Name is next in the CD record so HEADER + SIG_TYPE._CDOLEBEGIN gives us the address
            string internalName = NotesUtils.OSTranslate((byte*)oleBeginPtr + NotesApi.ODSLength(SIG_TYPE._CDOLEBEGIN),
                                                         (ushort)(oleBegin.Header.Length - NotesApi.ODSLength(SIG_TYPE._CDOLEBEGIN)));
            // The first 8 characters of the name are passed to the extract call. A name shorter
            // than 8 throws ArgumentOutOfRangeException.
            ushort result = NotesApi.NSFNoteExtractOLE2Object(_hNote, internalName.Substring(0, 8), fileName, IntPtr.Zero, true, 0);
            IntPtr hNote = IntPtr.Zero;
            try
            {
                // If the object is not stored in this note, the form note is opened and searched
                // instead. Only that handle is closed in the finally block; _hNote is left open.
                if (result == NotesApi.ERR_ITEM_NOT_FOUND)
                {
                    NOTEID noteId = new NOTEID(_formNoteID);
                    result = NotesApi.NSFNoteOpen(_dbHandle, noteId, 0, out hNote);
                    if (result == 0)
                    {
                        result = NotesApi.NSFNoteExtractOLE2Object(hNote, internalName.Substring(0, 8), fileName, IntPtr.Zero, true, 0);
                    }
                }


                if (result == 0 && _attachments != null)
                {
                    // The note ID is formatted as 8 upper-case hex digits, so note 0x1A2B with
                    // name "ABC12345" gives "00001A2B_ABC12345".
                    string noteId = Convert.ToUInt32(_noteId).ToString("X8");
                    internalName = noteId + "_" + internalName;
                    _persistentImage.EmbeddedObjectInternalName = internalName;
                    _persistentImage.EmbeddedObjectDisplayName = internalName;
                    _persistentImage.HasEmbeddedObject = true;
                    _persistentImage.IsOLEAttachment = true;
                    _persistentImage.EmbeddedObjectProgId = NotesOLEHelper.GetProgIdFromOle(fileName, internalName, _executionReport);

                    NotesOLEHelper.ExtractOleFromNotes(fileName);

                    // Add a new OLEObject
                    if (_extractAsDataItem || _extractAsInfoPath)
                    {
                        // OleObjects is read through NotesUtils rather than per call, so a name
                        // already added is not added again.
                        if (!NotesUtils.OleObjects.Exists(x => x.Name == internalName))
                        {
                            NotesUtils.OleObjects.Add(new OLEObject(internalName));
                        }
                    }

                    // Keyed by the prefixed name, which HandleWinMetaSegment may later replace
                    // with a title.
                    _attachments[internalName] = fileName + ".bin";
                    _attachmentToFieldName[internalName] = _currentFieldName;
                }
                else
                {
                    // Reaching here with result 0 means the extraction worked but _attachments is
                    // null.
                    string msg = "OLE object '" + internalName + "' in Note Id: " +
                                 Convert.ToUInt32(_noteId).ToString("X8") +
                                 " could not be extracted.Description: " +
                                 (result == 0
                                      ? "_attachments object is null."
                                      : NotesUtils.GetAPIError(result));
                    WriteLog(LogLevel.Error,
                             ExecutionReportEntryType.Error,
                             DisplayType.LogAndDisplay,
                             null,
                             msg);
                }
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                    NotesApi.NSFNoteClose(hNote);
            }
        }

        private unsafe void HandleWinMetaHeader(IntPtr recordPtr)
        {
            CDWINMETAHEADER* winMetaHeaderPtr = (CDWINMETAHEADER*)recordPtr.ToPointer();
            CDWINMETAHEADER winMetaHeader = *winMetaHeaderPtr;
            // HandleWinMetaSegment reads this count, so the header record must be handled before
            // its segments.
            _currentOleMetaSegementCount = winMetaHeader.SegmentCount;
        }

        private unsafe void HandleWinMetaSegment(IntPtr recordPtr)
        {
            // Document extraction does not rename OLE objects.
            if (_extractAsDocument)
                return;

            // Only an icon clip format, or a metafile in a single segment, is scanned for a title.
            // Multi-segment metafiles of other formats keep the name set in HandleOleBegin.
            if (_currentOleClipFormat != ClipboardFormat.DDEFORMAT_ICON && _currentOleMetaSegementCount > 1)
                return;

            CDWINMETASEG winMetaSeg = new CDWINMETASEG();
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDWINMETASEG, (byte*)&winMetaSeg, 1);

            // ODSReadMemory has moved recordPtr past the CDWINMETASEG fixed part, so it now points
            // at the segment data, which is read as SEGSIZE ushort words.
            ushort* winMetaSegPtr = (ushort*)recordPtr.ToPointer();
            StringBuilder sb = new StringBuilder();
            bool moveToTitle = false;
            string title = string.Empty;
            for (int i = 0; i < winMetaSeg.SEGSIZE; i++)
            {
                // Each ushort word is split into its two bytes and decoded as UTF-8, so one word
                // adds up to two characters to the buffer.
                string tempStr = Encoding.UTF8.GetString(BitConverter.GetBytes(winMetaSegPtr[i]));
                sb.Append(tempStr);
                // The accumulated text is checked against two fixed marker sequences. When either
                // one closes the buffer, the characters that follow are collected into the title.
                // A title built from several pieces gets a space between them.
                if (sb.ToString().EndsWith("\0\0\0\0\0`\0K\0") || sb.ToString().EndsWith("\0\0\0\0\0`\0Q\0"))
                {
                    moveToTitle = true;
                    if (!string.IsNullOrEmpty(title))
                        title += " ";
                }
                else
                {
                    // Value should always end with \u0005. 
                    // Also sometimes value can start with \u0005
                    if (!string.IsNullOrEmpty(title))
                    {
                        if (tempStr.StartsWith('\u0005'.ToString()) || tempStr.EndsWith('\u0005'.ToString()))
                        {
                            // Make sure the last character is \u0005
                            if (tempStr.EndsWith('\u0005'.ToString()) && tempStr.Length > 1)
                            {                                
                                title += tempStr.Substring(0, tempStr.Length - 1);
                            }
                            break;
                        }
                    }


                    if (moveToTitle)
                    {
                        // A NUL at either end of a chunk closes the current title piece. A later
                        // marker can then start another piece.
                        if (tempStr.EndsWith("\0") || tempStr.StartsWith("\0"))
                        {
                            if (tempStr.EndsWith("\0") && !tempStr.StartsWith("\0") && tempStr.Length > 1)
                            {
                                title += tempStr.Substring(0, tempStr.Length - 1);
                            }
                            moveToTitle = false;                            
                        }                        
                        else
                        {
                            title += tempStr;
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(title))
            {
                var matches = Regex.Matches(sb.ToString(), @"(?<=\0!"+'\u0005'+")(.*)(?=!\0)");
                foreach (Match match in matches)
                {
                    foreach (Capture capture in match.Captures)
                    {
                        title = capture.Value;
                        Array.ForEach(Path.GetInvalidPathChars(), c => title = title.Replace(c.ToString(), string.Empty));
                    }
                }
            }

            // The title is applied to the OLEObject most recently added by HandleOleBegin. That
            // only happens when extracting as data item or InfoPath; with nothing added, the
            // segment is only logged.
            if (NotesUtils.OleObjects.Count < 1)
            {
                Log.WriteLine("Failed to get OLE Object", "RTF Handler : No oleObjects added with title : {0} and note id", title, _noteId);
                return;
            }
            OLEObject oleObj = NotesUtils.OleObjects[NotesUtils.OleObjects.Count - 1];
            // With no title, the object keeps its note-ID-prefixed name and is flagged with
            // IsRequiredORC.
            if (string.IsNullOrEmpty(title))
            {
                oleObj.IsRequiredORC = true;
                return;
            }

            // One pass over double spaces: "a  b" becomes "a b", but three spaces become two.
            string internalName = title.Replace("  ", " ");
            Array.ForEach(Path.GetInvalidFileNameChars(), c => internalName = internalName.Replace(c.ToString(), string.Empty));
            // Only the last extension is removed: "Q1.Report.xlsx" becomes "Q1.Report".
            internalName = Path.GetFileNameWithoutExtension(internalName);
            // Makes the key unique by adding a counter. If "Report" is taken this tries "Report1",
            // then "Report2", and so on. oldName is itself a key, so the new name never equals it.
            if (_attachments.ContainsKey(internalName))
            {
                int i = 0;
                string newName;
                do
                {
                    newName = internalName + (++i);
                }
                while (_attachments.ContainsKey(newName));
                internalName = newName;
            }

            string oldName = oleObj.Name;
            _persistentImage.EmbeddedObjectInternalName = internalName;
            _persistentImage.EmbeddedObjectDisplayName = internalName;
            oleObj.Name = internalName;

            oleObj.IsRequiredORC = false;
            string oldFileName;
            // Moves the attachment file and field name from the old key to the new one. If oldName
            // has no entry, the new key maps to null.
            _attachments.TryGetValue(oldName, out oldFileName);
            string fieldName;
            _attachmentToFieldName.TryGetValue(oldName, out fieldName);
            _attachments.Remove(oldName);
            _attachments[internalName] = oldFileName;
            _attachmentToFieldName[internalName] = fieldName;


        }
    }
}
