/*
 * Lists format codes 0 to 3; TSFMT_ZONE reuses TSFMT_CDATETIME's value 3.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    public enum TSFMT
    {
        TSFMT_DATE      ,
        TSFMT_TIME      ,
        TSFMT_DATETIME  ,
        TSFMT_CDATETIME ,
        TSFMT_ZONE = TSFMT_CDATETIME
    }
}
