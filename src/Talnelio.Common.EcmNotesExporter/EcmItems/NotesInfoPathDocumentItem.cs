/*
 * Wraps a Notes document as an exported file that is rendered as an InfoPath document rather than
 * RTF; the document ID serves as both title and href, and the file name is used unchanged.
 */
using System.Collections.Generic;
using System.IO;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.ExecutionReport;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;

namespace Talnelio.Common.EcmNotesExporter.EcmItems
{
  internal class NotesInfoPathDocumentItem : Document
  {
    private readonly CApiWrapper.NotesDocument _notesDocument;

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

    public NotesInfoPathDocumentItem(Folder parent, string fileName, string version,
                                     CApiWrapper.NotesDocument notesDocument, PropertySet propertySet)
      : base(parent, fileName, notesDocument.ID, propertySet, string.Empty,
             version, string.Empty, false, false, DocumentType.File)
    {
      _notesDocument = notesDocument;
    }

    /// <summary>
    /// Delegates to the document's InfoPath renderer with its attachments, passes the caller's
    /// form-template and RTF-value dictionaries through unchanged, and returns the renderer's
    /// result.
    /// </summary>
    public bool DownloadNotesDocumentAsInfoPathDocument(string targetFileName, IExecutionReport executionReport, Dictionary<string, InfoPathFormTemplate> infoPathFormTemplates
      , Dictionary<string, string> rtfToValue)
    {
      return _notesDocument.RenderDocumentToInfoPathDocument(targetFileName, _notesDocument.Attachments, executionReport, infoPathFormTemplates, rtfToValue);
    }
  }
}
