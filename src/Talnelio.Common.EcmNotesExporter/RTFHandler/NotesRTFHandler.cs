using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

using LotusNotesCApi = Talnelio.Common.EcmNotesExporter.CApiWrapper.NotesApi;
using WordMLGenerator = Talnelio.Common.EcmNotesExporter.RTFHandler.WordML.WordMLGenerator;
using Font = Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM.Font;

using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;
using Talnelio.Common.EcmNotesExporter.RTFHandler.WordML;
using Talnelio.Common.ExecutionReport;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    public partial class NotesRTFHandler
    {
        private readonly IntPtr _hNote;
        private readonly IntPtr _dbHandle;
        private readonly string _noteId;
        private Document _doc;
        private readonly bool _embedAttachments;
        private PersistentImage _persistentImage;
        private readonly IDictionary<string, string> _attachments; // This parameter is sent by the external world to decide about the names of the extracted attachments. If this parameter is not supplied, NotesRTFHandler extracts the files with their native names.
        private readonly bool _filterOle;
        private readonly bool _extractAsDataItem;
        private readonly bool _extractAsInfoPath;
        private readonly bool _extractAsDocument;
        private readonly IExecutionReport _executionReport;

        /* 8678 was mentioned in a technote from Lotus which seemed more accurate, but 11907 looks like the actual limit in 
	     * most cases. Couldn't deduct the cause of character truncation in current version without making the increased limits 8678. */
        private const int MAXRTMARGIN = 11952;

        /* The following is a minimum page margin setting which makes characters to break. :) */
        private const int MINRTMARGIN = 2880;

        //This is for Bidi Left To Right to Bang Left to Right case
        private bool _bidiRtlReading;

        private bool _isForegroundColorFetched;
        private bool _isBackgroundColorFetched;

        private bool _hiddenFormulaDetected;

        private readonly List<uint> _hiddenFormulaPabHide = new List<uint>(0);

        private readonly Dictionary<ushort, ushort> _pardefToParRef = new Dictionary<ushort, ushort>(0);

        /// <summary>
        /// As of now this flag is used to determine if a hotspot link on an embedded object has been received or not.
        /// </summary>
        private bool _isOleEnded = true;

        // As of now this flag is used to determine if an embedded attachment has been received for Caption.
        private bool _processingCaption;

        private readonly uint _formNoteID;
        private readonly Dictionary<ushort, CDPadDefStruct> _padDefOutsideOfTableCell = new Dictionary<ushort, CDPadDefStruct>();

        private readonly Dictionary<int, string> _pabHideFormulae = new Dictionary<int, string>(0);

        /// <summary>
        /// 'true' when the start of a hotspot link has been encountered and 'false' when the end (SIG_CD_HOTSPOTEND) of the hotspot link is found.
        /// </summary>
        private bool _hotSpotBegin;

        /// <summary>
        /// This flag is a prerequisite in the extraction of HREF-enabled embedded objects.
        /// </summary>
        private bool _link2Fetched;

        /// <summary>
        /// URL of the Notes Hotspot link
        /// </summary>
        private string _url = String.Empty;

        /// <summary>
        /// List of the received NOTELINKS
        /// </summary>
        private readonly List<NOTELINK> _docLinks = new List<NOTELINK>(0);
        private bool _receivedNotesLinkAsText;
        private readonly string _docLinkRedirectorServerName;

        private Dictionary<string, InfoPathHandler.InfoPathItems.InfoPathField> _infoPathFields = new Dictionary<string, InfoPathHandler.InfoPathItems.InfoPathField>(0);

        private static NotesServer NotesServer;

        /// <summary>
        /// Path of the Notes DB file containing the document
        /// </summary>
        private static string DatabasePath;

        /// <summary>
        /// DB ReplicaID where the document exists. Used to build doclinks
        /// </summary>
        private string _replicaID;

        /// <summary>
        /// Is this the same Database where the form being exported is stored? Used to determine if we need
        /// to toggle the value of _embedAttachments to true or not.
        /// </summary>
        private bool _isSameDb;

        /// <summary>
        /// Is this document meant to be exported as an InfoPath document?
        /// </summary>
        private readonly bool _isInfoPathFormTemplate;


        /// <summary>
        /// Used to carry data which are options that are custom to Application
        /// </summary>
        private readonly CustomOptions _customOptions;

        private bool _isHtml;
        private bool _exportHTMLPassThrough;
        private bool _selectHideFormFlag;
        private string _currentFieldName;

        private readonly ProgressStatusIndicator _psi;

        private Dictionary<string, DuplicateNotesAttachmentQueue> _duplicateAttachments;

        /// <summary>
        /// Specifies the captioned attachment filename
        /// </summary>
        private string _fileName;

        private uint _offset;

        /// <summary>
        /// This dictionary contains the Extracted Embedded Files and the corresponding paths of the embedded files' icons which are part 
        /// of the LOTUS Resource DLL. As more files are extracted (for various files), they are added to this dictionary.
        /// </summary>
        private readonly Dictionary<string, string> _fileNameToIconPath;

        /// <summary>
        /// Used to indicate that the enclosed attachment is of type Object_Storage type (as Fax objects)
        /// </summary>
        private bool _storageType;

        private ClipboardFormat _currentOleClipFormat;
        private int _currentOleMetaSegementCount;

        /// <summary>
        /// Chains with no attachment-name map and no duplicate tracking, then marks this instance
        /// as an InfoPath form template. The readonly field can still be set here because this is a
        /// constructor body.
        /// </summary>
        public NotesRTFHandler(IntPtr hNote, IntPtr dbHandle, String noteId, CustomOptions cOptions, IExecutionReport executionReport, uint formNoteID, ProgressStatusIndicator psi)
            : this(hNote, dbHandle, noteId, cOptions, null as IDictionary<string, string>, null, executionReport, formNoteID, psi)
        {
            _isInfoPathFormTemplate = true;
        }

        /// <summary>
        /// Constructor code for NotesRTFHandler
        /// </summary>
        /// <param name="hNote">Handle of the Notes Document</param>
        /// <param name="dbHandle">Handle of the Notes Database to which the above document belongs to</param>
        /// <param name="noteId">String representation of the Notes Document Id</param>
        /// <param name="cOptions">Indirectly indicating the Application that invoked the exporter.</param>
        /// <param name="attachments">Contains the desired filenames for the files being extracted. It is used to remain compatible with SharePoint.</param>
        /// <param name="duplicateAttachments">Contain data about the existence of an attachment, thus assisting in the detection of any duplicate attachment file presence during the extraction process</param>
        /// <param name="executionReport">Report object where log related data is populated</param>
        /// <param name="formNoteID">Note ID of the Notes form referenced by a given Notes document</param> 
        /// <param name="psi">If a stop execution message is signaled, then this object is used to detect whether an ongoing Notes-API invocation is expected to stop or not</param>
        public NotesRTFHandler(IntPtr hNote, IntPtr dbHandle, String noteId, CustomOptions cOptions, IDictionary<string, string> attachments, Dictionary<string, DuplicateNotesAttachmentQueue> duplicateAttachments, IExecutionReport executionReport, uint formNoteID, ProgressStatusIndicator psi)
        {
            _hNote = hNote;

            _dbHandle = dbHandle;
            _noteId = noteId;
            _customOptions = cOptions;

            // Attachments are embedded unless the export is a document and attachments are written
            // as separate files; with both options true this is false, in every other combination
            // it is true.
            _embedAttachments = !cOptions.ExtractAsDocument ||
                                !cOptions.ExtractAttachmentsAsSeparateFile;
            _filterOle = cOptions.ExtractAsInfoPathDocument;
            _extractAsDataItem = cOptions.ExtractAsDataItem;
            _extractAsInfoPath = cOptions.ExtractAsInfoPathDocument;
            _extractAsDocument = cOptions.ExtractAsDocument;
            _exportHTMLPassThrough = cOptions.ExportHTMLPassThrough;
            _selectHideFormFlag = cOptions.SelectHideFormFlag;

            _attachments = attachments;

            _duplicateAttachments = duplicateAttachments;
            _executionReport = executionReport;
            _formNoteID = formNoteID;

            // The redirector server name is null whenever doc-link redirection is disabled.
            _docLinkRedirectorServerName = cOptions.EnableDocLinkRedirection
                                               ? cOptions.DocLinkRedirectorServerName
                                               : null;

            // These are static, so every instance shares them and the most recently constructed
            // handler sets the server and database path for all.
            NotesServer = cOptions.NotesDb.Server;
            DatabasePath = cOptions.NotesDBFullName;

            // Each collection is created only if it has not been set yet.
            if (_attachmentDisplayNames == null)
            {
                _attachmentDisplayNames = new List<string>(0);
            }

            if (_duplicateDisplayNameCount == null)
            {
                _duplicateDisplayNameCount = new Dictionary<string, int>(0);
            }

            if (_attachmentToFieldName == null)
            {
                _attachmentToFieldName = new Dictionary<string, string>(0);
            }

            if (_fileNameToIconPath == null)
            {
                _fileNameToIconPath = new Dictionary<string, string>();
            }
            _psi = psi;
        }

        /// <summary>
        /// This function is invoked to extract a Notes Document containing any of the following content: Extended Text, Hot-Spot, Embedded Image, Embdded Table, Document Links, HREF Links, Styled Text etc.
        /// </summary>
        /// <param name="cdFileName">Name of the temporary file used to store the extracted Notes Document information</param>
        /// <param name="targetFileName">Path to the location where the translated file is to be stored</param>
        public void ProcessCDFile(string cdFileName, string targetFileName)
        {
            // A fresh Document and PersistentImage are created for every call. CompositeAction
            // appends to _doc, so both must exist before the enumeration starts.
            _doc = new Document();
            _persistentImage = new PersistentImage();
            AddDefaultFonts();

            GetNotesDocumentLinks();
            GetFormDocumentInfo();

            // The font table, links and form information are loaded first so that the records
            // enumerated here can refer to them.
            NotesApi.EnumCompositeFile(cdFileName, CompositeAction, IntPtr.Zero);

            ((IDocumentGenerator)new WordMLGenerator()).Generate(_doc, targetFileName, false);
        }

        /// <summary>
        /// This function is invoked to extract a Notes Document containing any of the following content: Extended Text, Hot-Spot, Embedded Image, Embdded Table, Document Links, HREF Links, Styled Text etc.
        /// </summary>
        /// <param name="cdFileName">Name of the temporary file used to store the extracted Notes Document information</param>
        /// <returns>Instance of Document Object containing the extracted Notes document</returns>
        public Document ProcessCDFile(string cdFileName, ref InfoPathHandler.InfoPathItems.InfoPathFormTemplate formTemplate)
        {
            // Fields are reset per call so that fields collected for an earlier template do not
            // carry over.
            _infoPathFields = new Dictionary<string, InfoPathHandler.InfoPathItems.InfoPathField>(0);
            _doc = new Document();
            _persistentImage = new PersistentImage();
            // Each stop check returns the document built so far, which may be empty. formTemplate
            // is then left unchanged, because InfoPathFields is assigned only after a full
            // enumeration.
            if (_psi.StopSignaled)
            {
                return _doc;
            }

            GetNotesDocumentLinks();
            if (_psi.StopSignaled)
            {
                return _doc;
            }
            GetFormDocumentInfo();
            if (_psi.StopSignaled)
            {
                return _doc;
            }
            NotesApi.EnumCompositeFile(cdFileName, CompositeAction, IntPtr.Zero);
            formTemplate.InfoPathFields = _infoPathFields;

            return _doc;
        }

        /// <summary>
        /// This function is invoked to extract a Notes Document Field containing any of the following content: Extended Text, Hot-Spot, Embedded Image, Embdded Table, Document Links, HREF Links, Styled Text etc.
        /// </summary>
        /// <param name="fieldName">Field name of the Notes Document</param>
        public bool ProcessCDField(string fieldName, string targetFileName)
        {
            BLOCKID pItemBlockId;

            // Check if we get this item's CD
            ushort fNotesError = LotusNotesCApi.NSFItemInfo(_hNote, fieldName, (ushort)fieldName.Length,
                                                            out pItemBlockId, out ushort _, out BLOCKID valueBlockId,
                                                            out uint valueLength);
            // If the first lookup fails, it is retried once with the name converted to LMBCS. The
            // converted name is then also used for NSFItemInfoNext and stored in
            // _currentFieldName.
            if (fNotesError != NotesError.NOERROR)
            {
                //Just in case our name is not in LMBCS
                fieldName = NotesUtils.ConvertToLMBCS(fieldName);
                fNotesError = LotusNotesCApi.NSFItemInfo(_hNote, fieldName, (ushort)fieldName.Length,
                                                         out pItemBlockId, out ushort _, out valueBlockId,
                                                         out valueLength);
            }

            _currentFieldName = fieldName;

            // The font table is not always there (e.g., text fields, mail memos).
            if (String.Compare(fieldName, "$FONTS", true) != 0 && fNotesError != NotesError.NOERROR)
            {
                // _noteId is parsed as a decimal number and shown as 8 hex digits, e.g. "255"
                // becomes "000000FF". A non-numeric _noteId makes Convert.ToUInt32 throw here.
                var displayMessage = String.Format("Field '{0}' for Notes document Id: '{1}' could not be extracted as it is not present in the document.", fieldName, Convert.ToUInt32(_noteId).ToString("X8"));
                WriteLog(LogLevel.Debug, ExecutionReportEntryType.Failure, DisplayType.NoDisplay, null, displayMessage);

                return false;
            }

            _doc = new Document();
            _persistentImage = new PersistentImage();

            GetFontTable();
            GetNotesDocumentLinks();
            GetFormDocumentInfo();

            // An item may be stored as several items with the same name. NSFItemInfoNext walks
            // them in order, and each value is appended to the same _doc. The loop ends at the
            // first lookup that fails.
            while (fNotesError == NotesError.NOERROR)
            {
                if (_psi.StopSignaled)
                {
                    break;
                }
                NotesApi.EnumCompositeBuffer(valueBlockId, valueLength, CompositeAction, IntPtr.Zero);
                fNotesError = LotusNotesCApi.NSFItemInfoNext(_hNote, pItemBlockId, fieldName,
                                               (ushort)fieldName.Length, out pItemBlockId, out ushort _,
                                               out valueBlockId, out valueLength);
            }
            // After a stop no output file is written and false is returned, even though part of
            // the item may already be in _doc.
            if (_psi.StopSignaled)
            {
                return false;
            }
            ((IDocumentGenerator)new WordMLGenerator()).Generate(_doc, targetFileName, true);
            return true;
        }

        /// <summary>
        /// This callback function is invoked for every Notes CD record returned from Notes C-API calls.
        /// </summary>
        /// <param name="recordPtr">Pointer to the memory location where the actual structure of the received Notes CD resides</param>
        /// <param name="recordType">Type of the received Record</param>
        /// <param name="recordLength">Length of the Notes CD Record. For simple record types, the header structure serves this purpose.</param>
        /// <param name="vContext">Unused variable</param>
        /// <returns>Error Status. Used by an internal Notes C-API function. An exception instance is thrown when this is non-zero.</returns>
        private ushort CompositeAction(IntPtr recordPtr, ushort recordType, uint recordLength, IntPtr vContext)
        {
            // Returning NOERROR while a stop is signalled lets the enumeration run to its end,
            // with every remaining record ignored. A non-zero status would make the C-API wrapper
            // throw instead.
            if (_psi.StopSignaled)
            {
                return NotesError.NOERROR;
            }

            var sigCdRecord = (SIG_CD)recordType;

            // Text records between SIG_CD_HTMLBEGIN and SIG_CD_HTMLEND are dropped unless HTML
            // pass-through is enabled. _isHtml is toggled by those two records below.
            if (sigCdRecord == SIG_CD.SIG_CD_TEXT && _isHtml && !_exportHTMLPassThrough)
            {
                return NotesError.NOERROR;
            }

            // Record types not listed here fall through and are ignored.
            switch (sigCdRecord)
            {
                case SIG_CD.SIG_CD_PARAGRAPH:
                    HandleParagraph();
                    break;
                case SIG_CD.SIG_CD_PABDEFINITION:
                    HandleParagraphDefinition(recordPtr);
                    break;
                case SIG_CD.SIG_CD_PABHIDE:
                    HandlePabHide(recordPtr);
                    break;
                // This is hidden formula which has to be captured as-is
                case SIG_CD.SIG_CD_PABFORMREF:
                    HandlePabFormRef(recordPtr);
                    break;
                // This is hidden formula or toggle text
                case SIG_CD.SIG_CD_PABREFERENCE:
                    HandleParagraphDefinitionReference(recordPtr);
                    break;
                case SIG_CD.SIG_CD_TEXT:
                    HandleText(recordPtr);
                    break;
                case SIG_CD.SIG_CD_PRETABLEBEGIN:
                    HandlePreTableBegin(recordPtr);
                    break;
                case SIG_CD.SIG_CD_BORDERINFO:
                    HandleBorderInfo(recordPtr);
                    break;
                case SIG_CD.SIG_CD_TABLEBEGIN:
                case SIG_CD.SIG_CD_NESTEDTABLEBEGIN:
                    HandleTableBegin(recordPtr);
                    break;
                case SIG_CD.SIG_CD_TABLEEND:
                case SIG_CD.SIG_CD_NESTEDTABLEEND:
                    HandleTableEnd();
                    break;
                case SIG_CD.SIG_CD_TABLECELL:
                case SIG_CD.SIG_CD_NESTEDTABLECELL:
                    HandleCell(recordPtr);
                    break;
                case SIG_CD.SIG_CD_TABLECELL_COLOR:
                    HandleCellColor(recordPtr);
                    break;
                case SIG_CD.SIG_CD_OLEBEGIN:
                    HandleOleBegin(recordPtr);
                    break;
                case SIG_CD.SIG_CD_OLEEND:
                    // The persistent image is reset at each OLE end so that the next object's
                    // segments and names start from an empty state.
                    _isOleEnded = true;
                    _persistentImage.Reset();
                    break;
                case SIG_CD.SIG_CD_COLOR:
                    HandleColor(recordPtr);
                    break;
                case SIG_CD.SIG_CD_GRAPHIC:
                    // As of now this record is passed for handling only for EMT IP where it's used for enabling/disabling the input of text by the user.
                    HandleGraphic(recordPtr);
                    break;
                case SIG_CD.SIG_CD_WINMETAHEADER:
                    HandleWinMetaHeader(recordPtr);
                    break;
                case SIG_CD.SIG_CD_WINMETASEG:
                    HandleWinMetaSegment(recordPtr);
                    break;
                case SIG_CD.SIG_CD_BITMAPHEADER:
                    HandleBitmapHeader(recordPtr, recordLength);
                    break;
                case SIG_CD.SIG_CD_BITMAPSEGMENT:
                    HandleBitmapSegment(recordPtr, recordLength);
                    break;
                case SIG_CD.SIG_CD_COLORTABLE:
                    HandleColorTable(recordPtr, recordLength);
                    break;
                case SIG_CD.SIG_CD_PATTERNTABLE:
                    HandlePatternTable(recordPtr, recordLength);
                    break;
                case SIG_CD.SIG_CD_V5HOTSPOTBEGIN:
                case SIG_CD.SIG_CD_HOTSPOTBEGIN:
                case SIG_CD.SIG_CD_V4HOTSPOTBEGIN:
                    HandleHotSpotBegin(recordPtr);
                    break;
                case SIG_CD.SIG_CD_V5HOTSPOTEND:
                case SIG_CD.SIG_CD_HOTSPOTEND:
                case SIG_CD.SIG_CD_V4HOTSPOTEND:

                    // HandleHotSpotEnd reads _hotSpotBegin, so it must run before the hotspot
                    // state below is cleared.
                    HandleHotSpotEnd();

                    _url = String.Empty;
                    _hotSpotBegin = false;
                    _link2Fetched = false;
                    break;

                case SIG_CD.SIG_CD_HREF:
                    HandleHref(recordPtr);
                    break;
                case SIG_CD.SIG_CD_FONTTABLE:
                    HandleFontTable(recordPtr);
                    break;
                case SIG_CD.SIG_CD_IMAGEHEADER:
                    HandleImageHeader(recordPtr);
                    break;
                case SIG_CD.SIG_CD_IMAGESEGMENT:
                    HandleImageSeg(recordPtr);
                    break;
                case SIG_CD.SIG_CD_KEYWORD:
                    HandleKeyword(recordPtr);
                    break;
                case SIG_CD.SIG_CD_BAR:
                    HandleBar(recordPtr);
                    break;
                case SIG_CD.SIG_CD_LAYOUT:
                    HandleLayout(recordPtr);
                    break;
                case SIG_CD.SIG_CD_LAYOUTTEXT:
                    HandleLayoutText(recordPtr);
                    break;
                case SIG_CD.SIG_CD_LAYOUTFIELD:
                    HandleFieldLayout(recordPtr);
                    break;
                case SIG_CD.SIG_CD_LAYOUTEND:
                    HandleLayoutEnd();
                    break;
                case SIG_CD.SIG_CD_LINK2:
                    HandleLink2(recordPtr);
                    break;
                case SIG_CD.SIG_CD_LINKEXPORT:
                case SIG_CD.SIG_CD_LINKEXPORT2:
                    HandleLinkExport(recordPtr);
                    break;
                case SIG_CD.SIG_CD_INFOPATHFIELD:
                    HandleInfoPathField(recordPtr);
                    break;
                case SIG_CD.SIG_CD_UTFFORMATTER:
                    HandleUtfFormatter(recordPtr);
                    break;
                case SIG_CD.SIG_CD_HTMLBEGIN:
                    _isHtml = true;
                    break;
                case SIG_CD.SIG_CD_HTMLEND:
                    _isHtml = false;
                    break;
                case SIG_CD.SIG_CD_STORAGELINK:
                    HandleStorageLink(recordPtr);
                    break;
                case SIG_CD.SIG_CD_CAPTION:
                    // This record is the one which got added when we added the attachmentas an embedded object with 
                    // "Display as property instead of content"
                    HandleCaption();
                    break;
            }
            return NotesError.NOERROR;
        }

        /// <summary>
        /// This function is invoked when the end of a Notes Hotspot Link to an embedded object is detected
        /// </summary>
        private void HandleHotSpotEnd()
        {
            // Handles an embedded object inside a hotspot that delivered no image segments and is
            // of storage type. In that case an icon image is written in its place.
            if (_persistentImage.SegmentCount == 0 && _hotSpotBegin && _storageType)
            {
                // If a file is an SMTP archived file, probably a string handler didn't create the file
                // In this case we don't need to do anything about this file because it is the case of a fake file.
                var tmpStr = _persistentImage.EmbeddedObjectInternalName;
                if (String.IsNullOrEmpty(tmpStr))
                {
                    return;
                }
                //call that function that will add an icon to the file object
                string iconFilePath;
                // TryGetValue leaves iconFilePath null when no icon is recorded for the internal
                // name. For a captioned attachment, GetFileIcon receives that possibly null path
                // together with the display name.
                _fileNameToIconPath.TryGetValue(_persistentImage.EmbeddedObjectInternalName, out iconFilePath);
                if (_processingCaption)
                {
                    iconFilePath = GetFileIcon(_persistentImage.EmbeddedObjectDisplayName, iconFilePath);
                }
                if (!String.IsNullOrEmpty(iconFilePath))
                {
                    Log.WriteLine(LogLevel.Debug, "LotusNotes", "Successfully created Icon Image for File '{0}'", _persistentImage.EmbeddedObjectDisplayName);
                    SaveAsGIF(iconFilePath);
                }
                else
                {
                    WriteLog(LogLevel.Debug, ExecutionReportEntryType.Warning, DisplayType.LogAndDisplay, null, string.Format("Failed creating attached Image of Document '{0}'", Convert.ToUInt32(_noteId).ToString("X8")));
                }
                // The bitmap context is freed whether or not the icon was saved. The storage and
                // caption flags are cleared only on this path.
                NotesApi.ConvertNotesBitmapFree(ref _persistentImage.HBitmapContext);
                _storageType = false;
                _processingCaption = false;
            }
        }

        /// <summary>
        /// This function is invoked to determine whether an embedded attachment has been marked as an attachment (captioned)
        /// </summary>
        private void HandleCaption()
        {
            // The flag stays set until HandleHotSpotEnd consumes it and clears it.
            _processingCaption = true;
        }

        /// <summary>
        /// This function is invoked when for receiving/handling a block of UTF-32 encoded data.
        /// </summary>
        /// <param name="recordPtr">Pointer to the memory location where the structure of the encoded data may resides</param>
        private unsafe void HandleUtfFormatter(IntPtr recordPtr)
        {
            var cdUtfFormatterPtr = (CDUTFFORMATTER*)recordPtr.ToPointer();
            CDUTFFORMATTER cdUtfFormatter = *cdUtfFormatterPtr;

            // Records shorter than the fixed structure carry no text and are skipped. The text
            // length is the header length minus the structure size.
            if (cdUtfFormatter.Header.Length < sizeof(CDUTFFORMATTER))
            {
                return;
            }

            // For example, a header length of sizeof(CDUTFFORMATTER) + 8 gives 8 bytes, which is
            // two UTF-32 characters.
            var unidataArray = new byte[cdUtfFormatter.Header.Length - sizeof(CDUTFFORMATTER)];

            // Pointer arithmetic on the typed pointer advances by sizeof(CDUTFFORMATTER) bytes, so
            // the copy starts at the first byte after the fixed structure.
            Marshal.Copy(new IntPtr(cdUtfFormatterPtr + 1), unidataArray, 0, unidataArray.Length);

            // Encoding.UTF32 decodes little-endian code units.
            string utfText = Encoding.UTF32.GetString(unidataArray);

            // The attribute byte is a set of FONT_STYLE bits; each flag below is tested
            // independently.
            var fontStyle = (FONT_STYLE)cdUtfFormatter.FontID.Attrib;

            var font = new Font(_doc.GetFontFace(cdUtfFormatter.FontID.Face), cdUtfFormatter.FontID.PointSize,
                                (fontStyle & FONT_STYLE.ISBOLD) != 0, (fontStyle & FONT_STYLE.ISITALIC) != 0,
                                (fontStyle & FONT_STYLE.ISUNDERLINE) != 0, (fontStyle & FONT_STYLE.ISSTRIKEOUT) != 0,
                                (fontStyle & FONT_STYLE.ISSUPER) != 0, (fontStyle & FONT_STYLE.ISSUB) != 0,
                                (fontStyle & FONT_STYLE.ISEFFECT) != 0, (fontStyle & FONT_STYLE.ISEMBOSS) != 0,
                                (fontStyle & FONT_STYLE.ISEXTRUDE) != 0, Helper.GetColor(cdUtfFormatter.FontID.Color));

            CreateRequiredItems();
            var utfRun = new Run(font, utfText);

            _doc.CurrentParagraph.AddElement(utfRun);
        }
        /// <summary>
        /// This function is invoked to handle the Font Table if we are processing the $FontTable item directly.
        /// </summary>
        /// <param name="recordPtr">Pointer to the memory location where the structure of the FontTable record resides</param>
        private unsafe void HandleFontTable(IntPtr recordPtr)
        {
            CDFONTTABLE cdFontTable = new CDFONTTABLE();
            // ODSReadMemory takes the pointer by ref and advances it past what it reads. This is
            // how the loop below steps from one CDFACE to the next.
            LotusNotesCApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDFONTTABLE, (byte*)&cdFontTable, 1);

            CDFACE cdFace = new CDFACE();
            char[] nameArray = new char[32];
            // The loop reads exactly cdFontTable.Fonts faces. A stop leaves the document with only
            // the faces registered so far.
            for (int i = 0; i < cdFontTable.Fonts; i++)
            {
                if (_psi.StopSignaled)
                {
                    break;
                }
                LotusNotesCApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDFACE, (byte*)&cdFace, 1);

                Marshal.Copy((IntPtr)cdFace.Name, nameArray, 0, 32);
                int len = 0;
                // The face name occupies a fixed 32-byte field. Its length is the index of the
                // first NUL byte, e.g. "Arial" followed by NUL gives 5. If there is no NUL within
                // 32 bytes, or a stop interrupts the scan, len stays 0.
                for (int j = 0; j < 32; j++)
                {
                    if (_psi.StopSignaled)
                    {
                        break;
                    }
                    nameArray[j] = (char)Marshal.ReadByte((IntPtr)cdFace.Name, j);
                    if (nameArray[j] == '\0')
                    {
                        len = j;
                        break;
                    }
                }
                var nameStr = NotesUtils.OSTranslate(cdFace.Name, (ushort)len);
                // The face is registered under its record face ID, which GetFontFace later uses to
                // resolve FontID.Face in text and layout records.
                FontFace fontFace = new FontFace(cdFace.Face, nameStr,
                                                 (FontFace.FontFamily)(cdFace.Family),
                                                 FontFace.FontPitch.Default, true, true);
                _doc.AddFontFace(fontFace);
            }
        }

        /// <summary>
        /// This function is invoked to handle the end of Notes Layouts - containing embedded objects, HotSpot links attached to them etc.
        /// </summary>
        private void HandleLayoutEnd()
        {
            _doc.EndHandlingLayout();
        }

        /// <summary>
        /// This function is invoked to extract the layout fields embedded in Notes Document
        /// </summary>
        /// <param name="recordPtr">Pointer to the memory location where the structure of the LayoutField record resides</param>
        private unsafe void HandleFieldLayout(IntPtr recordPtr)
        {
            var cdLayoutfieldPtr = (CDLAYOUTFIELD*)recordPtr.ToPointer();
            CDLAYOUTFIELD cdLayoutField = *cdLayoutfieldPtr;
            // Records no longer than ODSLength(_CDLAYOUTTEXT) are skipped. The bytes after that
            // offset are translated as the field's text, and the header length minus that offset
            // gives the text byte count.
            if (cdLayoutField.Header.Length < LotusNotesCApi.ODSLength(SIG_TYPE._CDLAYOUTTEXT))
            {
                return;
            }
            string fieldText = NotesUtils.OSTranslate((byte*)cdLayoutfieldPtr + LotusNotesCApi.ODSLength(SIG_TYPE._CDLAYOUTTEXT),
                                   (ushort)(cdLayoutField.Header.Length - LotusNotesCApi.ODSLength(SIG_TYPE._CDLAYOUTTEXT)));

            var fontStyle = (FONT_STYLE)cdLayoutField.ElementHeader.FontID.Attrib;

            var layoutFont = new Font(_doc.GetFontFace(cdLayoutField.ElementHeader.FontID.Face),
                                      cdLayoutField.ElementHeader.FontID.PointSize,
                                      (fontStyle & FONT_STYLE.ISBOLD) != 0, (fontStyle & FONT_STYLE.ISITALIC) != 0,
                                      (fontStyle & FONT_STYLE.ISUNDERLINE) != 0, (fontStyle & FONT_STYLE.ISSTRIKEOUT) != 0,
                                      (fontStyle & FONT_STYLE.ISSUPER) != 0, (fontStyle & FONT_STYLE.ISSUB) != 0,
                                      (fontStyle & FONT_STYLE.ISEFFECT) != 0, (fontStyle & FONT_STYLE.ISEMBOSS) != 0,
                                      (fontStyle & FONT_STYLE.ISEXTRUDE) != 0,
                                      Helper.GetColor(cdLayoutField.ElementHeader.FontID.Color));

            var layoutField = new LayoutField
            {
                Left = cdLayoutField.ElementHeader.wLeft,
                Top = cdLayoutField.ElementHeader.wTop,
                Height = cdLayoutField.ElementHeader.wHeight,
                Width = cdLayoutField.ElementHeader.wWidth,
                LayoutFont = layoutFont,
                Text = fieldText
            };

            // The order of these tests matters. A value of exactly 1 is CHECK; bit 4 wins next, so
            // 6 and 7 are COMBO; 3 must be tested before bit 2 because 3 also has bit 2 set, so 3
            // is LIST and 2 is RADIO. The last test (x & 0) is always true, so every remaining
            // value, such as 0, becomes TEXT.
            if (cdLayoutField.bFieldType == 1)
            {
                layoutField.FieldType = LayoutFieldType.CHECK;
            }
            else if ((cdLayoutField.bFieldType & 4) == 4)
            {
                layoutField.FieldType = LayoutFieldType.COMBO;
            }
            else if ((cdLayoutField.bFieldType & 3) == 3)
            {
                layoutField.FieldType = LayoutFieldType.LIST;
            }
            else if ((cdLayoutField.bFieldType & 2) == 2)
            {
                layoutField.FieldType = LayoutFieldType.RADIO;
            }
            else if ((cdLayoutField.bFieldType & 0) == 0)
            {
                layoutField.FieldType = LayoutFieldType.TEXT;
            }


            // When both 0x10 and 0x1 are set, the transparent border wins. With neither set,
            // BorderColor keeps whatever default LayoutField gives it.
            if ((cdLayoutField.Flags & 0x10u) == 0x10u)
            {
                layoutField.BorderColor = Color.Transparent;
            }
            else if ((cdLayoutField.Flags & 0x1u) == 0x1u)
            {
                layoutField.BorderColor = Color.Black;
            }

            // The background colour from the element header is applied only when flag 0x10000000
            // is clear; otherwise BackgroundColor is left at its default.
            if ((cdLayoutField.Flags & 0x10000000u) != 0x10000000u)
            {
                layoutField.BackgroundColor = Helper.GetColor(cdLayoutField.ElementHeader.byBackColor);
            }

            // The field is opened as a layout object on the document; HandleLayoutEnd ends layout
            // handling.
            _doc.StartHandlingLayoutObjects(layoutField);
        }
    }
}
