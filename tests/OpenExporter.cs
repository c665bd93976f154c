using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talnelio.Common.EcmNotesExporter.Tests
{
    /// <summary>
    /// A plug-in as the wizard joins it: options set, Connect, Init (which ends at the Aspose licence check),
    /// then what Init does after that check; Close on Dispose.
    /// </summary>
    internal sealed class OpenExporter : IDisposable
    {
        /// <summary>
        /// The exact text Init throws; the constructor and the reopen test both expect Init to end
        /// with this message.
        /// </summary>
        public const string LicenceMessage =
            "Failed to initialize Aspose Words license. License recource not found in the resource manifest.";

        public OpenExporter(string options)
        {
            Exporter = new LotusNotesExporter();
            Exporter.CustomOptions = ParseOptions(options);
            Assert.True(Exporter.Connect(null, null, null, true));
            // Init must fail here, and only with the licence message, so the test knows everything
            // before that check has run.
            Exception refused = Assert.Throws<Exception>(() => Exporter.Init());
            Assert.Equal(LicenceMessage, refused.Message);
            // Init stops before it creates this map, so it is set here by reflection. A renamed
            // field makes GetField return null and every test fails here.
            typeof(LotusNotesExporter).GetField("_docsDuplicateAttachments", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(Exporter, new Dictionary<uint, Dictionary<string, DuplicateNotesAttachmentQueue>>());
        }

        public LotusNotesExporter Exporter { get; }

        /// <summary>A job's options element, e.g. "&lt;CustomOptions NotesDBFullName='sample.nsf'/&gt;".</summary>
        public static CustomOptions ParseOptions(string options)
        {
            var document = new XmlDocument();
            document.LoadXml(options);
            return (CustomOptions)new CustomOptionsParser().GetCustomOptions(document.DocumentElement);
        }

        public void Dispose()
        {
            // Close releases the database; the same instance can Connect again afterwards.
            Exporter.Close();
        }
    }
}
