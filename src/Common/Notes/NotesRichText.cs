/*
 * FormContext holds a byte buffer sized when it is built and a write position that starts at zero;
 * Reset drops the buffer and rewinds the position.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    public class NotesRichText
    {
        public NotesRichText() { }
      
    }

    public class FormContext
    {
        public byte[] newBody;
        public uint newBodyCurPos = 0;

        public FormContext(uint valueLen)
        {
            newBody = new byte[valueLen];
            newBodyCurPos = 0;
        }

        public void Reset()
        {
            newBody = null;
            newBodyCurPos = 0;
        }
    }
}
