/*
 * Tests how the documents of sample.nsf become items: their names, property sets, item kinds per
 * mode, responses, versions, calendar recurrence and filters. Each test opens the database with
 * views as folders and a FormFieldNameEntries map, plus the attributes it needs. It then lists
 * every item of one view, found by name among the subfolders of the single root folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Xunit;

namespace Talnelio.Common.EcmNotesExporter.Tests
{
    public class DocumentItemTests
    {
        /// <summary>
        /// For each form, names the field whose value becomes the item's name. Contact documents
        /// are named by FullName; the other three forms are named by Subject.
        /// </summary>
        private const string FileNameFields =
            "<FormFieldNameEntries>" +
            "<item><key><string>Order</string></key><value><string>Subject</string></value></item>" +
            "<item><key><string>Contact</string></key><value><string>FullName</string></value></item>" +
            "<item><key><string>Comment</string></key><value><string>Subject</string></value></item>" +
            "<item><key><string>Appointment</string></key><value><string>Subject</string></value></item>" +
            "</FormFieldNameEntries>";

        /// <summary>
        /// The attributes are placed inside the start tag, so an empty string leaves every other
        /// option at its default.
        /// </summary>
        private static OpenExporter Open(string attributes)
        {
            return new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf' ExtractViewsAsFolders='true' " + attributes + ">" + FileNameFields + "</CustomOptions>");
        }

        /// <summary>
        /// Single throws when no view, or more than one, has that name. Null filters list
        /// everything; useOr false requires every filter to match, as FiltersKeepTheMatchingItems
        /// shows.
        /// </summary>
        private static Item[] Items(OpenExporter notes, string view, PropertyValuePair[] filters = null, bool useOr = false)
        {
            Folder folder = notes.Exporter.GetSubFolders(notes.Exporter.GetRootFolders().Single()).Single(f => f.Name == view);
            return notes.Exporter.GetFolderItems(folder, filters, useOr, -1);
        }

        [Fact]
        public void DocumentsAreItemsNamedByTheChosenFieldWithTheirFormsProperties()
        {
            using (OpenExporter notes = Open(""))
            {
                Item[] orders = Items(notes, "All Orders");
                // Names are the Subject value plus ".docx", the default file type, in the view's
                // order.
                Assert.Equal(new[] { "First order.docx", "Second order.docx", "Confidential order.docx", "Order with a quote of the same name.docx" },
                    orders.Select(i => i.Name));
                Item first = orders[0];
                // The property set id is "Form: " followed by the form name, and property ids are
                // "<form>.<field>".
                Assert.Equal("Form: Order", first.PropertySet.Id);
                // Number fields come back as double, multi-value fields as string[] and date
                // fields as DateTime.
                Assert.Equal(10.0, first.GetPropertyValue("Order.Quantity"));
                Assert.Equal(125.0, first.GetPropertyValue("Order.Total"));
                Assert.Equal(new[] { "Widgets", "Gadgets" }, (string[])first.GetPropertyValue("Order.Products"));
                Assert.Equal(new DateTime(2024, 2, 1), first.GetPropertyValue("Order.OrderDate"));
                Assert.Equal("Acme/Ann Lee", first.GetPropertyValue("Order.SalesRep"));
                Assert.Equal("Acme/Bob Stone", first.GetPropertyValue("modifiedBy"));
                Assert.Equal("00000902", first.GetPropertyValue("Id"));
                // Only the prefix before "?" is checked; the rest of the URL is not compared.
                Assert.StartsWith("Notes:///C1258A120049F3B2/0/C1808A1205DB1F2085258AB600384E10?", first.SourceItemURL);
            }
        }

        [Fact]
        public void TheItemModeDecidesTheKindOfItemAndDocumentsWithoutFormAreDataItems()
        {
            var modes = new Dictionary<string, Type>
            {
                { "ExtractAsDocument='true'", typeof(NotesDocumentItem) },
                { "ExtractAsDocument='false' ExtractAsDataItem='true'", typeof(NotesDataItem) },
                { "ExtractAsDocument='false' ExtractAsInfoPathDocument='true'", typeof(NotesInfoPathDocumentItem) },
            };
            foreach (var mode in modes)
            {
                using (OpenExporter notes = Open(mode.Key))
                {
                    Item[] important = Items(notes, "Important");
                    // The document with a form takes the kind chosen by the mode.
                    Assert.IsType(mode.Value, important.Single(i => i.Href == "00000922"));
                    // A document without a form is a NotesDataItem in every mode.
                    Assert.IsType<NotesDataItem>(important.Single(i => i.Href == "0000092A"));
                }
            }
            using (OpenExporter notes = Open("ExtractDocsWithoutForm='false'"))
            {
                // With ExtractDocsWithoutForm set to false, the document without a form is left
                // out of the view's items.
                Assert.DoesNotContain(Items(notes, "Important"), i => i.Href == "0000092A");
            }
        }

        [Fact]
        public void AResponsePointsAtItsMainDocumentsForm()
        {
            using (OpenExporter notes = Open(""))
            {
                Item comment = Items(notes, "Orders by Customer").Single(i => i.Href == "0000090A");
                // The response takes its name from the Subject field through the Comment entry of
                // FileNameFields.
                Assert.Equal("Customer called back.docx", comment.Name);
                // LotusNotes.MainFormID holds "106", which the test expects as the form of the
                // response's main document.
                Assert.Equal("106", comment.GetPropertyValue("LotusNotes.MainFormID"));
            }
        }

        [Fact]
        public void VersionsShareOneNameAndOnlyTheLastMaxVersionsAreKept()
        {
            using (OpenExporter notes = Open("SupportVersioning='true' MaxVersions='2'"))
            {
                Document[] contacts = Items(notes, "Contacts").Cast<Document>().ToArray();
                // With MaxVersions set to 2, the Contacts view yields three documents in this
                // order.
                Assert.Equal(new[] { "00000916", "0000091A", "0000091E" }, contacts.Select(d => d.Href));
                // The first two carry versions "2" and "3"; the third has a null Version, mapped
                // to "" so the sequences can be compared.
                Assert.Equal(new[] { "2", "3", "" }, contacts.Select(d => d.Version ?? ""));
                // Only the two versioned documents are checked for sharing one name.
                Assert.Equal(contacts[0].Name, contacts[1].Name);
            }
        }

        [Fact]
        public void ARepeatingCalendarEntryIsARecurringDataItem()
        {
            using (OpenExporter notes = Open("ExtractAsDocument='false' ExtractAsDataItem='true'"))
            {
                Item[] calendar = Items(notes, "Calendar");
                var weekly = (DataItem)calendar.Single(i => i.Href == "00000922");
                // SupportRecurring is true and isRecurring is set only on the repeating entry.
                Assert.True(weekly.SupportRecurring);
                Assert.Equal(true, weekly.GetPropertyValue("isRecurring"));
                // The recurrence is stored as one XML string that describes a weekly rule on
                // Monday and Wednesday, every week, for two instances.
                Assert.Equal("<recurrence><rule><firstDayOfWeek>mo</firstDayOfWeek><repeat><weekly mo=\"TRUE\" we=\"TRUE\" weekFrequency=\"1\" /></repeat><repeatInstances>2</repeatInstances></rule></recurrence>",
                    weekly.GetPropertyValue("Recurrence"));
                Assert.Equal(new DateTime(2024, 3, 4, 10, 0, 0), weekly.GetPropertyValue("startTime"));
                Item single = calendar.Single(i => i.Href == "00000926");
                // An entry that does not repeat has a null isRecurring rather than false.
                Assert.Null(single.GetPropertyValue("isRecurring"));
                Assert.Equal(new DateTime(2024, 3, 8, 13, 0, 0), single.GetPropertyValue("startTime"));
            }
        }

        [Fact]
        public void FiltersKeepTheMatchingItems()
        {
            using (OpenExporter notes = Open(""))
            {
                PropertySet filterFields = notes.Exporter.GetFilterFields();
                Property id = filterFields.GetPropertyById("Id");
                var filters = new[] { new PropertyValuePair(id, "00000902"), new PropertyValuePair(id, "00000906") };
                // Two Id filters joined by AND match nothing, because no document has both Ids.
                Assert.Empty(Items(notes, "All Orders", filters));
                // Joined by OR, the two filters return both documents in the view's order.
                Assert.Equal(new[] { "00000902", "00000906" }, Items(notes, "All Orders", filters, true).Select(i => i.Href));
                Item item = Items(notes, "All Orders", filters.Take(1).ToArray()).Single();
                // GetFilterXmlForItem writes the filter that selects this item, with the
                // property's id, name and type and the operator Equals.
                Assert.Equal("<Filter PropertyId=\"Id\" PropertyName=\"ID\" PropertyType=\"ShortText\" Operator=\"Equals\"><Values><Value>00000902</Value></Values></Filter>",
                    notes.Exporter.GetFilterXmlForItem(item));
            }
        }
    }
}
