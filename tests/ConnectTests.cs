/*
 * Checks that opening sample.nsf through OpenExporter reports reading the forms of the database
 * titled "Sales Sample", and records no entry of type Error.
 */
using Talnelio.Common.ExecutionReport;
using Xunit;

namespace Talnelio.Common.EcmNotesExporter.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectAndInitOpenTheDatabaseAndReadItsForms()
        {
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf'/>"))
            {
                Assert.Contains(notes.Exporter.ExecutionReport.Entries,
                    entry => entry.Message == "Retrieving all Forms of Notes Database 'Sales Sample'");
                // Only the Error type is checked, so entries of type Warning, Failure or Exception
                // would still let the test pass.
                Assert.DoesNotContain(notes.Exporter.ExecutionReport.Entries, entry => entry.Type == ExecutionReportEntryType.Error);
            }
        }
    }
}
