/*
 * Wraps a Notes document as an exported file document, appending the given extension to the file
 * name, and renders it to a target file as RTF, either the whole document or a single field,
 * passing its attachments along.
 */
using System.IO;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.ExecutionReport;

namespace Talnelio.Common.EcmNotesExporter.EcmItems
{
  public class NotesDocumentItem : Document
  {
    private readonly CApiWrapper.NotesDocument _notesDocument;

    /// <summary>
    /// Returns the document ID, not a separate title field.
    /// </summary>
    public string Title
    {
      get { return _notesDocument.ID; }
    }

    public CApiWrapper.NotesDocument Document
    {
      get { return _notesDocument; }
    }

    public override string SourceItemURL
    {
      get
      {
        return (_notesDocument.Identifier);
      }
    }

    /// <summary>
    /// The document ID serves as the href; the other constructor takes an explicit href instead.
    /// </summary>
    public NotesDocumentItem(Folder parent, string fileName, string version,
                             CApiWrapper.NotesDocument notesDocument, PropertySet propertySet, string extension) :
      base(parent, fileName + extension, notesDocument.ID, propertySet, string.Empty,
           version, string.Empty, false, false, DocumentType.File)
    {
      _notesDocument = notesDocument;
    }

    public NotesDocumentItem(Folder parent, string fileName, string version,
                             CApiWrapper.NotesDocument notesDocument, string href, PropertySet propertySet, string extension) :
      base(parent, fileName + extension, href, propertySet, string.Empty,
           version, string.Empty, false, false, DocumentType.File)
    {
      _notesDocument = notesDocument;
    }

    public bool DownloadNotesDocumentAsNormalDocument(string fieldName, string targetFileName, CustomOptions cOptions, IExecutionReport executionReport)
    {
      // A null or empty field name renders the whole document; otherwise only the named field is
      // rendered, and either renderer's result is returned as is.
      if (string.IsNullOrEmpty(fieldName))
        return _notesDocument.RenderDocumentRTF(cOptions, targetFileName, 
                                                _notesDocument.Attachments, executionReport);
      return _notesDocument.RenderFieldRTF(cOptions, fieldName, targetFileName, 
                                           _notesDocument.Attachments, executionReport);
    }
  }
}
