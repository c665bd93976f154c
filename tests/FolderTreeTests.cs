/*
 * Checks how the exporter turns a Notes database into a folder tree: the database becomes the
 * single root folder, its views and folders become subfolders depending on the job's options, and
 * item counts follow from what each folder stands for. Each test opens the exporter through
 * OpenExporter with an options element, walks the tree with GetRootFolders, GetSubFolders and
 * GetItemCount or GetFolderItems, and closes the exporter on dispose. The last test writes its own
 * database as JSON to a temporary file, so it has to delete that file whether or not its
 * assertions pass.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Talnelio.Common.EcmExporter;
using Xunit;

namespace Talnelio.Common.EcmNotesExporter.Tests
{
    public class FolderTreeTests
    {
        /// <summary>
        /// Reduces a level of the tree to its names, so the whole level and its order can be
        /// compared in one assertion.
        /// </summary>
        private static string[] Names(Folder[] folders)
        {
            return folders.Select(f => f.Name).ToArray();
        }

        [Fact]
        public void TheDatabaseIsTheRootFolderAndItsViewsAndFoldersAreSubFolders()
        {
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf' ExtractViewsAsFolders='true'/>"))
            {
                // Single() fails the test unless the database gives exactly one root folder.
                Folder root = notes.Exporter.GetRootFolders().Single();
                Assert.Equal("Sales Sample", root.Name);
                Assert.Equal(new DateTime(2023, 1, 10, 9, 0, 0), root.GetPropertyValue("created"));
                Assert.StartsWith("Notes:///C1258A120049F3B2?", (string)root.GetPropertyValue("LotusNotes.Identifier"));
                Assert.Equal("Document", root.GetPropertyValue("ItemExtractionMode"));

                Folder[] views = notes.Exporter.GetSubFolders(root);
                // The order is the order GetSubFolders returns. Important is a folder, as the next
                // test shows, and is listed among the views because ExtractViewsAsFolders is on.
                Assert.Equal(new[] { "All Orders", "Contacts", "By Status", "Orders by Customer", "Calendar", "Important", "All Documents" }, Names(views));
                Folder byStatus = views.Single(f => f.Name == "By Status");
                // By Status has its own subfolders, Open and Closed, yet holds no items directly,
                // as the last assertion checks.
                Assert.Equal(new[] { "Open", "Closed" }, Names(notes.Exporter.GetSubFolders(byStatus)));
                Assert.Equal(4, notes.Exporter.GetItemCount(views[0]));
                // The last view holds 12 documents, the same count the root reports when views are
                // not extracted.
                Assert.Equal(12, notes.Exporter.GetItemCount(views.Last()));
                Assert.Equal(0, notes.Exporter.GetItemCount(byStatus));
            }
        }

        [Fact]
        public void WithoutViewsAsFoldersOnlyFoldersAreSubFoldersAndTheRootHoldsEveryDocument()
        {
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf'/>"))
            {
                Folder root = notes.Exporter.GetRootFolders().Single();
                // With views left out, only the folder Important is a subfolder, and the root
                // itself counts every document: 12, the same as the last view above.
                Assert.Equal(new[] { "Important" }, Names(notes.Exporter.GetSubFolders(root)));
                Assert.Equal(12, notes.Exporter.GetItemCount(root));
            }
        }

        [Fact]
        public void HiddenViewsGoInTheirContainerAndPrivateOnesAreExtractedWhenAsked()
        {
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf' ExtractViewsAsFolders='true' ExtractHiddenViews='true' ExtractPrivateViews='true'/>"))
            {
                Folder root = notes.Exporter.GetRootFolders().Single();
                Folder[] folders = notes.Exporter.GetSubFolders(root);
                // The container for hidden views is expected first among the root's subfolders,
                // and it is recognised by its Title property rather than by Name.
                Folder hidden = folders.First();
                Assert.Equal("Hidden views & folders", hidden.GetPropertyValue("Title"));
                Assert.Equal(new[] { "(Lookup by Number)" }, Names(notes.Exporter.GetSubFolders(hidden)));
                // A private view is marked by LotusNotes.IsPrivate, while My Folder is only
                // checked for presence, not position.
                Assert.Equal(true, folders.Single(f => f.Name == "My Orders").GetPropertyValue("LotusNotes.IsPrivate"));
                Assert.Contains("My Folder", Names(folders));
            }
        }

        [Fact]
        public void AFolderOfMoreThan5000DocumentsIsSplitIntoSubFolders()
        {
            // A unique name in the temp directory keeps this database apart from any other test
            // run.
            string database = Path.Combine(Path.GetTempPath(), "large-" + Guid.NewGuid().ToString("N") + ".nsf");
            var json = new StringBuilder("{\"title\": \"Large\", \"notes\": [");
            // One form and one default view that selects all documents, so every generated
            // document lands in the view Everything.
            json.Append("{\"id\": \"0x0106\", \"class\": \"form\", \"items\": [{\"$TITLE\": \"Item\"}, {\"$BODY\": {\"richtext\": [\"Item\"]}}]},");
            json.Append("{\"id\": \"0x010A\", \"class\": \"view\", \"default\": true, \"items\": [{\"$TITLE\": \"Everything\"}, {\"$FORMULA\": {\"formula\": \"SELECT @All\"}}]}");
            // 5001 is one past the limit in the test's name, the smallest count that forces a
            // split. Ids start at 0x1000 and step by 4, so the last is 0x1000 + 4 × 5000 = 0x5E20,
            // written with four hex digits.
            for (int i = 0; i < 5001; i++)
                json.AppendFormat(",{{\"id\": \"0x{0:X4}\", \"class\": \"document\", \"items\": [{{\"Form\": \"Item\"}}]}}", 0x1000 + 4 * i);
            File.WriteAllText(database, json.Append("]}").ToString());
            try
            {
                using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='" + database + "' ExtractViewsAsFolders='true'/>"))
                {
                    Folder everything = notes.Exporter.GetSubFolders(notes.Exporter.GetRootFolders().Single()).Single();
                    // The oversized view keeps no items itself; they go into subfolders named
                    // after the view with _1 and _2, and 5001 documents give exactly these two.
                    Assert.Empty(notes.Exporter.GetFolderItems(everything, null, false, -1));
                    Assert.Equal(new[] { "Everything_1", "Everything_2" }, Names(notes.Exporter.GetSubFolders(everything)));
                }
            }
            finally
            {
                // Runs in finally, so a failed assertion or an exporter error still removes the
                // temporary database.
                File.Delete(database);
            }
        }
    }
}
