#region Namespaces

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;

#endregion

namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler.FormTemplateGenerator
{
    /// <summary>
    ///  Class that is responsible for creating a template within the xsf folder which represents the Notes form templates
    /// </summary>
    class TemplateGenerator : XmlEngineBase, IInfoPathDocGenerator
    {
        private readonly ProgressStatusIndicator _psi;

        private readonly bool _hasPeopleControl;

        public TemplateGenerator(InfoPathFormTemplate formTemplate, ProgressStatusIndicator psi)
            : base("TemplateGenerator", "myFields", new List<InfoPathField>(formTemplate.InfoPathFields.Values), formTemplate.FormName, formTemplate.SupportAttachment)
        {
            _psi = psi;
            _hasPeopleControl = formTemplate.HasPeoplePickerControlField;
        }

        /// <summary>
        /// Creates the Xml template of the form.
        /// </summary>
        /// <param name="path"> The path to save the generated template</param>
        /// <param name="filename"> The name if the final generated xml template</param>
        /// <returns> True if succedded, false otherwise.</returns>
        public bool Generate(string path, string filename)
        {
            try
            {
                // With Fragment conformance the writer adds no XML declaration of its own, so the
                // one written in CreateProcessingInstructions is the only one.
                var settings = new XmlWriterSettings { Indent = true, IndentChars = "\t", ConformanceLevel = ConformanceLevel.Fragment };

                using (var writer = new NoteXmlWriter(Path.Combine(path, filename), settings))
                {
                    CreateRootNode(writer);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and reported through the return value, so callers must check
                // it rather than expect an exception.
                Log.WriteLine(LogLevel.Error, typeof(TemplateGenerator), "Failed to create template generator Form Template Name '{0}'", FormTemplateName, ex);
                return false;
            }
            return true;

        }

        /// <summary>
        /// Create the root node (i.e myFields) of the current template .
        /// </summary>
        /// <param name="writer">The XML writer from the base implementation</param>
        private void CreateRootNode(NoteXmlWriter writer)
        {

            // Processing instructions have to come before the root element, so they are written
            // first.
            CreateProcessingInstructions(writer);
            var rootNode = new FieldElement(RootElementName, "my", MyXSDSchemaUri);
            rootNode.Attributes.Add("xmlns", "my", null, MyXSDSchemaUri);
            if (_hasPeopleControl)
            {
                rootNode.Attributes.Add("xmlns", "pc", null, "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
            }

            var list = BuildNodeFromNotesField();
            foreach (var element in list)
            {
                // Once a stop is signalled the remaining children are dropped, but the partial
                // root is still written and Generate still returns true.
                if (_psi.StopSignaled)
                    break;
                rootNode.AddChild(element);
            }
            CreateNodes(writer, rootNode);
            // The root is closed only after all of its children have been written.
            CloseNode(writer);
        }

        private void CreateProcessingInstructions(NoteXmlWriter writer)
        {
            string version = "version=\"1.0\" encoding=\"UTF-8\"";
            writer.WriteProcessingInstruction("xml", version);

            // The people-picker choice must match the one that adds the pc namespace on the root
            // and the one that picks the versionProgid below.
            if (_hasPeopleControl)
            {
                // For a template named "Memo" the name becomes
                // "urn:schemas-microsoft-com:office:infopath:Memo:-myXSD".
                version =
           String.Format(
               "name=\"{0}:{1}:-{2}\" href=\"{3}\" solutionVersion=\"1.0.0.2\" productVersion=\"14.0.0\" PIVersion=\"1.0.0.0\"",
                     "urn:schemas-microsoft-com:office:infopath",
                     FormTemplateName,
                     "myXSD",
                     "manifest.xsf");
            }
            else
            {
                version =
                    String.Format(
                        "name=\"{0}:{1}:-{2}\" href=\"{3}\" solutionVersion=\"1.0.0.1\" productVersion=\"12.0.0\" PIVersion=\"1.0.0.0\"",
                              "urn:schemas-microsoft-com:office:infopath",
                              FormTemplateName,
                              "myXSD",
                              "manifest.xsf");
            }
            writer.WriteProcessingInstruction("mso-infoPathSolution", version);

            if (_hasPeopleControl)
            {
                version = "progid=\"InfoPath.Document\" versionProgid=\"InfoPath.Document.3\"";
            }
            else
            {
                version = "progid=\"InfoPath.Document\" versionProgid=\"InfoPath.Document.2\"";
            }
            writer.WriteProcessingInstruction("mso-application", version);

            // This instruction carries no data; its presence alone marks that the form has
            // attachments.
            if (SupportAttachment)
            {
                writer.WriteProcessingInstruction("mso-infoPath-file-attachment-present", String.Empty);
            }

        }

        /// <summary>
        /// Builds all the  FieldElement object from the list of 'IFormField' and returns the list of those Elements.
        /// </summary>
        /// <returns>A FieldElement list .</returns>
        private List<FieldElement> BuildNodeFromNotesField()
        {
            var list = new List<FieldElement>();
            foreach (var ipField in IPFields)
            {
                // A stop signal ends the loop early and returns only the elements built so far.
                if (_psi.StopSignaled)
                    break;

                // Multi-value people pickers skip the repeating section and, because the
                // hidden-section test also excludes them, always fall through to
                // BuildBasicElement.
                if (ipField.AllowMultiValue && ipField.IPFieldType != InfoPathFieldType.PeoplePicker)
                {
                    // build a repeating section master table - for example :
                    // <groupName :maTabelKey>
                    //      <xd:Child :maTabelRows>
                    // </groupName maTabelKey>
                    FieldElement repeatSectionMasterTable = new FieldElement(ipField.Group.GroupSchemaName, "my", MyXSDSchemaUri);

                    //build a repeat section table - for example :
                    // <my:Child :childRows> 
                    //  <my:Child :child>
                    // </my:Child :child>
                    // </my:Child :childRows>
                    FieldElement repeatSectionTable = new FieldElement(ipField.Group.RptSectionName, "my", MyXSDSchemaUri);

                    // build the field element itself  - for example :
                    //<my:Child :child>
                    FieldElement field = BuildBasicElement(ipField);
                    // The nesting is always group, then repeating section, then field; the outer
                    // element uses GroupSchemaName.
                    repeatSectionMasterTable.AddChild(repeatSectionTable);
                    repeatSectionTable.AddChild(field);
                    list.Add(repeatSectionMasterTable);

                }
                else
                {
                    if (ipField.UseHiddenSection && ipField.IPFieldType != InfoPathFieldType.PeoplePicker)
                    {
                        //build a hidden section table for the field. Note that not all fields that marked as 'hidden section' are actually built this way.
                        // Example --  <Multiple Choice :multipleChoiceMaTabelKey>
                        //                  <Multiple Choice: multipleChoice>
                        //                  </Multiple Choice : multipleChoice>
                        //             </Multiple Choice :multipleChoiceMaTabelKey>
                        FieldElement fieldHiddenSectionMaTable = new FieldElement(ipField.Group.GroupName, "my", MyXSDSchemaUri);
                        // The hidden-section child is a bare element: it gets no nil attribute, no
                        // person children and no checkbox default.
                        FieldElement field = new FieldElement(ipField.Name, "my", MyXSDSchemaUri);
                        fieldHiddenSectionMaTable.AddChild(field);
                        list.Add(fieldHiddenSectionMaTable);
                    }
                    else
                    {
                        FieldElement element = BuildBasicElement(ipField);
                        // A single checkbox defaults to "false"; checkboxes inside repeating
                        // sections get no default value.
                        if (ipField.IPFieldType == InfoPathFieldType.CheckBox)
                            element.Value = "false";
                        list.Add(element);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Creates the 'FieldElement' object upon the given field. People picker fields get the person child elements.
        /// </summary>
        /// <param name="field"> Form Field</param>
        /// <returns>Field element</returns>
        private FieldElement BuildBasicElement(InfoPathField field)
        {
            FieldElement element;
            element = new FieldElement(field.Name, "my", MyXSDSchemaUri);
            // Date, time, decimal and attachment values cannot be empty strings under their schema
            // types, so their empty elements are marked nil instead.
            if (field.IPFieldType == InfoPathFieldType.Calendar || field.IPFieldType == InfoPathFieldType.Attachment || (field.IPFieldType == InfoPathFieldType.TextBox && (field.IPTextBoxType == InfoPathFieldTextType.Decimal || field.IPTextBoxType == InfoPathFieldTextType.Date || field.IPTextBoxType == InfoPathFieldTextType.Time)))
            {
                // The value written is "true"; lowercase matters because XML Schema booleans do
                // not accept "True".
                element.Attributes.Add("xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", true.ToString().ToLower());
                element.Attributes.Add("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            }

            // The person block holds DisplayName, AccountId and AccountType in that order, all in
            // the pc namespace declared on the root.
            if (field.IPFieldType == InfoPathFieldType.PeoplePicker)
            {
                var peopleElement = new FieldElement("Person", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                var displayNameElement = new FieldElement("DisplayName", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                var accountIdElement = new FieldElement("AccountId", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                var accountTypeElement = new FieldElement("AccountType", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");

                element.AddChild(peopleElement);
                peopleElement.AddChild(displayNameElement);
                peopleElement.AddChild(accountIdElement);
                peopleElement.AddChild(accountTypeElement);
            }

            return element;
        }
    }
}
