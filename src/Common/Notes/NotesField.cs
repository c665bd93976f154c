using System;
using System.Collections.Generic;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// Represents Notes field.
    /// </summary>
    public class NotesField : IComparable<NotesField>
    {
        private readonly string _name;
        private readonly NotesFieldType _type;
        private readonly List<string> _choices = new List<string>(0);
        private readonly Dictionary<string, string> _synonyms = new Dictionary<string, string>(0);

        private bool _allowFillIn;
        private bool _isCalculated;
        private bool _isHidden;
        private bool _isSharedField;
        private string _xmlValidName;
        private string _defaultValueFormula;
        private bool _HasExtField;
        private CDEXTFIELD _extField;

        /// <summary>
        /// Gets the field's name.
        /// </summary>
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Gets the field's type.
        /// </summary>
        public NotesFieldType Type
        {
            get { return _type; }
        }

        /// <summary>
        /// XmlValidName is computed once from the name here. Because the name is readonly, it can
        /// never drift out of sync with it.
        /// </summary>
        public NotesField(string name, NotesFieldType type)
        {
            _name = name;
            _xmlValidName = XmlUtils.GetValidXmlString(_name, "");
            _type = type;   
        }

        /// <summary>
        /// Maps a raw item type code to NotesFieldType. Any code not listed ends in Undefined, so
        /// an unknown code never throws.
        /// </summary>
        public NotesField(string name, int rawType)
        {
            _name = name;
            _xmlValidName = XmlUtils.GetValidXmlString(_name, "");
            switch (rawType)
            {
                case 1281:
                    _type = NotesFieldType.MultiString;
                    break;
                // Two different raw codes both map to String.
                case 1280:
                case 1282:
                    _type = NotesFieldType.String;
                    break;
                case 1024:
                    _type = NotesFieldType.DateTime;
                    break;
                case 768:
                    _type = NotesFieldType.Number;
                    break;
                case 769:
                    _type = NotesFieldType.NumberRange;
                    break;
                case 1025:
                    _type = NotesFieldType.DateTimeRange;
                    break;
                case 3:
                    _type = NotesFieldType.Object;
                    break;
                case 1536:
                    _type = NotesFieldType.Formula;
                    break;
                case 1792:
                    _type = NotesFieldType.UserId;
                    break;
                case 2:
                    _type = NotesFieldType.Collation;
                    break;
                case 5:
                    _type = NotesFieldType.ViewFormat;
                    break;
                case 8:
                    _type = NotesFieldType.Signature;
                    break;
                // These codes are listed but give the same Undefined result as the default branch.
                case 4:
                case 6:
                case 7:
                case 14:
                case 15:
                case 16:
                case 17:
                case 20:
                case 24:
                case 256:
                    _type = NotesFieldType.Undefined;
                    break;
                // Both codes map to RichText. NotesForm.RichFields selects fields by this type, so
                // changing this mapping changes which fields it returns.
                case 1:
                case 25:
                    _type = NotesFieldType.RichText;
                    break;
                // A raw code of 0 becomes String, not Undefined.
                case 0:
                    _type = NotesFieldType.String;
                    break;
                default:
                    _type = NotesFieldType.Undefined;
                    break;
            }
        }

        /// <summary>
        /// Always prints the field's name.
        /// </summary>
        /// <returns>The field's name.</returns>
        public override string ToString()
        {
            return _name;
        }

        /// <summary>
        /// Compares the field with another one.
        /// </summary>
        /// <param name="other">The other field.</param>
        /// <returns>Positive number if the other field is smaller, 
        /// a negative number if the other field is greater, or 0 if they are equal.</returns>
        public int CompareTo(NotesField other)
        {
            // Fields are ordered by name only, with a culture-sensitive and case-sensitive
            // comparison. Two fields with the same name and different types compare as equal.
            // other must not be null.
            return _name.CompareTo(other.Name);
        }

        /// <summary>
        /// Gets a list the possible choices for the field.
        /// </summary>
        public List<string> Choices
        {
            // This returns the live list, not a copy. Callers fill and read it in place.
            get { return _choices; }
        }
        
        /// <summary>
        /// Gets all the synonyms this form uses together with the real string they are evaluated to.
        /// </summary>
        public Dictionary<string, string> Synonyms
        {
            get { return _synonyms; }
        }
        
        /// <summary>
        /// Given possible synonym as input returns the actual value.
        /// </summary>
        /// <param name="value">Potential synonym to convert.</param>
        /// <returns>String value the synonym is evaluated to.</returns>
        public object FixValue(object value)
        {
            string realValue;
            // Only string values are looked up, after trailing whitespace is trimmed, so "Yes  "
            // matches the key "Yes". The lookup is case-sensitive. Non-strings and strings with no
            // synonym are returned unchanged.
            if (value is string && _synonyms.TryGetValue(value.ToString().TrimEnd(), out realValue))
            {
                return realValue;
            }
            return value;
        }
        
        /// <summary>
        /// Gets a boolean value indicating whether the field is an editable one
        /// that shows a list with the possible choice.
        /// </summary>
        public bool AllowFillIn
        {
            get { return _allowFillIn; }
            set { _allowFillIn = value;}
        }

        /// <summary>
        /// Gets a boolean value indicating whether the field is a hidden one.
        /// </summary>
        public bool IsHidden
        {
            get { return _isHidden; }
            set { _isHidden = value; }
        }

        /// <summary>
        /// Gets a boolean value indicating whether the field is a shared one.
        /// </summary>
        public bool IsSharedField
        {
            get { return _isSharedField; }
            set { _isSharedField = value; }
        }

        /// <summary>
        /// Gets a boolean value indicating whether the field is a calculated one.
        /// </summary>
        public bool IsCalculated
        {
            get { return _isCalculated; }
            set { _isCalculated = value; }
        }

        /// <summary>
        /// Gets a formula that is used to calculate the default value of the field.
        /// </summary>
        public string DefaultValueFormula
        {
            get { return _defaultValueFormula; }
            set { _defaultValueFormula = value; }
        }

        public bool HasExtField
        {
            get { return _HasExtField; }
            set { _HasExtField = value; }
        }

        public CDEXTFIELD ExtField
        {
            get { return _extField; }
            set { _extField = value; }
        }

        public string XmlValidName
        {
            get { return _xmlValidName; }
        }
    }
}
