/*
 * Seven members in order, su at 0 through sa at 6.
 */
namespace Talnelio.Common.EcmNotesExporter
{
    public enum WeeklyRepeatAdjust
    {
        su, mo, tu, we, th, fr, sa
    }
}
