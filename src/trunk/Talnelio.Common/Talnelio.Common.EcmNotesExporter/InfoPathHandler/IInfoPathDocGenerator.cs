/*
 * Declares one Generate method that takes a path and a file name and returns a bool.
 */
namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler
{
    interface IInfoPathDocGenerator
    {
        bool Generate(string path, string filename);
    }
}
