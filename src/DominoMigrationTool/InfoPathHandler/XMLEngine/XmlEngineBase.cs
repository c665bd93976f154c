using System;
using System.Collections.Generic;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;

namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler
{
    /// <summary>
    /// Base for writers that turn a tree of FieldElement objects into XML through a NoteXmlWriter.
    /// Writing a tree empties its child queues, so each tree can be written only once.
    /// </summary>
    public abstract class XmlEngineBase
    {
        private readonly string _templateName;
        private readonly string _rootElementName;
        private readonly List<InfoPathField> _ipFields;
        private readonly bool _supportAttachment;
        private bool _nodeOpened;
        /// <summary>
        /// Leaves every field and property null, including FormTemplateName and MyXSDSchemaUri.
        /// </summary>
        public XmlEngineBase()
        {
        }

        public XmlEngineBase(string templateName, string rootNodeName, List<InfoPathField> notesFields,
            string formTemplateName, bool supportAttachment)
        {
            _templateName = templateName;
            _rootElementName = rootNodeName;
            _ipFields = notesFields;
            // A null or empty name falls back to "InfoPathFormTemplate". Any other name has each
            // invalid character replaced with '_'.
            FormTemplateName = !string.IsNullOrEmpty(formTemplateName) ? GetValidFormTemplateName(formTemplateName) : "InfoPathFormTemplate";
            MyXSDSchemaUri = "http://schemas.microsoft.com/office/infopath/2003/myXSD";
            _supportAttachment = supportAttachment;
        }

        public string FormTemplateName { get; set; }

        public string RootElementName
        {
            get { return _rootElementName; }
        }

        public List<InfoPathField> IPFields
        {
            get { return _ipFields; }
        }

        public string MyXSDSchemaUri { get; set; }

        public bool SupportAttachment
        {
            get { return _supportAttachment; }
        }


        /// <summary>
        /// Writes the element and then each child in turn, closing each child that opened a node.
        /// The element's own node is left open for the caller, who can tell whether it was opened
        /// from _nodeOpened.
        /// </summary>
        public void CreateNodes(NoteXmlWriter writer, FieldElement element)
        {
            CreateNode(writer, element);
            // The recursive calls below overwrite _nodeOpened, so this element's state is saved
            // here and restored at the end.
            var opened = _nodeOpened;

            if (element == null || element.ChildElements.Count == 0) return;

            // Dequeue consumes the children, so ChildElements is empty once this loop finishes.
            while (element.ChildElements.Count > 0)
            {
                var dequeue = element.ChildElements.Dequeue();
                try
                {
                    CreateNodes(writer, dequeue);
                }
                catch (Exception ex)
                {
                    // A failing child is logged and skipped, and the loop goes on with the next
                    // sibling.
                    Log.WriteLine(LogLevel.Error, typeof(XmlEngineBase), "Failed to create nodes with element name {0} Form Template Name {1}", element.Name, FormTemplateName, ex);
                }
                // A child whose start element was not written, such as one with an empty name,
                // opened nothing and must not be closed.
                if (_nodeOpened)
                    CloseNode(writer);
            }
            _nodeOpened = opened;

        }

        public void CloseNode(NoteXmlWriter writer)
        {
            writer.WriteEndElement();
        }

        private void CreateNode(NoteXmlWriter writer, FieldElement element)
        {
            // Reset first so that a skipped or failed element reports that it did not open a node.
            _nodeOpened = false;
            try
            {
                // With no name nothing is written for this element, but CreateNodes still writes
                // its children into the enclosing element.
                if (string.IsNullOrEmpty(element.Name))
                {
                    Log.WriteLine(LogLevel.Error, "XmlEngineBase",
                        "Failed to create element in xml. Prefix {0} Name {1} Url {2} TemplateName {3} ", element.Prefix, element.Name,
                        element.PrefixUri, FormTemplateName);
                    return;
                }
                writer.WriteStartElement(element.Prefix, element.Name, element.PrefixUri);
                // Set as soon as the start element is written, so the node is still closed later
                // even if an attribute or value fails.
                _nodeOpened = true;
                if (element.Attributes != null && element.Attributes.Count > 0)
                {
                    foreach (var attr in element.Attributes)
                    {
                        try
                        {
                            // Attributes without a prefix are written with no namespace.
                            if (string.IsNullOrEmpty(attr.Prefix))
                                writer.WriteAttributeString(attr.Name, attr.Value);
                            else
                                writer.WriteAttributeString(attr.Prefix, attr.Name, attr.PrefixUri, attr.Value);
                        }
                        catch (Exception)
                        {
                            Log.WriteLine(LogLevel.Error, "XmlEngineBase",
                                "Failed to write attribute in xml. Name {0} Value {1} TemplateName {2}", attr.Name,
                                attr.Value, FormTemplateName);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(element.Value))
                {
                    try
                    {
                        // If removing invalid characters fails, this stays empty and an empty
                        // string is written.
                        var fieldValue = string.Empty;
                        try
                        {
                            fieldValue = NoteXmlUtils.RemoveXmlInvalidCharacters(element.Value);
                        }
                        catch (Exception eRemove)
                        {
                            Log.WriteLine(LogLevel.Error, "XmlEngineBase", "Fail to remove invalid character. Prefix {0}, Name {1}, Url {2}, Value {3}, TemplateName {4}", 
                                element.Prefix, element.Name, element.PrefixUri, element.Value, FormTemplateName, eRemove);
                        }

                        // Plain values are escaped by WriteString. Rich text goes through WriteRaw
                        // unescaped, so it must already be well-formed markup.
                        if (!element.IsRichTextField)
                        {
                            writer.WriteString(fieldValue);
                        }
                        else
                        {
                            writer.WriteRaw(fieldValue);
                        }
                    }
                    catch (Exception ex1)
                    {
                        Log.WriteLine(LogLevel.Error, "XmlEngineBase",
                            "Failed to write string in xml. Prefix {0}, Name {1}, Url {2}, Value {3}, TemplateName {4}", element.Prefix,
                            element.Name, element.PrefixUri, element.Value, FormTemplateName, ex1);
                    }
                }
            }
            catch (Exception)
            {
                Log.WriteLine(LogLevel.Error, "XmlEngineBase",
                    "Failed to write start element in xml. Prefix {0} Name {1} Url {2} TemplateName {3} ", element.Prefix, element.Name,
                    element.PrefixUri, FormTemplateName);
            }
        }

        private static string GetValidFormTemplateName(string formTemplateName)
        {
            var tempformTemplateName = formTemplateName;
            foreach (var invalidFormTemplateChar in CommonDefinitions.InvalidFormTemplateChars)
            {
                tempformTemplateName = tempformTemplateName.Replace(invalidFormTemplateChar, '_');
            }
            return tempformTemplateName;
        }
    }
}
