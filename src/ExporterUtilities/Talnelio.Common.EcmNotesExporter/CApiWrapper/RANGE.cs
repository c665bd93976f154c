/*
 * Two 16-bit counts of list and range entries; GetSize returns their 4 bytes.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    struct RANGE
    {
        public ushort ListEntries;
        public ushort RangeEntries;

        public static int GetSize()
        {
            return 4;
        }
    }
}
