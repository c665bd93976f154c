using System.Runtime.InteropServices;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    /// <summary>
    /// The broken-down time of the Notes C API (TIME), filled from GM by TimeGMToLocal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct TIME
    {
        public int Year;
        public int Month;
        public int Day;
        public int Weekday;
        public int Hour;
        public int Minute;
        public int Second;
        public int Hundredth;
        public int Dst;
        public int Zone;
        public TIMEDATE GM;
    }
}
