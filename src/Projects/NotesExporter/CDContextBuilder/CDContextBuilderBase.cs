/*
 * Turns the rich-text items of a Notes note into a compound text context. Records are copied
 * through, but paragraph style (PAB) IDs and font IDs are renumbered so that records from a form,
 * its subforms and the document fit together in one output. BuildCDContext may first write a
 * merged font table. It then walks every item with the field's name, and EnumCompositeBuffer calls
 * AddOneRecord for each CD record; that callback copies the record, rewrites it into a new buffer,
 * or passes it to field, hotspot and button hooks that derived builders implement. Records that
 * come before a CDFIELD record are collected in _currentCDField and used when the CDFIELD arrives,
 * and PAB definitions fill an old-to-new ID map that later PAB reference, hide and
 * formula-reference records rely on. Several counters and flags are static, so PAB and font
 * numbering carry on across builder instances.
 */
using System;

using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;

namespace Talnelio.Common.EcmNotesExporter.CDContextBuilder
{
    /// <summary>
    /// Represents the abstract base class for the builders.
    /// </summary>
    internal abstract partial class CDContextBuilderBase
    {
        /// <summary>
        /// Database that is opened and closed around each API call that needs a database handle:
        /// formula evaluation, list reading, font tables and doc links.
        /// </summary>
        protected readonly NotesDatabase _notesDatabase;
        /// <summary>
        /// Note being exported. Its field values feed chart data and formula substitution, and its
        /// $FONTS item adds the document font table.
        /// </summary>
        protected readonly NotesDocument _notesDocument;
        /// <summary>
        /// When true, BuildCDContext returns the status if it cannot find the first item, instead
        /// of returning 0.
        /// </summary>
        protected readonly bool _isFormOrSubform;
        /// <summary>
        /// Set by AddOneRecord and the record handlers for the record in progress; when true, that
        /// record is not copied into the output context.
        /// </summary>
        protected bool _ignoreField;
        /// <summary>
        /// Last PAB ID handed out. It is static and public, so numbering continues across all
        /// builders. Each PAB definition increments it, for example from 10 to 11, and the new
        /// value replaces the record's own ID.
        /// </summary>
        public static int CurrentPabId;
        /// <summary>
        /// Font of the most recent CDFIELD record, after remapping. It is shared by all builders
        /// and used when chart data is written as plain text.
        /// </summary>
        protected static FONTID CurrentFontID;
        /// <summary>
        /// Note ID of the form design. It keys the hide-flag lookup and names the note whose font
        /// table is read for the main form.
        /// </summary>
        protected readonly NOTEID _designNoteID;

        /// <summary>
        /// Form found by SetDesignNoteID; its direct fields supply the default value formulas.
        /// </summary>
        protected NotesForm _designNotesForm;
        /// <summary>
        /// Case-insensitive map from a direct field name of _designNotesForm to its index in
        /// DirectFields. It is built on the first formula lookup.
        /// </summary>
        protected Dictionary<string, int> _notesComputedFieldsIndex;
        /// <summary>
        /// Prefix for the placeholders that mask literals in GetLiterizedFormula. A counter is
        /// appended, so the first literal becomes #T$Z#0.
        /// </summary>
        protected const string UNIQUESTRING = "#T$Z#";

        //for storing the form Id and Subform Name
        protected Dictionary<uint, string> _processedForms;

        //for tracking the current paragraph reference needed for buttons 
        protected ushort _currentParRef;

        /// <summary>
        /// Collects the parts of the field being read (extension records, embedded control info,
        /// PAB ID map, format parameters) until a CDFIELD record uses them.
        /// </summary>
        protected readonly CDFieldHandler _currentCDField = new CDFieldHandler();
        /// <summary>
        /// State of the hotspot being read. While a popup has started, text records are captured
        /// here instead of copied.
        /// </summary>
        protected readonly CDHotSpotHandler _currentHotspotField = new CDHotSpotHandler();

        // Subformat and Main form font ids.
        // before update this will be null
        protected Dictionary<int, int> _originalFontIDToNewFontID = null;

        //This dictionary will contain the all forms and its respective font IDs 
        protected Dictionary<int, int> _originalFontIDToNewFontIDofDoc = null;

        /// <summary>
        /// Filled by PopulateFontTable during GetFontTable, which replaces it with a new dictionary
        /// on every call.
        /// </summary>
        private Dictionary<int, FontFace> _localFontFaces;
        /// <summary>
        /// Set by BuildCDContext. When false, the font faces of CDTEXT and CDFIELD records are
        /// remapped through _originalFontIDToNewFontID.
        /// </summary>
        private bool _isMainForm;
        /// <summary>
        /// Set by BuildCDContext. When true, the document-wide font map is also used for text
        /// records and hotspot text, and CDFIELD fonts are left as they are.
        /// </summary>
        private bool _isDocument;
        /// <summary>
        /// Static, so the last value set by the constructor or by the second BuildCDContext
        /// overload applies to every builder.
        /// </summary>
        private static bool _selectFormHideFlag;
        /// <summary>
        /// Next free font ID for the font table being built. It is static, so all builders share
        /// it, and AddSubFormFontRecord advances it.
        /// </summary>
        protected static ushort NextFontId = 0;
        /// <summary>
        /// Charset handle loaded when Ppinfo is first read and released by Dispose.
        /// </summary>
        public IntPtr _ppinfo = IntPtr.Zero;
        /// <summary>
        /// Last font ID given to a document font whose ID clashes with a form font. It is static
        /// and is seeded only while it is still 0.
        /// </summary>
        protected static ushort NextFontIdDoc = 0;


        /// <summary>
        /// Rewritten PAB definitions keyed by their new PAB ID, so derived builders can look up a
        /// paragraph style after renumbering.
        /// </summary>
        protected Dictionary<int, CDPABDEFINITION> _pabDefinitions
           = new Dictionary<int, CDPABDEFINITION>(0);

        /// <summary>
        /// Checked throughout the builder. When a stop is signalled, loops exit early and
        /// AddOneRecord stops copying records.
        /// </summary>
        private readonly ProgressStatusIndicator _psi;

        /// <summary>
        /// Stores the inputs. The hide flag goes into a static field, so creating a builder changes
        /// it for all instances.
        /// </summary>
        protected CDContextBuilderBase(NotesDocument doc, NotesDatabase notesDatabase, bool isFormOrSubform, bool selectFormHideFlag, NOTEID designNoteID, Dictionary<uint, string> processedForms, ProgressStatusIndicator psi)
        {
            _notesDocument = doc;
            _notesDatabase = notesDatabase;
            _isFormOrSubform = isFormOrSubform;
            _designNoteID = designNoteID;
            _psi = psi;
            _processedForms = processedForms;
            _selectFormHideFlag = selectFormHideFlag;
        }

        /// <summary>
        /// Reads the shared static hide flag, which FixPabDefRecord uses to decide whether PAB hide
        /// bits are kept or cleared.
        /// </summary>
        protected bool SelectFormHideFlag
        {
            get { return _selectFormHideFlag; }
        }

        protected ProgressStatusIndicator Psi
        {
            get { return _psi; }
        }

        /// <summary>
        ///Builds compound text context from Note field. It also resolves fonts form main form and subssforms.
        /// </summary>
        /// <param name="hNote"></param>
        /// <param name="fieldName"></param>
        /// <param name="hCompound"></param>
        /// <param name="originalFontIDToNewFontID">Has FontID's used in this field mapped to the new id.
        /// This map is needed for fixing CDTEXT records for new FONFID.</param>
        /// <param name="originalFontIDToNewFontIDofDoc">this dictionary will contain all forms and its respective font IDs </param>
        /// <param name="isMainForm"></param>
        /// <param name="nextFontId"></param>
        /// <returns></returns>
        public ushort BuildCDContext(IntPtr hNote, string fieldName, ref IntPtr hCompound, Dictionary<int, int> originalFontIDToNewFontID, Dictionary<int, int> originalFontIDToNewFontIDofDoc, bool isMainForm, ushort nextFontId)
        {
            // Passes isDocument as false, so text records are remapped only through the
            // field-level font map.
            return BuildCDContext(hNote, fieldName, ref hCompound, originalFontIDToNewFontID, originalFontIDToNewFontIDofDoc,
                              isMainForm, false, nextFontId);
        }

        /// <summary>
        ///Builds compound text context from Note field. It also resolves fonts form main form and subssforms.
        /// </summary>
        /// <param name="hNote"></param>
        /// <param name="fieldName"></param>
        /// <param name="hCompound"></param>
        /// <param name="originalFontIDToNewFontID">Has FontID's used in this field mapped to the new id.
        /// This map is needed for fixing CDTEXT records for new FONFID.</param>
        /// <param name="originalFontIDToNewFontIDofDoc">this dictionary will contain all forms and its respective font IDs </param>
        /// <param name="isMainForm"></param>
        /// <param name="nextFontId"></param>
        /// <param name="selectFormHideFlag"> </param>
        /// <returns></returns>
        public ushort BuildCDContext(IntPtr hNote, string fieldName, ref IntPtr hCompound, Dictionary<int, int> originalFontIDToNewFontID, Dictionary<int, int> originalFontIDToNewFontIDofDoc, bool isMainForm, ushort nextFontId, bool selectFormHideFlag)
        {
            // Updates the static hide flag before building, which affects every builder that reads
            // it afterwards.
            _selectFormHideFlag = selectFormHideFlag;
            return BuildCDContext(hNote, fieldName, ref hCompound, originalFontIDToNewFontID, originalFontIDToNewFontIDofDoc,
                              isMainForm, false, nextFontId);
        }

        /// <summary>
        ///Builds compound text context from Note field. It also resolves fonts form main form and subssforms.
        /// </summary>
        /// <param name="hNote"></param>
        /// <param name="fieldName"></param>
        /// <param name="hCompound"></param>
        /// <param name="originalFontIDToNewFontID">Has FontID's used in this field mapped to the new id.
        /// This map is needed for fixing CDTEXT records for new FONFID.</param>
        /// <param name="originalFontIDToNewFontIDofDoc">this dictionary will contain all forms and its respective font IDs </param>
        /// <param name="isMainForm"></param>
        /// <param name="isDocument">will be exported as document if true</param>
        /// <param name="nextFontId"></param>
        /// <returns></returns>
        public ushort BuildCDContext(IntPtr hNote, string fieldName, ref IntPtr hCompound, Dictionary<int, int> originalFontIDToNewFontID, Dictionary<int, int> originalFontIDToNewFontIDofDoc, bool isMainForm, bool isDocument, ushort nextFontId)
        {
            // These values are kept in fields because AddOneRecord runs as a callback and needs
            // them for every record.
            _originalFontIDToNewFontID = originalFontIDToNewFontID;
            _originalFontIDToNewFontIDofDoc = originalFontIDToNewFontIDofDoc;
            _isMainForm = isMainForm;
            _isDocument = isDocument;
            // The caller's next ID is only a starting value; for a main form it is replaced below
            // by one more than the highest font ID found.
            NextFontId = nextFontId;
            try
            {
                // Only the main form writes a font table at the start of the context; subforms add
                // theirs through AddSubFormFontRecord.
                if (isMainForm)
                {
                    //add corresponding main form and current font ids
                    Dictionary<int, FontFace> allFontFaces = GetAllFontsTables();

                    //get the max font ID
                    int maxID = 0;
                    // Example: fonts with IDs 0, 1 and 4 give maxID 4, so NextFontId becomes 5;
                    // with no fonts it becomes 1.
                    foreach (FontFace face in allFontFaces.Values)
                    {
                        if (Psi.StopSignaled)
                            break;
                        if (maxID < face.Id)
                            maxID = face.Id;
                    }
                    //the first unoccupied ID
                    NextFontId = (ushort)(++maxID);

                    if (allFontFaces != null)
                    {
                        //convert the fonts to a list an add them to the buffer
                        List<FontFace> listOfFonts = new List<FontFace>(allFontFaces.Values);
                        // Written before any field record, so the text records that follow can
                        // refer to these IDs.
                        AddFontRecord(ref hCompound, listOfFonts);
                    }
                }
            }
            catch (Exception e)
            {
                // A failure here is logged, and building continues without a font table.
                Log.WriteLine(LogLevel.ERROR, "LotusNotes", "BuildCDContext() Exception occured while building CD context for field : '{0}' ", fieldName, e);
            }

            // get the field info
            if (fieldName != "$BODY")
            {
                // For $BODY the field name left by the previous field is kept, so chart and
                // hide-flag lookups go on using it.
                _currentCDField.FieldName = fieldName;
            }

            ushort nStatus;

            // Finds the first item with this name. Rich text may be split across several items
            // with the same name, and the loop below visits the rest with NSFItemInfoNext.
            nStatus = NotesApi.NSFItemInfo(hNote, fieldName, (ushort)fieldName.Length, out BLOCKID blkValue,
                out ushort valueType, out BLOCKID blkValueLen, out uint blkValueSize);

            // For forms and subforms a missing item is reported to the caller. For documents the
            // loop is skipped and 0 is returned.
            if (nStatus != 0 && _isFormOrSubform)
            {
                return nStatus;
            }
            //always call the ENUM method >= V2 deprecated in V5.0 (using DataType instead)
            while (nStatus == 0)
            {
                if (Psi.StopSignaled)
                    break;
                // Calls AddOneRecord once for each CD record of the item, passing hCompound as the
                // context that records are written to.
                nStatus = NotesApi.EnumCompositeBuffer(blkValueLen, blkValueSize,
                            new NotesApi.ActionRoutineProc(AddOneRecord), hCompound);
                // Statuses 0 and 1537 let the loop continue. Any other status becomes a
                // NotesException carrying the API error text, which leaves the method.
                if (nStatus != 1537 && nStatus != 0)
                {
                    throw new NotesException(NotesUtils.GetAPIError(nStatus));
                }
                // A non-zero status from this call ends the loop, and that status is not returned
                // to the caller.
                nStatus = NotesApi.NSFItemInfoNext(hNote, blkValue, fieldName,
                    (ushort)fieldName.Length, out blkValue, out valueType,
                    out blkValueLen, out blkValueSize);
            }

            return (0);
        }

        ///<summary>
        /// Add font records to existing stream context during enumeration.
        ///</summary>
        public void AddSubFormFontRecord(ref IntPtr vContext, Dictionary<int, FontFace> fonts)
        {
            // Gives each subform font the next free ID in turn. Example: with NextFontId 5 and
            // fonts keyed 0 and 3, the map becomes {0→5, 3→6}, the faces are renumbered 5 and 6,
            // and NextFontId ends at 7.
            List<FontFace> fontList = new List<FontFace>(0);
            // A new map replaces the one passed to BuildCDContext, so later CDTEXT and CDFIELD
            // fixes use these subform IDs.
            _originalFontIDToNewFontID = new Dictionary<int, int>();
            foreach (KeyValuePair<int, FontFace> fontPair in fonts)
            {
                _originalFontIDToNewFontID[fontPair.Key] = NextFontId;
                FontFace font = fontPair.Value;
                font.Id = (ushort)NextFontId++;
                fontList.Add(font);
            }
            // No font table record is written when the subform has no fonts.
            if (fontList.Count > 0)
            {
                AddFontRecord(ref vContext, fontList);
            }
        }

        public IntPtr Ppinfo
        {
            get
            {
                // Loaded on first use. If loading fails, the handle is released and reset to zero,
                // so the property returns zero and the next read tries again.
                if (_ppinfo == IntPtr.Zero)
                {
                    ushort result = NotesApi.NLS_load_charset(65535, out _ppinfo);
                    if (result != 0)
                    {
                        NotesApi.NLS_unload_charset(_ppinfo);
                        _ppinfo = IntPtr.Zero;
                    }
                }
                return _ppinfo;
            }
        }

        public void Dispose()
        {
            // Releases the charset only if it was loaded.
            if (_ppinfo != IntPtr.Zero)
            {
                NotesApi.NLS_unload_charset(_ppinfo);
            }
        }

        /// <summary>
        /// This is the key enumerator for the builder. It fixes and stores all the Lotus specific data  
        /// for the view processing.
        /// </summary>
        /// <param name="recordPtr"></param>
        /// <param name="recordType"></param>
        /// <param name="recordLength"></param>
        /// <param name="vContext"></param>
        /// <returns>Always 0 no matter what to continue the enumeration.</returns>
        private unsafe ushort AddOneRecord(IntPtr recordPtr, ushort recordType, uint recordLength, IntPtr vContext)
        {
            if (_psi.StopSignaled)
                return 0;

            // origPtr is the record that gets copied to the output; handlers that rewrite a record
            // replace it with their own buffer.
            IntPtr origPtr = recordPtr;

            //indicates if the new record should be freed
            bool free = false;
            // Reset for every record, so each case decides on its own whether this record is kept
            // out of the output.
            _ignoreField = false;
            SIG_CD sigCD = (SIG_CD)recordType;
            switch (sigCD)
            {
                // Begin, extension and embedded control records only fill _currentCDField and are
                // not copied. Their data is used when the CDFIELD record arrives, so they must
                // come before it.
                case SIG_CD.SIG_CD_BEGIN:
                    _ignoreField = true; //we dont want ot close the field just yet						
                    _currentCDField.FieldProcessed = false;
                    break;
                case SIG_CD.SIG_CD_EMBEDDEDCTL:
                    ProcessEmbeddedCtlField(recordPtr);
                    _currentCDField.HasEmbeddedCtlField = true;
                    _ignoreField = true; //we dont want ot close the field just yet
                    break;
                case SIG_CD.SIG_CD_EXT_FIELD:
                    CDEXTFIELD extField;
                    NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDEXTFIELD, (byte*)&extField, 1);
                    _currentCDField.HasExtField = true;
                    _currentCDField.ExtField = extField;
                    _ignoreField = true; //we dont want ot close the field just yet
                    break;
                case SIG_CD.SIG_CD_EXT2_FIELD:
                    ProcessExt2Field(recordPtr);
                    _currentCDField.HasExt2Field = true;
                    _ignoreField = true; //we dont want ot close the field just yet
                    break;
                // The derived builder writes the field through ProcessField, and Reset then clears
                // the field state for the next field.
                case SIG_CD.SIG_CD_FIELD:
                    ProcessCDField(recordPtr, vContext);
                    _currentCDField.Reset();
                    break;
                // End markers are dropped, just like the begin markers.
                case SIG_CD.SIG_CD_END:
                    _ignoreField = true;
                    break;
                // PAB records are rebuilt in unmanaged buffers with renumbered IDs; free marks the
                // buffer to be released after it has been added.
                case SIG_CD.SIG_CD_PABDEFINITION:
                    origPtr = FixPabDefRecord(recordPtr, recordLength);
                    free = true;
                    break;
                case SIG_CD.SIG_CD_PABREFERENCE:
                    origPtr = FixPabRefRecord(recordPtr, recordLength);
                    free = true;
                    break;
                // If the hide record's PAB ID was never mapped, the handler returns zero and sets
                // _ignoreField, so nothing is written.
                case SIG_CD.SIG_CD_PABHIDE:
                    origPtr = FixPabHideRecord(recordPtr, recordLength);
                    free = true;
                    break;
                case SIG_CD.SIG_CD_PABFORMREF:
                    origPtr = FixPabFormRefRecord(recordPtr, recordLength);
                    free = true;
                    break;
                // All three hotspot begin variants go to the derived builder, which may start a
                // popup in _currentHotspotField.
                case SIG_CD.SIG_CD_V4HOTSPOTBEGIN:
                case SIG_CD.SIG_CD_HOTSPOTBEGIN:
                case SIG_CD.SIG_CD_V5HOTSPOTBEGIN:
                    ProcessHotSpot(recordPtr, vContext);
                    break;
                // When a popup is open, its end record is replaced by the captured popup value and
                // text.
                case SIG_CD.SIG_CD_HOTSPOTEND:
                    if (_currentHotspotField.HasHSPopupStarted)
                    {
                        _ignoreField = true;
                        ProcessHSPopupEnd(vContext);
                    }
                    break;
                // Inside a popup the text is captured. Outside a popup, subform text has its font
                // face remapped in place.
                case SIG_CD.SIG_CD_TEXT:
                    if (_currentHotspotField.HasHSPopupStarted)
                    {
                        ProcessHSPopupText(recordPtr);
                    }
                    else if (!_isMainForm) //fix the fonts frm subfrom
                    {
                        origPtr = FixTextFontID(recordPtr, recordLength);
                    }
                    break;
                case SIG_CD.SIG_CD_BUTTON:
                    ProcessButtonField(recordPtr, vContext);
                    break;
                // The current field's value is read from the document and written as plain text in
                // CurrentFontID, in place of the record.
                case 0://case 0 for Chart data
                    _ignoreField = true;
                    object chartfieldvalue;
                    if (_currentCDField.FieldName != null && _notesDocument.GetFieldValue(_currentCDField.FieldName, out chartfieldvalue))
                    {
                        string chartData = GetObjectValue(chartfieldvalue);
                        NotesApi.CompoundTextAddTextExt(vContext, 0, CurrentFontID, chartData, (uint)chartData.Length, "\n", 0, Ppinfo);
                    }
                    break;
            }
            // A record is copied only when no handler asked to skip it, the derived builder has
            // not already written the field, and no popup is collecting text.
            if (!_ignoreField && !_currentCDField.FieldProcessed && !_currentHotspotField.HasHSPopupStarted)//if we havent done anything project the fix record over
                NotesApi.CompoundTextAddCDRecords(vContext, origPtr, recordLength); //else ethe existing record->recordPtr is processed
            // FieldProcessed only stops the copy of the current record, so it is cleared straight
            // away.
            if (_currentCDField.FieldProcessed)
                _currentCDField.FieldProcessed = false;
            // Buffers from the Fix methods are freed here. The enumeration's own buffer, which
            // FixTextFontID changes in place, is never freed.
            if (free)
                Marshal.FreeHGlobal(origPtr);
            return 0;//for all cases always return 0to continue the enumeration.
        }

        /// <summary>
        /// Copies the size, flags, percentage and style of an embedded control into
        /// _currentCDField, where the next CDFIELD record picks them up.
        /// </summary>
        private unsafe void ProcessEmbeddedCtlField(IntPtr recordPtr)
        {
            CDEMBEDDEDCTL record;
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDEMBEDDEDCTL, (byte*)&record, 1);

            EmbeddedCtlInfo embeddedCtlInfo = new EmbeddedCtlInfo();
            embeddedCtlInfo.Height = record.Height;
            embeddedCtlInfo.Width = record.Width;
            embeddedCtlInfo.EcFlags = (EC_FLAGS)record.Flags;
            embeddedCtlInfo.Percentage = record.Percentage;
            embeddedCtlInfo.EcStyle = (EC_STYLE)record.CtlStyle;

            _currentCDField.EmbeddedCtlInfo = embeddedCtlInfo;
            _ignoreField = true;//we dont' want to close the field just yet.
        }

        /// <summary>
        /// Adds to the compound context a doc link to the parent of the current document, taken
        /// from the document's $REF item.
        /// </summary>
        protected unsafe void ProcessNoteRefField(IntPtr vContext)
        {
            // The database and note are opened for this call only and closed in the finally block.
            IntPtr hDatabase = _notesDatabase.OpenNotesDb();
            IntPtr noteOpen = _notesDocument.OpenNote(hDatabase);
            try
            {
                //1.Open the current document
                //2.Get the $REF 
                ushort nStatus;

                nStatus = NotesApi.NSFItemInfo(noteOpen, "$REF", (ushort)"$REF".Length, out BLOCKID blkValue,
                    out ushort valueType, out BLOCKID blkValueLen, out uint blkValueSize);
                if (nStatus == 0)
                {
                    try
                    {
                        IntPtr ptr = (IntPtr)NotesApi.OSLockBlock(blkValueLen);
                        // The UNID is read after the two-byte value type prefix and the LIST
                        // header of the $REF value.
                        UNID parentIds = (UNID)Marshal.PtrToStructure(new IntPtr(ptr.ToInt64() + 2 + sizeof(LIST)), typeof(UNID));
                        TIMEDATE fileTimeID;
                        NotesApi.NSFDbIDGet(hDatabase, out fileTimeID);
                        UNID actualNoteRef;
                        // Both parts of this UNID are set to zero before it is passed to
                        // CompoundTextAddDocLink, ahead of the parent UNID.
                        actualNoteRef = new UNID();
                        actualNoteRef.File.Innards0 = 0;
                        actualNoteRef.File.Innards1 = 0;

                        actualNoteRef.Note.Innards0 = 0;
                        actualNoteRef.Note.Innards1 = 0;
                        //3.Add the DOCLINK to the comound context.

                        nStatus = NotesApi.CompoundTextAddDocLink(vContext, fileTimeID, actualNoteRef, parentIds, "", 0);
                    }
                    finally
                    {
                        // The block is unlocked even if reading it or adding the link throws.
                        NotesApi.OSUnlockBlock(blkValueLen);
                    }
                }
                // Reached when $REF is missing or the link could not be added. The failure is only
                // logged, with the note ID as eight hex digits, and the export continues.
                if (nStatus != 0)
                {
                    string err = String.Format("Unable to retrieve parent document link of note document '{0}' Id: '{1}'.",
                    _notesDocument.Title, Convert.ToUInt32(_notesDocument.NoteId.ToString()).ToString("X8"));
                    Log.WriteLine(LogLevel.WARN, this, err);
                }
            }
            finally
            {
                // The note is closed through the document object rather than by its handle.
                if (noteOpen != IntPtr.Zero)
                {
                    _notesDocument.CloseNote();
                }
                if (hDatabase != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
        }

        /// <summary>
        /// Copies a PAB definition with a new PAB ID and with its hide bits set or cleared. It
        /// returns an unmanaged buffer that the caller must free.
        /// </summary>
        private unsafe IntPtr FixPabDefRecord(IntPtr recordPtr, uint recordLength)
        {
            CDPABDEFINITION pabDef;
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDPABDEFINITION, (byte*)&pabDef, 1);

            ParagraphFlags pabDefFlags = (ParagraphFlags)pabDef.Flags;

            // reset hide flags if neccessary
            ParagraphFlags hideFlags = ParagraphFlags.PABFLAG_HIDEBITS;
            // The design note ID plus the field name keys the per-field hide choice in
            // NotesUtils.FormHideFlagDict.
            string key = _designNoteID + "_" + _currentCDField.FieldName; // Design+Field needs to be unique
            bool hideResult;
            // With the hide flag on, a per-field entry decides. Without an entry, any existing
            // hide bit is widened to all hide bits. With the flag off, all hide bits are cleared.
            if (_selectFormHideFlag && NotesUtils.FormHideFlagDict.TryGetValue(key, out hideResult))
            {
                if (hideResult)
                {
                    pabDef.Flags = (ushort)((int)pabDefFlags | (int)hideFlags);// T
                }
                else
                {
                    // x ^ (x & H) clears the hide bits H and keeps the rest. Example: flags 0x0F
                    // with hide mask 0x03 give 0x0F ^ 0x03 = 0x0C.
                    pabDef.Flags = (ushort)(((int)pabDefFlags) ^ (((int)pabDefFlags) & ((int)hideFlags)));// F
                }
                //selectivecopy case and not hide F in F
            }
            else if (_selectFormHideFlag && (pabDefFlags & ParagraphFlags.PABFLAG_HIDEBITS) != 0) // T
            {
                pabDef.Flags = (ushort)((int)pabDefFlags | (int)hideFlags);
            }
            else
            {
                pabDef.Flags = (ushort)(((int)pabDefFlags) ^ (((int)pabDefFlags) & ((int)hideFlags)));// F
            }

            // Example: with CurrentPabId at 10, a definition numbered 3 becomes 11, and PabIdMap
            // gets the entry 3→11.
            int oldPABId = pabDef.PABID;// original PAB Id of selective design
            pabDef.PABID = (ushort)(++CurrentPabId);
            // The buffer has the full record length, so any trailing data fits behind the fixed
            // part.
            IntPtr pabDefRecord = Marshal.AllocHGlobal((int)recordLength); //must be manually freed
            Marshal.StructureToPtr(pabDef, pabDefRecord, true);

            // ODSReadMemory moved recordPtr past the fixed part, so recordPtr now points at the
            // trailing data. Example: a 120-byte record with a 100-byte fixed part has 20 trailing
            // bytes.
            int lenExtraData = (int)(recordLength - NotesApi.ODSLength(SIG_TYPE._CDPABDEFINITION));
            if (lenExtraData > 0)
            {
                //the actual field data starts behind the PabDef record thus having to be moved over
                byte[] allStreamData = new byte[recordLength];
                // The record is rebuilt through a managed array: first the fixed part from the
                // rewritten structure, then the trailing bytes copied after it.
                Marshal.Copy(pabDefRecord, allStreamData, 0, (int)NotesApi.ODSLength(SIG_TYPE._CDPABDEFINITION));
                byte[] extraData = new byte[lenExtraData];
                Marshal.Copy(recordPtr, extraData, 0, lenExtraData);
                extraData.CopyTo(allStreamData, (int)NotesApi.ODSLength(SIG_TYPE._CDPABDEFINITION));
                Marshal.Copy(allStreamData, 0, pabDefRecord, (int)recordLength);
            }

            //key == selective design pabdefinition's pabId, value == current view's pabDefinition's pabId
            _currentCDField.PabIdMap[oldPABId] = CurrentPabId;

            // This dictionary contains the fixed pabdefinition objects. 
            // Key == current view's pabId, Value == current view's pabDef
            _pabDefinitions[CurrentPabId] = pabDef;

            return (pabDefRecord);
        }

        ///<summary>
        /// Modifies Pab Reference id in the record.
        ///</summary>
        private unsafe IntPtr FixPabRefRecord(IntPtr recordPtr, uint recordLength)
        {
            CDPABREFERENCE pabRef;
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDPABREFERENCE, (byte*)&pabRef, 1);
            int mappedPABId;
            // A reference to a definition seen earlier in this field takes its new ID; any other
            // reference falls back to PAB 0.
            if (_currentCDField.PabIdMap.TryGetValue(pabRef.PABID, out mappedPABId))
            {
                pabRef.PABID = (ushort)mappedPABId;//matching PABId was found use the mapped result
            }
            else
            {
                pabRef.PABID = 0; //Assign the first para. ***IMPORTANT*** PABID 0 must always be a valid PABID for every editable field
            }
            // Only the fixed part is written. The caller frees this buffer after it has been
            // added.
            IntPtr record = Marshal.AllocHGlobal((int)recordLength);
            Marshal.StructureToPtr(pabRef, record, true);
            // Kept as the paragraph in effect for the records that follow.
            _currentParRef = pabRef.PABID;
            return record;
        }

        /// <summary>
        /// Points a PAB hide record at the renumbered definition and keeps its trailing hide data.
        /// Hide records for unknown PAB IDs are dropped.
        /// </summary>
        private unsafe IntPtr FixPabHideRecord(IntPtr recordPtr, uint recordLength)
        {
            CDPABHIDE pabHide;
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDPABHIDE, (byte*)&pabHide, 1);

            int mappedPABId;
            if (_currentCDField.PabIdMap.TryGetValue(pabHide.PABID, out mappedPABId))
            {
                pabHide.PABID = (ushort)mappedPABId;//matching PABId was found use the mapped result
            }
            else
            {
                _ignoreField = true;
                return IntPtr.Zero;
            }
            IntPtr record = Marshal.AllocHGlobal((int)recordLength);
            Marshal.StructureToPtr(pabHide, record, false);

            // Same trailing-data copy as in FixPabDefRecord, using the fixed length of CDPABHIDE.
            int lenExtraData = (int)(recordLength - NotesApi.ODSLength(SIG_TYPE._CDPABHIDE));
            if (lenExtraData > 0)
            {
                //the actual hide data starts behind the PabHide record thus having to be moved over
                byte[] allStreamData = new byte[recordLength];
                Marshal.Copy(record, allStreamData, 0, (int)NotesApi.ODSLength(SIG_TYPE._CDPABHIDE));
                byte[] extraData = new byte[lenExtraData];
                Marshal.Copy(recordPtr, extraData, 0, lenExtraData);
                extraData.CopyTo(allStreamData, (int)NotesApi.ODSLength(SIG_TYPE._CDPABHIDE));
                Marshal.Copy(allStreamData, 0, record, (int)recordLength);
            }
            return (record);
        }

        ///<summary>
        /// Modifies the PABFORMULAREF so its actually pointing to the right PABID.
        ///</summary>
        private unsafe IntPtr FixPabFormRefRecord(IntPtr recordPtr, uint recordLength)
        {
            CDPABFORMULAREF formRef;
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDPABFORMULAREF, (byte*)&formRef, 1);
            int mappedPABId;
            // Both the source and the destination PAB must have been mapped. If either is missing,
            // the record is dropped and zero is returned.
            if (_currentCDField.PabIdMap.TryGetValue(formRef.SourcePABID, out mappedPABId))
            {
                formRef.SourcePABID = (ushort)mappedPABId;//matching PABId was found use the mapped result
            }
            else
            {
                _ignoreField = true;//this is not a real pabform so we might as well not count it
                return IntPtr.Zero;
            }
            if (_currentCDField.PabIdMap.TryGetValue(formRef.DestPABID, out mappedPABId))
            {
                formRef.DestPABID = (ushort)mappedPABId;//matching PABId was found use the mapped result
            }
            else
            {
                _ignoreField = true;//this is not a real pabform so we might as well not count it
                return IntPtr.Zero;
            }
            // Only the fixed part is written back, and the caller frees the buffer.
            IntPtr record = Marshal.AllocHGlobal((int)recordLength);
            Marshal.StructureToPtr(formRef, record, true);
            return (record);

        }

        /// <summary>
        /// Reads the CDFIELD record, remaps its font for subforms, and passes the field to the
        /// derived builder through ProcessField.
        /// </summary>
        private unsafe void ProcessCDField(IntPtr recordPtr, IntPtr vContext)
        {
            CDFIELD field;
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDFIELD, (byte*)&field, 1);
            // Only subform fields, which are neither main form nor document, are remapped, and a
            // face not in the map is kept. Example: face 2 with map {2→7} becomes 7.
            if (!_isMainForm && !_isDocument && _originalFontIDToNewFontID != null)
            {
                int newFontID;
                if (_originalFontIDToNewFontID.TryGetValue(field.FontID.Face, out newFontID))
                {
                    field.FontID.Face = (byte)newFontID;
                }
            }
            _currentCDField.Field = field;
            // Kept so that records without their own font, such as chart data, use this field's
            // font.
            CurrentFontID = field.FontID;
            // recordPtr now points past the fixed CDFIELD part; ReadListString later reads the
            // list data from here.
            _currentCDField.RecordPtr = recordPtr;
            ProcessField(ref vContext);
        }

        /// <summary>
        /// Evaluates a formula against the current note and returns the result as text through
        /// GetObjectValue. The database and note are open only during the call.
        /// </summary>
        protected string ProcessTextFormula(string formula, ushort fieldType)
        {
            IntPtr hDatabase = IntPtr.Zero;
            IntPtr noteOpen = IntPtr.Zero;
            try
            {
                hDatabase = _notesDatabase.OpenNotesDb();
                noteOpen = _notesDocument.OpenNote(hDatabase);
                return GetObjectValue(NotesUtils.CDRunFormula(formula, hDatabase, noteOpen, fieldType));
            }
            finally
            {
                if (noteOpen != IntPtr.Zero)
                {
                    _notesDocument.CloseNote();
                }
                if (hDatabase != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
        }

        /// <summary>
        /// Turns a formula or field value into text. Null and types not handled below give an empty
        /// string.
        /// </summary>
        public static string GetObjectValue(object o)
        {
            string ret = string.Empty;
            if (o != null)
            {
                if (o is string)
                {
                    ret = o.ToString();
                }
                else if (o is List<string>)
                {
                    // A single value is returned as it is. Several values are joined with a
                    // trailing space, so ["a","b"] gives "a b ", and an empty list gives an empty
                    // string.
                    if (((List<string>)o).Count == 1)
                    {
                        ret = ((List<string>)o)[0];
                    }
                    else
                    {
                        foreach (string s in (List<string>)o)
                        {
                            ret += s + " ";
                        }
                    }
                }
                else if (o is NotesTimeDateRange)
                {
                    // A date range is turned into its string list and then handled like a string
                    // list.
                    o = ((NotesTimeDateRange)o).ToStringList();
                    if (((List<string>)o).Count == 1)
                    {
                        ret = ((List<string>)o)[0];
                    }
                    else
                    {
                        foreach (string s in (List<string>)o)
                        {
                            ret += s + " ";
                        }
                    }
                }
                else if (o is double)
                {
                    // Numbers use the current culture's default formatting.
                    ret = o.ToString();
                }
                else if (o is List<double>)
                {
                    if (((List<double>)o).Count == 1)
                    {
                        ret = Convert.ToString(((List<double>)o)[0]);
                    }
                    else
                    {
                        foreach (double d in (List<double>)o)
                        {
                            ret += d + " ";
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the number, currency and date/time format settings of a CDEXT2FIELD record into a
        /// FormatParameter on _currentCDField.
        /// </summary>
        private unsafe void ProcessExt2Field(IntPtr recordPtr)
        {
            CDEXT2FIELD extField2;
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDEXT2FIELD, (byte*)&extField2, 1);
            _currentCDField.HasExt2Field = true;
            FormatParameter fp = new FormatParameter();
            int offset = 0;
            // The variable-length strings follow the fixed part in this order, and offset grows by
            // each length. Example: a 1-byte decimal symbol and a 1-byte milli separator put the
            // negative symbol at offset 2.
            if (extField2.DecimalSymLength > 0)
            {
                fp.DecimalSymbol = NotesUtils.OSTranslate((byte*)recordPtr.ToPointer() + offset, (ushort)extField2.DecimalSymLength);
                offset += (short)extField2.DecimalSymLength;
            }

            if (extField2.MilliSepSymLength > 0)
            {
                fp.MilliSeperatorSymbol = NotesUtils.OSTranslate((byte*)recordPtr.ToPointer() + offset, (ushort)extField2.MilliSepSymLength);
                offset += (short)extField2.MilliSepSymLength;
            }

            if (extField2.NegativeSymLength > 0)
            {
                fp.NegativeSymbol = NotesUtils.OSTranslate((byte*)recordPtr.ToPointer() + offset, (ushort)extField2.NegativeSymLength);
                offset += (short)extField2.NegativeSymLength;
            }
            if (extField2.CurrencySymLength > 0)
            {
                fp.CurrencyString = NotesUtils.OSTranslate((byte*)recordPtr.ToPointer() + offset, (ushort)extField2.CurrencySymLength);
                offset += (short)extField2.CurrencySymLength;
            }
            // Date and time separators are stored wrapped in single quotes.
            if (extField2.DTDsep1Len > 0)
            {
                fp.DTDSep1 = "'" + NotesUtils.OSTranslate((byte*)recordPtr.ToPointer() + offset, (ushort)extField2.DTDsep1Len) + "'";
                offset += extField2.DTDsep1Len;
            }
            if (extField2.DTDsep2Len > 0)
            {
                fp.DTDSep2 = "'" + NotesUtils.OSTranslate((byte*)recordPtr.ToPointer() + offset, (ushort)extField2.DTDsep2Len) + "'";
                offset += extField2.DTDsep2Len;
            }
            if (extField2.DTDsep3Len > 0)
            {
                fp.DTDSep3 = "'" + NotesUtils.OSTranslate((byte*)recordPtr.ToPointer() + offset, (ushort)extField2.DTDsep3Len) + "'";
                offset += extField2.DTDsep3Len;
            }
            // The time separator comes last, so offset is not advanced after it.
            if (extField2.DTTsepLen > 0)
            {
                fp.DTTSep = "'" + NotesUtils.OSTranslate((byte*)recordPtr.ToPointer() + offset, (ushort)extField2.DTTsepLen) + "'";
            }

            //currency flags are bitmapped values with following meaning/values
            //0x01:   TRUE if symbol follows value
            byte currencyFlags = extField2.CurrencyFlags;
            if ((currencyFlags & 0x01) == 0x01)
            {
                fp.SymbolFollows = true;
            }
            //0x02:   TRUE if space to be included in between number and symbol
            if ((currencyFlags & 0x02) == 0x02)
            {
                fp.UseSpace = true;
            }

            //TRUE if time format TFMT = true of the FORAMTPARAMETER structure should be used.This is only applicable in V8
            if (((extField2.DTFlags2) & 0x01) == 0x01)
            {
                fp.UseTfmt = true;
            }

            // The remaining date/time settings are copied as they are.
            fp.DTFlags = extField2.DTFlags;
            fp.DTDSpecial = extField2.DTDSpecial;
            fp.DTYearFmt = extField2.DTYearFmt;
            fp.DTMonthFmt = extField2.DTMonthFmt;
            fp.DTDayFmt = extField2.DTDayFmt;
            fp.DTDShow = extField2.DTDShow;

            _currentCDField.FormatParameter = fp;
        }

        /// <summary>
        /// Captures the text of a CDTEXT record inside a hotspot popup, with its font face
        /// remapped, for ProcessHSPopupEnd to write.
        /// </summary>
        protected unsafe void ProcessHSPopupText(IntPtr recordPtr)
        {
            CDTEXT* record = (CDTEXT*)recordPtr.ToPointer();
            CDTEXT header = *record;
            // The text starts right after the fixed CDTEXT part, and its length is the record
            // length minus that part.
            _currentHotspotField.CDTextValue = NotesUtils.OSTranslate(
                (byte*)record + NotesApi.ODSLength(SIG_TYPE._CDTEXT),
                (ushort)(header.Header.Length - NotesApi.ODSLength(SIG_TYPE._CDTEXT)));
            _currentHotspotField.FontID = header.FontID;

            // Subforms use the field map; otherwise documents use the document-wide map. A face
            // not found in the map is kept.
            if (!_isMainForm && _originalFontIDToNewFontID != null)
            {
                int newFontID;
                if (_originalFontIDToNewFontID.TryGetValue(header.FontID.Face, out newFontID))
                {
                    FONTID fontID = _currentHotspotField.FontID;
                    fontID.Face = (byte)newFontID;
                    _currentHotspotField.FontID = fontID;
                }
            }
            else if (_isDocument && _originalFontIDToNewFontIDofDoc != null)
            {
                int newFontID;
                if (_originalFontIDToNewFontIDofDoc.TryGetValue(header.FontID.Face, out newFontID))
                {
                    FONTID fontID = _currentHotspotField.FontID;
                    fontID.Face = (byte)newFontID;
                    _currentHotspotField.FontID = fontID;
                }
            }
        }

        /// <summary>
        /// Rewrites the font face of a CDTEXT record in the enumeration's own buffer and returns
        /// the same pointer, so nothing needs to be freed.
        /// </summary>
        protected unsafe IntPtr FixTextFontID(IntPtr recordPtr, uint recordLength)
        {
            CDTEXT* record = (CDTEXT*)recordPtr.ToPointer();
            CDTEXT header = *record;
            int originalFontID = header.FontID.Face;
            int newFontID;

            // The field map is tried first, then the document map for documents. Example: face 5
            // with field map {5→12} becomes 12; with no match the record is left unchanged.
            if (_originalFontIDToNewFontID != null && _originalFontIDToNewFontID.TryGetValue(originalFontID, out newFontID)
                || _isDocument && _originalFontIDToNewFontIDofDoc != null && _originalFontIDToNewFontIDofDoc.TryGetValue(originalFontID, out newFontID))
            {
                header.FontID.Face = (byte)newFontID;
                Marshal.StructureToPtr(header, recordPtr, true);
            }

            return recordPtr;
        }

        /// <summary>
        /// Writes the popup value and then the captured text as two paragraphs in the hotspot's
        /// font, then resets the hotspot state.
        /// </summary>
        protected void ProcessHSPopupEnd(IntPtr vContext)
        {
            NotesApi.CompoundTextAddTextExt(vContext, 0, _currentHotspotField.FontID, _currentHotspotField.HSPopupValue, (uint)_currentHotspotField.HSPopupValue.Length, "\n", 0, Ppinfo);
            NotesApi.CompoundTextAddTextExt(vContext, 0, _currentHotspotField.FontID, _currentHotspotField.CDTextValue, (uint)_currentHotspotField.CDTextValue.Length, "\n", 0, Ppinfo);
            _currentHotspotField.Reset();
        }

        /// <summary>
        /// Reads the list strings from the current CDFIELD's trailing data while the database and
        /// note are open.
        /// </summary>
        protected virtual List<string> ReadListString()
        {
            IntPtr hDatabase = IntPtr.Zero;
            IntPtr noteOpen = IntPtr.Zero;
            try
            {
                hDatabase = _notesDatabase.OpenNotesDb();
                noteOpen = _notesDocument.OpenNote(hDatabase);
                return NotesUtils.ReadListStrings(_currentCDField.RecordPtr, hDatabase, noteOpen);
            }
            finally
            {
                if (noteOpen != IntPtr.Zero)
                {
                    _notesDocument.CloseNote();
                }
                if (hDatabase != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
        }

        /// <summary>
        /// Returns a design field's default value formula. It returns null when no design form was
        /// found, the index is empty, the field is unknown, or the formula equals the field name.
        /// </summary>
        protected string GetOriginalDefaultValueFormula(string fieldName)
        {
            if (_notesComputedFieldsIndex == null)
            {
                // The index is built the first time it is needed.
                SetDesignNoteID(_designNoteID);
            }

            if (_notesComputedFieldsIndex != null)
            {
                if ((_designNotesForm == null) || _notesComputedFieldsIndex.Count == 0)
                {
                    return null;
                }

                // A formula that is only the field's own name counts as no formula.
                if (_notesComputedFieldsIndex.ContainsKey(fieldName) &&
                    _designNotesForm.DirectFields[_notesComputedFieldsIndex[fieldName]].DefaultValueFormula != fieldName)
                {
                    return _designNotesForm.DirectFields[_notesComputedFieldsIndex[fieldName]].DefaultValueFormula;
                }
            }
            return null;
        }

        /// <summary>
        /// Finds the form whose note ID matches and indexes its direct fields by name. If no form
        /// matches, the index stays empty and the form is left as it was.
        /// </summary>
        internal void SetDesignNoteID(NOTEID designNote)
        {
            _notesComputedFieldsIndex = new Dictionary<string, int>
            (0, StringComparer.InvariantCultureIgnoreCase);
            foreach (NotesForm form in _notesDatabase.Forms)
            {
                if (form.FormID.NoteID == designNote.NoteID)
                {
                    _designNotesForm = form;
                    for (int i = 0; i < form.DirectFields.Count; i++)
                    {
                        // Stopping here leaves the index holding only the fields read so far.
                        if (_psi.StopSignaled)
                            return;
                        // A later field with the same name, ignoring case, overwrites the earlier
                        // index.
                        _notesComputedFieldsIndex[form.DirectFields[i].Name] = i;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Replaces computed field names in a formula with their evaluated default value or their
        /// stored data, and leaves string and brace literals untouched.
        /// </summary>
        protected string GetLiterizedFormula(string formula)
        {
            // Quoted strings and {…} literals are masked first with numbered placeholders, so
            // operator characters or field names inside them are neither split nor replaced.
            Regex r = new Regex(@"""[^""]*""");
            MatchCollection mc = r.Matches(formula);
            Regex r2 = new Regex(@"{[^{}.*]*}");
            MatchCollection mc2 = r2.Matches(formula);
            Dictionary<string, string> storage = new Dictionary<string, string>(0);
            int count = 0;

            foreach (Match m in mc)
            {
                string placeHolder = UNIQUESTRING + count.ToString();
                formula = formula.Replace(m.Value, placeHolder);
                storage[placeHolder] = m.Value;
                count++;
            }

            foreach (Match m in mc2)
            {
                string uniqueString = UNIQUESTRING + count.ToString();
                formula = formula.Replace(m.Value, uniqueString);
                storage[uniqueString] = m.Value;
                count++;
            }

            List<string> fields = new List<string>(0);
            // Splitting on operators gives tokens that may carry spaces around them; they are
            // trimmed for lookups but replaced exactly as they stand.
            fields.AddRange(formula.Split(new char[] { '+', '-', '/', '*', '=', '(', ')', '!', '<', '>' },
                                                                     StringSplitOptions.RemoveEmptyEntries));
            // Descending order handles a longer name before a shorter one it starts with, such as
            // Total2 before Total, so replacing Total cannot break Total2.
            fields.Sort();
            fields.Reverse();
            List<string> computedFields = new List<string>(0);
            // Names are lower-cased so the lookup below ignores case.
            if (_notesComputedFieldsIndex != null)
            {
                foreach (string notesComputedField in _notesComputedFieldsIndex.Keys)
                {
                    computedFields.Add(notesComputedField.ToLower());
                }
            }
            foreach (string field in fields)
            {
                if (computedFields.Contains(field.Trim().ToLower()))
                {
                    string computedfldFormula = GetOriginalDefaultValueFormula(field.Trim());
                    if (!string.IsNullOrEmpty(computedfldFormula))
                    {
                        // The default formula is evaluated against the current note. An empty
                        // result leaves the name in place.
                        string computedfldValue = ProcessTextFormula(computedfldFormula, 0);
                        if (!string.IsNullOrEmpty(computedfldValue))
                        {
                            formula = formula.Replace(field, computedfldValue);
                        }
                    }
                    else
                    {
                        //No default formula found for the computed field...check for data
                        object data;
                        // With no default formula, the document's stored value is inserted
                        // instead, formatted by GetStringFromLabelsToData.
                        if (_notesDocument.GetFieldValue(field.Trim(), out data))
                        {
                            string dataValue = GetStringFromLabelsToData(data);
                            formula = formula.Replace(field, dataValue);
                        }
                    }
                }
            }

            // Placeholders are restored from the highest number down, so #T$Z#1 cannot match the
            // start of #T$Z#10 before that one is restored.
            for (int i = count - 1; i >= 0; i--)
            {
                string placeHolderKey = UNIQUESTRING + i.ToString();
                formula = formula.Replace(placeHolderKey, storage[placeHolderKey]);
            }

            return formula;
        }

        /// <summary>
        /// Formats a field value for use inside a formula: a string is quoted, a number is plain,
        /// list items are joined with ": " and date items are put in brackets. Example: ["a","b"]
        /// gives "a: b", and two dates give "[d1]: [d2]".
        /// </summary>
        private static string GetStringFromLabelsToData(object o)
        {
            string ret = string.Empty;
            if (o is string)
            {
                ret = "\"" + (o != null ? o.ToString() : null) + "\"";
            }
            else if (o is double)
            {
                ret = Convert.ToString((double)o);
            }
            else if (o is List<string>)
            {
                foreach (string s in (List<string>)o)
                {
                    ret += s + ": ";
                }
            }
            else if (o is List<double>)
            {
                foreach (double d in (List<double>)o)
                {
                    ret += d + ": ";
                }
            }
            else if (o is NotesTimeDateRange)
            {
                foreach (string s in ((NotesTimeDateRange)o).ToStringList())
                {
                    ret += "[" + s + "]: ";
                }
            }
            // Strips the separator left after the last item. Other types give an empty string.
            ret = ret.TrimEnd(new char[] { ':', ' ' });
            return ret;
        }

        protected abstract void ProcessKeywordField(CDFIELD field, IntPtr vContext);

        /// <summary>
        /// Called from ProcessCDField once the CDFIELD and the records before it are in
        /// _currentCDField. It may write the field itself and set FieldProcessed so the raw record
        /// is not copied.
        /// </summary>
        protected abstract void ProcessField(ref IntPtr vContext);

        /// <summary>
        /// Called by AddOneRecord for each of the three hotspot begin record types.
        /// </summary>
        protected abstract void ProcessHotSpot(IntPtr recordPtr, IntPtr vContext);

        /// <summary>
        /// Called by AddOneRecord for button records, after _currentParRef has been set by the
        /// latest PAB reference.
        /// </summary>
        protected abstract void ProcessButtonField(IntPtr recordPtr, IntPtr vContext);

        protected abstract void ProcessSubForm(string subFormName, ref IntPtr vContext);


        protected abstract string ProcessCompiledFormula(IntPtr pFormula);

        /// <summary>
        /// Merges the design form's font table with the document's, or with a default set when the
        /// document has none. IDs not yet present are added, and an ID already used by a font with
        /// a different name gets a new ID, recorded in _originalFontIDToNewFontIDofDoc.
        /// </summary>
        private Dictionary<int, FontFace> GetAllFontsTables()
        {
            Dictionary<int, FontFace> formFontFaces = new Dictionary<int, FontFace>(0);
            Dictionary<int, FontFace> docFontFaces = new Dictionary<int, FontFace>(0);
            Dictionary<int, FontFace> localFontFaces = new Dictionary<int, FontFace>(0);
            Dictionary<int, FontFace> returnFonts = new Dictionary<int, FontFace>(0);

            formFontFaces = GetFontTable(_designNoteID);
            // returnFonts is the same dictionary as formFontFaces, so the additions below also
            // appear there.
            returnFonts = formFontFaces;
            if (_notesDocument != null)
            {
                docFontFaces = GetFontTable(_notesDocument.NoteId);
            }

            if (docFontFaces.Count > 0)
            {
                localFontFaces = docFontFaces;
            }
            else if (docFontFaces.Count == 0)
            {
                // Without a document font table, the five default fonts are merged instead.
                localFontFaces = GetDefaultFonts();
            }

            if (localFontFaces != null && localFontFaces.Count > 0)
            {
                foreach (KeyValuePair<int, FontFace> docFontFace in localFontFaces)
                {
                    if (!returnFonts.ContainsKey(docFontFace.Key))
                    {
                        returnFonts.Add(docFontFace.Key, docFontFace.Value);
                    }
                    else if (string.Compare(returnFonts[docFontFace.Key].Name, docFontFace.Value.Name, true) != 0)
                    {
                        // The first clash seeds the counter with the highest ID in both tables,
                        // and later clashes, even in other builders, continue from there. Example:
                        // form {0,1} and a differently named document font 1 give ID 2 and the map
                        // {1→2}.
                        if (NextFontIdDoc == 0)
                        {
                            NextFontIdDoc = GetMaxFontID(formFontFaces, localFontFaces);
                        }
                        NextFontIdDoc++;
                        _originalFontIDToNewFontIDofDoc.Add((int)docFontFace.Key, NextFontIdDoc);
                        docFontFace.Value.Id = (ushort)(NextFontIdDoc);
                        returnFonts.Add((int)NextFontIdDoc, docFontFace.Value);
                    }
                }
            }
            return returnFonts;
        }

        /// <summary>
        /// Returns the largest key in both tables, or 0 when both are empty.
        /// </summary>
        private ushort GetMaxFontID(Dictionary<int, FontFace> formFontIds, Dictionary<int, FontFace> docFontIds)
        {
            int maxFontID = 0;
            foreach (KeyValuePair<int, FontFace> formFontId in formFontIds)
            {
                if (formFontId.Key > maxFontID)
                {
                    maxFontID = formFontId.Key;
                }
            }
            foreach (KeyValuePair<int, FontFace> docFontId in docFontIds)
            {
                if (docFontId.Key > maxFontID)
                {
                    maxFontID = docFontId.Key;
                }
            }
            return (ushort)maxFontID;
        }

        /// <summary>
        /// Fallback table used when the document has no $FONTS item.
        /// </summary>
        private static Dictionary<int, FontFace> GetDefaultFonts()
        {
            return new Dictionary<int, FontFace>(5)
            {
                {0,new FontFace(0, "Times New Roman", FontFace.FontFamily.Default, FontFace.FontPitch.Default, false, true)},
                {1,new FontFace(1, "Helv", FontFace.FontFamily.Default, FontFace.FontPitch.Default, false, true)},
                {2,new FontFace(2, "Microsoft Sans Serif", FontFace.FontFamily.Default, FontFace.FontPitch.Default, true, true)},
                {3,new FontFace(3, "Arial", FontFace.FontFamily.Default, FontFace.FontPitch.Default, false, true)},
                {4,new FontFace(4, "Courier", FontFace.FontFamily.Default, FontFace.FontPitch.Default, false, true)}
            };
        }

        /// <summary>
        /// Records a subform ID and name in _processedForms. If the name was already recorded under
        /// the same ID, the ID of the database subform with that title is used instead.
        /// </summary>
        protected NOTEID GetActualSubFormId(string subFormName, uint subformId)
        {
            uint? duplicateSubFormId = null;
            if (_processedForms.ContainsValue(subFormName))
            {
                foreach (var o in _processedForms)
                {
                    if (o.Value == subFormName)
                    {
                        duplicateSubFormId = o.Key;
                        break;
                    }
                }
                if (duplicateSubFormId != null)
                {
                    // Example: with {42:"Header"} recorded, a call for "Header" with ID 42 scans
                    // the subforms, and one titled "Header" with note ID 77 makes 77 the returned
                    // ID. If several match, the last one wins.
                    if (subformId == duplicateSubFormId)
                    {

                        //There is a duplicate Form ID and SubForm Name in different databases, so we need to resolve the actual SubForm Id
                        foreach (NotesForm form in _notesDatabase.SubForms)
                        {
                            if (form.Titles.Count > 0 && (form.Titles[0] == subFormName))
                            {
                                Log.WriteLine(LogLevel.WARN, this, "There is duplicate name '{0}' for the Form and its Subform. Parent Form ID = {1}, SubForm Id = {2}", subFormName, subformId, form.FormID);
                                subformId = form.FormID.NoteID;
                            }
                        }
                    }
                }
            }

            // Overwrites any earlier name stored for this ID.
            _processedForms[subformId] = subFormName;//key is the formId, value is the form's name
            return new NOTEID(subformId);
        }

        /// <summary>
        /// Reads every $FONTS item of the given note and returns the faces found, keyed by face ID.
        /// A note that cannot be opened, or one without the item, gives an empty dictionary.
        /// </summary>
        protected Dictionary<int, FontFace> GetFontTable(NOTEID noteId)
        {
            _localFontFaces = new Dictionary<int, FontFace>();
            IntPtr hDatabase = IntPtr.Zero;
            IntPtr noteOpen = IntPtr.Zero;
            try
            {
                hDatabase = _notesDatabase.OpenNotesDb();
                // The note is opened by ID here, not through the document object, and is closed
                // with NSFNoteClose.
                ushort result = NotesApi.NSFNoteOpen(hDatabase, noteId, 0, out noteOpen);
                if (result == 0)
                {
                    result = NotesApi.NSFItemInfo(noteOpen, "$FONTS", (ushort)"$FONTS".Length,
                             out BLOCKID composite, out ushort valueType, out BLOCKID blkValueLen, out uint blkValueSize);
                    if (result == 0x222)//notes 0x222 == not found
                    {
                        string errorInfo = "Font table entry was not found in Note Id: " + noteId;
                        string.Format(errorInfo);
                    }
                    // Each item is enumerated with CompositeAction, which fills _localFontFaces
                    // from font table records.
                    while (result == 0)
                    {
                        if (_psi.StopSignaled)
                            break;
                        NotesApi.EnumCompositeBuffer(blkValueLen, blkValueSize, CompositeAction, IntPtr.Zero);
                        result = NotesApi.NSFItemInfoNext(noteOpen, composite, "$FONTS", (ushort)"$FONTS".Length, out composite, out valueType, out blkValueLen, out blkValueSize);
                    }
                    // Read errors are not thrown, so the faces read so far are returned.
                    if (result != 0 && result != 0x222)//notes 0x222 == not found
                    {
                        string errorInfo = "Error reading font table entries in Note Id: " + noteId + ". Description: " +
                        NotesUtils.GetAPIError(result);
                        string.Format(errorInfo);
                    }

                }
            }
            finally
            {
                if (noteOpen != IntPtr.Zero)
                {
                    NotesApi.NSFNoteClose(noteOpen);
                }
                if (hDatabase != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }

            return _localFontFaces;
        }

        /// <summary>
        /// Writes the fonts as one font table record (CDFONTTABLE followed by a CDFACE per font) into the compound text.
        /// </summary>
        private unsafe void AddFontRecord(ref IntPtr hCompound, List<FontFace> fonts)
        {
            // One CDFONTTABLE header followed by one CDFACE per font. Example: three fonts take
            // sizeof(CDFONTTABLE) + 3 * sizeof(CDFACE) bytes.
            int length = sizeof(CDFONTTABLE) + fonts.Count * sizeof(CDFACE);
            IntPtr record = Marshal.AllocHGlobal(length);
            try
            {
                CDFONTTABLE* fontTable = (CDFONTTABLE*)record;
                fontTable->Header.Signature = (ushort)SIG_CD.SIG_CD_FONTTABLE;
                fontTable->Header.Length = (ushort)length;
                fontTable->Fonts = (ushort)fonts.Count;
                CDFACE* face = (CDFACE*)(fontTable + 1);
                foreach (FontFace font in fonts)
                {
                    face->Face = (byte)font.Id;
                    face->Family = (byte)font.Family;
                    // Names are converted to LMBCS and then to bytes with the default encoding.
                    byte[] name = System.Text.Encoding.Default.GetBytes(NotesUtils.ConvertToLMBCS(font.Name));
                    for (int i = 0; i < 32; i++)
                    {
                        // At most 31 bytes are copied and the rest of the slot is zero-filled, so
                        // each name stays zero-terminated in its 32 bytes.
                        face->Name[i] = i < name.Length && i < 31 ? name[i] : (byte)0;
                    }
                    face++;
                }
                NotesApi.CompoundTextAddCDRecords(hCompound, record, (uint)length);
            }
            finally
            {
                // Freed even if adding the record throws.
                Marshal.FreeHGlobal(record);
            }
        }

        /// <summary>
        /// Enumeration callback for GetFontTable. Only font table records are read, and returning 0
        /// keeps the enumeration going.
        /// </summary>
        private ushort CompositeAction(IntPtr recordPtr, ushort recordType, uint recordLength, IntPtr vContext)
        {
            if (recordType == (ushort)SIG_CD.SIG_CD_FONTTABLE)
            {
                PopulateFontTable(recordPtr);
            }
            return 0;
        }

        /// <summary>
        /// Reads the faces of a font table record in turn; each ODSReadMemory call moves recordPtr
        /// on to the next CDFACE.
        /// </summary>
        private unsafe void PopulateFontTable(IntPtr recordPtr)
        {
            CDFONTTABLE fontTable;

            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDFONTTABLE, (byte*)&fontTable, 1);

            CDFACE font;
            char[] tempChars = new char[32];
            for (int i = 0; i < fontTable.Fonts; i++)
            {
                if (_psi.StopSignaled)
                    break;
                NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDFACE, (byte*)&font, 1);
                Marshal.Copy(new IntPtr(font.Name), tempChars, 0, 32);
                int length = 0;
                // The name ends at the first zero byte. If none of the 32 bytes is zero, length
                // stays 0 and the name is empty.
                for (int j = 0; j < 32; j++)
                {
                    if (_psi.StopSignaled)
                        break;
                    tempChars[j] = (char)Marshal.ReadByte(new IntPtr(font.Name), j);
                    if (tempChars[j] == 0)
                    {
                        length = j;
                        break;
                    }
                }

                // The family comes from the record, and every face gets the default pitch.
                FontFace face = new
                FontFace((int)font.Face, new string(tempChars, 0, length),
                         (FontFace.FontFamily)font.Family,
                         FontFace.FontPitch.Default, true, true);
                _localFontFaces.Add(face.Id, face);
            }
        }

        /// <summary>
        /// Returns the quoted names in a subform formula that exist as subforms in the database.
        /// Errors are logged, and the names found so far are returned.
        /// </summary>
        protected string[] GetSubformsFromFormula(IntPtr recordPtr)
        {
            List<string> subformlist = new List<string>();
            try
            {
                string formula = NotesUtils.DecompileFormula(recordPtr);

                if (!string.IsNullOrEmpty(formula))
                {
                    // If "rem" appears anywhere, ignoring case, everything up to and including the
                    // first semicolon is dropped. Example: REM "note"; "Sub1" leaves only "Sub1"
                    // to match.
                    if (formula.IndexOf("rem", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        formula = formula.Substring(formula.IndexOf(";") + 1);
                    }

                    // The pattern is non-greedy, so each quoted run is a separate match; only
                    // non-empty names that exist as subforms are kept.
                    Regex r = new Regex("\"(.*?)\"");
                    MatchCollection mc = r.Matches(formula);

                    if (mc != null)
                    {
                        for (int i = 0; i < mc.Count; i++)
                        {
                            string subFormName = mc[i].Groups[1].Value;
                            if (!string.IsNullOrEmpty(subFormName) && _notesDatabase.IsSubformExist(subFormName))
                            {
                                subformlist.Add(subFormName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.WARN, "FieldsFactory", "Failed to get Subform using formula", ex);
            }

            return subformlist.ToArray();
        }
    }
}
