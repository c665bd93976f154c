/*
 * Image document carrying a combined folder-and-document ID.
 */
using Talnelio.Common.EcmExporter;

namespace Talnelio.Common.EcmNotesExporter.EcmItems
{
  public class NotesImageItem : Document
  {
    public readonly string UniqueFolderDocumentId;

    public NotesImageItem(Folder parent, string docId, string fileName, string hRef, PropertySet propertySet) :
      base(parent, fileName, hRef, propertySet, string.Empty, string.Empty, string.Empty, false, false, DocumentType.File)
    {
      // Uses the grandparent's Href, so the parent needs two ancestors; Href "db" and docId "7"
      // give "db_7".
      UniqueFolderDocumentId = parent.Parent.Parent.Href + "_" + docId;
    }
  }
}
