/*
 * A Layout box carrying plain text and the Font to draw it with.
 */
namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    public class LayoutText : Layout
    {
        public string Text { get; set; }
        public Font LayoutFont { get; set; }
    }
}
