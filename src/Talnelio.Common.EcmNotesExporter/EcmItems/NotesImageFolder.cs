/*
 * Folder tied to an optional Notes document, flagging whether it is the root image folder and
 * whether its images were fetched; ImageFetched is a plain settable flag that callers maintain.
 */
using Talnelio.Common.EcmExporter;

namespace Talnelio.Common.EcmNotesExporter.EcmItems
{
  internal class NotesImageFolder : Folder
  {
    private readonly CApiWrapper.NotesDocument _notesDocument;
    private readonly bool _isRootImageFolder;
    public CApiWrapper.NotesDocument NotesDocument
    {
      get { return _notesDocument; }
    }

    public override string SourceItemURL
    {
      get
      {
        // A null document falls back to the folder's Href.
        if (_notesDocument != null)
          return (_notesDocument.Identifier);
        
        return (Href);
      }
    }

    public bool IsRootImageFolder
    {
      get { return _isRootImageFolder; }
    }

    public bool ImageFetched { get; set; }

    public NotesImageFolder(Folder parent, string name, string href, PropertySet propertySet, CApiWrapper.NotesDocument notesDocument, bool isRootImageFolder) :
      base(parent, name, href, propertySet)
    {
      _notesDocument = notesDocument;
      _isRootImageFolder = isRootImageFolder;
    }
  }
}
