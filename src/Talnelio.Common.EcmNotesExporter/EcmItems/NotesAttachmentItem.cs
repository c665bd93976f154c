/*
 * Represents an attachment file already on disk as an exported document with no href or version;
 * SaveToDisk copies that stored path to a target path and logs an error if no file exists there
 * afterwards.
 */
using System.IO;
using Talnelio.Common.EcmExporter;

namespace Talnelio.Common.EcmNotesExporter.EcmItems
{
  public class NotesAttachmentItem : Document
  {
    private string _attachmentPath;
    public NotesAttachmentItem(Folder parent, string fileName, string attachmentPath,
                               PropertySet propertySet) :
      base(parent, fileName, string.Empty, propertySet, string.Empty, null, null, false, false)
    {
      AttachmentPath = attachmentPath;
    }

    public bool SaveToDisk(string path)
    {
      // File.Copy throws if the target path already exists.
      File.Copy(_attachmentPath, path);
      if (!File.Exists(path))
        Log.WriteLine(LogLevel.Error, "LotusNotes",
                                 "SaveToDisk(): Failed to save file from '{0}' to '{1}'.",
                                 _attachmentPath, path);
      return true;
    }

    public string AttachmentPath
    {
      get { return _attachmentPath; }
      private set { _attachmentPath = value; }
    }
  }
}
