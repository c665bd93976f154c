/*
 * Lists three zone format codes, never, sometimes and always, valued 0 to 2.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    public enum TZFMT
    {
        TZFMT_NEVER,
        TZFMT_SOMETIMES,
        TZFMT_ALWAYS,
    }
}
