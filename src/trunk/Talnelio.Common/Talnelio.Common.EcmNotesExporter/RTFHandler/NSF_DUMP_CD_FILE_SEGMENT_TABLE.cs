/*
 * Holds a segment count and an array of per-segment lengths, both as ushorts.
 */
namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    struct NSF_DUMP_CD_FILE_SEGMENT_TABLE
    {
        public ushort segmentCount;
        public ushort[] segmentLengths;
    };
}
