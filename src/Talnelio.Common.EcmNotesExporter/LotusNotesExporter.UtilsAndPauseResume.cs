#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using Talnelio.Common;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.EcmItems;

using NotesItem = Talnelio.Common.EcmExporter.Item;
using NotesFolder = Talnelio.Common.EcmExporter.Folder;
using NotesDBAnalyzer = Talnelio.Common.EcmExporter.AnalysisReport;

using DateTime = System.DateTime;
using Exception = System.Exception;

#endregion

namespace Talnelio.Common.EcmNotesExporter
{
	/// <summary>
	///   this class collects the information required about the Database and saves it in a xml format through the use of the XmlStore class 
	/// </summary>
	public partial class LotusNotesExporter : PauseAndResume, IEcmXmlStoreExporter, ITemplatesProvider
	{
		#region variables

		/// <summary>
		/// A lower value means more access, with 0 the highest.
		/// </summary>
		private enum LotusNotesPermission
		{
			Highest = 0,
			Manager = 1,
			Designer = 2,
			Editor = 3,
			Reader = 4,
			NoAccess = 5
		}

		private enum ExtractionMode
		{
			DataItem = 0,
			Document = 1,
			InfoPath = 2,
		}

		#endregion

		#region property

		/// <summary>
		/// True while the private-views option still matches the state recorded in _isPrivate.
		/// </summary>
		public bool NoChangeInExtractPrivateViewStatus
		{
			get
			{
				return (_isPrivate == _customOptions.ExtractPrivateViews);
			}
		}

		public bool FilterOle
		{
			get
			{
				return _customOptions.ExtractAttachmentsAsSeparateFile;
			}
		}


		public bool DbHasView
		{
			get
			{
				// False while views are not loaded (null), as well as when the list is empty.
				return (_allNotesViews != null ? _allNotesViews.Count > 0 : false);
			}
		}

		#endregion


		#region Extractor Code

		/// <summary>
		/// checks if the document is a calendar item
		/// </summary>
		/// <param name="doc"></param>
		/// <returns></returns>
		public bool IsCalendarItem(NotesDocument doc)
		{
			//consider a document is a calendar item if it has following 3 items .... which were common in stage
			if ((doc.GetFieldValue("STARTDATETIME") != null) && (doc.GetFieldValue("EndDateTime") != null) && (doc.GetFieldValue("AppointmentType") != null))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Returns a unique name for the given new name. It gurantees that there
		/// is no exising name in the folder with same name
		/// For ex if file already there doc.doc, then it checks then giving doc(1), if already there doc(2)
		/// </summary>
		/// <param name="existingNames"></param>
		/// <param name="newName"></param>
		/// <returns></returns>
		private static string CreateUniqueName(IDictionary<string, string> existingNames, string newName)
		{
			// The extension starts at the last dot. Example: "a.b.doc" splits into "a.b" and
			// ".doc". A name with no dot gets numbered with no extension, e.g. "report(1)".
			int extnLen = newName.LastIndexOf(".");

			string ext = "";
			string name = newName;
			if (extnLen >= 0)
			{
				ext = name.Substring(extnLen);
				name = name.Substring(0, extnLen);
			}

			if (!existingNames.ContainsKey(newName))
			{
				return newName; // the file system is going to acospt this name cause this name was nut used yet
			}

			//the next following code is reachable only when it is found that there is names which are same (this will happend with the lotus notes names cause they can take duplicates)
			// so added the number to the name so that the file name will be unique. later this name is registered into a 
			// hash which is read earlier in the function. So next time time another, the function will have a 
			// existingNames.ContainsKey(newName) set to false and will skip this section 
			int i = 1;
			while (true)
			{
				string nameFormat = string.Format("{0}({1})", name, i);
                if (!existingNames.ContainsKey(nameFormat + ext))
				{
					return nameFormat + ext;
				}
				++i;
			}
		}



		/// <summary>
		/// removes invalid characters from given file name and adds suffix if file already exists
		/// </summary>
		/// <param name="filePath">file name, with file path</param>
		/// <param name="extension"></param>
		/// <param name="filterSPInvalidChars"></param>
		/// <returns></returns>
		private static string GetNewAttachmentName(string filePath, string extension, bool filterSPInvalidChars)
		{
			// The extension is appended before filtering, and uniqueness is checked against files
			// on disk in the target directory. Example: with "a.doc" present, this returns
			// "a(1).doc".
			string fileName = Path.GetFileName(filePath) + extension;
			string directory = Path.GetDirectoryName(filePath);            
            if (filterSPInvalidChars)
			{
				fileName = NotesUtils.GetValidSPFileName(fileName);
			}
            

			if (File.Exists(Path.Combine(directory, fileName)) == false)
			{
				return fileName;
			}
			// If filtering changed the ending so it no longer matches the extension, the base
			// comes from GetFileNameWithoutExtension instead.
			string baseName = fileName.EndsWith(extension) ? fileName.Substring(0, fileName.Length - extension.Length) : Path.GetFileNameWithoutExtension(fileName);
			int suffix = 1;
			while (true)
			{
				fileName = string.Format("{0}({1})", baseName, suffix) + extension;
				if (File.Exists(Path.Combine(directory, fileName)) == false)
				{
					return fileName;
				}
				++suffix;
			}
		}

		/// <summary>
		/// Returns a unique file name as per the file system rules.
		/// Reads the name of the field as specified by the filefieldName parameter.
		/// If the field is null or not aprt of the Notes Document, then uses the id of the document as name for the extracted file. e.g document Id
		/// </summary>
		/// <param name="doc"></param>
		/// <param name="fileFieldName"></param>
		/// <param name="usedFileNames"></param>
		/// <returns></returns>
		private static string GetFileName(NotesDocument doc, string fileFieldName, IDictionary<string, string> usedFileNames)
		{                        
			string fileName;
			//this rules over a field (if input is set) or the document ID (i.e. for ole/atachment files)
			string originalFieldValue = string.Empty;
			// A null field name means the document ID is used.
			if (fileFieldName == null)
			{
				fileName = doc.ID;
			}
			else
			{
				fileName = doc.GetFieldValue(fileFieldName) as string;
				originalFieldValue = fileName;
			}

			if (!string.IsNullOrEmpty(fileName))
			{
				fileName = FileUtil.GetValidFileSystemName(fileName);
			}

			// level of dirtyness is above the acceptable point
			if (string.IsNullOrEmpty(fileName))
			{
				fileName = doc.ID;
			}
        
			fileName = CreateUniqueName(usedFileNames, fileName);

			// remember the file name we used and allocate space for clones
			usedFileNames.Add(fileName, fileName);

			// if field not exists and while getting the file name replacing some illegal characters the generate name by replace was not found so saving in to HM here
			if (!String.IsNullOrEmpty(originalFieldValue) && (String.Compare(originalFieldValue, fileName) != 0))
			{
				doc.SetFileFieldValue(fileFieldName, fileName);
				NotesUtils.OriginalFieldValues[fileName] = originalFieldValue;
			}
            
			return fileName;
		}

		/// <summary>
		/// Checks if mapping file contains mapping. 
		/// Mapping File contains form names on each line
		/// It check for the mapping from the list of form names the given document is associate with. The form name which 
		/// is being rendered is the one which has the field name specified in the mapping file for that form.
		/// All docuemnts are associated with their respective forms so form name is available 
		/// 
		/// </summary>
		/// <param name="doc"></param>
		/// <param name="formName"></param>
		/// <returns></returns>
		private string GetFileFieldName(NotesDocument doc, out string formName)
		{
			formName = string.Empty;

			
			//every doucment is linked to a form in Notes. 
			NotesForm renderingForm = GetRenderingForm(doc);
			if (renderingForm == null)
			{
				return string.Empty;
			}

			string fieldName = string.Empty;

			//takes the title of the form and checks if it exists in the mapping specified in the mappingFile (or in the -n option)
			if (_customOptions.FormFieldNameEntries != null)
			{
				foreach (string title in renderingForm.Titles)
				{
					if (_customOptions.FormFieldNameEntries.TryGetValue(title, out fieldName))
					{
						//we have mapping for add filter (aka formula)
						formName = title;
						break;
					}
				}
			}
			if (String.IsNullOrEmpty(fieldName))
			{                
				// print it once
				foreach (string title in renderingForm.Titles)
				{
					if (_duplicateForms.Contains(title))
					{
						Report
                            ("File name field is not found on the form. This may be because another form of same name exists in the database. Using Note Id of the document for the extracted file name.");
						// The message is reported at most once per call.
						break;
					}
				}
			}

			return fieldName;
		}

		/// <summary>
		/// cheks if a docuemnt is one of the forms which we have to export. This is done checking if any of the title of the doc is present in the given
		/// mapping in the mapping file or in the filter by user at the time of executing notes extractor 
		/// </summary>
		/// <param name="notesForm"></param>
		/// <returns></returns>
		public bool IsExportedForm(NotesForm notesForm)
		{
			// A null mapping selects every form. An empty mapping selects none.
			if (_customOptions.FormFieldNameEntries == null) return true; // all forms are selected
			foreach (string formName in _customOptions.FormFieldNameEntries.Keys)
			{
				if (notesForm.HasName(formName))
				{
					return true;
				}
			}
			return false;
		}        
		#endregion

		#region privateMethods

		#region Utils

		/// <summary>
		/// Convert the DateTime value to UTC
		/// </summary>
		/// <param name="value">DateTime to convert</param>
		/// <returns>UTC DateTime</returns>
		static DateTime? ConvertDateTimeToUTC(object value)
		{
			try
			{
                // Accepts a DateTime, a string, or the first non-empty element of a List<string>.
                // Any other type, or a failed parse, yields null.
                if (value is DateTime)
                {
                    return TimeZoneConverter.ConvertToUtc(Convert.ToDateTime(value));
                }
                if (value is string)
                {
                    return TimeZoneConverter.ConvertToUtc(Convert.ToDateTime(value));
                }
                if (value is List<string> && ((List<string>)value).Count > 0 && ((List<string>)value)[0] != string.Empty)
                {
                    return TimeZoneConverter.ConvertToUtc(Convert.ToDateTime(((List<string>)value)[0]));
                }
			}
			catch
			{
                
			}

			return null;
		}

		/// <summary>
		/// Convert the notesTimeDateRange valueto UTC
		/// </summary>
		/// <param name="value">notesTimeDateRange value</param>
		/// <param name="smallestDate">smallest DateTime</param>
		/// <param name="largestDate">largest DateTime</param>
		static void ConvertTimeDateRangeToUTC(NotesTimeDateRange value, out DateTime? smallestDate, out DateTime? largestDate)
		{
			smallestDate = null;
			largestDate = null;
			// Each bound is converted on its own, so a failure leaves only that bound null.
			try
			{
				smallestDate = TimeZoneConverter.ConvertToUtc(value.GetSmallestDate());
			}
			catch
			{
			}

			try
			{
				largestDate = TimeZoneConverter.ConvertToUtc(value.GetLargestDate());
			}
			catch
			{
			}
		}

		private static string GetFileExtention(OutputFileType outputFileType)
		{
			switch (outputFileType)
			{
				case OutputFileType.DOC:
					return ".doc";
				case OutputFileType.DOCX:
					return ".docx";
				// Every type other than DOCX maps to ".doc".
				default:
					return ".doc";
			}
		}
		#endregion

        /// <summary>
        /// Sets the main form id on the responses of the given document and on their responses
        /// </summary>
        /// <param name="currentDocumentId"></param>
        /// <param name="mainFormId"></param>       
        private void UpdateMainFormIdOfResponses(string currentDocumentId, string mainFormId)
        {
            // Recurses through responses of responses. A document with no entry in
            // _oidToResponseItems ends the recursion.
            if (_oidToResponseItems.ContainsKey(currentDocumentId))
            {
                foreach (NotesItem notesResponseDataItem in _oidToResponseItems[currentDocumentId])
                {
                    // The concrete item type depends on the extraction mode. InfoPath is assumed
                    // when neither the data-item nor the document option is set.
                    NotesDocument doc;
                    if (_customOptions.ExtractAsDataItem)
                    {
                        doc = ((NotesDataItem)notesResponseDataItem).Document;
                    }
                    else if (_customOptions.ExtractAsDocument)
                    {
                        doc = ((NotesDocumentItem)notesResponseDataItem).Document;
                    }
                    else
                    {
                        doc = ((NotesInfoPathDocumentItem)notesResponseDataItem).Document;
                    }

                    AddPropertyValue(notesResponseDataItem, MainFormIdProperty, mainFormId);

                    if (_oidToResponseItems.ContainsKey(currentDocumentId))
                    {                                                
                        UpdateMainFormIdOfResponses(doc.Oid, mainFormId);
                    }
                }
            }
        }
        
		/// <summary>
		/// not used
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="analysisReport"></param>
		public void GetFoldersize(NotesFolder folder, NotesDBAnalyzer analysisReport)
		{
			// Every figure is reported as -1.
			analysisReport.FolderCount = -1;
			analysisReport.ItemCountWithoutVersion = -1;
			analysisReport.ItemCountWithVersion = -1; //because its Lotus notes.. each version will be converted 1 item
			analysisReport.SizeWithOutVersion = -1;
			analysisReport.SizeWithVersion = -1;
			analysisReport.DataItemCount = -1;
		}
		#endregion

        #region Pause-Resume Code
        // It will support the pause and resume function by holding the progresss indicator thread .
        public void Pause()
        {                        
                // The flag is set under the _psi lock before PauseAll, so loops checking
                // PausedSignaled see it.
                lock (_psi)
                {
                    _psi.SignalPause();
                }                
                PauseAll();                        
        }

        // Release the pause and resume funtion by releasing the thread of progress indicator .
        public void Resume()
        {
                // The flag is cleared under the same lock as Pause before ResumeAll.
                lock (_psi)
                {
                        _psi.SignalResume();
                }                
                ResumeAll();            
        }

        // Send each event which was registered through pause resume call back 
        public event PauseAndResumeDelegate pauseAndResumeEvent;
        public void PauseAndResumeDelegate()
        {
            // No subscribers makes this a no-op.
            if (pauseAndResumeEvent != null)
            {
                pauseAndResumeEvent();
            }
        }

        /// <summary>
        /// Explicit implementation that forwards the event to the base class.
        /// </summary>
        void IEcmXmlStoreExporter.SetMRE(ManualResetEvent mre)
        {
            base.SetMRE(mre);
        }
        #endregion        


        #region IEcmNotesExporter Members
        
        /// <summary>
        /// This function is used to show memory's analyzer report
        /// </summary>
        /// <param name="folder"></param>
        public void IsAnalyzableFolder(NotesFolder[] folder)
        {            
            // Only clears the analyzer flag; the folders argument is not read.
            _analyzerShowHideStatus = false;
        }

	    #endregion

		/// <summary>
		/// Fixed capability flags. Of these, only pause/resume is reported as supported.
		/// </summary>
		public bool IsDBConnected
		{
			get
			{
				return false;
			}
		}

		public bool IsFolderAnalyzable
		{
			get
			{
				return false;
			}
		}

		public bool SupportOrFilteringCondition
		{
			get
			{
				return false;
			}
		}

		public bool SupportsPauseResume
		{
			get
			{
				return true;
			}
		}

		public bool SuportsPartialMigration
		{
			get
			{
				return false;
			}
		}
		
		public string[] FoldersToExport { get; set; }
		public string PreviousRePortLoacation { get; set; }
		public bool IsPartialMigration { get; set; }

    }
}
