/*
 * Turns each field, button and hotspot record of a Notes form body into custom CDINFOPATHFIELD
 * records appended to a compound-text context, for later conversion to InfoPath controls. The base
 * builder walks the form and calls the overridden Process* methods with _currentCDField describing
 * the field being read. ProcessField decodes the field header, advances RecordPtr past the
 * formulas, name and description, and then dispatches on the data type to one emitter per control
 * kind. Every emitter builds the same layout: the marshalled struct, then the field name, then
 * optional keyword, format or formula bytes, and hands it to CompoundTextAddCDRecords. Subform
 * hotspots recurse with a new builder into the same context.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.RTFHandler;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;

namespace Talnelio.Common.EcmNotesExporter.CDContextBuilder
{
    /// <summary>
    /// Emits one custom record per visible field; the size fields below are read by FillWidthHeight
    /// and ProcessRichTextField and can only change in a constructor because they are readonly.
    /// </summary>
    internal class CDInfoPathContextBuilder : CDContextBuilderBase
    {
        public CDInfoPathContextBuilder(NotesDocument doc, NotesDatabase notesDatabase, bool isFormOrSubform, bool selectFormHideFlag, NOTEID designNoteID, InfoPathAdvancedOptions ipAdvOptions, Dictionary<uint, string> processedForms, ProgressStatusIndicator psi)
            : this(doc, notesDatabase, isFormOrSubform, selectFormHideFlag, designNoteID, processedForms, psi)
        {
            // The default width is stored in twips, matching CdFieldDefaultWidth's unit, so
            // FillWidthHeight can convert it to pixels later.
            if(!String.IsNullOrEmpty(ipAdvOptions.DefaultWidth) && 
                Convert.ToDouble(ipAdvOptions.DefaultWidth) > 0)
            {
                CdFieldDefaultWidth = ImageSizeConvertor.InchesToTwips(
                    Convert.ToDouble(ipAdvOptions.DefaultWidth));
            }
            if (!String.IsNullOrEmpty(ipAdvOptions.RTFDefaultHeight) && 
                Convert.ToDouble(ipAdvOptions.RTFDefaultHeight) > 0)
            {
                // The rich text box sizes are stored already in pixels, because
                // ProcessRichTextField copies them into the record without conversion.
                RichTextBoxHeight = ImageSizeConvertor.InchesToPixel(
                                        Convert.ToDouble(ipAdvOptions.RTFDefaultHeight));
            }
            if (!String.IsNullOrEmpty(ipAdvOptions.RTFDefaultWidth) && 
                Convert.ToDouble(ipAdvOptions.RTFDefaultWidth) > 0)
            {
                RichTextBoxWidth = ImageSizeConvertor.InchesToPixel(
                                        Convert.ToDouble(ipAdvOptions.RTFDefaultWidth));
            }
        }

        /// <summary>
        /// Held in twips; FillWidthHeight converts it to pixels only when the field has no embedded
        /// control with its own size.
        /// </summary>
        private readonly ushort CdFieldDefaultWidth = 1440;    //1inch = 1440 twips
        /// <summary>
        /// Rich text box width and height are pixel values used as they stand by
        /// ProcessRichTextField.
        /// </summary>
        private readonly ushort RichTextBoxWidth = 651;
        private readonly ushort RichTextBoxHeight = 100;
        /// <summary>
        /// Constant, so unlike the width it can't be changed through the advanced options.
        /// </summary>
        private const ushort CdFieldDefaultHeight = 288;     //0.2 inch = 288 twips


        /// <summary>
        /// Used directly for subforms in ProcessSubForm, which leaves the inherited defaults for
        /// widths and heights in place.
        /// </summary>
        public CDInfoPathContextBuilder(NotesDocument doc, NotesDatabase notesDatabase, bool isFormOrSubform, 
            bool selectFormHideFlag, NOTEID designNoteID, Dictionary<uint, string> processedForms, ProgressStatusIndicator psi) 
            : base(doc, notesDatabase, isFormOrSubform, selectFormHideFlag, designNoteID, processedForms, psi)
        {
        }

        /// <summary>
        /// Decodes the current field record and emits its InfoPath record. RecordPtr starts at the
        /// formula data that follows the fixed CDFIELD part; the steps below read it in order and
        /// leave it just past the description, where the keyword reads in the emitters expect to
        /// find the keyword list. Any exception from the emitters is logged and swallowed, so one
        /// bad field does not stop the rest of the form.
        /// </summary>
        protected override unsafe void ProcessField(ref IntPtr vContext)
        {
            // Fields in a hidden paragraph produce no record and leave RecordPtr untouched.
            if (FieldIsHidden() == true)
            {
                return;
            }
            var cdField = _currentCDField.Field;
            CurrentFontID = _currentCDField.Field.FontID;
            // A local copy of the flags: the changes below don't touch
            // _currentCDField.Field.Flags, which ProcessKeywordField reads again on its own.
            var flags = (FieldFlags)_currentCDField.Field.Flags;

            // XOR toggles the bit, so the test makes sure it is only ever cleared and never set.
            if ((flags & FieldFlags.FKEYWORDS_UI_ALLOW_NEW) == FieldFlags.FKEYWORDS_UI_ALLOW_NEW)
            {
                flags ^= FieldFlags.FKEYWORDS_UI_ALLOW_NEW;
            }

            // A field counts as computed when it carries the computed flag or lacks the editable
            // flag, so read-only fields also get their formula written.
            _currentCDField.IsComputed = (flags & FieldFlags.FCOMPUTED) == FieldFlags.FCOMPUTED
                                        ||
                                        !((flags & FieldFlags.FEDITABLE) == FieldFlags.FEDITABLE);
            bool formulaErrorFlag = false;
            if (_currentCDField.IsComputed == true)
            {
                if (NotesUtils.CheckFormula(_currentCDField.RecordPtr) == 529)
                {
                    formulaErrorFlag = true;
                }
                else
                {
                    _currentCDField.DefaultFormula = (NotesUtils.DecompileFormula(_currentCDField.RecordPtr));
                }
            }
            // The three formula blocks are skipped by their stored lengths in this order; the name
            // must be read only after all three are passed.
            _currentCDField.RecordPtr = new IntPtr(((IntPtr) _currentCDField.RecordPtr).ToInt64() + cdField.DVLength);
            _currentCDField.RecordPtr = new IntPtr(((IntPtr)_currentCDField.RecordPtr).ToInt64() + cdField.ITLength);
            _currentCDField.RecordPtr = new IntPtr(((IntPtr)_currentCDField.RecordPtr).ToInt64() + cdField.IVLength);
            // NameLength bytes are translated and then converted with ConvertToLMBCS; the encoded
            // byte length of this string, not NameLength, is what the records below store.
            _currentCDField.FieldName = NotesUtils.OSTranslate((byte*)((IntPtr)_currentCDField.RecordPtr).ToPointer(), cdField.NameLength);
            _currentCDField.FieldName = NotesUtils.ConvertToLMBCS(_currentCDField.FieldName);

            //Moving record Ptr to point to description
            _currentCDField.RecordPtr = new IntPtr(((IntPtr) _currentCDField.RecordPtr).ToInt64() + cdField.NameLength);

            //Moving record Ptr past the description
            _currentCDField.RecordPtr = new IntPtr(((IntPtr) _currentCDField.RecordPtr).ToInt64() + cdField.DescLength);

            // Every emitter runs inside this try, including Convert.ToUInt16 on the header
            // lengths, which throws OverflowException when a record would exceed 65535 bytes.
            try
            {
                // Maps the Notes data type code to an emitter; the bool passed to ProcessTextField
                // marks the multi-valued variant of each pair, for example 0x300 single and 0x301
                // multi-valued number.
                switch (cdField.DataType)
                {
                    // Both codes become a rich text box with the configured pixel size.
                    case 0x001:
                    case 0x019:
                        ProcessRichTextField(vContext);
                        break;
                    case 0x004:
                        ProcessNoteRefField(vContext);
                        break;
                    // Number fields get their display format from CDFormatHandler inside
                    // ProcessTextField.
                    case 0x300:
                        ProcessTextField(vContext, IPTEXTFIELDTYPE.Number, false);
                        break;
                    case 0x301:
                        ProcessTextField(vContext, IPTEXTFIELDTYPE.Number, true);
                        break;
                    // The multi-valued text-list case. The checks run in order and the first match
                    // wins: checkbox or radio keywords, other keywords, names with the EFH_POL
                    // helper, names outside a section, section fields (no record), and finally a
                    // plain multi-valued text field.
                    case 0x501:
                        if ((flags & FieldFlags.FKEYWORDS) == FieldFlags.FKEYWORDS)
                        {
                            if ((flags & FieldFlags.FKEYWORDS_UI_CHECKBOX) == FieldFlags.FKEYWORDS_UI_CHECKBOX
                                ||
                                (flags & FieldFlags.FKEYWORDS_UI_RADIOBUTTON) == FieldFlags.FKEYWORDS_UI_RADIOBUTTON)
                            {
                                ProcessKeywordField(cdField, vContext);
                                break;
                            }
                        }                        
                        // Keyword fields that are neither checkbox nor radio, such as dialog-list
                        // styles, become multi-valued keyword lists.
                        if ((flags & FieldFlags.FKEYWORDS) == FieldFlags.FKEYWORDS)
                        {
                            ProcessKeywordExtField(cdField, vContext, true);
                            break;
                        }
                        // Reads ExtField here, so the entry helper of the current ext field
                        // decides whether a names field gets a keyword list.
                        if ((flags & FieldFlags.FNAMES) == FieldFlags.FNAMES && _currentCDField.ExtField.EntryHelper == (ushort)CDEXTFIELD_ENTRYHELPER.EFH_POL)
                        {
                            ProcessKeywordExtField(cdField, vContext, true);
                            break;
                        }
                        if ((flags & FieldFlags.FNAMES) == FieldFlags.FNAMES && (flags & FieldFlags.FSECTION) != FieldFlags.FSECTION)
                        {
                            ProcessTextField(vContext, IPTEXTFIELDTYPE.Text, true);
                            break;
                        }
                        // A section field emits nothing; break leaves the switch without writing a
                        // record.
                        if ((flags & FieldFlags.FSECTION) == FieldFlags.FSECTION)
                        {
                            break;
                        }
                        ProcessTextField(vContext, IPTEXTFIELDTYPE.Text, true);
                        break;
                    // Single-valued text codes follow the same keyword checks as 0x501 but pass
                    // false for multi-value and have no names or section branches.
                    case 0x500:
                    case 0x502:
                        if ((flags & FieldFlags.FKEYWORDS) == FieldFlags.FKEYWORDS)
                        {
                            if ((flags & FieldFlags.FKEYWORDS_UI_CHECKBOX) == FieldFlags.FKEYWORDS_UI_CHECKBOX
                                ||
                                (flags & FieldFlags.FKEYWORDS_UI_RADIOBUTTON) == FieldFlags.FKEYWORDS_UI_RADIOBUTTON)
                            {
                                ProcessKeywordField(cdField, vContext);
                                break;
                            }
                        }
                        if ((flags & FieldFlags.FKEYWORDS) == FieldFlags.FKEYWORDS)
                        {
                            ProcessKeywordExtField(cdField, vContext, false);
                            break;
                        }
                        ProcessTextField(vContext, IPTEXTFIELDTYPE.Text, false);
                        break;
                    // Date/time fields are split further inside ProcessTextField by their time
                    // format structure.
                    case 0x400:
                        //Process Date Time Field
                        ProcessTextField(vContext, IPTEXTFIELDTYPE.DateTime, false);
                        break;
                    case 0x401:
                        //Process Date Time MultiValued
                        ProcessTextField(vContext, IPTEXTFIELDTYPE.DateTime, true);
                        break;
                    case 0x600:
                        ProcessTextField(vContext, IPTEXTFIELDTYPE.Text, false);
                        break;

                    // Passes IPTEXTFIELDTYPE.User with single-value.
                    case 0x700:
                        ProcessTextField(vContext, IPTEXTFIELDTYPE.User, false);
                        break;

                    // Unhandled data types produce no record and no log entry.
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // Both messages include the field name read above, so it is set even when the
                // emitter fails.
                if(formulaErrorFlag == true)
                {
                    string msg = "Formula for field '" + _currentCDField.FieldName +
                        ". Field has been ignored as it appears to have format error.";
                    Log.WriteLine(LogLevel.ERROR, this, msg,
                        e);
                }
                else
                {
                    string msg = "Fail to create field '" + _currentCDField.FieldName + "'";
                    Log.WriteLine(LogLevel.ERROR, this, msg,
                        e);
                }
            }
        }

        /// <summary>
        /// Handles the start of a hotspot. Subform hotspots set _ignoreField and expand the named
        /// subform or subforms into the current context; popup hotspots with a UI formula store the
        /// evaluated popup text on _currentHotspotField for later use.
        /// </summary>
        protected override unsafe void ProcessHotSpot(IntPtr recordPtr, IntPtr vContext)
        {
            CDHOTSPOTBEGIN hotSpot = new CDHOTSPOTBEGIN();
            // recordPtr is passed by ref, so the subform name or formula read below starts from
            // the position this read leaves it at.
            NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDHOTSPOTBEGIN, (byte*) &hotSpot, 1);
            // Setting _ignoreField keeps the hotspot's own content from being emitted as a field.
            if (hotSpot.Type == HotSpotRecType.HOTSPOTREC_TYPE_SUBFORM)
            {
                _ignoreField = true;
                if ((hotSpot.Flags & (uint) CDHOTSPOTBEGIN_FLAGS.HOTSPOTFLAG_FORMULA) ==
                    (uint) CDHOTSPOTBEGIN_FLAGS.HOTSPOTFLAG_FORMULA)
                {
                    // GetSubformsFromFormula returns the names computed by the formula; empty
                    // names are skipped and each other name is expanded in order into the same
                    // vContext.
                    List<string> subforms = new List<string>(GetSubformsFromFormula(recordPtr));
                    foreach (string subForm in subforms)
                    {
                        if (!String.IsNullOrEmpty(subForm))
                        {
                            ProcessSubForm(subForm, ref vContext);
                        }
                    }
                    return;
                }
                else
                {
                    // Without the formula flag the data holds the subform name in DataLength
                    // bytes; only the text before the first '|' is kept, so "Header|Alias" becomes
                    // "Header".
                    string subFormName = NotesUtils.OSTranslate((byte*) (IntPtr) recordPtr, 0, hotSpot.DataLength);
                    subFormName = subFormName.Split('|')[0];
                    if (!String.IsNullOrEmpty(subFormName))
                    {
                        ProcessSubForm(subFormName, ref vContext);
                        return;
                    }
                }
            }
            else if (hotSpot.Type == HotSpotRecType.HOTSPOTREC_TYPE_POPUP &&
                     (hotSpot.Flags & (uint) CDHOTSPOTBEGIN_FLAGS.HOTSPOT_FLAG_UI) ==
                     (uint) CDHOTSPOTBEGIN_FLAGS.HOTSPOT_FLAG_UI
                     &&
                     (hotSpot.Flags & (uint) CDHOTSPOTBEGIN_FLAGS.HOTSPOTFLAG_FORMULA) ==
                     (uint) CDHOTSPOTBEGIN_FLAGS.HOTSPOTFLAG_FORMULA)
            {
                // ProcessCompiledFormula opens the design note to evaluate the formula and does
                // not catch, so a Notes error here propagates to the caller.
                _ignoreField = true;
                _currentHotspotField.HSPopupValue = ProcessCompiledFormula(recordPtr);
                _currentHotspotField.HasHSPopupStarted = true;
            }
        }

        /// <summary>
        /// Emits a button as a record with IpFieldType 0 whose trailing text is the button label
        /// rather than a field name; no formula or keywords are added.
        /// </summary>
        protected unsafe override void ProcessButtonField(IntPtr recordPtr, IntPtr vContext)
        {
            // The record is read in place through a pointer; the label follows the fixed CDBUTTON
            // part.
            CDBUTTON* button = (CDBUTTON*)((IntPtr)recordPtr).ToPointer();
            CDBUTTON cdButton = *button;
            // Label length is the record length minus the fixed ODS size, for example a 40-byte
            // record with a 30-byte fixed part leaves a 10-byte label.
            var text = NotesUtils.OSTranslate((byte*)button + NotesApi.ODSLength(SIG_TYPE._CDBUTTON), 
                (ushort)(cdButton.Header.Length - NotesApi.ODSLength(SIG_TYPE._CDBUTTON)));
            var cdIPField = new CDINFOPATHFIELD();
            cdIPField.MultiValue = 0;
            cdIPField.Header.Signature = 0xFF23;
            // Header length covers the fixed struct and the label bytes in the system default
            // encoding, the same bytes appended below.
            cdIPField.Header.Length = Convert.ToUInt16(sizeof(CDINFOPATHFIELD) + System.Text.Encoding.Default.GetBytes(text).Length);
            cdIPField.IpFieldType = 0;
            // Button sizes are in twips and converted to pixels only when the button shows its own
            // width and height; otherwise zero is written.
            if ((cdButton.Flags & CDBUTTON.CDBUTTONFlags.CDBUTTON_FLAGS_SHOW_WIDTH_HEIGHT) == CDBUTTON.CDBUTTONFlags.CDBUTTON_FLAGS_SHOW_WIDTH_HEIGHT)
            {
                cdIPField.Width = (ushort)ImageSizeConvertor.TwipsToPixel(cdButton.Width);
                cdIPField.Height = (ushort)ImageSizeConvertor.TwipsToPixel(cdButton.Height); 
            }
            else
            {
                cdIPField.Width = 0;
                cdIPField.Height = 0;
            }
            cdIPField.NameLength = (byte)System.Text.Encoding.Default.GetBytes(text).Length;
            cdIPField.FontID = cdButton.FontID;
            
            // The struct goes to a temporary unmanaged buffer so its marshalled bytes can be
            // copied out; that buffer is freed in the finally even if marshalling fails.
            List<byte> byteList = new List<byte>(0);
            var data = new byte[Marshal.SizeOf(cdIPField)];
            IntPtr lp = new IntPtr();
            try
            {
                lp = Marshal.AllocHGlobal(Marshal.SizeOf(cdIPField));
                Marshal.StructureToPtr(cdIPField, lp, false);
                Marshal.Copy(lp, data, 0, data.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(lp);
            }
            byteList.AddRange(data);
            byteList.AddRange(System.Text.Encoding.Default.GetBytes(text));
            IntPtr p1 = System.Runtime.InteropServices.Marshal.AllocHGlobal(byteList.Count);
            System.Runtime.InteropServices.Marshal.Copy(byteList.ToArray(), 0, p1, byteList.Count);
            try
            {
                NotesApi.CompoundTextAddCDRecords(vContext, p1, (ushort)byteList.Count);
            }
            finally
            {
                Marshal.FreeHGlobal(p1);
            }
        }

        /// <summary>
        /// Emits a keyword list that is not a checkbox or radio group. Layout after the struct and
        /// field name: one ushort byte length per keyword, all keyword bytes back to back, then the
        /// formula if the field is computed. An empty text value decides between three outcomes by
        /// entry helper: EFH_POL gives type 11 with no keyword data, EFH_PICKLIST falls back to a
        /// single-valued text field, and anything else emits nothing.
        /// </summary>
        private unsafe void ProcessKeywordExtField(CDFIELD field, IntPtr vContext, bool isMultiValue)
        {
            // Set only for EFH_POL with no stored keyword values; it replaces the type chosen from
            // isMultiValue and drops the keyword section entirely.
            bool isNewValueAllowed = false;
            if(_currentCDField.ExtField.EntryHelper == (ushort)CDEXTFIELD_ENTRYHELPER.EFH_POL &&
               field.TextValueLength == 0)
            {
                isNewValueAllowed = true;
            }
            else if(_currentCDField.ExtField.EntryHelper == (ushort)CDEXTFIELD_ENTRYHELPER.EFH_PICKLIST &&
                    field.TextValueLength == 0)
            {
                ProcessTextField(vContext, IPTEXTFIELDTYPE.Text, false);
                return;
            }
            else if (field.TextValueLength == 0)
            {
                return;
            }

            // A fresh struct leaves fields such as ComputedFieldLength at zero unless set below.
            var cdIPField = new CDINFOPATHFIELD();
            List<byte> byteList = new List<byte>(0);
            cdIPField.FontID = field.FontID;
            if (isMultiValue)
            {
                cdIPField.IpFieldType = 9;
            }
            else
            {
                cdIPField.IpFieldType = 6; 
            }
            // Overrides the 9 or 6 set just above, so type 11 ignores isMultiValue; that flag is
            // kept instead in MultiValue further down.
            if(isNewValueAllowed == true)
            {
                cdIPField.IpFieldType = 11;
            }
            List<string> keywords = new List<string>();
            List<byte> keywordByteList = new List<byte>(0);
            List<ushort> lenByteList = new List<ushort>(0);

            if (isNewValueAllowed == false)
            {
                keywords = 
                    NotesUtils.ReadListStrings(_currentCDField.RecordPtr);
                // When the list can't be read directly from RecordPtr, ReadListString evaluates it
                // against the opened design note; its own failure yields an empty list, never
                // null.
                if (keywords == null || keywords.Count == 0)
                {
                    keywords = ReadListString();
                }

                cdIPField.NoOfKeywords = (ushort)keywords.Count;
                // With no keywords at all, three placeholder options are written so the control is
                // not empty.
                if (keywords.Count == 0)
                {
                    keywords = new List<string> { "[opt1]", "[opt2]", "[opt3]" };
                    cdIPField.NoOfKeywords = 3;
                }

                // Lengths and bytes are both taken in the system default encoding so each stored
                // length matches the bytes that follow, for example "Yes" and "No" store lengths 3
                // and 2 then the five bytes "YesNo".
                foreach (var value in keywords)
                {
                    lenByteList.Add((ushort)System.Text.Encoding.Default.GetBytes(value).Length);
                    keywordByteList.AddRange(System.Text.Encoding.Default.GetBytes(value));
                }
            }
            cdIPField.Header.Signature = 0xFF23;
            string computedFormula = string.Empty;
            if (_currentCDField.IsComputed)
            {
                computedFormula = _currentCDField.DefaultFormula;
            }
            // Header length counts 2 bytes per keyword length entry; for name "Status", keywords
            // "Yes" and "No" and no formula it is sizeof + 6 + 4 + 5.
            if (isNewValueAllowed == false)
            {
                cdIPField.Header.Length =
                    Convert.ToUInt16(sizeof(CDINFOPATHFIELD) +
                                     System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName).Length +
                                     (2*keywords.Count) + keywordByteList.Count
                                     +
                                     (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length);
            }
            else
            {
                cdIPField.Header.Length =
                    Convert.ToUInt16(sizeof(CDINFOPATHFIELD) +
                                     System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName).Length
                                     +
                                     (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length);
            }
            cdIPField.IpTextFieldType = 0;
            FillWidthHeight(ref cdIPField);
            cdIPField.NameLength = (byte)System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName).Length;
            cdIPField.FormatLength = 0;
            // MultiValue is 1 only for a multi-valued EFH_POL field; for type 9 the type itself
            // carries the multi-value meaning and MultiValue stays 0.
            if (isMultiValue && (isNewValueAllowed == true))
            {
                cdIPField.MultiValue = 1;
            }
            else
            {
                cdIPField.MultiValue = 0;
            }
            if (_currentCDField.IsComputed)
            {
                cdIPField.ComputedFieldLength = (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length;
            }
            // The struct must be complete here, since GetBasicFieldInformation serializes a copy
            // of it; later changes to cdIPField would not reach the record.
            byteList.AddRange(GetBasicFieldInformation(cdIPField));
            if (isNewValueAllowed == false)
            {
                // BitConverter writes each ushort in the machine's byte order, two bytes each,
                // matching the 2*keywords.Count counted in the header.
                foreach (var value in lenByteList)
                {
                    byteList.AddRange(BitConverter.GetBytes(value));
                }
                byteList.AddRange(keywordByteList);
            }
            if (_currentCDField.IsComputed)
            {
                byteList.AddRange(GetComputedFieldInformation());
            }
            // The whole record is copied to unmanaged memory for CompoundTextAddCDRecords and
            // freed afterwards even when the call throws.
            IntPtr p1 = System.Runtime.InteropServices.Marshal.AllocHGlobal(byteList.Count);
            System.Runtime.InteropServices.Marshal.Copy(byteList.ToArray(), 0, p1, byteList.Count);
            try
            {
                NotesApi.CompoundTextAddCDRecords(vContext, p1, (ushort)byteList.Count);
            }
            finally
            {
                Marshal.FreeHGlobal(p1);
            }
        }

        /// <summary>
        /// Emits checkbox (type 9) or radio (type 8) groups with the same layout as
        /// ProcessKeywordExtField: struct, field name, ushort lengths, keyword bytes, optional
        /// formula. A field with no stored text value emits nothing.
        /// </summary>
        protected unsafe override void ProcessKeywordField(CDFIELD field, IntPtr vContext)
        {
            if (field.TextValueLength == 0)
            {
                return;
            }
            var cdIPField = new CDINFOPATHFIELD();
            List<byte> byteList = new List<byte>(0);
            cdIPField.FontID = field.FontID;
            FieldFlags flags = (FieldFlags)_currentCDField.Field.Flags;
            // Checkbox is tested first, so a field with both UI flags becomes a checkbox; with
            // neither, IpFieldType keeps its default of 0.
            if ((flags & FieldFlags.FKEYWORDS_UI_CHECKBOX) == FieldFlags.FKEYWORDS_UI_CHECKBOX)
            {
                cdIPField.IpFieldType = 9;
            }
            else if ((flags & FieldFlags.FKEYWORDS_UI_RADIOBUTTON) == FieldFlags.FKEYWORDS_UI_RADIOBUTTON)
            {
                cdIPField.IpFieldType = 8;
            }
            // Same fallback chain as ProcessKeywordExtField: direct read, evaluation against the
            // design note, then three placeholders.
            var keywords = NotesUtils.ReadListStrings(_currentCDField.RecordPtr);
            if (keywords == null || keywords.Count == 0)
            {
                keywords = ReadListString();
            }
            if (keywords == null || keywords.Count == 0)
            {
                keywords = new List<string> {"[opt1]", "[opt2]", "[opt3]"};
                cdIPField.NoOfKeywords = 3;
            }
            cdIPField.NoOfKeywords = (ushort)keywords.Count;
            List<byte> keywordByteList = new List<byte>(0);
            List<ushort> lenByteList = new List<ushort>(0);
            for (int i = 0; i < keywords.Count; i++)
            {
                // When the progress indicator signals stop, the loop ends and no more keyword
                // lengths or bytes are added.
                if (Psi.StopSignaled)
                {
                    break;
                }
                lenByteList.Add((ushort)System.Text.Encoding.Default.GetBytes(keywords[i]).Length);
                keywordByteList.AddRange(System.Text.Encoding.Default.GetBytes(keywords[i]));
            }
            string computedFormula = string.Empty;
            if (_currentCDField.IsComputed)
            {
                computedFormula = _currentCDField.DefaultFormula;
            }
            cdIPField.Header.Signature = 0xFF23;
            // Header length counts two bytes per entry in keywords and the full keywordByteList,
            // plus name and formula bytes.
            cdIPField.Header.Length =
                Convert.ToUInt16(sizeof(CDINFOPATHFIELD) + 
                            System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName).Length
                            + (2*keywords.Count) + keywordByteList.Count
                            + (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length);
            cdIPField.IpTextFieldType = 0;
            FillWidthHeight(ref cdIPField);
            cdIPField.NameLength = (byte)System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName).Length;
            cdIPField.FormatLength = 0;
            cdIPField.MultiValue = 0;

            if (_currentCDField.IsComputed)
            {
                cdIPField.ComputedFieldLength = (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length;
            }
            // Serialization order must match the header: struct and name, then every length, then
            // every keyword, then the formula.
            byteList.AddRange(GetBasicFieldInformation(cdIPField));
            foreach (var value in lenByteList)
            {
                byteList.AddRange(BitConverter.GetBytes(value));
            }
            byteList.AddRange(keywordByteList);
            if (_currentCDField.IsComputed)
            {
                byteList.AddRange(GetComputedFieldInformation());
            }
            IntPtr p1 = System.Runtime.InteropServices.Marshal.AllocHGlobal(byteList.Count);
            System.Runtime.InteropServices.Marshal.Copy(byteList.ToArray(), 0, p1, byteList.Count);
            try
            {
                NotesApi.CompoundTextAddCDRecords(vContext, p1, (ushort)byteList.Count);
            }
            finally
            {
                Marshal.FreeHGlobal(p1);
            }
        }

        /// <summary>
        /// Emits a text box (IpFieldType 4) whose subtype and format string depend on
        /// ipTextFieldType, or hands off to the custom, date or date/time emitters. Layout: struct,
        /// field name, format bytes, formula bytes when computed.
        /// </summary>
        private unsafe void ProcessTextField(IntPtr vContext, IPTEXTFIELDTYPE ipTextFieldType, bool isMultiValued)
        {
            // Ext-field flags take priority over the data type: any of timezone, password or color
            // goes to ProcessCustomTextField, which writes records only for timezone and password.
            if (_currentCDField.HasExtField)
            {
                CDEXTFIELD_FLAGS2 Flags2 = (CDEXTFIELD_FLAGS2)_currentCDField.ExtField.Flags2;

                if ((Flags2 & CDEXTFIELD_FLAGS2.FEXT_TIMEZONE) == CDEXTFIELD_FLAGS2.FEXT_TIMEZONE ||
                    (Flags2 & CDEXTFIELD_FLAGS2.FEXT_PASSWORD) == CDEXTFIELD_FLAGS2.FEXT_PASSWORD ||
                    (Flags2 & CDEXTFIELD_FLAGS2.FEXT_COLOR) == CDEXTFIELD_FLAGS2.FEXT_COLOR)
                {
                    ProcessCustomTextField(vContext);
                    return;
                }
            }

            // IpFieldType and IpTextFieldType are set before FillWidthHeight because it picks
            // fit-to-window and multiline handling from them; the subtype changes made in the
            // switch below don't affect that sizing.
            CDINFOPATHFIELD cdIPField = new CDINFOPATHFIELD();
            cdIPField.MultiValue = (byte)((isMultiValued == true) ? 1 : 0);
            cdIPField.IpFieldType = 0x04; //Text Field
            cdIPField.IpTextFieldType = (byte)ipTextFieldType;
            FillWidthHeight(ref cdIPField);
            FillFieldNameLength(ref cdIPField);
            cdIPField.NoOfKeywords = 0;
            cdIPField.FontID = _currentCDField.Field.FontID;
            string format = string.Empty;
            // Only DateTime and Number compute a format; other types write no format bytes and
            // leave FormatLength at 0.
            switch (ipTextFieldType)
            {
                case IPTEXTFIELDTYPE.DateTime:
                    format = CDInfoPathDateTimeHandler.GetDateTimeFormatIP(_currentCDField.Field.TimeFormat, 
                        _currentCDField.FormatParameter);
                    // Only the remainder modulo 4 of the time format structure is used to pick the
                    // TSFMT kind.
                    var timeFormat = (TSFMT) (_currentCDField.Field.TimeFormat.Structure%4);
                    if (timeFormat == TSFMT.TSFMT_TIME)
                    {
                        cdIPField.IpTextFieldType = 1;
                    }
                    // Zone and date/time formats need a second record for the time part, so
                    // ProcessDateTimeField writes both and this method stops; other formats with
                    // an embedded control become a date picker.
                    if (timeFormat == TSFMT.TSFMT_ZONE || timeFormat == TSFMT.TSFMT_DATETIME)
                    {
                        ProcessDateTimeField(vContext, cdIPField, format);
                        return;
                    }
                    else
                    {
                        if (_currentCDField.HasEmbeddedCtlField)
                        {
                            ProcessDateField(vContext, cdIPField, format);
                            return;
                        }
                    }
                    
                    // Reached for date/time fields without an embedded control and not of zone or
                    // date/time kind; they stay text boxes carrying the format string.
                    cdIPField.FormatLength = (byte)System.Text.Encoding.Default.GetBytes(format).Length;
                    break;

                // Number fields get subtype 4 for a custom format and 7 for percent; percent is
                // checked last, so a custom percent format ends up as 7.
                case IPTEXTFIELDTYPE.Number:
                    format = CDFormatHandler.GetFieldFormatStringIP(_currentCDField.Field.NumberFormat,
                        _currentCDField.FormatParameter);

                    if (_currentCDField.Field.NumberFormat.Format ==
                        (byte)NUMBER_FORMAT.FMT_CUSTOM)
                    {
                        cdIPField.IpTextFieldType = 4;
                    }
                    if ((_currentCDField.Field.NumberFormat.Attributes & (byte)NumberFormatAttribute.NA_PERCENT) ==
                        (byte)NumberFormatAttribute.NA_PERCENT)
                    {
                        cdIPField.IpTextFieldType = 7;
                    }
                    cdIPField.FormatLength = (byte)System.Text.Encoding.Default.GetBytes(format).Length;
                    break;
            }
            string computedFormula = string.Empty;
            if (_currentCDField.IsComputed)
            {
                computedFormula = _currentCDField.DefaultFormula;
            }
            // Header length includes the format bytes, which are written only when the format is
            // non-empty, so an empty format adds zero to both.
            cdIPField.Header.Signature = 0xFF23;
            cdIPField.Header.Length =
                Convert.ToUInt16(sizeof(CDINFOPATHFIELD) +
                                 System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName).Length +
                                 System.Text.Encoding.Default.GetBytes(format).Length +
                                 (ushort) System.Text.Encoding.Default.GetBytes(computedFormula).Length);
            List<byte> byteList = new List<byte>(0);
            // ComputedFieldLength must be set before GetBasicFieldInformation snapshots the
            // struct.
            if (_currentCDField.IsComputed)
            {
                cdIPField.ComputedFieldLength = (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length;
            }
            byteList.AddRange(GetBasicFieldInformation(cdIPField));
            if (!String.IsNullOrEmpty(format))
            {
                byteList.AddRange(System.Text.Encoding.Default.GetBytes(format));
            }
            if (_currentCDField.IsComputed)
            {
                byteList.AddRange(GetComputedFieldInformation());
            }
            // Same unmanaged copy and free pattern as the other emitters; the ushort length cast
            // matches the header's range check.
            IntPtr p1 = System.Runtime.InteropServices.Marshal.AllocHGlobal(byteList.Count);
            System.Runtime.InteropServices.Marshal.Copy(byteList.ToArray(), 0, p1, byteList.Count);
            try
            {
                NotesApi.CompoundTextAddCDRecords(vContext, p1, (ushort)byteList.Count);
            }
            finally
            {
                Marshal.FreeHGlobal(p1);
            }
        }

        /// <summary>
        /// Receives the struct already sized and named by ProcessTextField and only changes the
        /// control type to a date field before writing the same struct, name, format and formula
        /// layout.
        /// </summary>
        private unsafe void ProcessDateField(IntPtr vContext, CDINFOPATHFIELD cdIPField, string format)
        {
            cdIPField.IpFieldType = 0x03; //Date Field
            string computedFormula = string.Empty;
            if(_currentCDField.IsComputed)
            {
                computedFormula = _currentCDField.DefaultFormula;
            }
            cdIPField.FormatLength = (byte)System.Text.Encoding.Default.GetBytes(format).Length;
            cdIPField.Header.Signature = 0xFF23;
            // The struct arrives by value, so this header and FormatLength are set on the local
            // copy that is serialized below.
            cdIPField.Header.Length =
                Convert.ToUInt16(sizeof(CDINFOPATHFIELD) +
                                 System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName).Length +
                                 System.Text.Encoding.Default.GetBytes(format).Length
                                 +
                                 (ushort)
                                 System.Text.Encoding.Default.GetBytes(computedFormula).Length);
            List<byte> byteList = new List<byte>(0);
            if (_currentCDField.IsComputed)
            {
                cdIPField.ComputedFieldLength = (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length;
            }
            byteList.AddRange(GetBasicFieldInformation(cdIPField));
            if (!String.IsNullOrEmpty(format))
            {
                byteList.AddRange(System.Text.Encoding.Default.GetBytes(format));
            }
            if(_currentCDField.IsComputed)
            {
                byteList.AddRange(GetComputedFieldInformation());
            }
            IntPtr p1 = System.Runtime.InteropServices.Marshal.AllocHGlobal(byteList.Count);
            System.Runtime.InteropServices.Marshal.Copy(byteList.ToArray(), 0, p1, byteList.Count);
            try
            {
                NotesApi.CompoundTextAddCDRecords(vContext, p1, (ushort)byteList.Count);
            }
            finally
            {
                Marshal.FreeHGlobal(p1);
            }
        }

        /// <summary>
        /// Writes two records for a zone or date/time field: the field itself with the part of the
        /// format before '#', then a companion field named "TZ" plus the field name with the part
        /// after it. For "MM/dd/yyyy#HH:mm" the first record gets "MM/dd/yyyy" and the second
        /// "HH:mm"; any further parts are ignored.
        /// </summary>
        private unsafe void ProcessDateTimeField(IntPtr vContext, CDINFOPATHFIELD cdIPField, string format)
        {
            // A format without '#' yields one part, and then neither record is written.
            string[] formats = format.Split('#');
            if(formats.Length <= 1)
            {
                return;
            }
            
            // Subtype 2 marks the first record; the second record below reuses the same struct
            // with subtype 1 and the same width, height and font.
            cdIPField.IpTextFieldType = 0x02;
            cdIPField.FormatLength = (byte)System.Text.Encoding.Default.GetBytes(formats[0]).Length;

            string computedFormula = string.Empty;
            if (_currentCDField.IsComputed)
            {
                computedFormula = _currentCDField.DefaultFormula;
            }

            cdIPField.Header.Signature = 0xFF23;
            // This first record is written through GetBasicFieldInformation, so its trailing name
            // is the field's own name.
            cdIPField.Header.Length =
                Convert.ToUInt16(sizeof(CDINFOPATHFIELD) +
                                 System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName).Length +
                                 System.Text.Encoding.Default.GetBytes(formats[0]).Length
                                 +
                                 (ushort)
                                 System.Text.Encoding.Default.GetBytes(computedFormula).Length);
            List<byte> byteList = new List<byte>(0);
            
            if (_currentCDField.IsComputed)
            {
                cdIPField.ComputedFieldLength = (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length;
            }
            byteList.AddRange(GetBasicFieldInformation(cdIPField));
            if (!String.IsNullOrEmpty(formats[0]))
            {
                byteList.AddRange(System.Text.Encoding.Default.GetBytes(formats[0]));
            }
            if (_currentCDField.IsComputed)
            {
                byteList.AddRange(GetComputedFieldInformation());
            }
            IntPtr p1 = System.Runtime.InteropServices.Marshal.AllocHGlobal(byteList.Count);
            System.Runtime.InteropServices.Marshal.Copy(byteList.ToArray(), 0, p1, byteList.Count);
            try
            {
                NotesApi.CompoundTextAddCDRecords(vContext, p1, (ushort) byteList.Count);
            }
            finally
            {
                Marshal.FreeHGlobal(p1);
            }

            // The companion name is built here and written by hand after the struct, because
            // GetBasicFieldInformation always appends _currentCDField.FieldName.
            string fieldName = "TZ" + _currentCDField.FieldName; 
            cdIPField.NameLength = (byte)System.Text.Encoding.Default.GetBytes(fieldName).Length;
            cdIPField.IpTextFieldType = 0x01;
            // NameLength, FormatLength and the header are rewritten for the second record; the
            // struct already carries the ComputedFieldLength set for the first, so both records
            // include the same formula.
            cdIPField.FormatLength = (byte)System.Text.Encoding.Default.GetBytes(formats[1]).Length;
            cdIPField.Header.Signature = 0xFF23;
            cdIPField.Header.Length =
                Convert.ToUInt16(sizeof(CDINFOPATHFIELD) +
                                 System.Text.Encoding.Default.GetBytes(fieldName).Length +
                                 System.Text.Encoding.Default.GetBytes(formats[1]).Length
                                 +
                                 (ushort)
                                 System.Text.Encoding.Default.GetBytes(computedFormula).Length);
            // The struct is marshalled before the ComputedFieldLength assignment below, so the
            // bytes use the value already in the struct.
            byteList = new List<byte>(0);
            var data = new byte[Marshal.SizeOf(cdIPField)];
            IntPtr lp = new IntPtr();
            try
            {
                lp = Marshal.AllocHGlobal(Marshal.SizeOf(cdIPField));
                Marshal.StructureToPtr(cdIPField, lp, false);
                Marshal.Copy(lp, data, 0, data.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(lp);
            }
            if (_currentCDField.IsComputed)
            {
                cdIPField.ComputedFieldLength = (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length;
            }
            byteList.AddRange(data);
            byteList.AddRange(System.Text.Encoding.Default.GetBytes(fieldName));
            if (!String.IsNullOrEmpty(formats[1]))
            {
                byteList.AddRange(System.Text.Encoding.Default.GetBytes(formats[1]));
            }
            if (_currentCDField.IsComputed)
            {
                byteList.AddRange(GetComputedFieldInformation());
            }
            // A separate buffer is used for the second record and freed in its own finally.
            IntPtr p2 = Marshal.AllocHGlobal(byteList.Count);
            Marshal.Copy(byteList.ToArray(), 0, p2, byteList.Count);
            try
            {
                NotesApi.CompoundTextAddCDRecords(vContext, p2, (ushort) byteList.Count);
            }
            finally
            {
                Marshal.FreeHGlobal(p2);
            }
        }
        
        /// <summary>
        /// Emits a rich text box (IpFieldType 5) with no format data: struct, field name and, when
        /// computed, the formula.
        /// </summary>
        private unsafe void ProcessRichTextField(IntPtr vContext)
        {
            var cdIPField = new CDINFOPATHFIELD();
            cdIPField.MultiValue = 0;
            string computedFormula = string.Empty;
            if (_currentCDField.IsComputed)
            {
                computedFormula = _currentCDField.DefaultFormula;
            }
            cdIPField.Header.Signature = 0xFF23;
            cdIPField.Header.Length =
                Convert.ToUInt16(sizeof(CDINFOPATHFIELD) +
                                 System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName).Length
                                 +
                                 (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length);
            cdIPField.IpFieldType = 0x05; //RichText Field
            // Width and height are the pixel values from the fields, not FillWidthHeight, so
            // embedded-control sizes are ignored for rich text.
            cdIPField.Width = RichTextBoxWidth;
            cdIPField.Height = RichTextBoxHeight;
            FillFieldNameLength(ref cdIPField);
            cdIPField.FontID = _currentCDField.Field.FontID;
            List<byte> byteList = new List<byte>(0);
            if (_currentCDField.IsComputed)
            {
                cdIPField.ComputedFieldLength = (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length;
            }
            byteList.AddRange(GetBasicFieldInformation(cdIPField));
            if (_currentCDField.IsComputed)
            {
                byteList.AddRange(GetComputedFieldInformation());
            }
            IntPtr p1 = System.Runtime.InteropServices.Marshal.AllocHGlobal(byteList.Count);
            System.Runtime.InteropServices.Marshal.Copy(byteList.ToArray(), 0, p1, byteList.Count);
            try
            {
                NotesApi.CompoundTextAddCDRecords(vContext, p1, (ushort)byteList.Count);
            }
            finally
            {
                Marshal.FreeHGlobal(p1);
            }
        }

        /// <summary>
        /// Called from ProcessTextField for ext fields flagged as timezone, password or color. A
        /// timezone flag gives a record of type 0x0a with an optional formula; a password flag
        /// gives a text box with subtype 5 and no formula. Both flags together give two records; a
        /// color field alone gives none.
        /// </summary>
        private unsafe void ProcessCustomTextField(IntPtr vContext)
        {
            CDEXTFIELD_FLAGS2 Flags2 = (CDEXTFIELD_FLAGS2)_currentCDField.ExtField.Flags2;

            // Sized and named through the same helpers as text fields, so an embedded control's
            // size applies here as well.
            if ((Flags2 & CDEXTFIELD_FLAGS2.FEXT_TIMEZONE) == CDEXTFIELD_FLAGS2.FEXT_TIMEZONE)
            {
                
                CDINFOPATHFIELD cdIPField = new CDINFOPATHFIELD();
                cdIPField.MultiValue = 0;
                cdIPField.IpFieldType = 0x0a; //Timezone Field
                FillWidthHeight(ref cdIPField);
                FillFieldNameLength(ref cdIPField);
                cdIPField.NoOfKeywords = 0;
                cdIPField.FontID = _currentCDField.Field.FontID;

                string computedFormula = string.Empty;
                if (_currentCDField.IsComputed)
                {
                    computedFormula = _currentCDField.DefaultFormula;
                }
                cdIPField.Header.Signature = 0xFF23;
                cdIPField.Header.Length = Convert.ToUInt16(sizeof(CDINFOPATHFIELD) +
                                          System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName).Length
                                          +
                                          (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length);
                List<byte> byteList = new List<byte>(0);
                if (_currentCDField.IsComputed)
                {
                    cdIPField.ComputedFieldLength = (ushort)System.Text.Encoding.Default.GetBytes(computedFormula).Length;
                }
                byteList.AddRange(GetBasicFieldInformation(cdIPField));
                if(_currentCDField.IsComputed)
                {
                    byteList.AddRange(GetComputedFieldInformation());
                }
                IntPtr p1 = System.Runtime.InteropServices.Marshal.AllocHGlobal(byteList.Count);
                System.Runtime.InteropServices.Marshal.Copy(byteList.ToArray(), 0, p1, byteList.Count);
                try
                {
                    NotesApi.CompoundTextAddCDRecords(vContext, p1, (ushort)byteList.Count);
                }
                finally
                {
                    Marshal.FreeHGlobal(p1);
                }
            }
            // Checked independently of the timezone branch, not as an else.
            if((Flags2 & CDEXTFIELD_FLAGS2.FEXT_PASSWORD) == CDEXTFIELD_FLAGS2.FEXT_PASSWORD)
            {

                CDINFOPATHFIELD cdIPField = new CDINFOPATHFIELD();
                cdIPField.MultiValue = 0;
                cdIPField.IpFieldType = 0x04;
                cdIPField.IpTextFieldType = 0x05; 
                FillWidthHeight(ref cdIPField);
                FillFieldNameLength(ref cdIPField);
                cdIPField.NoOfKeywords = 0;
                cdIPField.FontID = _currentCDField.Field.FontID;
                cdIPField.Header.Signature = 0xFF23;
                // The password record length counts only struct and name, and ComputedFieldLength
                // stays 0, so no formula is written even for computed fields.
                cdIPField.Header.Length = Convert.ToUInt16(sizeof(CDINFOPATHFIELD) +
                                          System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName).Length);
                List<byte> byteList = new List<byte>(0);
                byteList.AddRange(GetBasicFieldInformation(cdIPField));
                IntPtr p1 = System.Runtime.InteropServices.Marshal.AllocHGlobal(byteList.Count);
                System.Runtime.InteropServices.Marshal.Copy(byteList.ToArray(), 0, p1, byteList.Count);
                try
                {
                    NotesApi.CompoundTextAddCDRecords(vContext, p1, (ushort)byteList.Count);
                }
                finally
                {
                    Marshal.FreeHGlobal(p1);
                }
            }
        }

        /// <summary>
        /// Expands a subform by name into the current context with a new builder. The font table is
        /// added first so the subform's content can be mapped to font IDs through the shared maps
        /// passed down. Any failure is logged as a warning and swallowed; the note and the database
        /// are closed in the finally either way.
        /// </summary>
        protected override void ProcessSubForm(string subFormName, ref IntPtr vContext)
        {
            // Each expansion opens the database and closes it again in the finally, so calls are
            // paired.
            IntPtr hDB = _notesDatabase.OpenNotesDb();
            IntPtr hNote = IntPtr.Zero;
            try
            {
                if (!String.IsNullOrEmpty(subFormName))
                {
                    NOTEID subFormId;
                    // The lookup status is not checked; a zero NoteID after GetActualSubFormId is
                    // what signals the subform was not found.
                    NotesApi.NIFFindDesignNote(hDB, subFormName, (ushort)DESIGN_NOTE_TYPES.NOTE_CLASS_FORM, out subFormId);
                    subFormId = GetActualSubFormId(subFormName, subFormId.NoteID);
                    // Retries once with the LMBCS-converted name; that second result is used as
                    // returned, without GetActualSubFormId.
                    if (subFormId.NoteID == 0)
                    {
                        subFormName = NotesUtils.ConvertToLMBCS(subFormName);
                        NotesApi.NIFFindDesignNote(hDB, subFormName, (ushort)DESIGN_NOTE_TYPES.NOTE_CLASS_FORM, out subFormId);
                    }
                    if (subFormId.NoteID != 0)
                    {
                        // Font records must be in the context before the subform body, which
                        // refers to them through the font ID maps.
                        Dictionary<int, FontFace> fontTable = GetFontTable(subFormId);
                        if(fontTable != null)
                        {
                            AddSubFormFontRecord(ref vContext, fontTable);
                        }

                        // A failed open throws, which the catch below turns into a warning, so the
                        // subform is skipped.
                        var foo = NotesApi.NSFNoteOpen(hDB, subFormId, 0, out hNote);
                        if (foo != (ushort)STATUS.NOERROR)
                        {
                            throw new NotesException(NotesUtils.GetAPIError(foo));
                        }
                        // The nested builder is marked as a form or subform and shares
                        // _processedForms, the progress indicator and, through BuildCDContext, the
                        // same vContext and font ID maps, so its records land inline where the
                        // hotspot was.
                        CDInfoPathContextBuilder cdSubFormContextBuilder = new CDInfoPathContextBuilder(_notesDocument,
                                                                        _notesDatabase, true, SelectFormHideFlag, subFormId, _processedForms, Psi);
                        cdSubFormContextBuilder.BuildCDContext(hNote, 
                            "$BODY", ref vContext, _originalFontIDToNewFontID, 
                            _originalFontIDToNewFontIDofDoc, false, NextFontId);
                    }
                }
                return;
            }
            catch (Exception e)
            {
                // Swallowing the exception lets the parent form continue with the content after
                // the hotspot.
                Log.WriteLine(LogLevel.WARNING, "LotusNotes", "ProcessSubForm() Exception occured while processing sub form. Sub Form Name : '{0}' ",
                              subFormName, e);
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                {
                    NotesApi.NSFNoteClose(hNote);
                }
                if (hDB != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
        }

        /// <summary>
        /// Evaluates a compiled formula in the context of the design note named by _designNoteID
        /// and returns its value as a string via GetObjectValue. Unlike ProcessSubForm there is no
        /// catch, so open or evaluation errors reach the caller; handles are still closed in the
        /// finally.
        /// </summary>
        protected unsafe override string ProcessCompiledFormula(IntPtr pFormula)
        {
            IntPtr hDB = IntPtr.Zero;
            IntPtr hNote = IntPtr.Zero;
            try
            {
                hDB = _notesDatabase.OpenNotesDb();
                // The formula runs against the design note, not the document being exported.
                var foo = NotesApi.NSFNoteOpen(hDB, _designNoteID, 0, out hNote);

                if (foo != (ushort)STATUS.NOERROR)
                {
                    throw new NotesException(NotesUtils.GetAPIError(foo));
                }
                return CDContextBuilderBase.GetObjectValue(NotesUtils.RunCompiledFormula((byte*)(IntPtr)pFormula, hDB, hNote));
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                {
                    NotesApi.NSFNoteClose(hNote);
                }
                if (hDB != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
        }

        /// <summary>
        /// Sets Width and Height in pixels and, for text boxes, fit-to-window and multiline style.
        /// Fields with an embedded control use its twip sizes; others use CdFieldDefaultWidth and
        /// the 288-twip default height. Callers must set IpFieldType and IpTextFieldType first.
        /// </summary>
        private void FillWidthHeight(ref CDINFOPATHFIELD cdIPField)
        {
            if (_currentCDField.HasEmbeddedCtlField)
            {
                // For a text-type text box that fits to the window, Width holds the control's
                // percentage rather than pixels, and FitToWindow marks that meaning.
                if (cdIPField.IpFieldType == (byte)IPFIELDTYPE.TextBox && cdIPField.IpTextFieldType == (byte)IPTEXTFIELDTYPE.Text &&
                    (_currentCDField.EmbeddedCtlInfo.EcFlags & EC_FLAGS.EC_FLAG_FITTOWINDOW) == EC_FLAGS.EC_FLAG_FITTOWINDOW)
                {
                    cdIPField.Width = (ushort)_currentCDField.EmbeddedCtlInfo.Percentage;
                    cdIPField.FitToWindow = (byte)LogicalValues.On;
                }
                else
                {
                    cdIPField.Width = (ushort)ImageSizeConvertor.TwipsToPixel(_currentCDField.EmbeddedCtlInfo.Width);
                }

                // Only multiline text boxes copy the control's style; other fields leave EcStyle
                // at its default.
                if (cdIPField.IpFieldType == (byte)IPFIELDTYPE.TextBox && cdIPField.IpTextFieldType == (byte)IPTEXTFIELDTYPE.Text &&
                    (_currentCDField.EmbeddedCtlInfo.EcStyle & EC_STYLE.EC_STYLE_EDITMULTILINE) == EC_STYLE.EC_STYLE_EDITMULTILINE)
                {
                    cdIPField.EcStyle = _currentCDField.EmbeddedCtlInfo.EcStyle;
                }
                // Height always comes from the embedded control, even when the width is a
                // percentage.
                cdIPField.Height = (ushort)ImageSizeConvertor.TwipsToPixel(_currentCDField.EmbeddedCtlInfo.Height);
            }
            else
            {
                // With the defaults this converts 1440 twips of width and 288 twips of height.
                cdIPField.Width = (ushort)ImageSizeConvertor.TwipsToPixel(CdFieldDefaultWidth);
                cdIPField.Height = (ushort)ImageSizeConvertor.TwipsToPixel(CdFieldDefaultHeight);
            }
        }

        /// <summary>
        /// The byte count uses the system default encoding, matching the name bytes
        /// GetBasicFieldInformation appends.
        /// </summary>
        private void FillFieldNameLength(ref CDINFOPATHFIELD cdIPField)
        {
            cdIPField.NameLength = (byte)System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName).Length;
        }

        /// <summary>
        /// Returns the marshalled struct followed by the field name bytes, which opens every field
        /// record; callers append their own trailing sections. The struct is passed by value, so
        /// all its fields must be final before this call.
        /// </summary>
        private List<byte> GetBasicFieldInformation(CDINFOPATHFIELD cdIPField)
        {
            List<byte> byteList = new List<byte>(0);
            // Marshal.SizeOf gives the marshalled size; the bytes are copied out of a temporary
            // unmanaged buffer that is freed in the finally.
            var data = new byte[Marshal.SizeOf(cdIPField)];
            IntPtr lp = new IntPtr();
            try
            {
                lp = Marshal.AllocHGlobal(Marshal.SizeOf(cdIPField));
                Marshal.StructureToPtr(cdIPField, lp, false);
                Marshal.Copy(lp, data, 0, data.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(lp);
            }
            byteList.AddRange(data);
            // Always appends the current field name, so it can't serve records with another name
            // such as the TZ companion field.
            byteList.AddRange(System.Text.Encoding.Default.GetBytes(_currentCDField.FieldName));
            return byteList;
        }

        /// <summary>
        /// Returns the formula bytes for computed fields and an empty list otherwise; a null
        /// formula becomes empty, so its length is 0 as in the ComputedFieldLength callers set.
        /// </summary>
        private List<byte> GetComputedFieldInformation()
        {
            List<byte> byteList = new List<byte>(0);
            if (_currentCDField.IsComputed)
            {
                byteList.AddRange(System.Text.Encoding.Default.GetBytes((string.IsNullOrEmpty(_currentCDField.DefaultFormula)) ? string.Empty : _currentCDField.DefaultFormula));
            }
            return byteList;
        }

        /// <summary>
        /// Decides visibility from the current paragraph's definition; a hidden field is skipped
        /// before any record pointer movement in ProcessField.
        /// </summary>
        private bool FieldIsHidden()
        {
            // if no pabDefinitions for the current paragraph style the field is visible
            if (_currentParRef == 0)
            {
                return false;
            }
            // hidden paragraph, no need to process the field
            if ((_pabDefinitions[_currentParRef].Flags & (ushort)HideFlags.HIDE_NEVER) != 0)
            {
                // Any bit shared with HideFlags.HIDE_NEVER in the paragraph definition's Flags
                // counts as hidden.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fallback for the keyword emitters when a direct read of RecordPtr gives nothing:
        /// evaluates the list with the database and design note open. If the note can't be opened
        /// it returns an empty list instead of throwing, so callers move on to placeholders.
        /// </summary>
        protected override List<string> ReadListString()
        {
            IntPtr hDB = IntPtr.Zero;
            IntPtr hNote = IntPtr.Zero;
            try
            {
                hDB = _notesDatabase.OpenNotesDb();
                var foo = NotesApi.NSFNoteOpen(hDB, _designNoteID, 0, out hNote);
                // RecordPtr must already point past the description, as left by ProcessField.
                if (foo == (ushort)STATUS.NOERROR)
                {
                    return NotesUtils.ReadListStrings(_currentCDField.RecordPtr, hDB, hNote);
                }
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                {
                    NotesApi.NSFNoteClose(hNote);
                }
                if (hDB != IntPtr.Zero)
                {
                    _notesDatabase.CloseNotesDb();
                }
            }
            // Reached only when NSFNoteOpen fails; the finally has already closed whatever was
            // opened.
            return new List<string>(0);
        }
    }
}
