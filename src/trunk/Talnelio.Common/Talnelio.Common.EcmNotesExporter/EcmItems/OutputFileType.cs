/*
 * Lists export output formats DOC, DOCX, PDF, HTML and RTF, valued 0 to 4.
 */
namespace Talnelio.Common.EcmNotesExporter.EcmItems
{
    public enum OutputFileType
    {
        DOC ,
        DOCX,
        PDF ,
        HTML,
        RTF 
    }
}
