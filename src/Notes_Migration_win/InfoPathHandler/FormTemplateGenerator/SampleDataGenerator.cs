/*
 * Writes the sample data XML for an InfoPath form template. Generate opens a NoteXmlWriter on the
 * target file and calls CreateRootNode, which builds the whole tree in memory as FieldElement
 * objects. The tree has a root element in the "my" namespace with its xmlns prefix declarations,
 * one element tree per field from BuildFields, and a trailing xd:SchemaInfo block from
 * BuildSchemaInfoNode. The tree is then passed to CreateNodes and closed with CloseNode. The field
 * list, the root name "myFields", the form name and the attachment flag go to the base
 * constructor, and the people-picker flag is kept here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;

namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler.FormTemplateGenerator
{
    /// <summary>
    /// Generator class takes <see cref="InfoPathField"/>s  definition and generate sample data XML from them
    /// </summary>
    internal class SampleDataGenerator : XmlEngineBase, IInfoPathDocGenerator
    {
        /// <summary>
        /// Set once in the constructor and read only by CreateRootNode to decide whether the pc
        /// prefix is declared.
        /// </summary>
        private readonly bool _hasPeopleControl;
        /// <summary>
        /// The field list is a new list filled from the template's InfoPathFields values, so fields
        /// are emitted in that collection's enumeration order.
        /// </summary>
        public SampleDataGenerator(InfoPathFormTemplate formTemplate)
            : base("SampleDataGenerator", "myFields", new List<InfoPathField>(formTemplate.InfoPathFields.Values), formTemplate.FormName, formTemplate.SupportAttachment)
        {
            _hasPeopleControl = formTemplate.HasPeoplePickerControlField;
        }

        #region IInfoPathDocGenerator implementation

        /// <summary>
        /// Generates sample data document using <see cref="IPFields"/>
        /// </summary>
        /// <param name="path">Generation folder</param>
        /// <param name="filename">Generation file name</param>
        /// <returns></returns>
        public bool Generate(string path, string filename)
        {
            // Any exception while writing is logged with the template name and turned into a false
            // return, so callers get true only when the writer finished without throwing.
            try
            {
                // Fragment conformance keeps the writer from enforcing document-level rules, and
                // tabs indent each nesting level.
                var settings = new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "\t",
                    ConformanceLevel = ConformanceLevel.Fragment
                };
                // The output file is the folder and file name joined with Path.Combine, and the
                // using block disposes the writer even when writing throws.
                using (var writer = new NoteXmlWriter(Path.Combine(path, filename), settings))
                {
                    /*** create desired XML root node  ***/
                    CreateRootNode(writer);
                    /*** close root node  ***/
                    if (writer != null) writer.Flush();
                    // Flush comes before Close so buffered output reaches the file before the
                    // writer is released.
                    if (writer != null) writer.Close();
                }
            }
            catch (Exception ex)
            {
                // The exception is passed to the logger along with the formatted message.
                Log.WriteLine(LogLevel.Error, typeof(SampleDataGenerator),
                    "Failed to create sample data generator form template name {0}", FormTemplateName, ex);
                return false;
            }
            return true;
        }
        #endregion
        #region Sample data methods
        /// <summary>
        /// Creates sample data root node with all sub-nodes
        /// </summary>
        /// <param name="writer"> <see cref="NoteXmlWriter"/> instance</param>
        private void CreateRootNode(NoteXmlWriter writer)
        {
            /*** create desired XML <myFields> root node ***/
            var myFields = new FieldElement(RootElementName, "my", MyXSDSchemaUri);
            // Declaring the my prefix on the root lets every child element in MyXSDSchemaUri reuse
            // it.
            myFields.Attributes.Add("xmlns", "my", null, MyXSDSchemaUri);
            myFields.Attributes.Add("xmlns", "xd", null, "http://schemas.microsoft.com/office/infopath/2003");
            // The pc prefix is needed only when BuildFields emits pc:Person elements, which
            // happens for PeoplePicker fields.
            if (_hasPeopleControl)
            {
                myFields.Attributes.Add("xmlns", "pc", null, "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
            }

            /*** create my:field SAMPLE XML structure***/
            var fieldsNodes = BuildFields();
            // Field elements are added first and SchemaInfo after them, so xd:SchemaInfo is always
            // the last child of the root.
            foreach (var fieldsNode in fieldsNodes)
            {
                myFields.AddChild(fieldsNode);
            }

            /*** create schema info node: xd:SchemaInfo ***/
            myFields.AddChild(BuildSchemaInfoNode());

            /*** create XML nodes ***/
            CreateNodes(writer, myFields);

            /*** close root node ***/
            CloseNode(writer);
        }

        /// <summary>
        /// Returns one top-level element per field, in one of three shapes chosen by
        /// AllowMultiValue, UseHiddenSection and the field type.
        /// </summary>
        private List<FieldElement> BuildFields()
        {
            var fieldsList = new List<FieldElement>();
            foreach (var field in IPFields)
            {
                // A multi-value field that is not a people picker becomes group, repeating section
                // and field. For example, field X in a group with schema name G and section R
                // gives my:G/my:R/my:X with one empty row. A multi-value people picker falls
                // through to the last branch.
                if (field.AllowMultiValue && field.IPFieldType != InfoPathFieldType.PeoplePicker)
                {
                    var fieldGroup = new FieldElement(field.Group.GroupSchemaName, "my", MyXSDSchemaUri);
                    var fieldRpt = new FieldElement(field.Group.RptSectionName, "my", MyXSDSchemaUri);
                    var fieldName = new FieldElement(field.Name, "my", MyXSDSchemaUri);
                    fieldGroup.AddChild(fieldRpt);
                    fieldRpt.AddChild(fieldName);
                    fieldsList.Add(fieldGroup);
                }
                else
                    if (field.UseHiddenSection && field.IPFieldType != InfoPathFieldType.PeoplePicker)
                    {
                        var fieldSection = new FieldElement(field.Group.GroupName, "my", MyXSDSchemaUri);
                        var fieldName = new FieldElement(field.Name, "my", MyXSDSchemaUri);
                        fieldSection.AddChild(fieldName);
                        fieldsList.Add(fieldSection);
                    }
                    else
                    {
                        // Every other field, including every people picker, is a single element
                        // named after the field.
                        var fieldName = new FieldElement(field.Name, "my", MyXSDSchemaUri);
                        // For a people picker the field holds one pc:Person with empty
                        // DisplayName, AccountId and AccountType children.
                        if (field.IPFieldType == InfoPathFieldType.PeoplePicker)
                        {
                            var personNode = new FieldElement("Person", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                            var displayNameNode = new FieldElement("DisplayName", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                            var accountIdNode = new FieldElement("AccountId", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                            var accountTypeNode = new FieldElement("AccountType", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                            fieldName.AddChild(personNode);
                            personNode.AddChild(displayNameNode);
                            personNode.AddChild(accountIdNode);
                            personNode.AddChild(accountTypeNode);
                        }
                        // Only checkboxes built in this branch get the default "false"; all other
                        // elements here stay empty.
                        if (field.IPFieldType == InfoPathFieldType.CheckBox)
                        {
                            fieldName.Value = "false";
                        }
                        fieldsList.Add(fieldName);
                    }
            }
            return fieldsList;
        }

        /// <summary>
        /// Build xd:SchemaInfo element
        /// </summary>
        /// <returns><see cref="FieldElement"/> instance as a XML element</returns>
        private FieldElement BuildSchemaInfoNode()
        {
            // SchemaInfo records the root element's local name and namespace URI as attributes.
            var schemaInfoField = new FieldElement("SchemaInfo", "xd", "http://schemas.microsoft.com/office/infopath/2003")
                                    {
                                        Attributes =
                                            {
                                                {
                                                    "LocalName", RootElementName
                                                },
                                                {
                                                    "NamespaceURI", MyXSDSchemaUri
                                                }
                                            }
                                    };
            // Produces the nesting xd:SchemaInfo, then xd:Namespaces, then one xd:Namespace.
            schemaInfoField.AddChild(BuildNamespaces());
            return schemaInfoField;
        }

        private FieldElement BuildNamespaces()
        {
            var namespacesField = new FieldElement("Namespaces", "xd", "http://schemas.microsoft.com/office/infopath/2003");
            namespacesField.AddChild(BuildNamespace());
            return namespacesField;
        }

        /// <summary>
        /// The single Namespace entry repeats the same root name and namespace URI as SchemaInfo.
        /// </summary>
        private FieldElement BuildNamespace()
        {
            return new FieldElement("Namespace", "xd", "http://schemas.microsoft.com/office/infopath/2003")
                                    {
                                        Attributes =
                                            {
                                                {
                                                    "LocalName", RootElementName
                                                },
                                                {
                                                    "NamespaceURI", MyXSDSchemaUri
                                                }
                                            }
                                    }
                                    ;
        }
        #endregion
    }
}
