/*
 * Access levels numbered from NoAccess at 0 up to Highest at 7.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    public enum AclAccessLevel
    {
        Highest = 7, Manager = 6, Designer = 5, Editor = 4, Author = 3, Reader = 2, Depositor = 1, NoAccess = 0
    }
}
