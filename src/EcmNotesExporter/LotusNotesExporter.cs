#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Talnelio.Common;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;
using Talnelio.Common.ExecutionReport;
using Talnelio.Common.EcmExporter.MessageBoxes;

#endregion

namespace Talnelio.Common.EcmNotesExporter
{
    public partial class LotusNotesExporter : PauseAndResume, IEcmXmlStoreExporter, ITemplatesProvider
    {
        /// <summary>
        /// This returns null when the property has no mapped Notes field. It also returns null when
        /// a non-rich-text value is requested from an item that is not a NotesDataItem.
        /// </summary>
        public string GetPropertyValue(Item item, Property property, bool isRichText)
        {
            NotesField notesField;
            string retv = null;

            if (_propertyToField.TryGetValue(property, out notesField))
            {
                if (isRichText)
                {
                    retv = GetRichTextPropertyValue(item, notesField.Name);
                }
                else if (item is NotesDataItem)
                {
                    retv = ((NotesDataItem)item).Document.GetFieldText(notesField.Name);
                }
            }

            return retv;
        }

        private string GetRichTextPropertyValue(Item item, string fieldName)
        {
            // This key must match the one built in AddRichTextPropertyValue. The entry is removed
            // after one read, so a second request for the same field returns an empty string
            // rather than null.
            string uniqueDocumentId = item.Parent.Href + "_" + item.Href + "_" + fieldName;
            string path = string.Empty;
            if (_documentUniqueIdToPaths.ContainsKey(uniqueDocumentId))
            {
                path = File.ReadAllText(_documentUniqueIdToPaths[uniqueDocumentId]);
                _documentUniqueIdToPaths.Remove(uniqueDocumentId);
            }

            return path;
        }

        private static void AddPropertyValue(Item item, Property property, object value)
        {
            if (value == null)
            {
                return;
            }

            if (value is string && string.IsNullOrEmpty(value.ToString()))
            {
                return;
            }

            if (value is DateTime && string.IsNullOrEmpty(value.ToString()))
            {
                return;
            }

            if (property.PropertyType == PropertyType.MultiUser && value is String[])
            {
                value = new List<string>((String[])value);
            }

            // After the previous step, any MultiUser value that is not already a list, including a
            // plain string, becomes a one-element list. MultiUser values therefore always take the
            // List<string> branch below.
            if (property.PropertyType == PropertyType.MultiUser &&
                !(value is List<string>) && !(value is String[]))
            {
                value = new List<string> {value.ToString()};
            }

            // Text is made XML-safe, with invalid characters replaced by a space. For Choice and
            // MultiChoice, each new value is appended to the property's choice list so the list
            // covers every value seen.
            if (value is string)
            {
                string val = XmlUtils.GetValidXmlString(value.ToString(), " ");
                item.AddPropertyValue(property, val);
                if ((property.PropertyType == PropertyType.Choice ||
                     property.PropertyType == PropertyType.MultiChoice) &&
                    !item.PropertySet.GetPropertyById(property.Id).Choices.Contains(val))
                {
                    item.PropertySet.GetPropertyById(property.Id).Choices.Add(val);
                }
            }
            else if (value is List<string>)
            {
                List<string> vals = value as List<string>;
                // An empty list stores nothing.
                if (vals.Count == 0)
                {
                    return;
                }
                // A single non-empty entry for a property that is not a choice or user type is
                // stored as a plain string rather than an array. A single empty entry falls
                // through to the loop below and ends up storing nothing.
                if (property.PropertyType != PropertyType.Choice &&
                    property.PropertyType != PropertyType.MultiChoice &&
                    property.PropertyType != PropertyType.MultiUser &&
                    vals.Count == 1 && !string.IsNullOrEmpty(vals[0]))
                {
                    string val = XmlUtils.GetValidXmlString(vals[0], " ");
                    item.AddPropertyValue(property, val);
                    if (property.PropertyType == PropertyType.Choice ||
                        property.PropertyType == PropertyType.MultiChoice)
                    {
                        if (
                            !item.PropertySet.GetPropertyById(property.Id).Choices.
                                  Contains(val))
                        {
                            item.PropertySet.GetPropertyById(property.Id).Choices.Add(val);
                        }
                    }
                }
                else
                {
                    // Null and empty entries are dropped, and the array is stored only if
                    // something remains. For example, {"a", "", "b"} stores ["a", "b"], while {"",
                    // null} stores nothing.
                    bool addValue = false;
                    List<string> newValue = new List<string>(vals.Count);
                    foreach (string v in vals)
                    {
                        if (!string.IsNullOrEmpty(v))
                        {
                            addValue = true;
                            string val = XmlUtils.GetValidXmlString(v, " ");

                            newValue.Add(val);
                            if (property.PropertyType == PropertyType.Choice ||
                                property.PropertyType == PropertyType.MultiChoice)
                            {
                                if (
                                    !item.PropertySet.GetPropertyById(property.Id).Choices.
                                          Contains(val))
                                {
                                    item.PropertySet.GetPropertyById(property.Id).Choices.Add(val);
                                }
                            }
                        }
                    }

                    if (addValue)
                    {
                        item.AddPropertyValue(property, newValue.ToArray());
                    }
                }
            }
            else if (property.PropertyType == PropertyType.User ||
                     property.PropertyType == PropertyType.MultiUser)
            {
                Log.WriteLine(LogLevel.WARNING, "LotusNotesExporter",
                              "Ignoring the value of property '{0}' of type '{1}' as value is not a valid string. ",
                              property.Title, property.PropertyType);
            }
            else if (property.PropertyType == PropertyType.Choice ||
                     property.PropertyType == PropertyType.MultiChoice)
            {
                if (value is DateTime)
                {
                    string val = XmlUtils.GetValidXmlString(value.ToString(), " ");
                    if (!item.PropertySet.GetPropertyById(property.Id).Choices.Contains(val))
                    {
                        item.PropertySet.GetPropertyById(property.Id).Choices.Add(val);
                    }
                    item.AddPropertyValue(property, val);
                }
                else
                {
                    // Strings were handled above, so only collections are enumerated here, and
                    // each element is registered as a choice. A non-enumerable value is stored
                    // without being added to the choice list.
                    IEnumerable vals = value as IEnumerable;
                    if (vals != null)
                    {
                        foreach (var v in vals)
                        {
                            if (!item.PropertySet.GetPropertyById(property.Id).Choices.Contains(v))
                            {
                                item.PropertySet.GetPropertyById(property.Id).Choices.Add(v);
                            }
                        }
                    }

                    item.AddPropertyValue(property, value);
                }
            }
            else
            {
                item.AddPropertyValue(property, value);
            }
        }

        /// <summary>
        /// Notes user headers are stripped from a string or from each list entry. Any other type,
        /// such as the converted dates passed in by GetItemProperties, goes straight to
        /// AddPropertyValue.
        /// </summary>
        private static void AddUserPropertyValue(Item item, Property property,
                                                 object value)
        {
            if (value is string)
            {
                AddPropertyValue(item, property,
                                 NotesUtils.StripLotusNotesUserHeaders(value.ToString()));
            }
            else if (value is List<string>)
            {
                var stripedValues = new List<string>();
                foreach (string userName in (List<string>)value)
                {
                    stripedValues.Add(NotesUtils.StripLotusNotesUserHeaders(userName));
                }
                AddPropertyValue(item, property, stripedValues);
            }
            else
            {
                AddPropertyValue(item, property, value);
            }
        }

        private void AddRichTextPropertyValue(Item item, Property property)
        {
            NotesField notesField;
            if (_propertyToField.TryGetValue(property, out notesField))
            {
                // The cast requires a NotesDataItem; any other item type throws
                // InvalidCastException here.
                NotesDocument doc = ((NotesDataItem)item).Document;
                string html = doc.GetFieldHTML(notesField.Name, doc.Attachments, _customOptions, ExecutionReport);
                // Empty HTML returns before AddPropertyValueEx, so the property gets no value at
                // all.
                if (string.IsNullOrEmpty(html))
                {
                    return;
                }
                // This uses the same key shape as GetRichTextPropertyValue, which consumes the
                // entry. Only the first value stored for a key is kept until it is read.
                string uniqueDocumentId = item.Parent.Href + "_" + item.Href + "_" + notesField.Name;
                if (!_documentUniqueIdToPaths.ContainsKey(uniqueDocumentId))
                {
                    _documentUniqueIdToPaths[uniqueDocumentId] = html;
                }
            }

            ((NotesDataItem)item).AddPropertyValueEx(property, this, true);
        }

        private void AddRichTextPropertyTextValue(Item item, Property property)
        {
            ((NotesDataItem)item).AddPropertyValueEx(property, this, false);
        }

        private void AddDocumentExtraPropertiesToFormPropertySet(NotesDocument doc,
                                                                 PropertySet propertySet)
        {
            foreach (NotesField field in doc.DocumentFieldsNotInTheForm)
            {
                // Names starting with "$" are kept only when ShowSystemProperties is set.
                if (_customOptions.ShowSystemProperties || !field.Name.StartsWith("$"))
                {
                    if (field.Type != NotesFieldType.Collation &&
                        field.Type != NotesFieldType.Formula &&
                        field.Type != NotesFieldType.Object &&
                        field.Type != NotesFieldType.Signature &&
                        field.Type != NotesFieldType.Undefined &&
                        field.Type != NotesFieldType.ViewFormat &&
                        string.Compare(field.Name, "LotusNotes.Form") != 0 &&
                        string.Compare(field.Name, "$UPDATEDBY") != 0)
                    {
                        foreach (string formName in doc.AllForms)
                        {
                            // properties[0] requires GetOrCreateProperties to return at least one
                            // property, and that first one stands for the whole group in the
                            // duplicate check. Both paths break, so only the first name in
                            // AllForms is ever used.
                            Property[] properties = GetOrCreateProperties(field, formName).
                                                        ToArray();
                            if (propertySet.Contains(properties[0]))
                            {
                                break;
                            }
                            propertySet.AddProperties(properties);
                            break;
                        }
                    }
                }
            }
            // Every set gets the Notes identifier property, added only once.
            if (!propertySet.Contains(NotesIdentifierProperty))
            {
                propertySet.AddProperty(NotesIdentifierProperty);
            }

            if (IsCalendarItem(doc))
            {
                if (!propertySet.Contains(StartTimeProperty))
                {
                    propertySet.AddProperty(StartTimeProperty);
                }
                if (!propertySet.Contains(EndTimeProperty))
                {
                    propertySet.AddProperty(EndTimeProperty);
                }
            }

            // Checking for recurring events.
            if (doc.GetFieldValue("$CSFLAGS") != null &&
                doc.GetFieldValue("$CSFLAGS").ToString().Contains("i") &&
                doc.GetFieldValue("Repeats") != null &&
                doc.GetFieldValue("Repeats").ToString() == "1")
            {
                // Recurring entries get start and end time with the same duplicate check used for
                // calendar items, so a document that is both gets each property only once.
                if (!propertySet.Contains(StartTimeProperty))
                {
                    propertySet.AddProperty(StartTimeProperty);
                }
                if (!propertySet.Contains(EndTimeProperty))
                {
                    propertySet.AddProperty(EndTimeProperty);
                }
                if (!propertySet.Contains(IsRecurringProperty))
                {
                    propertySet.AddProperty(IsRecurringProperty);
                }
                if (!propertySet.Contains(RecurrenceProperty))
                {
                    propertySet.AddProperty(RecurrenceProperty);
                }
                if (!propertySet.Contains(RecurrenceInformationProperty))
                {
                    propertySet.AddProperty(RecurrenceInformationProperty);
                }
            }

            // The extra fields are consumed here. A second call for the same document would fail
            // at the foreach over DocumentFieldsNotInTheForm, so this must run only once per
            // document.
            doc.DocumentFieldsNotInTheForm.Clear();
            doc.DocumentFieldsNotInTheForm = null;
        }

        private NotesForm GetRenderingForm(NotesDocument doc)
        {
            return doc.GetRenderingForm(_allNotesForms, GetDuplicateForms(doc.Form));
        }

        /// <summary>
        /// A name counts as a duplicate only when more than one form is registered under it. A
        /// missing dictionary or a single entry means it is not a duplicate.
        /// </summary>
        private bool IsDuplicateForm(string formName)
        {
            return _duplicateNotesForms != null &&
                   _duplicateNotesForms.ContainsKey(formName) && _duplicateNotesForms[formName].Count > 1;
        }

        private List<NotesForm> GetDuplicateForms(string formName)
        {
            return IsDuplicateForm(formName) ? _duplicateNotesForms[formName] : null;
        }

        /// <summary>
        /// This always returns false. The caller uses customFieldValue whenever it is not empty, so
        /// an empty result leaves the original value in place.
        /// </summary>
        private bool ProcessCustomTextField(string val, CDEXTFIELD extField, out string customFieldValue)
        {
            customFieldValue = string.Empty;

            CDEXTFIELD_FLAGS2 extFieldTypeFlag = (CDEXTFIELD_FLAGS2)extField.Flags2;

            if ((extFieldTypeFlag & CDEXTFIELD_FLAGS2.FEXT_TIMEZONE) == CDEXTFIELD_FLAGS2.FEXT_TIMEZONE)
            {
                // The value is split on '$'. The text after '=' in the first segment is the
                // offset, and the text after '=' in the last segment is the zone name. The sign is
                // inverted: "Z=-3$N=Zone" gives "(GMT+3) Zone" and "Z=3$N=Zone" gives "(GMT-3)
                // Zone". Offsets of up to four characters are used as they are, with '-' removed.
                var values = val.Split('$');
                var timeZone = values[0].Split('=');
                try
                {
                    string diffHours = timeZone[1].Replace("-", "");
                    if (timeZone[1].Length > 4)
                    {
                        diffHours = timeZone[1].Substring(timeZone[1].Length - 2);
                        diffHours = diffHours + ":" + timeZone[1].Substring(timeZone[1].Length - 4, 2);
                    }
                    customFieldValue = "(GMT";
                    if (timeZone[1].Contains("-"))
                    {
                        customFieldValue = customFieldValue + "+" + diffHours + ") ";
                    }
                    else
                    {
                        customFieldValue = customFieldValue + "-" + diffHours + ") ";
                    }
                    var zoneName = values[values.Length - 1].Split('=');
                    customFieldValue = customFieldValue + zoneName[1];
                }
                catch
                {
                    Log.WriteLine(LogLevel.WARNING, "CDDocumentContextBuilder",
                              "TimeZone is not a valid. Local time will be used instead");
                    customFieldValue = "Local time";
                }
                
                return false;
            }
            if ((extFieldTypeFlag & CDEXTFIELD_FLAGS2.FEXT_PASSWORD) == CDEXTFIELD_FLAGS2.FEXT_PASSWORD)
            {
                // The mask keeps the length, so "abc" becomes "***".
                customFieldValue = new string('*', val.Length);
                return false;
            }

            return false;
        }

        private PropertySet GetDocumentPropertySet(NotesDocument doc)
        {
            string formName = "Form: " + RemoveSpecialCharacters(doc.Form);
            PropertySet propertySet;
            string titleFieldName = string.Empty;

            if (!_formNameToPropertySet.TryGetValue(formName, out propertySet))
            {
                Property titleProperty = null;

                var properties = new List<Property>();
                foreach (string form in doc.AllForms)
                {
                    NotesForm renderingForm = GetRenderingForm(doc);
                    if (renderingForm != null)
                    {
                        if (IsDuplicateForm(form))
                        {
                            formName = "Form: " + renderingForm.ToString().Replace('|', ' ');
                            if (_formNameToPropertySet.TryGetValue(formName, out propertySet))
                            {
                                // This early return also skips
                                // AddDocumentExtraPropertiesToFormPropertySet for this document,
                                // so its extra fields are neither merged nor cleared.
                                return propertySet;
                            }
                        }

                        if (_customOptions.FormFieldNameEntries != null)
                        {
                            foreach (string formTitle in renderingForm.Titles)
                            {
                                if (_customOptions.FormFieldNameEntries.
                                                   TryGetValue(formTitle, out titleFieldName))
                                {
                                    break;
                                }
                            }
                        }
                        foreach (NotesField field in renderingForm.Fields)
                        {
                            try
                            {
                                // Stopping leaves only the field loop. The property set is still
                                // created and cached below with the fields gathered so far.
                                if (_psi.StopSignaled)
                                {
                                    break;
                                }
                                if (_psi.PausedSignaled)
                                {
                                    // This blocks until the exporter is resumed.
                                    WaitOne();
                                }

                                if (!_customOptions.ShowSystemProperties &&
                                    field.Name.StartsWith("$"))
                                {
                                    continue;
                                }
                                string renamed;
                                List<Property> fieldProperties;
                                // A renamed field keeps its original type but gets its properties
                                // under the new name.
                                if (doc.GetRenamedField(field.Name, out renamed))
                                {
                                    var renames = new NotesField(renamed, field.Type);
                                    fieldProperties = GetOrCreateProperties(renames, form);
                                }
                                else
                                {
                                    fieldProperties = GetOrCreateProperties(field, form);
                                }

                                properties.AddRange(fieldProperties);
                                // The title field match ignores case, and the field's first
                                // property becomes the display name.
                                if (!string.IsNullOrEmpty(titleFieldName) &&
                                    string.Compare(field.Name, titleFieldName, true) == 0 &&
                                    fieldProperties.Count > 0)
                                {
                                    titleProperty = fieldProperties[0];
                                }
                            }
                            catch (Exception)
                            {
                                // One bad field is logged and skipped, so the rest of the form
                                // still produces properties.
                                Log.WriteLine(LogLevel.ERROR,
                                              typeof(LotusNotesExporter),
                                              "Failed to create property set using field '{0}'",
                                              field.Name);
                            }
                        }
                    }
                }
                // The set is cached under formName, which for a duplicate form is the rendering
                // form's name. Later documents of that form therefore resolve to this same
                // instance.
                propertySet = new PropertySet(formName, formName, false);
                _formNameToPropertySet[formName] = propertySet;
                _propertySetsInUse.Add(propertySet);
                propertySet.AddProperties(properties.ToArray());
                AddHardCodedPropertiesToFormPropertySet(propertySet,
                                                        titleFieldName);
                if (!propertySet.Contains(ParentFolderNameProperty))
                {
                    propertySet.AddProperty(ParentFolderNameProperty);
                }
                if (!propertySet.Contains(LotusNotesFileSizeProperty))
                {
                    propertySet.AddProperty(LotusNotesFileSizeProperty);
                }
                if (titleProperty != null)
                {
                    propertySet.DisplayNameProperty = titleProperty;
                }
            }
            // This also runs for cached sets. The set shared by all documents of a form therefore
            // grows with every extra field found on any of those documents.
            AddDocumentExtraPropertiesToFormPropertySet(doc, propertySet);
            return propertySet;
        }

        private void GetItemProperties(Item notesDocumentItem, NotesDocument doc)
        {
            // The attachment queue is cloned before field values are read and put back at the end.
            // The exception is when both ExtractAsDocument and ExtractEachFieldAsDocument are set.
            Dictionary<string, DuplicateNotesAttachmentQueue> duplicateNotesAttachmentQueue = CloneDuplicateAttachmentQueue(doc.DuplicateAttachments);

            Dictionary<string, object> docProperties = doc.GetFieldsValue(_customOptions.ShowSystemProperties);
            string formId = null;
            foreach (Property itemProperty in notesDocumentItem.PropertySet.Properties)
            {
                if (_psi.StopSignaled)
                {
                    break;
                }
                if (_psi.PausedSignaled)
                {
                    WaitOne();
                }
                NotesField notesField;
                // Properties without a mapped Notes field are read from the document's field
                // values by property id.
                if (!_propertyToField.TryGetValue(itemProperty, out notesField))
                {
                    object value;
                    if (docProperties.TryGetValue(itemProperty.Id, out value))
                    {
                        if (value != null)
                        {
                            if (itemProperty.PropertyType == PropertyType.User ||
                                itemProperty.PropertyType == PropertyType.MultiUser)
                            {
                                AddUserPropertyValue(notesDocumentItem, itemProperty,
                                                     value);
                            }
                            else if (itemProperty.PropertyType == PropertyType.Date)
                            {
                                AddUserPropertyValue(notesDocumentItem, itemProperty,
                                                     ConvertDateTimeToUTC(value));
                            }
                            else if (itemProperty.Id == "LotusNotes.Form")
                            {
                                // An unknown form name stores no value. The NoteID is written as
                                // uppercase hex without padding; for example, 2306 becomes "902".
                                if (_allNotesForms.ContainsKey(value.ToString()))
                                {
                                    NotesForm form = _allNotesForms[value.ToString()];
                                    string title = form.Titles[0];
                                    NOTEID fid = form.FormID;
                                    value = GetValidFormTemplateName(title,
                                                              fid.NoteID.ToString("X"));
                                    if (value == null ||
                                        string.IsNullOrEmpty(value.ToString()))
                                    {
                                        value = CreateValidFormTemplateName(form.FormID.NoteID);
                                    }
                                    AddPropertyValue(notesDocumentItem, itemProperty, value);
                                    // The form id is remembered only for documents without a
                                    // "$Ref" entry. Documents with one take their form id from the
                                    // referenced document below.
                                    if (!doc.LabelsToData.ContainsKey("$Ref"))
                                    {
                                        fid = form.FormID;
                                        formId = fid.NoteID.ToString("X");
                                    }
                                }
                            }
                            else
                            {
                                AddPropertyValue(notesDocumentItem, itemProperty, value);
                            }
                        }
                    }
                }
                else if (itemProperty.PropertyType == PropertyType.Html)
                {
                    // If it is not data item, then continue as all URLs are same except data item
                    if (_customOptions.ExtractAsDataItem)
                    {
                        AddRichTextPropertyValue(notesDocumentItem, itemProperty);
                    }
                    else if (!_customOptions.ExtractAsInfoPathDocument)
                    {
                        bool isNotesDataItem = notesDocumentItem is NotesDataItem;
                        if (!isNotesDataItem && _customOptions.ExtractEachFieldAsDocument)
                        {
                            // Add RTF fields to be rendered in pre-processing step
                            string renderField = doc.ID + "#" + notesField.Name;
                            // The field is queued as "documentId#fieldName".
                            _notesToBeRendered.Add(renderField);
                        }
                        else if (!isNotesDataItem && _customOptions.ExtractOneFieldAsDocument)
                        {
                            string form = string.Empty;
                            string field = string.Empty;
                            // SelectedRTFFieldToExtract has the form "form#field". For example,
                            // "Memo#Body" matches property id "Body.Html" on documents of form
                            // Memo, ignoring case. Without a '#' after at least one character,
                            // form and field stay empty.
                            int separator = _customOptions.SelectedRTFFieldToExtract.IndexOf('#');
                            if (separator > 0)
                            {
                                form = _customOptions.SelectedRTFFieldToExtract.Substring(0, separator);
                                field = _customOptions.SelectedRTFFieldToExtract.Substring(separator + 1);
                            }
                            if (form == doc.Form && string.Compare((field + ".Html"), itemProperty.Id, true) == 0 && doc.HasField(notesField.Name))
                            {
                                string renderField = doc.ID + "#" + notesField.Name;
                                _notesToBeRendered.Add(renderField);
                            }
                        }
                    }
                }
                else if (notesField.Type == NotesFieldType.RichText)
                {
                    // Rich text fields get a text value only on data items.
                    if (notesDocumentItem is NotesDataItem)
                    {
                        AddRichTextPropertyTextValue(notesDocumentItem, itemProperty);
                    }
                }
                else
                {
                    object value;
                    // The field value is looked up under its LMBCS name. When it is missing or
                    // null, the default value formula is evaluated; without one, a formula named
                    // after the field is run. A null result skips the property.
                    if (!docProperties.TryGetValue(
                        NotesUtils.ConvertToLMBCS(notesField.Name), out value) ||
                        value == null)
                    {
                        if (!string.IsNullOrEmpty(notesField.DefaultValueFormula))
                        {
                            value =
                                doc.GetValueFromFormula(
                                    notesField.DefaultValueFormula);
                        }
                        else
                        {
                            value = doc.RunFormula(notesField.Name);
                        }
                        if (value == null)
                        {
                            continue;
                        }
                    }
                    value = notesField.FixValue(value);
                    string refinedValue;
                    if (notesField.HasExtField &&
                        !ProcessCustomTextField(value.ToString(), notesField.ExtField, out refinedValue) && 
                        !string.IsNullOrEmpty(refinedValue))
                    {
                        value = refinedValue;
                    }
                    if (itemProperty.PropertyType == PropertyType.User ||
                        itemProperty.PropertyType == PropertyType.MultiUser)
                    {
                        AddUserPropertyValue(notesDocumentItem, itemProperty, value);
                    }
                    else if (itemProperty.PropertyType == PropertyType.Date ||
                             itemProperty.PropertyType == PropertyType.DateTime ||
                             value is NotesTimeDateRange)
                    {
                        // For a Date property, only the start of a range is kept. Ranges on other
                        // property types are stored as a list of strings.
                        if (value is NotesTimeDateRange &&
                            itemProperty.PropertyType == PropertyType.Date)
                        {
                            DateTime? start;
                            DateTime? end;
                            ConvertTimeDateRangeToUTC(
                                (NotesTimeDateRange)value, out start,
                                out end);
                            AddUserPropertyValue(notesDocumentItem, itemProperty,
                                                 start);
                        }
                        else if (value is NotesTimeDateRange)
                        {
                            AddPropertyValue(
                                notesDocumentItem, itemProperty,
                                ((NotesTimeDateRange)value).ToStringList());
                        }
                        else
                        {
                            AddUserPropertyValue(notesDocumentItem, itemProperty,
                                                 ConvertDateTimeToUTC(
                                                     value));
                        }
                    }
                    else
                    {
                        AddPropertyValue(notesDocumentItem, itemProperty, value);
                    }
                }
            }

            var repFormDocUnid = new UNID();

            //if "LotusNotes.Form" is not "presented" on form, then 
            //get referenced form and this form will be used later to access referenced form 
            //properties in case of response doc 
            if (formId != null)
            {
                AddPropertyValue(notesDocumentItem, MainFormIdProperty, formId);
                if (!_oidToFormId.ContainsKey(doc.Oid))
                {
                    _oidToFormId.Add(doc.Oid, formId);
                }
            }
            else
            {
                if (doc.LabelsToData.ContainsKey("$Ref"))
                {
                    repFormDocUnid = ((UNID)doc.LabelsToData["$Ref"]);
                }

                // The four parts, eight hex digits each, form a 32-character key for _oidToFormId
                // and _oidToResponseItems.
                string repDocUNID = repFormDocUnid.File.Innards1.ToString("X8") + repFormDocUnid.File.Innards0.ToString("X8") +
                        repFormDocUnid.Note.Innards1.ToString("X8") + repFormDocUnid.Note.Innards0.ToString("X8");
                if (repDocUNID == "00000000000000000000000000000000")
                {
                    repDocUNID = null;
                }

                if (!string.IsNullOrEmpty(repDocUNID))
                {
                    string repFormId;
                    // When the referenced document's form id is known, it is inherited and
                    // recorded for this document so documents referencing this one can resolve it
                    // too. Otherwise the item is queued under the referenced key and counted in
                    // _postPorocessingCount.
                    if (_oidToFormId.TryGetValue(repDocUNID, out repFormId))
                    {
                        AddPropertyValue(notesDocumentItem, MainFormIdProperty, repFormId);
                        if (!_oidToFormId.ContainsKey(doc.Oid))
                        {
                            _oidToFormId.Add(doc.Oid, repFormId);
                        }
                    }
                    else
                    {
                        List<Item> documents;
                        if (_oidToResponseItems.TryGetValue(repDocUNID, out documents))
                        {
                            documents.Add(notesDocumentItem);
                        }
                        else
                        {
                            if (documents == null)
                            {
                                documents = new List<Item>();
                            }
                            documents.Add(notesDocumentItem);
                            _oidToResponseItems.Add(repDocUNID,
                                                    documents);
                        }
                        _postPorocessingCount++;
                    }
                }
            }

            if (!_customOptions.ExtractAsDocument || !_customOptions.ExtractEachFieldAsDocument)
            {
                // We have restored all dulibcate attachments, this is required in painter's algorithm to handle Duplicate Filenames
                doc.DuplicateAttachments = duplicateNotesAttachmentQueue;
            }
        }

        public bool IsConnected
        {
            get
            {
                // connection isn't required for Lotus Notes
                return true;
            }
        }
        #region IEcmXmlStoreExporter Members

        public bool Connect(string connection, string username,
                            string password, bool runAsCommandLine)
        {
            double version = NotesUtils.GetLotusNotesInfo().Version;
            // Clients older than version 5 are rejected before any other setup.
            if (version < 5.0)
            {
                //<Branding>
                ((MessageBoxManager)EcmExporter.MessageBoxes.MessageBoxManager.Instance).Show(null, "Lotus Notes Exporter requires an installation " +
                    "of Lotus Notes clients version 5 or newer.",
                    "Lotus Notes Exporter",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
                //</Branding>
            }
            Version = version.ToString();

            // This maps window class names to window titles for PopupBlocker, and class names are
            // compared ignoring case.
            var dictionary = new Dictionary<string, List<string>>(StringComparer.InvariantCultureIgnoreCase)
            {
                {
                    "NUIDialog", new List<string> { "Microsoft Excel", "Microsoft Office Word Security Notice" }
                },
                {
                    "#32770", new List<string> { "Microsoft Excel", "Microsoft Office Excel", "Microsoft Word", "Security Alert" }
                },
                {
                    "bosa_sdm_XL9", new List<string> { "Password" }
                },
                {
                    "bosa_sdm_msword", new List<string> { "Password" }
                }
            };

            _popupBlocker = new PopupBlocker(dictionary);
            _popupBlocker.Start();
            // Only one NotesAppThread is created per managed thread. Reconnecting on a thread
            // already in the list keeps its earlier setup.
            if (!_notesAppThreadIdList.Contains(Thread.CurrentThread.ManagedThreadId))
            {
                _notesAppThread = new NotesAppThread();
                _notesApplicationThreadId = Thread.CurrentThread.ManagedThreadId;
                _notesAppThreadIdList.Add(_notesApplicationThreadId);
            }
            // The server time zone is applied on every connect, replacing the previous one.
            TimeZoneConverter.SelectedStandardTimeZone = _customOptions.ServerTimeZone;
            return true;
        }

        public bool TestConnection(out string errorMessage)
        {
            errorMessage = "";
            return true;
        }

        public bool DownloadItem(Folder parent, Item item, string destinationPath,
                                 string filename, out string errorMessage)
        {
            errorMessage = string.Empty;
            if (item == null)
            {
                // A null item fails here, before any type dispatch.
                throw new NullReferenceException("item");
            }
            // Images are handled before the destination path is built, so filename is passed
            // through unchanged.
            if (item is NotesImageItem)
            {
                return DownloadImageItem(parent, item, destinationPath, filename);
            }

            string destFileName = Path.Combine(destinationPath, filename);
            if (item is NotesAttachmentItem)
            {
                NotesAttachmentItem nai = item as NotesAttachmentItem;                
                bool saved = nai.SaveToDisk(destFileName);
                // The size is added whether or not the save succeeded, as long as a file exists at
                // the path.
                AddFileSizeProperty(item, destFileName);
                return saved;
            }
            bool retVal;
            if (item is NotesDocumentItem)
            {
                retVal = DownloadNotesDocumentAsNormalDocument(item, destFileName);
            }
            else if (item is NotesInfoPathDocumentItem)
            {
                retVal = DownloadNotesDocumentAsInfoPathDocument(item, destFileName,
                                                                 _infoPathFormTemplates);
                // Only InfoPath documents with images record their output file, under a
                // parent-and-item key without a field name.
                if (_documentToImages.ContainsKey(item.Href) &&
                    _documentToImages[item.Href].Count > 0)
                {
                    _documentUniqueIdToPaths[parent.Href + "_" + item.Href] =
                        destFileName;
                }
            }
            else
            {
                throw new ArgumentException("Item type not supported: " +
                                            item.GetType());
            }

            AddFileSizeProperty(item, destFileName);

            return retVal;
        }

        /// <summary>
        /// The size is in bytes, and nothing is stored when the file is missing.
        /// </summary>
        private void AddFileSizeProperty(Item item, string destFileName)
        {
            if (File.Exists(destFileName))
            {
                var fInfo = new FileInfo(destFileName);
                long fileSize = fInfo.Length;
                AddPropertyValue(item, LotusNotesFileSizeProperty, fileSize);
            }            
        }
        #endregion
    }
}
