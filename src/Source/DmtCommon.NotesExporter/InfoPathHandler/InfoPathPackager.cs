/*
 * Implements the InfoPath document generator by handing the temporary path and the destination
 * path to a new cabinet file generator and returning its success flag unchanged.
 */
using Talnelio.Common.CabHandler;

namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler
{
    internal class InfoPathPackager : IInfoPathDocGenerator
    {
        #region IInfoPathDocGenerator Members

        public bool Generate(string tmpPath, string destinationPath)
        {
            CabFileGenerator cabGenerator = new CabFileGenerator();
           return cabGenerator.Generate(tmpPath, destinationPath);
        }

        #endregion
    }
}
