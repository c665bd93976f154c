using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;

namespace Talnelio.Common.EcmNotesExporter.CDContextBuilder
{
	/// <summary>
	/// Renders a Notes document or form as CD records appended to a compound-text context. Nested
	/// builders for subforms and rich-text fields share this builder's font-ID maps, next font ID
	/// and processed-forms dictionary.
	/// </summary>
	internal class CDDocumentContextBuilder : CDContextBuilderBase
	{
		protected string _fileFieldName=null;
		/// <summary>
		/// Written as a text run just before the CDCOLOR records of a color field.
		/// </summary>
		private const string COLORPLACEHOLDER = "[               ]";

		/// <summary>
		/// Note-class filter passed to NIFFindDesignNote when looking subforms up by name.
		/// </summary>
		private const ushort NoteClassForm = 0x0004;
		/// <summary>
		/// CheckFormula status that marks a default or input-translation formula as unusable. The
		/// field is then dropped with a warning.
		/// </summary>
		private const int FormulaErrorStatus = 529;
		private const uint NoHotspot = 0;
		private const string ParagraphSuffix = "\n";
		/// <summary>
		/// Bits tested on CDHOTSPOTBEGIN.Flags: content comes from a formula, and a popup is shown
		/// on open.
		/// </summary>
		private const uint HotspotFormulaFlag = 0x00000010;
		private const uint HotspotPopupOnOpenFlag = 0x00040000;
		/// <summary>
		/// CDKEYWORD.Flags values: multi-select for checkboxes, single-select for radio buttons.
		/// </summary>
		private const int KeywordFlagMulti = 16;
		private const int KeywordFlagSingle = 1;

		/// <summary>
		/// Item data types compared with CDFIELD.DataType in ProcessField. Several exist only so
		/// their cases render nothing.
		/// </summary>
		private const int NotesTypeInvalidOrUnknown = 0;
		private const int NotesTypeComposite = 1;
		private const int NotesTypeCollation = 2;
		private const int NotesTypeObject = 3;
		private const int NotesTypeNoteRef = 4;
		private const int NotesTypeViewFormat = 5;
		private const int NotesTypeIcon = 6;
		private const int NotesTypeNoteLinkList = 7;
		private const int NotesTypeSignature = 8;
		private const int NotesTypeMimePart = 25;
		private const int NotesTypeNumber = 768;
		private const int NotesTypeNumberRange = 769;
		private const int NotesTypeTime = 1024;
		private const int NotesTypeTimeRange = 1025;
		private const int NotesTypeText = 1280;
		private const int NotesTypeTextList = 1281;
		private const int NotesTypeRfc822Text = 1282;
		private const int NotesTypeFormula = 1536;
		private const int NotesTypeUserId = 1792;

		public CDDocumentContextBuilder(NotesDocument doc,
			NotesDatabase notesDatabase,
			bool isFormOrSubform,
			bool selectFormHideFlag,
			string fileFieldName,
			NOTEID designNoteID,
			Dictionary<UInt32, string> processedForms,
			ProgressStatusIndicator psi)
			: base(doc, notesDatabase, isFormOrSubform, selectFormHideFlag, designNoteID, processedForms, psi)
		{
			// Text values of this field are swapped through NotesUtils.OriginalFieldValues in
			// ProcessTextField.
			_fileFieldName = fileFieldName;
		}

		/// <summary>
		/// Processes the rich-text field $DOCLINK of LN document. This field basically holds the link to another web document.
		/// Get the Lotus Notes document to which the link is referred to, than apply all the steps done in BuildCDContext
		/// to replicate that Lotus Notes document by creating CD Records
		/// </summary>
		/// <param name="fieldName"></param>
		/// <exception cref="NotesException"></exception>
		private void ProcessDocField(string fieldName, IntPtr vContext)
		{
			// Both handles are closed in the finally block even when the nested build throws.
			IntPtr hDb = _notesDatabase.OpenNotesDb();
			IntPtr hNote = _notesDocument.OpenNote(hDb);
            
			try
			{
				// A nested builder renders the named item of the same document into the same
				// context. Font maps and the next font ID are passed on so both builders number
				// fonts together.
				CDDocumentContextBuilder docContextBuilder = new CDDocumentContextBuilder(_notesDocument,
					_notesDatabase,
					false,
					SelectFormHideFlag,
					_fileFieldName,
					_designNoteID,
					_processedForms,
                    Psi);
 
				docContextBuilder.BuildCDContext(hNote, fieldName,ref vContext,
					_originalFontIDToNewFontID,
					_originalFontIDToNewFontIDofDoc,
					false, 
					isDocument: true,
					nextFontId:NextFontId);
				docContextBuilder.Dispose();
 
			}
			finally
			{
				if (hNote != IntPtr.Zero)
				{
					_notesDocument.CloseNote();
				}
 
				if (hDb != IntPtr.Zero)
				{
					_notesDatabase.CloseNotesDb();
				}
			}
		}

		protected override void ProcessSubForm(string subFormName, ref IntPtr vContext)
		{
			// hDb and designNote are released in the finally block on every path.
			IntPtr hDb = _notesDatabase.OpenNotesDb();
			IntPtr designNote = IntPtr.Zero;

		    try
		    {
		        if (!string.IsNullOrEmpty(subFormName))
		        {
		            NOTEID subnoteid;
		            // Its status is not checked; a failed lookup shows up as note ID 0 after
		            // GetActualSubFormId.
		            NotesApi.NIFFindDesignNote(hDb, subFormName, NoteClassForm, out subnoteid);
		            subnoteid = GetActualSubFormId(subFormName, subnoteid.NoteID);

		            // The lookup is retried once with the name converted to LMBCS.
		            if (subnoteid.NoteID == 0)
		            {
		                subFormName = NotesUtils.ConvertToLMBCS(subFormName);
		                NotesApi.NIFFindDesignNote(hDb, subFormName, NoteClassForm, out subnoteid);
		            }
		            if (subnoteid.NoteID != 0)
		            {
		                // The subform's fonts are added to the context before its body records.
		                Dictionary<int, FontFace> fontList = GetFontTable(subnoteid);
		                if (fontList != null)
		                {
		                    AddSubFormFontRecord(ref vContext, fontList);
		                }

		                // The exception is caught below, so a failing subform is logged and
		                // skipped and the document goes on.
		                ushort retVal = NotesApi.NSFNoteOpen(hDb, subnoteid, (ushort) 0, out designNote);
		                if (retVal != 0)
		                {
		                    throw new NotesException(NotesUtils.GetAPIError(retVal));
		                }
		                // A nested form builder renders the subform's $BODY item into the same
		                // context.
		                CDDocumentContextBuilder subFormContextBuilder = new CDDocumentContextBuilder(_notesDocument,
		                    _notesDatabase,
		                    true,
		                    SelectFormHideFlag,
		                    _fileFieldName,
		                    subnoteid,
		                    _processedForms,
		                    Psi);

		                subFormContextBuilder.BuildCDContext(designNote, "$BODY", ref vContext, _originalFontIDToNewFontID,
		                    _originalFontIDToNewFontIDofDoc, false, isDocument: false, nextFontId: NextFontId);
		                subFormContextBuilder.Dispose();
		            }
		        }
		    }
		    catch (Exception e)
		    {
		        // Errors are logged only; the caller continues with the next subform.
		        Log.WriteLine(LogLevel.ERROR, "LotusNotes",
		            "ProcessSubForm() Exception occured while processing sub form. Sub Form Name : '{0}' ", subFormName,
		            e);
		    }

		    finally
			{
				if (designNote != IntPtr.Zero)
				{
					NotesApi.NSFNoteClose(designNote);
				}

				if (hDb != IntPtr.Zero)
				{
					_notesDatabase.CloseNotesDb();
				}
			}
		}

		/// <summary>
		/// Formula can be attached to CDEXT fields as the result of running a string formula
		/// This method takes in an IntPtr of compiled formula that needs to be calculated and
		/// returns the string value.
		/// </summary>
		/// 
		/// <param name="pFormula">
		///		An IntPtr of compiled LotusScript formula to run
		/// </param>
		/// <returns>
		///		A string value which is the output of running formula
		/// </returns>
		protected override unsafe string ProcessCompiledFormula(IntPtr pFormula)
		{
			// The formula runs against this document's note, so its field references resolve to
			// the document's items.
			IntPtr hDb = IntPtr.Zero;
			IntPtr hNote = IntPtr.Zero;
			try
			{
				hDb = _notesDatabase.OpenNotesDb();
				hNote = _notesDocument.OpenNote(hDb);

				object formulaValue = NotesUtils.RunCompiledFormula(
					(byte*)(void*)pFormula, hDb, hNote);

				// GetObjectValue turns the formula result into a string.
				return GetObjectValue(formulaValue);
			}
			finally
			{
				if (hNote != IntPtr.Zero)
				{
					_notesDocument.CloseNote();
				}

				if (hDb != IntPtr.Zero)
				{
					_notesDatabase.CloseNotesDb();
				}
			}
		}

		protected override unsafe void ProcessField(ref IntPtr vContext)
		{
			CDFIELD field = _currentCDField.Field;
			CurrentFontID = _currentCDField.Field.FontID;
			FieldFlags fieldFlags = (FieldFlags)_currentCDField.Field.Flags;

			// XOR clears the bit only because the test has just shown it set.
			if ((fieldFlags & FieldFlags.FKEYWORDS_UI_ALLOW_NEW) == FieldFlags.FKEYWORDS_UI_ALLOW_NEW)
			{
				// Get rid of the FKEYWORDS_UI_ALLOW_NEW flag as this can also be calculated via another method
				fieldFlags = fieldFlags ^ FieldFlags.FKEYWORDS_UI_ALLOW_NEW;
			}

			_currentCDField.IsComputed = (fieldFlags & FieldFlags.FCOMPUTED) == FieldFlags.FCOMPUTED;

			bool drop = false;

			// Get the Default Field Value
			if (!
				string.IsNullOrEmpty(
					NotesUtils.OSTranslate((byte*)_currentCDField.RecordPtr.ToPointer(), field.DVLength)))
			{
				// A bad formula only marks the field as dropped. The pointer still advances past
				// it below so the later parts are read from the right offsets.
				if (NotesUtils.CheckFormula(_currentCDField.RecordPtr) == FormulaErrorStatus)
				{
					drop = true;
				}
				else
				{
					_currentCDField.DefaultFormula = NotesUtils.DecompileFormula(_currentCDField.RecordPtr);
					_currentCDField.DefaultValue = ProcessTextFormula(_currentCDField.DefaultFormula, field.DataType);

					// This result turns the field into a note reference, which is rendered by
					// ProcessNoteRefField.
					if (_currentCDField.DefaultValue.Equals("$TZPARENTDOCREF"))
					{
						field.DataType = NotesTypeNoteRef;
					}

					// handling scenario ala : REM {fTzDetailsOf};
					// this will return $TZDETAILSOF
					// but note how the macro name contains an 'f' which in lotus script means : literal.
					// so treatment is different
					// so we get the original formula and try and pass it against ProcessTextFormula

					if (!string.IsNullOrEmpty(_currentCDField.DefaultFormula) &&
						!_currentCDField.DefaultFormula.Contains("@") &&
						string.IsNullOrEmpty(_currentCDField.DefaultValue))
					{
						string origFormula = GetOriginalDefaultValueFormula(_currentCDField.DefaultFormula);
						if (!string.IsNullOrEmpty(origFormula))
						{

							var processedFormula = ProcessTextFormula(origFormula, field.DataType);

							NotesFieldType notesFieldType;

							FieldsFactory.GetFieldType(fieldFlags, field.DataType, out notesFieldType);

							if (notesFieldType == NotesFieldType.DateTime)
							{
								// Structure values divisible by 4 (0, 4, 8, …) are treated as date
								// only.
								if (field.TimeFormat.Structure%4 == 0)
								{
									notesFieldType = NotesFieldType.DateOnly;
								}
							}

							if (notesFieldType == NotesFieldType.UserId)
							{
								processedFormula = NotesUtils.StripLotusNotesUserHeaders(processedFormula);
							}

							_currentCDField.DefaultValue = processedFormula;
						}
					}
				}
			}

			// After the CDFIELD come variable-length parts in fixed order: default value, input
			// translation, input validation, name, description. Every later read depends on
			// advancing by each length in this order.
			_currentCDField.RecordPtr = new IntPtr(_currentCDField.RecordPtr.ToInt64() + field.DVLength);

			//Get the Input Translation Value
			if (
				!string.IsNullOrEmpty(
					NotesUtils.OSTranslate((byte*)_currentCDField.RecordPtr.ToPointer(), field.ITLength)))
			{
				if (NotesUtils.CheckFormula(_currentCDField.RecordPtr) == FormulaErrorStatus)
				{
					drop = true;
				}
				else
				{
					_currentCDField.InputTranslationValue = ProcessCompiledFormula(_currentCDField.RecordPtr);
				}
			}

			_currentCDField.RecordPtr = new IntPtr(
				_currentCDField.RecordPtr.ToInt64() + field.ITLength);

			// The input-validation formula is skipped without being read.
			_currentCDField.RecordPtr = new IntPtr(
				_currentCDField.RecordPtr.ToInt64() + field.IVLength);

			//Get the Field Name
			_currentCDField.FieldName =
				NotesUtils.OSTranslate((byte*)_currentCDField.RecordPtr.ToPointer(), field.NameLength);

			_currentCDField.FieldName = NotesUtils.ConvertToLMBCS(_currentCDField.FieldName);

			object fieldValue;
			// For computed fields, a stored item value replaces the default-formula result when
			// the item exists.
			if (_currentCDField.IsComputed && _notesDocument.GetFieldValue(_currentCDField.FieldName, out fieldValue))
			{
				_currentCDField.DefaultValue = GetObjectValue(fieldValue);
			}

			_currentCDField.RecordPtr = new IntPtr(
				_currentCDField.RecordPtr.ToInt64() + field.NameLength);

			// There is a possibility when a warning or error is set on a field so
			// we will need to check what is found at the description position before
			// going about converting this to CD record.

			_currentCDField.RecordPtr = new IntPtr(
				_currentCDField.RecordPtr.ToInt64() + field.DescLength);

			// A dropped field writes nothing; only the warning below is logged.
			if (!drop)
			{
				switch (field.DataType)
				{
					case NotesTypeInvalidOrUnknown:
						break;
					case NotesTypeCollation:
						break;
					case NotesTypeObject:
						break;
					case NotesTypeViewFormat:
						break;
					case NotesTypeIcon:
						break;
					case NotesTypeNoteLinkList:
						break;
					case NotesTypeSignature:
						break;
					case NotesTypeTextList:
						{
							// Keyword lists shown as checkboxes or radio buttons become a
							// CDKEYWORD record. Other keyword lists are written as joined text.
							if ((fieldFlags & FieldFlags.FKEYWORDS) == FieldFlags.FKEYWORDS)
							{
								if (
									(fieldFlags & FieldFlags.FKEYWORDS_UI_CHECKBOX) ==
									FieldFlags.FKEYWORDS_UI_CHECKBOX ||
									(fieldFlags & FieldFlags.FKEYWORDS_UI_RADIOBUTTON) ==
									FieldFlags.FKEYWORDS_UI_RADIOBUTTON)
								{
									ProcessKeywordField(field, vContext);
									return;
								}
							}

							// Reached only by keyword fields without checkbox or radio-button UI.
							if ((fieldFlags & FieldFlags.FKEYWORDS) == FieldFlags.FKEYWORDS)
							{
								ProcessKeywordExtField(field, vContext);
								return;
							}
							if ((fieldFlags & FieldFlags.FNAMES) == FieldFlags.FNAMES)
							{
								ProcessMultiUsersField(vContext);
								return;
							}
							// Plain text lists are joined with ", ".
							ProcessMultiTextField(vContext);
						}
						break;
					case NotesTypeText:
					case NotesTypeRfc822Text:
						{
							if ((fieldFlags & FieldFlags.FKEYWORDS) == FieldFlags.FKEYWORDS)
							{
								if (
									(fieldFlags & FieldFlags.FKEYWORDS_UI_CHECKBOX) ==
									FieldFlags.FKEYWORDS_UI_CHECKBOX ||
									(fieldFlags & FieldFlags.FKEYWORDS_UI_RADIOBUTTON) ==
									FieldFlags.FKEYWORDS_UI_RADIOBUTTON)
								{
									ProcessKeywordField(field, vContext);
									return;
								}
							}

							if ((fieldFlags & FieldFlags.FKEYWORDS) == FieldFlags.FKEYWORDS)
							{
								ProcessKeywordExtField(field, vContext);
								return;
							}
							ProcessTextField(vContext);
						}
						break;
					case NotesTypeTime:
						ProcessTimeField(vContext);
						break;
					case NotesTypeTimeRange:
						ProcessTimeRangeField(vContext);
						break;
					case NotesTypeNumber:
						ProcessNumberField(vContext);
						break;
					case NotesTypeNumberRange:
						ProcessNumberRangeField(vContext);
						break;

					case NotesTypeFormula:
						ProcessFormulaField(field, vContext);
						break;

					case NotesTypeUserId:
						ProcessUserIDField(vContext);
						break;
					// Rich-text and MIME items are rendered by a nested builder for this field
					// name.
					case NotesTypeComposite:
					case NotesTypeMimePart: // email body file attachment
						ProcessDocField(_currentCDField.FieldName, vContext);
						break;
					case NotesTypeNoteRef:
						ProcessNoteRefField(vContext);
						break;
				}
			}
			else
			{
				// The note ID is shown as 8 hex digits, e.g. 2310 becomes 00000906.
				string errorMessage1 = "Formula for field '" + _currentCDField.FieldName + "' in notes document '" +
									  _notesDocument.Title + "' Id: " + Convert.ToUInt32(_notesDocument.NoteId.ToString()).ToString("X8") + " has been ignored as it appears to have format error.";

				Log.WriteLine(LogLevel.WARN, this, errorMessage1);
			}
		}

		protected override unsafe void ProcessHotSpot(IntPtr recordPtr, IntPtr vContext)
		{
			CDHOTSPOTBEGIN spot;

			// Reads one CDHOTSPOTBEGIN and moves recordPtr past it, so recordPtr then points at
			// the hotspot's data.
			NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDHOTSPOTBEGIN, (byte*)&spot, 1);

			if (spot.Type == HotSpotRecType.HOTSPOTREC_TYPE_SUBFORM)
			{
				_ignoreField = true;

				if ((spot.Flags & HotspotFormulaFlag) == HotspotFormulaFlag)
				{
					// this is a formula based subform processing as opposed to static.
					// so basically we extract the compiled code and then possibly iterate through
					// some or all of the forms contained in the compiled code and then process the sub-forms
					// one by one in the caller method!.
					List<string> subformNames = new List<string>(GetSubformsFromFormula(recordPtr));

					foreach (string sfName in subformNames)
					{
						if (!string.IsNullOrEmpty(sfName))
						{
							ProcessSubForm(sfName, ref vContext);
						}
					}
				}
				else
				{
					// The static data is the name, possibly followed by '|'-separated parts. Only
					// the text before the first '|' is used, e.g. "Header|x" gives "Header".
					string subFormName = NotesUtils.OSTranslate((byte*)recordPtr, 0, (int)spot.DataLength);
					/*
					 * Supposed to indicate the file type along with the name separated by pipe characters. 
					 * file name used to identify the form to load the fontTable from
					 */
					subFormName = subFormName.Split('|')[0];
					if (!string.IsNullOrEmpty(subFormName))
					{
						ProcessSubForm(subFormName, ref vContext);
						return;
					}
				}
			}
			else if (spot.Type == HotSpotRecType.HOTSPOTREC_TYPE_POPUP)
			{
				// Only popups shown on open whose content is a formula are evaluated; the result
				// is stored on the hotspot field.
				if ((spot.Flags & HotspotPopupOnOpenFlag) == HotspotPopupOnOpenFlag)
				{
					if ((spot.Flags & HotspotFormulaFlag) == HotspotFormulaFlag)
					{
						_ignoreField = true;
						_currentHotspotField.HSPopupValue = ProcessCompiledFormula(recordPtr);
						_currentHotspotField.HasHSPopupStarted = true;
					}
				}
			}
		}

		protected override void ProcessButtonField(IntPtr recordPtr, IntPtr vContext)
		{
			// Do Nothing!!!!!!
		}

		/// <summary>
		/// The extended field is the newer version of field
		/// containing extra information such as Keyword Data
		/// </summary>
		/// <param name="field">
		///		Unmanaged native field type to get information from
		/// </param>
		private void ProcessKeywordExtField(CDFIELD field, IntPtr vContext)
		{
			object fieldValue;
			List<string> fieldValueList;

			// Without a stored item, only the default value is written and the choice list is not
			// consulted.
			if (_notesDocument.GetFieldValue(_currentCDField.FieldName, out fieldValue))
			{
				fieldValueList = NotesUtils.GetListString(fieldValue);
			}
			else
			{
				if (_currentCDField.DefaultValue != null)
				{
					// So not found add the default value

					NotesApi.CompoundTextAddTextExt(
						vContext,
						NoHotspot,
						field.FontID,
						_currentCDField.DefaultValue,
						(uint)_currentCDField.DefaultValue.Length,
						ParagraphSuffix,
						0,
						Ppinfo);
				}

				return;
			}

			string textValue = string.Empty;

			// A non-zero TextValueLength means the record carries a choice list. Otherwise the
			// stored values are written as they are.
			if (field.TextValueLength > 0)
			{
				List<string> textValueList =
					NotesUtils.ReadListStrings(_currentCDField.RecordPtr);

				if (textValueList == null || textValueList.Count == 0)
				{
					textValueList = ReadListString();
				}

				if (textValueList == null || textValueList.Count == 0)
				{
					// With neither choices nor stored values, nothing is written.
					if (fieldValueList == null || fieldValueList.Count == 0)
						return;

					// During testing i got a number of cases where the fieldvalueEmpty but 
					// where the inputtranslation value was not empty 
					// so added this check
				}

				// populate the index which is the link to the textValueList
				// this is for a Keyword extension - extracting data from documents
				// UI :  ListBox List, Checkbox List, Radiobutton List	

				foreach (string textValue2 in textValueList)
				{
					string textValue3 = textValue2;

					// A "label|value" choice shows its label when the stored values contain the
					// part after the last '|'. E.g. "Red | 1" with a stored "1" shows "Red".
					if (textValue2.Contains("|"))
					{
						textValue3 = textValue2.Substring(textValue2.LastIndexOf('|') + 1).Trim();
						//match value part
						if (fieldValueList.Contains(textValue3))
						{
							textValue = textValue + textValue2.Substring(0, textValue2.LastIndexOf('|')).Trim() + ", ";
						}
					}
						// no hidden value part exists - 
					else if (fieldValueList.Contains(textValue3))
					{
						textValue = textValue + textValue3 + ", ";
					}
				}

				// If no choice matched, the stored values themselves are shown.
				if (string.Compare(textValue, string.Empty) == 0)
				{
					foreach (string textValue4 in fieldValueList)
					{
						textValue = textValue + textValue4 + ", ";
					}
				}
			}
				// literal value 
			else
			{
				foreach (string textValue5 in fieldValueList)
				{
					textValue = textValue + textValue5 + ", ";
				}
			}

			// Every entry ends with ", ", so the last two characters are cut: "A, B, " becomes "A,
			// B".
			if (string.IsNullOrEmpty(textValue))
				return;
			// remove trailing space and comma character

			textValue = textValue.Substring(0, textValue.Length - 2);
			NotesApi.CompoundTextAddTextExt(
				vContext,
				NoHotspot,
				field.FontID,
				textValue,
				(uint)textValue.Length,
				ParagraphSuffix,
				0,
				Ppinfo);
		}

		protected override void ProcessKeywordField(CDFIELD field, IntPtr vContext)
		{
			// Without a choice list in the record, no keyword record is built.
			if (field.TextValueLength == 0)
			{
				return;
			}

			CDKEYWORD cdRec;
			cdRec = new CDKEYWORD();

			List<byte> totalRecordBytes = new List<byte>(0);

			cdRec.FontID = field.FontID;

			FieldFlags fieldFlags = (FieldFlags)_currentCDField.Field.Flags;

			if ((fieldFlags & FieldFlags.FKEYWORDS_UI_CHECKBOX) == FieldFlags.FKEYWORDS_UI_CHECKBOX)
			{
				// Checkbox wins if both UI flags are set; with neither, Flags stays 0.
				cdRec.Flags = KeywordFlagMulti;
			}
			else if ((fieldFlags & FieldFlags.FKEYWORDS_UI_RADIOBUTTON) == FieldFlags.FKEYWORDS_UI_RADIOBUTTON)
			{
				cdRec.Flags = KeywordFlagSingle;
			}

			object fieldValue;
			List<string> fieldValueList = new List<string>(0);
			if (_notesDocument.GetFieldValue(_currentCDField.FieldName, out fieldValue))
			{
				fieldValueList = NotesUtils.GetListString(fieldValue);
			}

			List<string> textValueList = NotesUtils.ReadListStrings(_currentCDField.RecordPtr);

			if (textValueList == null || textValueList.Count == 0)
			{
				// This is a backup in-case the text list is not yet empty
				// takes into consideration String literals though can be quite slow
				textValueList = ReadListString();
			}

			if (textValueList == null || textValueList.Count == 0)
				return;

			cdRec.Keywords = (ushort)textValueList.Count;

			List<byte> selectionList = new List<byte>(0);
			List<byte> stringList = new List<byte>(0);
			List<ushort> stringLengthList = new List<ushort>(0);	 // string length is in bytes specifically.

			// Create the Display List & String List
			for (int i = 0; i < textValueList.Count; i++)
			{
				string textValue2 = textValueList[i];
				// Selection is decided by the part after the last '|', but the full "label|value"
				// text goes into the string list.
				if (textValue2.Contains("|"))
				{
					textValue2 = textValue2.Substring(textValue2.LastIndexOf('|') + 1).Trim();
					//match value part
					if (fieldValueList.Contains(textValue2))
					{
						// One ASCII '1' or '0' byte per choice, in choice order.
						selectionList.Add((byte)'1');
					}
					else
					{
						selectionList.Add((byte)'0');
					}
						// no hidden value part exists - 
				}
				else if (fieldValueList.Contains(textValue2))
				{
					selectionList.Add((byte)'1');
				}
				else
				{
					selectionList.Add((byte)'0');
				}

				// Lengths are byte counts in the default code page, not character counts.
				byte[] textBytes = System.Text.Encoding.Default.GetBytes(textValueList[i]);
				stringLengthList.Add((ushort)textBytes.Length);
				stringList.AddRange(textBytes);
			}

			// Build the Keyword Record we will pass into the compound text
			cdRec.Header.Signature = 0xFF8F;  // CD_SIG
			// Fixed CDKEYWORD size, one selection byte per choice, a 2-byte count, 2 bytes per
			// length, then the string bytes. E.g. "A|1" and "B|2": size + 2 + 2 + 4 + 6.
			// Convert.ToUInt16 throws above 65535.
			cdRec.Header.Length =
				Convert.ToUInt16(
					NotesApi.ODSLength(SIG_TYPE._CDKEYWORD) +
					selectionList.Count
					+ 2 // Length of the 2 byte count on the string length below
					+ (2 * textValueList.Count)
					+ stringList.Count);

			byte[] totalKEYRecord = new byte[Marshal.SizeOf(cdRec)];

			IntPtr pStruct = IntPtr.Zero;
			try
			{
				pStruct = Marshal.AllocHGlobal(Marshal.SizeOf(cdRec));
				Marshal.StructureToPtr(cdRec, pStruct, false);
				Marshal.Copy(pStruct, totalKEYRecord, 0, totalKEYRecord.Length);
			}
			finally
			{
				Marshal.FreeHGlobal(pStruct);
			}

			// Byte order is struct, selection bytes, count, each length, then strings. It has to
			// agree with Header.Length.
			totalRecordBytes.AddRange(totalKEYRecord);
			totalRecordBytes.AddRange(selectionList);
			totalRecordBytes.AddRange(BitConverter.GetBytes((ushort)stringLengthList.Count));

			foreach (ushort stringLengthValue in stringLengthList)
			{
				totalRecordBytes.AddRange(BitConverter.GetBytes(stringLengthValue));
			}

			totalRecordBytes.AddRange(stringList);

			IntPtr totalKEYRecordAllocation = Marshal.AllocHGlobal(totalRecordBytes.Count);
			Marshal.Copy(totalRecordBytes.ToArray(), 0, totalKEYRecordAllocation, totalRecordBytes.Count);

			try
			{
				NotesApi.CompoundTextAddCDRecords(vContext, totalKEYRecordAllocation, (ushort)totalRecordBytes.Count);
			}
			finally
			{
				Marshal.FreeHGlobal(totalKEYRecordAllocation);
			}
		}

		private void ProcessFormulaField(CDFIELD field, IntPtr vContext)
		{
			string value = string.Empty;

			// Bit 0x0100 in Flags2 marks a literal kept in DefaultFormula. Otherwise the evaluated
			// DefaultValue is used. Every branch prefixes "SELECT ".
			if (_currentCDField.HasExtField)
			{
				// formula field appears to be a literal value
				// apparently this is part of the new feature 8.5 feature whereby
				// you create a value that is not a formula and then the UI hides it, but its still a literal
				if ((_currentCDField.ExtField.Flags2 & 0x0100) == 0x0100)
				{
					// so the literal will be in the DefaultFormula
					string lit = _currentCDField.DefaultFormula;
					// An empty literal writes nothing.
					if (string.IsNullOrEmpty(lit))
					{
						return;
					}
					value = "SELECT " + GetLiterizedFormula(lit);
				}
				else
				{
					value = "SELECT " + _currentCDField.DefaultValue;
				}
			}
			else
			{
				// last fall back we after all are a formula!!
				value = "SELECT " + _currentCDField.DefaultValue;
			}

			NotesApi.CompoundTextAddTextExt(
				vContext,
				NoHotspot,
				field.FontID,
				value,
				(UInt32)value.Length,
				ParagraphSuffix,
				0,
				IntPtr.Zero);
		}

		/// <summary>
		/// Method gets dates from a formla. This method's main usage is
		/// to handle the TIMEZONEs which Notes does not export.
		/// </summary>
		/// <param name="formula"></param>
		/// <returns></returns>
		private object GetTimeDateFromFormula(string formula)
		{
			// Evaluated against this document's note. The buffer carries zone data;
			// ProcessTimeRangeField casts it to List<TIMEDATE>.
			IntPtr hDb = IntPtr.Zero;
			IntPtr hNote = IntPtr.Zero;

			try
			{
				hDb = _notesDatabase.OpenNotesDb();
				hNote = _notesDocument.OpenNote(hDb);

				return NotesUtils.GetTimeDateBuffer(formula, hDb, hNote);
			}
			finally
			{
				if (hNote != IntPtr.Zero)
				{
					_notesDocument.CloseNote();
				}

				if (hDb != IntPtr.Zero)
				{
					_notesDatabase.CloseNotesDb();
				}
			}
		}

		/// <summary>
		/// Process the Text Field
		/// </summary>
		/// 
		/// <param name="vContext">
		/// Reference to the Compiled Text Structure to append to
		/// </param>
		/// <param name="isUserType"></param>
		/// 
		private void ProcessTextField(IntPtr vContext, bool isUserType = false)
		{
			object fieldValue;

			// Precedence: a non-empty computed default, then the stored item, then the default
			// value when the item is missing.
			if (_currentCDField.IsComputed && !string.IsNullOrEmpty(_currentCDField.DefaultValue))
			{
				fieldValue = _currentCDField.DefaultValue;
			}
			else if (!_notesDocument.GetFieldValue(_currentCDField.FieldName, out fieldValue))
			{
				fieldValue = _currentCDField.DefaultValue;
			}

			string textValue = string.Empty;

			if (fieldValue != null)
			{
				textValue = fieldValue.ToString();

				string _fileABCFName;
				// For the file-name field, a value found in OriginalFieldValues is written as its
				// mapped name.
				if (_currentCDField.FieldName == _fileFieldName && NotesUtils.OriginalFieldValues.TryGetValue(textValue, out _fileABCFName))
				{
					textValue = _fileABCFName;
				}
			}

			if (isUserType)
			{
				textValue = NotesUtils.StripLotusNotesUserHeaders(textValue);
			}

			string customFieldValue;
			// True means ProcessCustomTextField already wrote the field's records, so nothing more
			// is added.
			if (_currentCDField.HasExtField)
			{
				if (!ProcessCustomTextField(vContext, textValue, out customFieldValue))
				{
					if (!string.IsNullOrEmpty(customFieldValue))
					{
						textValue = customFieldValue;
					}
				}
				else
				{
					//sometimes stripped value stored in the field. instead of custom text we need custom value
					return;
				}
			}

			if (string.IsNullOrEmpty(textValue))
				return;
			// Text formatted mask applied to fiel via CDEXT must replace the text value with these

			DateTime dt;
			// Bit 0x8000 in DTFlags plus a value that parses as a date reformats it by the field's
			// time format and appends the zone text.
			if (_currentCDField.HasExt2Field && ((_currentCDField.FormatParameter.DTFlags & 0x8000) == 0x8000) && DateTime.TryParse(textValue, out dt))
			{
				string zone;
				textValue = CDDateTimeHandler.GetFormattedDate(_currentCDField.Field.TimeFormat, _currentCDField.FormatParameter, textValue, out zone);
				textValue = textValue + zone;
			}

			NotesApi.CompoundTextAddTextExt(
				vContext,
				NoHotspot,
				_currentCDField.Field.FontID,
				textValue,
				(UInt32)textValue.Length,
				ParagraphSuffix,
				0,
				Ppinfo);
		}

		/// <summary>
		/// Multi text record must be added seperately so this method will
		/// take care of this
		/// </summary>
		/// 
		/// <param name="vContext">
		/// Pointer to OpenCompoundTextStructure to add the
		/// field to
		/// </param>
		/// 
		private void ProcessMultiTextField(IntPtr vContext)
		{
			string textValue = string.Empty;

			object fieldValue;

			// Computed fields use the default value, not the stored item.
			if (_currentCDField.IsComputed)
			{
				fieldValue = _currentCDField.DefaultValue;
			}
			else
			{
				// Just reget the field it should be filled now
				_notesDocument.GetFieldValue(_currentCDField.FieldName, out fieldValue);
			}

			if (fieldValue == null)
				return;

			List<string> listTextValue = NotesUtils.GetListString(fieldValue);

			foreach (string textVal in listTextValue)
			{
				string textValue2 = textVal;

				if (_currentCDField.HasExtField)
				{
					string customFieldValue;
					// Entries already written by ProcessCustomTextField are left out of the joined
					// text.
					if (ProcessCustomTextField(vContext, textVal, out customFieldValue))
					{
						//sometimes stripped value stored in the field. instead of custom text we need custom value
						continue;
					}
					else
					{
						if (!string.IsNullOrEmpty(customFieldValue))
						{
							textValue2 = customFieldValue;
						}
					}
				}

				textValue = textValue + textValue2 + ", ";
			}

			// Strip comma at end
			if (string.IsNullOrEmpty(textValue))
				return;
			// Trims trailing commas and spaces, e.g. "A, B, " to "A, B". A last value that itself
			// ends in commas or spaces loses them too.
			textValue = textValue.TrimEnd(new[] { ',', ' ' });

			NotesApi.CompoundTextAddTextExt(
				vContext,
				NoHotspot,
				_currentCDField.Field.FontID,
				textValue,
				(UInt32)textValue.Length,
				ParagraphSuffix,
				0,
				Ppinfo);
		}

		private void ProcessTimeField(IntPtr vContext)
		{
			string textValue = string.Empty;
			// Kept as is when no zone data comes from the formula.
			TimeZoneFormatter zoneFormatter = new TimeZoneFormatter();

			TFMT timeFormat = _currentCDField.Field.TimeFormat;

			if (_currentCDField.IsComputed)
			{
				textValue = _currentCDField.DefaultValue;

				// Computed fields re-run the default formula to get a time-date buffer with zone
				// data.
				object timeDate = GetTimeDateFromFormula(_currentCDField.DefaultFormula); // VARIANT
				if (timeDate != null)
				{
					zoneFormatter = CDDateTimeHandler.GetCDContextTime(timeFormat, textValue, timeDate);
					textValue = zoneFormatter.DateTime;
				}
			}
			else
			{
				object fieldValue;
				if (_notesDocument.GetFieldValue(_currentCDField.FieldName, out fieldValue))
				{
					textValue = fieldValue.ToString();
				}
			}

			if (string.IsNullOrEmpty(textValue))
				return;

			// Get the Formatted date from various components
			string formattedTime;
			string zoneInfo;

			formattedTime = CDDateTimeHandler.GetFormattedDate(timeFormat, _currentCDField.FormatParameter, textValue, out zoneInfo);

			if (string.IsNullOrEmpty(formattedTime))
				return;

			// The zone text is appended first, then the field's zone display.
			formattedTime = formattedTime + zoneInfo;
			formattedTime = CDDateTimeHandler.AddZoneInformation(timeFormat, formattedTime, zoneFormatter);

			NotesApi.CompoundTextAddTextExt(
				vContext,
				NoHotspot,
				_currentCDField.Field.FontID,
				formattedTime,
				(UInt32)formattedTime.Length,
				ParagraphSuffix,
				0,
				IntPtr.Zero);
		}

		/// <summary>
		/// Returns true only when it wrote records to vContext itself (color fields). Otherwise
		/// customFieldValue holds replacement text, or empty for none.
		/// </summary>
		private bool ProcessCustomTextField(IntPtr vContext, string val, out string customFieldValue)
		{
			customFieldValue = string.Empty;
			CDEXTFIELD_FLAGS2 flags = (CDEXTFIELD_FLAGS2)_currentCDField.ExtField.Flags2;

			if ((flags & CDEXTFIELD_FLAGS2.FEXT_TIMEZONE) == CDEXTFIELD_FLAGS2.FEXT_TIMEZONE)
			{
				/* suppose we have a format $LongModifiedTZ_New_User_Cast$;zone=$ModDate$;tz=+10.00;ctz=+10.00$
				 * So the zone must be +10:00 and this is done by the calling method "ProcessTextField"			 
				 */
				string[] num1Array = val.Split('$');
				// A '-' in the offset gives "GMT+" and no '-' gives "GMT-". Offsets longer than
				// four characters are rebuilt from their last two characters, ':' and the two
				// before. A missing '=' part lands in the catch and gives "Local time".
				string[] num2Array = num1Array[0].Split('=');
				try
				{
					string zone = num2Array[1].Replace("-", "");
					if (num2Array[1].Length > 4)
					{
						zone = num2Array[1].Substring(num2Array[1].Length - 2);
						zone = zone + ":" + num2Array[1].Substring(num2Array[1].Length - 4, 2);
					}
					customFieldValue = "(GMT";
					if (num2Array[1].Contains("-"))
					{
						customFieldValue = customFieldValue + "+" + zone + ") ";
					}
					else
					{
						customFieldValue = customFieldValue + "-" + zone + ") ";
					}

					string[] zonename = num1Array[num1Array.Length - 1].Split('=');
					customFieldValue = customFieldValue + zonename[1];
				}
				catch
				{
					Log.WriteLine(LogLevel.ERROR, "CDDocumentContextBuilder", "TimeZone is not a valid. Local time will be used instead");
					customFieldValue = "Local time";
				}
			}
			else if ((flags & CDEXTFIELD_FLAGS2.FEXT_PASSWORD) == CDEXTFIELD_FLAGS2.FEXT_PASSWORD)
			{
				// This is the password field so we dont really want to disclose the password
				customFieldValue = new string('*', val.Length);
			}
			else if ((flags & CDEXTFIELD_FLAGS2.FEXT_COLOR) == CDEXTFIELD_FLAGS2.FEXT_COLOR)
			{
				// 8-bit ARGB hex value is stored in field. append palaceholder string inside the text

				NotesApi.CompoundTextAddTextExt(
				vContext,
				NoHotspot,
				_currentCDField.Field.FontID,
				COLORPLACEHOLDER,
				(UInt32)COLORPLACEHOLDER.Length,
				ParagraphSuffix,
				0,
				Ppinfo);

				CDCOLOR color = new CDCOLOR();
				color.Header.Signature = 0xD2;  // SIG_CD_COLOR
				color.Header.Length = (byte)NotesApi.ODSLength(SIG_TYPE._CDCOLOR);

				/*
				 * R = Color.Component1/byte1
				 * G = Color.Component2/byte2
				 * B = Color.Component3/byte3
				 * A = Color.Component4/byte4
				 */
				color.Color.Flags = 1;

				// Shorter values are left-padded to 8 hex digits. E.g. "FF0000" becomes
				// "00FF0000": A 00, R FF, G 00, B 00.
				if (val.Length < 8)
				{
					val = val.Insert(0, new string('0', 8 - val.Length));
				}

				// Any value that does not parse as hex bytes falls back to black.
				try
				{
					color.Color.Component4 = Convert.ToByte(val.Substring(0, 2), 16);
					color.Color.Component1 = Convert.ToByte(val.Substring(2, 2), 16);
					color.Color.Component2 = Convert.ToByte(val.Substring(4, 2), 16);
					color.Color.Component3 = Convert.ToByte(val.Substring(6), 16);
				}
				catch
				{
					Log.WriteLine(LogLevel.ERROR, "CDDocumentContextBuilder", "Color is not a valid RGB. Black color will be used instead");
					color.Color.Component4 = Convert.ToByte("00");
					color.Color.Component1 = Convert.ToByte("00");
					color.Color.Component2 = Convert.ToByte("00");
					color.Color.Component3 = Convert.ToByte("00");
				}

				IntPtr _pColor = IntPtr.Zero;
				try
				{
					// The buffer is sized by the ODS length stored in the header.
					_pColor = Marshal.AllocHGlobal(color.Header.Length);
					Marshal.StructureToPtr(color, _pColor, true);
					NotesApi.CompoundTextAddCDRecords(vContext, _pColor, color.Header.Length);
					NotesApi.CompoundTextAddCDRecords(vContext, _pColor, color.Header.Length);
				}
				finally
				{
					if (_pColor != IntPtr.Zero)
					{
						Marshal.FreeHGlobal(_pColor);
					}
				}
				// True tells callers not to write the text value as well.
				return true;
			}
			return false;
		}

		private void ProcessUserIDField(IntPtr vContext)
		{
			ProcessTextField(vContext, true);
		}

		private void ProcessMultiUsersField(IntPtr vContext)
		{
			ProcessMultiTextField(vContext);
		}

		private void ProcessTimeRangeField(IntPtr vContext)
		{
			object fieldValue;

			string textValue = string.Empty;
			object timeDate = null; // VARIANT
			if (_currentCDField.IsComputed)
			{
				fieldValue = _currentCDField.DefaultValue;
				timeDate = GetTimeDateFromFormula(_currentCDField.DefaultFormula);
			}
			else
			{
				// Just reget the field it should be filled now
				_notesDocument.GetFieldValue(_currentCDField.FieldName, out fieldValue);
			}

			TFMT timeFormat = _currentCDField.Field.TimeFormat;

			// A range is written as formatted dates joined by ", " and a single value is formatted
			// once. Any other value type writes nothing.
			if (fieldValue is NotesTimeDateRange)
			{
				List<string> lstTimeDates = ((NotesTimeDateRange)fieldValue).ToStringList();

				//NotesTimeDateRange.ToStringList an Item1 and Item2 TIMEDATE structures are extracted into a string list!!
				//So if there are 2 date times the list will reference the starttime then the endtime
				List<TIMEDATE> lstVariantTimeDates = new List<TIMEDATE>(0);
				if (timeDate != null)
				{
					//This is the gettimedatebuffer method of extracting time date from formula.
					lstVariantTimeDates = (List<TIMEDATE>)timeDate;
				}

				for (int i = 0; i < lstTimeDates.Count; i++)
				{
					string textValue2 = lstTimeDates[i];
					TimeZoneFormatter zoneFormatter = new TimeZoneFormatter();
					// Formula zone data is applied only when it has exactly one entry per date.
					if (lstVariantTimeDates.Count == lstTimeDates.Count)
					{
						zoneFormatter = CDDateTimeHandler.GetCDContextTime(timeFormat, textValue2, lstVariantTimeDates[i]);
						textValue2 = zoneFormatter.DateTime;
					}

					// Get the Formatted date from various components
					string zoneInfo;
					textValue2 = CDDateTimeHandler.GetFormattedDate(timeFormat, _currentCDField.FormatParameter, textValue2, out zoneInfo);

					if (string.IsNullOrEmpty(textValue2))
						continue;

					textValue2 = textValue2 + zoneInfo;
					textValue2 = CDDateTimeHandler.AddZoneInformation(timeFormat, textValue2, zoneFormatter);

					textValue = textValue + textValue2 + ", ";
				}
				textValue = textValue.TrimEnd(new[] { ',', ' ' });
			}
			else if (fieldValue is DateTime || fieldValue is string)
			{
				// when there is a single time element we dont have a time range 
				string textValue2 = fieldValue.ToString();

				TimeZoneFormatter zoneFormatter = new TimeZoneFormatter();
				if (timeDate != null)
				{
					zoneFormatter = CDDateTimeHandler.GetCDContextTime(timeFormat, fieldValue.ToString(), timeDate);
					textValue2 = zoneFormatter.DateTime;
				}

				// Get the Formatted date from various components
				string zoneInfo;
				textValue2 = CDDateTimeHandler.GetFormattedDate(timeFormat, _currentCDField.FormatParameter, textValue2,
					out zoneInfo);
				if (string.IsNullOrEmpty(textValue2))
					return;

				textValue2 = textValue2 + zoneInfo;
				textValue2 = CDDateTimeHandler.AddZoneInformation(timeFormat, textValue2, zoneFormatter);
				
				textValue += textValue2;
			}

			if (string.IsNullOrEmpty(textValue))
				return;

			NotesApi.CompoundTextAddTextExt(
				vContext,
				NoHotspot,
				_currentCDField.Field.FontID,
				textValue,
				(UInt32)textValue.Length,
				ParagraphSuffix,
				0,
				IntPtr.Zero);
		}

		private void ProcessNumberField(IntPtr vContext)
		{
			string fieldValue = string.Empty;

			if (_currentCDField.IsComputed)
			{
				fieldValue = _currentCDField.DefaultValue;
			}
			else
			{
				object value;
				if (_notesDocument.GetFieldValue(_currentCDField.FieldName, out value))
				{
					fieldValue = value.ToString();
				}
			}

			if (string.IsNullOrEmpty(fieldValue))
				return;

			// Get the Formatted number
			string formattedNumber = CDFormatHandler.GetFormattedNumber(_currentCDField.Field.NumberFormat, fieldValue,
				_currentCDField.FormatParameter);

			if (string.IsNullOrEmpty(formattedNumber))
				return;

			// Numbers are written as a UTF-32 formatter record, not as plain text.
			ProcessUtfFormatter(vContext, formattedNumber);
		}

		/// <summary>
		/// Do not know much yet how this structure in CD records is used but 
		/// seems like this CD Record is responsible to handle the UTF32 string
		/// </summary>
		/// <param name="vContext"></param>
		/// <param name="formattedNumber"></param>
		/// <exception cref="NotesException"></exception>
		private unsafe void ProcessUtfFormatter(IntPtr vContext, string formattedNumber)
		{
			CDUTFFORMATTER utfFormatter;
			utfFormatter = new CDUTFFORMATTER();

			utfFormatter.Header.Signature = 0xFF2D;
			// Length is the struct size plus 4 bytes per UTF-32 code unit, e.g. "1,234.5" adds 28
			// bytes.
			utfFormatter.Header.Length = (ushort)(sizeof(CDUTFFORMATTER) + Encoding.UTF32.GetBytes(formattedNumber).Length);
			utfFormatter.FontID = _currentCDField.Field.FontID;

			List<byte> bytesList = new List<byte>(0);
				// is a merged byte array of all the individual string lengths and strings!

			byte[] utfFormatterBytes = new byte[Marshal.SizeOf(utfFormatter)];
			IntPtr pStruct = IntPtr.Zero;
			try
			{
				pStruct = Marshal.AllocHGlobal(Marshal.SizeOf(utfFormatter));
				Marshal.StructureToPtr(utfFormatter, pStruct, false);
				Marshal.Copy(pStruct, utfFormatterBytes, 0, utfFormatterBytes.Length);
			}
			finally
			{
				Marshal.FreeHGlobal(pStruct);
			}

			// The header is followed directly by the UTF-32 text.
			bytesList.AddRange(utfFormatterBytes);
            bytesList.AddRange(Encoding.UTF32.GetBytes(formattedNumber));

			IntPtr totalRecord = Marshal.AllocHGlobal(bytesList.Count);
			Marshal.Copy(bytesList.ToArray(), 0, totalRecord, bytesList.Count);

			try
			{
				NotesApi.CompoundTextAddCDRecords(vContext, totalRecord, (ushort)bytesList.Count);
			}
			finally
			{
				Marshal.FreeHGlobal(totalRecord);
			}
		}

		private void ProcessNumberRangeField(IntPtr vContext)
		{
			object fieldValue;
			string textValue = string.Empty;
			if (_currentCDField.IsComputed)
			{
				fieldValue = _currentCDField.DefaultValue;
			}
			else
			{
				// Just reget the field it should be filled now
				_notesDocument.GetFieldValue(_currentCDField.FieldName, out fieldValue);
			}

			// Empty formatted items are skipped and the rest joined with ", ".
			if (fieldValue is List<double>)
			{
				foreach (double i in (List<double>)fieldValue)
				{
					// Get the Formatted number
					string formattedNumber = CDFormatHandler.GetFormattedNumber(
						_currentCDField.Field.NumberFormat, i.ToString(),
						_currentCDField.FormatParameter);

					if (!string.IsNullOrEmpty(formattedNumber))
					{
						textValue = textValue + formattedNumber + ", ";
					}
				}

				textValue = textValue.TrimEnd(new[] { ',', ' ' });
			}
			else if (fieldValue is double || fieldValue is string)
			{
				// Get the Formatted number
				string formattedNumber = CDFormatHandler.GetFormattedNumber(_currentCDField.Field.NumberFormat,
					fieldValue.ToString(), _currentCDField.FormatParameter);

				if (string.IsNullOrEmpty(formattedNumber))
					return;

				textValue += formattedNumber;
			}

			if (string.IsNullOrEmpty(textValue))
				return;

			ProcessUtfFormatter(vContext, textValue);
		}
	}
}
