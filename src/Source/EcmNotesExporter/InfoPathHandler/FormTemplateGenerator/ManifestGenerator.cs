/*
 * Writes an InfoPath solution definition, rooted at xsf:xDocumentClass, for one form template to a
 * file. Generate first stores an XPath on every field. It then builds the whole element tree in
 * memory through a chain of Build methods, each returning FieldElement nodes, and finally passes
 * the root to the writer through CreateNodes and CloseNode. The template's flags decide which
 * parts appear: a people-picker field changes versions and namespaces and adds a package file,
 * permissions and a second schema, while rich-text, button, repeating and attachment fields add
 * their own editing entries and menus. Many literals and names are shared between builders (View
 * 1, view1.xsl, myschema.xsd, template.xml, field and group names), so changing one means changing
 * its partners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;

namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler.FormTemplateGenerator
{
    /// <summary>
    /// IPFields, RootElementName, MyXSDSchemaUri and FormTemplateName are inherited from
    /// XmlEngineBase. The base receives a new List built from the template's field dictionary
    /// values, so field order follows that dictionary's enumeration, and the List holds references
    /// to the same field objects rather than copies.
    /// </summary>
    internal class ManifestGenerator : XmlEngineBase, IInfoPathDocGenerator
    {
        /// <summary>
        /// Supplies the people-picker flag, the design picture names, and the FormName and FormID
        /// used while building and logging.
        /// </summary>
        private readonly InfoPathFormTemplate _infoPathFormTemplate;
        /// <summary>
        /// Optional; when it is null or empty the root element gets no publishUrl attribute.
        /// </summary>
        private readonly String _publishUrl;

        /// <summary>
        /// A null template throws a NullReferenceException while the base arguments are evaluated,
        /// before either field here is assigned.
        /// </summary>
        public ManifestGenerator(InfoPathFormTemplate formTemplate, String publishUrl)
            : base("ManifestGenerator", "myFields", new List<InfoPathField>(formTemplate.InfoPathFields.Values), formTemplate.FormName, formTemplate.SupportAttachment)
        {
            _infoPathFormTemplate = formTemplate;
            _publishUrl = publishUrl;
        }

        /// <summary>
        /// Returns true once the file has been written, and false when anything outside the
        /// per-field XPath step throws; failures are only logged at Debug level and never rethrown.
        /// The XPath step must run first because BuildXmlToEdit copies field.XPath into each
        /// xmlToEdit item.
        /// </summary>
        public bool Generate(String path, string filename)
        {
            try
            {
                foreach (var infoPathField in IPFields)
                {
                    // Each field has its own try, so a field that throws is logged and keeps
                    // whatever XPath it already had, while the remaining fields still get their
                    // paths.
                    try
                    {
                        // Attachment fields sit inside their repeating section. With root
                        // myFields, GroupSchemaName g1, RptSectionName s1 and name file1, the path
                        // is /my:myFields/my:g1/my:s1/my:file1, which is the grouping item path
                        // from BuildXmlToEditGrouping plus the field name.
                        if (infoPathField.IPFieldType == InfoPathFieldType.Attachment)
                        {
                            infoPathField.XPath = String.Format("/my:{0}/my:{1}/my:{2}/my:{3}",
                                                                    RootElementName,
                                                                    infoPathField.Group.GroupSchemaName,
                                                                    infoPathField.Group.RptSectionName,
                                                                    infoPathField.Name);
                        }
                        else
                        {
                            // Every other field sits directly under the root, for example
                            // /my:myFields/my:notes for a field named notes, even when the field
                            // repeats.
                            infoPathField.XPath = "/my:" + RootElementName + "/my:" + infoPathField.Name;
                        }
                    }
                    catch (Exception)
                    {
                        Log.WriteLine(LogLevel.Debug, typeof (ManifestGenerator),"Failed to add the field xpath for field name {0} field Type {1} ",
                                            infoPathField.Name,infoPathField.Type.ToString());
                    }
                    
                }

                // Output is indented with tabs and encoded as UTF-8, matching the encoding text
                // written by CreateProcessingInstructions.
                var settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "\t";
                settings.Encoding = Encoding.UTF8;
                // Path.Combine joins the directory and the file name; an invalid path or an
                // unwritable file throws here, and the outer catch turns that into a false return.
                using (var writer = new NoteXmlWriter(Path.Combine(path, filename), settings))
                {
                    CreateRootNode(writer);
                    if (writer != null)
                        writer.Flush();
                    if (writer != null)
                        writer.Close();
                }
            }
            catch (Exception)
            {
                // The log identifies the form by the template's FormName and FormID, not by the
                // output path.
                Log.WriteLine(LogLevel.Debug, typeof (ManifestGenerator), "Failed to generate manifest for form Name '{0}' form Id '{1}' ",
                                    _infoPathFormTemplate.FormName, _infoPathFormTemplate.FormID);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Read by BuildxDocumentElement to decide whether the publishUrl attribute is written.
        /// </summary>
        public string PublisherUrl
        {
            get { return _publishUrl; }
        }

        private static void CreateProcessingInstructions(NoteXmlWriter writer)
        {
            // The declaration is written as a processing instruction named xml, so its text is
            // supplied literally here instead of being derived from the writer settings.
            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\"");
        }
        private void CreateRootNode(NoteXmlWriter writer)
        {
            // Order matters: the declaration goes first, then the full tree is built and written,
            // then CloseNode finishes the output.
            CreateProcessingInstructions(writer);
            FieldElement root = BuildxDocumentElement();
            CreateNodes(writer, root);
            CloseNode(writer);
        }
        /// <summary>
        /// Builds the root element with its version and namespace attributes and all child
        /// sections. The people-picker flag is checked twice: once for attributes and once for the
        /// permissions child.
        /// </summary>
        public FieldElement BuildxDocumentElement()
        {
            var xDocumentClass = new FieldElement("xDocumentClass", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");

            xDocumentClass.Attributes.Add("trustSetting", "automatic");
            // A null or empty PublisherUrl is skipped rather than written as an empty attribute.
            if (!String.IsNullOrEmpty(PublisherUrl))
            {
                xDocumentClass.Attributes.Add("publishUrl", PublisherUrl);
            }
            if (_infoPathFormTemplate.HasPeoplePickerControlField)
            {
                xDocumentClass.Attributes.Add("solutionVersion", "1.0.0.2");
                xDocumentClass.Attributes.Add("productVersion", "14.0.0");
                xDocumentClass.Attributes.Add("xmlns", "pc", null, "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                xDocumentClass.Attributes.Add("solutionFormatVersion", "3.0.0.0");
                xDocumentClass.Attributes.Add("xmlns", "xdServerInfo", null, "http://schemas.microsoft.com/office/infopath/2009/xslt/ServerInfo");
            }
            else
            {
                // Without a people picker the older version set is written and no pc or
                // xdServerInfo prefix is declared.
                xDocumentClass.Attributes.Add("solutionVersion", "1.0.0.1");
                xDocumentClass.Attributes.Add("productVersion", "12.0.0");
                xDocumentClass.Attributes.Add("solutionFormatVersion", "2.0.0.0");
            }
            // For a FormTemplateName of Expenses this yields
            // urn:schemas-microsoft-com:office:infopath:Expenses:-myXSD; the template name is
            // concatenated as given, without escaping.
            xDocumentClass.Attributes.Add("name",
                                          "urn:schemas-microsoft-com:office:infopath:" + FormTemplateName + ":-" +
                                          "myXSD");
            xDocumentClass.Attributes.Add("xmlns", "xsf", null, "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            xDocumentClass.Attributes.Add("xmlns", "xsf2", null, "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions");
            xDocumentClass.Attributes.Add("xmlns", "msxsl", null, "urn:schemas-microsoft-com:xslt");
            xDocumentClass.Attributes.Add("xmlns", "xd", null, "http://schemas.microsoft.com/office/infopath/2003");
            xDocumentClass.Attributes.Add("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            xDocumentClass.Attributes.Add("xmlns", "xdUtil", null, "http://schemas.microsoft.com/office/infopath/2003/xslt/Util");
            xDocumentClass.Attributes.Add("xmlns", "xdXDocument", null, "http://schemas.microsoft.com/office/infopath/2003/xslt/xDocument");
            xDocumentClass.Attributes.Add("xmlns", "xdMath", null, "http://schemas.microsoft.com/office/infopath/2003/xslt/Math");
            xDocumentClass.Attributes.Add("xmlns", "xdDate", null, "http://schemas.microsoft.com/office/infopath/2003/xslt/Date");
            xDocumentClass.Attributes.Add("xmlns", "xdExtension", null, "http://schemas.microsoft.com/office/infopath/2003/xslt/extension");
            xDocumentClass.Attributes.Add("xmlns", "xdEnvironment", null, "http://schemas.microsoft.com/office/infopath/2006/xslt/environment");
            xDocumentClass.Attributes.Add("xmlns", "xdUser", null, "http://schemas.microsoft.com/office/infopath/2006/xslt/User");
            // The my prefix is bound to MyXSDSchemaUri. The same URI is written as the schema
            // file's namespace property, the fullyEditableNamespace, and the root documentSchema
            // location, and it is used for the fragment elements in BuildMyGroup.
            xDocumentClass.Attributes.Add("xmlns", "my", null, MyXSDSchemaUri);
            xDocumentClass.Attributes.Add("xmlns", "xhtml", null, "http://www.w3.org/1999/xhtml");

            // Children are appended in this sequence, which is the order written to the file:
            // package, importParameters, documentVersionUpgrade, extensions, views, optional
            // permissions, applicationParameters, documentSchemas, fileNew.
            xDocumentClass.AddChild(BuildPackage());
            xDocumentClass.AddChild(BuildImportParameters());
            xDocumentClass.AddChild(BuildDocumentVersionUpgrade());
            xDocumentClass.AddChild(BuildExtesions());
            xDocumentClass.AddChild(BuildViews());

            if (_infoPathFormTemplate.HasPeoplePickerControlField)
            {
                xDocumentClass.AddChild(BuildPermissions());
            }

            xDocumentClass.AddChild(BuildApplicationParameters());

            xDocumentClass.AddChild(BuildDocumentSchemas());
            xDocumentClass.AddChild(BuildFileNew());

            return xDocumentClass;
        }

        /// <summary>
        /// Wraps a single files element that holds every file entry from BuildAllFile, in the order
        /// that method returns them.
        /// </summary>
        public FieldElement BuildPackage()
        {
            var package = new FieldElement("package", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            FieldElement files = BuildFiles();
            package.AddChild(files);
            foreach (FieldElement element in BuildAllFile())
            {
                files.AddChild(element);
            }
            return package;
        }
        public FieldElement BuildFiles()
        {
            return new FieldElement("files", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
        }
        /// <summary>
        /// Lists the package files in order: myschema.xsd, template.xml (the only entry without
        /// fileProperties), sampledata.xml, view1.xsl, BuiltInActiveXControls.xsd only when a
        /// people-picker field exists, then one entry per design picture. A form with a people
        /// picker and two pictures yields 4 + 1 + 2 = 7 entries.
        /// </summary>
        public FieldElement[] BuildAllFile()
        {
            var tmpFileElements = new List<FieldElement>(0);
            FieldElement fileElement = BuildMySchemaFile();
            fileElement.AddChild(BuildMySchemaFileProperties());
            tmpFileElements.Add(fileElement);

            FieldElement templateFile = BuildTemplateFile();
            tmpFileElements.Add(templateFile);

            FieldElement sampleDataFile = BuildSampleDataFile();
            sampleDataFile.AddChild(BuildSampleDataFileProperties());
            tmpFileElements.Add(sampleDataFile);

            FieldElement viewFile = BuildViewFile();
            viewFile.AddChild(BuildViewFileProperties());
            tmpFileElements.Add(viewFile);

            // Uses the same flag as the pc namespace and the second documentSchema, so the file,
            // its namespace and its schema reference appear together or not at all.
            if (_infoPathFormTemplate.HasPeoplePickerControlField)
            {
                FieldElement activeXFile = BuildActiveXControlFile();
                activeXFile.AddChild(BuildActiveXControlFileProperties());
                tmpFileElements.Add(activeXFile);
            }
            //images
            foreach (String picture in _infoPathFormTemplate.DesignPictures)
            {
                // Each picture name is written unchanged as the file name; duplicate names in
                // DesignPictures produce duplicate file entries.
                FieldElement imageFile = BuildImageFile(picture);
                imageFile.AddChild(BuildImageFileProperties());
                tmpFileElements.Add(imageFile);
            }

            //rest add them in the files
            return tmpFileElements.ToArray();
        }
        /// <summary>
        /// The name must match the myschema.xsd written in the root documentSchema location.
        /// </summary>
        public FieldElement BuildMySchemaFile()
        {
            FieldElement file = BuildFile();
            file.Attributes.Add("name", "myschema.xsd");
            return file;
        }
        /// <summary>
        /// template.xml is the file that the initialXmlDocument under fileNew points to.
        /// </summary>
        public FieldElement BuildTemplateFile()
        {
            FieldElement file = BuildFile();
            file.Attributes.Add("name", "template.xml");
            return file;
        }
        public FieldElement BuildSampleDataFile()
        {
            FieldElement file = BuildFile();
            file.Attributes.Add("name", "sampledata.xml");
            return file;
        }
        /// <summary>
        /// view1.xsl is the transform named by mainpane and by lastOpenView.
        /// </summary>
        public FieldElement BuildViewFile()
        {
            FieldElement file = BuildFile();
            file.Attributes.Add("name", "view1.xsl");
            return file;
        }
        /// <summary>
        /// Only called for people-picker forms; its name matches the second documentSchema
        /// location.
        /// </summary>
        public FieldElement BuildActiveXControlFile()
        {
            FieldElement file = BuildFile();
            file.Attributes.Add("name", "BuiltInActiveXControls.xsd");
            return file;
        }

        public FieldElement BuildImageFile(String fileName)
        {
            FieldElement file = BuildFile();
            file.Attributes.Add("name", fileName);
            return file;
        }

        /// <summary>
        /// Returns a bare xsf:file element; every caller then adds its name attribute.
        /// </summary>
        public FieldElement BuildFile()
        {
            return new FieldElement("file", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
        }
        public FieldElement BuildMySchemaFileProperties()
        {
            var fileProperties = new FieldElement("fileProperties", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            foreach (FieldElement fileElement in BuildMySchemaFileProperty())
            {
                fileProperties.AddChild(fileElement);
            }
            return fileProperties;
        }
        /// <summary>
        /// Returns exactly four properties. The namespace value is MyXSDSchemaUri, and rootElement
        /// is the same RootElementName that opens every XPath built in Generate and in the grouping
        /// entries.
        /// </summary>
        public FieldElement[] BuildMySchemaFileProperty()
        {
            var properties = new FieldElement[4];
            var namespce = new FieldElement("property", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            namespce.Attributes.Add("name", "namespace");
            namespce.Attributes.Add("type", "string");
            namespce.Attributes.Add("value", MyXSDSchemaUri);
            properties[0] = namespce;

            var editAbility = new FieldElement("property", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            editAbility.Attributes.Add("name", "editability");
            editAbility.Attributes.Add("type", "string");
            editAbility.Attributes.Add("value", "full");
            properties[1] = editAbility;

            var rootElement = new FieldElement("property", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            rootElement.Attributes.Add("name", "rootElement");
            rootElement.Attributes.Add("type", "string");
            rootElement.Attributes.Add("value", RootElementName);
            properties[2] = rootElement;

            var useOnDemandAlgorithm = new FieldElement("property", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            useOnDemandAlgorithm.Attributes.Add("name", "useOnDemandAlgorithm");
            useOnDemandAlgorithm.Attributes.Add("type", "string");
            useOnDemandAlgorithm.Attributes.Add("value", "yes");
            properties[3] = useOnDemandAlgorithm;
            return properties;
        }
        public FieldElement BuildSampleDataFileProperties()
        {
            var fileProperties = new FieldElement("fileProperties", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            foreach (FieldElement fileElement in BuildSampleDataFileProperty())
            {
                fileProperties.AddChild(fileElement);
            }
            return fileProperties;
        }

        /// <summary>
        /// A single property marks the file as sample data.
        /// </summary>
        public FieldElement[] BuildSampleDataFileProperty()
        {
            var properties = new FieldElement[1];
            var fileType = new FieldElement("property", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            fileType.Attributes.Add("name", "fileType");
            fileType.Attributes.Add("type", "string");
            fileType.Attributes.Add("value", "sampleData");
            properties[0] = fileType;
            return properties;
        }
        public FieldElement BuildTemplateFileProperty()
        {
            return new FieldElement("fileProperties", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
        }
        public FieldElement BuildViewFileProperties()
        {
            var fileProperties = new FieldElement("fileProperties", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            foreach (FieldElement fileElement in BuildViewProperty())
            {
                fileProperties.AddChild(fileElement);
            }
            return fileProperties;
        }

        public FieldElement BuildActiveXControlFileProperties()
        {
            var fileProperties = new FieldElement("fileProperties", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            foreach (FieldElement fileElement in BuildActiveXProperty())
            {
                fileProperties.AddChild(fileElement);
            }
            return fileProperties;
        }
        /// <summary>
        /// Returns three properties whose values are fixed literals, independent of the template.
        /// </summary>
        public FieldElement[] BuildViewProperty()
        {
            var properties = new FieldElement[3];
            var property = new FieldElement("property", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            property.Attributes.Add("name", "lang");
            property.Attributes.Add("type", "string");
            property.Attributes.Add("value", "1033");
            properties[0] = property;

            var xmlToEditName = new FieldElement("property", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            xmlToEditName.Attributes.Add("name", "xmlToEditName");
            xmlToEditName.Attributes.Add("type", "string");
            xmlToEditName.Attributes.Add("value", "11");
            properties[1] = xmlToEditName;

            var componentId = new FieldElement("property", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            componentId.Attributes.Add("name", "componentId");
            componentId.Attributes.Add("type", "string");
            componentId.Attributes.Add("value", "10");
            properties[2] = componentId;
            return properties;
        }
        /// <summary>
        /// Marks the ActiveX schema with editability none, unlike the full editability given to
        /// myschema.xsd; its namespace literal repeats the pc namespace declared on the root.
        /// </summary>
        public FieldElement[] BuildActiveXProperty()
        {
            var properties = new FieldElement[2];
            var nameSpace = new FieldElement("property", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            nameSpace.Attributes.Add("name", "namespace");
            nameSpace.Attributes.Add("type", "string");
            nameSpace.Attributes.Add("value", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
            properties[0] = nameSpace;

            var editAbility = new FieldElement("property", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            editAbility.Attributes.Add("name", "editability");
            editAbility.Attributes.Add("type", "string");
            editAbility.Attributes.Add("value", "none");
            properties[1] = editAbility;
            return properties;
        }
        public FieldElement BuildImageFileProperties()
        {
            var fileProperties = new FieldElement("fileProperties", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            foreach (FieldElement fileElement in BuildImageProperty())
            {
                fileProperties.AddChild(fileElement);
            }
            return fileProperties;
        }
        /// <summary>
        /// Every design picture gets the same single property, fileType viewComponent.
        /// </summary>
        public FieldElement[] BuildImageProperty()
        {
            var properties = new FieldElement[1];
            var fileType = new FieldElement("property", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            fileType.Attributes.Add("name", "fileType");
            fileType.Attributes.Add("type", "string");
            fileType.Attributes.Add("value", "viewComponent");
            properties[0] = fileType;
            return properties;
        }
        /// <summary>
        /// Holds exactly one extension, whose content is the xsf2 solutionDefinition.
        /// </summary>
        private FieldElement BuildExtesions()
        {
            var extensions = new FieldElement("extensions", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            extensions.AddChild(BuildExtension());
            return extensions;
        }

        private FieldElement BuildExtension()
        {
            var extension = new FieldElement("extension", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"name","SolutionDefinitionExtensions"}
                }
            };
            extension.AddChild(BuildSolutionDefinition());
            return extension;
        }
        /// <summary>
        /// Emits importParameters with enabled set to yes and no children.
        /// </summary>
        private static FieldElement BuildImportParameters()
        {
            //we do not need to import any parameters
            return new FieldElement("importParameters", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"enabled","yes"}
                }
            };
        }

        private static FieldElement BuildDocumentVersionUpgrade()
        {
            var documentVersionUpGrade = new FieldElement("documentVersionUpgrade", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            documentVersionUpGrade.AddChild(BuildUseTransform());
            return documentVersionUpGrade;
        }

        /// <summary>
        /// transform is written as an empty string and minVersionToUpgrade as 0.0.0.0.
        /// </summary>
        private static FieldElement BuildUseTransform()
        {

            return new FieldElement("useTransform", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"transform",""},
                    {"minVersionToUpgrade","0.0.0.0"}
                }
            };
        }

        /// <summary>
        /// Children in order: offline, then viewsExtension only when a rich-text field exists, then
        /// server, then solutionPropertiesExtension.
        /// </summary>
        private FieldElement BuildSolutionDefinition()
        {
            var solutionDefinition = new FieldElement("solutionDefinition", "xsf2", "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions");
            solutionDefinition.Attributes.Add("runtimeCompatibility", "client server");
            solutionDefinition.AddChild(BuildOffLineElement());

            if (ContonsRichText())
            {
                solutionDefinition.AddChild(BuildViewsExtension());
            }

            solutionDefinition.AddChild(BuildServer());
            solutionDefinition.AddChild(BuildSolutionPropertiesExtension());

            return solutionDefinition;
        }

        /// <summary>
        /// Stops at the first RichTextBox field. An empty field list gives false, so no
        /// viewsExtension is emitted.
        /// </summary>
        private bool ContonsRichText()
        {
            foreach (InfoPathField infoPathField in IPFields)
            {
                if (infoPathField.IPFieldType == InfoPathFieldType.RichTextBox)
                    return true;
            }
            return false;
        }
        private static FieldElement BuildOffLineElement()
        {
            return new FieldElement("offline", "xsf2", "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions")
            {
                Attributes = 
                {
                  {"openIfQueryFails","yes"},
                  {"cacheQueries","yes"}
                }
            };
        }

        private FieldElement BuildViewsExtension()
        {
            var viewsExtension = new FieldElement("viewsExtension", "xsf2", "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions");
            viewsExtension.AddChild(BuildViewExtension());
            return viewsExtension;
        }

        /// <summary>
        /// The ref value View 1 must match the view name and the views default set in BuildView and
        /// BuildViews.
        /// </summary>
        private FieldElement BuildViewExtension()
        {
            var viewExtension = new FieldElement("viewExtension", "xsf2", "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions");
            viewExtension.Attributes.Add("ref", "View 1");
            viewExtension.Attributes.Add("designMode", "normal");

            foreach (FieldElement fieldElement in BuildXmlToEditExtension())
            {
                viewExtension.AddChild(fieldElement);
            }
            return viewExtension;
        }

        /// <summary>
        /// Adds one xmlToEditExtension per rich-text field, with ref set to field.Name; that is the
        /// same name BuildXmlToEdit gives the field's own xmlToEdit entry. BuildSolutionDefinition
        /// only reaches here when ContonsRichText is true, so the list is never empty on that path.
        /// </summary>
        private List<FieldElement> BuildXmlToEditExtension()
        {
            var tmpList = new List<FieldElement>();
            foreach (InfoPathField field in IPFields)
            {
                if (field.IPFieldType == InfoPathFieldType.RichTextBox)
                {
                    var xmlToEditExtension = new FieldElement("xmlToEditExtension", "xsf2", "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions");
                    xmlToEditExtension.Attributes.Add("ref", field.Name);
                    xmlToEditExtension.Attributes.Add("allowLinkedImages", "yes");
                    xmlToEditExtension.Attributes.Add("excludeEmbeddedImages", "yes");
                    tmpList.Add(xmlToEditExtension);
                }
            }
            return tmpList;
        }

        /// <summary>
        /// Server settings are fixed; formLocale is en-US whatever the template contains.
        /// </summary>
        private static FieldElement BuildServer()
        {
            return new FieldElement("server", "xsf2", "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions")
            {
                Attributes = 
                {
                    {"isPreSubmitPostBackEnabled","no"},
                    {"isMobileEnabled","no"},
                    {"formLocale","en-US"}
                }
            };
        }

        private static FieldElement BuildSolutionPropertiesExtension()
        {
            var solutionPropertiesExtension = new FieldElement("solutionPropertiesExtension", "xsf2", "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions")
            {
                Attributes = 
                {
                    {"branch","contentTypeTemplate"}
                }
            };
            solutionPropertiesExtension.AddChild(BuildContentTypeTemplate());
            return solutionPropertiesExtension;
        }

        /// <summary>
        /// site, path and description are written as empty strings, and name is a fixed literal.
        /// </summary>
        private static FieldElement BuildContentTypeTemplate()
        {

            return new FieldElement("contentTypeTemplate", "xsf2", "http://schemas.microsoft.com/office/infopath/2006/solutionDefinition/extensions")
            {
                Attributes = 
                {
                    {"site",""},
                    {"path",""},
                    {"name","Office"},
                    {"description",""},
                    {"browserEnable","yes"}
                }
            };
        }

        private FieldElement BuildViews()
        {
            var views = new FieldElement("views", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"default","View 1"}
                }
            };
            views.AddChild(BuildView());
            return views;
        }
        /// <summary>
        /// Children in order: editing; the two menu areas, which InitBuildMenuArea returns as null
        /// when no field repeats; mainpane; and unboundControls only when some field is a Button.
        /// </summary>
        private FieldElement BuildView()
        {
            var view = new FieldElement("view", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            view.Attributes.Add("name", "View 1");
            view.Attributes.Add("caption", "View 1");
            view.AddChild(BuildEditing());
            view.AddChild(InitBuildMenuArea());
            view.AddChild(BuildMainpane());
            if (ContainsButton())
            {
                view.AddChild(BuildUnboundControls());
            }
            return view;
        }

        /// <summary>
        /// Repeating fields are those with AllowMultiValue that are not people pickers.
        /// BuildEditing uses the same test to decide which fields get a grouping xmlToEdit, and the
        /// menu buttons refer to those entries by GroupName, so the two tests must stay identical.
        /// </summary>
        private FieldElement[] InitBuildMenuArea()
        {
            List<InfoPathField> repeatingFields = IPFields.FindAll(field => field.AllowMultiValue && field.IPFieldType != InfoPathFieldType.PeoplePicker);

            if (repeatingFields.Count == 0)
                return null;

            return BuildMenuArea(repeatingFields);
        }

        /// <summary>
        /// Always returns two elements: the insert menu area first, then the structural-editing
        /// context menu area.
        /// </summary>
        private static FieldElement[] BuildMenuArea(IEnumerable<InfoPathField> repeatingFields)
        {
            var tmpMenuArea = new FieldElement[2];

            var menuArea = new FieldElement("menuArea", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            menuArea.Attributes.Add("name", "msoInsertMenu");

            menuArea.AddChild(BuildMenu(repeatingFields));
            tmpMenuArea[0] = menuArea;

            tmpMenuArea[1] = BuildMenuAreaExt(repeatingFields);
            return tmpMenuArea;
        }

        /// <summary>
        /// Adds one insert button per repeating field, captioned with the section name and without
        /// showIf, because BuildButton skips a null showIf. Two fields in the same group produce
        /// two buttons with the same xmlToEdit.
        /// </summary>
        private static FieldElement BuildMenu(IEnumerable<InfoPathField> repeatingFields)
        {
            var menu = new FieldElement("menu", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            menu.Attributes.Add("caption", "&Section");
            foreach (InfoPathField field in repeatingFields)
            {
                menu.AddChild(BuildButton("xCollection::insert", field.Group.GroupName, field.Group.RptSectionName, null));
            }
            return menu;
        }

        /// <summary>
        /// Buttons are grouped by action, not by field. For repeating fields A and B the order is A
        /// before, B before, A after, B after, remove A, remove B, insert A, insert B. With
        /// RptSectionName Row the captions read Insert Row before, Insert Row after, Remove Row and
        /// Insert Row.
        /// </summary>
        private static FieldElement BuildMenuAreaExt(IEnumerable<InfoPathField> repeatingFields)
        {
            var menuArea =
                new FieldElement("menuArea", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            menuArea.Attributes.Add("name", "msoStructuralEditingContextMenu");
            // Only the first repeating attachment field is remembered; later attachment fields get
            // no attachment buttons.
            InfoPathField attachmentField = null;
            //first insert before
            foreach (InfoPathField field in repeatingFields)
            {
                if (attachmentField == null && field.IPFieldType == InfoPathFieldType.Attachment)
                {
                    attachmentField = field;
                }
                menuArea.AddChild(BuildButton("xCollection::insertBefore", field.Group.GroupName, "Insert " + field.Group.RptSectionName + " before", "immediate"));
            }

            //then insert after
            foreach (InfoPathField field in repeatingFields)
            {
                menuArea.AddChild(BuildButton("xCollection::insertAfter", field.Group.GroupName, "Insert " + field.Group.RptSectionName + " after", "immediate"));
            }
            foreach (InfoPathField field in repeatingFields)
            {
                menuArea.AddChild(BuildButton("xCollection::remove", field.Group.GroupName, "Remove " + field.Group.RptSectionName, "immediate"));
            }
            foreach (InfoPathField field in repeatingFields)
            {
                menuArea.AddChild(BuildButton("xCollection::insert", field.Group.GroupName, "Insert " + field.Group.RptSectionName, "immediate"));
            }

            // The attachment buttons come last, after all collection buttons.
            if (attachmentField != null)
            {
                menuArea.AddChild(BuildMenuAreaAttachment(attachmentField));
            }
            return menuArea;
        }

        /// <summary>
        /// Builds four file-attachment buttons whose xmlToEdit is the field name, matching the name
        /// BuildXmlToEdit gives the attachment's own xmlToEdit entry; each one uses showIf
        /// immediate.
        /// </summary>
        private static FieldElement[] BuildMenuAreaAttachment(InfoPathField field)
        {
            var buttons = new FieldElement[4];
            buttons[0] = BuildButton("xFileAttachment::attach", field.Name, "&Attach...", "immediate");
            buttons[1] = BuildButton("xFileAttachment::open", field.Name, "&Open", "immediate");
            buttons[2] = BuildButton("xFileAttachment::saveAs", field.Name, "&Save As...", "immediate");
            buttons[3] = BuildButton("xFileAttachment::remove", field.Name, "Remov&e", "immediate");
            return buttons;
        }

        /// <summary>
        /// Stops at the first Button field and returns false for an empty list.
        /// </summary>
        private bool ContainsButton()
        {
            foreach (InfoPathField infoPathField in IPFields)
            {
                if (infoPathField.IPFieldType == InfoPathFieldType.Button)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// A field can contribute two entries: a grouping xmlToEdit when it repeats, then its own
        /// xmlToEdit when it is rich text, calendar, attachment or multi-line text. A repeating
        /// attachment field therefore yields the section grouping followed by the attachment entry.
        /// </summary>
        private FieldElement BuildEditing()
        {
            var editing = new FieldElement("editing", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            foreach (var infoPathField in IPFields)
            {
                if (infoPathField.AllowMultiValue && infoPathField.IPFieldType != InfoPathFieldType.PeoplePicker)
                {
                    // A repeating Button is only logged; its grouping entry is still added.
                    if (infoPathField.IPFieldType == InfoPathFieldType.Button)
                        Log.WriteLine(LogLevel.Debug, typeof(ManifestGenerator), "Button can not have allow multivalue to true Field Name '{0}' ID '{1}'", infoPathField.Name, infoPathField.Id);
                    editing.AddChild(BuildXmlToEditGrouping(infoPathField));
                }
                // && binds tighter than ||, so IsMultiLine only matters for TextBox fields;
                // rich-text, calendar and attachment fields qualify regardless of IsMultiLine.
                if (infoPathField.IPFieldType == InfoPathFieldType.RichTextBox || infoPathField.IPFieldType == InfoPathFieldType.Calendar || infoPathField.IPFieldType == InfoPathFieldType.Attachment ||
                         infoPathField.IPFieldType == InfoPathFieldType.TextBox && infoPathField.IsMultiLine)
                {
                    editing.AddChild(BuildXmlToEdit(infoPathField));
                }

            }
            return editing;
        }

        /// <summary>
        /// item is the XPath that Generate stored on the field, so this must run after that step.
        /// The branches mirror the condition in BuildEditing, its only caller, so exactly one
        /// editWith child is added there.
        /// </summary>
        private static FieldElement BuildXmlToEdit(InfoPathField field)
        {
            var editing = new FieldElement("xmlToEdit", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            editing.Attributes.Add("name", field.Name);
            editing.Attributes.Add("item", field.XPath);

            if (field.IPFieldType == InfoPathFieldType.RichTextBox)
            {
                editing.AddChild(BuildEditWithForRichText());
            }
            else if (field.IPFieldType == InfoPathFieldType.Calendar)
            {
                editing.AddChild(BuildEditWithForDateField());
            }
            else if (field.IPFieldType == InfoPathFieldType.Attachment)
            {
                editing.AddChild(BuildEditWithForAttachment());
            }
            else if (field.IPFieldType == InfoPathFieldType.TextBox && field.IsMultiLine)
            {
                editing.AddChild(BuildEditWithForMultiLineText());
            }
            return editing;
        }

        /// <summary>
        /// For root myFields, GroupSchemaName g1 and RptSectionName s1, the item is
        /// /my:myFields/my:g1/my:s1 and the container is /my:myFields. The name is the GroupName
        /// that the menu buttons reference.
        /// </summary>
        private FieldElement BuildXmlToEditGrouping(InfoPathField field)
        {
            var editing = new FieldElement("xmlToEdit", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"name",field.Group.GroupName},
                    {"item", string.Format("/my:{0}/my:{1}/my:{2}",RootElementName,field.Group.GroupSchemaName,field.Group.RptSectionName)},
                    {"container", "/my:" + RootElementName}
                }
            };
            editing.AddChild(BuildEditWithForGroup(field));
            return editing;
        }

        /// <summary>
        /// The caption is the section name, and the component is xCollection, the component
        /// addressed by the xCollection actions on the menu buttons.
        /// </summary>
        private FieldElement BuildEditWithForGroup(InfoPathField field)
        {
            var editing = new FieldElement("editWith", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes =
                {
                    {"caption", field.Group.RptSectionName},
                    {"xd","autogeneration","template"},
                    {"component","xCollection"}
                }
            };
            editing.AddChild(BuildFragmentToInsert(field));
            return editing;
        }

        private FieldElement BuildFragmentToInsert(InfoPathField field)
        {
            var fragment = new FieldElement("fragmentToInsert", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            fragment.AddChild(BuildChooseFragment(field));
            return fragment;
        }

        /// <summary>
        /// innerFragment is a relative path such as my:g1/my:s1, and the child below spells out the
        /// matching nesting of group, section and field elements.
        /// </summary>
        private FieldElement BuildChooseFragment(InfoPathField field)
        {
            var chooseFragment = new FieldElement("chooseFragment", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes =
                {
                    {"innerFragment",string.Format("my:{0}/my:{1}",field.Group.GroupSchemaName,field.Group.RptSectionName)}
                }
            };
            chooseFragment.AddChild(BuildMyGroup(field));
            return chooseFragment;
        }

        /// <summary>
        /// These elements use the my prefix bound to MyXSDSchemaUri, and their names are the group,
        /// section and field names as given.
        /// </summary>
        private FieldElement BuildMyGroup(InfoPathField field)
        {
            var myGroup = new FieldElement(field.Group.GroupSchemaName, "my", MyXSDSchemaUri);
            myGroup.AddChild(BuildMyRepeatingSection(field));
            return myGroup;
        }

        private FieldElement BuildMyRepeatingSection(InfoPathField field)
        {
            FieldElement myRepeatingSection = new FieldElement(field.Group.RptSectionName, "my", MyXSDSchemaUri);
            myRepeatingSection.AddChild(BuildMyField(field));
            return myRepeatingSection;
        }

        private FieldElement BuildMyField(InfoPathField field)
        {
            FieldElement myField = new FieldElement(field.Name, "my", MyXSDSchemaUri);
            // An attachment field starts with xsi:nil set to true, using the xsi namespace that is
            // also declared on the root.
            if (field.IPFieldType == InfoPathFieldType.Attachment)
            {
                myField.Attributes.Add("xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
            }
            return myField;
        }

        /// <summary>
        /// Each of the editWith builders returns a fixed attribute set; only the type and component
        /// values differ by field kind.
        /// </summary>
        private static FieldElement BuildEditWithForRichText()
        {
            return new FieldElement("editWith", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"type","rich"},
                    {"maxLength","1"},
                    {"component","xField"}
                }
            };
        }
        private static FieldElement BuildEditWithForDateField()
        {
            return new FieldElement("editWith", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"proofing", "no"},
                    {"autoComplete", "no"},
                    {"component","xField"}
                }
            };
        }

        private static FieldElement BuildEditWithForAttachment()
        {
            return new FieldElement("editWith", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"component","xFileAttachment"}
                }
            };
        }
        private static FieldElement BuildEditWithForMultiLineText()
        {
            return new FieldElement("editWith", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"type","plainMultiline"},
                    {"component","xField"}
                }
            };
        }
        /// <summary>
        /// transform names view1.xsl, the same file that is added to the package.
        /// </summary>
        private static FieldElement BuildMainpane()
        {
            return new FieldElement("mainpane", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"transform","view1.xsl"}
                }
            };
        }
        /// <summary>
        /// Only reached when ContainsButton found a Button, so at least one button is emitted; each
        /// is named after its field.
        /// </summary>
        private FieldElement BuildUnboundControls()
        {
            var unboundControls = new FieldElement("unboundControls", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            foreach (InfoPathField field in IPFields)
            {
                if (field.IPFieldType == InfoPathFieldType.Button)
                {
                    unboundControls.AddChild(BuildButton(field.Name));
                }
            }
            return unboundControls;
        }
        private static FieldElement BuildButton(string buttonControlID)
        {
            return new FieldElement("button", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"name",buttonControlID}
                }
            };
        }
        /// <summary>
        /// showIf is omitted when null or empty. That is the only difference between the
        /// insert-menu buttons, which pass null, and the context-menu buttons, which pass
        /// immediate.
        /// </summary>
        private static FieldElement BuildButton(String action, String xmlToEdit, String caption, String showIf)
        {
            var button = new FieldElement("button", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");

            button.Attributes.Add("action", action);
            button.Attributes.Add("xmlToEdit", xmlToEdit);
            button.Attributes.Add("caption", caption);
            if (!String.IsNullOrEmpty(showIf))
            {
                button.Attributes.Add("showIf", showIf);
            }
            return button;
        }

        /// <summary>
        /// Added only for people-picker forms, and it allows the single control whose clsid is set
        /// in BuildAllowedControl.
        /// </summary>
        private FieldElement BuildPermissions()
        {
            var permissions = new FieldElement("permissions", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            permissions.AddChild(BuildAllowedControl());
            return permissions;
        }

        private static FieldElement BuildAllowedControl()
        {
            return new FieldElement("allowedControl", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"clsid","{61E40D31-993D-4777-8FA0-19CA59B6D0BB}"}
                }
            };
        }
        private FieldElement BuildApplicationParameters()
        {
            var applicationParameter = new FieldElement("applicationParameters", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"application","InfoPath Design Mode"}
                }
            };
            applicationParameter.AddChild(BuildSolutionProperties());
            return applicationParameter;
        }

        /// <summary>
        /// fullyEditableNamespace repeats MyXSDSchemaUri, and lastOpenView names the same view1.xsl
        /// as mainpane.
        /// </summary>
        private FieldElement BuildSolutionProperties()
        {
            return new FieldElement("solutionProperties", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes = 
                {
                    {"lastOpenView","view1.xsl"},
                    {"fullyEditableNamespace",MyXSDSchemaUri},
                    {"lastVersionNeedingTransform","1.0.0.1"}
                }
            };
        }

        private FieldElement BuildDocumentSchemas()
        {
            var documentSchemas = new FieldElement("documentSchemas", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            documentSchemas.AddChild(BuildDocumentSchema());
            return documentSchemas;
        }
        /// <summary>
        /// The array length follows the people-picker flag, so every slot is filled: one entry
        /// normally, two with a people picker. Each location is a URI and a file name separated by
        /// a space; for a schema URI of urn:example the first entry reads urn:example myschema.xsd.
        /// </summary>
        private FieldElement[] BuildDocumentSchema()
        {
            FieldElement[] schemas;
            if (_infoPathFormTemplate.HasPeoplePickerControlField)
            {
                schemas = new FieldElement[2];
            }
            else
            {
                schemas = new FieldElement[1];
            }

            var documentSchema = new FieldElement("documentSchema", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            documentSchema.Attributes.Add("rootSchema", "yes");
            documentSchema.Attributes.Add("location", String.Format("{0} {1}", MyXSDSchemaUri, "myschema.xsd"));
            schemas[0] = documentSchema;
            // The second schema pairs the pc namespace with BuiltInActiveXControls.xsd; unlike the
            // first entry it carries no rootSchema attribute.
            if (_infoPathFormTemplate.HasPeoplePickerControlField)
            {
                var documentSchema2 = new FieldElement("documentSchema", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
                documentSchema2.Attributes.Add("location", String.Format("{0} {1}", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls", "BuiltInActiveXControls.xsd"));
                schemas[1] = documentSchema2;
            }

            return schemas;
        }

        private FieldElement BuildFileNew()
        {
            var fileNew = new FieldElement("fileNew", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition");
            fileNew.AddChild(BuildInitialXmlDocument());
            return fileNew;
        }
        /// <summary>
        /// caption is the form template name, and href points at template.xml from the package.
        /// </summary>
        private FieldElement BuildInitialXmlDocument()
        {
            return new FieldElement("initialXmlDocument", "xsf", "http://schemas.microsoft.com/office/infopath/2003/solutionDefinition")
            {
                Attributes =
				{
					{"caption",FormTemplateName},
					{"href","template.xml"}
				}
            };
        }


    }
}
