/*
 * Numbers three check locations 1 to 3, so the default value 0 matches no member.
 */
namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    public enum CheckLocation{
        BITMAPSEGMENT = 1,
        COLORTABLE,
        PATTERNTABLE
    };   
}
