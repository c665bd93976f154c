/*
 * Enumerates seven date format codes, valued 0 through 6 in declaration order.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    public enum TDFMT
    {
        TDFMT_FULL,
        TDFMT_CPARTIAL,
        TDFMT_PARTIAL,
        TDFMT_DPARTIAL,
        TDFMT_FULL4,
        TDFMT_CPARTIAL4,
        TDFMT_DPARTIAL4
    }
}
