using System;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;

using Microsoft.Win32;

using Talnelio.Common;
using Talnelio.Common.Collection;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.EcmItems;

namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// Holds all the custom options that were selected by the user in the UI
    /// </summary>
    public class CustomOptions : ICustomOptions
    {
        /// <summary>
        /// Only NotesDb is left out of XML. The database's path and server name are copied into
        /// serializable properties, so saved options still identify it.
        /// </summary>
        NotesDatabase _notesDb;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor. This one also gives
        /// CertifiedServers an empty dictionary, so fresh or deserialized options never start with
        /// it null.
        /// </summary>
        public CustomOptions()
        {
            CertifiedServers = new SerializableDictionary<string, string>();
        }

        /// <summary>
        /// When notesDb is null, NotesDBFullName and ServerName stay null. The gated Extract
        /// getters read ExtractAsDocument at call time, so the order of the assignments below does
        /// not change what they return.
        /// </summary>
        public CustomOptions(NotesDatabase notesDb, bool extractAsDocument, bool extractDataItem, bool extractAsInfoPathDocument, 
                bool extractDocsWithoutForm, bool extractFieldHiddenByFormula, bool extractAttachmentProperties, bool extractAttachmentsAsSeparateFile,
                bool extractViewsAsFolders, bool extractHiddenViews, bool extractPrivateViews, bool showSystemProperties, bool extractParentDocument,
                bool extractParentDocumentProperties, bool exportOneFieldAsDocument, bool showRTFSystemProperties, string selectedRTFFieldToExport,
                bool exportEachFieldAsDocument, OutputFileType destinationFileType, SerializableDictionary<string, string> formFieldNameEntries,
                bool enableDocLinkRedirection, string docLinkRedirectorServerName, FieldExportType computedFieldExportType,
                FieldExportType hideIfFieldExportType, string defaultWidth, string rtfFDefaultWidth, string rtfDefaultHeight, 
                bool isAllFormsSelected, bool supportVersioning, string maxVersions, bool extractHTMLPassThrough, bool selectHideFormFlag,
                SerializableDictionary<string, string> certifiedServers, string serverTimeZone)
        {
            if (notesDb != null)
            {
                NotesDb = notesDb;
                NotesDBFullName = notesDb.Path;

                // Reads the field that the NotesDb setter wrote just above, so this line must stay
                // after that assignment.
                ServerName = _notesDb.Server.Name;
            }

            ExtractAttachmentsAsSeparateFile = extractAttachmentsAsSeparateFile;
            ExtractViewsAsFolders = extractViewsAsFolders;
            ExtractHiddenViews = extractHiddenViews;
            ExtractPrivateViews = extractPrivateViews;
            ExtractAsDocument = extractAsDocument;
            ExtractAsDataItem = extractDataItem;
            ExtractAsInfoPathDocument = extractAsInfoPathDocument;
            ExtractDocsWithoutForm = extractDocsWithoutForm;
            ExtractFieldHiddenByFormula = extractFieldHiddenByFormula;
            ExtractAttachmentProperties = extractAttachmentProperties;
            ShowSystemProperties = showSystemProperties;
            ExtractParentDocument = extractParentDocument;
            ExtractParentDocumentProperties = extractParentDocumentProperties;
            ExtractOneFieldAsDocument = exportOneFieldAsDocument;
            ShowRTFSystemProperties = showRTFSystemProperties;
            SelectedRTFFieldToExtract = selectedRTFFieldToExport;
            ExtractEachFieldAsDocument = exportEachFieldAsDocument;
            DestinationFileType = destinationFileType;			
            // The dictionaries are stored by reference, not copied, so later changes made by the
            // caller show up in these options.
            FormFieldNameEntries = formFieldNameEntries;
            IsAllFormsSelected = isAllFormsSelected;
            EnableDocLinkRedirection = enableDocLinkRedirection;
            DocLinkRedirectorServerName = docLinkRedirectorServerName;
            ComputedFieldExportType = computedFieldExportType;
            HideIfFieldExportType = hideIfFieldExportType;
            DefaultWidth = defaultWidth;
            RTFDefaultWidth = rtfFDefaultWidth;
            RTFDefaultHeight = rtfDefaultHeight;
            SupportVersioning = supportVersioning;
            MaxVersions = maxVersions;
            ExportHTMLPassThrough = extractHTMLPassThrough;
            SelectHideFormFlag = selectHideFormFlag;
            CertifiedServers = certifiedServers;
            CertifiedServers = certifiedServers;
            ServerTimeZone = serverTimeZone;
        }

        //security requirement - change this method to this one in all our exporters
        //we don't save the current password in commandFile
        public string GetPasswordFreeCustomOptions()
        {
            return Utils.SerializeToXml(this);
        }

        /// <summary>
        /// Returns this same instance with nothing encrypted or decrypted. Changes made through the
        /// result change these options.
        /// </summary>
        public object GetPasswordEncryptedCustomOptions()
        {
            return this;
        }

        public object GetPasswordDecryptedCustomOptions()
        {
            return this;
        }

        [XmlIgnore]
        public NotesDatabase NotesDb
        {
            get { return _notesDb; }
            set { _notesDb = value; }
        }

        public string NotesDBFullName { get; set; }


        public SerializableDictionary<string, string> FormFieldNameEntries { get; set; }
        public bool IsAllFormsSelected { get; set; }
        
        /// <summary>
        /// The attachment, parent, per-field and RTF system-property flags keep their own stored
        /// value but read as true only while ExtractAsDocument is true. Turning ExtractAsDocument
        /// back on restores what was set. XML serialization goes through the getters, so saving
        /// while ExtractAsDocument is false writes these flags as false and the stored choice is
        /// lost.
        /// </summary>
        bool _extractAttachmentsAsSeparateFile;
        public bool ExtractAttachmentsAsSeparateFile
        {
            get { return _extractAsDocument && _extractAttachmentsAsSeparateFile; }
            set { _extractAttachmentsAsSeparateFile = value; }
        }

        public bool ExtractViewsAsFolders { get; set; }
        public bool ExtractHiddenViews { get; set; }
        public bool ExtractPrivateViews { get; set; }

        bool _extractAsDocument;
        public bool ExtractAsDocument
        {
            get { return _extractAsDocument; }
            set { _extractAsDocument = value; }
        }

        public bool ExtractAsDataItem { get; set; }
        public bool ExtractAsInfoPathDocument { get; set; }
        public bool ExtractDocsWithoutForm { get; set; }
        public bool ExtractFieldHiddenByFormula { get; set; }

        bool _extractAttachmentProperties;
        public bool ExtractAttachmentProperties
        {
            get { return _extractAsDocument && _extractAttachmentProperties; }
            set { _extractAttachmentProperties = value; }
        }


        public bool ShowSystemProperties { get; set; }

        bool _extractParentDocument;
        public bool ExtractParentDocument
        {
            get { return _extractAsDocument && _extractParentDocument; }
            set { _extractParentDocument = value; }
        }

        bool _extractParentDocumentProperties;
        public bool ExtractParentDocumentProperties
        {
            get { return _extractAsDocument && _extractParentDocumentProperties; }
            set { _extractParentDocumentProperties = value; }
        }

        bool _extractOneFieldAsDocument;
        public bool ExtractOneFieldAsDocument
        {
            get { return _extractAsDocument && _extractOneFieldAsDocument; }
            set { _extractOneFieldAsDocument = value; }
        }

        bool _extractEachFieldAsDocument;
        public bool ExtractEachFieldAsDocument
        {
            get { return _extractAsDocument && _extractEachFieldAsDocument; }
            set { _extractEachFieldAsDocument = value; }
        }

        public string SelectedRTFFieldToExtract { get; set; }
		public OutputFileType DestinationFileType { get; set; }

        /// <summary>
        /// The backing field name differs from the property, but both hold the RTF
        /// system-properties option, gated like the flags above.
        /// </summary>
        bool _extractRTFSystemProperties;
        public bool ShowRTFSystemProperties
        {
            get { return _extractAsDocument && _extractRTFSystemProperties; }
            set { _extractRTFSystemProperties = value; }
        }

        //Used to access server name after the worker thread had finished working
        public string ServerName { get; set; }
        public bool EnableDocLinkRedirection { get; set; }
        public string DocLinkRedirectorServerName { get; set; }

        public FieldExportType ComputedFieldExportType { get; set; }
        public FieldExportType HideIfFieldExportType { get; set; }

        /// <summary>
        /// Sizes and MaxVersions are kept as text exactly as given; nothing here parses or checks
        /// them.
        /// </summary>
        public string DefaultWidth { get; set; }
        public string RTFDefaultWidth { get; set; }
        public string RTFDefaultHeight { get; set; }
        public bool SupportVersioning { get; set; }

        public string MaxVersions { get; set; }

        public bool ExportHTMLPassThrough { get; set; }

        public bool SelectHideFormFlag { get; set; }

        public SerializableDictionary<string, string> CertifiedServers { get; set; }

        public string ServerTimeZone { get; set; }
    }



    /// <summary>
    /// Orders Notes documents by their "modified" label, so an ascending sort puts the oldest
    /// first.
    /// </summary>
    class VersionComparer : System.Collections.Generic.IComparer<NotesDocument>
    {
        bool _isPVBR;
        public VersionComparer(bool isPVBR)
        {
            _isPVBR = isPVBR;
        }

        /// <summary>
        /// Compares two Notes documents by their modification date
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public int Compare(NotesDocument x, NotesDocument y)
        {
            try
            {
                DateTime dateTimeX;
                DateTime dateTimeY;

                // The label is parsed with the current culture's date format. A value
                // DateTime.Parse rejects throws, and the catch below only rethrows it.
                dateTimeX = DateTime.Parse(x.LabelsToData["modified"].ToString());
                dateTimeY = DateTime.Parse(y.LabelsToData["modified"].ToString());

                // Equal times return 0, and List.Sort is not stable, so documents modified at the
                // same instant have no defined order between them.
                if (dateTimeX == dateTimeY)
                    return 0;
                else if (dateTimeX > dateTimeY)
                    return 1;	
                else
                    return -1;

            }
            catch
            {
                throw;
            }
        }
    }

}
