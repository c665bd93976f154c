using System.Collections.Generic;
using Talnelio.Common.EcmExporter;

namespace Talnelio.Common.EcmNotesExporter.EcmItems
{
  public class NotesDataItem : DataItem
  {
    private readonly CApiWrapper.NotesDocument _notesDocument;
    private Dictionary<string, string> _attachmentToFieldName;

    /// <summary>
    /// Dictionary that maps an attachment name to a field name.
    /// </summary>
    public Dictionary<string, string> AttachmentToFieldName
    {
      get { return _attachmentToFieldName; }
      set { _attachmentToFieldName = value; }
    }

    public override string SourceItemURL
    {
      get
      {
        return (_notesDocument.Identifier);
      }
    }

    public string Title
    {
      get { return _notesDocument.ID; }
    }

    public CApiWrapper.NotesDocument Document
    {
      get { return _notesDocument; }
    }

    /// <summary>
    /// Both keys join the parent folder name and an ID with "|", e.g. folder "Inbox", ID "A1",
    /// ParentID "P0" give "Inbox|A1" and "Inbox|P0".
    /// </summary>
    public NotesDataItem(Folder parent, string name,
                         CApiWrapper.NotesDocument notesDocument, PropertySet propertySet) :
      base(parent, name, notesDocument.ID, propertySet,
            parent.Name + "|" + notesDocument.ID,
            parent.Name + "|" + notesDocument.ParentID)
    {
      _notesDocument = notesDocument;
      // Starts empty rather than null, so lookups work before any mapping is assigned.
      _attachmentToFieldName = new Dictionary<string, string>(0);
    }

    /// <summary>
    /// The caller's href replaces the document ID both as href and in the item's own key; the
    /// parent key still comes from ParentID.
    /// </summary>
    public NotesDataItem(Folder parent, string name,
                         CApiWrapper.NotesDocument notesDocument,  string href,
                         PropertySet propertySet) :
      base(parent, name, href, propertySet,
            parent.Name + "|" + href,
            parent.Name + "|" + notesDocument.ParentID)
    {
      _notesDocument = notesDocument;
      _attachmentToFieldName = new Dictionary<string, string>(0);
    }
    public NotesDataItem(Folder parent, string name, string version,
                         CApiWrapper.NotesDocument notesDocument, PropertySet propertySet) :
      base(parent, name, version, string.Empty, notesDocument.ID,
           propertySet, parent.Name + "|" + notesDocument.ID, parent.Name + "|" + notesDocument.ParentID,
           (AccessControlList)null, false)
    {
      _notesDocument = notesDocument;
      _attachmentToFieldName = new Dictionary<string, string>(0);
    }

    /// <summary>
    /// The pair is bound to this item and the exporter, so the value is produced through them.
    /// </summary>
    public void AddPropertyValueEx(Property property, LotusNotesExporter exporter, bool isRichText)
    {
      AddPropertyValue(new PropertyValuePairEx(property, this, exporter, isRichText));
    }
  }
}
