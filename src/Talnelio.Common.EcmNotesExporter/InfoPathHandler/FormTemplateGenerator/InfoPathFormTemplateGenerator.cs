/*
 * Turns one Notes form, identified by its note id, into a packaged form template file. The form's
 * $BODY item is first rendered through the Notes compound-text API into a CD file. NotesRTFHandler
 * parses that file into a Document and fills the shared InfoPathFormTemplate. Generate then runs
 * the view, manifest, schema, sample data and template generators in order, plus the ActiveX
 * control schema when a people-picker field is present. Every stage writes into one temporary
 * folder, which InfoPathPackager bundles into the destination file and which is always deleted
 * afterwards. A stop signal on the progress indicator is checked between steps and makes the run
 * return false or null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Talnelio.Common.EcmNotesExporter.CDContextBuilder;
using Talnelio.Common.EcmNotesExporter.RTFHandler;
using Talnelio.Common.EcmNotesExporter.RTFHandler.DocumentOM;
using Talnelio.Common.EcmNotesExporter.InfoPathHandler.InfoPathItems;
using Talnelio.Common.ExecutionReport;

namespace Talnelio.Common.EcmNotesExporter.InfoPathHandler.FormTemplateGenerator
{
    /// <summary>
    /// The template object is built in the constructor, completed by RenderFormRtf, and then read
    /// by every artifact generator, so Generate must call RenderFormRtf before any of them.
    /// </summary>
    internal class InfoPathFormTemplateGenerator : IInfoPathDocGenerator
    {
        #region Fields

        private readonly uint _formNoteId;
        private readonly string _formName;
        private readonly NotesDatabase _notesDatabase;
        /// <summary>
        /// Not readonly because RenderFormRtf passes it by ref to ProcessCDFile, which may replace
        /// the instance.
        /// </summary>
        private InfoPathFormTemplate _formTemplate;
        private readonly CustomOptions _cOptions;
        private readonly IExecutionReport _executionReport;
        private readonly string _filePath;
        private readonly ProgressStatusIndicator _psi;
        #endregion

        #region Ctor
        public InfoPathFormTemplateGenerator(NotesDatabase notesDatabase,
            uint formNoteId,
            string formName,
            string originalFormName,
            CustomOptions cOptions,
            IExecutionReport executionReport,
            string filePath,
            ProgressStatusIndicator psi)
        {
            _notesDatabase = notesDatabase;
            _formName = formName;
            _formNoteId = formNoteId;
            _formTemplate = new InfoPathFormTemplate();
            _formTemplate.FormName = formName;
            // The form id is the note id in uppercase hexadecimal with no padding, for example
            // note id 2310 becomes "906".
            _formTemplate.FormID = formNoteId.ToString("X");
            string fileFieldName;
            // The file field is looked up by originalFormName, not by formName. When the options
            // have no map or no entry for that name, FileFieldName is left unset.
            if (cOptions.FormFieldNameEntries != null && cOptions.FormFieldNameEntries.TryGetValue(originalFormName, out fileFieldName))
                _formTemplate.FileFieldName = fileFieldName;

            _cOptions = cOptions;
            _executionReport = executionReport;
            _filePath = filePath;
            _psi = psi;
        }
        #endregion

        /// <summary>
        /// Gets the InfoPathFormTemplate
        /// </summary>
        public InfoPathFormTemplate FormTemplate
        {
            get { return _formTemplate; }
        }

        #region IInfoPathDocGenerator Members

        /// <summary>
        /// Generates all the development artifacts required to deploy the form template in infopath
        /// </summary>
        /// <param name="destinationPath">destination file path to store the template</param>
        /// <param name="filename">file to save the template as</param>
        /// <returns>true if processed successfully else false</returns>
        public bool Generate(string destinationPath, string filename)
        {
            // Every generated artifact goes into this temporary store, and the finally block below
            // deletes it whether generation succeeds, fails or is stopped.
            string tmpFolder = NotesTempStoreManager.GetFreeTmpStore();
            bool success;
            try
            {
                Document oDocument = RenderFormRtf();
                if (_psi.StopSignaled)
                    return false;

                // A null document means rendering was stopped, returned no CD data, or failed and
                // was logged inside RenderFormRtf.
                if (oDocument == null)
                    return false;

               
                // The template is adjusted before any generator is created, so every artifact is
                // built from the same attachment flag and field names.
                _formTemplate.SupportAttachment = oDocument.HasAttachment;
                // Need to stripoff all invalid characters as there are restrictions in Infopath for field names.
                _formTemplate.StripoffInvalidXmlCharFromFields();
                _formTemplate.CheckForPeoplePickerControl();

                IInfoPathDocGenerator viewGenerator = new ViewGenerator(oDocument, _formTemplate, _psi);
                if (_psi.StopSignaled)
                    return false;
                // The stages form a chain: each one runs only when the previous one succeeded.
                // Otherwise a warning is logged and success stays false, so every later stage and
                // the packaging step are skipped.
                success = viewGenerator.Generate(tmpFolder, "view1.xsl");
                if (_psi.StopSignaled)
                    return false;

                if (success)
                {

                    IInfoPathDocGenerator manifestGenerator = new ManifestGenerator(_formTemplate, _filePath);
                    success = manifestGenerator.Generate(tmpFolder, "manifest.xsf");
                }
                else
                    Log.WriteLine(LogLevel.WARN, typeof(InfoPathFormTemplateGenerator), "View not generated for Form Name {0} Form id {1}", FormTemplate.FormName, _formNoteId);

                if (_psi.StopSignaled)
                    return false;

                if (success)
                {
                    IInfoPathDocGenerator mySchemaGenerator = new MySchemaGenerator(_formTemplate);
                    success = mySchemaGenerator.Generate(tmpFolder, "myschema.xsd");
                }
                else
                    Log.WriteLine(LogLevel.WARN, typeof(InfoPathFormTemplateGenerator), "Manifest not generated for Form Name {0} Form Note id '{1}'", FormTemplate.FormName, _formNoteId);

                if (_psi.StopSignaled)
                    return false;

                if (success)
                {
                    IInfoPathDocGenerator sampleDataGenerator = new SampleDataGenerator(_formTemplate);
                    success = sampleDataGenerator.Generate(tmpFolder, "sampledata.xml");
                }
                else
                    Log.WriteLine(LogLevel.WARN, typeof(InfoPathFormTemplateGenerator), "Schema not generated for Form Name {0} Form Note id '{1}'", FormTemplate.FormName, _formNoteId);

                if (_psi.StopSignaled)
                    return false;

                if (success)
                {
                    IInfoPathDocGenerator templateGenerator = new TemplateGenerator(_formTemplate, _psi);
                    success = templateGenerator.Generate(tmpFolder, "template.xml");
                }
                else
                    Log.WriteLine(LogLevel.WARN, typeof(InfoPathFormTemplateGenerator), "Sample data not generated for Form Name {0}  Form Note id '{1}'", FormTemplate.FormName, _formNoteId);

                if (success)
                {
                    // The ActiveX control schema is written only when the template reports a
                    // people-picker field. Otherwise success carries over unchanged from the
                    // template stage.
                    if (_formTemplate.HasPeoplePickerControlField)
                    {
                        IInfoPathDocGenerator builtInActiveXControlsGenerator = new BuiltInActiveXControlsGenerator(_formTemplate);
                        success = builtInActiveXControlsGenerator.Generate(tmpFolder, "BuiltInActiveXControls.xsd");
                    }
                }
                else
                    Log.WriteLine(LogLevel.WARN, typeof(InfoPathFormTemplateGenerator), "Template generated for Form Name {0}  Form Note id '{1}'", FormTemplate.FormName, _formNoteId);

                if (_psi.StopSignaled)
                    return false;
                if (success)
                {
                    IInfoPathDocGenerator infopathPackager = new InfoPathPackager();
                    // The packager reads the whole temporary folder and writes the final file to
                    // destinationPath combined with filename.
                    success = infopathPackager.Generate(tmpFolder, Path.Combine(destinationPath, filename));
                }
            }
            catch (Exception e)
            {
                // Any exception from a stage, or an API error thrown out of RenderFormRtf before
                // its inner catch, turns into false here, with the note id and form name logged.
                success = false;
                Log.WriteLine(LogLevel.EROR, typeof(InfoPathFormTemplateGenerator), "Failed to generate infopath form template for  Form Note id  : '{0}' form name {1}", _formNoteId, _formName, e);
            }
            finally
            {
                // Failures while deleting the temporary folder are swallowed, so cleanup can never
                // change the returned result.
                try
                {
                    if (Directory.Exists(tmpFolder))
                        Directory.Delete(tmpFolder, true);
                }
                catch
                {
                }
            }

            return success;
        }

        #endregion

        /// <summary>
        /// Renders the associated Notes form as RTF and stores it at a temporary location on the 
        /// file system after processing.
        /// </summary>
        private Document RenderFormRtf()
        {
            // Opens the database and the form note, and converts the note's $BODY item into a CD
            // stream with a compound-text context. It writes that stream to a file, or uses the
            // file name the API returns, and has NotesRTFHandler parse it. Returns the parsed
            // Document, or null when stopped, when no data came back, or when parsing throws. API
            // errors before parsing are thrown as NotesException, and the note and database
            // handles are released in the outer finally.
            NOTEID noteId = new NOTEID(_formNoteId);
            IntPtr compoundTextHandle = IntPtr.Zero;
            IntPtr hDatabase = IntPtr.Zero;
            IntPtr hNote = IntPtr.Zero;
            try
            {
                hDatabase = _notesDatabase.OpenNotesDb();

                if (_psi.StopSignaled)
                {
                    return null;
                }

                ushort apiRetVal = NotesApi.NSFNoteOpen(hDatabase, noteId, RTFHandler.OpenNote.NONE, out hNote);
                if (apiRetVal != NotesConstants.NOERROR)
                    throw new NotesException(NotesUtils.GetAPIError(apiRetVal));

                //rather than creating multiple objects, we just pass the members as it is, it is not getting affected.
                InfoPathAdvancedOptions infoPathAdvOpt = new InfoPathAdvancedOptions(_cOptions.ComputedFieldExportType,
                    _cOptions.HideIfFieldExportType, _cOptions.DefaultWidth, _cOptions.RTFDefaultWidth, _cOptions.RTFDefaultHeight);
                // The context builder gets a name map holding only this form's note id and name.
                Dictionary<uint, string> formNames = new Dictionary<uint, string>();
                formNames.Add(_formNoteId, _formName);
                CDContextBuilderBase cdContextBuilder = new CDInfoPathContextBuilder(null,
                    _notesDatabase, true, _cOptions.SelectHideFormFlag, noteId, infoPathAdvOpt, formNames, _psi);
                IntPtr compoundTextContext;
                apiRetVal = NotesApi.CompoundTextCreate(
                    IntPtr.Zero,
                    null, //format descriptor
                    out compoundTextContext
                    );
                if (apiRetVal != NotesConstants.NOERROR)
                    throw new NotesException(NotesUtils.GetAPIError(apiRetVal));

                if (_psi.StopSignaled)
                {
                    return null;
                }

                // Empty position maps are passed in, so the context builder starts without any
                // earlier CD-to-RTF offsets.
                Dictionary<int, int> mapPreCDPosToCurCDPos = new Dictionary<int, int>(0);
                Dictionary<int, int> mapPreCDPosToCurRTFPos = new Dictionary<int, int>(0);
                cdContextBuilder.BuildCDContext(hNote, "$BODY", ref compoundTextContext, mapPreCDPosToCurCDPos, mapPreCDPosToCurRTFPos, true, 0);

                // The buffer capacity of 256 is passed as the size the API may use for a returned
                // file name.
                StringBuilder sbFileName = new StringBuilder(256);
                uint fileNameLength = 0;

                if (_psi.StopSignaled)
                {
                    return null;
                }

                apiRetVal = NotesApi.CompoundTextClose(
                    compoundTextContext,
                    ref compoundTextHandle,
                    ref fileNameLength,
                    sbFileName,
                    (ushort)sbFileName.Capacity
                    );

                // When close fails, the context is discarded explicitly before throwing, because
                // it has not been turned into a handle that later code would free.
                if (apiRetVal != NotesConstants.NOERROR)
                {
                    NotesApi.CompoundTextDiscard(compoundTextContext);
                    throw new NotesException(NotesUtils.GetAPIError(apiRetVal));
                }

                // A fresh temporary file path receives the in-memory CD data. If the API returned
                // a file name instead, that name replaces this path.
                string fullFileName = Path.GetTempFileName(); ;
                try
                {
                    // A non-zero handle means the CD data came back in memory. The length
                    // out-value is used as the byte count copied to the file, and then the block
                    // is unlocked and freed.
                    if (compoundTextHandle != IntPtr.Zero)
                    {
                        unsafe
                        {
                            byte* pData = NotesApi.OSLockObject(compoundTextHandle);
                            NotesUtils.WriteFile(fullFileName, pData, 0, (int)fileNameLength);
                            try
                            {
                                NotesApi.OSUnlockObject(compoundTextHandle);
                                NotesApi.OSMemFree(compoundTextHandle);
                            }
                            catch
                            {
                                //some why even in case of no exceptions this is giving an exception
                                //must be due to the unsafe code which locks the block of memory and
                                //then tries to unlock it on a separate thread, just an observation.
                            }
                        }

                    }
                    else
                    {
                        // With no handle and no file name there is nothing to parse, so null is
                        // returned. The finally below still deletes fullFileName.
                        if (sbFileName.ToString() != "")
                        {
                            fullFileName = sbFileName.ToString();
                        }
                        else
                        {
                            return null;
                        }
                    }

                    NotesRTFHandler rtfHandler = new NotesRTFHandler(hNote, hDatabase, _formNoteId.ToString(), _cOptions, _executionReport, noteId.NoteID, _psi);
                    // ProcessCDFile fills field and attachment details into _formTemplate by ref,
                    // and Generate relies on these details right after this call.
                    Document document = rtfHandler.ProcessCDFile(fullFileName, ref _formTemplate);

                    return document;
                }
                catch (Exception e)
                {
                    // Parse failures are logged and swallowed, so control falls through to the
                    // final return null rather than reaching Generate's catch.
                    Log.WriteLine(LogLevel.EROR, typeof(InfoPathFormTemplateGenerator), "Failed to process the form '{0}'.", _formNoteId, e);
                }
                finally
                {
                    try
                    {
                        // The CD file is deleted after parsing. This also covers a file whose name
                        // the API returned.
                        File.Delete(fullFileName);
                    }
                    catch { }
                }
            }
            finally
            {
                if (hNote != IntPtr.Zero)
                    NotesApi.NSFNoteClose(hNote);

                // The database is closed only when it was opened and no stop has been signaled.
                if (hDatabase != IntPtr.Zero && _notesDatabase != null && !_psi.StopSignaled)
                {
                    //each and every time it close the handler
                    _notesDatabase.CloseNotesDb();
                }
            }
            return null;
        }

        #region Properties

        /// <summary>
        /// Gets the note id of the form
        /// </summary>
        public uint NoteId
        {
            get { return _formNoteId; }
        }

        /// <summary>
        /// Gets the name of the form
        /// </summary>
        public string Name
        {
            get { return _formName; }
        }

        #endregion
    }
}
