/*
 * Drives the exporter's options page in a shown Windows Forms window and checks that a saved job's
 * options survive the page, its dialogs and its validation. Each test builds a Page from a job
 * string, then clicks buttons or calls IsValid through Page.Answer. While the action runs, a timer
 * answers each modal dialog that opens and records the text of the message boxes. After the browse
 * dialog, GetExportParams returns the options the page now holds, and the first test hands them to
 * a fresh exporter to show they still open the sample database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Talnelio.Common.EcmExporterWizard;
using Talnelio.Common.EcmNotesExporter.EcmItems;
using Talnelio.Common.EcmNotesExporter.Gui;
using Xunit;

namespace Talnelio.Common.EcmNotesExporter.Tests
{
    public class OptionsPageTests
    {
        /// <summary>
        /// {0} is MaxVersions, so one test can pass a valid number and another a non-integer. The
        /// form-to-field map holds only the lowercase key contact.
        /// </summary>
        private const string Job =
            "<CustomOptions NotesDBFullName='sample.nsf' ServerName='' IsAllFormsSelected='false' DestinationFileType='DOC' ExtractViewsAsFolders='true' " +
            "ExtractOneFieldAsDocument='true' SelectedRTFFieldToExtract='order#Body' SupportVersioning='true' MaxVersions='{0}'>" +
            "<FormFieldNameEntries><item><key><string>contact</string></key><value><string>LastName</string></value></item></FormFieldNameEntries>" +
            "</CustomOptions>";

        [Fact]
        public void OptionsGoInThroughTheBrowseAndAdvancedDialogsAndComeBackOut()
        {
            // Pause and resume times are static on Options, so they are set before the page loads
            // and must read back unchanged afterwards.
            Options.OptionExporterOptionPause = "22:15";
            Options.OptionExporterOptionResume = "06:30";
            using (var page = new Page(string.Format(Job, "3")))
            {
                // Browsing asks whether to set options automatically. Answering No keeps the job's
                // own options, and this prompt is the only message shown.
                Assert.Equal(new[] { "Do you want to automatically set the appropriate export options for this database?" },
                    page.Click("buttonBrowseNsfDatabases", DialogResult.No));
                // The Advanced dialog is accepted through its accept button, and no message box
                // may appear.
                Assert.Empty(page.Click("buttonAdvancedExportConfiguration", DialogResult.OK));

                var options = (CustomOptions)page.Panel.GetExportParams();
                Assert.Equal("sample.nsf", options.NotesDBFullName);
                // After the page, the map holds both Contact and contact. Ordinal order puts the
                // uppercase key first, so the comparison does not depend on culture.
                Assert.Equal(new[] { "Contact", "contact" }, options.FormFieldNameEntries.Keys.OrderBy(key => key, StringComparer.Ordinal));
                Assert.All(options.FormFieldNameEntries.Values, field => Assert.Equal("LastName", field));
                Assert.False(options.IsAllFormsSelected);
                Assert.Equal(OutputFileType.DOC, options.DestinationFileType);
                Assert.True(options.ExtractViewsAsFolders && options.ExtractOneFieldAsDocument && options.SupportVersioning);
                Assert.Equal("order#Body", options.SelectedRTFFieldToExtract);
                Assert.Equal("3", options.MaxVersions);
                Assert.Equal("22:15 06:30", Options.OptionExporterOptionPause + " " + Options.OptionExporterOptionResume);
                // The job names no time zone, so the page fills one in. It is compared with the
                // local zone by standard name, since the stored id need not equal
                // TimeZoneInfo.Local's id.
                Assert.Equal(TimeZoneInfo.Local.StandardName, TimeZoneInfo.FindSystemTimeZoneById(options.ServerTimeZone).StandardName);

                // The second exporter is opened on another path and then given the page's options,
                // so the root name shows that those options decide which database is read.
                using (var archive = new OpenExporter("<CustomOptions NotesDBFullName='archive/old.nsf'/>"))
                {
                    archive.Exporter.CustomOptions = options;
                    Assert.Equal("Sales Sample", archive.Exporter.GetRootFolders().Single().Name);
                }
            }
        }

        [Fact]
        public void ASavedTimeZoneThatIsNotListedIsLeftUnset()
        {
            // Inserts a ServerTimeZone attribute with an id the system does not list, just before
            // MaxVersions.
            using (var page = new Page(string.Format(Job.Replace(" MaxVersions", " ServerTimeZone='Nowhere/Unlisted' MaxVersions"), "3")))
            {
                page.Click("buttonBrowseNsfDatabases", DialogResult.No);
                // The unlisted id is not kept, so the options come back with a null time zone.
                Assert.Null(((CustomOptions)page.Panel.GetExportParams()).ServerTimeZone);
            }
        }

        [Fact]
        public void AWrongEntryShowsItsMessage()
        {
            using (var page = new Page(string.Format(Job, "three")))
            {
                // Before a database is chosen, validation reports the missing database even though
                // MaxVersions is also bad. Only after browsing does the value three get its own
                // message.
                Assert.Equal(new[] { "No source NSF database selected" }, page.Answer(() => Assert.False(page.Panel.IsValid()), DialogResult.OK));
                page.Click("buttonBrowseNsfDatabases", DialogResult.No);
                Assert.Equal(new[] { "Invalid value provided for max nos of versions. Enter only integer value." },
                    page.Answer(() => Assert.False(page.Panel.IsValid()), DialogResult.OK));
            }
        }

        /// <summary>
        /// The plug-in's page in a shown window, as the wizard has it. While an action runs, a timer answers the
        /// dialogs it opens as a user would: the database browser picks the sample database, the Advanced dialog is
        /// confirmed, a message box is read (Mono's message box gives its text to UI automation) and answered.
        /// </summary>
        private sealed class Page : IDisposable
        {
            /// <summary>
            /// Looked up once. Its DeclaringType also serves as the message box form's type, which
            /// lets Answer tell message boxes apart from other modal dialogs.
            /// </summary>
            private static readonly PropertyInfo MessageText = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
                .GetProperty("UIAMessage", BindingFlags.Instance | BindingFlags.NonPublic);

            private readonly Form _window = new Form();

            public Page(string job)
            {
                // The first panel the exporter offers for the parsed job is the one under test.
                // Adding it to a shown form creates its controls as a wizard page would.
                Panel = new LotusNotesExporter().GetCustomOptionsPanels(OpenExporter.ParseOptions(job))[0];
                _window.Controls.Add(Panel);
                _window.Show();
            }

            public CustomOptionsWizardPanel Panel { get; }

            public List<string> Click(string button, DialogResult answer)
            {
                // Find searches nested controls too, and Single fails the test if the button name
                // is missing or repeated.
                return Answer(((Button)Panel.Controls.Find(button, true).Single()).PerformClick, answer);
            }

            public List<string> Answer(Action action, DialogResult answer)
            {
                var messages = new List<string>();
                // Dialogs already handled are remembered, so one that is still closing is not
                // recorded or clicked a second time.
                var answered = new HashSet<Form>();
                // A Windows Forms timer ticks on the UI thread and keeps ticking inside a modal
                // dialog's message loop. Each tick can therefore reach the dialog that is blocking
                // action.
                using (var timer = new Timer { Interval = 50 })
                {
                    timer.Tick += (sender, e) =>
                    {
                        // The last open modal form not yet answered is the innermost dialog. When
                        // there is none, the tick does nothing.
                        Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Modal && !answered.Contains(form));
                        if (dialog is SelectLotusNsfForm)
                        {
                            TreeView tree = dialog.Controls.OfType<TreeView>().Single();
                            // The browser gets no DialogResult here. Its sample node is selected,
                            // and it is then closed through its accept button below.
                            tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(node => node.Text == "Sales Sample");
                        }
                        else if (dialog != null && !(dialog is AdvancedDocumentExportOptionsForm))
                        {
                            // A message box gives its text through the reflected property; any
                            // other dialog records its caption.
                            messages.Add(MessageText.DeclaringType.IsInstanceOfType(dialog) ? (string)MessageText.GetValue(dialog) : dialog.Text);
                            dialog.DialogResult = answer;
                        }
                        // answered.Add is true only the first time a dialog is seen, so each
                        // dialog is handled once. Dialogs given a DialogResult close by
                        // themselves; the browser and the Advanced dialog are confirmed with their
                        // accept button.
                        if (dialog != null && answered.Add(dialog) && dialog.DialogResult == DialogResult.None)
                        {
                            ((Button)dialog.AcceptButton).PerformClick();
                        }
                    };
                    timer.Start();
                    action();
                }
                // Messages are returned in the order their dialogs appeared.
                return messages;
            }

            public void Dispose()
            {
                // Disposing the window also disposes the panel it contains.
                _window.Dispose();
            }
        }
    }
}
