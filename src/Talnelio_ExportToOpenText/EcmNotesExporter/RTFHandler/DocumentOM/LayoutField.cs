/*
 * A Layout box that also carries field text, its Font and a LayoutFieldType.
 */
namespace Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM
{
    public class LayoutField : Layout
    {
        public string Text { get; set; }
        public Font LayoutFont { get; set; }
        public LayoutFieldType FieldType { get; set; }
    }
}
