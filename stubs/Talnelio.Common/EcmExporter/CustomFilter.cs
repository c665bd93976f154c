// Stand-in for the host's framework (Talnelio.Common.EcmExporter.Config.CustomFilter): the application
// configuration section that adds custom filter properties.
using System.Configuration;

namespace Talnelio.Common.EcmExporter.Config.CustomFilter
{
    public class CustomFilterSection : ConfigurationSection
    {
        [ConfigurationProperty("filterProperties")]
        [ConfigurationCollection(typeof(FilterPropertyElement))]
        public GenericElementCollection<FilterPropertyElement> FilterProperties => (GenericElementCollection<FilterPropertyElement>)this["filterProperties"];
    }

    public class FilterPropertyElement : ConfigurationElement
    {
        [ConfigurationProperty("id", IsRequired = true, IsKey = true)]
        public string Id => (string)this["id"];

        [ConfigurationProperty("name", IsRequired = true)]
        public string Name => (string)this["name"];

        [ConfigurationProperty("type", IsRequired = true)]
        public string Type => (string)this["type"];

        [ConfigurationProperty("choices")]
        [ConfigurationCollection(typeof(ChoiceElement))]
        public GenericElementCollection<ChoiceElement> Choices => (GenericElementCollection<ChoiceElement>)this["choices"];
    }

    public class ChoiceElement : ConfigurationElement
    {
        [ConfigurationProperty("choice", IsRequired = true, IsKey = true)]
        public string choice => (string)this["choice"];
    }

    public class GenericElementCollection<T> : ConfigurationElementCollection where T : ConfigurationElement, new()
    {
        protected override ConfigurationElement CreateNewElement() { return new T(); }
        protected override object GetElementKey(ConfigurationElement element) { return element.GetHashCode(); }
    }
}
