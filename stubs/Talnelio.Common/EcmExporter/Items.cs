// Stand-in for the host's framework (Talnelio.Common.EcmExporter, the maker's ECM exporter program, not
// available): the wizard's items, folders, documents and data items. They hold what they are given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talnelio.Common.EcmExporter
{
    public enum DocumentType { File }

    public class Attachment
    {
        public Attachment(string title, string physicalPath, string id)
        {
            Title = title;
            PhysicalPath = physicalPath;
            Id = id;
        }

        public string Id { get; set; }
        public string Title { get; set; }
        public string PhysicalPath { get; set; }
    }

    public class Item
    {
        private readonly List<PropertyValuePair> _properties = new List<PropertyValuePair>();
        private readonly List<Attachment> _attachments = new List<Attachment>();

        public Item(Folder parent, string name, string href, PropertySet propertySet)
        {
            Parent = parent;
            Name = name;
            Href = href;
            PropertySet = propertySet;
        }

        public Folder Parent { get; }
        public string Name { get; set; }
        public string Href { get; set; }
        public PropertySet PropertySet { get; set; }
        public bool InheritSecurity { get; set; }
        public AccessControlList ACL { get; set; }
        public IEnumerable<PropertyValuePair> Properties => _properties;
        public IEnumerable<Attachment> Attachments => _attachments;

        /// <summary>Where the item lives in its source system.</summary>
        public virtual string SourceItemURL => Href;

        public void AddPropertyValue(Property property, object value)
        {
            AddPropertyValue(new PropertyValuePair(property, value));
        }

        /// <summary>Sets a property's value; a later value of the same property replaces the earlier one.</summary>
        public void AddPropertyValue(PropertyValuePair pair)
        {
            _properties.RemoveAll(p => p.Property.Id == pair.Property.Id);
            _properties.Add(pair);
        }

        public PropertyValuePair GetPropertyValuePair(string id)
        {
            return _properties.FirstOrDefault(p => p.Property.Id == id);
        }

        public object GetPropertyValue(string id)
        {
            return GetPropertyValuePair(id)?.Value;
        }

        public void AddAttachment(string title, string physicalPath, string id)
        {
            _attachments.Add(new Attachment(title, physicalPath, id));
        }
    }

    public class Folder : Item
    {
        /// <summary>A new folder is one of its parent's child folders.</summary>
        public Folder(Folder parent, string name, string href, PropertySet propertySet)
            : base(parent, name, href, propertySet)
        {
            Path = parent == null ? name : parent.Path + "/" + name;
            if (parent != null) parent.ChildFolders.Add(this);
        }

        public string Path { get; }
        public List<Folder> ChildFolders { get; } = new List<Folder>();
        public bool HasChildFolders => ChildFolders.Count > 0;
        public bool Recursive { get; set; }
        public bool Exported { get; set; }
        public List<string> Templates { get; } = new List<string>();

        public Folder GetSubfolderByName(string name)
        {
            return ChildFolders.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Document : Item
    {
        public Document(Folder parent, string name, string href, PropertySet propertySet, string comment,
            string version, string versionComment, bool isMajorVersion, bool isCheckedOut)
            : this(parent, name, href, propertySet, comment, version, versionComment, isMajorVersion, isCheckedOut, DocumentType.File)
        {
        }

        public Document(Folder parent, string name, string href, PropertySet propertySet, string comment,
            string version, string versionComment, bool isMajorVersion, bool isCheckedOut, DocumentType documentType)
            : base(parent, name, href, propertySet)
        {
            Version = version;
            DocumentType = documentType;
        }

        public string Version { get; set; }
        public DocumentType DocumentType { get; }
    }

    public class DataItem : Item
    {
        public DataItem(Folder parent, string name, string href, PropertySet propertySet, string uniqueId, string parentUniqueId)
            : base(parent, name, href, propertySet)
        {
            UniqueId = uniqueId;
            ParentUniqueId = parentUniqueId;
        }

        public DataItem(Folder parent, string name, string version, string versionComment, string href, PropertySet propertySet,
            string uniqueId, string parentUniqueId, AccessControlList acl, bool inheritSecurity)
            : this(parent, name, href, propertySet, uniqueId, parentUniqueId)
        {
            Version = version;
            ACL = acl;
            InheritSecurity = inheritSecurity;
        }

        public string UniqueId { get; }
        public string ParentUniqueId { get; }
        public string Version { get; }
        public bool SupportRecurring { get; set; }
    }

    /// <summary>A view of the source system (not used by this plug-in).</summary>
    public class EcmView
    {
    }

    public class Template
    {
        public Template(string id, string formName, string title, string extension)
        {
            Id = id;
            FormName = formName;
            Title = title;
            Extension = extension;
        }

        public string Id { get; }
        public string FormName { get; }
        public string Title { get; }
        public string Extension { get; }
    }

    public class AnalysisReport
    {
        public long FolderCount { get; set; }
        public long ItemCountWithoutVersion { get; set; }
        public long ItemCountWithVersion { get; set; }
        public long SizeWithOutVersion { get; set; }
        public long SizeWithVersion { get; set; }
        public long DataItemCount { get; set; }
    }
}
