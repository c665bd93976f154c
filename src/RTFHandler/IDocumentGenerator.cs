using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    /// <summary>
    /// Writes a rendered Notes document (the DocumentOM) to a file: a Word document or an InfoPath view.
    /// </summary>
    public interface IDocumentGenerator
    {
        /// <summary>
        /// Writes doc to fileName; each implementation decides what isFieldRendering changes.
        /// </summary>
        void Generate(Document doc, string fileName, bool isFieldRendering);
    }
}
