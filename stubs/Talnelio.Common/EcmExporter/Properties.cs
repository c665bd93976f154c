// Stand-in for the host's framework (Talnelio.Common.EcmExporter): properties, property sets and values.
using System.Collections.Generic;
using System.Linq;

namespace Talnelio.Common.EcmExporter
{
    public enum PropertyType
    {
        String, ShortText, Text, Html, Date, DateTime, DateRange, Number, NumberRange,
        Choice, MultiChoice, MultiList, User, MultiUser, YesOrNo, EmailFolder, MultiplePropertyTypes
    }

    public class Property
    {
        public Property(string id, string title, PropertyType propertyType)
        {
            Id = id;
            Title = title;
            PropertyType = propertyType;
        }

        public Property(string id, string title, PropertyType propertyType, object[] choices)
            : this(id, title, propertyType)
        {
            Choices.AddRange(choices);
        }

        public string Id { get; }
        public string Title { get; }
        public PropertyType PropertyType { get; set; }
        /// <summary>True when only the choices are allowed.</summary>
        public bool Restricted { get; set; }
        public List<object> Choices { get; } = new List<object>();
    }

    public class PropertySet
    {
        private readonly List<Property> _properties = new List<Property>();

        public PropertySet(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public PropertySet(string id, string name, bool isSystem)
            : this(id, name)
        {
            IsSystem = isSystem;
        }

        public string Id { get; }
        public string Name { get; }
        public bool IsSystem { get; }
        public Property DisplayNameProperty { get; set; }
        public Property[] Properties => _properties.ToArray();

        public void AddProperty(Property property)
        {
            if (!Contains(property)) _properties.Add(property);
        }

        public void AddProperties(Property[] properties)
        {
            foreach (Property property in properties) AddProperty(property);
        }

        public bool Contains(Property property)
        {
            return _properties.Any(p => p.Id == property.Id);
        }

        public Property GetPropertyById(string id)
        {
            return _properties.FirstOrDefault(p => p.Id == id);
        }
    }

    public class PropertyValuePair
    {
        public PropertyValuePair(Property property, object value)
        {
            Property = property;
            Value = value;
        }

        public Property Property { get; }
        public virtual object Value { get; set; }
    }
}
