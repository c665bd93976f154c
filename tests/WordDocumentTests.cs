/*
 * xUnit tests that export a sample Notes database through OpenExporter and check what it produces.
 * They cover DOCX paragraphs, table rows, run styles, links and images, the DOC variant, date
 * display, per-field documents, and the HTML kept in data-item mode. Each test instance gets its
 * own temp output folder, which Dispose deletes with its contents. Download picks one item by Href
 * and saves it there, and the nested Docx class reads the saved package into string arrays for the
 * assertions to compare.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Talnelio.Common.EcmExporter;
using Xunit;

namespace Talnelio.Common.EcmNotesExporter.Tests
{
    public class WordDocumentTests : IDisposable
    {
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        private static readonly XNamespace V = "urn:schemas-microsoft-com:vml";
        private static readonly XNamespace WP = "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing";
        /// <summary>
        /// The doc link the sample order carries, in the shape BuildItemNotesUrl writes: replica
        /// id, then the view's 32 hex digits, then the note's 32.
        /// </summary>
        private const string JaneDoeLink = "notes:///C1258A120049F3B2/C1808A1200FD2E008525893300335C70/C1808A1205E50290852589C100317040";

        /// <summary>
        /// This is a field initializer, and xUnit creates an instance per test, so each test gets a
        /// new folder named "word-" plus a 32-digit GUID.
        /// </summary>
        private readonly string _output = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "word-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            Directory.Delete(_output, true);
        }

        private static Item[] Items(OpenExporter notes)
        {
            // Every test reads the single root folder; Single throws if the export has no root or
            // several.
            return notes.Exporter.GetFolderItems(notes.Exporter.GetRootFolders().Single(), null, false, -1);
        }

        /// <summary>Downloads the item with this Href as the wizard does; returns the file.</summary>
        private string Download(OpenExporter notes, string href)
        {
            // Single fails the test when no item, or more than one, has this Href. The saved file
            // is then expected under the item's Name.
            Item item = Items(notes).Single(i => i.Href == href);
            string error;
            Assert.True(notes.Exporter.DownloadItem(item.Parent, item, _output, item.Name, out error));
            return Path.Combine(_output, item.Name);
        }

        /// <summary>What a DOCX holds: its main part and styles, paragraphs outside tables, table rows ("cell|cell"), links, images.</summary>
        private sealed class Docx
        {
            public Docx(string file)
            {
                // The package is opened read-only and read completely inside this block, so the
                // file is closed before any assertion runs.
                using (WordprocessingDocument word = WordprocessingDocument.Open(file, false))
                {
                    MainDocumentPart main = word.MainDocumentPart;
                    using (Stream stream = main.GetStream()) Xml = XDocument.Load(stream);
                    using (Stream stream = main.StyleDefinitionsPart.GetStream()) Styles = XDocument.Load(stream);
                    // Links are the targets of the main part's hyperlink relationships, taken as
                    // originally written.
                    Links = main.HyperlinkRelationships.Select(r => r.Uri.OriginalString).ToArray();
                    // "content type bytes-type width x height" of each image, read from its bytes
                    Images = main.ImageParts.Select(part =>
                    {
                        using (Stream stream = part.GetStream())
                        using (var image = System.Drawing.Image.FromStream(stream))
                            return part.ContentType.ToLowerInvariant() + " " + new System.Drawing.ImageFormatConverter().ConvertToString(image.RawFormat).ToLowerInvariant()
                                   + " " + image.Width + "x" + image.Height;
                    }).ToArray();
                }
                // Paragraphs that are direct children of a table cell are left out here. They
                // appear instead in Rows, as cell texts joined with "|", such as
                // "Widgets|6|12.50".
                Paragraphs = Xml.Descendants(W + "p").Where(p => p.Parent.Name != W + "tc").Select(Text).ToArray();
                Rows = Xml.Descendants(W + "tr").Select(tr => string.Join("|", tr.Elements(W + "tc").Select(Text))).ToArray();
            }

            public XDocument Xml { get; }
            public XDocument Styles { get; }
            public string[] Paragraphs { get; }
            public string[] Rows { get; }
            public string[] Links { get; }
            public string[] Images { get; }

            private static string Text(XElement element)
            {
                // Joins every w:t under the element with no separator, so text split across
                // several runs reads as one string.
                return string.Concat(element.Descendants(W + "t").Select(t => t.Value));
            }

            /// <summary>The run properties of the first run with this text, in order: "rFonts=Arial sz=32 b color=00008B".</summary>
            public string Style(string text)
            {
                // Takes the first run whose whole text equals text, so the argument must match a
                // single run exactly. An rFonts element with w:ascii "Arial" gives "rFonts=Arial",
                // and b, which has no val, gives "b".
                XElement properties = Xml.Descendants(W + "r").First(r => Text(r) == text).Element(W + "rPr");
                return string.Join(" ", properties.Elements().Where(e => e.Name != W + "noProof").Select(e =>
                    e.Name.LocalName + (e.Attribute(W + "val") != null ? "=" + (string)e.Attribute(W + "val") : e.Attribute(W + "ascii") != null ? "=" + (string)e.Attribute(W + "ascii") : "")));
            }
        }

        [Fact]
        public void ADocumentDownloadsAsADocxOfItsFormFilledWithTheDocumentsValues()
        {
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf'/>"))
            {
                var docx = new Docx(Download(notes, "00000902"));
                // The title is the first paragraph. sz counts half-points, so "sz=32" means 16
                // points.
                Assert.Equal("Sales Order", docx.Paragraphs[0]);
                Assert.Equal("rFonts=Arial sz=32 b color=00008B", docx.Style("Sales Order"));
                Assert.Equal(new[] { "Subject:|First order", "Order number:|1001.00", "Customer:|Acme Corp" }, docx.Rows.Take(3));
                Assert.Contains("Street: 1 Main Street", docx.Paragraphs);           // the subform
                Assert.Contains("This order was placed by Acme Corp by phone. The buyer is  Jane Doe.", docx.Paragraphs);
                Assert.Contains("Widgets|6|12.50", docx.Rows);
                Assert.Equal(new[] { JaneDoeLink }, docx.Links);
                Assert.Equal(new[] { "image/png png 14x13", "image/gif gif 96x32", "image/gif gif 32x32" }, docx.Images);   // doc link, logo, attachment icon
                // Exactly one VML shape must exist, and its alt text carries the attachment name.
                Assert.Equal("00000902_report.pdf", (string)docx.Xml.Descendants(V + "shape").Single().Attribute("alt"));
            }
        }

        [Fact]
        public void WithDocChosenTheDocumentIsAWordDocWithTheSameText()
        {
            string docx, doc;
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf'/>"))
                docx = Download(notes, "00000902");
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf' DestinationFileType='DOC'/>"))
                doc = Download(notes, "00000902");
            Assert.Equal("00000902.docx 00000902.doc", Path.GetFileName(docx) + " " + Path.GetFileName(doc));
            byte[] bytes = File.ReadAllBytes(doc);
            Assert.Equal(new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }, bytes.Take(4));       // a compound file, as Word 97 writes
            // UTF-16 text in the DOC may start at an even or an odd byte, so the bytes are decoded
            // from both offsets and the two strings are searched together.
            string text = Encoding.Unicode.GetString(bytes) + Encoding.Unicode.GetString(bytes, 1, bytes.Length - 1);
            Assert.All(new Docx(docx).Xml.Descendants(W + "t").Select(t => t.Value.Trim()), run => Assert.Contains(run, text));
        }

        [Fact]
        public void DateTimeValuesShowEachValueOnTheCulturesClock()
        {
            // Expected text is computed by converting each instant to local time, so the test
            // holds in any time zone. 14:00 at +01:00 shows as 13:00 on a machine set to UTC.
            Func<string, string> shown = time => DateTimeOffset.Parse(time).LocalDateTime.ToString("MM/dd/yyyy HH:mm:ss");
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf'/>"))
            {
                Assert.Contains("Begins: " + shown("2024-03-08T14:00:00+01:00") + "  Ends: " + shown("2024-03-08T16:30:00+01:00"),
                    new Docx(Download(notes, "00000926")).Paragraphs);
                // A repeating entry lists every occurrence. Each end is the same day one hour
                // later, made by replacing "T10" with "T11".
                string[] weekly = { "2024-03-04T10:00:00Z", "2024-03-06T10:00:00Z", "2024-03-11T10:00:00Z", "2024-03-13T10:00:00Z" };
                Assert.Contains("Begins: " + string.Join(", ", weekly.Select(shown)) + "  Ends: " + string.Join(", ", weekly.Select(t => shown(t.Replace("T10", "T11")))),
                    new Docx(Download(notes, "00000922")).Paragraphs);
            }
        }

        [Fact]
        public void TheChosenFieldsRecordsBecomeStyledRunsParagraphsATableALinkAndImages()
        {
            // With one chosen rich-text field, each note exports as "<note id>_Body.docx" and is
            // fetched by the Href "<note id>#Body".
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf' ExtractOneFieldAsDocument='true' SelectedRTFFieldToExtract='Order#Body'/>"))
            {
                Assert.Equal(new[] { "00000902_Body.docx", "00000906_Body.docx", "0000090E_Body.docx", "0000092E_Body.docx" },
                    Items(notes).OfType<Document>().Select(i => i.Name));
                var body = new Docx(Download(notes, "00000902#Body"));
                Assert.Equal(new[] { "This order was placed by Acme Corp by phone. The buyer is  Jane Doe.", "Important: deliver before the end of the month.",
                    "Logo of the customer: ", "Signed quote: ", "Thank you!" }, body.Paragraphs);
                // Each run keeps its own font, size, bold, italic or underline, and colour from
                // the field's text records.
                Assert.Equal("rFonts=Helv sz=20 b color=000000", body.Style("Acme Corp"));
                Assert.Equal("rFonts=Helv sz=20 b color=FF0000", body.Style("Important: "));
                Assert.Equal("rFonts=Georgia sz=22 i color=000000", body.Style("deliver before the end of the month."));
                Assert.Equal("rFonts=Courier sz=20 u=single color=000000", body.Style("Thank you!"));
                Assert.Equal(new[] { "Product|Quantity|Price", "Widgets|6|12.50", "Gadgets|4|12.50" }, body.Rows);
                // Grid widths are in twentieths of a point, so 2880, 1440 and 1728 are 2, 1 and
                // 1.2 inches.
                Assert.Equal(new[] { "2880", "1440", "1728" }, body.Xml.Descendants(W + "gridCol").Select(c => (string)c.Attribute(W + "w")));
                Assert.Equal(new[] { JaneDoeLink }, body.Links);
                Assert.Equal(new[] { "image/png png 14x13", "image/gif gif 96x32", "image/gif gif 32x32" }, body.Images);
                // Extents are in EMU. The first is the doc link size set by ProcessDocLink. 914400
                // by 304800 is 96 by 32 pixels at 9525 EMU per pixel, which matches the logo's
                // 96x32.
                Assert.Equal(new[] { "132450x125975", "914400x304800" }, body.Xml.Descendants(WP + "extent").Select(e => e.Attribute("cx").Value + "x" + e.Attribute("cy").Value));
                // paragraph styles: alignment, and line spacing that grows with an image ("auto")
                XElement thanks = body.Styles.Descendants(W + "style").Single(s => (string)s.Attribute(W + "styleId") ==
                    (string)body.Xml.Descendants(W + "p").Last().Descendants(W + "pStyle").Single().Attribute(W + "val"));
                // The last paragraph's pStyle names a style in the styles part, and that style's
                // justification must be "right".
                Assert.Equal("right", (string)thanks.Descendants(W + "jc").Single().Attribute(W + "val"));
                Assert.All(body.Styles.Descendants(W + "spacing").Select(s => (string)s.Attribute(W + "lineRule")), rule => Assert.Equal("auto", rule));

                // a field in two items, with a bullet paragraph
                var notesField = new Docx(Download(notes, "00000906#Body"));
                // The four paragraphs are the field's text; attachment names are not part of the
                // paragraph text.
                Assert.Equal(new[] { "Two versions of the packing notes are attached, both named notes.txt:", "First: ", "Second: ", "Price list: " }, notesField.Paragraphs);
                // The Select covers every w:p in the part, so these flags line up with the four
                // paragraphs; only the third, "Second: ", has numbering.
                Assert.Equal(new[] { false, false, true, false }, notesField.Xml.Descendants(W + "p").Select(p => p.Descendants(W + "numPr").Any()));
            }
        }

        [Fact]
        public void EachRichTextFieldIsADocumentOfItsOwnBesideItsParentWithTheParentsProperties()
        {
            // Each rich-text field is listed just before its parent note and carries the parent's
            // id and field values as properties.
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf' ExtractEachFieldAsDocument='true' ExtractParentDocument='true' ExtractParentDocumentProperties='true'/>"))
            {
                Item[] items = Items(notes);
                Assert.Equal(new[] { "00000902#Body", "00000902", "00000906#Body", "00000906" }, items.Take(4).Select(i => i.Href));
                Assert.Equal("00000902", items[0].GetPropertyValue("parentDocumentId"));
                Assert.Equal("First order", items[0].GetPropertyValue("Order.Subject"));
                Assert.Equal("Thank you!", new Docx(Download(notes, "00000902#Body")).Paragraphs.Last());
            }
        }

        [Fact]
        public void InDataItemModeARichTextPropertyIsTheFieldAsHtmlWithItsDocLinksRedirected()
        {
            // In data-item mode with redirection on, the Body field becomes an HTML property
            // instead of a file.
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf' ExtractAsDocument='false' ExtractAsDataItem='true' " +
                                                "EnableDocLinkRedirection='true' DocLinkRedirectorServerName='redirector'/>"))
            {
                Item order = Items(notes).Single(i => i.Href == "00000902");
                XElement[] html = XDocument.Parse((string)order.GetPropertyValue("Body.Html")).Descendants().ToArray();
                Func<string, XElement[]> all = name => html.Where(e => e.Name.LocalName == name).ToArray();
                // Splitting on any whitespace collapses runs of spaces, so the double space seen
                // in the DOCX text compares as one here.
                Assert.Equal("This order was placed by Acme Corp by phone. The buyer is Jane Doe.",
                    string.Join(" ", all("body").Single().Elements().First().Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)));
                Assert.Equal(new[] { "Product", "Quantity", "Price", "Widgets", "6", "12.50", "Gadgets", "4", "12.50" }, all("td").Select(td => td.Value.Trim()));
                // The doc link is wrapped as FormatNotesIntraDocLinkToHttpLink does with server
                // "redirector". The attachment link keeps its list and item placeholders.
                Assert.Equal(new[] { "http://redirector/LotusNotesLinkRedirector.aspx?identifier=" + JaneDoeLink, "{#LIST:URL}/Attachments/{#ITEM:ID}/report.pdf" }, all("a").Select(a => (string)a.Attribute("href")));
                Assert.Equal(3, all("img").Length);
                // The item's own URL begins with the replica id in the Notes scheme.
                Assert.StartsWith("Notes:///C1258A120049F3B2/0/", order.SourceItemURL);
            }
        }

        [Fact]
        public void AReplicaIdThatBeginsWithZeroKeepsItsSixteenDigitsInTheItemsUrlAndItsDocLinks()
        {
            // Writes a small JSON database whose replica id begins with zeros, with a note whose
            // body links to that same note.
            string database = Path.Combine(_output, "zero.nsf");
            File.WriteAllText(database, @"{""title"": ""Zero"", ""replicaId"": ""00258A12:0049F3B2"", ""notes"": [
                {""id"": ""0x0106"", ""class"": ""form"", ""items"": [{""$TITLE"": ""Memo""}, {""$BODY"": {""richtext"": [{""p"": [{""field"": {""name"": ""Body"", ""type"": ""richtext""}}]}]}}]},
                {""id"": ""0x0902"", ""unid"": ""00808A1205DB1F2085258AB600384E10"", ""items"": [{""Form"": ""Memo""},
                    {""Body"": {""richtext"": [{""p"": [{""link"": {""note"": ""0x0902""}}]}]}}]}]}");
            using (var notes = new OpenExporter("<CustomOptions NotesDBFullName='" + database + "' ExtractAsDocument='false' ExtractAsDataItem='true'/>"))
            {
                Item memo = Items(notes).Single();
                // "00258A12:0049F3B2" must come out as all 16 digits, "00258A120049F3B2". The link
                // names no view, so its view part is 32 zeros, followed by the note's UNID.
                Assert.StartsWith("Notes:///00258A120049F3B2/0/", memo.SourceItemURL);
                Assert.Equal("notes:///00258A120049F3B2/00000000000000000000000000000000/00808A1205DB1F2085258AB600384E10",
                    XDocument.Parse((string)memo.GetPropertyValue("Body.Html")).Descendants().Where(e => e.Name.LocalName == "a").Select(a => (string)a.Attribute("href")).Single());
            }
        }
    }
}
