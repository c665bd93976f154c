/*
 * Tests OpenExporter.ParseOptions, which turns a job's CustomOptions XML into a CustomOptions
 * object. It reads options from both attributes and child elements, and reads dictionaries written
 * as item/key/value string elements. The tests also run the round trip through
 * LotusNotesExporter.CustomOptionsData, a string that decodes as Base64 into UTF-8 bytes holding
 * XML that ParseOptions reads again.
 */
using System;
using System.Text;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Xunit;

namespace Talnelio.Common.EcmNotesExporter.Tests
{
    public class CustomOptionsParserTests
    {
        [Fact]
        public void JobXmlGivesTheOptions()
        {
            // NotesDBFullName and ExtractViewsAsFolders come from attributes, DestinationFileType
            // from a child element's text, and FormFieldNameEntries from an item/key/value child.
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

        [Fact]
        public void WhatTheJobLeavesOutOrCannotBeReadTakesTheDefaults()
        {
            // "yes" and "no" are not read as booleans, so both options keep their defaults.
            // ExtractDocsWithoutForm stays true even though the job says "no".
            CustomOptions options = OpenExporter.ParseOptions(
                "<CustomOptions ExtractAsDocument='yes'><ExtractDocsWithoutForm>no</ExtractDocsWithoutForm><FormFieldNameEntries/></CustomOptions>");

            Assert.Null(options.NotesDBFullName);
            Assert.True(options.ExtractAsDocument && options.ExtractDocsWithoutForm && options.IsAllFormsSelected);
            Assert.False(options.ExtractAsDataItem || options.ExtractAsInfoPathDocument || options.ExtractViewsAsFolders || options.SupportVersioning);
            Assert.Equal(OutputFileType.DOCX, options.DestinationFileType);
            // Numeric options are kept as strings, so the default MaxVersions is the text "0".
            Assert.Equal("0", options.MaxVersions);
            Assert.Equal(FieldExportType.DoNotExport, options.ComputedFieldExportType);
            Assert.Equal(FieldExportType.DoNotExport, options.HideIfFieldExportType);
            // These are the default widths and heights as strings, in the order DefaultWidth,
            // RTFDefaultWidth, RTFDefaultHeight.
            Assert.Equal(new[] { "1", "6.7812", "1.0417" }, new[] { options.DefaultWidth, options.RTFDefaultWidth, options.RTFDefaultHeight });
            // An empty FormFieldNameEntries element gives null, not an empty dictionary.
            Assert.Null(options.FormFieldNameEntries);
            Assert.Null(options.CertifiedServers);
        }

        [Theory]
        [InlineData("DOC", OutputFileType.DOC)]
        [InlineData("Docx", OutputFileType.DOCX)]
        [InlineData("rtf", OutputFileType.DOCX)]
        public void TheFileTypeIsDocOrDocx(string fileType, OutputFileType expected)
        {
            // The file type is matched without regard to case, and any value that is neither doc
            // nor docx, such as "rtf", falls back to DOCX.
            Assert.Equal(expected, OpenExporter.ParseOptions("<CustomOptions DestinationFileType='" + fileType + "'/>").DestinationFileType);
        }

        [Fact]
        public void DictionariesAndExportTypesGoThroughTheOptionsStringAndBackIntoAJob()
        {
            // The lower-case "exportAsHidden" must still map to FieldExportType.ExportAsHidden.
            CustomOptions job = OpenExporter.ParseOptions(
                "<CustomOptions NotesDBFullName='sample.nsf' HideIfFieldExportType='exportAsHidden'>" +
                "<FormFieldNameEntries><item><key><string>Order</string></key><value><string>Subject</string></value></item>" +
                "<item><key><string>contact</string></key><value><string>LastName</string></value></item></FormFieldNameEntries>" +
                "<CertifiedServers><item><key><string>Mail01/Acme</string></key><value><string>Mail01/Acme</string></value></item></CertifiedServers>" +
                "</CustomOptions>");
            // Reading CustomOptionsData serialises the options that were set.
            string data = new LotusNotesExporter { CustomOptions = job }.CustomOptionsData;

            // Setting CustomOptionsData and reading CustomOptions back must restore an equal set
            // of options.
            var readBack = (CustomOptions)new LotusNotesExporter { CustomOptionsData = data }.CustomOptions;
            // Decoding Base64 and then UTF-8 yields XML that ParseOptions accepts, so the stored
            // string is also a valid job.
            CustomOptions jobAgain = OpenExporter.ParseOptions(Encoding.UTF8.GetString(Convert.FromBase64String(data)));
            foreach (CustomOptions options in new[] { readBack, jobAgain })
            {
                Assert.Equal("sample.nsf", options.NotesDBFullName);
                // xUnit compares the two dictionaries entry by entry, so both keys and their
                // values must survive the round trip.
                Assert.Equal(job.FormFieldNameEntries, options.FormFieldNameEntries);
                Assert.Equal("Mail01/Acme", options.CertifiedServers["Mail01/Acme"]);
                Assert.Equal(FieldExportType.ExportAsHidden, options.HideIfFieldExportType);
                // An option that the job never set stays at DoNotExport after the round trip.
                Assert.Equal(FieldExportType.DoNotExport, options.ComputedFieldExportType);
            }
        }
    }
}
