using System;
using System.IO;
using System.Linq;
using System.Threading;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.ExecutionReport;
using Xunit;

namespace Talnelio.Common.EcmNotesExporter.Tests
{
    public class PauseStopCloseTests
    {
        private const string Options = "<CustomOptions NotesDBFullName='sample.nsf' ExtractViewsAsFolders='true'/>";

        private static Folder AllDocuments(LotusNotesExporter exporter)
        {
            return exporter.GetSubFolders(exporter.GetRootFolders().Single()).Single(f => f.Name == "All Documents");
        }

        /// <summary>Lists the folder on another thread, as the wizard's export thread does.</summary>
        private static Thread List(LotusNotesExporter exporter, Folder folder, Item[][] result)
        {
            // The array lets the thread hand back its items; read it only after Join returns true.
            var thread = new Thread(() => result[0] = exporter.GetFolderItems(folder, null, false, -1));
            thread.Start();
            return thread;
        }

        [Fact]
        public void CloseReleasesTheDatabaseAndItsTemporaryFoldersAndTheExporterOpensAgain()
        {
            // Snapshot of temp folders; any folder still there after Close counts as one the
            // exporter left behind.
            string[] before = Directory.GetDirectories(Path.GetTempPath());
            var notes = new OpenExporter(Options);
            // All Documents in the sample holds 12 items.
            Assert.Equal(12, notes.Exporter.GetFolderItems(AllDocuments(notes.Exporter), null, false, -1).Length);
            notes.Dispose();
            Assert.Empty(Directory.GetDirectories(Path.GetTempPath()).Except(before));

            // The same instance must Connect and reach the same licence check again after Close.
            Assert.True(notes.Exporter.Connect(null, null, null, true));
            Exception refused = Assert.Throws<Exception>(() => notes.Exporter.Init());
            Assert.Equal(OpenExporter.LicenceMessage, refused.Message);
            notes.Exporter.Close();
        }

        [Fact]
        public void APauseHoldsTheListingUntilResume()
        {
            using (var notes = new OpenExporter(Options))
            {
                Folder folder = AllDocuments(notes.Exporter);
                var result = new Item[1][];
                // Pausing before the thread starts holds the listing before it can finish.
                notes.Exporter.Pause();
                Thread listing = List(notes.Exporter, folder, result);
                // Still running after a second shows the pause holds it.
                Assert.False(listing.Join(1000));
                notes.Exporter.Resume();
                // A generous limit so a slow machine does not fail the test.
                Assert.True(listing.Join(60000));
                Assert.Equal(12, result[0].Length);
            }
        }

        [Fact]
        public void AStopDuringTheListingEndsItEarly()
        {
            using (var notes = new OpenExporter(Options))
            {
                Folder folder = AllDocuments(notes.Exporter);
                var result = new Item[1][];
                notes.Exporter.Pause();
                Thread listing = List(notes.Exporter, folder, result);
                Assert.False(listing.Join(500));
                // Stop while paused must release the waiting thread and return the exporter's own
                // report.
                IExecutionReport report = notes.Exporter.Stop();
                Assert.True(listing.Join(60000));
                // Fewer than 12 items shows the listing ended early instead of finishing.
                Assert.True(result[0].Length < 12);
                Assert.Same(notes.Exporter.ExecutionReport, report);
            }
        }

        [Fact]
        public void TheExecutionReportHoldsTheRunsEntriesAndAnErrorForABrokenDocument()
        {
            // A unique name keeps runs apart; finally deletes the file even when an assertion
            // fails.
            string database = Path.Combine(Path.GetTempPath(), "broken-" + Guid.NewGuid().ToString("N") + ".nsf");
            // A form, a default view and two documents. The second names an attachment file with
            // no content.
            File.WriteAllText(database, "{\"title\": \"Broken\", \"notes\": [" +
                "{\"id\": \"0x0106\", \"class\": \"form\", \"items\": [{\"$TITLE\": \"Memo\"}, {\"$BODY\": {\"richtext\": [\"Memo\"]}}]}," +
                "{\"id\": \"0x010A\", \"class\": \"view\", \"default\": true, \"items\": [{\"$TITLE\": \"Memos\"}, {\"$FORMULA\": {\"formula\": \"SELECT @All\"}}]}," +
                "{\"id\": \"0x0902\", \"items\": [{\"Form\": \"Memo\"}]}," +
                "{\"id\": \"0x0906\", \"items\": [{\"Form\": \"Memo\"}, {\"$FILE\": {\"file\": \"lost.txt\"}}]}]}");
            try
            {
                using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='" + database + "' ExtractAttachmentsAsSeparateFile='true'/>"))
                {
                    Folder root = notes.Exporter.GetRootFolders().Single();
                    Assert.Equal(2, notes.Exporter.GetFolderItems(root, null, false, -1).Length);
                    // Only the document without the failing attachment is expected to log this
                    // count.
                    Assert.Contains(notes.Exporter.ExecutionReport.Entries, entry => entry.Message == "Found 2 item(s) in the folder to be extracted.");
                    // The document is named by its id padded to eight hex digits: 0x0906 becomes
                    // '00000906'.
                    Assert.Contains(notes.Exporter.ExecutionReport.Entries, entry => entry.Type == ExecutionReportEntryType.Error &&
                        entry.Message.StartsWith("Failed extracting attachment 'lost.txt'") && entry.Message.Contains("'00000906'"));
                }
            }
            finally
            {
                File.Delete(database);
            }
        }
    }
}
