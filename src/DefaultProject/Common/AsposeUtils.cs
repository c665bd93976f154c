using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Collections.Generic;
using Aspose.Words;
using Aspose.Words.Saving;
using Aspose.Words.Drawing;
using DocumentFormat.OpenXml.Packaging;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Talnelio.Common.EcmNotesExporter.RTFHandler;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;

namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// Static helpers around Aspose.Words: RTF conversion to HTML or to other word formats, license
    /// setup, and extraction of embedded OLE objects into attachment files.
    /// </summary>
    internal class AsposeUtils
    {
        /// <summary>
        /// Converts the HTML from RTF.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns></returns>
        public static string ConvertHTMLfromRTF(string filename)
        {

            // The HTML is staged in a file next to the source, named filename + ".html", for
            // example "a.rtf" gives "a.rtf.html". It is read back and deleted.
            Aspose.Words.Document doc = new Aspose.Words.Document(filename);
            // Call the method to combine runs that do not form structural document elements and have identical formatting.
            doc.JoinRunsWithSameFormatting();

            // Set the path and filename for HTML output file
            string outputFilename = filename + ".html";
            // Specify the HTML save options
            HtmlSaveOptions saveOptions = new HtmlSaveOptions(SaveFormat.Html);
            // Indented output, negative left indents kept as they are, and headers and footers
            // left out of the HTML.
            saveOptions.PrettyFormat = true;
            saveOptions.AllowNegativeLeftIndent = true;
            saveOptions.ExportHeadersFooters = false;

            // Save the RTF as HTML
            doc.Save(outputFilename, saveOptions);

            // The HTML markup itself is returned, not a path. The staging file is removed before
            // returning.
            string htmlpath = File.ReadAllText(outputFilename);
            File.Delete(outputFilename);
            return htmlpath;
        }


        /// <summary>
        /// Converts the type.
        /// </summary>
        /// <param name="sourceFile">The source file.</param>
        /// <param name="destinationFile">The destination file.</param>
        /// <param name="destinationFileType">Type of the destination file.</param>
        public static void ConvertToType(string sourceFile, string destinationFile, OutputFileType destinationFileType)
        {
            // Load and save failures reach the caller unchanged; the catch only rethrows and keeps
            // the original stack.
            try
            {
                // Load original document without properties
                LoadOptions loadOption = new LoadOptions() { LoadFormat = LoadFormat.Rtf };

                // The load format is fixed to RTF, so the source is read as RTF whatever its
                // extension.
                Document doc = new Document(sourceFile, loadOption);
                // Call the method to combine runs that do not form structural document elements and have identical formatting.
                doc.JoinRunsWithSameFormatting();
                // Save document using a new format
                doc.Save(destinationFile, GetDestinationFileFormat(destinationFileType));
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Gets the type of the destination file format.
        /// </summary>
        /// <param name="destinationFileType">Type of the destination file.</param>
        /// <returns></returns>
        private static SaveFormat GetDestinationFileFormat(OutputFileType destinationFileType)
        {
            try
            {
                // DOC, DOCX, HTML and RTF map one to one. Any other value falls back to Docx. The
                // options parser only ever yields DOCX or DOC.
                switch (destinationFileType)
                {
                    case OutputFileType.DOC:
                        return SaveFormat.Doc;
                    case OutputFileType.DOCX:
                        return SaveFormat.Docx;
                    case OutputFileType.HTML:
                        return SaveFormat.Html;
                    case OutputFileType.RTF:
                        return SaveFormat.Rtf;
                    default:
                        return SaveFormat.Docx;
                }
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Sets the aspose license.
        /// </summary>
        public static void SetAsposeLicense()
        {
            // GetTempFileName creates an empty file on disk at once, so FileMode.Create below
            // overwrites that file instead of making a new one.
            string tempLicenseAsposeWords = Path.GetTempFileName();
            // Resource names carry a namespace prefix, so the license is matched by suffix. Only
            // the first match is used, because the method returns after it.
            Assembly asm = Assembly.GetExecutingAssembly();
            // searching for the Aspose resource recursively.
            foreach (string resourceName in asm.GetManifestResourceNames())
            { 
                // look for our resource
                if (resourceName.EndsWith("TzAspose.Words.lic"))
                {                    
                    try
                    {
                        // open the resource stream for writing to a temp file
                        using (Stream strm = asm.GetManifestResourceStream(resourceName))
                        {
                            if (strm != null)
                            {
                                // Open a temp file.
                                using (FileStream fs = new FileStream(tempLicenseAsposeWords, FileMode.Create, FileAccess.Write))
                                {
                                    // The whole resource goes through a single buffer, so its
                                    // length has to fit in an int.
                                    byte[] ba = new byte[strm.Length];
                                    // copy to the fs stream
                                    strm.Read(ba, 0, (int)strm.Length);
                                    fs.Write(ba, 0, (int)strm.Length);
									fs.Close();
                                }
                                strm.Close();
                            }
                        }
                    }
                    catch
                    {
                        // The original exception is dropped. The message only says that the copy
                        // from the manifest failed.
                        throw new Exception("Failed to initialize Aspose Words license. Error loading license recource from the resource manifest.");  
                    }

                    // setting the Aspose Words license
                    License asLicenseAsposeWords = new License();
                    // SetLicense reads from the path, so the temp file has to be fully written and
                    // closed first. The using blocks above guarantee that before this line runs.
                    asLicenseAsposeWords.SetLicense(tempLicenseAsposeWords);

                    // The file is only deleted after SetLicense has read it. A failed delete is
                    // ignored.
                    try
                    {
                        // remove the temp file
                        File.Delete(tempLicenseAsposeWords);
                    }
                    catch 
                    {
                        // no need to do anything if it cannot remove the license file as it's just a temp file.
                    }
                    return;
                }
            }
            // Reached only when no manifest resource name ends with the license name.
            throw new Exception("Failed to initialize Aspose Words license. License recource not found in the resource manifest.");  
        }

        /// <summary>
        /// Extracts the embedded OLE objects from the RTF note item to attachment file system.
        /// </summary>
        /// <param name="docxFile">The docx file.</param>
        /// <param name="folderPathToSave">The folder path to save.</param>
        /// <param name="NoteDocID">The note doc ID.</param>
        /// <param name="originalAttachments">The original attachments.</param>
        public static void ExtractFileFromOle(string docxFile,
                                              string folderPathToSave,
                                              string NoteDocID,
                                              IDictionary<string, string> originalAttachments,
                                              NotesRTFHandler notesRTFHandler,
                                              string tmpHTML)
        {
            // Any exception stops the scan of the remaining shapes and is only logged. Entries
            // already added to originalAttachments stay there.
            try
            {
                Document doc = new Document(docxFile);
                // Deep search, so shapes nested anywhere in the document are found, not only
                // top-level ones.
                NodeCollection ncol = doc.GetChildNodes(NodeType.Shape, true);

                string imgName = string.Empty;
                foreach (Shape shape in ncol)
                {
                    if (shape.OleFormat != null)
                    {
                        // Shapes are matched to NotesUtils.OleObjects by alt text equal to the
                        // object Name. OLE shapes without a match are skipped.
                        OLEObject currentOLEObject = NotesUtils.OleObjects.Find(x => x.Name == shape.AlternativeText);
                        if (currentOLEObject != null)
                        {
                            string extractedtitle = "";
                            // Reading the title from the icon image happens only when the object
                            // asks for it and the MODI COM exception flag is not set.
                            if (currentOLEObject.IsRequiredORC && !NotesUtils.IsMODIComException)
                            {
                                imgName = NotesUtils.GetIconImageNameFormOleFileName(tmpHTML, shape.AlternativeText);
                                if (imgName != null)
                                {
                                    // The icon image is expected in the same folder as tmpHTML.
                                    // For "C:\t\n.html" and "i.png" this gives "C:\t\i.png". With
                                    // no backslash, LastIndexOf gives -1 and the path is just the
                                    // image name.
                                    string imagepath = tmpHTML.Substring(0, tmpHTML.LastIndexOf("\\")+1) + imgName;
                                    extractedtitle = IconOCR.GetIconText(imagepath);

                                    if (extractedtitle != null)
                                    {
                                        // Invalid file name characters are removed first, so
                                        // GetFileNameWithoutExtension gets a name it accepts. It
                                        // then drops the text after the last dot, so "report.xlsx"
                                        // becomes "report".
                                        Array.ForEach(Path.GetInvalidFileNameChars(), c => extractedtitle = extractedtitle.Replace(c.ToString(), string.Empty));

                                        extractedtitle = Path.GetFileNameWithoutExtension(extractedtitle);

                                        // RenameTitle may change extractedtitle through the ref
                                        // parameter.
                                        if (string.Compare(extractedtitle, shape.AlternativeText) != 0)
                                            notesRTFHandler.RenameTitle(shape.AlternativeText, ref extractedtitle);
                                    }

                                }
                            }

                            // With no title read from the icon, the shape's alt text is used.
                            extractedtitle = (string.IsNullOrEmpty(extractedtitle)) ? shape.AlternativeText : extractedtitle;

                            // The title can differ from the alt text only through the icon branch
                            // above, so imgName here always belongs to this shape.
                            if (extractedtitle != shape.AlternativeText)
                            {
                                NotesUtils.UpdateOleFileName(tmpHTML, imgName, shape.AlternativeText, extractedtitle);
                            }

                            // folderPathToSave is joined without a separator, so it has to end in
                            // one. For example "C:\out\" with ID "ABC" gives "C:\out\ABC\".
                            string noteFolderPath = folderPathToSave + NoteDocID + @"\";
                            if (!Directory.Exists(noteFolderPath)) Directory.CreateDirectory(noteFolderPath);

                            string attTitle = extractedtitle;
                            // The title is stripped again because the alt text fallback and
                            // RenameTitle never went through the first strip. The dictionary key
                            // below still uses the unstripped title.
                            Array.ForEach(Path.GetInvalidFileNameChars(), c => attTitle = attTitle.Replace(c.ToString(), string.Empty));

                            // SuggestedExtension includes the leading dot.
                            string attFilename = noteFolderPath + attTitle + shape.OleFormat.SuggestedExtension;

                            shape.OleFormat.Save(attFilename);


                            // Exact, case-sensitive match on ".xlsx". A workbook view saved as
                            // hidden is switched to visible so the extracted file opens with its
                            // window shown.
                            if (shape.OleFormat.SuggestedExtension == ".xlsx")
                            {
                                using (SpreadsheetDocument dSpreadsheet = SpreadsheetDocument.Open(attFilename, true))
                                {
                                    // Get the Workbook for processing
                                    WorkbookPart workbookPart = dSpreadsheet.WorkbookPart;

                                    XmlNamespaceManager nsmgr = new XmlNamespaceManager(new NameTable());
                                    nsmgr.AddNamespace("workbook", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                                    XmlDocument xDoc = new XmlDocument();
                                    // No resolver is set, so nothing external is fetched while the
                                    // workbook part loads.
                                    xDoc.XmlResolver = null;
                                    xDoc.Load(workbookPart.GetStream());

                                    // Only the first workbookView element is examined.
                                    XmlNode xn = xDoc.SelectSingleNode("//workbook:workbookView", nsmgr);

                                    if (xn != null && xn.Attributes["visibility"] != null && xn.Attributes["visibility"].Value == "hidden")
                                    {
                                        xn.Attributes["visibility"].Value = "visible";
                                    }
                                    // The part stream is opened with FileMode.Create and rewritten
                                    // in full, even when visibility was left unchanged.
                                    xDoc.Save(workbookPart.GetStream(FileMode.Create, FileAccess.Write));

                                }
                            }

                            // The indexer overwrites, so when two objects share a title the last
                            // one wins.
                            originalAttachments[extractedtitle] = attFilename;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged. The caller gets no signal and goes on with whatever
                // was extracted.
                Log.WriteLine(LogLevel.WARN, "LotusNotes", "Failed to extract file from the docx file", ex);
            }
        }
    }
}
