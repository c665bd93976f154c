/*
 * Reads a form note's $BODY items through the Notes C API and turns the field records found in
 * them into NotesField objects. GetFields resets the shared static state, opens the database and
 * note, and walks every $BODY item with NSFItemInfo and NSFItemInfoNext. Each item's value goes to
 * EnumCompositeBuffer, which calls GetFieldsAction once per CD record, in stored order. That
 * callback carries state from one record to the next: paragraph definitions fill the Hidden map,
 * paragraph references set IsHidden, an extended field record waits for the next field, and
 * subform hotspots add subforms to the form. Field records go through CreateField, which reads the
 * name and default formula, resolves shared-field references and maps the data type with
 * GetFieldType.
 */
using System;
using System.Collections.Generic;


namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
	/// <summary>
	/// Factory to get list of available fields from a form.
	/// </summary>
	internal static class FieldsFactory
	{
		#region Constants
		/// <summary>
		/// Codes matched against CDFIELD.DataType in GetFieldType; TYPE_TEXT_LIST is also what
		/// splits the keyword and names cases into single and multi.
		/// </summary>
		private const ushort TYPE_INVALID_OR_UNKNOWN = 0;
		private const ushort TYPE_COMPOSITE = 1;
		private const ushort TYPE_COLLATION = 2;
		private const ushort TYPE_OBJECT = 3;
		private const ushort TYPE_NOTEREF_LIST = 4;
		private const ushort TYPE_VIEW_FORMAT = 5;
		private const ushort TYPE_ICON = 6;
		private const ushort TYPE_NOTELINK_LIST = 7;
		private const ushort TYPE_SIGNATURE = 8;
		private const ushort TYPE_USERDATA = 14;
		private const ushort TYPE_QUERY = 15;
		private const ushort TYPE_ACTION = 16;
		private const ushort TYPE_ASSISTANT_INFO = 17;
		private const ushort TYPE_LSOBJECT = 20;
		private const ushort TYPE_CALENDAR_FORMAT = 24;
		private const ushort TYPE_MIME_PART = 25;
		private const ushort TYPE_ERROR = 256;
		private const ushort TYPE_NUMBER = 768;
		private const ushort TYPE_NUMBER_RANGE = 769;
		private const ushort TYPE_TIME = 1024;
		private const ushort TYPE_TIME_RANGE = 1025;
		private const ushort TYPE_TEXT = 1280;
		private const ushort TYPE_TEXT_LIST = 1281;
		private const ushort TYPE_RFC822_TEXT = 1282;
		private const ushort TYPE_FORMULA = 1536;
		private const ushort TYPE_USERID = 1792;
		#endregion Constants
		#region Private Fields
		/// <summary>
		/// Replaced with a new list on each GetFields call, so a view returned earlier keeps only
		/// that call's fields.
		/// </summary>
		private static List<NotesField> Fields;
		 private static NotesDatabase DB;
		 /// <summary>
		 /// Set only by the three-argument overload and never reset, so two-argument calls keep
		 /// whatever form was last passed.
		 /// </summary>
		 private static NotesForm _form;
		 /// <summary>
		 /// Paragraph attribute block id mapped to its hidden state; written by definition records
		 /// and read by reference records.
		 /// </summary>
		 private static Dictionary<int, bool> Hidden;
		 /// <summary>
		 /// Hidden state of the current paragraph, copied onto every field record until the next
		 /// paragraph reference changes it.
		 /// </summary>
		 private static bool IsHidden;
		 /// <summary>
		 /// Pending extended field record, attached to the next field CreateField builds and then
		 /// cleared.
		 /// </summary>
		 private static bool _hasExtField;
		 private static CDEXTFIELD _extField;
		 private static NOTEID _currentFormNoteId;
		#endregion Private Fields
		#region Public Methods and Operators
		/// <summary>
		/// Gets list of fields available in a form identified with its note id.
		/// </summary>
		/// <param name="db">LotusNotesDatabase object.</param>
		/// <param name="nodeId">Form's Note id.</param>
		/// <returns>Dictionary of available fields</returns>
		public static IList<NotesField> GetFields(NotesDatabase db, NOTEID nodeId)
		{
			DB = db;
			Fields = new List<NotesField>();
			Hidden = new Dictionary<int, bool>();
			IsHidden = false;
			_currentFormNoteId = nodeId;
			IntPtr noteHandle = IntPtr.Zero;
			IntPtr DBHandle = IntPtr.Zero;
			try {
				 DBHandle = DB.OpenNotesDb();
				 // A non-zero result skips all parsing, and an empty list is returned.
				 ushort result = NotesApi.NSFNoteOpen(DBHandle, nodeId, 0, out noteHandle);
				 if (result == 0) {
						BLOCKID itemBlockId;
						ushort itemValueLen;
						BLOCKID valueBlockID;
						uint valueLen;
						result = NotesApi.NSFItemInfo(noteHandle, "$BODY", (ushort)"$BODY".Length, out itemBlockId, out itemValueLen, out valueBlockID, out valueLen);

						// Ends on the first non-zero result, which includes ERR_ITEM_NOT_FOUND
						// once the last $BODY item has been read.
						while (result != NotesApi.ERR_ITEM_NOT_FOUND && result == 0) {
							 // The context pointer is zero because the callback works only through
							 // the static fields.
							 NotesApi.EnumCompositeBuffer(valueBlockID, valueLen, new NotesApi.ActionRoutineProc(GetFieldsAction), IntPtr.Zero);
							 // Starting from the current item's block id makes the search find the
							 // next item with the same name.
							 result = NotesApi.NSFItemInfoNext(noteHandle, itemBlockId, "$BODY", (ushort)"$BODY".Length, out itemBlockId, out itemValueLen, out valueBlockID, out valueLen);
						}
				 }
			} catch (Exception ex) {
				 // Errors are logged and not rethrown, so the caller gets whatever fields were
				 // collected before the failure.
				 Log.WriteLine(LogLevel.Error, "FieldsFactory", "Failed to get field using GetFields method.", new object[] { ex });
			} finally {
				 if (noteHandle != IntPtr.Zero) NotesApi.NSFNoteClose(noteHandle);
				 if (DBHandle != IntPtr.Zero) db.CloseNotesDb();
			}
			return Fields.AsReadOnly();
		}
		public static IList<NotesField> GetFields(NotesDatabase db, NOTEID nodeId, NotesForm form)
		{
			// Must be stored before delegating, because subform hotspot records call
			// _form.AddSubForms during the walk.
			_form = form;
			return GetFields(db, nodeId);
		}
		#endregion Public Methods and Operators
		#region Methods
		/// <summary>
		/// Returns 0 for every record type; records not listed are ignored.
		/// </summary>
		private static unsafe ushort GetFieldsAction(IntPtr recordPtr, ushort recordType, uint recordLength, IntPtr vContext)
		{
				 var type = (SIG_CD) recordType;
				 switch (type) {
				 case SIG_CD.SIG_CD_PABDEFINITION:
						CDPABDEFINITION paragrapdef;
						paragrapdef = new CDPABDEFINITION();
						// ODSReadMemory fills the struct from the record and moves recordPtr,
						// which is passed by ref, past the fixed part.
						NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDPABDEFINITION, (byte*)&paragrapdef, 1);
						var flags1 = (ParagraphFlags)paragrapdef.Flags;
						// A later definition with the same id overwrites the earlier entry.
						Hidden[paragrapdef.PABID] = ParagraphIsHidden(flags1);
						return 0;
				 case SIG_CD.SIG_CD_PABREFERENCE:
						var para = (CDPABREFERENCE*) recordPtr.ToPointer();
						var abReference = *para;
						// An id with no definition sets IsHidden to false, because TryGetValue
						// writes the default.
						Hidden.TryGetValue(abReference.PABID, out IsHidden);
						return 0;

				 case SIG_CD.SIG_CD_EXT_FIELD:
						CDEXTFIELD extSetting;
						extSetting = new CDEXTFIELD();
						NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDEXTFIELD, (byte*)&extSetting, 1);
						_hasExtField = true;
						_extField = extSetting;
						return 0;

				 case SIG_CD.SIG_CD_V4HOTSPOTBEGIN:
						CDHOTSPOTBEGIN begin;
						begin = new CDHOTSPOTBEGIN();
						NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDHOTSPOTBEGIN, (byte*)&begin, 1);
						if (begin.Type == HotSpotRecType.HOTSPOTREC_TYPE_SUBFORM) {
							 try {
									// The formula after the record is parsed only when bit 0x10 of
									// the flags is set.
									if ((Convert.ToInt64(begin.Flags) & 0x10) == 0x10) {
										 string[] subforms = GetSubformsFromFormula(recordPtr);
										 foreach (string f in subforms) {
												string i = f;
												if (!string.IsNullOrEmpty(i)) {
													 // Only the text before the first '|' is used, so
													 // "Header|hdr" adds "Header".
													 var s = i.Split('|');
													 i = s[0];
													 _form.AddSubForms(i);
												}
										 }
									}
							 } catch (Exception ex) {
									Log.WriteLine(LogLevel.Error, "FieldsFactory", "Failed to get fields of subform", new object[] { ex });
							 }
						}
						return 0;
				 case SIG_CD.SIG_CD_FIELD:
						var thisField = new CDFIELD();
						NotesApi.ODSReadMemory(ref recordPtr, SIG_TYPE._CDFIELD, (byte*)&thisField, 1);
						// recordPtr now points at the variable data that follows the fixed CDFIELD
						// part.
						NotesField field = CreateField(recordPtr, ref thisField);
						if (field != null) {
							 field.IsHidden = IsHidden;
							 // The key has the form "<noteid>_<name>"; the first value stored for
							 // a key is kept and later duplicates are ignored.
							 string key = _currentFormNoteId.NoteID + "_" + field.Name;
							 if (!NotesUtils.FormHideFlagDict.ContainsKey(key)) {
									NotesUtils.FormHideFlagDict.Add(key, IsHidden);
							 }
							 Fields.Add(field);
						} else {
							 Log.WriteLine(LogLevel.Error, typeof(FieldsFactory), "Failed to get field. form Note id '{0}'  ", _currentFormNoteId.NoteID.ToString());
						}
						return 0;
				 }
				 return 0;
		}

		private static bool ParagraphIsHidden(ParagraphFlags flags)
		{
			 // Any of the hide bits marks the paragraph hidden.
			 if ((flags & ParagraphFlags.PABFLAG_HIDEBITS) != 0)
					return true;
			 return false;
		}

		private static unsafe NotesField CreateField(IntPtr recordPtr, ref CDFIELD field)
		{
				 try {
						var flags = (FieldFlags)field.Flags;
						bool isComputed = (flags & FieldFlags.FCOMPUTED) == FieldFlags.FCOMPUTED;

						string fieldName = null;
						string fieldDefaultFormula = null;
						NotesFieldType type;

						try {
							 // The variable data starts with the default-value formula; the DV, IT
							 // and IV lengths are skipped in turn to reach the name.
							 fieldDefaultFormula = NotesUtils.DecompileFormula(recordPtr);
							 recordPtr = new IntPtr(recordPtr.ToInt64() + field.DVLength);
							 recordPtr = new IntPtr(recordPtr.ToInt64() + field.ITLength);
							 recordPtr = new IntPtr(recordPtr.ToInt64() + field.IVLength);

							 //get the name
							 fieldName = NotesUtils.OSTranslate((byte*)recordPtr.ToPointer(), field.NameLength);
							 recordPtr = new IntPtr(recordPtr.ToInt64() + field.NameLength);
						} catch (Exception e) {
							 // If this fails, fieldName may stay null and the offsets below may be
							 // off.
							 Log.WriteLine((object)LogLevel.Error, "Failed to get default formula value for note id ", new object[] { _currentFormNoteId, e });
						}


						//check if field is a reference; in case it is one, check shared fields for its type.
						if ((flags & FieldFlags.FREFERENCE) == FieldFlags.FREFERENCE) {
							 // A matching shared field is returned as the same object, so the
							 // caller sets IsHidden on the shared instance, and any pending
							 // extended field stays pending. With no match, the field is built as
							 // usual.
							 foreach (NotesField cfi in DB.SharedFields) {
									if (cfi.Name == fieldName) {
										 return cfi;
									}
							 }
						}

						// Skipping the description leaves recordPtr on the text value list used
						// for choices.
						recordPtr = new IntPtr(recordPtr.ToInt64() + field.DescLength);
						GetFieldType(flags, field.DataType, out type);

						// A Structure that is a multiple of 4, such as 0, 4 or 8, makes the field
						// DateOnly; 5 keeps DateTime.
						if (type == NotesFieldType.DateTime && field.TimeFormat.Structure % 4 == 0) {
							 type = NotesFieldType.DateOnly;
						}

						var cf = new NotesField(fieldName, type);
						cf.AllowFillIn = false;
						cf.IsCalculated = isComputed;
						cf.DefaultValueFormula = fieldDefaultFormula;
						if (_hasExtField) {
							 cf.HasExtField = true;
							 cf.ExtField = _extField;
							 _hasExtField = false;
						}

						// Choices are read only when text values exist and the type is a keyword
						// type.
						if (field.TextValueLength > 0) {
							 if (type == NotesFieldType.Choice || type == NotesFieldType.MultiChoice) {
									foreach (string choice in NotesUtils.ReadListStrings(recordPtr)) {
										 var parts = choice.Split('|');
										 // For "Yes|1" the choice is "Yes", and the synonyms map
										 // both "Yes" and "1" to "Yes".
										 cf.Choices.Add(NoteXmlUtils.RemoveXmlInvalidCharacters(parts[0].TrimEnd()));
										 if (parts.Length > 1) {
												for (int i = 0; i < parts.Length; i++) {
													 //add synonym
													 cf.Synonyms[parts[i].TrimEnd()] = parts[0].TrimEnd();
												}
										 }
									}
							 }
						}
						return cf;
				 } catch (Exception ex) {
						Log.WriteLine(LogLevel.Error, typeof(FieldsFactory), "Failed to create field. form Note id '{0}'  ", _currentFormNoteId.NoteID.ToString(), ex);
						// Null makes GetFieldsAction log the failure and skip the record.
						return null;
				 }
		}

		/// <summary>
		/// Convert CDFIELD datatype to NotesFieldType.
		/// </summary>
		/// <param name="flags">Field flags</param>
		/// <param name="dataType"> CD FIELD type </param>
		/// <param name="type">Out parameter mapped NotesFieldType</param>
		public static void GetFieldType(FieldFlags flags, ushort dataType, out NotesFieldType type)
		{
			//If the field contains one of the flags FKEYWORDS or FNAMES, this is a list.
			//the data type tells us whether more than one value can be in there.
			if ((flags & FieldFlags.FKEYWORDS) == FieldFlags.FKEYWORDS) {
				 // Keywords are checked before names, so a field with both flags becomes Choice or
				 // MultiChoice.
				 type = dataType == TYPE_TEXT_LIST ? NotesFieldType.MultiChoice : NotesFieldType.Choice;
				 return;
			} else {
				 if ((flags & FieldFlags.FNAMES) == FieldFlags.FNAMES) {
						type = dataType == TYPE_TEXT_LIST ? NotesFieldType.MultiUsers : NotesFieldType.UserId;
						return;
				 }
			}

			// Reached only when neither the keywords flag nor the names flag is set.
			switch (dataType) {
				 case TYPE_TEXT_LIST:
						type = NotesFieldType.MultiString;
						break;

				 case TYPE_TEXT:
				 case TYPE_RFC822_TEXT:
						type = NotesFieldType.String;
						break;

				 case TYPE_TIME:
						type = NotesFieldType.DateTime;
						break;

				 case TYPE_NUMBER:
						type = NotesFieldType.Number;
						break;

				 case TYPE_NUMBER_RANGE:
						type = NotesFieldType.NumberRange;
						break;

				 case TYPE_TIME_RANGE:
						type = NotesFieldType.DateTimeRange;
						break;

				 case TYPE_OBJECT:
						type = NotesFieldType.Object;
						break;

				 case TYPE_FORMULA:
						type = NotesFieldType.Formula;
						break;

				 case TYPE_USERID:
						type = NotesFieldType.UserId;
						break;

				 case TYPE_COLLATION:
						type = NotesFieldType.Collation;
						break;

				 //Check if flag is TYPE_VIEW_FORMAT
				 case TYPE_VIEW_FORMAT:
						type = NotesFieldType.ViewFormat;
						break;

				 //Check if flag is TYPE_SIGNATURE
				 case TYPE_SIGNATURE:
						type = NotesFieldType.Signature;
						break;

				 case TYPE_COMPOSITE:
				 case TYPE_MIME_PART:
						type = NotesFieldType.RichText;
						break;

				 // Code 0 maps to String, not to Undefined.
				 case TYPE_INVALID_OR_UNKNOWN:
						type = NotesFieldType.String;
						break;

				 case TYPE_NOTEREF_LIST:
				 case TYPE_ICON:
				 case TYPE_NOTELINK_LIST:
				 case TYPE_USERDATA:
				 case TYPE_QUERY:
				 case TYPE_ACTION:
				 case TYPE_ASSISTANT_INFO:
				 case TYPE_LSOBJECT:
				 case TYPE_CALENDAR_FORMAT:
				 case TYPE_ERROR:
						type = NotesFieldType.Undefined;
						break;

				 default:
						type = NotesFieldType.Undefined;
						break;
			}
		}

		private static string[] GetSubformsFromFormula(IntPtr recordPtr)
		{
			 var subforms = new List<string>();
			 try {
					string decompiledFormula = NotesUtils.DecompileFormula(recordPtr);
					if (!string.IsNullOrEmpty(decompiledFormula)) {
						 // When "rem" appears anywhere, text up to the first ';' is dropped: REM
						 // "x"; "Sub1" leaves only "Sub1". With no ';', IndexOf returns -1, so
						 // Substring(0) keeps the whole string.
						 if (decompiledFormula.IndexOf("rem", StringComparison.OrdinalIgnoreCase) >= 0) {
								decompiledFormula = decompiledFormula.Substring(decompiledFormula.IndexOf(";") + 1);
						 }

						 // The lazy pattern makes each quoted literal a separate match, with group
						 // 1 holding the text between the quotes.
						 var enclosedInQuotesRegEx = new System.Text.RegularExpressions.Regex("\"(.*?)\"");
						 var matches = enclosedInQuotesRegEx.Matches(decompiledFormula);
						 if (matches != null) {
								for (int numberOfMatches = 0; numberOfMatches < matches.Count; numberOfMatches++) {
									 var match = matches[numberOfMatches].Groups[1].Value;
									 if (!string.IsNullOrEmpty(match)) {
											// Only names that the database reports as existing
											// subforms are kept.
											if (DB.IsSubformExist(match)) {
												 subforms.Add(match);
											}
									 }

								}
						 }
					}
			 } catch (Exception ex) {
					Log.WriteLine(LogLevel.Error, "FieldsFactory", "Failed to get Subform using formula", new object[] { ex });
			 }
			 return subforms.ToArray();
		}
		#endregion Methods
	}
}
