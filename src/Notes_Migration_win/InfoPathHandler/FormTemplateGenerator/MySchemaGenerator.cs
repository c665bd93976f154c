using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;

namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler.FormTemplateGenerator
{
    /// <summary>
    /// Generator class takes <see cref="InfoPathField"/>s  definition and generate XSD schema from them
    /// </summary>
    internal class MySchemaGenerator : XmlEngineBase, IInfoPathDocGenerator
    {
        private readonly bool _hasPeopleControl;
        public MySchemaGenerator(InfoPathFormTemplate formTemplate)
            : base("MySchemaGenerator", "myFields", new List<InfoPathField>(formTemplate.InfoPathFields.Values),
                   formTemplate.FormName, formTemplate.SupportAttachment)
        {
            _hasPeopleControl = formTemplate.HasPeoplePickerControlField;
        }

        #region IInfoPathDocGenerator implementation

        /// <summary>
        /// Generates main data schema document using <see cref="IPFields"/>
        /// </summary>
        /// <param name="path">Generation folder</param>
        /// <param name="filename">Generation file name</param>
        /// <returns></returns>
        public bool Generate(string path, string filename)
        {
            try
            {
                var settings = new XmlWriterSettings()
                {
                    Indent = true,
                    IndentChars = "\t",
                    ConformanceLevel = ConformanceLevel.Fragment
                };
                // Any exception while writing is caught, logged with the template name, and
                // reported as false. The file at path may be left partly written.
                using (var writer = new NoteXmlWriter(Path.Combine(path, filename), settings))
                {
                    /*** create desired XML root node  ***/
                    CreateRootNode(writer);
                    /*** close root node  ***/
                    if (writer != null) writer.Flush();
                    if (writer != null) writer.Close();
                }
            }
            catch (Exception)
            {
                Log.WriteLine(LogLevel.Error, typeof(MySchemaGenerator),
                    "Failed to generate Schema for form template name '{0}' ", FormTemplateName);
                return false;
            }
            return true;
        }
        #endregion
        #region XSD schema methods
        /// <summary>
        /// Creates data schema root node with all sub-nodes
        /// </summary>
        /// <param name="writer"> <see cref="NoteXmlWriter"/> instance</param>
        private void CreateRootNode(NoteXmlWriter writer)
        {
            /*** create processing instructions ***/
            CreateProcessingInstructions(writer);

            /*** create root <xsd:schema> element structure definition***/
            var xsdRootField = new FieldElement("schema", "xsd", "http://www.w3.org/2001/XMLSchema");
            xsdRootField.Attributes.Add("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            xsdRootField.Attributes.Add("xmlns", "xhtml", null, "http://www.w3.org/1999/xhtml");
            // targetNamespace and the my prefix both use MyXSDSchemaUri, so the "my:" refs built
            // below resolve to declarations in this same schema.
            xsdRootField.Attributes.Add("targetNamespace", MyXSDSchemaUri);
            xsdRootField.Attributes.Add("xmlns", "my", null, MyXSDSchemaUri);
            xsdRootField.Attributes.Add("xmlns", "xd", null, "http://schemas.microsoft.com/office/infopath/2003");
            
            // handling PeopleControl
            if (_hasPeopleControl)
            {
                xsdRootField.Attributes.Add("xmlns", "pc", null,
                    "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                xsdRootField.Attributes.Add("xmlns", "xsd", null, "http://www.w3.org/2001/XMLSchema");
            }
            /*** create root <xsd:schema> import element structure definition***/
            if (_hasPeopleControl)
            {
                var importElement = new FieldElement("import", "xsd", "http://www.w3.org/2001/XMLSchema");
                importElement.Attributes.Add("schemaLocation", "BuiltInActiveXControls.xsd");
                importElement.Attributes.Add("namespace", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                xsdRootField.AddChild(importElement);
            }

            /*** complext element type node ***/
            xsdRootField.AddChild(CreateCompositeNode());

            /*** create fields node ***/
            var fieldsNode = CreateFieldsNode();
            foreach (var fieldsElement in fieldsNode)
            {
                xsdRootField.AddChild(fieldsElement);
            }

            /*** create XML tree ***/
            CreateNodes(writer, xsdRootField);

            /*** close root element node ***/
            CloseNode(writer);
        }

        /// <summary>
        /// Joins the parts in order. A null part adds nothing, and no parts yield an empty string.
        /// </summary>
        private static string ConcatStrings(params string[] args)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var s in args)
            {
                sb.Append(s);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Builds the global root element, whose sequence holds one ref per field in IPFields
        /// order. Each ref must name the top-level declaration that CreateFieldsNode emits for the
        /// same field, so the branch conditions in both methods have to stay identical. Example: a
        /// multi-value field "Amount" with GroupSchemaName "group1" gets ref="my:group1" here.
        /// </summary>
        private FieldElement CreateCompositeNode()
        {
            var xsdRootElement = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
            xsdRootElement.Attributes.Add("name", RootElementName);

            var xsdNode = new FieldElement("complexType", "xsd", "http://www.w3.org/2001/XMLSchema");
            xsdRootElement.AddChild(xsdNode);

            var sequenceNode = new FieldElement("sequence", "xsd", "http://www.w3.org/2001/XMLSchema");
            xsdNode.AddChild(sequenceNode);


            foreach (var @field in IPFields)
            {
                var refNode = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
                // PeoplePicker fields are never wrapped in a group or section, even when
                // multi-value or hidden. Their repetition comes from the unbounded pc:Person ref
                // inside their own element.
                if (@field.AllowMultiValue && @field.IPFieldType != InfoPathFieldType.PeoplePicker)
                {
                    refNode.Attributes.Add("ref", ConcatStrings("my", ":", @field.Group.GroupSchemaName));
                }
                else
                    if (@field.UseHiddenSection && @field.IPFieldType != InfoPathFieldType.PeoplePicker)
                    {
                        refNode.Attributes.Add("ref", ConcatStrings("my", ":", @field.Group.GroupName));
                    }
                    else
                    {
                        refNode.Attributes.Add("ref", ConcatStrings("my", ":", @field.Name));
                    }
                // Every field is optional in the root sequence, so an instance with no field
                // content still validates.
                refNode.Attributes.Add("minOccurs", "0");
                sequenceNode.AddChild(refNode);
            }

            // Allows attributes from the XML namespace, such as xml:lang, on the root element.
            // With lax processing they are validated only where a declaration is found.
            var globalFieldNode = new FieldElement("anyAttribute", "xsd", "http://www.w3.org/2001/XMLSchema");
            globalFieldNode.Attributes.Add("processContents", "lax");
            globalFieldNode.Attributes.Add("namespace", "http://www.w3.org/XML/1998/namespace");
            xsdNode.AddChild(globalFieldNode);

            return xsdRootElement;
        }

        /// <summary>
        /// Emits the top-level declarations referenced from the root sequence. A multi-value field
        /// gets three: the group element ("group1") holds an unbounded ref to the repeating row
        /// ("group2"), and the row holds an optional ref to the field ("Amount"). A hidden-section
        /// field gets two: the section element and the field. Every field gets exactly one basic
        /// element.
        /// </summary>
        private List<FieldElement> CreateFieldsNode()
        {
            var fieldsList = new List<FieldElement>();
            foreach (var @field in IPFields)
            {
                if (@field.AllowMultiValue && @field.IPFieldType != InfoPathFieldType.PeoplePicker)
                {
                    fieldsList.Add(CreateGroup1Element(@field));
                    fieldsList.Add(CreateGroup2Element(@field));
                    fieldsList.Add(CreateBasicElement(@field));
                }
                else
                    if (@field.UseHiddenSection && @field.IPFieldType != InfoPathFieldType.PeoplePicker)
                    {
                        fieldsList.Add(CreateSectionElement(@field));
                        fieldsList.Add(CreateBasicElement(@field));
                    }
                    else
                    {
                        fieldsList.Add(CreateBasicElement(@field));
                    }
            }
            return fieldsList;
        }

        /// <summary>
        /// Basic element
        /// </summary>
        /// <param name="xsdField">IPFIeld</param>
        /// <returns>Schema element <see cref="FieldElement"/> instance</returns>
        private FieldElement CreateBasicElement(InfoPathField xsdField)
        {
            // Dispatches by field type. Any type not listed here, including TextBox, falls through
            // to the string node, which refines text boxes further.
            if (xsdField.IPFieldType == InfoPathFieldType.RichTextBox)
            {
                return CreateXsdRichFieldNode(xsdField);
            }
            if (xsdField.IPFieldType == InfoPathFieldType.Calendar)
            {
                return CreateXsdDateFieldNode(xsdField);
            }
            if (xsdField.IPFieldType == InfoPathFieldType.CheckBox)
            {
                return CreateXsdBooleanFieldNode(xsdField);
            }
            if (xsdField.IPFieldType == InfoPathFieldType.Attachment)
            {
                return CreateXSDAttachmentFieldNode(xsdField);
            }
            if (xsdField.IPFieldType == InfoPathFieldType.PeoplePicker)
            {
                return CreateXSDPeoplePickerFieldNode(xsdField);
            }
            return CreateXsdStringFieldNode(xsdField);
        }

        private static FieldElement CreateXsdStringFieldNode(InfoPathField field)
        {
            var type = ConcatStrings("xsd", ":", "string");
            if (field.IPFieldType == InfoPathFieldType.TextBox)
            {
                switch (field.IPTextBoxType)
                {
                    case InfoPathFieldTextType.Date:
                        type = ConcatStrings("xsd", ":", "date");
                        break;
                    // Decimal and Currency both map to xsd:double; all other text box types keep
                    // xsd:string.
                    case InfoPathFieldTextType.Decimal:
                        type = ConcatStrings("xsd", ":", "double");
                        break;
                    case InfoPathFieldTextType.Currency:
                        type = ConcatStrings("xsd", ":", "double");
                        break;
                    case InfoPathFieldTextType.Time:
                        type = ConcatStrings("xsd", ":", "time");
                        break;
                }
            }

            //XML InfoPath use the xsd:base64Binary XML type.
            if (field.IPFieldType == InfoPathFieldType.Attachment)
            {
                type = ConcatStrings("xsd", ":", "base64Binary");
            }

            var element = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
            element.Attributes.Add("name", field.Name);
            element.Attributes.Add("type", type);
            if (field.IPFieldType == InfoPathFieldType.TextBox)
            {
                // Date, time and numeric text boxes are nillable because an empty string is not a
                // valid xsd:date, xsd:time or xsd:double value. Nil lets such a field be left
                // blank.
                if (field.IPTextBoxType == InfoPathFieldTextType.Decimal ||
                    field.IPTextBoxType == InfoPathFieldTextType.Currency ||
                    field.IPTextBoxType == InfoPathFieldTextType.Date || field.IPTextBoxType == InfoPathFieldTextType.Time)
                {
                    element.Attributes.Add("nillable", "true");

                }
            }

            return element;
        }

        private static FieldElement CreateXSDPeoplePickerFieldNode(InfoPathField field)
        {
            var element = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
            element.Attributes.Add("name", field.Name);

            var complexTypeNode = new FieldElement("complexType", "xsd", "http://www.w3.org/2001/XMLSchema");
            element.AddChild(complexTypeNode);

            var sequenceNode = new FieldElement("sequence", "xsd", "http://www.w3.org/2001/XMLSchema");
            complexTypeNode.AddChild(sequenceNode);

            var refNode = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");

            // pc:Person only resolves when the root declares the pc prefix and imports
            // BuiltInActiveXControls.xsd. That happens only when _hasPeopleControl is true, so the
            // flag must be set whenever a PeoplePicker field exists.
            refNode.Attributes.Add("ref", ConcatStrings("pc", ":", "Person"));
            refNode.Attributes.Add("minOccurs", "0");
            refNode.Attributes.Add("maxOccurs", "unbounded");
            sequenceNode.AddChild(refNode);

            return element;
        }

        /// <summary>
        /// Element of XHTML Rich Text Type
        /// </summary>
        /// <param name="field">InfoPath field item</param>
        /// <returns></returns>
        private static FieldElement CreateXsdRichFieldNode(InfoPathField field)
        {
            var element = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema")
                            {
                                Attributes = { { "name", field.Name } }
                            };

            var complexTypeNode = new FieldElement("complexType", "xsd", "http://www.w3.org/2001/XMLSchema");
            // mixed="true" with a lax xsd:any over the XHTML namespace lets the element hold free
            // text interleaved with any number of XHTML elements. The root declares the xhtml
            // prefix for this.
            complexTypeNode.Attributes.Add("mixed", "true");
            element.AddChild(complexTypeNode);

            var sequenceNode = new FieldElement("sequence", "xsd", "http://www.w3.org/2001/XMLSchema");
            complexTypeNode.AddChild(sequenceNode);

            var anyNode = new FieldElement("any", "xsd", "http://www.w3.org/2001/XMLSchema");
            anyNode.Attributes.Add("namespace", "http://www.w3.org/1999/xhtml");
            anyNode.Attributes.Add("processContents", "lax");
            anyNode.Attributes.Add("minOccurs", "0");
            anyNode.Attributes.Add("maxOccurs", "unbounded");
            sequenceNode.AddChild(anyNode);

            return element;
        }

        private static FieldElement CreateXsdDateFieldNode(InfoPathField field)
        {
            var element = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
            element.Attributes.Add("name", field.Name);
            element.Attributes.Add("type", ConcatStrings("xsd", ":", "date"));
            element.Attributes.Add("nillable", "true");
            return element;
        }

        private static FieldElement CreateXsdBooleanFieldNode(InfoPathField field)
        {
            var element = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
            element.Attributes.Add("name", field.Name);
            // Check box values are typed as plain strings, not xsd:boolean; the sample data writes
            // "false" into them.
            element.Attributes.Add("type", ConcatStrings("xsd", ":", "string"));
            element.Attributes.Add("nillable", "true");
            return element;
        }

        private FieldElement CreateXSDAttachmentFieldNode(InfoPathField field)
        {
            var element = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
            element.Attributes.Add("name", field.Name);
            element.Attributes.Add("type", ConcatStrings("xsd", ":", "base64Binary"));
            element.Attributes.Add("nillable", "true");
            return element;
        }

        private static void CreateProcessingInstructions(NoteXmlWriter writer)
        {
            /**** create root XML processing instruction */
            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"");
        }

        /// <summary>
        /// Outer wrapper of a multi-value field, named by GroupSchemaName; its only child, the row,
        /// may repeat without limit.
        /// </summary>
        private static FieldElement CreateGroup1Element(InfoPathField repeatField)
        {
            var element = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
            element.Attributes.Add("name", repeatField.Group.GroupSchemaName);

            var complexTypeNode = new FieldElement("complexType", "xsd", "http://www.w3.org/2001/XMLSchema");
            element.AddChild(complexTypeNode);

            var sequenceNode = new FieldElement("sequence", "xsd", "http://www.w3.org/2001/XMLSchema");
            complexTypeNode.AddChild(sequenceNode);

            var refNode = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
            refNode.Attributes.Add("ref", ConcatStrings("my", ":", repeatField.Group.RptSectionName));
            refNode.Attributes.Add("minOccurs", "0");
            refNode.Attributes.Add("maxOccurs", "unbounded");
            sequenceNode.AddChild(refNode);

            return element;
        }

        /// <summary>
        /// Repeating row named by RptSectionName; each row holds the field at most once.
        /// </summary>
        private static FieldElement CreateGroup2Element(InfoPathField repeatField)
        {
            var element = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
            element.Attributes.Add("name", repeatField.Group.RptSectionName);

            var complexTypeNode = new FieldElement("complexType", "xsd", "http://www.w3.org/2001/XMLSchema");
            element.AddChild(complexTypeNode);

            var sequenceNode = new FieldElement("sequence", "xsd", "http://www.w3.org/2001/XMLSchema");
            complexTypeNode.AddChild(sequenceNode);

            var refNode = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
            refNode.Attributes.Add("ref", ConcatStrings("my", ":", repeatField.Name));
            refNode.Attributes.Add("minOccurs", "0");
            sequenceNode.AddChild(refNode);
            return element;
        }

        /// <summary>
        /// Wrapper for a hidden-section field, named by GroupName, holding the field at most once.
        /// </summary>
        private static FieldElement CreateSectionElement(InfoPathField sectionField)
        {
            var element = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
            element.Attributes.Add("name", sectionField.Group.GroupName);

            var complexTypeNode = new FieldElement("complexType", "xsd", "http://www.w3.org/2001/XMLSchema");
            element.AddChild(complexTypeNode);

            var sequenceNode = new FieldElement("sequence", "xsd", "http://www.w3.org/2001/XMLSchema");
            complexTypeNode.AddChild(sequenceNode);

            var refNode = new FieldElement("element", "xsd", "http://www.w3.org/2001/XMLSchema");
            refNode.Attributes.Add("ref", ConcatStrings("my", ":", sectionField.Name));
            refNode.Attributes.Add("minOccurs", "0");
            sequenceNode.AddChild(refNode);
            return element;
        }
        #endregion
    }
}
