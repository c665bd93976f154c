using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Talnelio.Common.EcmExporter;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Xunit;

namespace Talnelio.Common.EcmNotesExporter.Tests
{
    public class InfoPathTests
    {
        private static readonly XNamespace Xsd = "http://www.w3.org/2001/XMLSchema";
        private static readonly XNamespace My = "http://schemas.microsoft.com/office/infopath/2003/myXSD";

        private static OpenExporter Open()
        {
            // Every test uses InfoPath mode with views as folders.
            return new OpenExporter("<CustomOptions NotesDBFullName='sample.nsf' ExtractAsDocument='false' ExtractAsInfoPathDocument='true' ExtractViewsAsFolders='true'/>");
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "infopath-" + Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Downloads every form template and unpacks each .xsn (a CAB) into a folder of its own.</summary>
        private static Dictionary<string, string> DownloadTemplates(LotusNotesExporter exporter, string folder)
        {
            var unpacked = new Dictionary<string, string>();
            foreach (Template template in exporter.GetTemplates())
            {
                // An .xsn is a CAB file; gcab -x unpacks it into the working directory, so gcab
                // must be on PATH.
                Assert.True(exporter.DownloadItem(template, folder, template.Title + ".xsn"));
                string parts = Directory.CreateDirectory(Path.Combine(folder, template.Title)).FullName;
                using (Process gcab = Process.Start(new ProcessStartInfo("gcab", "-x \"" + Path.Combine(folder, template.Title + ".xsn") + "\"") { WorkingDirectory = parts, UseShellExecute = false }))
                    gcab.WaitForExit();
                // Results are keyed by FormName, while Title names the .xsn file and its folder.
                unpacked[template.FormName] = parts;
            }
            return unpacked;
        }

        private static Folder View(LotusNotesExporter exporter, string name)
        {
            return exporter.GetSubFolders(exporter.GetRootFolders().Single()).Single(f => f.Name == name);
        }

        private static XElement Field(string schemaFolder, string name)
        {
            // Only top-level xsd:element entries count, and Single fails if the field is missing
            // or appears twice.
            return XDocument.Load(Path.Combine(schemaFolder, "myschema.xsd")).Root.Elements(Xsd + "element").Single(e => (string)e.Attribute("name") == name);
        }

        private static void Validate(string schemaFolder, string document)
        {
            var settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
            settings.Schemas.Add(null, Path.Combine(schemaFolder, "myschema.xsd"));
            // Schema errors throw while the reader runs, so reading to the end is the validation.
            using (XmlReader reader = XmlReader.Create(document, settings))
                while (reader.Read()) { }
        }

        [Fact]
        public void EachFormBecomesAnInfoPathTemplateWithItsFields()
        {
            using (OpenExporter notes = Open())
            {
                View(notes.Exporter, "All Orders");
                Dictionary<string, string> templates = DownloadTemplates(notes.Exporter, NewFolder());
                // The keys follow the form order and keep each form's own case, as "Appointment"
                // shows.
                Assert.Equal(new[] { "order", "contact", "comment", "Appointment" }, templates.Keys);

                string order = templates["order"];
                // Sorting makes the check independent of the file system's listing order.
                Assert.Equal(new[] { "manifest.xsf", "myschema.xsd", "sampledata.xml", "template.xml", "view1.xsl" },
                    Directory.GetFiles(order).Select(Path.GetFileName).OrderBy(n => n));
                // A multi-value choice field becomes one boolean field per choice, such as
                // "Products-Widgets".
                string[] fields = { "Subject", "OrderNumber", "Customer", "OrderDate", "Status", "Priority", "SalesRep", "Quantity", "Price", "Street", "City", "Country", "Body", "Products-Widgets" };
                string view = File.ReadAllText(Path.Combine(order, "view1.xsl"));
                foreach (string field in fields)
                {
                    Assert.NotNull(Field(order, field));
                    // Every field must also appear in the view as "my:<field>".
                    Assert.Contains("my:" + field, view);
                }
                Assert.Contains("my:Body", XDocument.Load(Path.Combine(order, "manifest.xsf")).ToString());
                Validate(order, Path.Combine(order, "template.xml"));
                Assert.True(File.Exists(Path.Combine(templates["Appointment"], "BuiltInActiveXControls.xsd")));
                // a time without the 24-hour flag shows on the 12-hour clock
                Assert.Contains("timeFormat:hh:mm:ss tt;", File.ReadAllText(Path.Combine(templates["Appointment"], "view1.xsl")));
            }
        }

        [Fact]
        public void EachDocumentBecomesInfoPathXmlOfItsTemplateWithItsImagesAsItems()
        {
            using (OpenExporter notes = Open())
            {
                Folder orders = View(notes.Exporter, "All Orders");
                string folder = NewFolder();
                Dictionary<string, string> templates = DownloadTemplates(notes.Exporter, folder);
                Item first = notes.Exporter.GetFolderItems(orders, null, false, -1)[0];
                Assert.IsType<NotesInfoPathDocumentItem>(first);
                string error, document = Path.Combine(folder, first.Name);
                Assert.True(notes.Exporter.DownloadItem(orders, first, folder, first.Name, out error));

                Validate(templates["order"], document);
                // The document links its template by the full path of the downloaded .xsn, so the
                // templates must be downloaded into the same folder first.
                Assert.Contains("href=\"" + Path.Combine(folder, "order.xsn") + "\"", File.ReadAllText(document));
                XElement fields = XDocument.Load(document).Root;
                Assert.Equal("First order", (string)fields.Element(My + "Subject"));
                // Dates are written as xsd:date, yyyy-MM-dd.
                Assert.Equal("2024-02-01", (string)fields.Element(My + "OrderDate"));
                Assert.Contains("placed by", fields.Element(My + "Body").ToString());

                // The images folder is the view's only subfolder's only subfolder.
                Folder images = notes.Exporter.GetSubFolders(notes.Exporter.GetSubFolders(orders).Single()).Single();
                Item[] imageItems = notes.Exporter.GetFolderItems(images, null, false, -1);
                Assert.Equal(3, imageItems.Length);
                foreach (Item image in imageItems)
                    Assert.True(notes.Exporter.DownloadItem(images, image, folder, image.Name, out error));
                // The src path is written when the document is downloaded and points where the
                // images are saved in the same folder.
                Assert.Contains("src=\"" + Path.Combine(folder, imageItems[0].Name) + "\"", File.ReadAllText(document));
            }
        }

        [Fact]
        public void FieldTypesGiveSchemaTypesAndValueConversions()
        {
            using (OpenExporter notes = Open())
            {
                Folder calendar = View(notes.Exporter, "Calendar"), orders = View(notes.Exporter, "All Orders");
                string folder = NewFolder();
                Dictionary<string, string> templates = DownloadTemplates(notes.Exporter, folder);
                string order = templates["order"], appointment = templates["Appointment"];
                // Number fields become xsd:double.
                Assert.Equal("xsd:double", (string)Field(order, "OrderNumber").Attribute("type"));
                // Date fields are nillable, so a document without a date gives xsi:nil="true", as
                // 0000090E does below.
                Assert.Equal("true", (string)Field(order, "OrderDate").Attribute("nillable"));
                Assert.Equal("true", (string)Field(order, "Body").Element(Xsd + "complexType").Attribute("mixed"));
                // In the template, every choice defaults to "false".
                Assert.Equal("false", (string)XDocument.Load(Path.Combine(order, "template.xml")).Root.Element(My + "Products-Widgets"));
                Assert.Contains("value=\"W. Europe\"", File.ReadAllText(Path.Combine(appointment, "view1.xsl")));

                var values = new Dictionary<string, XElement>();
                foreach (Folder view in new[] { orders, calendar })
                    foreach (Item item in notes.Exporter.GetFolderItems(view, null, false, -1))
                    {
                        string error;
                        Assert.True(notes.Exporter.DownloadItem(view, item, folder, item.Name, out error));
                        // An item in both views is downloaded twice, and the indexer keeps the
                        // last result.
                        values[item.Href] = XDocument.Load(Path.Combine(folder, item.Name)).Root;
                    }
                // Checked choices come out as "true" and the rest as "false".
                Assert.Equal(new[] { "true", "true", "false" }, new[] { "Widgets", "Gadgets", "Gizmos" }.Select(p => (string)values["00000902"].Element(My + "Products-" + p)));
                Assert.Equal("true", (string)values["0000090E"].Element(My + "OrderDate").Attribute(XNamespace.Get("http://www.w3.org/2001/XMLSchema-instance") + "nil"));
                Assert.Equal("W. Europe", (string)values["00000926"].Element(My + "StartTimeZone"));
                XNamespace pc = "http://schemas.microsoft.com/office/infopath/2007/PartnerControls";
                // Names become PartnerControls Person elements, and DisplayName keeps each name as
                // stored.
                Assert.Equal(new[] { "CN=Bob Stone/O=Acme", "Sales Team" }, values["00000922"].Element(My + "RequiredAttendees").Elements(pc + "Person").Select(p => (string)p.Element(pc + "DisplayName")));
                // The downloaded file for 00000926 was saved as "00000926.XML", and it must
                // validate against the Appointment schema.
                Validate(appointment, Path.Combine(folder, "00000926.XML"));
            }
        }
    }
}
