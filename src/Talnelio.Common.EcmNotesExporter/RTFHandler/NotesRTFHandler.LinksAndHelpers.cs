/*
 * Supports the RTF handler while a Notes rich-text item is turned into the document model. It
 * appends runs and images to the current paragraph, reads the form's paper colour, renames
 * clashing OLE attachments, and turns Notes link records into Link elements that show an icon or
 * the text "[DocLink]". A link goes through BuildItemNotesUrl, then the intra-doc or Domino checks
 * that decide whether its URL is rewritten, then the link-kind tests that pick an icon, which
 * GetImageFromResource extracts into a temp folder. The attachment maps are static, so every
 * handler instance shares them until the Reset or Dispose methods clear them.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Generic;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;
using Talnelio.Common.ExecutionReport;
using System.Runtime.InteropServices;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Font=Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM.Font;
using Image=Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM.Image;
using System.IO;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Talnelio.Common.EcmNotesExporter.RTFHandler
{
    public partial class NotesRTFHandler
    {
        /// <summary>
        /// These collections are static, so every NotesRTFHandler instance shares them.
        /// ResetDuplicateAttachments and the Dispose methods below are the ones here that empty
        /// them.
        /// </summary>
        private static Dictionary<string, int> _duplicateDisplayNameCount = new Dictionary<string, int>(0);
        private static List<string> _attachmentDisplayNames = new List<string>(0);
        /// <summary>
        /// Maps an attachment's internal name to the field it came from. RenameTitle moves entries
        /// to a new name, and the AttachmentToFieldName property exposes this same instance.
        /// </summary>
        private static Dictionary<string, string> _attachmentToFieldName = new Dictionary<string, string>(0);

        #region DisplayType enum
        /// <summary>
        /// Chooses whether WriteLog only writes the log (NoDisplay) or also adds an execution
        /// report entry (LogAndDisplay).
        /// </summary>
        private enum DisplayType
        {
            NoDisplay,
            LogAndDisplay
        }
        #endregion

        /// <summary>
        /// Appends an empty run in font face 0, size 0 and black, with every boolean flag false. A
        /// following AddImageToRun then finds a Run as the paragraph's last element.
        /// </summary>
        private void AddRun()
        {
            Run run = new Run(new Font(_doc.GetFontFace(0), 0, false, false, false, false, false, false, false,
                                       false, false, Color.Black), "");
            _doc.CurrentParagraph.AddElement(run);
        }

        /// <summary>
        /// Sets the image of the current paragraph's last element, which must be a Run such as
        /// AddRun provides. The image takes its size and type from _persistentImage and its file
        /// from filePath.
        /// </summary>
        private void AddImageToRun(string filePath)
        {
            // The embedded form is used only when the image carries an embedded object, embedding
            // is on or the object is an OLE attachment, and an attachment map exists. It then
            // stores the internal name, the attachment found under that name, and the ProgID; the
            // lookup expects that name to be a key of _attachments.
            if (_persistentImage.HasEmbeddedObject && (_embedAttachments || _persistentImage.IsOLEAttachment) &&
                (_attachments != null))
            {
                ((Run)_doc.CurrentParagraph.Elements[_doc.CurrentParagraph.Elements.Count - 1]).Image =
                    new Image(_persistentImage.Height, _persistentImage.Width, _persistentImage.ImageType, filePath, true,
                              _persistentImage.IsOLEAttachment, _persistentImage.EmbeddedObjectInternalName,
                              _attachments[_persistentImage.EmbeddedObjectInternalName],
                              _persistentImage.EmbeddedObjectProgId);
            }
            else
            {
                ((Run)_doc.CurrentParagraph.Elements[_doc.CurrentParagraph.Elements.Count - 1]).Image =
                    new Image(_persistentImage.Height, _persistentImage.Width, _persistentImage.ImageType, filePath,
                              false, _persistentImage.IsOLEAttachment, "","","");
            }
        }
        /// <summary>
        /// Log a message and log and then display the same message
        /// </summary>
        /// <param name="logLevel"></param>
        /// <param name="erType">Execution Report Entry Type</param>
        /// <param name="displayType">Execution Report Entry Display Type</param>
        /// <param name="ex">Exception</param>
        /// <param name="message"></param>
        private void WriteLog(LogLevel logLevel, ExecutionReportEntryType erType, DisplayType displayType, Exception ex,string message)
        {
            // With no exception, the report entry repeats the message unchanged. With one, the
            // exception goes only to the log, and the report entry gets " See log for details."
            // appended to the message.
            if(ex==null)// if exception is null
            {
                    Log.WriteLine(logLevel, this, message);
                    if (displayType == DisplayType.LogAndDisplay)
                    {
                        _executionReport.AddEntry(erType, message); 
                    }
            }
            else  //if non null exception object
            {
                Log.WriteLine(logLevel, this, message, ex); 
                if (displayType == DisplayType.LogAndDisplay)
                {
                    _executionReport.AddEntry(erType, string.Format("{0} See log for details.", message)); 
                }
            }
        }

        /// <summary>
        /// Reports a failed image conversion for the current note, then marks _persistentImage as
        /// failed and frees its bitmap context through the Notes API.
        /// </summary>
        private void WriteImageExtractionFailureLog(ushort status)
        {
            const LogLevel logLevel = LogLevel.Error;
            const ExecutionReportEntryType erEntryType = ExecutionReportEntryType.Error;
            const DisplayType displayType = DisplayType.LogAndDisplay;


            // The note id is printed as eight uppercase hex digits; a note id of 2306 gives
            // "00000902". The status is turned into text by NotesUtils.GetAPIError.
            string errorMsg = "Failed extracting an image in Notes Id: " + Convert.ToUInt32(_noteId).ToString("X8") +
                               " Description: " + NotesUtils.GetAPIError(status);

            WriteLog(logLevel, erEntryType, displayType,null, errorMsg);
            // The context is passed by ref, so the free call works on _persistentImage's own field
            // rather than a copy.
            _persistentImage.ImageHasError = true;
            NotesApi.ConvertNotesBitmapFree(ref _persistentImage.HBitmapContext);
        }

        /// <summary>
        /// Reduces a hide-flag value of several possible shapes to one string. A string is returned
        /// as is, and a List&lt;string&gt; gives its first entry. A List&lt;double&gt; gives its
        /// first number cast to an integer, and anything else, null included, gives "0".
        /// </summary>
        private static string GetHideFlag(Object obj)
        {
            string hideFlag;
            if (obj is string)
            {
                hideFlag = obj.ToString();
            }
            else if (obj is List<string>)
            {
                // An empty list makes this index throw ArgumentOutOfRangeException.
                hideFlag = ((List<string>)obj)[0];
            }
            else if (obj is List<double>)
            {
                // The Int32 cast truncates toward zero, so 1.0 gives "1" and 2.7 gives "2".
                hideFlag = ((Int32)Double.Parse(((List<double>)obj)[0].ToString())).ToString();
            }
            else
            {
                hideFlag = "0";
            }
            return hideFlag;
        }

        /// <summary>
        /// Reads the form's document record to set the document's background colour. Without a form
        /// (_formNoteID 0), or when the form has no $INFO item, the colour stays transparent.
        /// </summary>
        public void GetFormDocumentInfo()
        {
            // The colour is set first, so every early return below still leaves a defined
            // background.
            _doc.BackgroundColor = Color.Transparent;

            if (_formNoteID == 0)
            {
                return;
            }

            IntPtr hNote = IntPtr.Zero;

            try
            {
                //open the form note
                ushort status = NotesApi.NSFNoteOpen(_dbHandle, new NOTEID(_formNoteID), 0, out hNote);
                if (status != 0)
                {
                    throw new NotesException(NotesUtils.GetAPIError(status));
                }

                BLOCKID valueBlockID, itemBlockID;
                ushort valueType;
                uint valueLen;

                // NSFItemInfo finds the first $INFO item. A non-zero status returns quietly, and
                // the finally block still closes the note.
                status = NotesApi.NSFItemInfo(hNote, "$INFO",(ushort)"$INFO".Length, out valueBlockID, out valueType, out itemBlockID,
                                              out valueLen);
                if (status != 0)
                {
                    return;
                }

                // Each pass feeds one $INFO item's composite records to ExtractFormDocumentInfo,
                // then asks NSFItemInfoNext for the next $INFO item after valueBlockID. The loop
                // ends when that call fails or a stop is signalled.
                while (!_psi.StopSignaled)
                {
                    NotesApi.EnumCompositeBuffer(itemBlockID, valueLen, ExtractFormDocumentInfo, IntPtr.Zero);
                    status = NotesApi.NSFItemInfoNext(hNote, valueBlockID, "$INFO", (ushort)"$INFO".Length, out valueBlockID, out valueType, out itemBlockID,
                                              out valueLen);

                    if (status != 0) //if there are no $INFO fields then just get out
                    {
                        break;
                    }
                }
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                {
                    //close the form note
                    NotesApi.NSFNoteClose(hNote);
                }
            }
        }

        /// <summary>
        /// Callback for EnumCompositeBuffer that returns 0 on every path. After a stop signal it
        /// only skips the record's work.
        /// </summary>
        private unsafe ushort ExtractFormDocumentInfo(IntPtr recordPtr, ushort recordType, uint recordLength, IntPtr vContext)
        {
            if (_psi.StopSignaled)
            {
                return 0;
            }
            
            // Records of type 134 are read as a CDDOCUMENT; records of any other type are ignored.
            if (recordType == 134)
            {
                CDDOCUMENT* cdDocument = (CDDOCUMENT*)recordPtr.ToPointer();
                CDDOCUMENT cdDoc = *cdDocument;
                // The paper colour comes from PaperColorValue. When that converts to Transparent,
                // the byte value of PaperColorExt is used instead.
                _doc.BackgroundColor = WordML.Helper.GetColor(ref cdDoc.PaperColorValue);
                if (_doc.BackgroundColor == Color.Transparent)
                {
                    _doc.BackgroundColor = WordML.Helper.GetColor((byte)cdDoc.PaperColorExt);
                }
            }
            return 0;
        }

        /// <summary>
        /// Gives an OLE object a name not yet used in _attachments and records it on
        /// _persistentImage and in NotesUtils.OleObjectsToNewName. It then moves the old name's
        /// attachment location and field name to the new name. internalName is updated in place for
        /// the caller.
        /// </summary>
        public void RenameTitle(string oldInternalName,ref string internalName)
        {
            if (_attachments.ContainsKey(internalName))
            {
                string hashWithSequenceAttached;
                int hashSequenceNo = 0;

                // A taken name gets the smallest free numeric suffix. If "obj" and "obj1" are both
                // keys, the loop tries "obj1", then "obj2", and keeps "obj2".
                do
                {
                    hashWithSequenceAttached = string.Concat(internalName, ++hashSequenceNo);
                }
                while (_attachments.ContainsKey(hashWithSequenceAttached));

                internalName = hashWithSequenceAttached;
            }

            _persistentImage.EmbeddedObjectInternalName = internalName;
            _persistentImage.EmbeddedObjectDisplayName = internalName;

            //update map that is used to replace the internal name in body in postprocessing.
            NotesUtils.OleObjectsToNewName[oldInternalName] = internalName;

            string previousAttachmentLocation;
            string previousFieldName;

            // Both old values are read before the old key is removed. If oldInternalName is not a
            // key, TryGetValue yields null, so the new name maps to null.
            _attachments.TryGetValue(oldInternalName, out previousAttachmentLocation);
            _attachmentToFieldName.TryGetValue(oldInternalName, out previousFieldName);

            // Only _attachments drops the old key; _attachmentToFieldName keeps its entry under
            // the old name as well as the new one.
            _attachments.Remove(oldInternalName);

            _attachments[internalName] = previousAttachmentLocation;
            _attachmentToFieldName[internalName] = previousFieldName;
        }

        /// <summary>
        /// Identify if the note link is a database link 
        /// </summary>
        /// <param name="noteLink"></param>
        /// <returns></returns>
        private static bool IsDatabaseLink(NOTELINK noteLink)
        {
            // UInt32.MinValue is 0, so each test is a zero test. A database link has a non-zero
            // replica id and all eight view and note parts zero, which makes its built URL end in
            // two runs of 32 zeros.
            return noteLink.Header.Innards0 > 0 && noteLink.View.File.Innards1 == UInt32.MinValue &&
                   noteLink.View.File.Innards0 == UInt32.MinValue && noteLink.View.Note.Innards1 == UInt32.MinValue &&
                   noteLink.View.Note.Innards0 == UInt32.MinValue && noteLink.Note.File.Innards1 == UInt32.MinValue &&
                   noteLink.Note.File.Innards0 == UInt32.MinValue && noteLink.Note.Note.Innards1 == UInt32.MinValue &&
                   noteLink.Note.Note.Innards0 == UInt32.MinValue;
        }

        /// <summary>
        /// Identify if the note link is a document link 
        /// </summary>
        /// <param name="noteLink"></param>
        /// <returns></returns>
        private static bool IsDocumentLink(NOTELINK noteLink)
        {
            // A document link needs all four note parts to be non-zero. The replica id and the
            // view parts are not examined.
            return noteLink.Note.File.Innards1 > uint.MinValue && noteLink.Note.File.Innards0 > uint.MinValue
                   && noteLink.Note.Note.Innards1 > UInt32.MinValue && noteLink.Note.Note.Innards0 != UInt32.MinValue;
        }
        /// <summary>
        /// Identify if the note link is a view link 
        /// </summary>
        /// <param name="noteLink"></param>
        /// <returns></returns>
        private static bool IsViewLink(NOTELINK noteLink)
        {
            // A view link has all four view parts non-zero and all four note parts zero; the
            // replica id is not examined.
            return noteLink.View.File.Innards1 > uint.MinValue && noteLink.View.File.Innards0 > uint.MinValue
                   && noteLink.View.Note.Innards1 > uint.MinValue && noteLink.View.Note.Innards0 > uint.MinValue
                   && noteLink.Note.File.Innards1 == uint.MinValue && noteLink.Note.File.Innards0 == uint.MinValue
                   && noteLink.Note.Note.Innards1 == uint.MinValue && noteLink.Note.Note.Innards0 == uint.MinValue;
        }

        /// <summary>
        /// Get the URL from the note link structure
        /// </summary>
        /// <param name="noteLink"></param>
        /// <returns>URL that points to the document</returns>

        private static string BuildItemNotesUrl(NOTELINK noteLink)
        {
            return string.Format("notes:///{0}/{1}{2}{3}{4}/{5}{6}{7}{8}", noteLink.Header.Innards0.ToString("X16"),
                                 noteLink.View.File.Innards1.ToString("X8"), noteLink.View.File.Innards0.ToString("X8"),
                                 noteLink.View.Note.Innards1.ToString("X8"), noteLink.View.Note.Innards0.ToString("X8"),
                                 noteLink.Note.File.Innards1.ToString("X8"), noteLink.Note.File.Innards0.ToString("X8"),
                                 noteLink.Note.Note.Innards1.ToString("X8"), noteLink.Note.Note.Innards0.ToString("X8"));
        }

        /// <summary>
        /// Identifies if the link is a Notes link
        /// </summary>
        /// <param name="url"></param>
        /// <returns>True if the link starts with the Notes scheme and has content after it</returns>
        public static bool IsNotesIntraDocLink(string url)
        {
            return (url.StartsWith("Notes://", StringComparison.InvariantCultureIgnoreCase) && url.Substring(8).Length > 3);
        }

        /// <summary>
        /// Identifies if the link is a domino link containing a replica ID
        /// </summary>
        /// <param name="url"></param>
        /// <returns>true if the link contains a valid replica ID</returns>
        public bool IsDominoLinkWithReplicaID(string url)
        {
            // Only web URLs qualify. A Domino server name must be configured, and the url must be
            // non-empty, outside the Notes scheme, free of ".nsf" and ".ntf", and accepted by
            // NetworkValidation.IsValidUrl.
            if (NotesServer != null && !string.IsNullOrEmpty(NotesServer.DominoServerName) && !string.IsNullOrEmpty(url) && !url.StartsWith("Notes:", StringComparison.InvariantCultureIgnoreCase) && !url.ToLower().Contains(".nsf") && !url.ToLower().Contains(".ntf") && NetworkValidation.IsValidUrl(url))
            {
                try
                {
                    Uri uri = new Uri(url);

                    // The host must equal the configured server name, ignoring case; links to any
                    // other host answer false.
                    if (string.Compare(uri.Host, NotesServer.DominoServerName, true) == 0)
                    {
                        for (int segmentIndex = 0; segmentIndex < uri.Segments.Length; segmentIndex++)
                        {
                            // A stop signal ends the scan, and the method returns false.
                            if (_psi.StopSignaled)
                            {
                                break;
                            }

                            // Uri.Segments keeps each segment's trailing "/", so the slash is
                            // trimmed before the 16-hex-digit test. One-character segments such as
                            // the root "/" are skipped, and the first match returns true.
                            if (uri.Segments[segmentIndex].Length != 1 && IsDBReplicaID(uri.Segments[segmentIndex].TrimEnd(new char[] { '/' })))
                            {
                                return IsDBReplicaID(uri.Segments[segmentIndex].TrimEnd(new char[] { '/' }));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged with the exception but kept out of the execution report,
                    // and the method answers false.
                    WriteLog(LogLevel.Error, ExecutionReportEntryType.Warning, DisplayType.NoDisplay, ex,string.Format("Failed to check if the domino url '{0}' contains replica id", url));
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts exactly 16 hex digits in either case, such as "C1258A120049F3B2". A string of 15
        /// or 17 characters, or one with a trailing "/", fails.
        /// </summary>
        private static bool IsDBReplicaID(string dbReplicaID)
        {
            return Regex.IsMatch(dbReplicaID, @"^[0-9A-F]{16}$", RegexOptions.IgnoreCase);
        }

        private string FormatNotesIntraDocLinkToHttpLink(string url)
        {
            if (string.IsNullOrEmpty(_docLinkRedirectorServerName))
            {
                return url;
            }
            return String.Format("http://{0}/LotusNotesLinkRedirector.aspx?identifier={1}", _docLinkRedirectorServerName, url);
        }

        /// <summary>
        /// Perform a regular expression search and replace on a string to format
        /// a document link including the Replica ID to a link with the database path.
        /// This Regular expression requires a * [0-9A-F]16 * segment to be present.
        /// </summary>
        /// <param name="url">The link that is to be formatted.</param>
        /// <returns>If the link has a Replica ID the url will be formatted to 
        ///          the new url to the database otherwise returns url</returns>
        private string FormatDominoLinkWithRepID(string url)
        {
            // Uses the same guards as IsDominoLinkWithReplicaID and also needs a DatabasePath.
            // When any guard fails, or no segment is a replica id, the url comes back unchanged.
            if (NotesServer != null && !string.IsNullOrEmpty(NotesServer.DominoServerName) && !string.IsNullOrEmpty(url) && !url.StartsWith("Notes:", StringComparison.InvariantCultureIgnoreCase) && !url.ToLower().Contains(".nsf") && !url.ToLower().Contains(".ntf") && NetworkValidation.IsValidUrl(url))
            {
                try
                {
                    Uri uri = new Uri(url);
                    string[] segments = uri.Segments;

                    if (string.Compare(uri.Host, NotesServer.DominoServerName, true) == 0 && !string.IsNullOrEmpty(DatabasePath))
                    {
                        bool replaced = false;
                        for (int segmentIndex = 0; segmentIndex < uri.Segments.Length; segmentIndex++)
                        {
                            if (_psi.StopSignaled)
                            {
                                break;
                            }

                            // Only the first replica-id segment is replaced. The pattern needs the
                            // trailing "/", so "ABCDEF0123456789/" becomes DatabasePath + "/",
                            // while a final segment without a slash keeps its text even though
                            // replaced is set.
                            if (uri.Segments[segmentIndex].Length != 1 && IsDBReplicaID(uri.Segments[segmentIndex].TrimEnd(new char[] { '/' })) && IsDBReplicaID(uri.Segments[segmentIndex].TrimEnd(new char[] { '/' })))
                            {
                                segments[segmentIndex] = Regex.Replace(uri.Segments[segmentIndex], @"^[0-9A-F]{16}/$", DatabasePath + "/");
                                replaced = true;
                                break;
                            }
                        }

                        if (replaced)
                        {
                            string returnString = string.Format("{0}{1}{2}", uri.Scheme, Uri.SchemeDelimiter, uri.Host);
                            foreach (var s in segments)
                            {
                                returnString += s;
                            }
                            if (!string.IsNullOrEmpty(uri.Query))
                            {
                                returnString += uri.Query;
                            }
                            return returnString;
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog(LogLevel.Error, ExecutionReportEntryType.Warning, DisplayType.NoDisplay, ex,string.Format("Failed to get formatted link for domino url '{0}'.", url));
                }
            }

            return url;
        }

        static readonly List<string> DisplayedMessages = new List<string>(0);

        /// <summary>
        /// Returns the path of an icon bitmap in the temp folder "TalnelioNotesImages", extracting
        /// it from the assembly's embedded resources on first use. An empty string tells the caller
        /// to fall back to "[DocLink]" text.
        /// </summary>
        public string GetImageFromResource(string fileName)
        {
            string tempPath = Path.Combine(Path.GetTempPath(), "TalnelioNotesImages");
            string tempPathAbsolute = Path.Combine(tempPath, fileName);

            // A file already present in an existing folder is reused without touching the
            // resources. A newly created folder goes straight to extraction.
            if (!Directory.Exists(tempPath))
            {
                Directory.CreateDirectory(tempPath);
            }
            else if (File.Exists(tempPathAbsolute))
            {
                return tempPathAbsolute;
            }

            Assembly a = Assembly.GetExecutingAssembly();
            // Every resource ending in Database.bmp, View.bmp, Document.bmp or Anchor.bmp is
            // written out if its file is missing, not only the one asked for. Any other fileName
            // is never written here and ends in the "not found" path.
            foreach (var resourceName in a.GetManifestResourceNames())
            {
                string filePathAbsolute = String.Empty;
                if (resourceName.EndsWith("Database.bmp", StringComparison.OrdinalIgnoreCase))
                {
                    filePathAbsolute = Path.Combine(tempPath, "Database.bmp");
                }
                if (resourceName.EndsWith("View.bmp", StringComparison.OrdinalIgnoreCase))
                {
                    filePathAbsolute = Path.Combine(tempPath, "View.bmp");
                }
                if (resourceName.EndsWith("Document.bmp", StringComparison.OrdinalIgnoreCase))
                {
                    filePathAbsolute = Path.Combine(tempPath, "Document.bmp");
                }
                if (resourceName.EndsWith("Anchor.bmp", StringComparison.OrdinalIgnoreCase))
                {
                    filePathAbsolute = Path.Combine(tempPath, "Anchor.bmp");
                }
                if (!String.IsNullOrEmpty(filePathAbsolute) && !File.Exists(filePathAbsolute))
                {
                    try
                    {
                        using (var s = a.GetManifestResourceStream(resourceName))
                        {
                            if (s != null)
                            {
                                using (var fs = new FileStream(filePathAbsolute, FileMode.Create, System.IO.FileAccess.Write))
                                {
                                    // The whole resource is read with one Read call into a buffer
                                    // of its length, then written to the file.
                                    var b = new byte[s.Length];
                                    s.Read(b, 0, (int)s.Length);
                                    fs.Write(b, 0, (int)s.Length);
                                    fs.Close();
                                }
                                s.Close();
                            }
                        }
                    }
                    catch
                    {
                        // A failure while writing any resource is logged without a report entry
                        // and returns empty at once, leaving later resources unwritten.
                        const LogLevel logLevel = LogLevel.Error;
                        const ExecutionReportEntryType erEntryType = ExecutionReportEntryType.Error;
                        const DisplayType displayType = DisplayType.NoDisplay;

                        WriteLog(logLevel, erEntryType, displayType, null, string.Format("Failed to read image '{0}' from the resource manager. Replacing it with default link text '[DocLink]'.", fileName));
                        return String.Empty;
                    }
                }
            }

            // After extraction, the requested file exists only if one of the four resources
            // produced it.
            if (File.Exists(tempPathAbsolute))
            {
                return tempPathAbsolute;
            }

            //Unable to find valid link text
            {
                const LogLevel logLevel = LogLevel.Error;
                const ExecutionReportEntryType erEntryType = ExecutionReportEntryType.Error;
                const DisplayType displayType = DisplayType.NoDisplay;

                WriteLog(logLevel, erEntryType, displayType, null, string.Format("Image resource for '{0}' not found in resource manager. Replacing it with default link text '[DocLink]'.",fileName));
            }
            return String.Empty;
        }
      
        /// <summary>
        /// Draws the icon at iconPath above the text fileName on a white background, saves the
        /// result as a BMP in the temp folder and returns that path. Its size is also written to
        /// _persistentImage in EMU. An empty name gives an empty string, and a failure while
        /// drawing the text gives null.
        /// </summary>
        private string GetFileIcon(string fileName,string iconPath)
        {
            Log.WriteLine(LogLevel.Info, "LotusNotes", "Creating Icon image for file '{0}'", (object) fileName);
            if (string.IsNullOrEmpty(fileName))
            {
                return string.Empty;
            }
            string bareFileName = fileName;
            Bitmap modifiedIconBitmap = null;
            IntPtr iconHandle = new IntPtr();
            Icon fileIcon = null;

            try
            {
                modifiedIconBitmap = new Bitmap(iconPath);

                // GetHicon creates a native icon handle that GDI+ does not free. The finally block
                // releases it with DestroyIcon after disposing the Icon.
                iconHandle = modifiedIconBitmap.GetHicon();
                fileIcon = Icon.FromHandle(iconHandle);

                //replace characters other than letters and digits in the file name.
                bareFileName = Regex.Replace(bareFileName, @"[^A-Za-z0-9]", "_");
                if (fileIcon != null)
                {
                    System.Drawing.Image imgIcon = fileIcon.ToBitmap();
                    System.Drawing.Font textFont = new System.Drawing.Font("Arial", 10);
                    Size stringSize = new Size();
                    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        // The text is measured on a screen Graphics (window handle zero) in
                        // 10-point Arial, the same font later used to draw it.
                        stringSize.Height = (int) g.MeasureString(fileName, textFont).Height;
                        stringSize.Width = (int) g.MeasureString(fileName, textFont).Width;
                    }

                    // Take a 32x32 icon and text measuring 80x16. The text is wider, so width is 4
                    // + 80 = 84; otherwise width would be the icon width. Height is 16 + 32 + 12 =
                    // 60. The icon sits at x 42 - 16 = 26 and y 30 - 32 + 6 = 4, and the text line
                    // is centred on y 60/2 + 16 = 46.
                    int width = 4;

                    if (stringSize.Width > imgIcon.Width)
                    {
                        width += stringSize.Width;
                    }
                    else
                    {
                        width = imgIcon.Width;
                    }

                    int height = (stringSize.Height) + (imgIcon.Height) + 12;
                    int xImgCoord = (width/2) - ((imgIcon.Width)/2);
                    // (new width / 2) - (icon width
                    // /2)
                    int yTextCoord = (height/2) - (imgIcon.Height) + 6;
                    // (new height/2) - (the height of
                    // the icon)

                    using (imgIcon)
                    {
                        using (Bitmap imgGraphics = new Bitmap(width, height))
                        {
                            using (Graphics g = Graphics.FromImage(imgGraphics))
                            {
                                SolidBrush white = new SolidBrush(Color.White);
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                                g.FillRectangle(white, 0, 0, width, height);
                                g.DrawImage(imgIcon, xImgCoord, yTextCoord);
                                g.Save();
                            }
                            try
                            {
                                PointF txtPointF = new PointF(0, (height/2) + 16);

                                var stringFormat = new StringFormat {LineAlignment = StringAlignment.Center};
                                using (Graphics g = Graphics.FromImage(imgGraphics))
                                {
                                    using (textFont)
                                    {
                                        g.DrawString(fileName, textFont, Brushes.Black, txtPointF, stringFormat);
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                // Logs at Info and answers null. The finally block still frees the
                                // bitmap, the icon and the handle.
                                Log.WriteLine(LogLevel.Info, "Failed to create Icon for file{0}", fileName);
                                return null;
                            }

                            // Non-alphanumeric characters were replaced with "_", so "report.pdf"
                            // is saved as "report_pdf.bmp" directly in the temp path.
                            string savedImageFilePath = Path.GetTempPath() + bareFileName + ".bmp";
                            _persistentImage.Width = ImageSizeConvertor.PixelToEmu(imgGraphics.Width);
                            _persistentImage.Height = ImageSizeConvertor.PixelToEmu(imgGraphics.Height);
                            imgGraphics.Save(savedImageFilePath, ImageFormat.Bmp);
                            return savedImageFilePath;
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (modifiedIconBitmap != null)
                {
                    modifiedIconBitmap.Dispose();
                }
                if (fileIcon != null)
                {
                    fileIcon.Dispose();
                }
                if (iconHandle != IntPtr.Zero)
                {
                    User32.DestroyIcon(iconHandle);
                }
            }
            return null;
        }
        /// <summary>
        /// Turns a Notes link record into a Link holding either an icon image or the text
        /// "[DocLink]", unless a hotspot is open. isAnchorLink forces the anchor icon.
        /// </summary>
        private void ProcessDocLink(NOTELINK noteLink, bool isAnchorLink)
        {
            string url = BuildItemNotesUrl(noteLink);

            // URLs built by BuildItemNotesUrl go to the redirector rewrite. The Domino replica
            // rewrite is reached only by URLs that fail the intra-doc test.
            if (IsNotesIntraDocLink(url))
            {
                _url = FormatNotesIntraDocLinkToHttpLink(url);
            }
            else if (IsDominoLinkWithReplicaID(url))
            {
                _url = FormatDominoLinkWithRepID(url);
            }

            // Inside a hotspot no element is added. Only _link2Fetched is set, and the URL stays
            // in _url.
            if (_hotSpotBegin)
            {
                _link2Fetched = true;
            }
            else
            {
                Link link = new Link(_url);
                Run run = new Run(new Font(_doc.GetFontFace(0), 0, false, false, false, false, false, false,
                                           false, false, false, Color.Black), "");


                string imgPath = String.Empty;
                // Sizes are in EMU and are passed to Image height first. Anchor and document links
                // use 132450 wide by 125975 high, database links 132450 by 152450, and view links
                // 123950 by 148950.
                uint imageWidth = 132450;
                uint imageHeight = 125975;


                // The kind is chosen in the order anchor, database, view, document. A link
                // matching none of them, or whose icon could not be extracted, is shown as
                // "[DocLink]".
                if (isAnchorLink)
                {
                    imgPath = GetImageFromResource("Anchor.bmp");
                }
                else if (IsDatabaseLink(noteLink))
                {
                    imgPath = GetImageFromResource("Database.bmp");
                    imageWidth = 132450;
                    imageHeight = 152450;
                }
                else if (IsViewLink(noteLink))
                {
                    imgPath = GetImageFromResource("View.bmp");
                    imageWidth = 123950;
                    imageHeight = 148950;

                }
                else if (IsDocumentLink(noteLink))
                {
                    imgPath = GetImageFromResource("Document.bmp");
                }

                if (String.IsNullOrEmpty(imgPath))
                {
                    run.Text = "[DocLink]";
                }
                else
                {
                    Image image = new Image(imageHeight, imageWidth, ImageType.BMP, imgPath, false, false, "Document Link",null, null);
                    run.Image = image; 
                }

                link.AddElement(run);

                _doc.CurrentParagraph.AddElement(link);
            }
        }

        private void ProcessDatabaseLink(NOTELINK noteLink)
        {
            string url = string.Format("notes:///{0}/", noteLink.Header.Innards0.ToString("X16"));

            if (IsNotesIntraDocLink(url))
            {
                _url = FormatNotesIntraDocLinkToHttpLink(url);
            }
            else if (IsDominoLinkWithReplicaID(url))
            {
                _url = FormatDominoLinkWithRepID(url);
            }
            else
            {
                _url = url;
            }

            if (_hotSpotBegin)
            {
                _link2Fetched = true;
            }
            else
            {
                Link link = new Link(_url);
                Run run = new Run(new Font(_doc.GetFontFace(0), 0, false, false, false, false, false, false,
                                    false, false, false, Color.Black), "");
                string imgPath = GetImageFromResource("Database.bmp");
                Image image = new Image(152450, 132450, ImageType.BMP, imgPath, false, false,"Document Link",null,null);
                run.Image = image;

                link.AddElement(run);

                _doc.CurrentParagraph.AddElement(link);
            }
        }

        /// <summary>
        /// Empties the two duplicate-name collections shared by all instances and leaves
        /// _attachmentToFieldName alone. The null checks cover the state after
        /// DisposeDuplicateAttachments, which this method does not undo.
        /// </summary>
        public static void ResetDuplicateAttachments()
        {
            if (_duplicateDisplayNameCount != null)
            {
                _duplicateDisplayNameCount.Clear();
            }
            if (_attachmentDisplayNames != null)
            {
                _attachmentDisplayNames.Clear();
            }
        }

        /// <summary>
        /// Clears and then nulls the duplicate-name collections. Nothing here recreates them, so
        /// ResetDuplicateAttachments afterwards finds null and does nothing.
        /// </summary>
        public static void DisposeDuplicateAttachments()
        {
            if (_duplicateDisplayNameCount != null)
            {
                _duplicateDisplayNameCount.Clear();
                _duplicateDisplayNameCount = null;
            }
            if (_attachmentDisplayNames != null)
            {
                _attachmentDisplayNames.Clear();
                _attachmentDisplayNames = null;
            }
        }

        /// <summary>
        /// Clears and nulls the shared attachment-to-field map. RenameTitle writes into this field
        /// without a null check, so a new map must be assigned through AttachmentToFieldName before
        /// it runs again.
        /// </summary>
        public static void DisposeAttachmentToFieldName()
        {
            if (_attachmentToFieldName != null)
            {
                _attachmentToFieldName.Clear();
                _attachmentToFieldName = null;
            }
        }

        /// <summary>
        /// Exposes the static map itself, not a copy. Assigning a new map replaces it for every
        /// handler instance.
        /// </summary>
        public static Dictionary<string, string> AttachmentToFieldName
        {
            get { return _attachmentToFieldName; }
            set { _attachmentToFieldName = value; }
        }
    }

    /// <summary>
    /// Pairs a paragraph definition with its margin values, declared with sequential layout and
    /// 2-byte packing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2, CharSet = CharSet.Unicode)]
    internal struct CDPadDefStruct
    {
        internal CDPABDEFINITION parDef;
        internal ushort[] margins;

        public CDPadDefStruct(CDPABDEFINITION paragraphDefinition, ushort[] paragraphMargins)
        {
            parDef = paragraphDefinition;
            margins = paragraphMargins;
        }
    }
}
