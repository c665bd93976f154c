using Talnelio.Common.EcmNotesExporter.EcmItems;
using Xunit;

namespace Talnelio.Common.EcmNotesExporter.Tests
{
    public class CustomOptionsParserTests
    {
        [Fact]
        public void JobXmlGivesTheOptions()
        {
            CustomOptions options = OpenExporter.ParseOptions(
                "<CustomOptions NotesDBFullName='sample.nsf' ExtractViewsAsFolders='true'>" +
                "<DestinationFileType>doc</DestinationFileType>" +
                "<FormFieldNameEntries><item><key><string>Order</string></key><value><string>Subject</string></value></item></FormFieldNameEntries>" +
                "</CustomOptions>");

            Assert.Equal("sample.nsf", options.NotesDBFullName);
            Assert.True(options.ExtractViewsAsFolders);
            Assert.Equal(OutputFileType.DOC, options.DestinationFileType);
            Assert.Equal("Subject", options.FormFieldNameEntries["Order"]);
        }
    }
}
