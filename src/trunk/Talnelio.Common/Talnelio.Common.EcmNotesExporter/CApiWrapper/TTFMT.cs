/*
 * Lists three time format codes, valued 0 to 2 in order.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    public enum TTFMT
    {
        TTFMT_FULL,
        TTFMT_PARTIAL,
        TTFMT_HOUR
    }
}
