/*
 * Lists four OLE render options, valued 0 to 3 in declaration order.
 */
namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    public enum OLERENDER
    {
        OLERENDER_NONE,
        OLERENDER_DRAW,
        OLERENDER_FORMAT,
        OLERENDER_ASIS
    };
}
