using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Element = Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM.Element;
using Font = Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM.Font;

namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems
{
    /// <summary>
    /// A name/value attribute for a FieldElement. The name is passed through
    /// InfoPathField.ConvertValidXmlName.
    /// </summary>
    public class FieldAttribute
    {
        public FieldAttribute(string name, string value)
            : this(name, value, null)
        {
        }

        public FieldAttribute(string name, string value, string prefix)
            : this(name, value, prefix, null)
        {
        }

        public FieldAttribute(string name, string value, string prefix, string prefixUri)
        {
            // Called with type "FieldAttribute", so an empty name is only logged and is not
            // replaced with a generated one.
            Name = InfoPathField.ConvertValidXmlName(name, "FieldAttribute");
            Value = value;
            Prefix = prefix;
            PrefixUri = prefixUri;
        }

        #region Properties

        public string Name { get; set; }

        public string Value { get; set; }

        public string Prefix { get; set; }

        public string PrefixUri { get; set; }

        #endregion
    }

    public class FieldAttributeCollection : List<FieldAttribute>
    {
        public FieldAttributeCollection()
        {
        }

        /// <summary>
        /// A null attribute is ignored here, while Add throws on null.
        /// </summary>
        public FieldAttributeCollection(FieldAttribute attribute)
        {
            if (attribute != null)
            {
                Add(attribute);
            }
        }

        /// <summary>
        /// Rejects null so the indexer and the writer never meet a null attribute.
        /// </summary>
        public void Add(FieldAttribute attribute)
        {
            if (attribute == null)
            {
                throw new ArgumentNullException("attribute");
            }

            base.Add(attribute);
        }

        public void Add(string name, string value)
        {
            Add(null, name, value);
        }

        public void Add(string prefix, string name, string value)
        {
            Add(prefix, name, null, value);
        }

        public void Add(string prefix, string name, string prefixUri, string value)
        {
            Add(new FieldAttribute(InfoPathField.ConvertValidXmlName(name, "FieldAttribute"), value, prefix, prefixUri));
        }

        /// <summary>
        /// Linear, case-sensitive search that returns the first match, or null when the name is
        /// absent.
        /// </summary>
        public FieldAttribute this[string name]
        {
            get
            {
                foreach (FieldAttribute attr in this)
                {
                    if (attr.Name == name)
                    {
                        return attr;
                    }
                }

                return null;
            }
        }
    }

    /// <summary>
    /// One node of the XML tree written by XmlEngineBase, with its attributes, its text value and a
    /// queue of children.
    /// </summary>
    public class FieldElement
    {
        private readonly Queue<FieldElement> childElements; // List elements without Parent Element.
        private readonly FieldAttributeCollection attributes;

        public string Name { get; set; }
        public string Prefix { get; set; }
        public string Value { get; set; }
        public bool IsRichTextField { get; set; }
        public string PrefixUri { get; set; }

        public FieldElement(string name, string prefix, string prefixUri)
        {
            // An empty or null name is replaced by a generated "talnelioField" name, so every
            // element can be written.
            Name = InfoPathField.ConvertValidXmlName(name, "FieldElement");
            Prefix = prefix;
            PrefixUri = prefixUri;
            childElements = new Queue<FieldElement>();
            attributes = new FieldAttributeCollection();
        }

        /// <summary>
        /// A null child is ignored.
        /// </summary>
        public void AddChild(FieldElement element)
        {
            if (element == null)
                return;

            childElements.Enqueue(element);
        }

        public void AddChild(FieldElement[] elements)
        {
            // A null or empty array adds nothing.
            if (elements == null || elements.Length == 0)
                return;

            foreach (var element in elements)
            {
                childElements.Enqueue(element);
            }
        } 

        /// <summary>
        /// Gets child(all) elements
        /// </summary>
        public Queue<FieldElement> ChildElements
        {
            // Returns the live queue. The writer dequeues from it, which empties the element.
            get { return childElements; }
        }

        /// <summary>
        /// Gets element attributes
        /// </summary>
        public FieldAttributeCollection Attributes
        {
            get { return attributes; }
        }
    }

    /// <summary>
    /// A form control in the document model, with its InfoPath type, layout, formulas and group
    /// names.
    /// </summary>
    public class InfoPathField : Element
    {

        /// <summary>
        /// CTOR
        /// </summary>
        /// <param name="name">Field name</param>
        /// <param name="ipFieldType">Type of InfoPath control (ex. TextBox, Date Picker)</param>
        /// <param name="font">Field's font</param>
        public InfoPathField(string name, InfoPathFieldType ipFieldType, Font font)
            : this(name, ipFieldType, font, string.Empty)
        {
        }

        /// <summary>
        /// CheckState is empty when the three-argument constructor is used. Every field gets its
        /// own InfoPathGroup with fresh unique names.
        /// </summary>
        public InfoPathField(string name, InfoPathFieldType ipFieldType, Font font, string checkState)
        {
            Name = name;
            IPFieldType = ipFieldType;
            Font = font;
            CheckState = checkState;
            
            Group = new InfoPathGroup();
        }

        #region properties

        public string Name { get; set; }

        public override ElementType Type
        {
            get { return ElementType.InfoPathField; }
        }

        #region On Open field application Properties

        public string Id { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public InfoPathFieldType IPFieldType { get; set; }
        public InfoPathFieldTextType IPTextBoxType { get; set; }
        public IDictionary<string, bool> ItemsToStates { get; set; }
        public string Format { get; set; }
        public bool AllowMultiValue { get; set; }
        public string XPath { get; set; }
        public string CtrlID { get; set; }
        public InfoPathGroup Group { get; set; }

        public Font Font { get; set; }

        #endregion

        #region Nav properties

        public string CheckState { get; set; }
        public bool HasDefaultFormula { get; set; }

        // for date-time type, the value is the action, such as "=today()"
        public string DefaultFormula { get; set; }
        public bool HasHideIfFormula { get; set; }
        public string HideIfFormula { get; set; }
        public bool UseHiddenSection { get; set; }
        public bool IsReadOnlyField { get; set; }
        public bool FitToWindow { get; set; }
        public bool IsMultiLine { get; set; }

        #endregion

        #endregion

        #region methods

        /// <summary>
        /// Process-wide cache filled on the first call to GetAllTimeZones that finds the resource.
        /// </summary>
        private static readonly Dictionary<string, string> TimeZones = new Dictionary<string, string>(0);

        /// <summary>
        /// Reads the first embedded resource whose name ends with "timezone.xml", ignoring case,
        /// and maps each NotesTZ attribute to its offset and title. Returns null when the stream or
        /// the nodes are missing or parsing fails. Returns an empty dictionary when no resource
        /// matches.
        /// </summary>
        public static Dictionary<string, string> GetAllTimeZones()
        {
            // Once filled, the cache is returned without reading the resource again.
            if (TimeZones.Count > 0)
            {
                return TimeZones;
            }

            Assembly a = Assembly.GetExecutingAssembly();
            foreach (string rname in a.GetManifestResourceNames())
            {
                if (rname.EndsWith("timezone.xml", StringComparison.InvariantCultureIgnoreCase) == false)
                    continue;

                var s = a.GetManifestResourceStream(rname);
                if (s == null)
                {
                    return null;
                }
                var doc = new XmlDocument();
                // No external DTDs or entities are resolved while loading the resource.
                doc.XmlResolver = null;
                doc.Load(s);
                
                try
                {
                    var timeZoneNodes = doc.SelectNodes("TimeZones/TimeZone");
                    if (timeZoneNodes == null)
                    {
                        return null;
                    }
                    for (int i = 0; i < timeZoneNodes.Count; i++)
                    {
                        // For example, offset "-05:00" and title "Eastern" give "-05:00 Eastern".
                        // A repeated NotesTZ key overwrites the earlier entry, and a missing
                        // attribute throws into the catch below.
                        TimeZones[timeZoneNodes[i].Attributes["NotesTZ"].Value] =
                            timeZoneNodes[i].Attributes["offset"].Value + " " + timeZoneNodes[i].Attributes["title"].Value;
                    }

                }
                catch (Exception ex)
                {
                    Log.WriteLine(LogLevel.Trace, "TimeZone", ex);
                    return null;
                }
                // Only the first matching resource is read.
                break;

            }

            return TimeZones;
        }

        /// <summary>
        /// Convert valid xml name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static string ConvertValidXmlName(string name, string type)
        {
            try
            {
                if (string.IsNullOrEmpty(name))
                {
                    Log.WriteLine(LogLevel.Error, "Infopath Field ConvertValid XML", "Diagnostic : Name is empty or null.");

                    // Only InfoPathField and FieldElement names are replaced. For every other type
                    // the empty name is kept and only logged.
                    if (type == "InfoPathField" || type == "FieldElement")
                    {
                        // The "N" format gives 32 hex digits without hyphens, and the letter
                        // prefix keeps the result a valid XML name.
                        name = "talnelioField" + Guid.NewGuid().ToString("N");
                        Log.WriteLine(LogLevel.Error, "{0} Field null value changed to guid '{0}'", type, name);
                    }
                    else
                    {
                        Log.WriteLine(LogLevel.Error, "Field with type '{0}' has no empty or null name '{1}'",
                                      type, name);
                    }
                }

                return !String.IsNullOrEmpty(XmlConvert.VerifyName(name.Replace(" ", ""))) ? name : name;
            }
            catch (Exception)
            {
                var encodedName = XmlConvert.EncodeName(name);
                Log.WriteLine(LogLevel.Error, "InfoPathField", "Failed to verify the xml valid name so the name is encoded. Name : '{0}' Encoded Name {1} ", name, encodedName);
                return encodedName;
            }
        }

        #endregion
    }

    /// <summary>
    /// Each instance gets three new GUID-based names, with letter prefixes so they stay valid XML
    /// names.
    /// </summary>
    public class InfoPathGroup
    {
        public string GroupName;
        public string RptSectionName;
        public string GroupSchemaName;
        public InfoPathGroup()
        {
            GroupName= "tzGroup" + Guid.NewGuid().ToString("N");
            RptSectionName = "tzRptSection" + Guid.NewGuid().ToString("N");
            GroupSchemaName = "tzGrpSchName" + Guid.NewGuid().ToString("N");
        }
    }

    public class InfoPathFormTemplate
    {
        private int _index;
        /// <summary>
        /// Sanitizes every field name and renames the fields whose names changed, keeping each new
        /// name unique. ModifiedFields is rebuilt on every call and maps the new name to the old
        /// one.
        /// </summary>
        public void StripoffInvalidXmlCharFromFields()
        {
            ModifiedFields = new Dictionary<string, string>(0);
            if(InfoPathFields==null || InfoPathFields.Values==null)
            {
                return;
            }
            foreach (var inv in InfoPathFields)
            {
                // The suffix counter restarts for each field, so suffixes begin at 1 for every
                // renamed field.
                _index = 0;
                string invalidFieldName;
                string strippedOffName;
                invalidFieldName = inv.Value.Name;
                strippedOffName = NoteXmlUtils.ReplaceInvalidXmlCharacters(invalidFieldName);
                strippedOffName = NoteXmlUtils.ConvertValidXmlName(strippedOffName, "InfoPathField");

                // Ordinal comparison, so names that come through unchanged keep their names and
                // get no entry in ModifiedFields.
                if (string.Compare(strippedOffName, inv.Value.Name) != 0)
                {
                    //To generate unique name if there are fields with same Display Name
                    var uniqueFieldName = GetUniqueFieldName(strippedOffName);
                    ModifiedFields[uniqueFieldName] = inv.Value.Name;
                    // Only the field object is changed, not the dictionary itself, so the
                    // enumeration stays valid.
                    InfoPathFields[inv.Key].Name = uniqueFieldName;
                }
            }
        }

        //This method will check whether the control contains Peoplepicker control
        public void CheckForPeoplePickerControl()
        {
            // Reset before scanning so a previous result does not linger.
            HasPeoplePickerControlField = false;
            if(InfoPathFields !=null && InfoPathFields.Values!=null)
            {
                foreach(var inv in InfoPathFields.Values)
                {
                    if(inv.IPFieldType == InfoPathFieldType.PeoplePicker)
                    {
                        HasPeoplePickerControlField = true;
                    }
                }
            }
        }

        /// <summary>
        /// Appends a growing counter until no field's Name equals the candidate. For example, with
        /// fields "Amount" and "Amount1" and _index at 0, "Amount" becomes "Amount1", then
        /// "Amount12". InfoPathFields must not be null here.
        /// </summary>
        public string GetUniqueFieldName(string fieldName)
        {
            var uniqueFieldName = fieldName;
            bool IsModifiedFieldName = false;

            foreach (KeyValuePair<string, InfoPathField> inv in InfoPathFields)
            {
                //To check whether any value contains given fieldname
                if (inv.Value.Name == fieldName)
                {
                    IsModifiedFieldName = true;
                    // _index is an instance field, so it keeps counting across the recursive calls
                    // for the same field.
                    uniqueFieldName = uniqueFieldName + ++_index;
                    //To exit this loop as it already found fieldname
                    break;
                }
            }

            if (IsModifiedFieldName)
            {
                uniqueFieldName = GetUniqueFieldName(uniqueFieldName);
            }

            return uniqueFieldName;
        }

        #region properties

        /// <summary>
        /// Gets and sets the Form ID
        /// </summary>
        public string FormID { get; set; }

        /// <summary>
        /// Gets and sets the Form Name
        /// </summary>
        public string FormName { get; set; }

        /// <summary>
        /// Gets and sets the File Field name.
        /// </summary>
        public string FileFieldName { get; set; }

        /// <summary>
        /// Field Name or Display Name to Infopath Field mapping
        /// </summary>
        public Dictionary<string, InfoPathField> InfoPathFields { get; set; }

        /// <summary>
        /// Contains the Stripped off Field names Vs Actual Field name mapping
        /// </summary>
        public Dictionary<string, string> ModifiedFields { get; set; }

        /// <summary>
        /// Contains the list of objects id for design pictures.
        /// </summary>
        public List<string> DesignPictures { get; set; }

        /// <summary>
        /// Gets and sets the Physical Location
        /// </summary>
        public string PhysicalLocation { get; set; }

        public bool SupportAttachment { get; set; }

        public bool HasPeoplePickerControlField { get; set; }

        #endregion
    }
}
