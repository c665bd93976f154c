/*
 * Wraps a single unsigned 16-bit value in its own struct type.
 */
namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    struct BLOCK
    {
        public ushort block;
    }
}
