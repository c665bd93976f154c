using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

using Talnelio.Common;
using Talnelio.Common.ExecutionReport;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    public partial class NotesRTFHandler
    {
        private void HandleParagraph()
        {
            if (_doc.CurrentElement is Table)
            {
                if (_doc.CurrentTable.CurrentCell == null)
                {
                    _doc.CurrentTable[0][0] = new Cell();
                    _doc.StartHandlingCell(_doc.CurrentTable[0][0]);
                }
            }
            Paragraph paragraph = new Paragraph();
            _doc.StartHandlingParagraph(paragraph);
        }

        private unsafe void HandleHref(IntPtr recordPtr)
        {
            CDRESOURCE* pResource = (CDRESOURCE*)recordPtr.ToPointer();
            CDRESOURCE resource = *pResource;
            if (resource.Type == (ushort)CDRESOURCE_TYPE.EXTFILE)
            {
                try
                {
                    string url = string.Empty;
                    //Lotus formula is used to compute the URL to the resource
                    if ((resource.Flags == (uint)CDRESOURCE_FLAGS.RESOURCE_HAS_FORMULA) && (resource.ResourceClass == (ushort)CDRESOURCE_CLASS.CDRESOURCE_CLASS_UNKNOWN))
                    {
                        IntPtr ptrFormula = (IntPtr)((byte*)pResource + NotesApi.ODSLength(SIG_TYPE._CDRESOURCE));
                        string byteArray = NotesUtils.DecompileFormula(ptrFormula);
                        object targetPtr = NotesUtils.RunFormula(byteArray, _dbHandle, _hNote);

                        List<string> links = NotesUtils.GetListString(targetPtr);
                        if (links.Count > 0)
                        {
                            url = links[0];
                        }
                    }
                    else
                    {
                        url = NotesUtils.OSTranslate((byte*)pResource + NotesApi.ODSLength(SIG_TYPE._CDRESOURCE) + resource.ServerHintLength + resource.FileHintLength, resource.Length1);
                    }

                    url = url.TrimEnd('\0');
                    if (IsNotesIntraDocLink(url))
                    {
                        url = FormatNotesIntraDocLinkToHttpLink(url);
                    }
                    else if (IsDominoLinkWithReplicaID(url))
                    {
                        url = FormatDominoLinkWithRepID(url);
                    }

                    CreateRequiredItems();

                    Link link = new Link(url);
                    _doc.CurrentParagraph.AddElement(link);
                    _url = url;
                }
                catch (Exception ex)
                {
                    String logMessage = string.Format("Failed extracting a hyperlink in Note Id: " + Convert.ToUInt32(_noteId).ToString("X8") + ".");
                    WriteLog(LogLevel.Detailed, ExecutionReportEntryType.Exception, DisplayType.LogAndDisplay, ex, logMessage);
                }
            }
            else if (resource.Type == (int)CDRESOURCE_TYPE.EXTREF)
            {
                string elementName = string.Empty;
                if ((resource.Flags & (uint)CDRESOURCE_FLAGS.RESOURCE_HAS_FORMULA) == (uint)CDRESOURCE_FLAGS.RESOURCE_HAS_FORMULA)
                {
                    IntPtr ptrFormula = (IntPtr)((byte*)pResource + NotesApi.ODSLength(SIG_TYPE._CDRESOURCE) + sizeof(TIMEDATE));
                    object elementValue = NotesUtils.RunFormula(NotesUtils.DecompileFormula(ptrFormula), _dbHandle, _hNote);
                    if (elementValue is string)
                    {
                        elementName = elementValue.ToString();
                    }
                    else if ((elementValue is List<string>) && ((List<string>)elementValue).Count == 1)
                    {
                        elementName = ((List<string>)elementValue)[0];
                    }
                }
                else
                {
                    elementName = NotesUtils.OSTranslate((byte*)pResource + NotesApi.ODSLength(SIG_TYPE._CDRESOURCE) + sizeof(TIMEDATE), resource.Length1);
                }

                if (elementName.Contains("|"))
                    elementName = elementName.Substring(0, elementName.IndexOf("|"));

                IntPtr externalDbHandle;
                if (!OpenExtDB(pResource, elementName, out externalDbHandle))
                {
                    return;
                }
                if (externalDbHandle == IntPtr.Zero)
                {
                    externalDbHandle = _dbHandle;
                    _isSameDb = true;
                }
                switch ((CDRESOURCE_CLASS)resource.ResourceClass)
                {
                    case CDRESOURCE_CLASS.CDRESOURCE_CLASS_SHAREDIMAGE:
                        {
                            GetSharedImage(externalDbHandle, elementName);
                            break;
                        }
                    case CDRESOURCE_CLASS.CDRESOURCE_CLASS_VIEW:
                    case CDRESOURCE_CLASS.CDRESOURCE_CLASS_FOLDER:
                        {
                            _replicaID = string.Empty;
                            ReadReplicaID(externalDbHandle);
                            if (!string.IsNullOrEmpty(_replicaID))
                            {
                                string viewUrl = GetViewLink(externalDbHandle, elementName);

                                if (IsNotesIntraDocLink(viewUrl))
                                {
                                    viewUrl = FormatNotesIntraDocLinkToHttpLink(viewUrl);
                                }

                                CreateRequiredItems();

                                Link link = new Link(viewUrl);
                                _doc.CurrentParagraph.AddElement(link);
                                _url = viewUrl;
                            }
                            break;
                        }
                }
            }
        }

        private void GetSharedImage(IntPtr externalDbHandle, string elementName)
        {
            IntPtr noteHandle = IntPtr.Zero;
            try
            {
                List<string> formats = new List<string>() { elementName };
                if (string.IsNullOrEmpty(Path.GetExtension(elementName)))
                {
                    // Add extensions to element name
                    formats.Add(string.Format("{0}.{1}", elementName, "gif"));
                    formats.Add(string.Format("{0}.{1}", elementName, "bmp"));
                    formats.Add(string.Format("{0}.{1}", elementName, "jpg"));
                }

                ushort error = 0;
                // Iterate through possible formats
                foreach (string format in formats)
                {
                    // Find element as design element in $Resource
                    NOTEID noteId;
                    error = NotesApi.NIFFindDesignNote(externalDbHandle == IntPtr.Zero ? _dbHandle : externalDbHandle, format, (byte)NOTE_CLASS.NOTE_CLASS_FORM, out noteId);
                    if (error != 0)
                    {
                        elementName = NotesUtils.ConvertToLMBCS(format);
                        error = NotesApi.NIFFindDesignNote(externalDbHandle == IntPtr.Zero ? _dbHandle : externalDbHandle, elementName, (byte)NOTE_CLASS.NOTE_CLASS_FORM, out noteId);
                    }
                    if (error != 0)
                    {
                        continue;
                    }

                    // Open the return design element
                    error = NotesApi.NSFNoteOpen(externalDbHandle == IntPtr.Zero ? _dbHandle : externalDbHandle, noteId, 0, out noteHandle);
                    if (error != 0)
                    {
                        throw new NotesException(NotesUtils.GetAPIError(error));
                    }

                    // Check if the note contains the $ImageData item
                    BLOCKID itemBlockId;
                    ushort itemValueLength;
                    BLOCKID itemValueBlockId;
                    uint itemValueDataTypeLength;
                    error = NotesApi.NSFItemInfo(noteHandle, "$IMAGEDATA", (ushort)"$IMAGEDATA".Length, out itemBlockId, out itemValueLength, out itemValueBlockId, out itemValueDataTypeLength);
                    if (error == NotesApi.ERR_ITEM_NOT_FOUND)
                    {
                        //item is not present
                        continue;
                    }

                    while (error == 0)
                    {
                        if (_psi.StopSignaled)
                        {
                            break;
                        }
                        _persistentImage.IsSharedImage = true;
                        NotesApi.EnumCompositeBuffer(itemValueBlockId, itemValueDataTypeLength, CompositeAction, IntPtr.Zero);
                        error = NotesApi.NSFItemInfoNext(noteHandle, itemBlockId, "$IMAGEDATA", (ushort)"$IMAGEDATA".Length,
                                                               out itemBlockId, out itemValueLength, out itemValueBlockId, out itemValueDataTypeLength);
                    }
                    error = 0; //break out from the loop or reset error (avoiding the error to get inherited to other images)
                    break;
                }

                if (error != 0)
                {
                    throw new NotesException(NotesUtils.GetAPIError(error));
                }
            }
            catch (Exception ex)
            {
                string logMessage = "Failed extracting shared image '" + elementName + "' in Note Id: " + Convert.ToUInt32(_noteId).ToString("X8") + ".";
                WriteLog(LogLevel.Detailed, ExecutionReportEntryType.Exception, DisplayType.LogAndDisplay, ex, logMessage);
            }
            finally
            {
                if (noteHandle != IntPtr.Zero)
                {
                    NotesApi.NSFNoteClose(noteHandle);
                }

                if (!_isSameDb && externalDbHandle != IntPtr.Zero)
                {
                    NotesApi.NSFDbClose(externalDbHandle);
                }
            }
        }

        private string GetViewLink(IntPtr externalDbHandle, string elementName)
        {
            try
            {
                //For views find note information, and open available views in the db.
                NOTEID viewNoteId;
                ushort error = NotesApi.NIFFindDesignNote(externalDbHandle, elementName, (byte)NOTE_CLASS.NOTE_CLASS_VIEW, out viewNoteId);
                if (error != 0)
                {
                    elementName = NotesUtils.ConvertToLMBCS(elementName);
                    error = NotesApi.NIFFindDesignNote(externalDbHandle, elementName, (byte)NOTE_CLASS.NOTE_CLASS_VIEW, out viewNoteId);
                }
                if (error != 0)
                {
                    throw new NotesException(NotesUtils.GetAPIError(error));
                }

                try
                {
                    ORIGINATORID oid;
                    TIMEDATE modified;
                    ushort notinFileFolder;

                    error = NotesApi.NSFDbGetNoteInfo(externalDbHandle, viewNoteId, out oid, out modified, out notinFileFolder);
                    if (error != 0)
                    {
                        throw new NotesException(NotesUtils.GetAPIError(error));
                    }
                    string noteId = string.Format("{0}{1}{2}", oid.File.Innards1.ToString("X8"), oid.File.Innards0.ToString("X8"), oid.Note.Innards0.ToString("X8"));
                    return string.Format("notes:///{0}/{1}", _replicaID, noteId);
                }
                catch (Exception ex)
                {
                    string logMessage = string.Format("Error reading view ID of view '{0}'.", elementName);
                    WriteLog(LogLevel.Detailed, ExecutionReportEntryType.Exception, DisplayType.LogAndDisplay, ex, logMessage);
                }
            }
            catch (Exception ex)
            {
                string logMessage = string.Format("Error reading note ID of view '{0}'.", elementName);
                WriteLog(LogLevel.Detailed, ExecutionReportEntryType.Exception, DisplayType.LogAndDisplay, ex, logMessage);
            }
            finally
            {
                if (!_isSameDb && externalDbHandle != IntPtr.Zero)
                {
                    NotesApi.NSFDbClose(externalDbHandle);
                }
            }
            return "";
        }

        private void ReadReplicaID(IntPtr dbHandle)
        {
            try
            {
                //read database information
                DBREPLICAINFO DBInfo = new DBREPLICAINFO();
                NotesApi.NSFDbReplicaInfoGet(dbHandle, out DBInfo);
                _replicaID = DBInfo.ID.Innards0.ToString("X16");
            }
            catch
            {
                string logMessage = string.Format("Error reading replica ID of database.");
                WriteLog(LogLevel.Detailed, ExecutionReportEntryType.Exception, DisplayType.NoDisplay, null, logMessage);
            }
        }

        private unsafe bool OpenExtDB(CDRESOURCE* pResource, string elementName, out IntPtr externalDbHandle)
        {
            //Extract DBID
            byte[] dbIdBytes = new byte[sizeof(DBID)];
            Marshal.Copy((IntPtr)((byte*)pResource + NotesApi.ODSLength(SIG_TYPE._CDRESOURCE)), dbIdBytes, 0, sizeof(DBID));
            IntPtr src = Marshal.AllocHGlobal(Marshal.SizeOf(dbIdBytes[0]) * sizeof(DBID));
            externalDbHandle = IntPtr.Zero;
            ushort error = 0;
            try
            {
                Marshal.Copy(dbIdBytes, 0, src, sizeof(DBID));

                TIMEDATE* pModifiedTime = (TIMEDATE*)src.ToPointer();
                DBID* pDBID = (DBID*)src.ToPointer();

                TIMEDATE modifiedTime = *pModifiedTime;
                DBID dbid = *pDBID;

                if (modifiedTime.Innards0 > 0)
                {
                    try
                    {
                        //to validate if there are no problems with the DBID in note (Link1)
                        modifiedTime.ToDateTime();
                    }
                    catch (Exception ex)
                    {
                        string logMessage = "Error reading link entries in Note Id: " + Convert.ToUInt32(_noteId).ToString("X8") + ". Unable to compute Replica Id of the database containing the image.";
                        if (!DisplayedMessages.Contains(logMessage))
                        {
                            WriteLog(LogLevel.Detailed, ExecutionReportEntryType.Exception, DisplayType.LogAndDisplay, ex, logMessage);
                            DisplayedMessages.Add(logMessage);
                        }
                        return false;
                    }

                    IntPtr sessionHandle = IntPtr.Zero;

                    //Open Cloned Database on local
                    try
                    {
                        StringBuilder dbPath = new StringBuilder(255);
                        error = NotesApi.NSFDbOpen(string.Empty, ref sessionHandle);
                        if (error != 0)
                        {
                            string logMessage = string.Format("Unable to open database containing shared resource or named element '{0}'.", elementName);
                            if (!DisplayedMessages.Contains(logMessage))
                            {
                                WriteLog(LogLevel.Detailed, ExecutionReportEntryType.Exception, DisplayType.LogAndDisplay, new NotesException(NotesUtils.GetAPIError(error)), logMessage);
                                DisplayedMessages.Add(logMessage);
                            }
                            return false;
                        }

                        IntPtr dbIdPtr = (IntPtr)(&dbid);
                        error = NotesApi.NSFDbLocateByReplicaID(sessionHandle, dbIdPtr, dbPath, 255);
                        if (error != 0)
                        {
                            string logMessage = string.Format("Unable to locate database containing shared resource or named element '{0}'.", elementName);
                            if (!DisplayedMessages.Contains(logMessage))
                            {
                                WriteLog(LogLevel.Detailed, ExecutionReportEntryType.Exception, DisplayType.LogAndDisplay, new NotesException(NotesUtils.GetAPIError(error)), logMessage);
                                DisplayedMessages.Add(logMessage);
                            }
                            return false;
                        }
                        error = NotesApi.NSFDbOpen(dbPath.ToString(), ref externalDbHandle);
                        if (error != 0)
                        {
                            string logMessage = string.Format("Unable to open database '{0}' containing shared resource or named element '{1}'.", dbPath, elementName);
                            if (!DisplayedMessages.Contains(logMessage))
                            {
                                WriteLog(LogLevel.Detailed, ExecutionReportEntryType.Exception, DisplayType.LogAndDisplay, new NotesException(NotesUtils.GetAPIError(error)), logMessage);
                                DisplayedMessages.Add(logMessage);
                            }
                            return false;
                        }
                    }
                    finally
                    {
                        if (sessionHandle != IntPtr.Zero)
                        {
                            NotesApi.NSFDbClose(sessionHandle);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string logMessage = "Error reading link entries in Note Id: " + Convert.ToUInt32(_noteId).ToString("X8") + ". Description: " + NotesUtils.GetAPIError(error);
                if (!DisplayedMessages.Contains(logMessage))
                {
                    WriteLog(LogLevel.Detailed, ExecutionReportEntryType.Exception, DisplayType.LogAndDisplay, ex, logMessage);
                    DisplayedMessages.Add(logMessage);
                }
                return false;
            }
            finally
            {
                Marshal.FreeHGlobal(src);
            }

            return true;
        }

        private unsafe void HandleKeyword(IntPtr recordPtr)
        {
            CDKEYWORD* pKeyword = (CDKEYWORD*)recordPtr.ToPointer();
            CDKEYWORD keyword = *pKeyword;
            ushort length;

            byte* keywordPtr = (byte*)(pKeyword + 1) + keyword.Keywords;

            IntPtr src = (IntPtr)keywordPtr;

            FONT_STYLE fontstyle = (FONT_STYLE)keyword.FontID.Attrib;
            byte fontSize = (keyword.FontID.PointSize);
            byte fontColor = keyword.FontID.Color;
            FontFace fontFace = _doc.GetFontFace(keyword.FontID.Face);

            char[] checkedValue = NotesUtils.OSTranslate((byte*)(pKeyword + 1), keyword.Keywords).ToCharArray();
            NotesApi.ODSReadMemory(ref src, SIG_TYPE._WORD, (byte*)&length, 1);

            int runTextPosition = 2 * (length + 1);

            IDictionary<Run, bool> selectedRuns = new Dictionary<Run, bool>();

            CDKEYWORD_TYPE keywordType = (CDKEYWORD_TYPE)keyword.Flags;
            ushort interfaceType = 0;
            if ((keywordType & CDKEYWORD_TYPE.CDKEYWORD_RADIO) == CDKEYWORD_TYPE.CDKEYWORD_RADIO)
            {
                interfaceType = (ushort)((ushort)keywordType & 0x1);
            }
            else if ((keywordType & CDKEYWORD_TYPE.CDKEYWORD_FRAME_3D) == 0)
            {
                interfaceType = (ushort)((ushort)keywordType & (ushort)0x0);
            }

            if (((keywordType & CDKEYWORD_TYPE.CDKEYWORD_FRAME_3D) == 0) || (keywordType & CDKEYWORD_TYPE.CDKEYWORD_RADIO) == CDKEYWORD_TYPE.CDKEYWORD_RADIO)
            {
                for (int i = 0; i < keyword.Keywords; ++i)
                {
                    if (_psi.StopSignaled)
                    {
                        break;
                    }
                    ushort length1;
                    NotesApi.ODSReadMemory(ref src, SIG_TYPE._WORD, (byte*)&length1, 1);
                    string cleanText = NotesUtils.OSTranslate((byte*)(pKeyword + 1) + keyword.Keywords + runTextPosition, (ushort)length1);
                    if (cleanText.Contains("|"))
                    {
                        cleanText = cleanText.Substring(0, cleanText.IndexOf('|'));
                    }
                    Run run = new Run(new Font(fontFace, fontSize, (fontstyle & FONT_STYLE.ISBOLD) != 0, (fontstyle & FONT_STYLE.ISITALIC) != 0, (fontstyle & FONT_STYLE.ISUNDERLINE) != 0, (fontstyle & FONT_STYLE.ISSTRIKEOUT) != 0, (fontstyle & FONT_STYLE.ISSUPER) != 0, (fontstyle & FONT_STYLE.ISSUB) != 0, (fontstyle & FONT_STYLE.ISEFFECT) != 0, (fontstyle & FONT_STYLE.ISEMBOSS) != 0, (fontstyle & FONT_STYLE.ISEXTRUDE) != 0, WordML.Helper.GetColor(fontColor)), cleanText);
                    selectedRuns[run] = checkedValue[i] == '1';
                    runTextPosition += length1;
                }
            }

            if (selectedRuns.Count > 0)
            {
                _doc.CurrentParagraph.AddElement(new Keyword((KeywordType)interfaceType, selectedRuns));
            }
        }

        private unsafe void HandleBar(IntPtr recordPtr)
        {
            CDBAR* pbar = (CDBAR*)recordPtr.ToPointer();
            CDBAR bar = *pbar;

            // Skip Horizontal bar if flags is set
            if ((bar.Flags & (uint)CDBAR_FLAGS.BAR_HORZDIVIDER) == (uint)CDBAR_FLAGS.BAR_HORZDIVIDER)
            {
                return;
            }

            bool isFormula = (bar.Flags & (uint)CDBAR_FLAGS.BAR_TEXTISFORMULA) == (uint)CDBAR_FLAGS.BAR_TEXTISFORMULA;

            int length = bar.Header.Length - NotesApi.ODSLength(SIG_TYPE._CDBAR);

            int ptrIncrement = 0;

            string text = string.Empty;

            if (isFormula)
            {
                length -= NotesApi.ODSLength(SIG_TYPE._WORD);
                ptrIncrement = NotesApi.ODSLength(SIG_TYPE._WORD);
            }

            if ((bar.Flags & (uint)CDBAR_FLAGS.BAR_TEXTFORMULA) == (uint)CDBAR_FLAGS.BAR_TEXTFORMULA)
            {
                IntPtr ptrFormula = (IntPtr)((byte*)pbar + NotesApi.ODSLength(SIG_TYPE._CDBAR) + ptrIncrement);

                object value = NotesUtils.RunFormula(NotesUtils.DecompileFormula(ptrFormula), _dbHandle, _hNote);
                if (value is string)
                {
                    text = value.ToString();
                }
                else if (value is List<string>)
                {
                    if (((List<string>)value).Count == 1)
                    {
                        text = ((List<string>)value)[0];
                    }
                    else
                    {
                        foreach (string s in (List<string>)value)
                        {
                            text = text + s + " ";
                        }
                    }
                }
            }
            else
            {
                text = NotesUtils.OSTranslate((byte*)pbar + NotesApi.ODSLength(SIG_TYPE._CDBAR) + ptrIncrement, (ushort)length);
            }

            FONT_STYLE fontstyle = (FONT_STYLE)bar.FontID.Attrib;
            byte fontSize = (bar.FontID.PointSize);
            byte fontColor = bar.FontID.Color;
            FontFace fontFace = _doc.GetFontFace(bar.FontID.Face);

            _doc.CurrentParagraph.AddElement(new Run(new Font(fontFace, fontSize, (fontstyle & FONT_STYLE.ISBOLD) != 0, (fontstyle & FONT_STYLE.ISITALIC) != 0, (fontstyle & FONT_STYLE.ISUNDERLINE) != 0, (fontstyle & FONT_STYLE.ISSTRIKEOUT) != 0, (fontstyle & FONT_STYLE.ISSUPER) != 0, (fontstyle & FONT_STYLE.ISSUB) != 0, (fontstyle & FONT_STYLE.ISEFFECT) != 0, (fontstyle & FONT_STYLE.ISEMBOSS) != 0, (fontstyle & FONT_STYLE.ISEXTRUDE) != 0, WordML.Helper.GetColor(fontColor)), text));
            _isBackgroundColorFetched = _isForegroundColorFetched = true;
        }

        private unsafe void HandleLink2(IntPtr recordPtr)
        {
            CDLINK2* pLink2 = (CDLINK2*)recordPtr.ToPointer();
            CDLINK2 link = *pLink2;

            string[] linkInfo = NotesUtils.OSTranslate((byte*)pLink2 + NotesApi.ODSLength(SIG_TYPE._CDLINK2), (ushort)(link.Header.Length - NotesApi.ODSLength(SIG_TYPE._CDLINK2))).Split('\0');
            bool isSendMailLink = false;
            if (linkInfo.Length >= 3)
            {
                isSendMailLink = !string.IsNullOrEmpty(linkInfo[2]);
            }

            if (_docLinks.Count < link.LinkID + 1)
            {
                WriteLog(LogLevel.Detailed, ExecutionReportEntryType.Exception, DisplayType.NoDisplay, null, "Link Index out of bound. The link will not be extracted");
                return;
            }

            NOTELINK link2 = _docLinks[(int)link.LinkID];

            ProcessDocLink(link2, isSendMailLink);
        }
    }
}
