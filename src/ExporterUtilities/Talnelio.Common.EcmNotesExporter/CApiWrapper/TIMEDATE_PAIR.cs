/*
 * Lower and upper TIMEDATE bounds; GetSize adds the two 8-byte sizes, giving 16.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    struct TIMEDATE_PAIR
    {
        public TIMEDATE Lower;
        public TIMEDATE Upper;

        public static int GetSize()
        {
            return TIMEDATE.GetSize() + TIMEDATE.GetSize();
        }
    }
}
