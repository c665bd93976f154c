/*
 * Writes one Notes document's data as an InfoPath form instance XML file. The file is laid out by
 * the fields of an InfoPath form template. Generate opens the writer and emits the processing
 * instructions and a root "myFields" element. BuildNodeFromNotesField then turns each template
 * field into a FieldElement subtree, and BuildBasicElement converts the stored value by its
 * runtime type and the field's control type. Values come from the label-to-data dictionaries
 * passed to the constructor, with _modifiedFields used as a name alias table. The
 * duplicate-attachment queues and the checkbox keyword cache are consumed or filled as fields are
 * built.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Security;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;
using System.IO;

namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler.FormGenerator
{
    /// <summary>
    /// Builds the XML for one form instance per instance; the constructor captures all data, so
    /// Generate should be called once per document because the duplicate attachment queues are
    /// emptied while building.
    /// </summary>
    class InfoPathFormGenerator : XmlEngineBase, IInfoPathDocGenerator
    {

        #region members

        /// <summary>
        /// Maps a data key to its Notes value, whose runtime type (string, List&lt;string&gt;,
        /// List&lt;int&gt;, List&lt;double&gt;, NotesRichText, List&lt;NotesRichText&gt;,
        /// NotesTimeDateRange or other) selects the conversion branch in BuildBasicElement and
        /// BuildBasicElementRepeating.
        /// </summary>
        private readonly Dictionary<string, object> _labelsToData;
        /// <summary>
        /// Maps a rich text data key to an XHTML string whose body content becomes the element
        /// value in BuildRichTextElement.
        /// </summary>
        private readonly Dictionary<string, string> _richTextLabelsToData;
        /// <summary>
        /// Maps a form field name to the data key it was renamed from; GetKeyForLabelToData
        /// consults it only when the field name itself is not a data key.
        /// </summary>
        private readonly Dictionary<string, string> _modifiedFields;
        /// <summary>
        /// Caches the parsed value list of a keyword field, so several checkboxes sharing one
        /// keyword field parse its value only once.
        /// </summary>
        private readonly IDictionary<string, List<string>> _keywordToSelected = new Dictionary<string, List<string>>(0);
        private readonly string _formTemplateFilePath;
        /// <summary>
        /// Maps an attachment key to a file path; each entry becomes one repeating attachment row
        /// unless a duplicate queue exists for the key.
        /// </summary>
        private readonly IDictionary<string, string> _attachments;
        /// <summary>
        /// Holds, per attachment key, a queue of further attachments sharing that key;
        /// BuildNodeFromNotesField dequeues every entry, leaving the queues empty afterwards.
        /// </summary>
        private readonly Dictionary<string, DuplicateNotesAttachmentQueue> _duplicateAttachments;
        /// <summary>
        /// Switches the processing instructions to the newer version set and adds the pc namespace
        /// declaration on the root element.
        /// </summary>
        private readonly bool _hasPeopleControl;
        /// <summary>
        /// Names the one data key whose raw value is looked up in NotesUtils.OriginalFieldValues
        /// before being written.
        /// </summary>
        private readonly string _fileFieldName;

        #endregion

        #region constructor with formtemple group area id

        /// <summary>
        /// Passes the template's fields to the base class as a new list built from the dictionary
        /// values, along with the root element name "myFields", the form name and the attachment
        /// flag.
        /// </summary>
        public InfoPathFormGenerator(InfoPathFormTemplate infoPathFormTemplate, Dictionary<string, object> labelsToData,
                                     Dictionary<string, string> richTextLabelsToData, IDictionary<string, string> attachments,
                                     Dictionary<string, DuplicateNotesAttachmentQueue> duplicateAttachments)
            : base ("InfoPathFormGenerator", "myFields",new List<InfoPathField>(infoPathFormTemplate.InfoPathFields.Values), 
                    infoPathFormTemplate.FormName,infoPathFormTemplate.SupportAttachment)
        {

            _fileFieldName = infoPathFormTemplate.FileFieldName;

            _labelsToData = labelsToData;
            _richTextLabelsToData = richTextLabelsToData;
            _modifiedFields = infoPathFormTemplate.ModifiedFields;
            _formTemplateFilePath = infoPathFormTemplate.PhysicalLocation;
            // A null alias table, attachment map or duplicate map is replaced by an empty
            // dictionary, so later ContainsKey and foreach calls need no null checks; the label
            // dictionaries are stored as given.
            if (_modifiedFields == null)
                _modifiedFields = new Dictionary<string, string>(0);

            _attachments = attachments;
            if (_attachments == null)
                _attachments = new Dictionary<string, string>(0);

            if (duplicateAttachments == null)
                _duplicateAttachments = new Dictionary<string, DuplicateNotesAttachmentQueue>(0);
            else
                _duplicateAttachments = duplicateAttachments;

            _hasPeopleControl = infoPathFormTemplate.HasPeoplePickerControlField;

        }

        #endregion

        #region IInfoPathDocGenerator Members

        /// <summary>
        /// Writes the form to path combined with filename and returns true; any exception while
        /// writing is logged with the form template name and turns into false, so callers get no
        /// exception.
        /// </summary>
        public bool Generate(string path, string filename)
        {
            try
            {
                // Output is indented with tabs and written at fragment conformance level.
                XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
                xmlWriterSettings.Indent = true;
                xmlWriterSettings.IndentChars = "\t";
                xmlWriterSettings.ConformanceLevel = ConformanceLevel.Fragment;

                using (NoteXmlWriter writer = new NoteXmlWriter(Path.Combine(path, filename), xmlWriterSettings))
                {
                    // The whole tree is built in memory before CreateNodes writes it, so a field
                    // that fails to build is only missing from the output and does not abort the
                    // file.
                    CreateRootNode(writer);
                    if (writer != null)
                        writer.Flush();

                    if (writer != null)
                        writer.Close();
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(LogLevel.Error, typeof(InfoPathFormGenerator),
                              "Failed to create infopathformgenrator FormTemplate Name '{0}'", FormTemplateName, ex);
                return false;
            }
            return true;
        }
        
        #endregion

        #region protected virtual methods

        /// <summary>
        /// Emits the processing instructions first, then the root element in the "my" namespace
        /// with its namespace and xml:lang attributes, then one child subtree per template field,
        /// and finally closes the root.
        /// </summary>
        private void CreateRootNode(NoteXmlWriter writer)
        {
            CreateProcessingInstructions(writer);
            FieldElement element = new FieldElement(RootElementName, "my", MyXSDSchemaUri);
            element.Attributes.Add("xmlns", "my", null, MyXSDSchemaUri);
            // The pc namespace is declared on the root only when the template has a people picker,
            // matching the pc:Person elements that BuildBasicElement emits for such fields.
            if (_hasPeopleControl)
                element.Attributes.Add("xmlns", "pc", null, "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
            element.Attributes.Add("xml", "lang", null, "en-us");

            foreach (FieldElement fieldElement in BuildNodeFromNotesField())
                element.AddChild(fieldElement);
            CreateNodes(writer, element);
            CloseNode(writer);
        }

        /// <summary>
        /// Writes the xml declaration as a processing instruction, then the InfoPath solution and
        /// application instructions, and the attachment marker only when the template supports
        /// attachments.
        /// </summary>
        private void CreateProcessingInstructions(NoteXmlWriter writer)
        {
            string instruction = "version=\"1.0\" encoding=\"UTF-8\"";
            writer.WriteProcessingInstruction("xml", instruction);

            // The template path is escaped with SecurityElement.Escape because it is placed inside
            // a quoted href value; the name becomes the URN, the form template name and "-myXSD"
            // joined by colons.
            if (_hasPeopleControl)
                instruction = string.Format("solutionVersion=\"1.0.0.2\" productVersion=\"14.0.0\" PIVersion=\"1.0.0.0\" " +
                                             "href=\"{0}\" name=\"{1}:{2}:-{3}\"", SecurityElement.Escape(_formTemplateFilePath),
                                             "urn:schemas-microsoft-com:office:infopath", FormTemplateName, "myXSD");
            else
                instruction = string.Format("solutionVersion=\"1.0.0.1\" productVersion=\"12.0.0\" PIVersion=\"1.0.0.0\" " +
                                            "href=\"{0}\" name=\"{1}:{2}:-{3}\"", SecurityElement.Escape(_formTemplateFilePath),
                                            "urn:schemas-microsoft-com:office:infopath", FormTemplateName, "myXSD");
            
            writer.WriteProcessingInstruction("mso-infoPathSolution", instruction);
            
            // The application version progid follows the same people-picker switch as the solution
            // instruction, so the two instructions always agree.
            if(_hasPeopleControl)
                instruction = @"progid=""InfoPath.Document"" versionProgid=""InfoPath.Document.3""";
            else

                instruction = @"progid=""InfoPath.Document"" versionProgid=""InfoPath.Document.2""";
            writer.WriteProcessingInstruction("mso-application", instruction);

            if (SupportAttachment)
                writer.WriteProcessingInstruction("mso-infoPath-file-attachment-present", string.Empty);

        }

        /// <summary>
        /// Builds one top-level element per template field, in IPFields order. There are three
        /// shapes: a group element holding repeating rows for multi-value fields, a group element
        /// holding one element for hidden-section fields, and a bare element otherwise.
        /// </summary>
        private List<FieldElement> BuildNodeFromNotesField()
        {
            List<FieldElement> fieldElements = new List<FieldElement>();
            foreach (InfoPathField field in IPFields)
            {
                 // The try sits inside the loop, so an exception from one field (for example
                 // malformed rich text XHTML) is logged with the field name and only that field is
                 // left out.
                 try
                 {
                     // Multi-value people pickers and None-typed fields skip this branch; a people
                     // picker puts its several pc:Person children inside one element in
                     // BuildBasicElement instead.
                     if (field.AllowMultiValue && field.IPFieldType != InfoPathFieldType.PeoplePicker &&
                         field.IPFieldType != InfoPathFieldType.None)
                     {
                        FieldElement fieldElement = new FieldElement(field.Group.GroupSchemaName, "my", MyXSDSchemaUri);
                         FieldElement[] repeatingField;
                         // Attachment fields take their rows from _attachments and the duplicate
                         // queues rather than from _labelsToData.
                         if (field.IPFieldType == InfoPathFieldType.Attachment)
                         {
                             // Counts written attachment rows so that only the row built while i
                             // is zero gets the xsi namespace declaration.
                             int i = 0;
                             foreach (KeyValuePair<string, string> kvp in _attachments)
                             {
                                 string path = kvp.Value;
                                 bool handled = false;
                                 // When a key has a duplicate queue, every queued attachment with
                                 // a non-empty path becomes its own repeating row, and the plain
                                 // path for that key is not used if at least one row was written.
                                 if (_duplicateAttachments != null && _duplicateAttachments.ContainsKey(kvp.Key))
                                 {
                                     DuplicateNotesAttachmentQueue queue = _duplicateAttachments[kvp.Key];
                                     while (queue.Count > 0)
                                     {
                                         NotesAttachment attachment = queue.Dequeue();
                                         if (attachment != null && !string.IsNullOrEmpty(attachment.Path))
                                         {
                                             FieldElement element = new FieldElement(field.Group.RptSectionName, "my", MyXSDSchemaUri);
                                             FieldElement child = BuildBasicElementAttachment(field.Name, attachment.Path,
                                                                                              i == 0);
                                             fieldElement.AddChild(element);
                                             element.AddChild(child);
                                             handled = true;
                                             i++;
                                         }
                                     }
                                 }
                                 // Without a usable duplicate, the entry's own path is written; an
                                 // entry with an empty path adds no row.
                                 if (!handled)
                                 {
                                     FieldElement element = new FieldElement(field.Group.RptSectionName, "my", MyXSDSchemaUri);
                                     if (string.IsNullOrEmpty(path))
                                         continue;
                                     FieldElement child = BuildBasicElementAttachment(field.Name, path, i == 0);
                                     fieldElement.AddChild(element);
                                     element.AddChild(child);
                                 }
                                 i++;
                             }

                         }
                         else
                         {
                             // Non-attachment multi-value fields get one repeating row per stored
                             // value, all added under the group element.
                             repeatingField = BuildBasicElementRepeating(field);
                             fieldElement.AddChild(repeatingField);
                         }

                         fieldElements.Add(fieldElement);
                     }
                     else if (field.UseHiddenSection && field.IPFieldType != InfoPathFieldType.PeoplePicker && field.IPFieldType != InfoPathFieldType.None)
                     {
                         // Hidden-section fields are wrapped in an element named after the group
                         // name, not the group schema name used for repeating groups.
                         FieldElement element = new FieldElement(field.Group.GroupName, "my", MyXSDSchemaUri);
                         FieldElement child = BuildBasicElement(field);
                         element.AddChild(child);
                         fieldElements.Add(element);
                     }
                     else
                     {
                         FieldElement element = BuildBasicElement(field);
                         fieldElements.Add(element);
                     }
                 }
                 catch (Exception ex)
                 {
                     Log.WriteLine(LogLevel.Error, typeof(InfoPathFormGenerator), "Failed to build note from notes field '{0}'", field.Name, ex);
                 }
            }
            return fieldElements;
        }

        /// <summary>
        /// Creates the element for one field and fills its value by the stored value's runtime type
        /// and the field's control type, then adds xsi:nil for date, time, decimal and calendar
        /// fields. A field whose key has no stored value is left empty.
        /// </summary>
        private FieldElement BuildBasicElement(InfoPathField field)
        {
            FieldElement basicElement = new FieldElement(field.Name, "my", MyXSDSchemaUri);
            if (field.IPFieldType == InfoPathFieldType.Calendar)
                basicElement.Attributes.Add("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            // A time text box whose name starts with "TZ" reads the data of the field without that
            // prefix; for example "TZStart" looks up the key for "Start".
            string key = GetKeyForLabelToData(field.Name);
            if (field.IPFieldType == InfoPathFieldType.TextBox && field.IPTextBoxType == InfoPathFieldTextType.Time && field.Name.StartsWith("TZ"))
                key = GetKeyForLabelToData(field.Name.Substring(2));

            // The key is converted with NotesUtils.ConvertToLMBCS before the lookup, so stored
            // keys are expected in that converted form.
            key = NotesUtils.ConvertToLMBCS(key);
            if (_labelsToData != null && _labelsToData.ContainsKey(key))
            {
                if (field.IPFieldType == InfoPathFieldType.CheckBox)
                {
                    // A checkbox key is split at '-' and its first part names the keyword field
                    // that holds the selected values; for example "Color-Red" reads the list
                    // stored under "Color".
                    string[] split = key.Split('-');
                    if (_labelsToData.ContainsKey(split[0]))
                    {
                        List<string> keywordvalues;

                        if (!_keywordToSelected.ContainsKey(split[0]))
                            keywordvalues = _keywordToSelected[split[0]] = NotesUtils.GetListString(_labelsToData[split[0]]);
                        else
                            keywordvalues = _keywordToSelected[split[0]];

                        // The checkbox is "true" only when the keyword field's values contain this
                        // box's CheckState; otherwise it is "false".
                        if (keywordvalues.Contains(field.CheckState))
                            basicElement.Value = "true";
                        else
                            basicElement.Value = "false";
                    }
                }
                else if (field.IPFieldType == InfoPathFieldType.RadioButton)
                {
                    // A radio button keeps only the first value of the stored list; an empty list
                    // leaves the element empty.
                    List<string> keywordvalue = NotesUtils.GetListString(_labelsToData[key]);
                    if (keywordvalue.Count > 0)
                        basicElement.Value = XmlUtils.GetValidXmlString(keywordvalue[0], "");
                }
                else if (field.IPFieldType == InfoPathFieldType.TimeZone)
                {
                    if (_labelsToData[key] != null)
                    {
                        string tmpValue = _labelsToData[key].ToString();
                        string timeZoneString;
                        // For the file field, the raw value is first replaced by its entry in
                        // NotesUtils.OriginalFieldValues when one exists.
                        if (key == _fileFieldName && NotesUtils.OriginalFieldValues.TryGetValue(tmpValue, out timeZoneString))
                            timeZoneString = XmlUtils.GetValidXmlString(timeZoneString, " ");
                        else
                            timeZoneString = XmlUtils.GetValidXmlString(tmpValue, " ");
                        try
                        {
                            // Keeps the text after the last '$', then the text after the first
                            // '='; for example "A=1$Z=XYZ" becomes "Z=XYZ" and then "XYZ", and
                            // text without either character is kept whole.
                            timeZoneString = timeZoneString.Substring(timeZoneString.LastIndexOf('$') + 1);
                            basicElement.Value = (timeZoneString.Substring(timeZoneString.IndexOf('=') + 1));
                        }
                        catch
                        {
                            // Any failure in this extraction falls back to the value "GMT" and
                            // logs a warning.
                            Log.WriteLine(LogLevel.Warn, "InfoPathFormGenerator", @"TimeZone is not valid. Greenwich mean time will be used instead");
                            basicElement.Value = "GMT";
                        }
                    }

                }
                else if (field.IPFieldType == InfoPathFieldType.TextBox && field.IPTextBoxType == InfoPathFieldTextType.Password)
                {
                    // Password boxes are always written as six asterisks, whatever the stored
                    // value.
                    basicElement.Value = "******";
                }
                else if (_labelsToData[key] != null && field.IPFieldType == InfoPathFieldType.TextBox && field.IPTextBoxType == InfoPathFieldTextType.Percent)
                {
                    // Percent values are scaled by 100 and suffixed with " %"; for example "0.25"
                    // parses to 0.25 and is written as "25.00 %", while text that does not parse
                    // leaves the element empty.
                    string tmpValue = _labelsToData[key].ToString();
                    string valueFromOriginal;
                    if (key == _fileFieldName && NotesUtils.OriginalFieldValues.TryGetValue(tmpValue, out valueFromOriginal))
                        tmpValue = valueFromOriginal;
                    decimal dec;
                    if (Decimal.TryParse(tmpValue, out dec))
                        basicElement.Value = XmlUtils.GetValidXmlString((dec * 100).ToString() + " %", " ");
                    else
                        basicElement.Value = string.Empty;

                }
                else if (field.IPFieldType == InfoPathFieldType.TextBox && field.IPTextBoxType == InfoPathFieldTextType.User)
                {
                    // A user text box accepts a string or a list of strings; list items are joined
                    // with ';', so ["A","B"] gives "A;B", before
                    // NotesUtils.StripLotusNotesUserHeaders processes the whole result.
                    object fieldValue = _labelsToData[key];
                    string value = string.Empty;
                    if (fieldValue is string)
                    {
                        value = XmlUtils.GetValidXmlString(fieldValue.ToString(), " ");
                    }
                    else if (fieldValue is List<string>)
                    {
                        foreach (string item in (List<string>) fieldValue)
                            if (string.IsNullOrEmpty(value))
                                value = XmlUtils.GetValidXmlString(item, " ");
                            else
                                value = value + ";" + XmlUtils.GetValidXmlString(item, " ");
                    }
                    basicElement.Value = NotesUtils.StripLotusNotesUserHeaders(value);
                }
                else if (_labelsToData[key] is List<string>)
                {
                    List<string> tmpValues = (_labelsToData[key] as List<string>);
                    // For date or time fields only the first list value is formatted; if
                    // formatting throws, every value is appended raw, each followed by a space.
                    if (field.IPFieldType == InfoPathFieldType.Calendar || (field.IPFieldType == InfoPathFieldType.TextBox && (field.IPTextBoxType == InfoPathFieldTextType.Date  || field.IPTextBoxType == InfoPathFieldTextType.Time)))
                    {
                        try
                        {
                            if (tmpValues != null && tmpValues.Count > 0)
                                basicElement.Value = GetFormattedDateTimeValue(field, tmpValues[0]);
                        }
                        catch
                        {
                            foreach (string value in tmpValues)
                                basicElement.Value += XmlUtils.GetValidXmlString(value, " ") + " ";
                        }
                    }
                    else if (field.IPFieldType == InfoPathFieldType.PeoplePicker)
                    {
                        // Each list value becomes one pc:Person. The value itself is looked up as
                        // a key in _labelsToData to find its account type, and a "User" type gets
                        // an AccountId of domain\value.
                        string domain = NotesUtils.GetDomainName();
                        foreach (string value in tmpValues)
                        {
                            string displayType = string.Empty;
                            if (_labelsToData.ContainsKey(value))
                                displayType = _labelsToData[value] as string;
                            FieldElement peoplePicker = new FieldElement("Person", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                            FieldElement displayName = new FieldElement("DisplayName", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                            displayName.Value = XmlUtils.GetValidXmlString(value, " ");
                            FieldElement accountId = new FieldElement("AccountId", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");

                            if (displayType == "User")
                                accountId.Value = string.Format(@"{0}\{1}", domain, value);
                            else
                                accountId.Value = value;

                            FieldElement accountType = new FieldElement("AccountType", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                            // A missing or empty type is written as AccountType "User", but the
                            // domain prefix is added only when the looked-up type is exactly
                            // "User".
                            accountType.Value = (string.IsNullOrEmpty(displayType)) ? "User" : displayType;
                            
                            basicElement.AddChild(peoplePicker);
                            peoplePicker.AddChild(displayName);
                            peoplePicker.AddChild(accountId);
                            peoplePicker.AddChild(accountType);

                        }
                        
                    }
                    else if (tmpValues != null && tmpValues.Count > 0)
                    {
                        // Other string lists are joined with spaces, with a trailing space; for
                        // example ["a","b"] gives "a b ".
                        foreach (string value in tmpValues)
                            basicElement.Value += XmlUtils.GetValidXmlString(value, " ") + " ";
                    }

                }
                else if (_labelsToData[key] is List<int>)
                {
                    List<int> tmpValues = (_labelsToData[key] as List<int>);
                    if (tmpValues != null && tmpValues.Count > 0)
                    {
                        // Integer lists are joined with "; " and the trailing separator is
                        // trimmed, so [1,2] gives "1; 2"; double lists below are handled the same
                        // way.
                        foreach (int value in tmpValues)
                            basicElement.Value += value + "; ";
                        if (!string.IsNullOrEmpty(basicElement.Value))
                            basicElement.Value = basicElement.Value.TrimEnd(new char[] { ';', ' ' });
                    }
                }
                else if (_labelsToData[key] is List<double>)
                {
                    List<double> tmpValues = (_labelsToData[key] as List<double>);
                    if (tmpValues != null && tmpValues.Count > 0)
                    {
                        foreach (double value in tmpValues)
                            basicElement.Value += value + "; ";
                        if (!string.IsNullOrEmpty(basicElement.Value))
                            basicElement.Value = basicElement.Value.TrimEnd(new char[] { ';', ' ' });
                    }
                }
                else if (_labelsToData[key] is NotesRichText || _labelsToData[key] is List<NotesRichText>)
                {
                    // Rich text elements get their value from _richTextLabelsToData under the same
                    // key, not from the NotesRichText object itself.
                    basicElement.IsRichTextField = true;
                    BuildRichTextElement(basicElement, key);
                }
                else if (_labelsToData[key] is NotesTimeDateRange)
                {
                    NotesTimeDateRange tmpValue = _labelsToData[key] as NotesTimeDateRange;
                    // A date range is written as its smallest date, and only when it has one;
                    // otherwise the element stays empty.
                    if (tmpValue != null && tmpValue.HasSmallestDate)
                        basicElement.Value = GetFormattedDateTimeValue(field, tmpValue);
                }
                else
                {
                    
                    // Scalar date and time values are formatted from their ToString text, so a
                    // DateTime is reparsed by GetFormattedDateTimeValue.
                    if (field.IPFieldType == InfoPathFieldType.Calendar || (field.IPFieldType == InfoPathFieldType.TextBox && (field.IPTextBoxType == InfoPathFieldTextType.Date || field.IPTextBoxType == InfoPathFieldTextType.Time)))
                    {
                        if (_labelsToData[key] != null)
                        {
                            basicElement.Value = GetFormattedDateTimeValue(field, _labelsToData[key].ToString());
                        }
                    }
                    else if (field.IPFieldType == InfoPathFieldType.PeoplePicker)
                    {
                        // A single people-picker value follows the same rules as the list case:
                        // its own text is looked up for the account type, and "User" gets the
                        // domain prefix.
                        string displayType = string.Empty;
                        string value = string.Empty;
                        if(_labelsToData[key] != null)
                            value = XmlUtils.GetValidXmlString(_labelsToData[key].ToString(), " ");
                        if (_labelsToData.ContainsKey(value))
                            displayType = _labelsToData[value] as string;
                        FieldElement peoplePicker = new FieldElement("Person", "pc",
                                                                     "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                        FieldElement displayName = new FieldElement("DisplayName", "pc", "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                        if (value != null)
                            displayName.Value = value;

                        FieldElement accountId = new FieldElement("AccountId", "pc",
                                                                  "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                        if (displayType == "User")
                            accountId.Value = string.Format(@"{0}\{1}", NotesUtils.GetDomainName(), value);
                        else
                            accountId.Value = value;

                        FieldElement accountType = new FieldElement("AccountType", "pc",
                                                                    "http://schemas.microsoft.com/office/infopath/2007/PartnerControls");
                        accountType.Value = (string.IsNullOrEmpty(displayType)) ? "User" : displayType;
                       


                        basicElement.AddChild(peoplePicker);
                        peoplePicker.AddChild(displayName);
                        peoplePicker.AddChild(accountId);
                        peoplePicker.AddChild(accountType);
                        
                    }
                    else if (_labelsToData[key] != null)
                    {
                        // The remaining scalar values are written as text, with the file field
                        // first mapped through NotesUtils.OriginalFieldValues when a match exists.
                        string tmpValue = _labelsToData[key].ToString();
                        string valueFromOriginal;
                        if (key == _fileFieldName && NotesUtils.OriginalFieldValues.TryGetValue(tmpValue, out valueFromOriginal))
                            basicElement.Value = XmlUtils.GetValidXmlString(valueFromOriginal, " ");
                        else
                            basicElement.Value = XmlUtils.GetValidXmlString(tmpValue, " ");
                    }
                }
            }

            if (field.IPTextBoxType == InfoPathFieldTextType.Currency && field.Format != null &&
                !string.IsNullOrEmpty(basicElement.Value))
            {
                basicElement.Value = basicElement.Value;
            }
            // Calendar fields and decimal, date or time text boxes get xsi:nil "true" when their
            // value is empty and "false" otherwise.
            if (field.IPFieldType == InfoPathFieldType.Calendar ||
                (field.IPFieldType == InfoPathFieldType.TextBox &&
                 (field.IPTextBoxType == InfoPathFieldTextType.Decimal || field.IPTextBoxType == InfoPathFieldTextType.Date || field.IPTextBoxType == InfoPathFieldTextType.Time)))
            {
                if (string.IsNullOrEmpty(basicElement.Value))
                    basicElement.Attributes.Add("xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
                else
                    basicElement.Attributes.Add("xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", "false");
            }
            return basicElement;
        }

        /// <summary>
        /// Turns a multi-value field's stored data into one repeating row per value, each an
        /// element named after the group's repeating section that wraps an element named after the
        /// field. A missing key yields an empty array.
        /// </summary>
        private FieldElement[] BuildBasicElementRepeating(InfoPathField field)
        {
            List<string> values = new List<string>(0);
            string key = GetKeyForLabelToData(field.Name);
            if (field.IPFieldType == InfoPathFieldType.TextBox && field.IPTextBoxType == InfoPathFieldTextType.Time && field.Name.StartsWith("TZ"))
                key = GetKeyForLabelToData(field.Name.Substring(2));
            
            if (_labelsToData != null && _labelsToData.ContainsKey(key))
            {
                // A string list is used as is, with no date formatting, while numbers are
                // converted with ToString and date ranges and scalars go through
                // GetFormattedDateTimeValue.
                if (_labelsToData[key] is List<string>)
                {
                    values = (_labelsToData[key] as List<string>);
                }
                else if (_labelsToData[key] is List<int>)
                {
                    List<int> tmpValues = (_labelsToData[key] as List<int>);
                    if (tmpValues != null && tmpValues.Count > 0)
                    {
                        foreach (int value in tmpValues)
                            values.Add(value.ToString());
                    }

                }
                else if (_labelsToData[key] is List<double>)
                {
                    List<double> tmpValues = (_labelsToData[key] as List<double>);
                    if (tmpValues != null && tmpValues.Count > 0)
                    {
                        foreach (double value in tmpValues)
                            values.Add(value.ToString());
                    }

                }
                else if (_labelsToData[key] is NotesTimeDateRange)
                {
                    NotesTimeDateRange tmpValues = _labelsToData[key] as NotesTimeDateRange;
                    if (tmpValues != null)
                    {
                        // A date range is expanded into its string list, and each entry is
                        // formatted separately and becomes its own row.
                        List<string> stringNotes = tmpValues.ToStringList();
                        foreach (string value in stringNotes)
                            values.Add(GetFormattedDateTimeValue(field, value));
                    }
                }
                else if (_labelsToData[key] != null)
                {
                    values.Add(GetFormattedDateTimeValue(field, XmlUtils.GetValidXmlString(_labelsToData[key].ToString(), " ")));
                }
            }
            List<FieldElement> fieldElements = new List<FieldElement>(0);
            if (values != null && values.Count > 0)
            {
                foreach (string value in values)
                {
                    FieldElement element = new FieldElement(field.Group.RptSectionName, "my", MyXSDSchemaUri);
                    FieldElement child = new FieldElement(field.Name, "my", MyXSDSchemaUri);
                    // Each row's value is passed through XmlUtils.GetValidXmlString with " " as
                    // the second argument.
                    child.Value = XmlUtils.GetValidXmlString(value, " ");
                    if (field.IPTextBoxType == InfoPathFieldTextType.Currency && field.Format != null)
                    {
                        child.Value = child.Value;
                    }
                    // Only calendar rows get xsi:nil here; an empty value gives "true", otherwise
                    // "false".
                    if (field.IPFieldType == InfoPathFieldType.Calendar)
                    {
                        if (string.IsNullOrEmpty(child.Value))
                            child.Attributes.Add("xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
                        else
                            child.Attributes.Add("xsi", "nil", "http://www.w3.org/2001/XMLSchema-instance", "false");
                    }
                    
                    element.AddChild(child);
                    fieldElements.Add(element);
                }
            }

            return fieldElements.ToArray();
        }

        /// <summary>
        /// Formats the range's smallest date by the field's Format prefix: "date" keeps only the
        /// date part and "time" only the time part; any other format uses DateTime.ToString.
        /// </summary>
        private static string GetFormattedDateTimeValue(InfoPathField field, NotesTimeDateRange dt)
        {
            string value = dt.GetSmallestDate().ToString();            
            if (field.Format != null && field.Format.StartsWith("\"date\""))
            {
                // The "u" pattern gives text such as "2008-04-10 13:30:00Z", and cutting at the
                // first space leaves "2008-04-10".
                value = string.Format("{0:u}", dt.GetSmallestDate());
                if (!string.IsNullOrEmpty(value))
                    if (value.Contains(" "))
                        value = value.Substring(0, value.IndexOf(" "));
            }
            else if (field.Format != null && field.Format.StartsWith("\"time\""))
            {
                // The "s" pattern gives text such as "2008-04-10T13:30:00", and the part after 'T'
                // leaves "13:30:00".
                value = string.Format("{0:s}", dt.GetSmallestDate());
                if (!string.IsNullOrEmpty(value))
                    if (value.Contains("T"))
                        value = value.Substring(value.IndexOf("T") + 1);
            }
            return value;            
        }

        /// <summary>
        /// Parses the text as a DateTime when possible and then applies the same date or time
        /// trimming as the range overload. For unparsable text the format pattern has no effect on
        /// a string, so the raw text is only cut at its first space or after its first 'T'.
        /// </summary>
        private static string GetFormattedDateTimeValue(InfoPathField field, string dt)
        {
            object dateToFormat = dt;
            string value = dt;
            DateTime tempDateTime;
            if (DateTime.TryParse(dt, out tempDateTime))
                dateToFormat = tempDateTime;
            
            if (field.Format != null && field.Format.StartsWith("\"date\""))
            {
                value = string.Format("{0:u}", dateToFormat);
                if (!string.IsNullOrEmpty(value))
                    if (value.Contains(" "))
                        value = value.Substring(0, value.IndexOf(" "));
            }
            else if (field.Format != null && field.Format.StartsWith("\"time\""))
            {
                value = string.Format("{0:s}", dateToFormat);
                if (!string.IsNullOrEmpty(value))
                    if (value.Contains("T"))
                        value = value.Substring(value.IndexOf("T") + 1);
            }
            return value;
        }



        /// <summary>
        /// Creates one attachment element whose value is the path passed through
        /// NotesUtils.ToBase64String; only the first attachment row declares the xsi namespace.
        /// </summary>
        private FieldElement BuildBasicElementAttachment(string fieldName, string path, bool isFirstAttachment)
        {

            FieldElement basicElement = new FieldElement(fieldName, "my", MyXSDSchemaUri);
            if (isFirstAttachment)
            {
                basicElement.Attributes.Add("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            }
            basicElement.Value = NotesUtils.ToBase64String(path);
            return basicElement;
        }

        /// <summary>
        /// Prefers the field name when it is itself a data key, then the alias from
        /// _modifiedFields, and otherwise returns the name unchanged so the caller's lookup simply
        /// misses.
        /// </summary>
        private string GetKeyForLabelToData(string fieldName)
        {
            
            if (_labelsToData.ContainsKey(fieldName))
                return fieldName;
            if (_modifiedFields.ContainsKey(fieldName))
                return _modifiedFields[fieldName];
            return fieldName;
        }

        /// <summary>
        /// Leaves the value untouched when no non-empty XHTML is stored for the key; a malformed
        /// string makes LoadXml throw, which skips the whole field in BuildNodeFromNotesField.
        /// </summary>
        private void BuildRichTextElement(FieldElement fieldElement, string richTextFieldName)
        {
            if(_richTextLabelsToData == null || !_richTextLabelsToData.ContainsKey(richTextFieldName) || string.IsNullOrEmpty(_richTextLabelsToData[richTextFieldName]))
                return;

            XmlDocument doc = new XmlDocument();
            // With the resolver set to null, no external DTDs or entities are fetched while the
            // stored XHTML is loaded.
            doc.XmlResolver = null;
            doc.LoadXml(_richTextLabelsToData[richTextFieldName]);
            XmlNodeList list = doc.GetElementsByTagName("body");
            if (list.Count >= 1)
            {
                
                // Moves every child of the first body element into a new XHTML div, so the stored
                // value is the body content without the html and body wrappers; appending a node
                // removes it from body, which ends the loop.
                XmlNode div = doc.CreateElement("div", @"http://www.w3.org/1999/xhtml");
                XmlNode body = list[0];
                while (body.FirstChild != null)
                    div.AppendChild(body.FirstChild);
                fieldElement.Value = div.OuterXml;
            }
        }

        #endregion
    }
}
