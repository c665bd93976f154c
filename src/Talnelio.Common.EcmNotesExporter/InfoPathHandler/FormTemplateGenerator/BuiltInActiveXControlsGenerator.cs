/*
 * Writes a fixed XML Schema file for people-picker, business data entity and term-set values, for
 * a form template that uses those controls. The constructor hands the form's fields, name and
 * attachment flag to XmlEngineBase. Generate opens a NoteXmlWriter on the target file, and
 * CreateRootNode writes the xml declaration first. It then builds an in-memory xs:schema tree of
 * FieldElement nodes, fills it through CreateCompositeNode, and writes and closes it with the
 * inherited CreateNodes and CloseNode. The schema content never depends on the form's own fields.
 */
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;


namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler.FormTemplateGenerator
{
    /// <summary>
    /// Shares XmlEngineBase's tree-writing helpers with the other artifact generators and plugs
    /// into the form template pipeline through IInfoPathDocGenerator.
    /// </summary>
    internal class BuiltInActiveXControlsGenerator : XmlEngineBase, IInfoPathDocGenerator
    {
        /// <summary>
        /// The field list is a fresh List built from the template's field dictionary values, so the
        /// base class gets its own collection rather than the dictionary itself.
        /// </summary>
        public BuiltInActiveXControlsGenerator(InfoPathFormTemplate formTemplate)
            : base("BuiltInActiveXControlsGenerator", "myFields",
                new List<InfoPathField>(formTemplate.InfoPathFields.Values),
                formTemplate.FormName, formTemplate.SupportAttachment)
        {
        }

        #region IInfoPathDocGenerator Members

        /// <summary>
        /// Writes the schema to path combined with filename and returns true once the writer is
        /// disposed; any exception from creating or writing the file propagates to the caller
        /// instead of producing false.
        /// </summary>
        public bool Generate(string path, string filename)
        {
            // Tab-indented output with fragment conformance; these settings are handed unchanged
            // to NoteXmlWriter.
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "\t";
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            //Create an XmlWriter object

            using(NoteXmlWriter writer = new NoteXmlWriter(Path.Combine(path, filename), settings))
            {
                // The whole schema is built and written inside this one call, so the writer must
                // still be open here.
                this.CreateRootNode(writer);
                
                if (writer != null)
                {
                    writer.Flush();
                }
                if (writer != null)
                {
                    writer.Close();
                }
        }

            

            return true;
        }

        #endregion


        /// <summary>
        /// The processing instruction must be written before the root element, because the xml
        /// declaration is only valid as the first item of the file.
        /// </summary>
        private void CreateRootNode(NoteXmlWriter writer)
        {
            CreateProcessingInstructions(writer);

            // The root uses the xs prefix bound to the XML Schema namespace, and the two xmlns
            // attributes below declare the xs and pc prefixes on it.
            FieldElement rootElement = new FieldElement("schema", "xs", "http://www.w3.org/2001/XMLSchema");
            rootElement.Attributes.Add("xmlns", "xs", null, "http://www.w3.org/2001/XMLSchema");
            rootElement.Attributes.Add("xmlns", "pc", null, "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
            // The target namespace is the same URI bound to pc, so every "pc:Name" ref built in
            // CreateCompositeNode resolves to a global declaration inside this same schema.
            rootElement.Attributes.Add("targetNamespace", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
            // Qualified elements mean element instances must carry the target namespace, while
            // attributes stay unqualified.
            rootElement.Attributes.Add("elementFormDefault", "qualified");
            rootElement.Attributes.Add("attributeFormDefault", "unqualified");

            // All schema content is attached to rootElement before anything is written, so
            // CreateNodes emits the full tree in one pass.
            CreateCompositeNode(rootElement);

            this.CreateNodes(writer, rootElement);

            this.CloseNode(writer);
        }

        /// <summary>
        /// Builds four groups of declarations under the schema root. Each group has a named complex
        /// element whose xs:sequence refers, through the pc prefix, to part elements, followed by
        /// global declarations of those parts as xs:string. For example, Person gets refs to
        /// pc:DisplayName, pc:AccountId and pc:AccountType, each with minOccurs 0, and then three
        /// global string elements with those names. Renaming an entry in a list renames both the
        /// ref and its declaration, because both loops read the same list.
        /// </summary>
        private void CreateCompositeNode(FieldElement rootElement)
        {
            FieldElement _personElement = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
            _personElement.Attributes.Add("name", "Person");
            FieldElement complexType = new FieldElement("complexType", "xs", "http://www.w3.org/2001/XMLSchema");
            _personElement.AddChild(complexType);
            FieldElement _sequenceElement1 = new FieldElement("sequence", "xs", "http://www.w3.org/2001/XMLSchema");
            complexType.AddChild(_sequenceElement1);

            List<string> _namesParts = new List<string>();

            _namesParts.Add("DisplayName");
            _namesParts.Add("AccountId");
            _namesParts.Add("AccountType");

            // Refs are only added to the sequence here; the matching global declarations come
            // after Person is attached to the root, so the root's child order is the complex
            // element first and then its parts.
            for (int i = 0; i < _namesParts.Count; i++)
            {
                FieldElement _refTypeElement = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
                _refTypeElement.Attributes.Add("ref", ConcatStrings("pc", ":", _namesParts[i]));
                _refTypeElement.Attributes.Add("minOccurs", "0");
                _sequenceElement1.AddChild(_refTypeElement);
            }


            rootElement.AddChild(_personElement);

            // These global declarations are what the pc: refs above point to; removing this loop
            // would leave unresolved references in the schema.
            for (int i = 0; i < _namesParts.Count; i++)
            {
                FieldElement _nameElement = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
                _nameElement.Attributes.Add("name", _namesParts[i]);
                _nameElement.Attributes.Add("type", "xs:string");
                rootElement.AddChild(_nameElement);
            }

            List<string> _namesPartsBDCAssociatedEntity = new List<string>();

            _namesPartsBDCAssociatedEntity.Add("EntityNamespace");
            _namesPartsBDCAssociatedEntity.Add("EntityName");
            _namesPartsBDCAssociatedEntity.Add("SystemInstanceName");
            _namesPartsBDCAssociatedEntity.Add("AssociationName");


            FieldElement _BCDAssociatedEntityElement = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
            _BCDAssociatedEntityElement.Attributes.Add("name", "BDCAssociatedEntity");
            FieldElement complexType1 = new FieldElement("complexType", "xs", "http://www.w3.org/2001/XMLSchema");
            _BCDAssociatedEntityElement.AddChild(complexType1);
            FieldElement _sequenceElement = new FieldElement("sequence", "xs", "http://www.w3.org/2001/XMLSchema");
            complexType1.AddChild(_sequenceElement);

            // A BDCAssociatedEntity may hold any number of BDCEntity children, from zero upward.
            // The pc:BDCEntity ref points to a declaration that is added further down; global
            // declaration order does not matter in a schema.
            FieldElement _refTypeElement1 = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
            _refTypeElement1.Attributes.Add("ref", ConcatStrings("pc", ":", "BDCEntity"));
            _refTypeElement1.Attributes.Add("minOccurs", "0");
            _refTypeElement1.Attributes.Add("maxOccurs", "unbounded");
            _sequenceElement.AddChild(_refTypeElement1);

            // These four are xs:attribute refs, not element refs, and they hang directly off
            // complexType1. They are added after the sequence child, so the attributes follow the
            // sequence inside the complex type, which is the order a schema requires.
            for (int i = 0; i < _namesPartsBDCAssociatedEntity.Count; i++)
            {
                FieldElement _refTypeElement = new FieldElement("attribute", "xs", "http://www.w3.org/2001/XMLSchema");
                _refTypeElement.Attributes.Add("ref", ConcatStrings("pc", ":", _namesPartsBDCAssociatedEntity[i]));
                complexType1.AddChild(_refTypeElement);
            }

            rootElement.AddChild(_BCDAssociatedEntityElement);
            // Global xs:attribute declarations of type string, one per name, back the attribute
            // refs above.
            for (int i = 0; i < _namesPartsBDCAssociatedEntity.Count; i++)
            {
                FieldElement _nameElement = new FieldElement("attribute", "xs", "http://www.w3.org/2001/XMLSchema");
                _nameElement.Attributes.Add("name", _namesPartsBDCAssociatedEntity[i]);
                _nameElement.Attributes.Add("type", "xs:string");
                rootElement.AddChild(_nameElement);
            }

            List<string> _namesPartsBCDEntity = new List<string>();

            // BDCEntity's sequence holds seven optional parts: a display name, an instance
            // reference and five id slots, each declared below as a global string element.
            _namesPartsBCDEntity.Add("EntityDisplayName");
            _namesPartsBCDEntity.Add("EntityInstanceReference");
            _namesPartsBCDEntity.Add("EntityId1");
            _namesPartsBCDEntity.Add("EntityId2");
            _namesPartsBCDEntity.Add("EntityId3");
            _namesPartsBCDEntity.Add("EntityId4");
            _namesPartsBCDEntity.Add("EntityId5");

            FieldElement _BCDEntityElement = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
            _BCDEntityElement.Attributes.Add("name", "BDCEntity");
            FieldElement complexType2 = new FieldElement("complexType", "xs", "http://www.w3.org/2001/XMLSchema");
            _BCDEntityElement.AddChild(complexType2);

            FieldElement _sequenceElement2 = new FieldElement("sequence", "xs", "http://www.w3.org/2001/XMLSchema");
            complexType2.AddChild(_sequenceElement2);

            for (int i = 0; i < _namesPartsBCDEntity.Count; i++)
            {
                FieldElement _refTypeElement = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
                _refTypeElement.Attributes.Add("ref", ConcatStrings("pc", ":", _namesPartsBCDEntity[i]));
                _refTypeElement.Attributes.Add("minOccurs", "0");
                _sequenceElement2.AddChild(_refTypeElement);
            }

            rootElement.AddChild(_BCDEntityElement);

            for (int i = 0; i < _namesPartsBCDEntity.Count; i++)
            {
                FieldElement _nameElement = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
                _nameElement.Attributes.Add("name", _namesPartsBCDEntity[i]);
                _nameElement.Attributes.Add("type", "xs:string");
                rootElement.AddChild(_nameElement);
            }

            FieldElement _TermsElement = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
            _TermsElement.Attributes.Add("name", "Terms");
            FieldElement complexType3 = new FieldElement("complexType", "xs", "http://www.w3.org/2001/XMLSchema");

            _TermsElement.AddChild(complexType3);
            FieldElement _sequenceElement3 = new FieldElement("sequence", "xs", "http://www.w3.org/2001/XMLSchema");

            complexType3.AddChild(_sequenceElement3);

            // Terms is a container that holds zero or more TermInfo entries.
            FieldElement _refTypeElement2 = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
            _refTypeElement2.Attributes.Add("ref", ConcatStrings("pc", ":", "TermInfo"));
            _refTypeElement2.Attributes.Add("minOccurs", "0");
            _refTypeElement2.Attributes.Add("maxOccurs", "unbounded");
            _sequenceElement3.AddChild(_refTypeElement2);

            rootElement.AddChild(_TermsElement);

            FieldElement _TermInfoElement = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
            _TermInfoElement.Attributes.Add("name", "TermInfo");
            FieldElement complexType4 = new FieldElement("complexType", "xs", "http://www.w3.org/2001/XMLSchema");

            _TermInfoElement.AddChild(complexType4);
            FieldElement _sequenceElement4 = new FieldElement("sequence", "xs", "http://www.w3.org/2001/XMLSchema");

            complexType4.AddChild(_sequenceElement4);

            // Each TermInfo holds an optional TermName followed by an optional TermId, both
            // declared below as global string elements.
            FieldElement _refTypeElement3_1 = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
            _refTypeElement3_1.Attributes.Add("ref", ConcatStrings("pc", ":", "TermName"));
            _refTypeElement3_1.Attributes.Add("minOccurs", "0");
            _sequenceElement4.AddChild(_refTypeElement3_1);

            FieldElement _refTypeElement3_2 = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
            _refTypeElement3_2.Attributes.Add("ref", ConcatStrings("pc", ":", "TermId"));
            _refTypeElement3_2.Attributes.Add("minOccurs", "0");
            _sequenceElement4.AddChild(_refTypeElement3_2);

            rootElement.AddChild(_TermInfoElement);

            FieldElement _TermNameElement = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
            _TermNameElement.Attributes.Add("name", "TermName");
            _TermNameElement.Attributes.Add("type", "xs:string");
            rootElement.AddChild(_TermNameElement);

            FieldElement _TermIdElement = new FieldElement("element", "xs", "http://www.w3.org/2001/XMLSchema");
            _TermIdElement.Attributes.Add("name", "TermId");
            _TermIdElement.Attributes.Add("type", "xs:string");
            rootElement.AddChild(_TermIdElement);

        }

        /// <summary>
        /// Joins its arguments in order with no separator, for example ("pc", ":", "TermInfo")
        /// becomes "pc:TermInfo"; with no arguments it returns an empty string.
        /// </summary>
        static string ConcatStrings(params string[] args)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (string arg in args)
            {
                sb.Append(arg);
            }
            return sb.ToString();
        }

        /// <summary>
        /// For views generations only
        /// </summary>
        /// <param name="writer"></param>
        private void CreateProcessingInstructions(NoteXmlWriter writer)
        {
            // Written through WriteProcessingInstruction with the name "xml", so it comes out as
            // the file's xml declaration: version 1.0, UTF-8, and not standalone.
            string processingInstructionValue = @"version=""1.0"" encoding=""UTF-8"" standalone=""no""";

            //Create and write the processing instructions
            writer.WriteProcessingInstruction("xml", processingInstructionValue);
        }
    }
}
