using System;
using System.Xml;
using Talnelio.Common.Collection;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmNotesExporter.EcmItems;


namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// Implements the ICustomOptionsParser interface
    /// </summary>
    public class CustomOptionsParser : ICustomOptionsParser
    {
        /// <summary>
        /// Gets the custom options.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <returns></returns>
        public object GetCustomOptions(XmlNode node)
        {
            // Each option is read from an attribute of the same name first, then from a child
            // element. When both are missing, the default given here applies.
            CustomOptions customOptions = new CustomOptions();

            customOptions.NotesDBFullName = GetStringValue(node, "NotesDBFullName", null);
            customOptions.ExtractAttachmentsAsSeparateFile = GetBoolValue(node, "ExtractAttachmentsAsSeparateFile", false);
            customOptions.ExtractViewsAsFolders = GetBoolValue(node, "ExtractViewsAsFolders", false);
            customOptions.ExtractHiddenViews = GetBoolValue(node, "ExtractHiddenViews", false);
            customOptions.ExtractPrivateViews = GetBoolValue(node, "ExtractPrivateViews", false);
            // Only ExtractAsDocument, ExtractDocsWithoutForm and IsAllFormsSelected default to
            // true. Every other flag defaults to false.
            customOptions.ExtractAsDocument = GetBoolValue(node, "ExtractAsDocument", true);
            customOptions.ExtractAsDataItem = GetBoolValue(node, "ExtractAsDataItem", false);
            customOptions.ExtractAsInfoPathDocument = GetBoolValue(node, "ExtractAsInfoPathDocument", false);
            customOptions.ExtractDocsWithoutForm = GetBoolValue(node, "ExtractDocsWithoutForm", true);
            customOptions.ExtractFieldHiddenByFormula = GetBoolValue(node, "ExtractFieldHiddenByFormula", false);
            customOptions.ExtractAttachmentProperties = GetBoolValue(node, "ExtractAttachmentProperties", false);
            customOptions.ShowSystemProperties = GetBoolValue(node, "ShowSystemProperties", false);
            customOptions.ExtractParentDocument = GetBoolValue(node, "ExtractParentDocument", false);
            customOptions.ExtractParentDocumentProperties = GetBoolValue(node, "ExtractParentDocumentProperties", false);
            customOptions.ExtractOneFieldAsDocument = GetBoolValue(node, "ExtractOneFieldAsDocument", false);
            customOptions.ExtractEachFieldAsDocument = GetBoolValue(node, "ExtractEachFieldAsDocument", false);
            customOptions.SelectedRTFFieldToExtract = GetStringValue(node, "SelectedRTFFieldToExtract", null);
            customOptions.EnableDocLinkRedirection = GetBoolValue(node, "EnableDocLinkRedirection", false);
            customOptions.DocLinkRedirectorServerName = GetStringValue(node, "DocLinkRedirectorServerName", null);
            customOptions.IsAllFormsSelected = GetBoolValue(node, "IsAllFormsSelected", true);
            customOptions.ServerName = GetStringValue(node, "ServerName", null);
            // The value never comes back null here, and ToUpper makes the match case-insensitive.
            // Only DOCX and DOC are accepted; HTML, RTF or anything else becomes DOCX.
            switch (GetStringValue(node, "DestinationFileType", "DOCX").ToUpper())
            {
                case "DOCX":
                    customOptions.DestinationFileType = OutputFileType.DOCX;
                    break;
                case "DOC":
                    customOptions.DestinationFileType = OutputFileType.DOC;
                    break;
                default:
                    customOptions.DestinationFileType = OutputFileType.DOCX;
                    break;
            }

            customOptions.ShowRTFSystemProperties = GetBoolValue(node, "ShowRTFSystemProperties", false);
            customOptions.FormFieldNameEntries = GetFormFieldNameEntries(node, "FormFieldNameEntries", null);
            customOptions.SupportVersioning = GetBoolValue(node, "SupportVersioning", false);
            // MaxVersions is kept as text. The default "0" is not parsed here.
            customOptions.MaxVersions = GetStringValue(node, "MaxVersions", "0");
            customOptions.ExportHTMLPassThrough = GetBoolValue(node, "ExportHTMLPassThrough", false);
            customOptions.SelectHideFormFlag = GetBoolValue(node, "SelectHideFormFlag", false);
            customOptions.CertifiedServers = GetFormFieldNameEntries(node, "CertifiedServers", null);
            customOptions.ServerTimeZone = GetStringValue(node, "ServerTimeZone", null);
            // Names are compared upper-cased, so "exportAsHidden" matches. Unknown values become
            // DoNotExport.
            switch (GetStringValue(node, "ComputedFieldExportType", "DoNotExport").ToUpper())
            {
                case "DONOTEXPORT":
                    customOptions.ComputedFieldExportType = FieldExportType.DoNotExport;
                    break;
                case "EXPORTFORMULAINSCREENTIP":
                    customOptions.ComputedFieldExportType = FieldExportType.ExportFormulaInScreenTip;
                    break;
                case "EXPORTASHIDDEN":
                    customOptions.ComputedFieldExportType = FieldExportType.ExportAsHidden;
                    break;
                default:
                    customOptions.ComputedFieldExportType = FieldExportType.DoNotExport;
                    break;
            }
            switch (GetStringValue(node, "HideIfFieldExportType", "DoNotExport").ToUpper())
            {
                case "DONOTEXPORT":
                    customOptions.HideIfFieldExportType = FieldExportType.DoNotExport;
                    break;
                case "EXPORTFORMULAINSCREENTIP":
                    customOptions.HideIfFieldExportType = FieldExportType.ExportFormulaInScreenTip;
                    break;
                case "EXPORTASHIDDEN":
                    customOptions.HideIfFieldExportType = FieldExportType.ExportAsHidden;
                    break;
                default:
                    customOptions.HideIfFieldExportType = FieldExportType.DoNotExport;
                    break;
            }
            // These defaults are the text form of CDFIELDDEFAULTWIDTH, RICHTEXTBOXWIDTH and
            // RICHTEXTBOXHEIGHT in CommonDefinitions.
            customOptions.DefaultWidth = GetStringValue(node, "DefaultWidth", "1");
            customOptions.RTFDefaultWidth = GetStringValue(node, "RTFDefaultWidth", "6.7812");
            customOptions.RTFDefaultHeight = GetStringValue(node, "RTFDefaultHeight", "1.0417");

            return customOptions;
        }

        /// <summary>
        /// Gets the form field name entries.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="name">The name.</param>
        /// <param name="defaultVal">The default val.</param>
        /// <returns></returns>
        private static SerializableDictionary<string, string> GetFormFieldNameEntries(XmlNode node, string name, SerializableDictionary<string, string> defaultVal)
        {
            // The name is used as a relative XPath, so only a direct child element of that name is
            // found. When it is missing the result is null.
            XmlNode formFieldNameEntries = node.SelectSingleNode(name);

            if (formFieldNameEntries == null)
            {
                return null;
            }

            var formFieldNames = new SerializableDictionary<string, string>();

            // An entry is used only when it has exactly two child nodes. Its key is key/first
            // child/first child text and its value is value/first child/first child text.
            // Whitespace nodes count toward the two, so an indented entry is skipped. When keys
            // repeat, the last one wins.
            foreach (XmlNode entryNode in formFieldNameEntries.ChildNodes)
            {
                if (entryNode.ChildNodes.Count == 2)
                {
                    XmlNode key = entryNode["key"];
                    XmlElement value = entryNode["value"];
                    XmlNode keySource = key.ChildNodes[0];
                    XmlNode valueDest = value.ChildNodes[0];
                    formFieldNames[keySource.ChildNodes[0].InnerText] = valueDest.ChildNodes[0].InnerText;
                }
            }
            // Any child at all, even one skipped above, gives back the dictionary, which may then
            // be empty. Only an element with no children gives defaultVal.
            if (formFieldNameEntries.ChildNodes.Count > 0)
            {
                return formFieldNames;
            }
            return defaultVal;
        }

        /// <summary>
        /// Gets the string value.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="name">The name.</param>
        /// <param name="defaultVal">The default val.</param>
        /// <returns></returns>
        private static string GetStringValue(XmlNode node, string name, string defaultVal)
        {
            // The attribute takes priority. An empty attribute returns "" and does not fall back
            // to the element or to the default.
            XmlAttribute attribute = node.Attributes[name];

            if (attribute != null)
            {
                return attribute.Value;
            }

            XmlNode innerNode = node.SelectSingleNode(name);

            if (innerNode != null)
            {
                return innerNode.InnerText;
            }

            return defaultVal;
        }

        /// <summary>
        /// Gets the bool value.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="name">The name.</param>
        /// <param name="defaultVal">if set to <c>true</c> [default val].</param>
        /// <returns></returns>
        private static bool GetBoolValue(XmlNode node, string name, bool defaultVal)
        {
            // An empty attribute falls through to the child element. A non-empty attribute that
            // fails to parse returns the default without looking at the element. TryParse ignores
            // case and surrounding whitespace, so " True " reads as true.
            XmlAttribute attribute = node.Attributes[name];

            if (attribute != null)
            {
                string attributeVal = attribute.Value;

                if (!string.IsNullOrEmpty(attributeVal))
                {
                    bool res;
                    if (Boolean.TryParse(attributeVal, out res))
                    {
                        return res;
                    }

                    return defaultVal;
                }
            }

            XmlNode innerNode = node.SelectSingleNode(name);

            if (innerNode != null)
            {
                bool res;
                if (Boolean.TryParse(innerNode.InnerText, out res))
                {
                    return res;
                }

                return defaultVal;
            }
            return defaultVal;
        }
    }

    /// <summary>
    /// Represents infopath advanced options
    /// </summary>
    public class InfoPathAdvancedOptions
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InfoPathAdvancedOptions"/> class.
        /// </summary>
        /// <param name="computedFieldExportType">Type of the computed field export.</param>
        /// <param name="hideIfFieldExportType">Type of the hide if field export.</param>
        /// <param name="defaultWidth">Width of the default.</param>
        /// <param name="rtfDefaultWidth">Width of the RTF default.</param>
        /// <param name="rtfDefaultHeight">Height of the RTF default.</param>
        public InfoPathAdvancedOptions(FieldExportType computedFieldExportType, FieldExportType hideIfFieldExportType, string defaultWidth, string rtfDefaultWidth, string rtfDefaultHeight)
        {
            // The values are stored as given. Widths and heights stay as text and are not checked
            // here.
            ComputedFieldExportType = computedFieldExportType;
            HideIfFieldExportType = hideIfFieldExportType;
            DefaultWidth = defaultWidth;
            RTFDefaultWidth = rtfDefaultWidth;
            RTFDefaultHeight = rtfDefaultHeight;
        }

        /// <summary>
        /// Gets or sets the type of the hide if field export.
        /// </summary>
        /// <value>
        /// The type of the hide if field export.
        /// </value>
        public FieldExportType HideIfFieldExportType { get; set; }

        /// <summary>
        /// Gets or sets the type of the computed field export.
        /// </summary>
        /// <value>
        /// The type of the computed field export.
        /// </value>
        public FieldExportType ComputedFieldExportType { get; set; }

        /// <summary>
        /// Gets or sets the default width.
        /// </summary>
        /// <value>
        /// The default width.
        /// </value>
        public string DefaultWidth { get; set; }


        /// <summary>
        /// Gets or sets the width of the RTF default.
        /// </summary>
        /// <value>
        /// The width of the RTF default.
        /// </value>
        public string RTFDefaultWidth { get; set; }


        /// <summary>
        /// Gets or sets the height of the RTF default.
        /// </summary>
        /// <value>
        /// The height of the RTF default.
        /// </value>
        public string RTFDefaultHeight { get; set; }

    }

}
