using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;

using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;
using Talnelio.Common.ExecutionReport;

using Talnelio;
using Aspose.Words;
using Aspose.Words.Saving;

namespace Talnelio.Common.EcmNotesExporter
{
	public partial class LotusNotesExporter : PauseAndResume, IEcmXmlStoreExporter, ITemplatesProvider
	{
		#region Hard coded properties & sets
		//Folder Properties
		private PropertySet FolderPropertySet;

		//Attachment Properties
		private PropertySet AttachmentPropertySet;

		//Document Properties
		private PropertySet SeparateDocumentPropertySet;
		private Property LotusNotesFormProperty;
		private Property LotusNotesNoteIDProperty;
		private Property ModifiedProperty;
		private Property CreatedProperty;
		private Property CreatedByProperty;
		private Property ModifiedByProperty;
		private Property AllModifiersProperty;
		private Property TitleProperty;
		private Property MainFormIdProperty;
		private Property InfoProperty;
		private Property LanguageProperty;
		private Property IsHiddenProperty;
		private Property IsPrivateProperty;
		private Property ExpiredProperty;
		private Property ExpireDateProperty;
		private Property StartTimeProperty;
		private Property EndTimeProperty;
		private Property IsRecurringProperty;
		private Property RecurrenceProperty;
		private Property RecurrenceInformationProperty;
		private Property NotesIdentifierProperty;
		/// <summary>
		///different kind of properties sets
		/// </summary>
		private PropertySet[] LotusPropertySets;

		/// <summary>
		/// property used to indicate the item extraction mode.
		/// </summary>
		private Property ItemExtractionModeProperty;
		#endregion HardCoded

		private Property ExtractViewsAsFolder;
		private Property LotusNotesFileSizeProperty;
		private Property ParentFolderNameProperty;
		private Property ParentFormNameProperty;
		private Property ParentDocumentIDProperty;

		protected ImageList _foldersIconsImageList;
		private readonly string _tempPath;
		public const string LogName = "LotusNotes";
		private PopupBlocker _popupBlocker;
		private CustomOptions _customOptions;
		private bool _databaseCorrupted;
		private NotesDatabase _notesDatabase;
		private Dictionary<string, NotesAce> _notesDatabaseAcl;
		private Dictionary<string, NotesAce> _notesEntitiesCollection;
		private List<NotesAce> _notesReadersAndAboveAcl;
		private List<NotesAce> _notesAuthorsAndAboveAcl;
		private int _postPorocessingCount;
		private Dictionary<string, NotesDocument> _allDocumentsInView;
		private List<string> _notesToBeRendered;
		private NotesAppThread _notesAppThread;
		private int _notesApplicationThreadId;
		private Dictionary<string, NotesForm> _allNotesForms;
		private Dictionary<string, NotesView> _allNotesViews;

		#region Access Control - Permissions and Roles per Access Level
		private Permission PermissionCreateDocuments;
		private Permission PermissionDeleteDocuments;
		private Permission PermissionCreatePrivateAgents;
		private Permission PermissionCreatePersonalFoldersViews;
		private Permission PermissionCreateSharedFoldersViews;
		private Permission PermissionCreateLotusScriptJavaAgents;
		private Permission PermissionReadPublicDocuments;
		private Permission PermissionWritePublicDocuments;
		private Permission PermissionReplicateOrCopyDocuments;
		/// <summary>
		///  Contains the Permissions that are associated with each access level.
		/// </summary>
		private Dictionary<LotusNotesPermission, Permission[]> _permissionLevel;

		private List<Role> _hardcodedNotesRoles;
		#endregion Access Control

		private const string LotusNotesProcess = "nlnotes.exe";
		private const string LotusNotesProcessName = "Lotus Notes Client/Lotus Domino Designer";
		private const string HIDDEN_VIEWS_FOLDERS = "Hidden views & folders";
		private bool _isPrivate;
		private NotesServer _notesServer;
		private string _itemExtractionMode;
		private string _version;
		private string _UserFormat;
		private string _tmpAttachmentStore;
		private Dictionary<string, List<NotesForm>> _duplicateNotesForms;
		private Dictionary<uint, NotesDocument> _noteIdToDocument;
		private bool _largerFolderIsBeingProcessed;
		private bool _subFolderOfLargerFolderBeingProcessed;
		private int _currentSplitedFolderPosition;
		private int _splitedFoldersCount;
		private const int MAXVIEWITEMS = 5000;
		private bool _isRecursive;
		private NotesDocument _currentDocumentIsBeingProcessedForVersion;
		private bool _currentDocumentIsResponse;
		private Dictionary<uint, Dictionary<string, DuplicateNotesAttachmentQueue>> _docsDuplicateAttachments;
		public bool _analyzerShowHideStatus;

		private readonly ProgressStatusIndicator _psi = new ProgressStatusIndicator();
		private readonly Talnelio.Common.ExecutionReport.IExecutionReport _report = new EcmExecutionReport();

		private readonly List<PropertySet> _propertySetsInUse = new List<PropertySet>();

		private Dictionary<string, string> _oidToFormId = new Dictionary<string, string>();
		private Dictionary<string, List<Item>> _oidToResponseItems = new Dictionary<string, List<Item>>();
		private readonly Dictionary<string, PropertySet> _formNameToPropertySet = new Dictionary<string, PropertySet>();
		private readonly Dictionary<string, Property> _propertyNameToProperty = new Dictionary<string, Property>();
		private readonly Dictionary<Property, NotesField> _propertyToField = new Dictionary<Property, NotesField>();
		private readonly Dictionary<string, NotesDocument> _allDocuments = new Dictionary<string, NotesDocument>(0);

		private readonly Dictionary<string, string> _exportedDocumentsOnDisk = new Dictionary<string, string>();

		private int _notesFolderBrowserThreadId = -1;
		private readonly List<int> _notesAppThreadIdList = new List<int>(0);
		private string _hiddenFolderHref = string.Empty;
		private string _rootFolderGuid = string.Empty;

		private readonly Dictionary<string, Dictionary<string, string>> _attachmentsFetched = new Dictionary<string, Dictionary<string, string>>();
		private readonly List<string> _duplicateForms = new List<string>(0);
		private readonly List<Template> _allTemplates = new List<Template>(0);
		private readonly List<string> _templateIdList = new List<string>(0);
		private readonly Dictionary<string, NOTEID> _formToNoteId = new Dictionary<string, NOTEID>(0);
		private readonly Dictionary<string, InfoPathFormTemplate> _infoPathFormTemplates = new Dictionary<string, InfoPathFormTemplate>(0);
		private readonly Dictionary<string, Dictionary<string, string>> _documentToImages = new Dictionary<string, Dictionary<string, string>>(0);
		private readonly Dictionary<string, string> _documentUniqueIdToPaths = new Dictionary<string, string>(0);
		private Dictionary<string, PropertySet> _idToPropertySet = new Dictionary<string, PropertySet>();
		private readonly List<string> _splittedSubFolders = new List<string>(0);
		private readonly List<Folder> _largeFolders = new List<Folder>(0);

		private readonly Dictionary<string, List<NotesDocument>> _splittedFolderToDocuments = new Dictionary<string, List<NotesDocument>>(0);
		private List<NotesDocument> _currentViewDocuments = new List<NotesDocument>(0);
		private Dictionary<string, string> _formIdToThreadID = new Dictionary<string, string>();
		private readonly IDictionary<string, IList<NotesDocument>> _unidToDocuments = new Dictionary<string, IList<NotesDocument>>(0);
		private readonly IList<string> _viewsWithoutOriginalVersion = new List<string>(0);
		private readonly IDictionary<string, string> _unidToFileName = new Dictionary<string, string>(0);
		private readonly IList<string> _formsNotSupportVersioning = new List<string>(0);

		#region Constructors/Destructors
		public LotusNotesExporter()
			: base()
		{
			// The separate log file is set up first so that messages from the rest of the
			// initialization go to it.
			Log.SetSeparateLogFile(GetType().FullName, LogName);
			Log.WriteLine(this, "Starting Lotus Notes Exporter");
			InitImageList();
			InitHardcodedPropertySets();
			InitAccessControlData();
			// The folder name carries only day, month and time to the second, so exporters created
			// in the same second share one temp folder.
			_tempPath = Path.Combine(Path.GetTempPath(), DateTime.Now.ToString("dd.MM.HH.mm.ss"));
			if (!Directory.Exists(_tempPath))
            {
				Directory.CreateDirectory(_tempPath);
            }
			_databaseCorrupted = false;
		}
		#endregion Constructors/Destructors
		#region Load Notes Objects (cache)
		private Dictionary<string, NotesView> AllNotesViews
		{
			get
			{
				// An empty dictionary counts as not loaded, so a database with no views is queried
				// again on every access.
				if (_allNotesViews == null || _allNotesViews.Count <= 0)
				{
					LoadNotesViews();
				}
				return _allNotesViews;
			}
		}

		private void LoadNotesViews()
		{
			Report(LogLevel.Info, "Retrieving views of Notes database '{0}'.", _notesDatabase.Name);
			// A filled cache is reused only while the private-view option is unchanged. The log
			// line above is written even when nothing is reloaded.
			if (_allNotesViews != null && NoChangeInExtractPrivateViewStatus && _allNotesViews.Count > 0)
			{
				return;
			}
			var views = _notesDatabase.GetAllViews(_customOptions.ExtractPrivateViews);
			// Records which private-view setting the cached views were loaded with.
			_isPrivate = _customOptions.ExtractPrivateViews;
			_allNotesViews = new Dictionary<string, NotesView>();
			var dVwFullPathToViewNoteId = new Dictionary<string, string>();
			foreach (NotesView view in views)
			{
				// If two views share a note id, the first one wins.
				if (!_allNotesViews.ContainsKey(view.ViewNoteID))
				{
					_allNotesViews.Add(view.ViewNoteID, view);
				}
				if (_customOptions.ExtractAsInfoPathDocument)
				{
					var notesCountInView = view.NotesCountInView;
				}

				// Only the first view seen at a path is recorded, so a third view at the same path
				// is compared against that first one, not against the second.
				if (dVwFullPathToViewNoteId.ContainsKey(view.FullPath))
				{
					NotesView viewWithNotPrivateEquivalent;
					// When two views share a full path, the earlier view gets the trailing space
					// if it is private. Otherwise the view now being read gets it, which keeps the
					// two paths distinct.
					if (_allNotesViews[dVwFullPathToViewNoteId[view.FullPath]].IsPrivate)
					{
						viewWithNotPrivateEquivalent = _allNotesViews[dVwFullPathToViewNoteId[view.FullPath]];
					}
					else
                    {
						viewWithNotPrivateEquivalent = view;
                    }
					// This changes the view object itself, so every holder of this NotesView sees
					// the new path.
					viewWithNotPrivateEquivalent.FullPath += " ";
					_allNotesViews[viewWithNotPrivateEquivalent.ViewNoteID] = viewWithNotPrivateEquivalent;
				}
				else
				{
					dVwFullPathToViewNoteId.Add(view.FullPath, view.ViewNoteID);
				}
			}
			dVwFullPathToViewNoteId.Clear();
		}
		#endregion Load Notes Objects

		#region IEcmXmlStoreExporter Members

		#region ImportList
		protected void InitImageList()
		{
			try
			{
				_foldersIconsImageList = new ImageList
				{
					ColorDepth = ColorDepth.Depth16Bit
				};
				var image = EmbeddedResourcesManager.GetBitmap(typeof(LotusNotesExporter), "Folder");
				// Fuchsia pixels in the bitmap are treated as transparent. If loading fails, the
				// error is only logged and the list is left empty or null.
				_foldersIconsImageList.Images.Add(image, Color.Fuchsia);
			}
			catch (Exception ex)
			{
				Log.WriteLine(LogLevel.Error, this, "Failed to load icon image list", ex);
			}
		}

		int IEcmXmlStoreExporter.GetImageListIconIndex(int itemType)
		{
			// There is only one icon in the list, so every item type maps to index 0.
			return 0;
		}

		public int GetImageListIconIndex(Item item)
		{
			return 0;
		}

		public ImageList IconsImageList
		{
			get { return _foldersIconsImageList; }
		}
		#endregion ImportList

		private void InitHardcodedPropertySets()
		{
			LotusNotesNoteIDProperty = new Property("Id", "ID", PropertyType.String);
			LotusNotesFormProperty = new Property("LotusNotes.Form", "Form", PropertyType.String);
			CreatedProperty = new Property("created", "Created", PropertyType.DateTime);
			ModifiedProperty = new Property("modified", "Modified", PropertyType.DateTime);
			ModifiedByProperty = new Property("modifiedBy", "Modified By", PropertyType.User);
			AllModifiersProperty = new Property("LotusNotes.All Modifiers", "All Modifiers", PropertyType.MultiUser);
			CreatedByProperty = new Property("createdBy", "Created By", PropertyType.User);
			TitleProperty = new Property("Title", "Title", PropertyType.String);
			MainFormIdProperty = new Property("LotusNotes.MainFormID", "LotusNotes.MainFormID", PropertyType.String);
			InfoProperty = new Property("LotusNotes.Info", "LotusNotes Info", PropertyType.String);
			NotesIdentifierProperty = new Property("LotusNotes.Identifier", "LotusNotes Identifier", PropertyType.String);
			LanguageProperty = new Property("LotusNotes.Language", "LotusNotes Language", PropertyType.String);
			IsHiddenProperty = new Property("LotusNotes.IsHidden", "Is Hidden", PropertyType.YesOrNo);
			IsPrivateProperty = new Property("LotusNotes.IsPrivate", "Is Private", PropertyType.YesOrNo);
			ExpiredProperty = new Property("LotusNotes.Expired", "LotusNotes Expired", PropertyType.YesOrNo);
			ExpireDateProperty = new Property("LotusNotes.ExpireDate", "Expire Date", PropertyType.DateTime);
			ItemExtractionModeProperty = new Property("ItemExtractionMode", "Item Extraction Mode", PropertyType.String);
			ExtractViewsAsFolder = new Property("ExtractViewsAsFolder", "Extract Views as Folder", PropertyType.YesOrNo);

			//Calendar Entry properties
			StartTimeProperty = new Property("startTime", "Start Time", PropertyType.DateTime);
			EndTimeProperty = new Property("endTime", "End Time", PropertyType.DateTime);
			IsRecurringProperty = new Property("isRecurring", "Is Recurring", PropertyType.EmailFolder);
			RecurrenceProperty = new Property("Recurrence", "LotusNotes Recurrence", PropertyType.MultiplePropertyTypes);
			RecurrenceInformationProperty = new Property("RepeatDetails", "Repeat Details", PropertyType.Text);
			// The file size property is shared by both the attachment and the separate document
			// sets.
			LotusNotesFileSizeProperty = new Property("fileSize", "FileSize", PropertyType.NumberRange);
			ParentFolderNameProperty = new Property("parentFolderName", "Parent Folder Name", PropertyType.String);
			ParentFormNameProperty = new Property("parentFormName", "Parent Form Name", PropertyType.String);
			ParentDocumentIDProperty = new Property("parentDocumentId", "Parent Document ID", PropertyType.String);

			FolderPropertySet = new PropertySet("Folder Properties", "Properties of a folder", true);
			FolderPropertySet.AddProperty(TitleProperty);
			FolderPropertySet.AddProperty(InfoProperty);
			FolderPropertySet.AddProperty(LanguageProperty);
			FolderPropertySet.AddProperty(CreatedProperty);
			FolderPropertySet.AddProperty(ModifiedProperty);
			FolderPropertySet.AddProperty(ModifiedByProperty);
			FolderPropertySet.AddProperty(IsHiddenProperty);
			FolderPropertySet.AddProperty(IsPrivateProperty);
			FolderPropertySet.AddProperty(NotesIdentifierProperty);
			FolderPropertySet.AddProperty(ItemExtractionModeProperty);
			FolderPropertySet.AddProperty(ExtractViewsAsFolder);

			AttachmentPropertySet = new PropertySet("Attachment Properties", "Properties of an attachment", false);
			AttachmentPropertySet.AddProperty(LotusNotesNoteIDProperty);
			AttachmentPropertySet.AddProperty(LotusNotesFormProperty);
			AttachmentPropertySet.AddProperty(LotusNotesFileSizeProperty);

			SeparateDocumentPropertySet = new PropertySet("Separate Document Properties", "Properties of a Separate Document", false);
			SeparateDocumentPropertySet.AddProperty(TitleProperty);
			SeparateDocumentPropertySet.AddProperty(ParentDocumentIDProperty);
			SeparateDocumentPropertySet.AddProperty(ParentFormNameProperty);
			SeparateDocumentPropertySet.AddProperty(LotusNotesFileSizeProperty);

			// The three fixed sets are exposed through GetPropertiesSets in this order.
			LotusPropertySets = new PropertySet[]
			{
				AttachmentPropertySet, FolderPropertySet, SeparateDocumentPropertySet
			};
		}

		private static PropertyType NotesFieldTypeToPropertyType(NotesFieldType fieldType)
		{
			switch (fieldType)
			{
				case NotesFieldType.DateTime:
					return PropertyType.DateTime;
				case NotesFieldType.DateOnly:
					return PropertyType.Date;
				case NotesFieldType.DateTimeRange:
					return PropertyType.DateRange;
				case NotesFieldType.Number:
					return PropertyType.Number;
				case NotesFieldType.NumberRange:
					return PropertyType.NumberRange;
				// Rich text maps to Html here, but GetOrCreateProperties splits rich text fields
				// into separate Text and Html properties.
				case NotesFieldType.RichText:
					return PropertyType.Html;
				// Single Choice maps to MultiList, the same as MultiChoice. Unlisted field types
				// fall back to String.
				case NotesFieldType.Choice:
					return PropertyType.MultiList;
				case NotesFieldType.String:
				case NotesFieldType.Signature:
					return PropertyType.String;
				case NotesFieldType.MultiString:
				case NotesFieldType.MultiChoice:
					return PropertyType.MultiList;
				case NotesFieldType.UserId:
					return PropertyType.User;
				case NotesFieldType.MultiUsers:
					return PropertyType.MultiUser;
				default:
					return PropertyType.String;
			}
		}

		public PropertySet[] GetPropertiesSets()
		{
			// The fixed sets always come first, followed by the sets built from forms, and a new
			// array is returned on each call.
			var propSetList = new List<PropertySet>(LotusPropertySets.Length + _propertySetsInUse.Count);
			propSetList.AddRange(LotusPropertySets);
			propSetList.AddRange(_propertySetsInUse);
			
			return propSetList.ToArray();
		}

		private void AddHardCodedPropertiesToFormPropertySet(PropertySet propertySet, string fileFieldName)
		{
			// Each property is added only if it is missing, so calling this again on the same set
			// adds nothing twice.
			if (!propertySet.Contains(LotusNotesNoteIDProperty))
			{
				propertySet.AddProperty(LotusNotesNoteIDProperty);
				// The ID property becomes the display name only when it is added in this call and
				// the caller's file field name equals its id "Id".
				if (LotusNotesNoteIDProperty.Id == fileFieldName)
				{
					propertySet.DisplayNameProperty = LotusNotesNoteIDProperty;
				}
			}
			
			if (!propertySet.Contains(LotusNotesFormProperty))
			{
				propertySet.AddProperty(LotusNotesFormProperty);
			}
			
			if (!propertySet.Contains(TitleProperty))
			{
				propertySet.AddProperty(TitleProperty);
			}
			
			if (!propertySet.Contains(MainFormIdProperty))
			{
				propertySet.AddProperty(MainFormIdProperty);
			}
			
			if (!propertySet.Contains(ModifiedProperty))
			{
				propertySet.AddProperty(ModifiedProperty);
			}
			
			if (!propertySet.Contains(ModifiedByProperty))
			{
				propertySet.AddProperty(ModifiedByProperty);
			}
			
			if (!propertySet.Contains(AllModifiersProperty))
			{
				propertySet.AddProperty(AllModifiersProperty);
			}
			
			if (!propertySet.Contains(CreatedProperty))
			{
				propertySet.AddProperty(CreatedProperty);
			}
			
			if (!propertySet.Contains(CreatedByProperty))
			{
				propertySet.AddProperty(CreatedByProperty);
			}
			
			if (!propertySet.Contains(ExpireDateProperty))
			{
				propertySet.AddProperty(ExpireDateProperty);
			}
			
			if (!propertySet.Contains(ExpiredProperty))
			{
				propertySet.AddProperty(ExpiredProperty);
			}
		}

		public static string RemoveSpecialCharacters(string input)
		{
			string partialStr = input;
			// The loop walks the unchanged copy while Replace strips every occurrence of the
			// matched character from input, so repeated characters are removed in one pass. A null
			// input throws here.
			for (int i = 0; i < partialStr.Length; i++)
			{
				char ch = partialStr[i];
				int chInt = ch;
				// The regex tests the character's decimal code, not the character, so it removes
				// codes 1, 23, 32 to 47 (space and punctuation such as '-', '.' and '/') and 160
				// to 255. Digits, letters and the other control codes are kept. For example,
				// "Sales Form-2" becomes "SalesForm2".
				if (Regex.IsMatch(chInt.ToString(), "^(1[6-9][0-9]|2[0-4][0-9]|25[0-5]|3[2-9]|4[0-7]|23|1)$"))
				{
					input = input.Replace(ch.ToString(), string.Empty);
				}
			}
			return input;
		}

		private List<Property> GetOrCreateProperties(NotesField field, string formName)
		{
			Property propertyText;
			Property propertyHtml;

			string validName = field.XmlValidName;
			// The form name is cleaned before it is used in any key, so lookups and creation use
			// the same form of the name.
			formName = RemoveSpecialCharacters(formName);

			PropertyType propertyType = NotesFieldTypeToPropertyType(field.Type);
			// Shared fields are keyed by field name alone, so every form using the field gets the
			// same property objects.
			if (field.IsSharedField)
			{
				// Rich text produces two properties, a plain-text one and an HTML one, named with
				// ".Text" and ".Html" suffixes.
				if (field.Type == NotesFieldType.RichText)
				{
					// On a cache hit, the existing property keeps the Restricted flag and choices
					// of the field that first created it.
					if (!_propertyNameToProperty.TryGetValue(validName + ".Text", out propertyText))
					{
						propertyText = CreateProperty(field, (validName + ".Text"), PropertyType.Text);
					}

					if (!_propertyNameToProperty.TryGetValue(validName + ".Html", out propertyHtml))
					{
						propertyHtml = CreateProperty(field, (validName + ".Html"), PropertyType.Html);
					}

					return new List<Property> { propertyText, propertyHtml };
				}

				if (!_propertyNameToProperty.TryGetValue(validName, out propertyText))
				{
					propertyText = CreateProperty(field, field.XmlValidName, propertyType);
				}
				return new List<Property> { propertyText };
			}
			
			// Rich text fields are not prefixed with the form name, so same-named rich text fields
			// on different forms share one Text/Html pair.
			if (field.Type == NotesFieldType.RichText)
			{
				if (!_propertyNameToProperty.TryGetValue(validName + ".Text", out propertyText))
				{
					propertyText = CreateProperty(field, (validName + ".Text"), (validName + " Text"), PropertyType.Text);
				}

				if (!_propertyNameToProperty.TryGetValue(validName + ".Html", out propertyHtml))
				{
					propertyHtml = CreateProperty(field, (validName + ".Html"), (validName + " Html"), PropertyType.Html);
				}

				return new List<Property> { propertyText, propertyHtml };
			}

			// Ordinary fields are keyed by the cleaned form name plus the field name. Form "Sales
			// Order" with field "Amount" gives id "SalesOrder.Amount" and display name "SalesOrder
			// Amount". Two forms whose names differ only in removed characters share one property.
			string propertyName = formName + "." + validName;
			if(!_propertyNameToProperty.TryGetValue(propertyName, out propertyText))
			{
				propertyText = CreateProperty(field, propertyName, (formName + " " + validName), propertyType);
			}

			return new List<Property> { propertyText };
		}

		private Property CreateProperty(NotesField field, string fieldName, PropertyType propertyType)
		{
			return CreateProperty(field, fieldName, fieldName, propertyType);
		}

		private Property CreateProperty(NotesField field, string fieldName, string fieldDisplayName, PropertyType propertyType)
		{
			Property p = new Property(fieldName, fieldDisplayName, propertyType);
			// A field that does not allow fill-in values restricts the property to its listed
			// choices.
			p.Restricted = !field.AllowFillIn;
			p.Choices.AddRange(field.Choices);
			// The indexer overwrites any earlier property registered under the same name rather
			// than throwing. The field map below then points the new property at this field.
			_propertyNameToProperty[fieldName] = p;
			_propertyToField[p] = field;
			return p;
		}
		#endregion ImportList
	}
}
