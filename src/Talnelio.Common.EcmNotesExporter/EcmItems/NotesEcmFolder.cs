/*
 * Folder backed by a Notes view, which supplies the folder's source URL when one is present.
 */
using Talnelio.Common.EcmExporter;

namespace Talnelio.Common.EcmNotesExporter.EcmItems
{
  public class NotesEcmFolder : Folder
  {
    private readonly CApiWrapper.NotesView _notesView;

    public override string SourceItemURL
    {
      get
      {
        // Without a view, the stored LotusNotes.Identifier property is used instead, and if that
        // is null the folder's Href.
        if (_notesView == null)
        {
          if (GetPropertyValue("LotusNotes.Identifier") != null)
            return GetPropertyValue("LotusNotes.Identifier").ToString();
          return (Href);
        }
      
        return (_notesView.Identifier);
      }
    }

    public CApiWrapper.NotesView NotesView
    {
      get { return _notesView; }
    }

    public NotesEcmFolder(Folder parent, string name, string href, PropertySet propertySet, CApiWrapper.NotesView notesView)
      : base(parent, name, href, propertySet)
    {
      _notesView = notesView;
    }
  }
}
