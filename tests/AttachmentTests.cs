/*
 * Checks that the attachments of a sample Notes database come out with their contents, names and
 * properties in each extraction mode. Each test opens an OpenExporter from a CustomOptions XML and
 * lists the items of the one root folder. It downloads them into its own temporary folder and
 * compares strings of the form "folder/name contents" with files read from the database's ".files"
 * folder under NOTES_DATA_DIR. xUnit creates a new instance for each test and calls Dispose
 * afterwards, which deletes that folder.
 */
using System;
using System.IO;
using System.Linq;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Xunit;

namespace Talnelio.Common.EcmNotesExporter.Tests
{
    public class AttachmentTests : IDisposable
    {
        /// <summary>The sample's attachments: document, separate item, data item's attachment, file in sample.nsf.files.</summary>
        private static readonly string[][] Sample =
        {
            new[] { "00000902", "report(00000902).pdf", "report.pdf", "report.pdf" },
            new[] { "00000906", "notes(00000906).txt", "notes.txt", "notes.txt" },
            new[] { "00000906", "notes(00000906)(1).txt", "notes(1).txt", "notes-v2.txt" },
            new[] { "00000906", "price-list(00000906).csv", "price-list.csv", "price-list.csv" },
            new[] { "0000090E", "secret(0000090E).txt", "secret.txt", "secret.txt" },
            new[] { "0000092E", "report(0000092E).pdf", "report.pdf", "report-2024.pdf" },
        };

        /// <summary>
        /// A new GUID per instance keeps each test's downloads apart. The folder only comes into
        /// being at the first Directory.CreateDirectory call in a helper, so Dispose has to check
        /// that it exists.
        /// </summary>
        private readonly string _output = Path.Combine(Path.GetTempPath(), "attachments-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Reads an expected file's text. For example, Source("sample.nsf", "notes-v2.txt") reads
        /// NOTES_DATA_DIR/sample.nsf.files/notes-v2.txt. If the variable is unset, Path.Combine
        /// gets null and throws ArgumentNullException.
        /// </summary>
        private static string Source(string database, string file)
        {
            return File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("NOTES_DATA_DIR"), database + ".files", file));
        }

        /// <summary>
        /// Returns every item of the database's single root folder, with no filter. Single throws
        /// when there is no root folder or more than one.
        /// </summary>
        private static Item[] Items(OpenExporter notes)
        {
            return notes.Exporter.GetFolderItems(notes.Exporter.GetRootFolders().Single(), null, false, -1);
        }

        /// <summary>Downloads the attachment items as the wizard does, each into its folder: "folder/name" → bytes.</summary>
        private string[] DownloadAttachmentItems(OpenExporter notes)
        {
            return Items(notes).OfType<NotesAttachmentItem>().Select(item =>
            {
                // Each attachment goes into a folder named after its parent, such as "00000902
                // Attachments" in the first test. Equal file names from different parents
                // therefore do not overwrite each other.
                string folder = Directory.CreateDirectory(Path.Combine(_output, item.Parent.Name)).FullName;
                string error;
                Assert.True(notes.Exporter.DownloadItem(item.Parent, item, folder, item.Name, out error));
                string text = File.ReadAllText(Path.Combine(folder, item.Name));
                // The fileSize property must equal the number of characters read. That matches the
                // byte count only while the sample files hold single-byte text.
                Assert.Equal((long)text.Length, Convert.ToInt64(item.GetPropertyValue("fileSize")));
                // Each entry has the form "parent/name text", for example "00000902
                // Attachments/report(00000902).pdf " followed by the file's text. The array keeps
                // the order of the items.
                return item.Parent.Name + "/" + item.Name + " " + text;
            }).ToArray();
        }

        /// <summary>Downloads each data item's attachments as the wizard does: "item/title" → bytes (the files; the images of the HTML value, "tmp….tmp.001.png", are left out).</summary>
        private string[] DownloadDataItemAttachments(OpenExporter notes)
        {
            return Items(notes).OfType<NotesDataItem>().SelectMany(item =>
            {
                // The attachments are written under _output, and each one's PhysicalPath is read
                // back relative to _output.
                Assert.True(notes.Exporter.DownloadAttachments(item, _output, item.Name, true));
                // Titles containing ".tmp." are the HTML value's images and are dropped. Each kept
                // attachment gives "href/title text", for example "00000906/notes(1).txt" followed
                // by its text.
                return item.Attachments.Where(a => !a.Title.Contains(".tmp.")).Select(a => item.Href + "/" + a.Title + " " + File.ReadAllText(Path.Combine(_output, a.PhysicalPath)));
            }).ToArray();
        }

        public void Dispose()
        {
            // The recursive delete removes every download. A test that fails before its first
            // download leaves no folder behind.
            if (Directory.Exists(_output))
                Directory.Delete(_output, true);
        }

        [Fact]
        public void EachDocumentsAttachmentsAreSeparateItemsInItsAttachmentsFolderWithTheirBytesNamesAndProperties()
        {
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf' ExtractAttachmentsAsSeparateFile='true' ExtractAttachmentProperties='true'/>"))
            {
                // The expected list is built from columns 0, 1 and 3 of Sample and compared in
                // order. For example, the third row expects "00000906
                // Attachments/notes(00000906)(1).txt " plus the text of notes-v2.txt: the second
                // notes.txt of one document gets "(1)" after the href suffix.
                Assert.Equal(Sample.Select(a => a[0] + " Attachments/" + a[1] + " " + Source("sample.nsf", a[3])), DownloadAttachmentItems(notes));
                // The separate item also carries its document's form field Order.Customer, and an
                // Id equal to the document's href.
                Item secret = Items(notes).Single(i => i.Name == "secret(0000090E).txt");
                Assert.Equal("Initech", secret.GetPropertyValue("Order.Customer"));
                Assert.Equal("0000090E", secret.GetPropertyValue("Id"));
            }
        }

        [Fact]
        public void InDataItemModeTheyAreTheDataItemsAttachmentsAndDuplicateNamesAreRenamed()
        {
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf' ExtractAsDocument='false' ExtractAsDataItem='true'/>"))
            {
                // Uses columns 0, 2 and 3, so names carry no href suffix. The second notes.txt of
                // 00000906 becomes notes(1.txt → notes(1).txt), while report.pdf stays unchanged
                // under both 00000902 and 0000092E because each belongs to its own item.
                Assert.Equal(Sample.Select(a => a[0] + "/" + a[2] + " " + Source("sample.nsf", a[3])), DownloadDataItemAttachments(notes));
            }
        }

        [Fact]
        public void NamesThatClashOnceMadeValidAndTheFormsAttachmentComeOutUnderTheirOwnNamesInEachMode()
        {
            // These are the four expected texts from archive/old.nsf; the three plan files are
            // attachments of one document.
            string draft = Source("archive/old.nsf", "plan-draft.txt"), revised = Source("archive/old.nsf", "plan-revised.txt"),
                final = Source("archive/old.nsf", "plan-final.txt"), terms = Source("archive/old.nsf", "terms.txt");
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='archive/old.nsf' ExtractAttachmentsAsSeparateFile='true'/>"))
            {
                string[] items = DownloadAttachmentItems(notes);
                // In document mode, terms.txt also appears under 00000902, with that document's
                // own href suffix.
                Assert.Contains("00000902 Attachments/terms(00000902).txt " + terms, items);
                // Only the last four items are compared. The three plan files land under "Old
                // Orders Archive" as plan1, plan_1 and plan_1(1), with the duplicate counter
                // placed after the href suffix.
                Assert.Equal(new[]
                {
                    "Old Orders Archive/plan1(0000090A).txt " + draft,
                    "Old Orders Archive/plan_1(0000090A).txt " + revised,
                    "Old Orders Archive/plan_1(0000090A)(1).txt " + final,
                    "0000090A Attachments/terms(0000090A).txt " + terms,
                }, items.Skip(items.Length - 4));
            }
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='archive/old.nsf' ExtractAsDocument='false' ExtractAsDataItem='true'/>"))
            {
                // In data-item mode, the same three files become plan_1.txt, plan_1(1).txt and
                // plan_1(2).txt, with the counter rising at each further clash.
                Assert.Equal(new[] { "0000090A/plan_1.txt " + draft, "0000090A/plan_1(1).txt " + revised, "0000090A/plan_1(2).txt " + final, "0000090A/terms.txt " + terms },
                    DownloadDataItemAttachments(notes).Where(a => a.StartsWith("0000090A/")));
            }
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='archive/old.nsf' ExtractAsDocument='false' ExtractAsInfoPathDocument='true'/>"))
            {
                // the InfoPath download first gives the form's attachment the name it shows
                var item = (NotesInfoPathDocumentItem)Items(notes).First();
                string error;
                // The return value and the error are not asserted. The test reads the path that
                // the download stored in the document's Attachments map under that key, and
                // expects both the name terms.txt and the source text.
                notes.Exporter.DownloadItem(item.Parent, item, Directory.CreateDirectory(_output).FullName, item.Name, out error);
                string attachment = item.Document.Attachments["00000106_ATT7T3RM"];
                Assert.Equal("terms.txt " + terms, Path.GetFileName(attachment) + " " + File.ReadAllText(attachment));
            }
        }
    }
}
